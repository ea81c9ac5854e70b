/*
 * Runs the vegetation, tree, coordinate-system and cache commands against a local portal fixture
 * and fresh in-memory drawings. Most tests open a drawing with AbrirDesenho and write their inputs
 * (OBJ, DXF, PNG, catalogs) into a per-instance temporary folder. They then call the plug-in entry
 * points directly, or drive its forms on the UI thread through TelaTeste.Rodar. Afterwards they
 * reopen model space in a new transaction to check entities, layers, blocks and attached records.
 * Portal tests log in through Entrar and round-trip tree features through VegetacaoClient and
 * ArvoreFotoClient. The folder is created in the constructor and removed in Dispose, and the cache
 * test restores the global cache root in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.Core.Vegetacao;
using GalmeRen.VelbeLia.ZWCAD;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalmeRen.VelbeLia.Tests
{
    /// <summary>Os comandos de vegetação, árvores, sistema de coordenadas e cache, do ponto logo depois da guarda.</summary>
    public class ComandosVegetacaoTests : IDisposable, IClassFixture<PortalTests.PortalLocal>
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so every test gets its own folder; the "N"
        /// format gives 32 hex digits with no dashes.
        /// </summary>
        private readonly string _pasta = Path.Combine(Path.GetTempPath(), "velbelia_veg_" + Guid.NewGuid().ToString("N"));
        private readonly PortalTests.PortalLocal _portal;

        /// <summary>
        /// The portal fixture is shared by every test of the class; the folder is created up front
        /// so the helpers can write into it without checking.
        /// </summary>
        public ComandosVegetacaoTests(PortalTests.PortalLocal portal) { _portal = portal; Directory.CreateDirectory(_pasta); }

        private async Task<GeoNodeAuthClient> Entrar()
        {
            // The URL is normalized before the client is built, and the same logged-in client is
            // then wrapped by VegetacaoClient, ArvoreFotoClient or the plant manager, depending on
            // the test.
            var auth = new GeoNodeAuthClient(UrlHelper.Normalizar(_portal.Url));
            await auth.LoginAsync("velbelia-cad-plugin", "ana", "segredo");
            return auth;
        }

        /// <summary>
        /// Delete failures are swallowed so that a file still held open does not turn teardown into
        /// a test failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_pasta, true); } catch { } }

        private static Document AbrirDesenho()
        {
            DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
            // A new Database built with default objects and a random name, so tests never share a
            // drawing. It is made the active document because calls such as
            // EntityFactory.InserirBillboard and MaterialCores.Aplicar take no document, yet their
            // results are read back from doc.Database.
            Document doc = docs.Adicionar(new Database(true, false), "Desenho" + Guid.NewGuid().ToString("N") + ".dwg");
            docs.MdiActiveDocument = doc;
            return doc;
        }

        private static List<Entity> ModelSpace(Database db, Transaction tr)
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // Runs inside the caller's transaction, so the returned entities stay open and
            // readable for as long as the caller keeps that transaction.
            return ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
        }

        // Uma árvore em OBJ: tronco e copa, Y para cima.
        private string ObjArvore(string nome)
        {
            // Seven vertices: the first four make a 0.2-wide trunk quad from y=0 to y=1 under
            // material Bark, and the last three make a crown triangle from y=1 to y=2 under
            // Leaves. Faces use 1-based indices, so the model is 2 units tall with Y up.
            string obj = Path.Combine(_pasta, nome + ".obj");
            File.WriteAllText(obj, "v -0.1 0 0\nv 0.1 0 0\nv 0.1 1 0\nv -0.1 1 0\nv -1 1 0\nv 1 1 0\nv 0 2 0\n" +
                "usemtl Bark\nf 1 2 3 4\nusemtl Leaves\nf 5 6 7\n");
            return obj;
        }

        // Um DXF de árvore gerado pelo próprio plug-in a partir do OBJ.
        private string DxfArvore(string nome)
        {
            string dxf = Path.Combine(_pasta, nome + ".dxf");
            // GerarDxf must return non-null for the file to be usable; its out value is not needed
            // here.
            Assert.NotNull(ArvoreObj.GerarDxf(ObjArvore(nome), dxf, 1, 0, 0, 0, out _));
            return dxf;
        }

        [Fact]
        public void GmPlanta_FotoViraDuasFacesCruzadasNaCamadaDaVegetacao()
        {
            Document doc = AbrirDesenho();
            string png = Path.Combine(_pasta, "ipe__h8.png");
            // A blank 200×100 image, so the billboard keeps a 2:1 width-to-height ratio.
            using (var bmp = new Bitmap(200, 100)) bmp.Save(png, ImageFormat.Png);

            // The height of 3 with a 2:1 image gives faces 6 wide. The first face runs along X
            // from 10 − 3 = 7, centered on the point. The second runs along Y with axis (0,6,0),
            // and both rise along Z by (0,0,3).
            EntityFactory.InserirBillboard(png, new Point3d(10, 20, 5), 3, "GEOM_VEGETACAO");

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var faces = ModelSpace(doc.Database, tr).Cast<RasterImage>().ToList();
                Assert.Equal(2, faces.Count);
                Assert.All(faces, f => Assert.Equal("GEOM_VEGETACAO", f.Layer));
                // Both faces must reuse one image definition rather than loading the PNG twice.
                Assert.Equal(faces[0].ImageDefId, faces[1].ImageDefId);
                Assert.Equal(new Point3d(7, 20, 5), faces[0].Orientation.Origin);
                Assert.Equal(new Vector3d(0, 6, 0), faces[1].Orientation.Xaxis);
                Assert.Equal(new Vector3d(0, 0, 3), faces[1].Orientation.Yaxis);
            }
        }

        [Fact]
        public void GmVeg_EspecieEscolhidaNaPaletaEPlantadaComFicha()
        {
            Document doc = AbrirDesenho();
            string dxf = DxfArvore("ipe");
            Directory.CreateDirectory(Path.Combine(_pasta, "dxf"));
            // The catalog entry below points to "dxf/ipe.dxf" relative to the library folder, so
            // the file is moved into that subfolder.
            File.Move(dxf, Path.Combine(_pasta, "dxf", "ipe.dxf"));
            VegBiblioteca.EscreverCatalogo(_pasta, new List<EspecieVeg>
            {
                new EspecieVeg { Id = "ipe-roxo", NomeComum = "Ipê-roxo", PorteM = 12, Arquivo = "dxf/ipe.dxf" }
            });
            // Reads back the catalog just written; the out value is discarded.
            VegBiblioteca bib = VegBiblioteca.Carregar(_pasta, out _);

            TelaTeste.Rodar(() =>
            {
                PaletaVegetacao.Mostrar(bib);
                // Mostrar does not return the form, so it is found among the open forms; Single
                // requires exactly one palette to be open.
                Form paleta = System.Windows.Forms.Application.OpenForms.Cast<Form>().Single(f => f is PaletaVegetacao);
                try
                {
                    Control cartao = TelaTeste.Todos(paleta).Single(c => c.GetType().Name == "CartaoVeg");
                    // OnClick is protected, so it is invoked by reflection to simulate a click on
                    // the species card without mouse input. The finally block closes the palette
                    // even if the card lookup fails.
                    typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cartao, new object[] { EventArgs.Empty });
                }
                finally { paleta.Close(); }
                return 0;
            }, "a paleta");

            // The choice lives in static state on PaletaVegetacao and outlasts the closed palette.
            Assert.True(PaletaVegetacao.TemSelecao);
            // The block name comes from the species id: "ipe-roxo" becomes "GeoMun_Veg_ipe_roxo",
            // with the hyphen turned into an underscore.
            Assert.Equal("GeoMun_Veg_ipe_roxo", PaletaVegetacao.BlocoSelecionado);
            // One PlantioArvore plants twice: the first time with a Ficha, then with Ficha
            // cleared, which checks that a record is attached only when one is set.
            using (var plantio = new PlantioArvore(PaletaVegetacao.DxfSelecionado, PaletaVegetacao.BlocoSelecionado))
            {
                plantio.Ficha = new FichaPlanta { Especie = "ipe-roxo", NomeComum = "Ipê-roxo", Fid = 42 };
                // The angle 90 is in degrees and is read back as π/2 radians; the uniform factor
                // 1.1 shows up as the Z scale.
                plantio.Plantar(doc, new Point3d(100, 200, 0), 1.1, 90, "GEOM_VEGETACAO");
                plantio.Ficha = null;
                plantio.Plantar(doc, new Point3d(110, 200, 0), new Scale3d(1, 1, 2), 0, "GEOM_VEGETACAO");
            }

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var refs = ModelSpace(doc.Database, tr).Cast<BlockReference>().ToList();
                Assert.Equal(2, refs.Count);
                // Both references point to one block definition, so the block is defined once and
                // reused by the second plant.
                Assert.Single(refs.Select(r => r.BlockTableRecord).Distinct());
                Assert.All(refs, r => Assert.Equal("GEOM_VEGETACAO", r.Layer));
                Assert.Equal(Math.PI / 2, refs[0].Rotation, 9);
                Assert.Equal(1.1, refs[0].ScaleFactors.Z, 9);
                Assert.Equal(42, FichaPlanta.Ler(refs[0]).Fid);
                Assert.Null(FichaPlanta.Ler(refs[1]));
                var bloco = (BlockTableRecord)tr.GetObject(refs[0].BlockTableRecord, OpenMode.ForRead);
                Assert.Equal("GeoMun_Veg_ipe_roxo", bloco.Name);
                Assert.NotEmpty(bloco.Cast<ObjectId>());
            }
        }

        [Fact]
        public void GmSc_CrsFormBuscaPeloCodigoESelecionaOSistema()
        {
            // The form opens on code 31982. The Shown handler types 31984 into its only text
            // field, and a 400 ms timer delays the Selecionar click so the form can react to the
            // typed code first.
            var codigo = TelaTeste.Rodar(() =>
            {
                using (var form = new CrsForm(31982))
                {
                    form.Shown += (s, e) =>
                    {
                        TelaTeste.Todos(form).OfType<CampoTexto>().Single().Caixa.Text = "31984";
                        var relogio = new Timer { Interval = 400 };
                        relogio.Tick += (s2, e2) =>
                        {
                            // Stopping first makes the tick run once.
                            relogio.Stop();
                            TelaTeste.Todos(form).OfType<BotaoMetalico>().Single(b => b.Text == "Selecionar").PerformClick();
                        };
                        relogio.Start();
                    };
                    form.ShowDialog();
                    // Selecionado is null if nothing was picked, which yields null and fails the
                    // assertion.
                    return form.Selecionado?.Codigo;
                }
            }, "o formulário de sistemas");
            Assert.Equal(31984, codigo);
        }

        [Fact]
        public void GmCache_SalvarTrocaAPastaDoCache()
        {
            // PluginApp.Cache is process-wide, so the old root is saved and restored in finally
            // for the tests that follow.
            string antes = PluginApp.Cache.Raiz;
            string nova = Path.Combine(_pasta, "cache");
            try
            {
                var r = TelaTeste.Rodar(() =>
                {
                    using (var form = new CacheForm())
                    {
                        form.Shown += (s, e) =>
                        {
                            // The first text field is taken as the cache path; Salvar is clicked
                            // as soon as the form is shown, and ShowDialog must then return OK.
                            TelaTeste.Todos(form).OfType<CampoTexto>().First().Caixa.Text = nova;
                            TelaTeste.Todos(form).OfType<BotaoMetalico>().Single(b => b.Text == "Salvar").PerformClick();
                        };
                        return form.ShowDialog();
                    }
                }, "o gerenciador de cache");
                Assert.Equal(DialogResult.OK, r);
                Assert.Equal(nova, PluginApp.Cache.Raiz);
                Assert.True(Directory.Exists(nova));
            }
            finally { PluginApp.Cache.DefinirRaiz(antes); }
        }

        [Fact]
        public void GmVegImportar_ImportadorDevolveOsModelosLidosComIdsUnicos()
        {
            // "ipe.obj" and "Ipe.obj" differ only in case, and "c.obj" is not valid OBJ. The
            // importer must give the two valid files distinct ids ("ipe", then "ipe_2") and leave
            // the unreadable one out of Selecionados.
            string a = Path.Combine(_pasta, "ipe.obj"), b = Path.Combine(_pasta, "Ipe.obj"), ruim = Path.Combine(_pasta, "c.obj");
            // One triangle from y=0 to y=3, so each valid model has a height of 3.
            string tri = "v 0 0 0\nv 1 0 0\nv 0 3 0\nusemtl Leaf\nf 1 2 3\n";
            File.WriteAllText(a, tri);
            File.WriteAllText(b, tri);
            File.WriteAllText(ruim, "isto não é um obj\n");

            var sel = TelaTeste.Rodar(() =>
            {
                using (var form = new ImportadorVegetacaoForm(new[] { a, b, ruim }))
                {
                    form.Shown += (s, e) =>
                    {
                                                // The button is matched by the start of its text.
                                                TelaTeste.Todos(form).OfType<BotaoMetalico>().First(x => x.Text.StartsWith("Converter")).PerformClick();
                    };
                    form.ShowDialog();
                    return form.Selecionados.ToList();
                }
            }, "o importador");

            Assert.Equal(new[] { "ipe", "ipe_2" }, sel.Select(s => s.Id));
            Assert.All(sel, s => Assert.Equal(3, s.Modelo.AlturaModelo, 6));
        }

        [Fact]
        public async Task GmVegWeb_ArvoreDoPortalViraOBlocoDaEspecieNaAlturaEComFid()
        {
            Document doc = AbrirDesenho();
            var auth = await Entrar();
            var veg = new VegetacaoClient(auth);
            var mun = (await veg.MunicipiosAsync()).Single();
            // In the bbox order [min lon, min lat, max lon, max lat], the midpoint of each pair
            // gives a point inside the municipality.
            double lon = (mun.Bbox[0] + mun.Bbox[2]) / 2, lat = (mun.Bbox[1] + mun.Bbox[3]) / 2;
            var arvore = new JObject
            {
                ["type"] = "Feature",
                ["geometry"] = new JObject { ["type"] = "Point", ["coordinates"] = new JArray(lon, lat) },
                ["properties"] = new JObject { ["especie"] = "ipe-amarelo", ["altura"] = 12, ["copa"] = 3 },
            };
            // The publish reply lists the new fids under "inseridos"; with one feature sent, the
            // first entry is the new tree.
            long fid = (long)(await new ArvoreFotoClient(auth).PublicarArvoresAsync(mun.Slug, new JArray(arvore), null))["inseridos"][0];

            // The feature is read back from the portal and projected to EPSG 31982, so the plant
            // goes to the stored coordinates.
            var f = (await veg.ArvoresAsync(mun.Slug))["features"].Single(x => (long)x["properties"]["fid"] == fid);
            Assert.True(ProjecaoUtm.TentarProjetar(31982, (double)f["geometry"]["coordinates"][0], (double)f["geometry"]["coordinates"][1], out double e, out double n));
            JToken esp;
            string glb = Path.Combine(_pasta, "modelo_cad.glb"), dwg = Path.Combine(_pasta, "bloco.dwg");
            using (var http = new HttpClient())
            {
                // The species entry gives the name of the CAD model file ("glb_cad") and the
                // catalog height "porte_m"; the file name is escaped before it is put in the URL.
                esp = JObject.Parse(await http.GetStringAsync(_portal.Url + "/vegetacao/catalogo.json"))["especies"].Single(x => (string)x["id"] == "ipe-amarelo");
                File.WriteAllBytes(glb, await http.GetByteArrayAsync(_portal.Url + "/vegetacao/" + Uri.EscapeDataString((string)esp["glb_cad"])));
            }
            // Builds a DWG block from the GLB model at the catalog height, plus a thumbnail next
            // to it.
            BlocoVegBuilder.Construir(ConversorVegetacao.Ler(glb, 'Y'), (double)esp["porte_m"], dwg, Path.Combine(_pasta, "thumb.png"));
            using (var plantio = new PlantioArvore(dwg, VegBiblioteca.BlocoDe(new EspecieVeg { Id = "ipe-amarelo" })))
            {
                plantio.Ficha = new FichaPlanta { Especie = "ipe-amarelo", Fid = (long)f["properties"]["fid"], Municipio = mun.Slug };
                // Vertical scale is tree height over catalog height, 12 / 8 = 1.5, and the
                // horizontal factors are 0.5; the record carries the portal fid and municipality.
                plantio.Plantar(doc, new Point3d(e, n, 0), new Scale3d(0.5, 0.5, (double)f["properties"]["altura"] / (double)esp["porte_m"]), 0, "GEOM_VEG_PORTAL");
            }

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var br = ModelSpace(doc.Database, tr).Cast<BlockReference>().Single();
                Assert.Equal(fid, FichaPlanta.Ler(br).Fid);
                var bloco = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                // Only the SubDMesh entities of the block are kept, and their highest vertex must
                // sit at the catalog height of 8.
                var malhas = bloco.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<SubDMesh>().ToList();
                Assert.NotEmpty(malhas);
                // O bloco tem o porte do catálogo (8 m); a árvore de 12 m sobe 1,5×.
                Assert.Equal(8, malhas.SelectMany(m => m.Vertices.Cast<Point3d>()).Max(p => p.Z), 6);
                Assert.Equal(1.5, br.ScaleFactors.Z, 9);
            }
        }

        [Fact]
        public async Task GmCadArvores_CadastroDoPortalVoltaAosPontosDoDesenho()
        {
            var veg = new VegetacaoClient(await Entrar());

            // Assert.Single requires exactly one registry layer and returns it.
            var cam = Assert.Single(await veg.CadastroCamadasAsync());
            var gj = await veg.CadastroArvoresAsync(cam.Camada);

            Assert.Equal("vila-verde", cam.Municipio);
            var pontos = ((JArray)gj["features"]).Select(f =>
            {
                var c = (JArray)f["geometry"]["coordinates"];
                Assert.True(ProjecaoUtm.TentarProjetar(31982, (double)c[0], (double)c[1], out double e, out double n));
                // Eastings and northings are rounded to centimeters so they compare exactly with
                // the expected whole-meter values; the tuples are compared in feature order.
                return ((string)f["properties"]["nome_cientifico"], Math.Round(e, 2), Math.Round(n, 2));
            }).ToList();
            Assert.Equal(new[] { ("Handroanthus albus", 480032.0, 6670030.0), ("Schinus terebinthifolia", 480012.0, 6670034.0) }, pontos);
        }

        // O gerenciador de plantas aberto na aba dada: espera a espécie aparecer numa lista, escolhe-a e clica
        // "Inserir no desenho" ao lado dela, como o usuário faz; devolve o formulário já fechado e os textos dele.
        private async Task<(CatalogoVegetacaoForm frm, DialogResult r, string textos)> InserirPeloGerenciador(int aba, Func<object, bool> especie)
        {
            var cli = new ArvoreFotoClient(await Entrar(), null);
            string pasta = Path.Combine(_pasta, "vegetacao-portal");
            Directory.CreateDirectory(pasta);
            return TelaTeste.Rodar(() =>
            {
                var frm = new CatalogoVegetacaoForm(cli, pasta, _portal.Url) { AbaInicial = aba, MunicipioInicial = "vila-verde" };
                // A 100 ms timer polls every list for an item whose Tag matches the predicate for
                // up to 20 s; if none shows up, the form is closed so the caller fails on the
                // dialog result with the label texts as its message.
                var limite = DateTime.UtcNow.AddSeconds(20);
                var relogio = new Timer { Interval = 100 };
                relogio.Tick += (s, e) =>
                {
                    var item = TelaTeste.Todos(frm).OfType<ListView>().SelectMany(l => l.Items.Cast<ListViewItem>()).FirstOrDefault(i => especie(i.Tag));
                    if (item == null && DateTime.UtcNow < limite) return;
                    relogio.Stop();
                    if (item == null) { frm.Close(); return; }
                    item.Selected = true;
                    // The button is looked up under the list's parent, so the click goes to the
                    // "Inserir no desenho" next to that list and not to one in another tab.
                    TelaTeste.Todos(item.ListView.Parent).OfType<BotaoMetalico>().First(b => b.Text == "Inserir no desenho").PerformClick();
                };
                frm.Shown += (s, e) => relogio.Start();
                // A second 20 s timer closes the form regardless, so ShowDialog cannot hang the
                // test.
                var fechar = new Timer { Interval = 20000 };
                fechar.Tick += (s, e) => { fechar.Stop(); frm.Close(); };
                fechar.Start();
                var dr = frm.ShowDialog();
                relogio.Dispose(); fechar.Dispose();
                // Label texts are gathered after the dialog closes to explain a failed assertion.
                string textos = string.Join(" | ", TelaTeste.Todos(frm).OfType<Label>().Select(l => l.Text).Where(t => t != ""));
                frm.Dispose();
                // The form is returned already disposed; callers read only its result properties.
                return (frm, dr, textos);
            }, "o gerenciador de plantas");
        }

        [Fact]
        public async Task GmPlantas_EspecieDoServidorInseridaTrazOBlocoNoPorte()
        {
            // Tab 0 lists server species, whose items carry an EspecieServidor in their Tag.
            var (frm, r, textos) = await InserirPeloGerenciador(0, t => (t as EspecieServidor)?.Id == "ipe-amarelo");

            Assert.True(r == DialogResult.OK, textos);
            Assert.Equal("ipe-amarelo", frm.Escolhida.Id);
            // The chosen height is the catalog height of the species, 8.
            Assert.Equal(8, frm.AlturaEscolhida);
            Assert.True(File.Exists(frm.DwgEscolhido), frm.DwgEscolhido);
        }

        [Fact]
        public async Task GmEspeciesRs_FichaDoRsInseridaComOModeloDoPortalEAMediaDaFicha()
        {
            // Tab 4 lists the regional records, whose items carry a FichaRs in their Tag.
            var (frm, r, textos) = await InserirPeloGerenciador(4, t => (t as FichaRs)?.Slug == "ipe-amarelo");

            Assert.True(r == DialogResult.OK, textos);
            Assert.Equal("ipe-amarelo", frm.FichaEscolhida.Slug);
            Assert.NotNull(frm.CatalogoRs);
            Assert.Equal("ipe-amarelo", frm.Escolhida.Id);
            // The height comes from the record's AlturaMedia, or 8 when it has none.
            Assert.Equal(frm.FichaEscolhida.AlturaMedia ?? 8, frm.AlturaEscolhida);
            Assert.True(File.Exists(frm.DwgEscolhido), frm.DwgEscolhido);
        }

        [Fact]
        public void GmArvore_MalhasDaArvoreGanhamUmMaterialPorCorUmaVezSo()
        {
            Document doc = AbrirDesenho();
            string dxf = Path.Combine(_pasta, "geomun_arvore.dxf");
            Assert.NotNull(ArvoreObj.GerarDxf(ObjArvore("arvore"), dxf, 1, 50, 60, 0, out _));
            // Inserted with a default GeorefTransform onto GEOM_ARVORE; the true flag is passed
            // through unchanged.
            EntityFactory.InserirDxf(dxf, new GeorefTransform(), "GEOM_ARVORE", true);

            // Returns the number of entities changed and the number of materials created for
            // layers starting with the prefix.
            var (entidades, materiais) = MaterialCores.Aplicar("GEOM_ARVORE");

            // A second run must change nothing, which shows that entities already holding the
            // material of their color are skipped.
            Assert.Equal((0, 0), MaterialCores.Aplicar("GEOM_ARVORE"));
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var malhas = ModelSpace(doc.Database, tr).Where(e => e.Layer.StartsWith("GEOM_ARVORE")).ToList();
                Assert.Equal(malhas.Count, entidades);
                Assert.Equal(malhas.Select(m => m.Color.ColorValue.ToArgb()).Distinct().Count(), materiais);
                var dic = (DBDictionary)tr.GetObject(doc.Database.MaterialDictionaryId, OpenMode.ForRead);
                Assert.All(malhas, m =>
                {
                    var c = m.Color.ColorValue;
                    // The material name is the prefix plus RGB as six hex digits; for example,
                    // R=200, G=10, B=10 gives C80A0A.
                    Assert.Equal(MaterialCores.Prefixo + ((c.R << 16) | (c.G << 8) | c.B).ToString("X6"), m.Material);
                    Assert.True(dic.Contains(m.Material));
                });
            }
        }

        [Fact]
        public void GmPlantasInv_InventarioMostraOTotalEExportaNoArquivoDoDesenho()
        {
            var gravados = new List<string>();
            var textos = TelaTeste.Rodar(() =>
            {
                // Two rows with counts 3 and 2, so the total row must read 5.
                using (var dlg = new InventarioPlantasForm(new List<(string, string, string, int, double, double)>
                {
                    ("ipê-amarelo", "Handroanthus albus", "nativa", 3, 10, 6),
                    ("aroeira", "Schinus terebinthifolia", "nativa", 2, 5, 4)
                }))
                {
                    dlg.BaseArquivo = Path.Combine(_pasta, "praca");
                    // The export delegates are replaced, so no file is written; the test records
                    // the paths and the GeoJSON note that ends up in the status label.
                    dlg.ExportarCsv = a => gravados.Add(a);
                    dlg.ExportarGeoJson = a => { gravados.Add(a); return "1 planta(s) sem coordenada geográfica"; };
                    dlg.Shown += (s, e) =>
                    {
                        var botoes = TelaTeste.Todos(dlg).OfType<BotaoMetalico>().ToList();
                        botoes.Single(b => b.Text == "Exportar CSV").PerformClick();
                        botoes.Single(b => b.Text == "Exportar GeoJSON").PerformClick();
                        // Both clicks run synchronously within Shown, so the form can be closed
                        // right after them.
                        dlg.Close();
                    };
                    dlg.ShowDialog();
                    var total = TelaTeste.Todos(dlg).OfType<ListView>().Single().Items.Cast<ListViewItem>().Last();
                    // The last list item is the total row; subitem 0 holds its label and subitem 3
                    // the count.
                    return (total.SubItems[0].Text + " " + total.SubItems[3].Text, TelaTeste.Todos(dlg).OfType<Label>().Last(l => l.Text.StartsWith("Gravado")).Text);
                }
            }, "o inventário");

            Assert.Equal("TOTAL 5", textos.Item1);
            // Both file names derive from BaseArquivo "praca", with the suffixes "-inventario.csv"
            // and "-plantas.geojson".
            Assert.Equal(new[] { Path.Combine(_pasta, "praca-inventario.csv"), Path.Combine(_pasta, "praca-plantas.geojson") }, gravados);
            Assert.Equal("Gravado: " + Path.Combine(_pasta, "praca-plantas.geojson") + " · 1 planta(s) sem coordenada geográfica", textos.Item2);
        }

        [Fact]
        public async Task GmPlantasPublicar_PlantaJaPublicadaAtualizaPeloFidSemDuplicar()
        {
            var auth = await Entrar();
            var cli = new ArvoreFotoClient(auth);
            var veg = new VegetacaoClient(auth);
            var mun = (await veg.MunicipiosAsync()).Single();
            // Builds the same point with only the height changed, so the second publish differs
            // from the first only in "altura".
            JObject Planta(double altura) => new JObject
            {
                ["type"] = "Feature",
                ["geometry"] = new JObject { ["type"] = "Point", ["coordinates"] = new JArray(mun.Bbox[0] + 0.001, mun.Bbox[1] + 0.001) },
                ["properties"] = new JObject { ["especie"] = "ipe-amarelo", ["altura"] = altura, ["situacao"] = "existente" },
            };
            long fid = (long)(await cli.PublicarArvoresAsync(mun.Slug, new JArray(Planta(6)), null))["inseridos"][0];
            var atualizada = Planta(9);
            // Setting "id" to the fid sends the feature in the update list (third argument) rather
            // than as a new insert.
            atualizada["id"] = fid;

            var r = await cli.PublicarArvoresAsync(mun.Slug, new JArray(), new JArray(atualizada));

            Assert.Empty((JArray)r["inseridos"]);
            Assert.Equal(1, (int)r["alterados"]);
            // Exactly one feature with that fid must exist, which shows the update did not add a
            // duplicate, and its height must now be 9.
            var f = Assert.Single((await veg.ArvoresAsync(mun.Slug))["features"], x => (long)x["properties"]["fid"] == fid);
            Assert.Equal(9, (double)f["properties"]["altura"]);
        }
    }
}
