/*
 * Integration tests for the portal uploads: each test logs in to the local portal fixture and
 * opens a fresh drawing georeferenced to EPSG 31982. It then calls private Comandos members
 * through reflection and checks the result through the catalog, WMS or API. Entrar must run before
 * any upload, because it publishes the session the commands read through PluginApp and makes the
 * new drawing active. Enviar runs the upload on the UI thread and answers its modal dialogs from a
 * timer, returning the text each non-upload dialog showed so the assertions can check the
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Xunit;
using Comandos = GalmeRen.VelbeLia.ZWCAD.Comandos;

namespace GalmeRen.VelbeLia.Tests
{
    /// <summary>Os envios ao portal (ortofoto, raster, camada, modelo 3D, nuvem) do ponto logo depois da licença.</summary>
    [Collection("Desenho ativo")]
    public class ComandosEnvioTests : IClassFixture<PortalTests.PortalLocal>, IDisposable
    {
        /// <summary>
        /// Shared portal fixture supplying the Url that every login and catalog call goes through.
        /// </summary>
        private readonly PortalTests.PortalLocal _portal;
        /// <summary>
        /// Unique temp folder for this test instance, so files like quadra_nova.tif never clash
        /// between tests; Dispose removes it.
        /// </summary>
        private readonly string _pasta = Path.Combine(Path.GetTempPath(), "velbelia_envio_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A 64 × 64 unit square; with the 64 × 64 px WMS request in the orthophoto test, this
        /// gives one drawing unit per pixel.
        /// </summary>
        private static readonly Bbox Area = new Bbox { MinX = 480000, MinY = 6670000, MaxX = 480064, MaxY = 6670064 };

        public ComandosEnvioTests(PortalTests.PortalLocal portal)
        {
            _portal = portal;
            Directory.CreateDirectory(_pasta);
            // Keeps calling TentarLer until it reports nothing, so the test starts with no pending
            // command-line input.
            while (LinhaDeComando.TentarLer(out _)) { }
        }

        /// <summary>
        /// Errors while deleting are swallowed so a still-open file does not turn cleanup into a
        /// test failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_pasta, true); } catch { } }

        private async Task<GeoNodeAuthClient> Login(string usuario)
        {
            var auth = new GeoNodeAuthClient(UrlHelper.Normalizar(_portal.Url));
            await auth.LoginAsync("velbelia-cad-plugin", usuario, "segredo");
            return auth;
        }

        // Entra como "ana" e publica a sessão como o login do plug-in faz; o desenho fica no sistema do portal.
        private async Task<GeoNodeAuthClient> Entrar()
        {
            // The generation is taken before the awaits and handed back to AplicarSessao; the
            // Assert requires the session to be accepted.
            int geracao = PluginApp.NovaConexao();
            var auth = await Login("ana");
            var catalogo = new GeoNodeCatalogClient(auth);
            var datasets = await catalogo.ListarDatasetsAsync();
            Assert.True(PluginApp.AplicarSessao(geracao, auth, auth.BaseUrl, UrlHelper.NomeMunicipio(auth.BaseUrl), catalogo, datasets,
                PerfilAcesso.Calcular(auth, "ana", datasets)));
            DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
            // A random six-character suffix makes every call open a distinct drawing, so the
            // second Entrar in the layer test gets an empty one.
            docs.MdiActiveDocument = docs.Adicionar(new Database(true, false), "Desenho" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".dwg");
            // The document lock is held while the georeference with EPSG 31982 is written into the
            // new drawing.
            using (docs.MdiActiveDocument.LockDocument()) XDataHelper.GravarGeoref(new GeorefTransform { Epsg = 31982 });
            return auth;
        }

        /// <summary>
        /// Looks the member up by name among non-public static and instance methods; alvo is null
        /// for static ones, and exceptions arrive wrapped in TargetInvocationException.
        /// </summary>
        private static T Chamar<T>(object alvo, string metodo, params object[] args) =>
            (T)typeof(Comandos).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(alvo, args);

        // O passo comum dos envios (Comandos.EnviarAoPortalAsync), com o preparo que o comando monta.
        private static Task EnviarAoPortal(string titulo, string oque, string sugerido, Func<CancellationToken, Task<List<ArquivoEnvio>>> preparo) =>
            Chamar<Task>(null, "EnviarAoPortalAsync", titulo, oque, "arquivo do teste", sugerido, null,
                ("Preparando", (Func<ProgressoTarefa, CancellationToken, Task<List<ArquivoEnvio>>>)((pt, ct) => preparo(ct))), null, null);

        /// <summary>
        /// Roda o envio na thread de tela e responde como o usuário: confirma a tela do envio (com
        /// "Eu e o grupo" quando pedido) e fecha as caixas; devolve "título: textos" de cada caixa.
        /// </summary>
        private static List<string> Enviar(Func<Task> envio, bool comGrupo = false)
        {
            // Collects one entry per modal dialog other than EnviarForm, in the order they
            // appeared.
            var janelas = new List<string>();
            TelaTeste.Rodar(() =>
            {
                using (var anfitriao = new Form { ShowInTaskbar = false })
                using (var relogio = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    Task t = null;
                    // The whole upload gets 50 seconds; past that the host closes and the Assert
                    // below fails.
                    var limite = DateTime.UtcNow.AddSeconds(50);
                    relogio.Tick += (s, e) =>
                    {
                        // Closing the host ends ShowDialog, which is what lets this method return
                        // once the task completes or the deadline passes.
                        if (t.IsCompleted || DateTime.UtcNow > limite) { relogio.Stop(); anfitriao.Close(); return; }
                        // Only a visible modal form other than the host counts, so the timer
                        // reacts to whichever dialog the upload is waiting on.
                        var f = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != anfitriao && x.Visible && x.Modal);
                        if (f == null) return;
                        var botoes = TelaTeste.Todos(f).OfType<Button>().ToList();
                        if (f is EnviarForm)
                        {
                            // Control.OnClick is protected, so the "Eu e o grupo" box is clicked
                            // through reflection before pressing Enviar.
                            if (comGrupo)
                                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)
                                    .Invoke(TelaTeste.Todos(f).OfType<CaixaMarcar>().Single(c => c.Text == "Eu e o grupo"), new object[] { EventArgs.Empty });
                            botoes.Single(b => b.Text == "Enviar").PerformClick();
                            return;
                        }
                        // Records "title: label | label" with empty labels dropped, then presses
                        // "Fechar", or the last button when there is none.
                        janelas.Add(f.Text + ": " + string.Join(" | ", TelaTeste.Todos(f).OfType<Label>().Select(l => l.Text).Where(x => x != "")));
                        (botoes.FirstOrDefault(b => b.Text == "Fechar") ?? botoes.Last()).PerformClick();
                    };
                    // The upload starts only after Shown, so it runs on the UI thread while
                    // ShowDialog pumps messages; t is set before the timer starts, so Tick never
                    // sees it null.
                    anfitriao.Shown += (s, e) => { t = envio(); relogio.Start(); };
                    anfitriao.ShowDialog();
                    // Closes any "GeoMunicípios" palette the command left open, so it does not
                    // show up as a form in later tests.
                    foreach (var paleta in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Text.StartsWith("GeoMunicípios")).ToList())
                        paleta.Close();
                    Assert.True(t.IsCompleted, "o envio não terminou");
                    // Rethrows any exception from the upload so the test fails with the real
                    // error.
                    t.GetAwaiter().GetResult();
                    return 0;
                }
            }, "o envio");
            return janelas;
        }

        // A imagem de 64 × 64 px com world file (sem sistema próprio) da pasta de dados, com outro nome.
        private string Imagem(string nome)
        {
            // Walks up from the test binaries until the folder holding the solution file, where
            // the data folder lives.
            string raiz = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(raiz, "GalmeRen.VelbeLia.sln"))) raiz = Path.GetDirectoryName(raiz.TrimEnd(Path.DirectorySeparatorChar));
            string camadas = Path.Combine(raiz, "tests", "GalmeRen.VelbeLia.Tests", "data", "portal", "camadas");
            string png = Path.Combine(_pasta, nome + ".png");
            File.Copy(Path.Combine(camadas, "orto.png"), png);
            // The world file is copied under the same base name, so the copy keeps its
            // georeferencing.
            File.Copy(Path.Combine(camadas, "orto.pgw"), Path.ChangeExtension(png, ".pgw"));
            return png;
        }

        [Fact]
        public async Task GmEnviarorto_PngComWorldFileVoltaPeloWmsNoMapaDeFundo()
        {
            await Entrar();
            string png = Imagem("quadra_nova"), tif = Path.Combine(_pasta, "quadra_nova.tif");
            // Sem sistema no arquivo: o do desenho (SistemaParaEnviar), e a imagem vira GeoTIFF.
            Assert.Equal(0, (await OgrExterno.InfoRasterAsync(png, CancellationToken.None)).Epsg);
            var janelas = Enviar(() => EnviarAoPortal("Enviar Ortofoto", "ortofoto", "quadra_nova", async ct =>
            {
                await OgrExterno.GeoTiffAsync(png, tif, 31982, null, null, ct);
                return new List<ArquivoEnvio> { new ArquivoEnvio("base_file", tif) };
            }));

            // The title shown comes from the suggested name: "quadra_nova" becomes "Quadra nova".
            Assert.Contains("\"Quadra nova\" está no portal.", Assert.Single(janelas));
            // GMMAPAFUNDO: sem lista guardada, relê o catálogo; a galeria traz a ortofoto nova.
            var catalogo = PluginApp.Catalogo;
            // FontesWms reads the stored dataset list, so it is filled first when no list is
            // stored.
            if (PluginApp.Datasets == null) PluginApp.GuardarDatasets(catalogo, await catalogo.ListarDatasetsAsync());
            var fonte = ((List<GalmeRen.VelbeLia.Core.Basemaps.FonteBasemap>)typeof(MapaFundoForm)
                .GetMethod("FontesWms", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null)).Single(f => f.Nome == "Quadra nova");
            var orto = fonte.Raster;
            // Requests the new layer over Area at 64 × 64 px, matching the source image pixel for
            // pixel.
            string wms = await catalogo.BaixarWmsAsync(catalogo.UrlWms(orto.Alternate, Area, 31982, 64, 64), Path.Combine(_pasta, "wms.png"));
            using (var antes = new Bitmap(png))
            using (var depois = new Bitmap(wms))
                foreach (var (x, y) in new[] { (10, 10), (40, 50) })
                    Assert.InRange(Math.Abs(antes.GetPixel(x, y).R - depois.GetPixel(x, y).R) + Math.Abs(antes.GetPixel(x, y).B - depois.GetPixel(x, y).B), 0, 40);
        }

        [Fact]
        public async Task GmRaster_EnvioParaOGrupoDizQuemVe()
        {
            await Entrar();
            string png = Imagem("vista_grupo"), tif = Path.Combine(_pasta, "vista_grupo.tif");
            var info = await OgrExterno.LerRasterAsync(png, null, null, CancellationToken.None);
            // As in the orthophoto test, the image has no system of its own before export.
            Assert.Equal(0, info.Epsg);
            var janelas = Enviar(() => EnviarAoPortal("Enviar Ortofoto", "ortofoto", "vista_grupo", async ct =>
            {
                await OgrExterno.ExportarRasterAsync(png, tif, 31982, null, ct);
                return new List<ArquivoEnvio> { new ArquivoEnvio("base_file", tif) };
            }), comGrupo: true);

            // With the group box checked, the success message must name the group and the
            // administrators as viewers.
            Assert.Contains("Quem vê: você e o grupo Planejamento (e os administradores do portal).", Assert.Single(janelas));
        }

        [Fact]
        public async Task GmEnviarcamada_PoligonoDesenhadoVoltaPeloGmVetores()
        {
            await Entrar();
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Draws a closed rectangle from (480010, 6670010) to (480030, 6670020) in model
                // space, inside Area.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                var pl = new Polyline { Closed = true };
                foreach (var (x, y) in new[] { (480010, 6670010), (480030, 6670010), (480030, 6670020), (480010, 6670020) })
                    pl.AddVertexAt(pl.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
                ms.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
                tr.Commit();
            }
            // "Todo o desenho": as entidades viram GeoJSON e o GeoPackage que sobe.
            var ids = Chamar<List<ObjectId>>(null, "PedirTudo");
            string geojson = Path.Combine(_pasta, "entidades.geojson"), gpkg = Path.Combine(_pasta, "quadras_novas.gpkg");
            // GerarGeoJson returns the feature count, 1 for the one polyline.
            Assert.Equal(1, Chamar<int>(null, "GerarGeoJson", ids, new GeorefTransform { Epsg = 31982 }, geojson));
            var janelas = Enviar(() => EnviarAoPortal("Enviar Camada", "camada", "quadras_novas", async ct =>
            {
                // Converts the GeoJSON to GeoPackage, keeping EPSG 31982 as both source and
                // target.
                await OgrExterno.ExportarAsync(geojson, "GPKG", gpkg, 31982, 31982, ct);
                return new List<ArquivoEnvio> { new ArquivoEnvio("base_file", gpkg) };
            }));
            Assert.Contains("\"Quadras novas\" está no portal.", Assert.Single(janelas));

            // GMVETORES num desenho novo: a camada do catálogo, a área marcada, e o polígono volta.
            var camada = (await PluginApp.Catalogo.ListarDatasetsAsync()).Single(d => d.Titulo == "Quadras novas");
            Assert.True(camada.EhVetor);
            // A second Entrar opens a new, empty drawing, so the polygon can only come from the
            // download.
            await Entrar();
            doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            // Queues the two corners BaixarVetores prompts for; 480000,6670000 to 480070,6670030
            // encloses the whole rectangle.
            doc.SendStringToExecute("\n480000,6670000\n480070,6670030\n", false, false, false);
            // No dialog may appear during the download.
            Assert.Empty(Enviar(() => Chamar<Task>(new Comandos(), "BaixarVetores", camada.Alternate)));
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                // Exactly one polyline must land on a layer starting with GEOM_VET_.
                var volta = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Polyline>().Single(e => e.Layer.StartsWith("GEOM_VET_"));
                // Index 2 is the third vertex added, (480030, 6670020), so the vertex order
                // survived the round trip.
                Assert.Equal(new Point2d(480030, 6670020), volta.GetPoint2dAt(2));
                Assert.Equal(4, volta.NumberOfVertices);
            }
        }

        [Fact]
        public async Task GmEnviar3d_MalhaDoDesenhoViraModeloQueOGm3dListaECorta()
        {
            var auth = await Entrar();
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var pts = new List<double[]>();
            // A 5 × 5 grid at 5 m spacing from (480100, 6670100) to (480120, 6670120), flat at 20
            // m except the centre, i = j = 2 at (480110, 6670110), raised to 30 m.
            for (int i = 0; i <= 4; i++)
                for (int j = 0; j <= 4; j++)
                    pts.Add(new[] { 480100 + i * 5.0, 6670100 + j * 5.0, i == 2 && j == 2 ? 30.0 : 20.0 });
            SuperficieBuilder.Desenhar(doc, SuperficieTin.Construir(pts, 0), "Modelo 3D Georreferenciado");
            // Enter na seleção: todas as malhas do Modelo 3D; o plug-in monta o Tiled Model (.zip).
            doc.SendStringToExecute("\n", false, false, false);
            var janelas = Enviar(() => Chamar<Task>(new Comandos(), "EnviarMalhaDoDesenhoAsync"));
            Assert.Contains("está no portal.", Assert.Single(janelas));

            // The model is found by its Tiles3D type and a title ending in "modelo3d".
            var modelo = (await new GeoNodeCatalogClient(auth).ListarTiles3dAsync()).Single(d => d.EhTiles3d && d.Titulo.EndsWith("modelo3d"));
            var api = PluginApp.Api;
            var ext = await api.MeshExtentAsync("local", modelo.Pk, 31982);
            // The extent must match the grid corners, min X 480100 and max Y 6670120, to two
            // decimals.
            Assert.Equal(480100, ext.MinX, 2);
            Assert.Equal(6670120, ext.MaxY, 2);
            // GM3DAREA: a malha do modelo na área pedida, com o pico de 30 m no lugar.
            string dxf = await api.ObterMalhaAsync(modelo, new Bbox { MinX = 480105, MinY = 6670105, MaxX = 480115, MaxY = 6670115 }, "alto", 1, null, null);
            try
            {
                // os vértices da MESH do DXF (grupos 10/20/30)
                var l = File.ReadAllLines(dxf);
                // DXF lines alternate group code and value, so an X/Y/Z triple is the codes 10,
                // 20, 30 at i, i+2, i+4 with values at the next lines; stopping at Length − 5
                // keeps i + 5 in range.
                var vertices = Enumerable.Range(0, l.Length - 5).Where(i => l[i] == "10" && l[i + 2] == "20" && l[i + 4] == "30")
                    .Select(i => new Point3d(double.Parse(l[i + 1], CultureInfo.InvariantCulture), double.Parse(l[i + 3], CultureInfo.InvariantCulture), double.Parse(l[i + 5], CultureInfo.InvariantCulture))).ToList();
                // Every vertex must fall inside the requested X range, with 1 mm tolerance.
                Assert.All(vertices, p => Assert.InRange(p.X, 480105 - 1e-3, 480115 + 1e-3));
                Assert.Contains(vertices, p => Math.Abs(p.X - 480110) < 0.01 && Math.Abs(p.Y - 6670110) < 0.01 && Math.Abs(p.Z - 30) < 0.01);
            }
            finally { File.Delete(dxf); }
        }

        // Uma nuvem LAS de verdade: o recorte da nuvem do portal, baixado pelo plug-in.
        private async Task<string> NuvemLas(string nome)
        {
            // Asks the portal for a LAZ clip of Area from the "centro" cloud, waits for the job,
            // then downloads the result into the temp folder.
            var job = await PluginApp.Api.RecorteNuvemAsync("centro", Area, "laz");
            job = await PluginApp.Api.AguardarJobAsync(job.JobId, null, CancellationToken.None, 100, 30000);
            return await PluginApp.Api.BaixarAsync(job, Path.Combine(_pasta, nome), CancellationToken.None);
        }

        // O envio de nuvem como o comando o monta (Comandos.EnvioNuvem): confere o portal antes e manda o LAS.
        private static Task EnviarNuvem(string las)
        {
            // EnvioNuvem is a non-public nested type with a non-public constructor, hence the
            // nested-type lookup and CreateInstance with true.
            Type tipo = typeof(Comandos).GetNestedType("EnvioNuvem", BindingFlags.NonPublic);
            object envio = Activator.CreateInstance(tipo, true);
            tipo.GetField("arquivos").SetValue(envio, new List<ArquivoEnvio> { new ArquivoEnvio("base_file", las) });
            tipo.GetField("laz").SetValue(envio, las);
            // Binds an EnvioNuvem instance method to a delegate of type T, so the portal step
            // calls the same prepare and check code the command uses.
            T Metodo<T>(string nome) where T : Delegate =>
                (T)Delegate.CreateDelegate(typeof(T), envio, tipo.GetMethod(nome, BindingFlags.NonPublic | BindingFlags.Instance));
            return Chamar<Task>(null, "EnviarAoPortalAsync", "Enviar Nuvem", "nuvem", "arquivo do teste", "levantamento", null,
                ((string)null, Metodo<Func<ProgressoTarefa, CancellationToken, Task<List<ArquivoEnvio>>>>("PrepararAsync")), null,
                Metodo<Func<GeoNodeEnvioClient, CancellationToken, Task<string>>>("ConferirAsync"));
        }

        [Fact]
        public async Task GmEnviarnuvem_LasEnviadoApareceNoGmNuvensEOMesmoArquivoNaoSobeDeNovo()
        {
            await Entrar();
            string las = await NuvemLas("levantamento.las");
            var janelas = Enviar(() => EnviarNuvem(las));

            // The suggested name "levantamento" becomes the title "Levantamento".
            Assert.Contains("\"Levantamento\" está no portal.", Assert.Single(janelas));
            var nuvem = (await PluginApp.Api.NuvensAsync("local")).Single(n => n.Municipio == "levantamento");
            // The cloud's point count must equal the points read locally from the same LAS.
            Assert.Equal(RecorteLocal.LerLasXyz(las).Count, nuvem.Pontos);
            Assert.True(nuvem.TemRgb);
            Assert.Equal(31982, nuvem.Epsg);
            Assert.True(nuvem.Contem(new Bbox { MinX = 480010, MinY = 6670010, MaxX = 480040, MaxY = 6670040 }));

            // O mesmo arquivo de novo: o portal já tem a nuvem nessa pasta, e nada mais sobe.
            Assert.Contains("Já existe no portal uma nuvem com o nome de arquivo \"levantamento\"", Assert.Single(Enviar(() => EnviarNuvem(las))));
            // Still exactly one cloud starting with "levantamento", so the repeat upload added
            // nothing.
            Assert.Single((await PluginApp.Api.NuvensAsync("local")).Where(n => n.Municipio.StartsWith("levantamento")));
        }
    }
}
