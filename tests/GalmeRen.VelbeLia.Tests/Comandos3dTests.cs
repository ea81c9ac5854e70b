/*
 * Tests of the plug-in's 3D model, point cloud, terrain model and surface features, run against a
 * local portal fixture shared by the class. Server tests log in with Entrar and build a
 * DeliveryApiClient on the portal's /geopdg-api path. Most of them then start a job, wait for it
 * with AguardarJobAsync and download its result into a unique temp folder that a finally block
 * removes. Drawing tests open a fresh empty document with AbrirDesenho and read model space back
 * with ModelSpace to check layers, counts and coordinates. Surface tests build a small regular TIN
 * with Morro and check the edits made on SuperficieTin, and the redraws done through
 * SuperficieBuilder.Atual.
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
using Autodesk.AutoCAD.DatabaseServices;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using Xunit;

namespace GalmeRen.VelbeLia.Tests
{
    /// <summary>Modelo 3D, nuvem, MDT e superfície: o que os comandos fazem depois da licença, contra o portal de stubs/Portal.</summary>
    public class Comandos3dTests : IClassFixture<PortalTests.PortalLocal>
    {
        /// <summary>
        /// Target layer for mesh insertion, drawing and editing, and the layer the assertions
        /// expect those meshes on.
        /// </summary>
        private const string Camada3d = "Modelo 3D Georreferenciado";
        /// <summary>
        /// Supplied once for the whole class through IClassFixture, so every test talks to the same
        /// portal at _portal.Url.
        /// </summary>
        private readonly PortalTests.PortalLocal _portal;
        public Comandos3dTests(PortalTests.PortalLocal portal) { _portal = portal; }

        /// <summary>
        /// Builds a new database with a default drawing and adds it under a GUID-based name, so
        /// documents from different tests never share a name. It then makes the new document the
        /// active one, so that code working on the active document acts on it.
        /// </summary>
        private static Document AbrirDesenho()
        {
            DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
            Document doc = docs.Adicionar(new Database(true, false), "Desenho" + Guid.NewGuid().ToString("N") + ".dwg");
            docs.MdiActiveDocument = doc;
            return doc;
        }

        /// <summary>
        /// Opens model space read-only and materialises every entity into a list before committing.
        /// Callers get the entity objects, not ids, and read them after the transaction has ended.
        /// </summary>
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

        /// <summary>
        /// Creates a new auth client on each call and logs in with a fixed client id, user and
        /// password. The returned client carries the BaseUrl that Api builds on.
        /// </summary>
        private async Task<GeoNodeAuthClient> Entrar()
        {
            var auth = new GeoNodeAuthClient(UrlHelper.Normalizar(_portal.Url));
            await auth.LoginAsync("velbelia-cad-plugin", "ana", "segredo");
            return auth;
        }

        /// <summary>
        /// The delivery API lives under the portal base URL plus "/geopdg-api"; the auth client is
        /// passed in so its requests go out with the logged-in session.
        /// </summary>
        private static DeliveryApiClient Api(GeoNodeAuthClient auth) => new DeliveryApiClient(auth.BaseUrl + "/geopdg-api", auth);

        /// <summary>Malha regular de 10 m com um morro no meio.</summary>
        private static SuperficieTin Morro(int lado, double pico)
        {
            // Produces (lado+1)² points 10 m apart, all at z 5 except the centre vertex, which
            // gets pico. For example Morro(2, 9) gives nine points from 0 to 20 m with (10,10) at
            // z 9, and Morro(6, 30) puts the 30 m peak at (30,30).
            var pts = new List<double[]>();
            for (int i = 0; i <= lado; i++)
                for (int j = 0; j <= lado; j++)
                    pts.Add(new[] { i * 10.0, j * 10.0, (i == lado / 2 && j == lado / 2) ? pico : 5.0 });
            return SuperficieTin.Construir(pts, 0);
        }

        [Fact]
        public async Task GmMdtArea_CurvasGeradasNoServidorEntramNoDesenho()
        {
            var api = Api(await Entrar());
            // A 62 m square; the same box is used again for the cloud classification test.
            var area = new Bbox { MinX = 480000, MinY = 6670000, MaxX = 480062, MaxY = 6670062 };
            var job = await api.DerivadoMdtAsync("centro", area, 0.5, 0.5, "dxf_curvas");
            // The returned job replaces the submitted one, because BaixarAsync needs the finished
            // job to fetch its result.
            job = await api.AguardarJobAsync(job.JobId, null, CancellationToken.None, 100, 30000);
            // The file goes into its own GUID folder so the finally block can delete the whole
            // folder.
            string destino = Path.Combine(Path.GetTempPath(), "mdt-" + Guid.NewGuid().ToString("N"), "curvas.dxf");
            try
            {
                await api.BaixarAsync(job, destino, CancellationToken.None);
                var doc = AbrirDesenho();
                EntityFactory.InserirDxf(destino, new GeorefTransform(), "GEOM_MDT_CURVAS_MESTRA", false);

                var linhas = ModelSpace(doc.Database).Cast<Line>().ToList();
                Assert.NotEmpty(linhas);
                // cada curva na sua cota, e as mestras a cada 5 intervalos
                Assert.All(linhas, l => Assert.Equal(l.StartPoint.Z, l.EndPoint.Z, 6));
                // A line is on the master layer exactly when its height divided by 0.5 rounds to a
                // multiple of 5. For example z 2.5 gives 5, a master, while z 3.0 gives 6, an
                // ordinary contour.
                Assert.All(linhas, l => Assert.Equal(l.Layer == "CURVAS_MESTRAS", Math.Round(l.StartPoint.Z / 0.5) % 5 == 0));
                // Requires at least one ordinary contour, so a result made only of master lines
                // cannot pass.
                Assert.Contains(linhas, l => l.Layer == "CURVAS");
            }
            finally { if (Directory.Exists(Path.GetDirectoryName(destino))) Directory.Delete(Path.GetDirectoryName(destino), true); }
        }

        [Fact]
        public async Task Gm3dArea_MalhaDoServidorColoridaPelaNuvemEntraNoDesenho()
        {
            var auth = await Entrar();
            var api = Api(auth);
            // o modelo 3D publicado (quadra.obj), que o GM3D oferece; a nuvem fica fora da lista
            var ds = (await new GeoNodeCatalogClient(auth).ListarTiles3dAsync()).Single(d => !d.EhNuvemPublicada);
            var area = new Bbox { MinX = 480010, MinY = 6670010, MaxX = 480030, MaxY = 6670030 };
            string pasta = Path.Combine(Path.GetTempPath(), "m3d-" + Guid.NewGuid().ToString("N"));
            // Fetched before the try block; its path is deleted in the finally block together with
            // the cloud folder.
            string dxf = await api.ObterMalhaAsync(ds, area, "alto", 5, null, null);
            try
            {
                // The cloud is clipped to the same area as the mesh so its points can colour the
                // mesh vertices.
                var job = await api.RecorteNuvemAsync("centro", area, "laz");
                job = await api.AguardarJobAsync(job.JobId, null, CancellationToken.None, 100, 30000);
                string las = await api.BaixarAsync(job, Path.Combine(pasta, "cor.las"), CancellationToken.None);
                // Merges the mesh DXF with a colour grid built from the downloaded LAS, under an
                // identity georeference.
                var prep = MalhaVertice.Preparar(dxf, ColoracaoNuvem.MontarGrade(new[] { las }, 0.75), new GeorefTransform());
                var doc = AbrirDesenho();

                // Inserir reports one mesh inserted, and model space must hold exactly that one
                // SubDMesh.
                Assert.Equal(1, MalhaVertice.Inserir(prep, Camada3d));
                var malha = (SubDMesh)Assert.Single(ModelSpace(doc.Database));
                Assert.Equal(Camada3d, malha.Layer);
                Assert.True(malha.NumberOfFaces > 0);
                // a cor vem da nuvem (solo e vegetação), não um cinza único
                Assert.True(malha.VertexColorArray.Select(c => (c.Red, c.Green, c.Blue)).Distinct().Count() > 1);
                // a malha do modelo cortada na área: nada passa da borda
                var vertices = malha.Vertices.Cast<Autodesk.AutoCAD.Geometry.Point3d>().ToList();
                // Allows 1 mm beyond the requested box for rounding at the clipped edges.
                Assert.All(vertices, p => Assert.InRange(p.X, area.MinX - 1e-3, area.MaxX + 1e-3));
                Assert.All(vertices, p => Assert.InRange(p.Y, area.MinY - 1e-3, area.MaxY + 1e-3));
            }
            finally { File.Delete(dxf); if (Directory.Exists(pasta)) Directory.Delete(pasta, true); }
        }

        [Fact]
        public async Task Gm3d_ModeloDoCatalogoMostraOLimiteRealDaMalha()
        {
            var auth = await Entrar();
            var api = Api(auth);
            var ds = (await new GeoNodeCatalogClient(auth).ListarTiles3dAsync()).Single(d => !d.EhNuvemPublicada);

            // The same mesh extent is asked for twice, in EPSG 31982 metres and in EPSG 4326
            // degrees.
            var utm = await api.MeshExtentAsync("local", ds.Pk, 31982);
            var geo = await api.MeshExtentAsync("local", ds.Pk, 4326);

            // o limite da malha: não vazio, na quadra (em graus, no RS)
            Assert.InRange(utm.MinX, 480000, utm.MaxX - 1);
            Assert.InRange(utm.MaxY, utm.MinY + 1, 6670064);
            Assert.InRange(geo.MinX, -52, -51);
            Assert.InRange(geo.MinY, -31, -29);
            // A pk that does not exist yields null instead of an extent.
            Assert.Null(await api.MeshExtentAsync("local", ds.Pk + 1000, 31982));
            Assert.True(await api.MeshNativaAsync("local", ds.Pk) > 0);
        }

        [Fact]
        public async Task Gm3dNp_ContornoDaNuvemQueCobreOModelo()
        {
            var api = Api(await Entrar());
            var publicada = (await api.NuvensAsync("local")).Single();

            // The extent looked up by municipality must match, to 6 decimals, the extent that came
            // with the cloud listing.
            var ext = await api.NuvemExtentAsync(publicada.Municipio);

            Assert.Equal(publicada.Extent.MinX, ext.MinX, 6);
            Assert.Equal(publicada.Extent.MaxY, ext.MaxY, 6);
        }

        [Fact]
        public async Task GmNuvens_ListaANuvemPublicadaComExtensaoECor()
        {
            var nuvens = await Api(await Entrar()).NuvensAsync("local");

            var n = Assert.Single(nuvens);
            Assert.Equal("centro", n.Municipio);
            Assert.Equal(100, n.Pontos);
            Assert.True(n.TemRgb);
            // A box inside the cloud is contained; widening MaxX from 480040 to 480070 makes
            // Contem return false.
            Assert.True(n.Contem(new Bbox { MinX = 480010, MinY = 6670010, MaxX = 480040, MaxY = 6670040 }));
            Assert.False(n.Contem(new Bbox { MinX = 480010, MinY = 6670010, MaxX = 480070, MaxY = 6670040 }));
        }

        [Fact]
        public async Task GmNuvemClassificar_ZipTrazUmaNuvemPorClasseLegivel()
        {
            var api = Api(await Entrar());
            var area = new Bbox { MinX = 480000, MinY = 6670000, MaxX = 480062, MaxY = 6670062 };
            // The final true argument makes the job deliver a zip with one .laz per class instead
            // of a single cloud.
            var job = await api.RecorteNuvemAsync("centro", area, "laz", null, null, null, true);
            job = await api.AguardarJobAsync(job.JobId, null, CancellationToken.None, 100, 30000);
            string pasta = Path.Combine(Path.GetTempPath(), "classif-" + Guid.NewGuid().ToString("N"));
            try
            {
                string zip = await api.BaixarAsync(job, Path.Combine(pasta, "classes.zip"), CancellationToken.None);
                System.IO.Compression.ZipFile.ExtractToDirectory(zip, Path.Combine(pasta, "classes"));
                // Keys are the file names without extension, i.e. the class names compared in the
                // next assertion.
                var classes = Directory.GetFiles(Path.Combine(pasta, "classes"), "*.laz")
                    .ToDictionary(f => Path.GetFileNameWithoutExtension(f), f => RecorteLocal.LerLasXyz(f));

                Assert.Equal(new[] { "edificacoes", "solo", "vegetacao" }, classes.Keys.OrderBy(k => k));
                Assert.Equal(77, classes["solo"].Count);
                // The classes add up to the 100 points of the published cloud, so every point
                // lands in exactly one class file.
                Assert.Equal(100, classes.Values.Sum(l => l.Count));
                Assert.All(classes.Values.SelectMany(l => l), p => Assert.InRange(p[0], area.MinX, area.MaxX));
            }
            finally { if (Directory.Exists(pasta)) Directory.Delete(pasta, true); }
        }

        [Fact]
        public void Gm3d_TexturaMaisLargaQueOAtlasCabeNele()
        {
            // Uma foto de 6000 px de largura, vermelha com a borda direita azul, num atlas de 4096.
            string pasta = Path.Combine(Path.GetTempPath(), "velbelia_atlas_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            try
            {
                // 6000 x 8 pixels, red, with the rightmost 100 columns (5900 to 5999) blue.
                using (var bmp = new System.Drawing.Bitmap(6000, 8))
                {
                    using (var g = System.Drawing.Graphics.FromImage(bmp)) { g.Clear(System.Drawing.Color.Red); g.FillRectangle(System.Drawing.Brushes.Blue, 5900, 0, 100, 8); }
                    bmp.Save(Path.Combine(pasta, "tex.png"), System.Drawing.Imaging.ImageFormat.Png);
                }
                File.WriteAllText(Path.Combine(pasta, "m.mtl"), "newmtl a\nmap_Kd tex.png\n");
                File.WriteAllText(Path.Combine(pasta, "m.obj"), "mtllib m.mtl\nv 0 0 0\nv 1 0 0\nv 1 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nusemtl a\nf 1/1 2/2 3/3\n");

                // Builds the photo-textured mesh from the one-triangle OBJ, writing the atlas
                // images under the "atlas" folder.
                var prep = MalhaFoto.Preparar(Path.Combine(pasta, "m.obj"), new GeorefTransform { Epsg = 31982 }, null, null, Path.Combine(pasta, "atlas"), "t");

                Assert.All(prep.Pecas.SelectMany(p => p.Uv), uv => Assert.InRange(uv.X, 0.0, 1.0));
                // Scaling 6000 px down to 4096 maps column 5900 to about 4028, so column 4090
                // falls in the blue strip. Blue above 200 there shows the photo was shrunk to fit
                // rather than cut off.
                using (var atlas = new System.Drawing.Bitmap(prep.Atlas[0]))
                    Assert.True(atlas.GetPixel(4090, 4).B > 200, "a borda direita da foto ficou fora do atlas");
            }
            finally { try { Directory.Delete(pasta, true); } catch { } }
        }

        [Fact]
        public void GmNuvemAnexar_RcsEmCentimetrosEntraEmMetrosEEnquadrado()
        {
            var doc = AbrirDesenho();
            // Drains any command-line input left over from earlier tests so only this test's
            // queued lines are read below.
            while (LinhaDeComando.TentarLer(out _)) { }
            string rcs = Path.Combine(Path.GetTempPath(), "nuvem-" + Guid.NewGuid().ToString("N") + ".rcs");
            // Coordinates are in centimetres: 48000200 becomes 480002 m and 1422 becomes 14.22 m
            // once scaled by 0.01.
            File.WriteAllText(rcs, "48000200 667000200 1422\n48002000 667002000 1500\n48006000 667006000 1800\n");
            try
            {
                ((Task<bool>)typeof(GalmeRen.VelbeLia.ZWCAD.Comandos).GetMethod("AnexarNuvemAutoAsync", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { rcs, "centro", null, true })).GetAwaiter().GetResult();
                // O CAD roda o que o plug-in enfileirou: o anexo, GMNUVEMESCALA e o ZOOM.
                while (LinhaDeComando.TentarLerEnviada(out string linha))
                {
                    // Strips leading dots and underscores and uppercases, so "._-POINTCLOUDATTACH"
                    // becomes "-POINTCLOUDATTACH".
                    string nome = linha.Trim().TrimStart('.', '_').ToUpperInvariant();
                    // A line naming one of the plug-in's own CommandMethod commands runs that
                    // method on a new Comandos instance; any other name runs the host command
                    // returned by ComandosDoCad.Achar on this document.
                    var m = typeof(GalmeRen.VelbeLia.ZWCAD.Comandos).GetMethods()
                        .FirstOrDefault(x => x.GetCustomAttributes<Autodesk.AutoCAD.Runtime.CommandMethodAttribute>().Any(a => a.GlobalName == nome));
                    if (m != null) m.Invoke(new GalmeRen.VelbeLia.ZWCAD.Comandos(), null);
                    else ComandosDoCad.Achar(nome)(doc);
                }

                var nuvem = Assert.Single(ModelSpace(doc.Database), e => e.GetType().Name == "PointCloud");
                Assert.Equal("Nuvem de Pontos Georreferenciada", nuvem.Layer);
                // o .rcs veio em centímetros: GMNUVEMESCALA a põe em metros, e a vista a enquadra
                var ext = nuvem.GeometricExtents;
                // The expected extent is the .rcs points in metres: min (480002, 6670002, 14.22)
                // and max (480060, 6670060, 18).
                Assert.Equal(new[] { 480002.0, 6670002, 14.22, 480060, 6670060, 18 },
                    new[] { ext.MinPoint.X, ext.MinPoint.Y, ext.MinPoint.Z, ext.MaxPoint.X, ext.MaxPoint.Y, ext.MaxPoint.Z }.Select(v => Math.Round(v, 6)));
                var centro = doc.Editor.GetCurrentView().CenterPoint;
                // The view centre is the midpoint of the extent: (480002 + 480060) / 2 = 480031,
                // and likewise 6670031 for Y.
                Assert.Equal(new[] { 480031.0, 6670031 }, new[] { centro.X, centro.Y }.Select(v => Math.Round(v, 6)));
            }
            finally { File.Delete(rcs); }
        }

        [Fact]
        public void Gm3dAgrupar_MalhasDaCamadaViramUmGrupoSo()
        {
            var doc = AbrirDesenho();
            var tin = Morro(2, 9);
            // The same TIN is drawn on two layers; only the mesh on the 3D layer may end up in the
            // group.
            SuperficieBuilder.Desenhar(doc, tin, Camada3d);
            SuperficieBuilder.Desenhar(doc, tin, "outra");
            MalhaEdicao.Agrupar(doc, Camada3d);

            // A second run over a layer that is already grouped still counts one input mesh and
            // leaves a single MODELO3D entry, so a rerun replaces the group instead of adding
            // another.
            var r = MalhaEdicao.Agrupar(doc, Camada3d);

            Assert.Equal(1, r.MalhasEntrada);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var gd = (DBDictionary)tr.GetObject(doc.Database.GroupDictionaryId, OpenMode.ForRead);
                var g = (Group)tr.GetObject(gd.GetAt("MODELO3D"), OpenMode.ForRead);
                var id = Assert.Single(g.GetAllEntityIds());
                Assert.Equal(Camada3d, ((Entity)tr.GetObject(id, OpenMode.ForRead)).Layer);
                // o grupo velho saiu: um só MODELO3D
                Assert.Single(gd.Cast<DBDictionaryEntry>(), e => e.Key.StartsWith("MODELO3D"));
                tr.Commit();
            }
        }

        [Fact]
        public void Gm3dCortar_ExtrairLevaODeDentroParaACamadaDoRecorte()
        {
            var doc = AbrirDesenho();
            // A 7 x 7 grid with a 30 m peak at (30,30); faces records the whole mesh before the
            // cut.
            SuperficieBuilder.Desenhar(doc, Morro(6, 30), Camada3d);
            int faces = ModelSpace(doc.Database).OfType<SubDMesh>().Single().NumberOfFaces;
            // The 20–40 m square covers four 10 m grid cells, two triangles each, which gives the
            // 8 faces asserted inside.
            var contorno = new List<Autodesk.AutoCAD.Geometry.Point2d>
            {
                new Autodesk.AutoCAD.Geometry.Point2d(20, 20), new Autodesk.AutoCAD.Geometry.Point2d(40, 20),
                new Autodesk.AutoCAD.Geometry.Point2d(40, 40), new Autodesk.AutoCAD.Geometry.Point2d(20, 40),
            };

            // Extrair takes the inside faces out of the source mesh and puts them in a new mesh on
            // the "Modelo 3D Recorte" layer.
            var r = MalhaEdicao.Cortar(doc, Camada3d, contorno, MalhaEdicao.ModoCorte.Extrair);

            Assert.Equal(8, r.FacesDentro);
            Assert.Equal(faces - 8, r.FacesFora);
            var malhas = ModelSpace(doc.Database).OfType<SubDMesh>().ToList();
            Assert.Equal(faces - 8, malhas.Single(m => m.Layer == Camada3d).NumberOfFaces);
            var recorte = malhas.Single(m => m.Layer == "Modelo 3D Recorte");
            Assert.Equal(8, recorte.NumberOfFaces);
            // o recorte leva o material e a cor da malha de origem
            Assert.StartsWith("GeoMun_Cor_", recorte.Material);
            Assert.Equal(malhas.Single(m => m.Layer == Camada3d).Material, recorte.Material);
        }

        [Fact]
        public void GmSuperficie_TelaComNuvemJaEscolheOSoloEConfirmaOsCampos()
        {
            // TelaTeste.Rodar runs the dialog and hands back the tuple; the string names the
            // screen.
            var (resultado, fonte, nome, celula, aresta, celulaLigada) = TelaTeste.Rodar(() =>
            {
                using (var f = new GalmeRen.VelbeLia.ZWCAD.Ui.SuperficieForm(new GalmeRen.VelbeLia.ZWCAD.Ui.SuperficieForm.Recursos { TemNuvem = true }))
                {
                    bool ligada = false;
                    // The Shown handler fills the fields and clicks the build button, so
                    // ShowDialog returns without a user.
                    f.Shown += (s, e) =>
                    {
                        var campos = TelaTeste.Todos(f).OfType<GalmeRen.VelbeLia.ZWCAD.Ui.CampoTexto>().ToList();
                        // Padded with spaces; the form must return the name trimmed to "Morro".
                        campos[0].Caixa.Text = "  Morro  ";
                        // Comma-decimal text that the form must read as 2.5.
                        campos[1].Caixa.Text = "2,5";
                        // Captured before the click, to prove the cell field is enabled when a
                        // cloud is available.
                        ligada = campos[1].Enabled;
                        TelaTeste.Todos(f).OfType<Button>().Single(b => b.Text == "Construir superfície").PerformClick();
                    };
                    var r = f.ShowDialog();
                    return (r, f.FonteEscolhida, f.NomeSuperficie, f.CelulaGrade, f.ArestaMax, ligada);
                }
            }, "a tela da superfície");

            Assert.Equal(DialogResult.OK, resultado);
            Assert.Equal(GalmeRen.VelbeLia.ZWCAD.Ui.SuperficieForm.Fonte.NuvemSolo, fonte);
            Assert.Equal("Morro", nome);
            Assert.Equal(2.5, celula);
            Assert.True(celulaLigada);
            // na nuvem a limpeza de borda começa desligada (0)
            Assert.Equal(0, aresta);
        }

        [Fact]
        public void GmSupRecortar_MorroSaiEOBuracoFechaNoDesenho()
        {
            var doc = AbrirDesenho();
            // Peak of 30 m at (30,30); every other vertex is at 5 m.
            SuperficieBuilder.Desenhar(doc, Morro(6, 30));
            int antes = SuperficieBuilder.Atual.Triangulos.Count;

            // The 25–35 m square holds only the peak vertex, so one point is removed and one hole
            // is closed.
            var r = SuperficieBuilder.Atual.RecortarEUnir(new List<double[]> { new[] { 25.0, 25 }, new[] { 35.0, 25 }, new[] { 35.0, 35 }, new[] { 25.0, 35 } });
            var d = SuperficieBuilder.Redesenhar(doc);

            Assert.Equal(1, r.PontosRemovidos);
            Assert.Equal(1, r.BuracosFechados);
            // The redrawn count is the old count minus the removed triangles plus the new ones.
            Assert.Equal(antes - r.TriRemovidos + r.TriNovos, d.Triangulos);
            Assert.DoesNotContain(SuperficieBuilder.Atual.Pontos, p => p[2] > 5);
            var ents = ModelSpace(doc.Database);
            var malha = (SubDMesh)Assert.Single(ents, e => e is SubDMesh);
            Assert.Equal(d.Triangulos, malha.NumberOfFaces);
            // The redraw makes one mesh with a face per triangle plus one Polyline3d per triangle.
            Assert.Equal(d.Triangulos, ents.Count(e => e is Polyline3d));
        }

        [Fact]
        public void GmSupTroca_ArestaInternaTrocaPelaOutraDiagonal()
        {
            // Four corners of a 10 m square give two triangles; their shared indices are the
            // current diagonal.
            var tin = SuperficieTin.Construir(new List<double[]> { new[] { 0.0, 0, 0 }, new[] { 10.0, 0, 1 }, new[] { 0.0, 10, 2 }, new[] { 10.0, 10, 3 } }, 0);
            var diagonal = tin.Triangulos[0].Intersect(tin.Triangulos[1]).OrderBy(i => i).ToArray();

            // (5,5) is the square's centre, on the shared edge, so the edge there is flipped.
            Assert.True(tin.TrocarAresta(5, 5));
            Assert.Equal(2, tin.Triangulos.Count);
            var nova = tin.Triangulos[0].Intersect(tin.Triangulos[1]).OrderBy(i => i).ToArray();
            // The old and new diagonals together use all four corners, so the flip switched to the
            // other diagonal.
            Assert.Equal(new[] { 0, 1, 2, 3 }, diagonal.Concat(nova).OrderBy(i => i));

            // quadrilátero côncavo: a troca poria um triângulo sobre o outro
            var concavo = SuperficieTin.Construir(new List<double[]> { new[] { 0.0, 0, 0 }, new[] { 10.0, 0, 0 }, new[] { 0.0, 10, 0 }, new[] { 2.0, 2, 0 } }, 0);
            var tris = concavo.Triangulos.Select(t => string.Join(",", t)).ToList();
            // Tries a flip at the first vertex of each triangle, iterating over a copy of the
            // list; the triangle list must come out identical.
            foreach (var t in concavo.Triangulos.ToList())
                concavo.TrocarAresta(concavo.Pontos[t[0]][0], concavo.Pontos[t[0]][1]);
            Assert.Equal(tris, concavo.Triangulos.Select(t => string.Join(",", t)));
        }

        [Fact]
        public void GmSupSuavizar_PicoInternoBaixaEBordaFica()
        {
            var tin = Morro(4, 20);

            // Two passes with factor 0.5 on a 5 x 5 grid move the 3 x 3 interior vertices, hence
            // 9.
            int n = tin.Suavizar(2, 0.5);

            Assert.Equal(9, n);
            Assert.InRange(tin.Zmax, 5.01, 19.99);
            // Points on the x or y 0 m and 40 m edges keep their 5 m height.
            Assert.All(tin.Pontos.Where(p => p[0] == 0 || p[1] == 0 || p[0] == 40 || p[1] == 40), p => Assert.Equal(5.0, p[2]));
        }

        [Fact]
        public void GmSupElevar_SuperficieInteiraSobeERedesenha()
        {
            var doc = AbrirDesenho();
            SuperficieBuilder.Desenhar(doc, Morro(2, 9));

            // Shifts every height by -2.5: 5 becomes 2.5 and the 9 m peak becomes 6.5.
            SuperficieBuilder.Atual.Deslocar(-2.5);
            // The drawn mesh only shows the shifted heights after this redraw.
            SuperficieBuilder.Redesenhar(doc);

            Assert.Equal(2.5, SuperficieBuilder.Atual.Zmin, 9);
            Assert.Equal(6.5, SuperficieBuilder.Atual.Zmax, 9);
            var malha = ModelSpace(doc.Database).OfType<SubDMesh>().Single();
            Assert.Equal(6.5, malha.Vertices.Cast<Autodesk.AutoCAD.Geometry.Point3d>().Max(p => p.Z), 9);
        }

        [Fact]
        public void GmSupCota_VerticeMaisPertoDoCliqueGanhaANovaCota()
        {
            var tin = Morro(2, 9);

            // The click at (11,12) is nearest the centre vertex (10,10), the 9 m peak.
            int i = tin.VerticeMaisProximo(11, 12);
            tin.Pontos[i][2] = 1;
            // Needed so Zmin and Zmax reflect the edit: with the peak set to 1 they become 1 and
            // 5.
            tin.RecalcularZ();

            Assert.Equal(new[] { 10.0, 10.0 }, tin.Pontos[i].Take(2));
            Assert.Equal(1, tin.Zmin);
            Assert.Equal(5, tin.Zmax);
        }
    }
}
