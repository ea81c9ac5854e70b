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
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using Xunit;

namespace GalmeRen.VelbeLia.Tests
{
    /// <summary>Estes testes mexem no desenho ativo e na sessão do plug-in: rodam sozinhos.</summary>
    [CollectionDefinition("Desenho ativo", DisableParallelization = true)]
    public class DesenhoAtivo { }

    /// <summary>Ortofoto, raster e mapas: o que cada comando faz depois da guarda da licença.</summary>
    [Collection("Desenho ativo")]
    public class ComandosRasterTests : IClassFixture<PortalTests.PortalLocal>, IDisposable
    {
        private readonly PortalTests.PortalLocal _portal;
        private readonly string _pasta = Path.Combine(Path.GetTempPath(), "velbelia_raster_" + Guid.NewGuid().ToString("N"));

        // A ortofoto do portal de teste: 64 × 64 px de 1 m a partir de (480000, 6670000), EPSG:31982.
        private static readonly Bbox Area = new Bbox { MinX = 480000, MinY = 6670000, MaxX = 480032, MaxY = 6670032 };
        private static readonly GeorefTransform Georef = new GeorefTransform { Epsg = 31982, OffsetX = 480000, OffsetY = 6670000 };

        public ComandosRasterTests(PortalTests.PortalLocal portal)
        {
            _portal = portal;
            Directory.CreateDirectory(_pasta);
        }

        public void Dispose() { try { Directory.Delete(_pasta, true); } catch { } }

        private async Task<GeoNodeAuthClient> Entrar()
        {
            var auth = new GeoNodeAuthClient(UrlHelper.Normalizar(_portal.Url));
            await auth.LoginAsync("velbelia-cad-plugin", "ana", "segredo");
            return auth;
        }

        // Um desenho salvo na pasta do teste, ativo como o CAD deixa o desenho aberto.
        private Document AbrirDesenho()
        {
            string dwg = Path.Combine(_pasta, "obra.dwg");
            File.WriteAllBytes(dwg, new byte[0]);
            DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
            Document doc = docs.Adicionar(new Database(true, false), dwg);
            docs.MdiActiveDocument = doc;
            return doc;
        }

        private static List<T> NoModelo<T>(Document doc) where T : Entity
        {
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                return ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
            }
        }

        private static void CantoELados(RasterImage img, double x, double y, double u, double v)
        {
            Assert.Equal(x, img.Orientation.Origin.X, 6);
            Assert.Equal(y, img.Orientation.Origin.Y, 6);
            Assert.Equal(u, img.Orientation.Xaxis.X, 6);
            Assert.Equal(v, img.Orientation.Yaxis.Y, 6);
        }

        [Fact]
        public async Task GmOrto_RecorteDoServidorBaixadoViraImagemNoDesenho()
        {
            Document doc = AbrirDesenho();
            var auth = await Entrar();
            var api = new DeliveryApiClient(auth.BaseUrl + "/geopdg-api", auth);

            var job = await api.RecorteOrtoAsync("local", Area);
            job = await api.AguardarJobAsync(job.JobId, null);
            string destino = Path.Combine(_pasta, "orto.tif");
            await api.BaixarAsync(job, destino);
            EntityFactory.AnexarRaster(destino, Area, Georef, "OrtoImagem Georreferenciada");

            var img = Assert.Single(NoModelo<RasterImage>(doc));
            Assert.Equal("OrtoImagem Georreferenciada", img.Layer);
            CantoELados(img, 0, 0, 32, 32);
        }

        // Pacote .gm da ortofoto do portal, como a janela da ortofoto o grava.
        private async Task<string> PacoteDoPortal(GeoNodeAuthClient auth)
        {
            var wmts = new WmtsClient(auth);
            await wmts.CarregarAsync();
            string gm = Path.Combine(_pasta, "orto.gm");
            Assert.True(await PacoteGm.BaixarAsync(wmts, "geonode:orto", 31982, Area, 0.25, gm) > 0);
            return gm;
        }

        [Fact]
        public async Task GmOrtofoto_PacoteViraTifEGmOrtofixarInsereNaPastaDoDesenho()
        {
            Document doc = AbrirDesenho();
            string gm = await PacoteDoPortal(await Entrar());

            string tif = await OrtofotoFixa.FixarJp2Async(gm, "geonode:orto", Georef, "OrtoImagem Georreferenciada", Area, null, 1.0, null);

            Assert.Equal(Path.Combine(_pasta, "obra_VelbeLia"), Path.GetDirectoryName(tif));
            Assert.Equal("_GMORTOFIXAR", doc.Editor.GetString("").StringResult);
            OrtofotoFixa.InserirPendente();
            var img = Assert.Single(NoModelo<RasterImage>(doc));
            Assert.Equal("OrtoImagem Georreferenciada", img.Layer);
            CantoELados(img, 0, 0, 32, 32);
            // Sem pedido novo, o GMORTOFIXAR seguinte não insere nada.
            OrtofotoFixa.InserirPendente();
            Assert.Single(NoModelo<RasterImage>(doc));
        }
    }
}
