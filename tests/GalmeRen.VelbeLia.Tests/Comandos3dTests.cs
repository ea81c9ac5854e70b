using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using Xunit;

namespace GalmeRen.VelbeLia.Tests
{
    /// <summary>Modelo 3D, nuvem, MDT e superfície: o que os comandos fazem depois da licença.</summary>
    public class Comandos3dTests : IClassFixture<PortalTests.PortalLocal>
    {
        private readonly PortalTests.PortalLocal _portal;
        public Comandos3dTests(PortalTests.PortalLocal portal) { _portal = portal; }

        private static Document AbrirDesenho()
        {
            DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
            Document doc = docs.Adicionar(new Database(true, false), "Desenho" + Guid.NewGuid().ToString("N") + ".dwg");
            docs.MdiActiveDocument = doc;
            return doc;
        }

        private static List<Entity> ModelSpace(Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                var l = ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
                tr.Commit();
                return l;
            }
        }

        private async Task<DeliveryApiClient> Api()
        {
            var auth = new GeoNodeAuthClient(UrlHelper.Normalizar(_portal.Url));
            await auth.LoginAsync("velbelia-cad-plugin", "ana", "segredo");
            return new DeliveryApiClient(auth.BaseUrl + "/geopdg-api", auth);
        }

        [Fact]
        public async Task GmMdtArea_CurvasGeradasNoServidorEntramNoDesenho()
        {
            var api = await Api();
            var area = new Bbox { MinX = 480000, MinY = 6670000, MaxX = 480062, MaxY = 6670062 };
            var job = await api.DerivadoMdtAsync("local", area, 0.5, 0.5, "dxf_curvas");
            job = await api.AguardarJobAsync(job.JobId, null, CancellationToken.None, 100, 30000);
            string destino = Path.Combine(Path.GetTempPath(), "mdt-" + Guid.NewGuid().ToString("N"), "curvas.dxf");
            try
            {
                await api.BaixarAsync(job, destino, CancellationToken.None);
                var doc = AbrirDesenho();
                EntityFactory.InserirDxf(destino, new GeorefTransform(), "GEOM_MDT_CURVAS_MESTRA", false);
                var ents = ModelSpace(doc.Database);
                Assert.NotEmpty(ents);
                foreach (var e in ents) Console.WriteLine(e.GetType().Name + " " + e.Layer);
            }
            finally { if (Directory.Exists(Path.GetDirectoryName(destino))) Directory.Delete(Path.GetDirectoryName(destino), true); }
        }

        [Fact]
        public void Gm3dAgrupar_MalhasDaCamadaViramUmGrupo()
        {
            var doc = AbrirDesenho();
            var tin = SuperficieTin.Construir(new List<double[]> { new[] { 0.0, 0, 0 }, new[] { 10.0, 0, 1 }, new[] { 0.0, 10, 2 }, new[] { 10.0, 10, 3 } }, 0);
            SuperficieBuilder.Desenhar(doc, tin, "Modelo 3D Georreferenciado");
            SuperficieBuilder.Desenhar(doc, tin, "outra");
            var r = MalhaEdicao.Agrupar(doc, "Modelo 3D Georreferenciado");
            Console.WriteLine(r.Mensagem + " " + r.MalhasEntrada);
            Assert.Equal(1, r.MalhasEntrada);
        }

        [Fact]
        public void GmSupRecortar_MorroSaiEOBuracoFecha()
        {
            var doc = AbrirDesenho();
            var pts = new List<double[]>();
            for (int i = 0; i <= 6; i++) for (int j = 0; j <= 6; j++) pts.Add(new[] { i * 10.0, j * 10.0, (i == 3 && j == 3) ? 30.0 : 5.0 });
            var tin = SuperficieTin.Construir(pts, 0);
            SuperficieBuilder.Desenhar(doc, tin);
            int antes = tin.Triangulos.Count;
            var r = SuperficieBuilder.Atual.RecortarEUnir(new List<double[]> { new[] { 25.0, 25 }, new[] { 35.0, 25 }, new[] { 35.0, 35 }, new[] { 25.0, 35 } });
            Console.WriteLine($"{antes} rem {r.TriRemovidos} novos {r.TriNovos} pts {r.PontosRemovidos} fech {r.BuracosFechados} ab {r.BuracosAbertos}");
            var res = SuperficieBuilder.Redesenhar(doc);
            var ents = ModelSpace(doc.Database);
            Console.WriteLine(string.Join(",", ents.GroupBy(e => e.GetType().Name).Select(g => g.Key + g.Count())));
            Assert.DoesNotContain(SuperficieBuilder.Atual.Pontos, p => p[2] > 10);
        }
    }
}
