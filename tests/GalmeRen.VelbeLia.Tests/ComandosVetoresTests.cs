/*
 * Runs the vector-data and layer commands against the local portal fixture. Entrar logs in and
 * publishes the session into PluginApp's process-wide state, and AbrirDesenho opens a fresh
 * drawing already georeferenced to EPSG 31982. Non-public Comandos methods are reached by
 * reflection and driven on the UI thread by NaTela, whose periodic tick can answer dialogs that
 * appear while the work runs. Tests then check model space, the layer and material tables, session
 * features and the features stored on the portal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Paleta;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Xunit;
using Comandos = GalmeRen.VelbeLia.ZWCAD.Comandos;

namespace GalmeRen.VelbeLia.Tests
{
    /// <summary>Os comandos de dados vetoriais e camadas do portal, do ponto logo depois da licença.</summary>
    public class ComandosVetoresTests : IClassFixture<PortalTests.PortalLocal>
    {
        private readonly PortalTests.PortalLocal _portal;
        public ComandosVetoresTests(PortalTests.PortalLocal portal) { _portal = portal; }

        // Entra no portal e publica a sessão como o login do plug-in faz (LoginForm / AutoConexao).
        private async Task Entrar()
        {
            // NovaConexao yields a number that is later handed to AplicarSessao together with the
            // session, and the test requires that call to return true.
            int geracao = PluginApp.NovaConexao();
            string urlBase = UrlHelper.Normalizar(_portal.Url);
            var auth = new GeoNodeAuthClient(urlBase);
            await auth.LoginAsync("velbelia-cad-plugin", "ana", "segredo");
            // The name returned by the connection test feeds PerfilAcesso, together with the
            // dataset list that also goes into the session.
            string nome = await auth.TestarConexaoAsync();
            var catalogo = new GeoNodeCatalogClient(auth);
            var datasets = await catalogo.ListarDatasetsAsync();
            Assert.True(PluginApp.AplicarSessao(geracao, auth, urlBase, UrlHelper.NomeMunicipio(urlBase), catalogo, datasets,
                PerfilAcesso.Calcular(auth, nome, datasets)));
        }

        private static Document AbrirDesenho()
        {
            DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
            // A new Database with default objects and a random name, made active because the
            // commands and helpers under test work on the active document.
            Document doc = docs.Adicionar(new Database(true, false), "Desenho" + Guid.NewGuid().ToString("N") + ".dwg");
            docs.MdiActiveDocument = doc;
            // O desenho no sistema do portal, como o GMSC deixa gravado.
            using (doc.LockDocument()) XDataHelper.GravarGeoref(new GeorefTransform { Epsg = 31982 });
            // The georeference is written under a document lock, which the CAD API requires for
            // writes made outside a command.
            return doc;
        }

        private static List<Entity> ModelSpace(Database db)
        {
            // Owns its transaction, unlike the vegetation helper; callers read properties such as
            // Layer, Material and GeometricExtents from the returned objects.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                return ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
            }
        }

        private static Task Rodar(Comandos c, string metodo, params object[] args) =>
            (Task)typeof(Comandos).GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, args);

        /// <summary>
        /// Roda o trabalho do comando na thread de tela, como o CAD roda os comandos, chamando
        /// <paramref name="aCadaTique"/> enquanto ele não termina; no fim fecha a paleta, como o usuário.
        /// </summary>
        private static T NaTela<T>(Func<Task<T>> trabalho, Action aCadaTique, string oQue)
        {
            var t = TelaTeste.Rodar(() =>
            {
                using (var anfitriao = new Form { ShowInTaskbar = false })
                using (var relogio = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    // The task stays null until Shown assigns it, and the timer starts only after
                    // that, so Tick never reads null.
                    Task<T> tarefa = null;
                    // Every 100 ms the host either closes because the work is done or runs the
                    // tick callback, which tests use to answer dialogs or run queued commands.
                    relogio.Tick += (s, e) => { if (tarefa.IsCompleted) anfitriao.Close(); else aCadaTique(); };
                    anfitriao.Shown += (s, e) => { tarefa = trabalho(); relogio.Start(); };
                    anfitriao.ShowDialog();
                    // Palettes opened by the work, with titles starting "GeoMunicípios", are
                    // closed as a user would close them.
                    foreach (var paleta in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Text.StartsWith("GeoMunicípios")).ToList())
                        paleta.Close();
                    return tarefa;
                }
            }, oQue);
            // The task has finished before the host closes, so GetResult does not block; it
            // rethrows any failure unwrapped.
            return t.GetAwaiter().GetResult();
        }

        [Fact]
        public async Task GmVetores_AreaMarcadaTrazOsLotesParaODesenhoEASessao()
        {
            await Entrar();
            var doc = AbrirDesenho();
            // Retângulo (Enter) e os dois cantos, como o usuário digitaria: pega os dois lotes do sul,
            // o comercial fica fora.
            doc.SendStringToExecute("\n480000,6670000\n480070,6670030\n", false, false, false);
            // The input is queued before the command starts, so its prompts consume the rectangle
            // choice and the two corners; the lambda returns 0 only because NaTela needs a result
            // type.
            NaTela(async () => { await Rodar(new Comandos(), "BaixarVetores", "geonode:lotes"); return 0; }, () => { }, "a busca dos lotes");

            var lotes = ModelSpace(doc.Database).Where(e => e.Layer.StartsWith("GEOM_VET_LOTES")).ToList();
            Assert.Equal(2, lotes.Count);
            Assert.All(lotes, e => Assert.Equal("GEOM_VET_LOTES_R_RESIDENCIAL", e.Layer));
            // The session must hold exactly the two southern lots, identified by their "inscricao"
            // attribute.
            Assert.Equal(new[] { "0101", "0102" }, PluginApp.Sessao.Features.Values.Select(f => (string)f.Atributos["inscricao"]).OrderBy(i => i));
            Assert.All(PluginApp.Sessao.Features.Values, f => Assert.Equal("geonode:lotes", f.Camada));
        }

        [Fact]
        public async Task GmCatalogo_CamadaMarcadaNoCatalogoChegaComOEstiloDoServidor()
        {
            await Entrar();
            var doc = AbrirDesenho();
            // O catálogo na tela: espera a lista, marca os lotes e aperta Selecionar.
            var (resultado, escolhidas, estilos) = TelaTeste.Rodar(() =>
            {
                using (var f = new CatalogoForm())
                using (var relogio = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    // The list fills in asynchronously, so it is polled every 100 ms for up to 20
                    // s; if the deadline passes, the form is closed and the result assertion
                    // fails.
                    var limite = DateTime.UtcNow.AddSeconds(20);
                    relogio.Tick += (s, e) =>
                    {
                        var grade = TelaTeste.Todos(f).OfType<ListView>().Single();
                        // Rows carry their DatasetGeoNode in Tag; the lots row is matched by its
                        // Alternate name.
                        var lotes = grade.Items.Cast<ListViewItem>().FirstOrDefault(it => ((DatasetGeoNode)it.Tag).Alternate == "geonode:lotes");
                        if (lotes != null) { relogio.Stop(); lotes.Checked = true; TelaTeste.Todos(f).OfType<Button>().Single(b => b.Text == "Selecionar").PerformClick(); }
                        else if (DateTime.UtcNow > limite) { relogio.Stop(); f.Close(); }
                    };
                    f.Shown += (s, e) => relogio.Start();
                    var r = f.ShowDialog();
                    // TrazerEstilos is read after the dialog closes and passed as the last
                    // argument to CarregarVetor.
                    return (r, f.Selecionados, f.TrazerEstilos);
                }
            }, "o catálogo");

            Assert.Equal(DialogResult.OK, resultado);
            var lote = Assert.Single(escolhidas);
            Assert.True(lote.EhVetor);
            // Capabilities are loaded before the vector load that follows.
            await PluginApp.Capabilities.CarregarAsync();
            await Rodar(new Comandos(), "CarregarVetor", lote, new GeorefTransform { Epsg = 31982 }, 31982, estilos);

            var ents = ModelSpace(doc.Database).Where(e => e.Layer.StartsWith("GEOM_VET_LOTES")).ToList();
            // The load creates one entity per session feature.
            Assert.Equal(PluginApp.Sessao.Features.Count, ents.Count);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                System.Drawing.Color Cor(string n) => ((LayerTableRecord)tr.GetObject(lt[n], OpenMode.ForRead)).Color.ColorValue;
                // Uma camada por regra do .sld, na cor de preenchimento dela.
                Assert.Equal(System.Drawing.Color.FromArgb(240, 192, 128).ToArgb(), Cor("GEOM_VET_LOTES_R_RESIDENCIAL").ToArgb());
                Assert.Equal(System.Drawing.Color.FromArgb(192, 192, 240).ToArgb(), Cor("GEOM_VET_LOTES_C_COMERCIAL").ToArgb());
            }
        }

        [Fact]
        public async Task GmEnviar_ObjetoNovoNaCamadaBaixadaSobeComOTemaEFicaVinculado()
        {
            await Entrar();
            var doc = AbrirDesenho();
            // The features already on the portal are fetched and added to the session, so the new
            // object is the only one without a link; they are used again at the end to pick out
            // the new feature.
            var antes = await PluginApp.Wfs.GetFeaturesAsync(PluginApp.MunicipioAtual, "geonode:lotes", null, 31982);
            PluginApp.Sessao.AdicionarSnapshot(antes);
            ObjectId novo;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForWrite);
                // The layer is named like the residential lots layer created by the download in
                // the first test.
                var cam = new LayerTableRecord { Name = "GEOM_VET_LOTES_R_RESIDENCIAL" };
                lt.Add(cam); tr.AddNewlyCreatedDBObject(cam, true);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                var pl = new Polyline { Layer = "GEOM_VET_LOTES_R_RESIDENCIAL", Closed = true };
                // A closed 20 × 20 square: X from 480080 to 480100 and Y from 6670004 to 6670024.
                pl.AddVertexAt(0, new Point2d(480080, 6670004), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(480100, 6670004), 0, 0, 0);
                pl.AddVertexAt(2, new Point2d(480100, 6670024), 0, 0, 0);
                pl.AddVertexAt(3, new Point2d(480080, 6670024), 0, 0, 0);
                novo = ms.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
                tr.Commit();
            }

            // O primeiro passo do GMENVIAR, na tela: a escolha do tema é respondida com "Usar este tema".
            var janelas = new List<string>();
            // EnviarNovasAsync receives the session and returns how many objects it sent.
            int enviados = NaTela(() => (Task<int>)typeof(Comandos).GetMethod("EnviarNovasAsync", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Comandos(), new object[] { PluginApp.Sessao }),
                () =>
                {
                    // While the upload runs, each tick answers an open TemaForm with "Usar este
                    // tema" and records its title; Single then proves the theme was asked exactly
                    // once.
                    var tema = System.Windows.Forms.Application.OpenForms.OfType<TemaForm>().FirstOrDefault();
                    if (tema != null) { janelas.Add(tema.Text); TelaTeste.Todos(tema).OfType<Button>().First(b => b.Text == "Usar este tema").PerformClick(); }
                }, "o envio dos objetos novos");

            Assert.Equal(1, enviados);
            Assert.Single(janelas);
            var noPortal = await PluginApp.Wfs.GetFeaturesAsync(PluginApp.MunicipioAtual, "geonode:lotes", null, 31982);
            // The one portal feature whose GmlId is not in the earlier snapshot is the new one;
            // the session and the polyline's XData must both link to it, and its "tema" must be R.
            var gravado = Assert.Single(noPortal, f => antes.All(a => a.GmlId != f.GmlId));
            Assert.True(PluginApp.Sessao.Features.ContainsKey(gravado.GmlId));
            using (var tr = doc.Database.TransactionManager.StartTransaction())
                Assert.Equal(gravado.GmlId, XDataHelper.LerGmlId((Entity)tr.GetObject(novo, OpenMode.ForRead)));
            Assert.Equal("R", gravado.Atributos["tema"]);
        }

        [Fact]
        public void GmCores_CorDeCadaMalhaViraMaterialUmaVezSo()
        {
            var doc = AbrirDesenho();
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                void Face(string camada, byte r, byte g, byte b)
                {
                    // Repeating the third point as the fourth makes each face a triangle with a
                    // true RGB color.
                    var f = new Face(new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(0, 1, 0), new Point3d(0, 1, 0), true, true, true, true)
                    { Layer = camada, Color = Color.FromRgb(r, g, b) };
                    ms.AppendEntity(f); tr.AddNewlyCreatedDBObject(f, true);
                }
                // Missing layers are created; "0" already exists in a new database and is skipped.
                foreach (var c in new[] { "GEOM_MESH", "GEOM_MESH_TELHADO", "0" })
                    if (!((LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead)).Has(c))
                    {
                        var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForWrite);
                        var cam = new LayerTableRecord { Name = c };
                        lt.Add(cam); tr.AddNewlyCreatedDBObject(cam, true);
                    }
                // The two red faces on GEOM_MESH and GEOM_MESH_TELHADO share one material, the
                // green one gets another, and the blue one on "0" lies outside the prefix. So
                // Aplicar("GEOM_MESH") changes 3 entities and creates 2 materials.
                Face("GEOM_MESH", 200, 10, 10);
                Face("GEOM_MESH_TELHADO", 200, 10, 10);
                Face("GEOM_MESH_TELHADO", 10, 200, 10);
                Face("0", 10, 10, 200);
                tr.Commit();
            }

            Assert.Equal((3, 2), MaterialCores.Aplicar("GEOM_MESH"));
            var ents = ModelSpace(doc.Database);
            // Material names are the prefix plus hex RGB: 200,10,10 gives C80A0A and 10,200,10
            // gives 0AC80A.
            Assert.Equal(new[] { "GeoMun_Cor_C80A0A", "GeoMun_Cor_C80A0A", "GeoMun_Cor_0AC80A" }, ents.Where(e => e.Layer != "0").Select(e => e.Material));
            Assert.NotEqual("GeoMun_Cor_0A0AC8", ents.Single(e => e.Layer == "0").Material);
            // Rodar de novo não mexe no que já tem o material da sua cor.
            Assert.Equal(0, MaterialCores.Aplicar("GEOM_MESH").objetos);

            // O cinza só abre as entidades das camadas do prefixo: uma camada travada fora dele não impede.
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Locking layer "0" must not stop ForcarCinza, which must still report 3 for the
                // entities on the prefixed layers.
                var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                ((LayerTableRecord)tr.GetObject(lt["0"], OpenMode.ForWrite)).IsLocked = true;
                tr.Commit();
            }
            Assert.Equal(3, MaterialCores.ForcarCinza("GEOM_MESH", 190));
        }

        [Fact]
        public void GmBrilho_ValorGuardadoVaiParaOsMateriaisDoProximoGmCores()
        {
            // O valor guardado vai para uma pasta de configuração vazia, não para a do usuário.
            string xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), casa = Path.Combine(Path.GetTempPath(), "brilho-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", casa);
            var doc = AbrirDesenho();
            try
            {
                // Drains any input left over from earlier tests, so the only pending answer to the
                // prompt is the one queued next.
                while (Autodesk.AutoCAD.ApplicationServices.LinhaDeComando.TentarLer(out _)) { }
                // 0.5 is queued as the answer to the prompt of the Brilho command, which runs
                // right after.
                doc.SendStringToExecute("0.5\n", false, false, false);
                new GalmeRen.VelbeLia.ZWCAD.Entidades.Comandos().Brilho();
                // Uma malha nova depois do GMBRILHO, colorida pelo GMCORES.
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForWrite);
                    var cam = new LayerTableRecord { Name = "GEOM_MESH" };
                    lt.Add(cam); tr.AddNewlyCreatedDBObject(cam, true);
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                    var f = new Face(new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(0, 1, 0), new Point3d(0, 1, 0), true, true, true, true)
                    { Layer = "GEOM_MESH", Color = Color.FromRgb(200, 100, 40) };
                    ms.AppendEntity(f); tr.AddNewlyCreatedDBObject(f, true);
                    tr.Commit();
                }
                // One new mesh with a new color gives one entity and one material.
                Assert.Equal((1, 1), MaterialCores.Aplicar("GEOM_MESH"));
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var dic = (DBDictionary)tr.GetObject(doc.Database.MaterialDictionaryId, OpenMode.ForRead);
                    var m = (Material)tr.GetObject(dic.GetAt("GeoMun_Cor_C86428"), OpenMode.ForRead);
                    // The mesh color 200,100,40 (material C86428) times the saved 0.5 gives a
                    // diffuse color of 100,50,20.
                    Assert.Equal("100,50,20", m.Diffuse.Color.Color.ToString());
                }
            }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg); Directory.Delete(casa, true); }
        }

        [Fact]
        public async Task GmImportar_ArquivoConvertidoEntraUmaVezEODesenhoTermina()
        {
            var doc = AbrirDesenho();
            // Clears leftover command-line input so the loop below counts only the commands the
            // import queues.
            while (Autodesk.AutoCAD.ApplicationServices.LinhaDeComando.TentarLer(out _)) { }
            string pasta = Path.Combine(Path.GetTempPath(), "importar-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            string arquivo = Path.Combine(pasta, "pocos.geojson"), convertido = Path.Combine(pasta, "convertido.geojson");
            // One point and one line, with coordinates already in EPSG 31982, so drawing them
            // should leave exactly two entities.
            File.WriteAllText(arquivo, "{\"type\":\"FeatureCollection\",\"features\":[" +
                "{\"type\":\"Feature\",\"properties\":{\"nome\":\"a\"},\"geometry\":{\"type\":\"Point\",\"coordinates\":[480010,6670010]}}," +
                "{\"type\":\"Feature\",\"properties\":{\"nome\":\"b\"},\"geometry\":{\"type\":\"LineString\",\"coordinates\":[[480000,6670000],[480050,6670020]]}}]}");
            try
            {
                // Os passos do GMIMPORTAR depois da escolha do arquivo: o GDAL converte, o plug-in lê as feições
                // e entrega ao NoComando3d o passo de desenho que o Importar monta.
                await OgrExterno.ImportarParaGeoJsonAsync(arquivo, 31982, convertido, 31982, CancellationToken.None);
                var feicoes = (List<Feature>)typeof(Comandos).GetMethod("LerFeaturesGeoJson", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { convertido, arquivo });
                Func<bool?> passo = PassoDeDesenhoDoImportar(feicoes);
                int execucoes = 0;
                // The tick stands in for the CAD command loop: it reads queued command lines and
                // runs Modelo3DInserir for each "_GM3DINSERIR".
                bool? fim = NaTela(async () =>
                {
                    // The drawing loop gets 5 s; if it has not finished by then, null is returned
                    // so the assertion reports a loop that never ended instead of blocking the
                    // test.
                    var laco = (Task<bool>)typeof(Comandos).GetMethod("NoComando3d", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { passo, false });
                    await Task.WhenAny(laco, Task.Delay(5000));
                    return laco.IsCompleted ? await laco : (bool?)null;
                }, () =>
                {
                    // O CAD: cada _GM3DINSERIR que o plug-in põe na linha de comando roda o comando.
                    while (Autodesk.AutoCAD.ApplicationServices.LinhaDeComando.TentarLer(out string linha))
                        if (linha == "_GM3DINSERIR") { execucoes++; new Comandos().Modelo3DInserir(); }
                }, "o desenho das feições");

                Assert.True(fim.HasValue, "o laço de desenho não terminou");
                // The import must queue exactly one insert command, and that single run must draw
                // both features.
                Assert.Equal(1, execucoes);
                Assert.Equal(2, ModelSpace(doc.Database).Count);
            }
            finally { Directory.Delete(pasta, true); }
        }

        /// <summary>O lambda que o Importar passa ao NoComando3d (o único dele que devolve bool?), feito
        /// sobre as feições dadas; o compilador guarda as feições na closure de fora.</summary>
        private static Func<bool?> PassoDeDesenhoDoImportar(List<Feature> feicoes)
        {
            // Finds, among the non-public nested types of Comandos, the one instance method whose
            // name starts with "<Importar>" and returns bool?; Single fails if there are none or
            // several.
            var metodo = typeof(Comandos).GetNestedTypes(BindingFlags.NonPublic)
                .SelectMany(t => t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
                .Single(m => m.Name.StartsWith("<Importar>") && m.ReturnType == typeof(bool?));
            object passo = Activator.CreateInstance(metodo.DeclaringType);
            // The declaring type holds a field whose own type has a "features" field; that outer
            // holder is created, filled with the given features and attached before the delegate
            // is bound.
            FieldInfo deFora = metodo.DeclaringType.GetFields().Single(f => f.FieldType.GetField("features") != null);
            object fora = Activator.CreateInstance(deFora.FieldType);
            deFora.FieldType.GetField("features").SetValue(fora, feicoes);
            deFora.SetValue(passo, fora);
            // Binds the method to the prepared instance, so calling the delegate runs one drawing
            // step over those features.
            return (Func<bool?>)Delegate.CreateDelegate(typeof(Func<bool?>), passo, metodo);
        }

        [Fact]
        public async Task GmZoomFeicao_VistaVaiAteALinhaSelecionadaNaTabela()
        {
            await Entrar();
            var doc = AbrirDesenho();
            var feicoes = await PluginApp.Wfs.GetFeaturesAsync(PluginApp.MunicipioAtual, "geonode:lotes", null, 31982);
            // The downloaded lots are drawn, and the target extents are those of the entity whose
            // XData GmlId matches the second feature.
            DesenhaFeicoes.Desenhar(feicoes);
            var alvo = ModelSpace(doc.Database).First(e => XDataHelper.LerGmlId(e) == feicoes[1].GmlId).GeometricExtents;
            // The table bridge is reached by its full type name in the palette assembly and called
            // through static methods; a null argument means a call with no parameters.
            Type tabela = typeof(PaletaVelbeLia).Assembly.GetType("GalmeRen.VelbeLia.ZWCAD.Paleta.TabelaInterop");
            object Chamar(string metodo, object arg) => tabela.GetMethod(metodo).Invoke(null, arg == null ? null : new[] { arg });

            // A linha da tabela seleciona a feição no desenho; o GMZOOMFEICAO, rodando, aproxima dela.
            Chamar("SelecionarNoDesenho", new[] { feicoes[1].GmlId });
            // ZoomPara runs between command start and end notifications, as it would inside
            // GMZOOMFEICAO.
            doc.ComandoIniciado("GMZOOMFEICAO");
            Chamar("ZoomPara", Chamar("LerSelecaoGmlIds", null));
            doc.ComandoTerminado("GMZOOMFEICAO", false, false);

            var vista = doc.Editor.GetCurrentView();
            // The view is centered on the extents' midpoint, and its width is 1.25 times the
            // extents' width; for example, a lot 20 wide gives a view 25 wide.
            Assert.Equal((alvo.MinPoint.X + alvo.MaxPoint.X) / 2, vista.CenterPoint.X, 6);
            Assert.Equal((alvo.MinPoint.Y + alvo.MaxPoint.Y) / 2, vista.CenterPoint.Y, 6);
            Assert.Equal((alvo.MaxPoint.X - alvo.MinPoint.X) * 1.25, vista.Width, 6);
        }

        [Fact]
        public void GmOcultar_CamadaDesmarcadaDesligaEAsOutrasFicam()
        {
            var doc = AbrirDesenho();
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForWrite);
                foreach (var c in new[] { "GEOM_VET_LOTES", "GEOM_MESH", "PROJETO" })
                {
                    // Lots are created frozen, the mesh layer visible, and PROJETO is not a
                    // plug-in layer.
                    var cam = new LayerTableRecord { Name = c, IsFrozen = c == "GEOM_VET_LOTES" };
                    lt.Add(cam); tr.AddNewlyCreatedDBObject(cam, true);
                }
                tr.Commit();
            }

            var rotulos = TelaTeste.Rodar(() =>
            {
                using (var f = new OcultarForm())
                {
                    // Controls and labels are captured before the dialog opens; the labels are
                    // returned later for the count message.
                    var caixas = TelaTeste.Todos(f).OfType<CaixaMarcar>().ToList();
                    var textos = TelaTeste.Todos(f).OfType<Label>().Select(l => l.Text).ToList();
                    f.Shown += (s, e) =>
                    {
                        // Só as camadas do plug-in aparecem, por nome, marcadas se visíveis: desliga
                        // a malha e liga os lotes congelados.
                        Assert.Equal(new[] { true, false }, caixas.Select(c => c.Checked));
                        // The first box is the visible GEOM_MESH and the second the frozen lots,
                        // as [true, false] shows. Unticking the first turns the mesh off, and
                        // ticking the second must leave the lots both on and thawed.
                        caixas[0].Checked = false;
                        caixas[1].Checked = true;
                        TelaTeste.Todos(f).OfType<Button>().Single(b => b.Text == "Aplicar").PerformClick();
                    };
                    f.ShowDialog();
                    return textos;
                }
            }, "a escolha de camadas");

            // Only the two plug-in layers are counted, so PROJETO is left untouched.
            Assert.Contains("2 camada(s) do GeoMunicípios no desenho", rotulos);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                LayerTableRecord Camada(string n) => (LayerTableRecord)tr.GetObject(lt[n], OpenMode.ForRead);
                Assert.True(Camada("GEOM_MESH").IsOff);
                Assert.False(Camada("GEOM_VET_LOTES").IsOff || Camada("GEOM_VET_LOTES").IsFrozen);
                Assert.False(Camada("PROJETO").IsOff);
            }
        }

        [Fact]
        public void GmGdalTeste_MotorDeFormatosContaENomeiaOsDrivers()
        {
            int n = OgrExterno.ContarDrivers();
            string alguns = OgrExterno.ListarAlgunsDrivers();
            // More than ten drivers, and the sample list holds exactly eight names once any "…"
            // entry is removed from the ", "-separated text.
            Assert.True(n > 10);
            Assert.Equal(8, alguns.Split(new[] { ", " }, StringSplitOptions.None).Count(d => d != "…"));
        }

        [Fact]
        public async Task GmMostrarTab_PaletaAbreNaTabelaComAsFeicoesDaSessao()
        {
            await Entrar();
            AbrirDesenho();
            var feicoes = await PluginApp.Wfs.GetFeaturesAsync(PluginApp.MunicipioAtual, "geonode:lotes", null, 31982);
            PluginApp.Sessao.AdicionarSnapshot(feicoes);

            // The body runs synchronously, so it is wrapped in Task.FromResult; rows are summed
            // over every grid in the visible forms and must match the number of session features.
            int linhas = NaTela(() =>
            {
                PaletaVelbeLia.MostrarAtributos();
                var grades = System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible).SelectMany(TelaTeste.Todos).OfType<DataGridView>();
                return Task.FromResult(grades.Sum(g => g.Rows.Count));
            }, () => { }, "a paleta");
            Assert.Equal(feicoes.Count, linhas);
        }
    }
}
