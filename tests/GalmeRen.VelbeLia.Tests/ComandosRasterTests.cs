/*
 * Tests what the raster, map and palette commands do once past the license check, all driven
 * against a live active drawing and the portal fixture. Each test opens an empty drawing in its
 * own temporary folder and logs into the local portal. It then runs a command's code path
 * directly: the ortho clipping job, the .gm package windows, dynamic and tiled base maps, mesh
 * materials, offline ortho, the tool palette and the geoportal window. Forms and UI-bound tasks
 * run on the UI thread through TelaTeste.Rodar, and NaTela pumps messages while an async task
 * finishes. The tests share static PluginApp fields, the active document and the command-line
 * queue, so each test saves and restores what it changes in finally and deletes cache folders
 * named after its municipality.
 */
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
        /// <summary>
        /// Shared by every test in the class; only its Url and the login it accepts are used here.
        /// </summary>
        private readonly PortalTests.PortalLocal _portal;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, created in
        /// the constructor and removed in Dispose.
        /// </summary>
        private readonly string _pasta = Path.Combine(Path.GetTempPath(), "velbelia_raster_" + Guid.NewGuid().ToString("N"));

        // A ortofoto do portal de teste: 64 × 64 px de 1 m a partir de (480000, 6670000), EPSG:31982.
        private static readonly Bbox Area = new Bbox { MinX = 480000, MinY = 6670000, MaxX = 480032, MaxY = 6670032 };
        /// <summary>
        /// The offsets equal Area's minimum corner, so geometry placed at Area lands at drawing
        /// coordinates relative to it: X 480000 − 480000 = 0 and 480032 − 480000 = 32. That is why
        /// the raster tests expect a corner at (0, 0) with sides of 32.
        /// </summary>
        private static readonly GeorefTransform Georef = new GeorefTransform { Epsg = 31982, OffsetX = 480000, OffsetY = 6670000 };

        public ComandosRasterTests(PortalTests.PortalLocal portal)
        {
            _portal = portal;
            // Tests write drawings, packages and images here before anything else runs.
            Directory.CreateDirectory(_pasta);
            // Commands other tests left on the command line would be read as this test's.
            while (Autodesk.AutoCAD.ApplicationServices.LinhaDeComando.TentarLer(out _)) { }
        }

        /// <summary>
        /// Cleanup errors are swallowed so that a file still in use cannot turn a passing test into
        /// a failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_pasta, true); } catch { } }

        /// <summary>
        /// Gives a client logged into the fixture portal with its fixed test account; the other API
        /// clients in these tests take it as their credentials.
        /// </summary>
        private async Task<GeoNodeAuthClient> Entrar()
        {
            // The fixture URL is normalized first so that BaseUrl, which later builds the delivery
            // API address, has a consistent form.
            var auth = new GeoNodeAuthClient(UrlHelper.Normalizar(_portal.Url));
            await auth.LoginAsync("velbelia-cad-plugin", "ana", "segredo");
            return auth;
        }

        // Um desenho salvo na pasta do teste, ativo como o CAD deixa o desenho aberto.
        private Document AbrirDesenho()
        {
            // The .dwg is written empty because only its path matters. Output folders come from
            // it; for example, the fixed ortho tif is expected in "obra_VelbeLia" next to
            // "obra.dwg".
            string dwg = Path.Combine(_pasta, "obra.dwg");
            File.WriteAllBytes(dwg, new byte[0]);
            DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
            // The new Database(true, false) has default contents and no file read, and Adicionar
            // registers it under the given path.
            Document doc = docs.Adicionar(new Database(true, false), dwg);
            // Commands act on the active document, so this drawing must be made active before any
            // command code runs.
            docs.MdiActiveDocument = doc;
            return doc;
        }

        /// <summary>
        /// Lists the model-space entities of type T, read through a short read-only transaction
        /// that is disposed without a commit.
        /// </summary>
        private static List<T> NoModelo<T>(Document doc) where T : Entity
        {
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                // OfType drops other entity kinds, so faces and raster images in the same model
                // space can be counted separately.
                return ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
            }
        }

        /// <summary>
        /// Checks the image's insertion corner and its width and height in drawing units to 6
        /// decimal places. Only the X part of the X axis and the Y part of the Y axis are compared.
        /// </summary>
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

            // Asks the delivery API for a clip of the ortho over Area; the reply carries a job id
            // and not yet the file.
            var job = await api.RecorteOrtoAsync("local", Area);
            // The finished job returned by the wait replaces the first one, because BaixarAsync
            // downloads from the completed job.
            job = await api.AguardarJobAsync(job.JobId, null);
            string destino = Path.Combine(_pasta, "orto.tif");
            await api.BaixarAsync(job, destino);
            // Attaching with Georef places the downloaded file in drawing coordinates on the named
            // layer.
            EntityFactory.AnexarRaster(destino, Area, Georef, "OrtoImagem Georreferenciada");

            var img = Assert.Single(NoModelo<RasterImage>(doc));
            Assert.Equal("OrtoImagem Georreferenciada", img.Layer);
            // Area spans 480000..480032 and 6670000..6670032, and Georef subtracts (480000,
            // 6670000), giving corner (0, 0) and sides 32 × 32.
            CantoELados(img, 0, 0, 32, 32);
        }

        // Pacote .gm da ortofoto do portal, como a janela da ortofoto o grava.
        private async Task<string> PacoteDoPortal(GeoNodeAuthClient auth)
        {
            // WMTS capabilities must be loaded before PacoteGm can request tiles for a layer.
            var wmts = new WmtsClient(auth);
            await wmts.CarregarAsync();
            string gm = Path.Combine(_pasta, "orto.gm");
            // The count returned by the download must be positive, so an empty package fails here
            // rather than in the test that reads it.
            Assert.True(await PacoteGm.BaixarAsync(wmts, "geonode:orto", 31982, Area, 0.25, gm) > 0);
            return gm;
        }

        [Fact]
        public async Task GmOrtofoto_JanelaBaixaOPacoteQueViraTifEGmOrtofixarInsere()
        {
            Document doc = AbrirDesenho();
            var auth = await Entrar();
            var wmts = new WmtsClient(auth);
            await wmts.CarregarAsync();
            // Single fails the test if the catalog lacks the orto layer or lists it twice.
            var orto = (await new GeoNodeCatalogClient(auth).ListarDatasetsAsync()).Single(d => d.Alternate == "geonode:orto");
            // O pacote e os tiles vão para pastas do município: um nome só deste teste.
            string municipio = "teste-" + Guid.NewGuid().ToString("N");
            string antes = PluginApp.MunicipioAtual;
            // MunicipioAtual is static session state, so the previous value is kept and put back
            // in finally.
            PluginApp.MunicipioAtual = municipio;
            try
            {
                var janelas = new List<string>();
                // The form has to be built and driven on the UI thread; the tuple carries back
                // what the download produced.
                var (gm, area, qualidade) = TelaTeste.Rodar(() =>
                {
                    // Constructor arguments are the WMTS client, the one dataset offered, a
                    // name-to-extent lookup that always returns null, the EPSG code, the area, its
                    // description, and no clipping polygon.
                    using (var form = new GalmeRen.VelbeLia.ZWCAD.Ui.OrtofotoForm(wmts, new List<DatasetGeoNode> { orto }, nm => null, 31982, Area, "Área definida no desenho", null))
                    {
                        // Whatever TelaTeste.Baixar collects in janelas while driving the download
                        // must stay empty, as asserted below.
                        TelaTeste.Baixar(form, janelas);
                        return (form.CaminhoGm, form.AreaFinal, form.Qualidade);
                    }
                }, "a janela da ortofoto");
                Assert.Empty(janelas);
                Assert.True(File.Exists(gm));

                // The package becomes a tif at the output resolution chosen in the window, and the
                // insertion is left pending.
                string tif = await OrtofotoFixa.FixarJp2Async(gm, orto.Alternate, Georef, "OrtoImagem Georreferenciada", area, null, qualidade.ResSaida, null);

                // The tif goes into a folder named after the drawing plus "_VelbeLia", next to the
                // drawing's path.
                Assert.Equal(Path.Combine(_pasta, "obra_VelbeLia"), Path.GetDirectoryName(tif));
                // The fix step types the _GMORTOFIXAR command instead of inserting the image. The
                // test reads that command off the command line, then calls InserirPendente in
                // place of the CAD running it.
                Assert.Equal("_GMORTOFIXAR", doc.Editor.GetString("").StringResult);
                OrtofotoFixa.InserirPendente();
                var img = Assert.Single(NoModelo<RasterImage>(doc));
                Assert.Equal("OrtoImagem Georreferenciada", img.Layer);
                CantoELados(img, 0, 0, 32, 32);
                // Sem pedido novo, o GMORTOFIXAR seguinte não insere nada.
                OrtofotoFixa.InserirPendente();
                Assert.Single(NoModelo<RasterImage>(doc));
                // The package and its folder are removed here; the non-recursive delete removes
                // the folder only if nothing else is left in it.
                File.Delete(gm);
                try { Directory.Delete(Path.GetDirectoryName(gm)); } catch { }
            }
            finally
            {
                PluginApp.MunicipioAtual = antes;
                // Tiles and packages were cached under the test's municipality name, so that whole
                // subtree is removed.
                try { Directory.Delete(Path.Combine(PluginApp.Cache.Raiz, municipio), true); } catch { }
            }
        }

        [Fact]
        public async Task GmOrtofoto_PacoteRecortadoNaoServeParaAMesmaAreaSemPoligono()
        {
            var auth = await Entrar();
            var wmts = new WmtsClient(auth);
            await wmts.CarregarAsync();
            var orto = (await new GeoNodeCatalogClient(auth).ListarDatasetsAsync()).Single(d => d.Alternate == "geonode:orto");
            string municipio = "teste-" + Guid.NewGuid().ToString("N");
            string antes = PluginApp.MunicipioAtual;
            PluginApp.MunicipioAtual = municipio;
            // A triangle on three corners of Area, used as the clipping polygon for the first
            // package.
            var tri = new List<PacoteGm.PontoGm> { new PacoteGm.PontoGm { X = 480000, Y = 6670000 },
                new PacoteGm.PontoGm { X = 480032, Y = 6670000 }, new PacoteGm.PontoGm { X = 480000, Y = 6670032 } };
            string gm = null;
            try
            {
                var janelas = new List<string>();
                // Runs the ortho window once with the given polygon, or none, and returns the path
                // of the package it wrote.
                string Baixar(List<PacoteGm.PontoGm> poligono) => TelaTeste.Rodar(() =>
                {
                    using (var form = new GalmeRen.VelbeLia.ZWCAD.Ui.OrtofotoForm(wmts, new List<DatasetGeoNode> { orto }, nm => null, 31982, Area, "Área definida no desenho", poligono))
                    { TelaTeste.Baixar(form, janelas); return form.CaminhoGm; }
                }, "a janela da ortofoto");
                // A package made with a polygon is marked Recorte in its header.
                Assert.True(PacoteGm.LerCabecalho(Baixar(tri)).Recorte);
                // Asking again for the same area without a polygon must produce a package whose
                // header says it is not clipped. The clipped one is not served again for the whole
                // area.
                gm = Baixar(null);
                Assert.Empty(janelas);
                Assert.False(PacoteGm.LerCabecalho(gm).Recorte);
            }
            finally
            {
                PluginApp.MunicipioAtual = antes;
                // Only the second package's path is kept, so its folder is deleted only if that
                // download got as far as returning one.
                if (gm != null) try { Directory.Delete(Path.GetDirectoryName(gm), true); } catch { }
                try { Directory.Delete(Path.Combine(PluginApp.Cache.Raiz, municipio), true); } catch { }
            }
        }

        [Fact]
        public void GmOrtofoto_JanelaAbreComAListaVazia()
        {
            int controles = TelaTeste.Rodar(() =>
            {
                // With no datasets and an unauthenticated client, the form must still build its
                // controls instead of throwing.
                using (var form = new GalmeRen.VelbeLia.ZWCAD.Ui.OrtofotoForm(new WmtsClient(null), new List<DatasetGeoNode>(), nm => null, 31982, Area, "Área definida no desenho", null))
                    return form.Controls.Count;
            }, "a janela da ortofoto");
            Assert.True(controles > 0);
        }

        // Roda na thread de tela esperando a tarefa sem travar as janelas e os relógios dela.
        private static void NaTela(Func<Task> acao, string oQue)
        {
            TelaTeste.Rodar(() =>
            {
                // The task starts inside the UI thread, so its continuations are queued back to
                // that thread's message loop.
                Task t = acao();
                var limite = DateTime.UtcNow.AddSeconds(30);
                // DoEvents lets those queued continuations and form timers run. Blocking on the
                // task here would stop them, and the task could never finish. The loop gives up
                // after 30 seconds.
                while (!t.IsCompleted && DateTime.UtcNow < limite) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(10); }
                Assert.True(t.IsCompleted, oQue + " não terminou");
                // GetResult rethrows the task's own exception, so a failure shows its real cause
                // instead of a timeout.
                t.GetAwaiter().GetResult();
                return 0;
            }, oQue);
        }

        [Fact]
        public async Task GmMapadin_PacoteLocalViraMapaDinamicoQueDesligaERemove()
        {
            Document doc = AbrirDesenho();
            string gm = await PacoteDoPortal(await Entrar());

            // The package made by PacoteDoPortal is added as a dynamic map under the title
            // "Ortofoto 2024", placed with Georef.
            NaTela(() => MapaDinamico.AdicionarLocalAsync(gm, "Ortofoto 2024", Georef), "o mapa dinâmico");
            try
            {
                Assert.True(MapaDinamico.Ativo);
                Assert.Equal(1, MapaDinamico.Quantidade);
                var img = Assert.Single(NoModelo<RasterImage>(doc));
                // The raster's layer name is fixed; it does not follow the title passed in.
                Assert.Equal("GEOM_WMS_ORTOFOTO", img.Layer);

                // Desligar pausa e a imagem fica; Remover apaga a imagem e a camada dinâmica.
                TelaTeste.Rodar(() => { MapaDinamico.Desligar(); return 0; }, "desligar");
                Assert.False(MapaDinamico.Ativo);
                Assert.Single(NoModelo<RasterImage>(doc));
                TelaTeste.Rodar(() => { MapaDinamico.Limpar(); return 0; }, "remover");
                Assert.Equal(0, MapaDinamico.Quantidade);
                Assert.Empty(NoModelo<RasterImage>(doc));
            }
            finally { TelaTeste.Rodar(() => { MapaDinamico.Limpar(); return 0; }, "remover"); }
        }

        // Uma imagem de 64 × 64 px com world file: sem sistema próprio, como uma foto posicionada.
        private string ImagemComWorldFile()
        {
            // Starting from the test binaries folder, each step moves to the parent folder until
            // the one holding the solution file is found. The test data is then located from
            // there.
            string raiz = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(raiz, "GalmeRen.VelbeLia.sln"))) raiz = Path.GetDirectoryName(raiz.TrimEnd(Path.DirectorySeparatorChar));
            string camadas = Path.Combine(raiz, "tests", "GalmeRen.VelbeLia.Tests", "data", "portal", "camadas");
            string png = Path.Combine(_pasta, "foto.png");
            File.Copy(Path.Combine(camadas, "orto.png"), png);
            // The world file needs the same base name as the image to be found next to it, so it
            // is copied as foto.pgw.
            File.Copy(Path.Combine(camadas, "orto.pgw"), Path.Combine(_pasta, "foto.pgw"));
            return png;
        }

        [Fact]
        public async Task OgrExterno_ImagemSemSistemaViraGeoTiffNosLimitesENoEpsgDados()
        {
            string png = ImagemComWorldFile();

            var info = await OgrExterno.InfoRasterAsync(png, CancellationToken.None);
            Assert.True(info.Georreferenciado);
            // An EPSG of 0 means the image is georeferenced by its world file but has no
            // coordinate system of its own.
            Assert.Equal(0, info.Epsg);
            Assert.Equal(64, info.Largura);

            // Com limites, a posição vem deles; o EPSG vale porque a imagem não tem sistema.
            string tif = Path.Combine(_pasta, "foto.tif");
            var pct = new List<int>();
            // Explicit limits set the position, and 31982 is assigned because the source has no
            // system.
            await OgrExterno.GeoTiffAsync(png, tif, 31982, new double[] { 480000, 6670032, 480032, 6670064 }, new SincronoProgresso(pct), CancellationToken.None);
            var saida = await OgrExterno.InfoRasterAsync(tif, CancellationToken.None);
            Assert.Equal("GTiff", saida.Driver);
            Assert.Equal(31982, saida.Epsg);
            Assert.Equal(64, saida.Largura);
            // Progress is recorded synchronously, so the last value is already in the list when
            // the await returns, and it must be 100.
            Assert.Equal(100, pct.Last());
        }

        /// <summary>
        /// Stores each report at once on the calling thread. Progress&lt;T&gt; would instead post
        /// to the captured context and could deliver values after the await.
        /// </summary>
        private sealed class SincronoProgresso : IProgress<int>
        {
            private readonly List<int> _valores;
            public SincronoProgresso(List<int> valores) { _valores = valores; }
            public void Report(int v) { _valores.Add(v); }
        }

        [Fact]
        public async Task GmMapafundo_TilesDoPortalEntramNoDesenhoESaemNoLimpar()
        {
            Document doc = AbrirDesenho();
            var auth = await Entrar();
            var orto = (await new GeoNodeCatalogClient(auth).ListarDatasetsAsync()).Single(d => d.Alternate == "geonode:orto");
            // The four session fields this test overwrites are saved as one tuple and restored
            // together in finally.
            var sessao = (PluginApp.Auth, PluginApp.Wmts, PluginApp.Capabilities, PluginApp.MunicipioAtual);
            string municipio = "teste-" + Guid.NewGuid().ToString("N");
            // The test municipality and the freshly logged-in client replace the session's values,
            // and Wmts is cleared.
            PluginApp.Auth = auth; PluginApp.Wmts = null; PluginApp.MunicipioAtual = municipio;
            PluginApp.Capabilities = new WmsCapabilitiesClient(auth);
            try
            {
                // The capabilities must be loaded before MapaTiles can look the layer up.
                await PluginApp.Capabilities.CarregarAsync();
                NaTela(() => MapaTiles.AdicionarAsync(orto, Georef, 31982), "o mapa de fundo");

                Assert.True(MapaTiles.Ativo);
                // The current key combines the portal label and the dataset title with a middle
                // dot.
                Assert.Equal("GeoMunicípios · Ortofoto 2024", MapaTiles.ChaveAtual);
                var tiles = NoModelo<RasterImage>(doc);
                Assert.NotEmpty(tiles);
                // Every tile must sit on a layer built from the "GEOM_WMS_" prefix and the layer's
                // short name.
                Assert.All(tiles, t => Assert.Equal("GEOM_WMS_" + GeoJsonFactory.NomeCurto("geonode:orto"), t.Layer));
                TelaTeste.Rodar(() => { MapaTiles.Limpar(); return 0; }, "remover");
                Assert.Empty(NoModelo<RasterImage>(doc));
                Assert.False(MapaTiles.Ativo);
            }
            finally
            {
                TelaTeste.Rodar(() => { MapaTiles.Limpar(); return 0; }, "remover");
                (PluginApp.Auth, PluginApp.Wmts, PluginApp.Capabilities, PluginApp.MunicipioAtual) = sessao;
                try { Directory.Delete(Path.Combine(PluginApp.Cache.Raiz, municipio), true); } catch { }
            }
        }

        [Fact]
        public async Task GmTextura_OrtoDoWmsViraMaterialNaMalha()
        {
            Document doc = AbrirDesenho();
            var auth = await Entrar();
            var catalogo = new GeoNodeCatalogClient(auth);
            // Writing a layer and an entity needs the document lock as well as a transaction.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var camadas = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForWrite);
                var camada = new LayerTableRecord { Name = "GEOM_MESH" };
                camadas.Add(camada);
                tr.AddNewlyCreatedDBObject(camada, true);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                // A 32 × 32 face on the GEOM_MESH layer, matching Area's size after the Georef
                // offset, gives the material a mesh to land on.
                var face = new Face(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, 0), new Autodesk.AutoCAD.Geometry.Point3d(32, 0, 0),
                    new Autodesk.AutoCAD.Geometry.Point3d(32, 32, 0), new Autodesk.AutoCAD.Geometry.Point3d(0, 32, 0), true, true, true, true);
                face.SetDatabaseDefaults();
                face.Layer = "GEOM_MESH";
                ms.AppendEntity(face);
                tr.AddNewlyCreatedDBObject(face, true);
                tr.Commit();
            }

            string png = Path.Combine(_pasta, "textura.png");
            // Fetches a 64 × 64 px WMS image of Area in EPSG 31982 to use as the texture.
            await catalogo.BaixarWmsAsync(catalogo.UrlWms("geonode:orto", Area, 31982, 64, 64), png);
            MaterialOrto.Criar("GeoMun_Ortofoto", png, Area, Georef, true, false);
            // The return value counts the entities that got the material; exactly one face exists
            // on GEOM_MESH, so 1 is expected.
            int n = MaterialOrto.AplicarNaCamada("GEOM_MESH", "GeoMun_Ortofoto");

            Assert.Equal(1, n);
            Assert.Equal("GeoMun_Ortofoto", Assert.Single(NoModelo<Face>(doc)).Material);
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var mats = (DBDictionary)tr.GetObject(doc.Database.MaterialDictionaryId, OpenMode.ForRead);
                var mat = (Material)tr.GetObject(mats.GetAt("GeoMun_Ortofoto"), OpenMode.ForRead);
                // The material's diffuse map must point at the downloaded file itself.
                Assert.Equal(png, ((Autodesk.AutoCAD.GraphicsInterface.ImageFileTexture)mat.Diffuse.Map.Texture).SourceFileName);
            }
            // O realista é refeito para mostrar o material: 2D e de volta ao realista.
            Assert.Equal(new[] { "._SHADEMODE", "_2", "._SHADEMODE", "_R" },
                Enumerable.Range(0, 4).Select(_ => doc.Editor.GetString("").StringResult));

            // Outra textura com o mesmo nome muda o material que a malha já tem.
            string outra = Path.Combine(_pasta, "textura2.png");
            File.Copy(png, outra);
            // A second Criar with the same name reuses the material the face already references
            // and only changes its texture file.
            MaterialOrto.Criar("GeoMun_Ortofoto", outra, Area, Georef, true, false);
            // The second Criar queues the shade-mode commands again, and they are drained so no
            // later test reads them as its own.
            while (LinhaDeComando.TentarLer(out _)) { }
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Reading through the face's MaterialId proves the face still points at the
                // updated material, not at a new copy.
                var mat = (Material)tr.GetObject(Assert.Single(NoModelo<Face>(doc)).MaterialId, OpenMode.ForRead);
                Assert.Equal(outra, ((Autodesk.AutoCAD.GraphicsInterface.ImageFileTexture)mat.Diffuse.Map.Texture).SourceFileName);
            }
        }

        [Fact]
        public async Task GmOrtooffline_JanelaBaixaAOrtoDoMunicipioParaUsoOffline()
        {
            var auth = await Entrar();
            var wmts = new WmtsClient(auth);
            await wmts.CarregarAsync();
            var caps = new WmsCapabilitiesClient(auth);
            await caps.CarregarAsync();
            var rasters = (await new GeoNodeCatalogClient(auth).ListarDatasetsAsync()).Where(d => d.Tipo == GeoNodeTipo.Ortofoto).ToList();
            // Gives the extent of a layer in EPSG 31982 from the WMS capabilities, or null when
            // the layer is not found there.
            Func<string, Bbox> extDe = nm => caps.CamadaEm(GeoServerApi.NomeCamada(nm), 31982, out var e) ? e : null;
            string pasta = OrtofotoOffline.Pasta(PluginApp.Cache.Raiz, auth.BaseUrl);
            // The offline folder is shared cache; it is deleted in finally only if this test is
            // the one that created it.
            bool havia = Directory.Exists(pasta);
            try
            {
                var janelas = new List<string>();
                var baixada = TelaTeste.Rodar(() =>
                {
                    using (var form = new GalmeRen.VelbeLia.ZWCAD.Ui.OrtoOfflineForm(wmts, rasters, extDe, 31982, auth.BaseUrl))
                    {
                        TelaTeste.Baixar(form, janelas);
                        return form.Baixada;
                    }
                }, "a ortofoto offline");

                Assert.Empty(janelas);
                Assert.NotNull(baixada);
                Assert.Equal("geonode:orto", baixada.Alternate);
                Assert.True(baixada.Tiles > 0);
                // Looking up the layer afterwards must return the very package the window
                // reported.
                var achada = OrtofotoOffline.Achar(PluginApp.Cache.Raiz, "geonode:orto", auth.BaseUrl);
                Assert.Equal(baixada.CaminhoGm, achada.CaminhoGm);
                // The package is opened to confirm it records the EPSG code the window was given.
                using (var p = PacoteGm.Abrir(achada.CaminhoGm))
                    Assert.Equal(31982, p.Epsg);
            }
            finally { if (!havia) try { Directory.Delete(pasta, true); } catch { } }
        }

        [Fact]
        public void GmPainel_PaletaMostraAsFerramentasDaLicencaEOBotaoDigitaOComando()
        {
            Document doc = AbrirDesenho();
            var textos = TelaTeste.Rodar(() =>
            {
                // The palette opens as a form among Application.OpenForms, found by the
                // PainelFerramentas it contains.
                GalmeRen.VelbeLia.ZWCAD.Paleta.PaletaFerramentas.Mostrar();
                var janela = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>()
                    .Single(f => TelaTeste.Todos(f).OfType<GalmeRen.VelbeLia.ZWCAD.Paleta.PainelFerramentas>().Any());
                var botoes = TelaTeste.Todos(janela).OfType<System.Windows.Forms.Button>().ToList();
                // Clicking the first button (Licença) must type its command; the window is then
                // hidden so it does not stay open for other tests.
                botoes[0].PerformClick();
                janela.Hide();
                return botoes.Select(b => b.Text).ToList();
            }, "a paleta");

            // Sem licença a paleta segue a faixa bloqueada: só licença e atualizações.
            Assert.Equal(new[] { "Licença (bloqueado)", "Atualizações" }, textos);
            // The click's command is read back from the command line instead of running.
            Assert.Equal("GMLICENCA", doc.Editor.GetString("").StringResult);
        }

        [Fact]
        public void GmGeoportal_AbreUmaJanelaSoEAvisaQuandoONavegadorNaoSobe()
        {
            var (abertas, aviso) = TelaTeste.Rodar(() =>
            {
                GalmeRen.VelbeLia.ZWCAD.Ui.GeoportalPalette.Mostrar(_portal.Url);
                // A second Mostrar must reuse the open window, so only one GeoportalPalette is
                // counted.
                GalmeRen.VelbeLia.ZWCAD.Ui.GeoportalPalette.Mostrar(_portal.Url);
                var janelas = System.Windows.Forms.Application.OpenForms.OfType<GalmeRen.VelbeLia.ZWCAD.Ui.GeoportalPalette>().ToList();
                var rotulo = TelaTeste.Todos(janelas[0]).OfType<System.Windows.Forms.Label>().Single();
                var limite = DateTime.UtcNow.AddSeconds(4);
                // The label reads "Abrindo…" while the viewer loads. The loop waits up to 4
                // seconds for it to change to the warning.
                while (rotulo.Text.StartsWith("Abrindo") && DateTime.UtcNow < limite) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(10); }
                string texto = rotulo.Text;
                janelas[0].Close();
                return (janelas.Count, texto);
            }, "o geoportal");

            Assert.Equal(1, abertas);
            Assert.StartsWith("Não consegui abrir o visualizador aqui dentro.", aviso);
        }

        [Fact]
        public void GmTexteste_QuatroMapeamentosViramMateriaisComAFolhaEATransparencia()
        {
            Document doc = AbrirDesenho();
            string folha = ImagemComWorldFile();
            string alfa = Path.Combine(_pasta, "alfa.png");
            File.Copy(folha, alfa);
            var nomes = new List<string>();
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The three points span 3 units in X (−1.5 to 1.5) and 5 units in Z, and give each
                // of the four mappers its frame.
                var p1 = new Autodesk.AutoCAD.Geometry.Point3d(-1.5, 0, 0);
                var p2 = new Autodesk.AutoCAD.Geometry.Point3d(1.5, 0, 0);
                var p4 = new Autodesk.AutoCAD.Geometry.Point3d(-1.5, 0, 5);
                for (int modo = 1; modo <= 4; modo++)
                    nomes.Add(TexturaTeste.CriarMaterialTexturado(doc.Database, tr, "GeoMun_Folha_v" + modo, folha, alfa,
                        TexturaTeste.MapperPorModo(p1, p2, p4, modo), out string _));
                tr.Commit();
            }

            Assert.Equal(new[] { "GeoMun_Folha_v1", "GeoMun_Folha_v2", "GeoMun_Folha_v3", "GeoMun_Folha_v4" }, nomes);
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var mats = (DBDictionary)tr.GetObject(doc.Database.MaterialDictionaryId, OpenMode.ForRead);
                var mat = (Material)tr.GetObject(mats.GetAt("GeoMun_Folha_v1"), OpenMode.ForRead);
                Assert.Equal(folha, ((Autodesk.AutoCAD.GraphicsInterface.ImageFileTexture)mat.Diffuse.Map.Texture).SourceFileName);
                // The second image becomes the opacity map, which gives the sheet its
                // transparency.
                Assert.Equal(alfa, ((Autodesk.AutoCAD.GraphicsInterface.ImageFileTexture)mat.Opacity.Map.Texture).SourceFileName);
            }
        }

        private Document OutroDesenho(string nome)
        {
            string dwg = Path.Combine(_pasta, nome + ".dwg");
            File.WriteAllBytes(dwg, new byte[0]);
            // Unlike AbrirDesenho, this adds a drawing without making it active.
            return Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.Adicionar(new Database(true, false), dwg);
        }

        [Fact]
        public async Task GmMapafundo_MontadoNoutroDesenhoTambemColocaOsTiles()
        {
            Document a = AbrirDesenho();
            var auth = await Entrar();
            var orto = (await new GeoNodeCatalogClient(auth).ListarDatasetsAsync()).Single(d => d.Alternate == "geonode:orto");
            var sessao = (PluginApp.Auth, PluginApp.Wmts, PluginApp.Capabilities, PluginApp.MunicipioAtual);
            string municipio = "teste-" + Guid.NewGuid().ToString("N");
            PluginApp.Auth = auth; PluginApp.Wmts = null; PluginApp.MunicipioAtual = municipio;
            PluginApp.Capabilities = new WmsCapabilitiesClient(auth);
            var docs = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
            Document b = OutroDesenho("outra");
            try
            {
                await PluginApp.Capabilities.CarregarAsync();
                NaTela(() => MapaTiles.AdicionarAsync(orto, Georef, 31982), "o mapa em A");
                Assert.NotEmpty(NoModelo<RasterImage>(a));
                // Changing the active document must happen on the UI thread.
                TelaTeste.Rodar(() => { docs.MdiActiveDocument = b; return 0; }, "trocar para B");
                // Adding the same map again after switching must still put tiles into B.
                NaTela(() => MapaTiles.AdicionarAsync(orto, Georef, 31982), "o mapa em B");
                Assert.NotEmpty(NoModelo<RasterImage>(b));
                // Clearing while A is active must remove A's tiles; B's are left for the cleanup
                // in finally.
                TelaTeste.Rodar(() => { docs.MdiActiveDocument = a; MapaTiles.Limpar(); return 0; }, "remover em A");
                Assert.Empty(NoModelo<RasterImage>(a));
            }
            finally
            {
                // Each drawing is made active in turn so that Limpar clears both, ending with A
                // active.
                TelaTeste.Rodar(() => { docs.MdiActiveDocument = b; MapaTiles.Limpar(); docs.MdiActiveDocument = a; MapaTiles.Limpar(); return 0; }, "remover");
                (PluginApp.Auth, PluginApp.Wmts, PluginApp.Capabilities, PluginApp.MunicipioAtual) = sessao;
                try { Directory.Delete(Path.Combine(PluginApp.Cache.Raiz, municipio), true); } catch { }
            }
        }

        [Fact]
        public async Task GmMapadin_ImagemVaiParaODesenhoDaCamadaMesmoTrocandoNoMeio()
        {
            Document a = AbrirDesenho();
            string gm = await PacoteDoPortal(await Entrar());
            var docs = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
            Document b = OutroDesenho("outra");
            try
            {
                // The active document switches to B right after the add starts and before it
                // finishes. The image must still land in A, the drawing that was active when the
                // add began.
                NaTela(() => { var t = MapaDinamico.AdicionarLocalAsync(gm, "Ortofoto 2024", Georef); docs.MdiActiveDocument = b; return t; }, "o mapa dinâmico");
                Assert.Empty(NoModelo<RasterImage>(b));
                Assert.Single(NoModelo<RasterImage>(a));
            }
            finally { TelaTeste.Rodar(() => { docs.MdiActiveDocument = a; MapaDinamico.Limpar(); docs.MdiActiveDocument = b; MapaDinamico.Limpar(); return 0; }, "remover"); }
        }
    }
}
