/*
 * Tests for the plugin's CAD-side classes. They cover converting vegetation OBJ models, colouring
 * and clipping mesh DXF files and LAS point clouds, planting tree blocks, building vegetation
 * blocks and their catalogue, TIN and contour generation, creating entities from point files and
 * GeoJSON features, XData round trips, and the send-to-portal form. Each test writes its input
 * files into a temporary folder owned by the test instance, calls one class, and reads the result
 * back. It reads either the output file or the active drawing's model space, which `AbrirDesenho`
 * sets up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Xunit;

namespace GalmeRen.VelbeLia.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder from the
    /// constructor, and `Dispose` removes that folder afterwards.
    /// </summary>
    public class PluginClassesTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format makes the folder name unique, so tests that run in parallel never
        /// share input or output files.
        /// </summary>
        private readonly string _pasta = Path.Combine(Path.GetTempPath(), "velbelia_plugin_" + Guid.NewGuid().ToString("N"));

        public PluginClassesTests() { Directory.CreateDirectory(_pasta); }

        /// <summary>
        /// Errors during deletion are swallowed, so a file that is still open cannot make a passing
        /// test fail while it is being disposed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_pasta, true); } catch { } }

        // A new empty drawing made the active document, opened as the host program opens its drawing.
        private static Document AbrirDesenho()
        {
            DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
            Document doc = docs.Adicionar(new Database(true, false), "Desenho" + Guid.NewGuid().ToString("N") + ".dwg");
            // Making the new document active matters because several calls below take no document
            // argument. The tests then read those calls' results from this document's database.
            docs.MdiActiveDocument = doc;
            return doc;
        }

        /// <summary>
        /// Returns every entity in model space, opened for read inside the caller's transaction.
        /// Tests that index the list, such as `pontos[1]` or `aneis[0]`, assume it follows the
        /// order in which the entities were added.
        /// </summary>
        private static List<Entity> ModelSpace(Database db, Transaction tr)
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            return ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
        }

        /// <summary>
        /// Every material has the same grey Kd, so the green, brown and red the test expects cannot
        /// come from Kd. The only difference between the materials is their names: Bark, Leaf and
        /// FlowerRed.
        /// </summary>
        [Fact]
        public void ConversorVegetacao_ObjComMtl_AgrupaPorCorDeFolhaCascaEFlor()
        {
            // Y para cima: tronco (casca) de 0 a 2, copa (folha) de 2 a 4, uma flor vermelha no topo.
            File.WriteAllText(Path.Combine(_pasta, "arbusto.mtl"),
                "newmtl Bark\nKd 0.5 0.5 0.5\nnewmtl Leaf\nKd 0.5 0.5 0.5\nnewmtl FlowerRed\nKd 0.5 0.5 0.5\n");
            string obj = Path.Combine(_pasta, "arbusto.obj");
            File.WriteAllText(obj, string.Join("\n",
                "mtllib arbusto.mtl",
                "v -0.2 0 0", "v 0.2 0 0", "v 0.2 2 0", "v -0.2 2 0",
                "v -1 2 -1", "v 1 2 -1", "v 0 4 0", "v 1 2 1", "v -1 2 1",
                "v 0 4 0.3", "v 0.3 4 0", "v 0 4.5 0",
                "usemtl Bark", "f 1 2 3", "f 1 3 4",
                "usemtl Leaf", "f 5 6 7", "f 6 8 7", "f 8 9 7", "f 9 5 7",
                "usemtl FlowerRed", "f 10 11 12", ""));

            // 'Y' says the OBJ's up axis is Y. The assertions below expect heights in the third
            // coordinate of each output vertex.
            var m = ConversorVegetacao.Ler(obj, 'Y');

            // The file has 2 Bark faces, 4 Leaf faces and 1 FlowerRed face, 7 in all, and no face
            // may be lost when they are split into groups.
            Assert.Equal(7, m.Faces);
            Assert.Equal(7, m.Grupos.Sum(g => g.F.Count));
            // The highest OBJ Y is 4.5, at the flower tip `v 0 4.5 0`, so the model height is
            // measured from Y.
            Assert.Equal(4.5, m.AlturaModelo, 6);
            // The lowest Y is 0 at the trunk base, and it is expected back as the minimum of v[2],
            // the height coordinate.
            Assert.Equal(0, m.Grupos.SelectMany(g => g.V).Min(v => v[2]), 6);
            // Face indices point into their own group's vertex list, not the OBJ's global
            // numbering. For example, the Leaf faces use OBJ vertices 5 to 9, but every index must
            // stay below that group's `V.Count`.
            Assert.All(m.Grupos, g => Assert.All(g.F, f => Assert.All(f, i => Assert.InRange(i, 0, g.V.Count - 1))));
            // Faces de cada material com a sua cor: folha verde, casca marrom, flor vermelha.
            int Faces(Func<ConversorVegetacao.Grupo, bool> cor) => m.Grupos.Where(cor).Sum(g => g.F.Count);
            // Green means G > R > B (4 leaf faces), and brown means R > G > B with R < 2G (2 bark
            // faces). Red means R > 2G (1 flower face). The three tests do not overlap, so each
            // face is counted once.
            Assert.Equal(4, Faces(g => g.G > g.R && g.R > g.B));
            Assert.Equal(2, Faces(g => g.R > g.G && g.G > g.B && g.R < 2 * g.G));
            Assert.Equal(1, Faces(g => g.R > 2 * g.G));
            Assert.Equal("arbusto", m.CategoriaSugerida);
        }

        [Fact]
        public void ConversorVegetacao_TexturaNaSubpastaDoModeloPintaACasca()
        {
            // A casca usa tex/casca.png (azul), caminho relativo à pasta do modelo.
            Directory.CreateDirectory(Path.Combine(_pasta, "tex"));
            // A 4×4 bitmap filled with pure blue. Any average or sample taken from it has B well
            // above R.
            using (var bmp = new System.Drawing.Bitmap(4, 4))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(System.Drawing.Color.Blue);
                bmp.Save(Path.Combine(_pasta, "tex", "casca.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            // The material keeps the grey Kd and adds a map_Kd path relative to the folder holding
            // the MTL.
            File.WriteAllText(Path.Combine(_pasta, "tronco.mtl"), "newmtl Bark\nKd 0.5 0.5 0.5\nmap_Kd tex/casca.png\n");
            string obj = Path.Combine(_pasta, "tronco.obj");
            File.WriteAllText(obj, string.Join("\n",
                "mtllib tronco.mtl",
                "v -0.2 0 0", "v 0.2 0 0", "v 0.2 2 0", "v -0.2 2 0",
                "vt 0 0", "vt 1 0", "vt 1 1", "vt 0 1",
                "usemtl Bark", "f 1/1 2/2 3/3", "f 1/1 3/3 4/4", ""));

            var m = ConversorVegetacao.Ler(obj, 'Y');

            // Grey Kd has B equal to R, so B > R can only hold if the texture colour replaced Kd.
            Assert.All(m.Grupos, g => Assert.True(g.B > g.R, "casca sem a textura azul"));
        }

        // Dois triângulos (0,1,2) e (1,3,2), com a lista de arestas (94) e vincos (95) que o CAD grava.
        private static readonly string MalhaComArestas = string.Join("\n",
            "0", "SECTION", "2", "ENTITIES", "0", "MESH", "5", "100", "330", "1F", "100", "AcDbEntity", "8", "0",
            "100", "AcDbSubDMesh", "71", "2", "72", "0", "91", "0", "92", "4",
            "10", "0", "20", "0", "30", "0", "10", "3", "20", "0", "30", "0",
            "10", "0", "20", "3", "30", "0", "10", "3", "20", "3", "30", "0",
            "93", "8", "90", "3", "90", "0", "90", "1", "90", "2", "90", "3", "90", "1", "90", "3", "90", "2",
            "94", "2", "90", "1", "90", "3", "90", "3", "90", "2", "95", "2", "140", "0", "140", "0",
            "90", "0", "0", "ENDSEC", "0", "EOF", "");

        /// <summary>
        /// The source mesh has 4 vertices and edges 1–3 and 3–2. After colouring, each output mesh
        /// has its own vertex numbering, and every edge index must fall inside that mesh's vertex
        /// count.
        /// </summary>
        [Fact]
        public void ColoracaoNuvem_ArestasDoMeshOriginalNaoVaoParaAsMalhasRenumeradas()
        {
            string dxf = Path.Combine(_pasta, "malha.dxf");
            File.WriteAllText(dxf, MalhaComArestas);
            // Two coloured samples, at (1,1,0) and (2,2,0), with different RGB triples.
            var grade = new ColoracaoNuvem.Grade();
            grade.Add(1, 1, 0, 255, 0, 0);
            grade.Add(2, 2, 0, 0, 0, 255);

            string saida = ColoracaoNuvem.Colorir(dxf, grade, Path.Combine(_pasta, "cor.dxf"));

            var l = File.ReadAllLines(saida).Select(x => x.Trim()).ToList();
            int malhas = 0;
            // A DXF file is a list of group-code and value pairs, so even indices are codes and
            // odd indices are values.
            for (int i = 0; i < l.Count; i += 2)
            {
                // Code 92 is a MESH's vertex count. `IndexOf("94", i)` finds that mesh's edge
                // list. The edge count at j+1 times two gives the number of indices. Each index
                // sits at j+3+2k, because a "90" code line comes before each value.
                if (l[i] == "92") { malhas++; int nV = int.Parse(l[i + 1]); int j = l.IndexOf("94", i);
                    for (int k = 0, n = 2 * int.Parse(l[j + 1]); k < n; k++) Assert.InRange(int.Parse(l[j + 3 + 2 * k]), 0, nV - 1); }
            }
            // The test expects exactly two MESH entities in the output, counted by their 92 codes.
            Assert.Equal(2, malhas);
        }

        [Fact]
        public void RecorteLocal_ArestasDaMalhaRecortadaSoUsamVerticesQueFicaram()
        {
            string dxf = Path.Combine(_pasta, "malha.dxf");
            File.WriteAllText(dxf, MalhaComArestas);
            // The 1.5×1.5 square holds only vertex (0,0). Triangle (0,1,2) overlaps it. Triangle
            // (1,3,2) lies on or beyond x+y=3 and touches the square only at the corner (1.5,1.5).
            var area = new[] { new Point2d(0, 0), new Point2d(1.5, 0), new Point2d(1.5, 1.5), new Point2d(0, 1.5) };

            var l = File.ReadAllLines(RecorteLocal.RecortarDxfMesh(dxf, area, Path.Combine(_pasta, "recorte.dxf"))).Select(x => x.Trim()).ToList();

            // Three vertices remain, so the original edge 1–3 cannot survive as written. Vertex 3
            // is gone, and every remaining edge must be renumbered into 0..2.
            int nV = int.Parse(l[l.IndexOf("92") + 1]), j = l.IndexOf("94");
            Assert.Equal(3, nV);
            for (int k = 0, n = 2 * int.Parse(l[j + 1]); k < n; k++) Assert.InRange(int.Parse(l[j + 3 + 2 * k]), 0, nV - 1);
        }

        [Fact]
        public void RecorteLocal_Las14RecortadoLevaOsRegistrosEstendidos()
        {
            // LAS 1.4, formato 0, dois pontos em (1,1) e (5,5) e um registro estendido depois deles.
            var las = new byte[375 + 2 * 20 + 64];
            "LASF"u8.ToArray().CopyTo(las, 0);
            // LAS header version bytes: major 1, minor 4. The point format byte at 104 stays 0.
            las[24] = 1; las[25] = 4;
            // The header size is 375 and points start right after it, at 375. Point records are 20
            // bytes, and the legacy count is 2.
            BitConverter.GetBytes((ushort)375).CopyTo(las, 94);
            BitConverter.GetBytes(375u).CopyTo(las, 96);
            BitConverter.GetBytes((ushort)20).CopyTo(las, 105);
            BitConverter.GetBytes(2u).CopyTo(las, 107);
            // The X, Y and Z scale factors are all 0.01, so a stored integer of 100 means 1.0.
            for (int e = 0; e < 3; e++) BitConverter.GetBytes(0.01).CopyTo(las, 131 + 8 * e);
            // The first extended VLR starts at 415 = 375 + 2×20. There is one such record, and the
            // 64-bit point count at 247 is 2.
            BitConverter.GetBytes(415UL).CopyTo(las, 235);
            BitConverter.GetBytes(1u).CopyTo(las, 243);
            BitConverter.GetBytes(2UL).CopyTo(las, 247);
            // Point 1 stores X = Y = 100, giving (1,1). Point 2 stores 500, giving (5,5).
            foreach (var (p, c) in new[] { (375, 100), (395, 500) }) { BitConverter.GetBytes(c).CopyTo(las, p); BitConverter.GetBytes(c).CopyTo(las, p + 4); }
            "LASF_Projection"u8.ToArray().CopyTo(las, 417);
            // The EVLR header is 60 bytes: reserved bytes, the user ID at 417, the record ID, the
            // length at 435, and a description. It is followed by 4 data bytes, so the file ends
            // at 415+60+4 = 479, the array length.
            BitConverter.GetBytes(4UL).CopyTo(las, 435);
            string origem = Path.Combine(_pasta, "nuvem.las");
            File.WriteAllBytes(origem, las);

            // The 2×2 square keeps only the point at (1,1).
            var saida = File.ReadAllBytes(RecorteLocal.RecortarLas(origem, new[] { new Point2d(0, 0), new Point2d(2, 0), new Point2d(2, 2), new Point2d(0, 2) }, Path.Combine(_pasta, "recorte.las")));

            // The 64-bit point count must drop to 1.
            Assert.Equal(1UL, BitConverter.ToUInt64(saida, 247));
            // The EVLR offset is read from the output rather than assumed. The 2 reserved bytes
            // are skipped before the user ID is compared.
            long evlr = (long)BitConverter.ToUInt64(saida, 235);
            Assert.Equal("LASF_Projection", System.Text.Encoding.ASCII.GetString(saida, (int)evlr + 2, 15));
        }

        [Fact]
        public void PlantioArvore_CamadaDeMesmoNomeDoDesenhoFicaComoEstava()
        {
            // A árvore está na camada FOLHAS vermelha; o desenho já tem uma FOLHAS verde.
            string dxf = Path.Combine(_pasta, "arvore.dxf");
            // The source drawing defines its own FOLHAS layer with ACI 1 and places a line on it.
            // Then it is saved to the path that `PlantioArvore` will read.
            using (var origem = new Database(true, true))
            using (Transaction tr = origem.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(origem.LayerTableId, OpenMode.ForWrite);
                var folhas = new LayerTableRecord { Name = "FOLHAS", Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 1) };
                lt.Add(folhas); tr.AddNewlyCreatedDBObject(folhas, true);
                var ln = new Line(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, 0), new Autodesk.AutoCAD.Geometry.Point3d(0, 0, 5)) { Layer = "FOLHAS" };
                ModelSpaceW(origem, tr).AppendEntity(ln); tr.AddNewlyCreatedDBObject(ln, true);
                tr.Commit();
                origem.SaveAs(dxf, DwgVersion.Current);
            }
            // The target drawing already has FOLHAS with ACI 3. This is the clash that planting
            // has to resolve.
            Document doc = AbrirDesenho();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForWrite);
                var folhas = new LayerTableRecord { Name = "FOLHAS", Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 3) };
                lt.Add(folhas); tr.AddNewlyCreatedDBObject(folhas, true);
                tr.Commit();
            }

            // The instance is disposed right after planting, so any resources opened from the DXF
            // are released before the assertions run.
            using (var plantio = new PlantioArvore(dxf, "GeoMun_Teste"))
                plantio.Plantar(doc, new Autodesk.AutoCAD.Geometry.Point3d(10, 10, 0), 1, 0, "GEOM_VEGETACAO");

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                // ACI 3 must survive, so the planted tree's layer definition does not overwrite an
                // existing layer with the same name.
                Assert.Equal(3, ((LayerTableRecord)tr.GetObject(lt["FOLHAS"], OpenMode.ForRead)).Color.ColorIndex);
            }
        }

        /// <summary>
        /// Opens model space for write inside the caller's transaction, so entities can be appended
        /// to it.
        /// </summary>
        private static BlockTableRecord ModelSpaceW(Database db, Transaction tr) =>
            (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

        [Fact]
        public void BlocoVegBuilder_ModeloViraDwgNaAlturaDoPorteEMiniatura()
        {
            // The model is 2 units tall and `Construir` is given 8, so the vertices are expected
            // to be scaled by 4.
            var m = new ConversorVegetacao.Modelo { AlturaModelo = 2, Faces = 2 };
            m.Grupos.Add(new ConversorVegetacao.Grupo { R = 74, G = 120, B = 52,
                V = { new[] { 0.0, 0, 0 }, new[] { 1.0, 0, 0 }, new[] { 0.0, 0, 2 } }, F = { new[] { 0, 1, 2 } } });
            // R = 300 and B = -4 are outside 0..255. The test expects them clamped to (255, 84,
            // 0).
            m.Grupos.Add(new ConversorVegetacao.Grupo { R = 300, G = 84, B = -4,
                V = { new[] { 0.0, 0, 0 }, new[] { 0.0, 1, 0 }, new[] { 0.0, 0, 1 } }, F = { new[] { 0, 1, 2 } } });
            // A group with no vertices or faces. The count below expects it to produce no mesh.
            m.Grupos.Add(new ConversorVegetacao.Grupo { R = 1, G = 2, B = 3 });
            // The test never creates the "bloco" and "thumbs" folders, so `Construir` has to
            // create them before writing.
            string dwg = Path.Combine(_pasta, "bloco", "ipe.dwg");
            string png = Path.Combine(_pasta, "thumbs", "ipe.png");

            BlocoVegBuilder.Construir(m, 8, dwg, png);

            using (var db = new Database(false, true))
            {
                db.ReadDwgFile(dwg, FileShare.Read, true, null);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var malhas = ModelSpace(db, tr).Cast<SubDMesh>().ToList();
                    Assert.Equal(2, malhas.Count);
                    // The first group's top vertex is at z = 2. Times 4, it lands at 8.
                    Assert.Equal(8, malhas[0].Vertices.Cast<Autodesk.AutoCAD.Geometry.Point3d>().Max(p => p.Z), 9);
                    Assert.Equal(System.Drawing.Color.FromArgb(255, 84, 0).ToArgb(), malhas[1].Color.ColorValue.ToArgb());
                }
            }
            // The thumbnail is expected to be 256 pixels wide.
            using (var b = new System.Drawing.Bitmap(png))
                Assert.Equal(256, b.Width);
        }

        [Fact]
        public void VegBiblioteca_PastaSemCatalogoRecusadaECatalogoEscritoVoltaNaLeitura()
        {
            // The folder is still empty, so loading fails with null and an error that names the
            // missing catalogo.json.
            Assert.Null(VegBiblioteca.Carregar(_pasta, out string erro));
            Assert.Contains("catalogo.json", erro);

            // The second species has no Id. The single species read back shows it is dropped on
            // load.
            VegBiblioteca.EscreverCatalogo(_pasta, new List<EspecieVeg>
            {
                new EspecieVeg { Id = "ipe-roxo", NomeComum = "Ipê-roxo", PorteM = 12, Arquivo = "dxf/ipe.dxf" },
                new EspecieVeg { NomeComum = "sem id" }
            });
            VegBiblioteca bib = VegBiblioteca.Carregar(_pasta, out erro);

            Assert.Null(erro);
            EspecieVeg e = Assert.Single(bib.Especies);
            Assert.Equal(12, e.PorteM);
            // The relative path "dxf/ipe.dxf" is resolved against the library folder, with its
            // slash producing the same path as `Path.Combine` with separate parts.
            Assert.Equal(Path.Combine(_pasta, "dxf", "ipe.dxf"), bib.CaminhoDxf(e));
            // The hyphen in the Id "ipe-roxo" becomes an underscore in the block name.
            Assert.Equal("GeoMun_Veg_ipe_roxo", VegBiblioteca.BlocoDe(e));
        }

        [Fact]
        public void SuperficieTin_PontosViramTriangulacaoQueCobreOContorno()
        {
            // Quatro cantos, cinco pontos internos e um ponto repetido mais baixo num canto.
            var pts = new List<double[]>
            {
                new[] { 0.0, 0, 0 }, new[] { 10.0, 0, 1 }, new[] { 10.0, 10, 2 }, new[] { 0.0, 10, 3 },
                new[] { 2.1, 3.3, 4 }, new[] { 7.4, 2.2, 5 }, new[] { 5.2, 5.1, 6 }, new[] { 3.1, 7.7, 7 }, new[] { 8.3, 7.9, 8 },
                new[] { 0.0, 0, -1 }
            };

            // The last point repeats the corner (0,0). With 9 points and Zmin = -1 expected, the
            // duplicate is merged and its lower Z is kept.
            SuperficieTin tin = SuperficieTin.Construir(pts, 0);

            Assert.Equal(9, tin.Pontos.Count);
            Assert.Equal(-1, tin.Zmin);
            Assert.Equal(8, tin.Zmax);
            // n pontos com h no contorno: 2n - 2 - h triângulos, somando a área do quadrado.
            Assert.Equal(12, tin.Triangulos.Count);
            double area = tin.Triangulos.Sum(t =>
            {
                double[] a = tin.Pontos[t[0]], b = tin.Pontos[t[1]], c = tin.Pontos[t[2]];
                // Half the absolute 2D cross product is the triangle's area in plan. The
                // orientation of each triangle does not matter.
                return Math.Abs((b[0] - a[0]) * (c[1] - a[1]) - (c[0] - a[0]) * (b[1] - a[1])) / 2;
            });
            // The triangles must tile the 10×10 square exactly, with no gaps or overlaps.
            Assert.Equal(100, area, 6);
        }

        [Fact]
        public void SuperficieContornos_PlanoInclinadoDaCurvasMaioresEMenores()
        {
            // Plano z = x + 0,5 sobre um quadrado 10×10 (dois triângulos).
            double[] P(double x, double y) => new[] { x, y, x + 0.5 };
            // z runs from 0.5 at x = 0 to 10.5 at x = 10, so integer levels 1 through 10 cross the
            // plane.
            var tris = new List<double[][]>
            {
                new[] { P(0, 0), P(10, 0), P(10, 10) },
                new[] { P(0, 0), P(10, 10), P(0, 10) }
            };

            // Contour interval 1 with every fifth level as a major contour, so the majors are 5
            // and 10 and the other eight levels are minors.
            var r = SuperficieContornos.Gerar(tris, 1, 5);

            Assert.Equal(new[] { 5.0, 10.0 }, r.Maiores.Select(c => c.Nivel).ToArray());
            // Minor levels are rounded to 9 places before comparison, so small floating-point
            // drift in the computed levels does not break equality.
            Assert.Equal(new[] { 1.0, 2, 3, 4, 6, 7, 8, 9 }, r.Menores.Select(c => Math.Round(c.Nivel, 9)).ToArray());
            Curva5(r.Maiores[0]);

            void Curva5(SuperficieContornos.Curva c)
            {
                // z = 5 on this plane means x = 4.5. The curve is a straight line across y from 0
                // to 10.
                Assert.All(c.Pontos, p => { Assert.Equal(4.5, p[0], 9); Assert.Equal(5, p[2], 9); });
                Assert.Equal(0, c.Pontos.Min(p => p[1]), 9);
                Assert.Equal(10, c.Pontos.Max(p => p[1]), 9);
            }
        }

        [Fact]
        public void ArvoreObj_ObjViraMalhasColoridasNoPontoDeBase()
        {
            // `InserirDxf` below takes no document, so it draws into this active document.
            Document doc = AbrirDesenho();
            // The MTL has no Kd, and neither texture file exists, so the trunk has to use the
            // fallback colour checked at the end.
            File.WriteAllText(Path.Combine(_pasta, "arvore.mtl"), "newmtl Bark_1\nmap_Kd Texture\\casca.png\nnewmtl Leaves\nmap_Kd folha.png\n");
            string obj = Path.Combine(_pasta, "arvore.obj");
            // Y para cima: tronco (um quadrado) de 0 a 1, copa (um triângulo) de 1 a 2.
            File.WriteAllText(obj, "v -0.1 0 0\nv 0.1 0 0\nv 0.1 1 0\nv -0.1 1 0\nv -1 1 0\nv 1 1 0\nv 0 2 0\n" +
                "usemtl Bark_1\nf 1/1 2/2 3/3 4/4\nusemtl Leaves\nf 5 6 7\n");
            string dxf = Path.Combine(_pasta, "arvore.dxf");

            // The OBJ spans Y 0..2 and X -1..1. The assertions expect Z from 5 to 9, four units,
            // and X centred on 100.
            Assert.NotNull(ArvoreObj.GerarDxf(obj, dxf, 2, 100, 200, 5, out string info));
            EntityFactory.InserirDxf(dxf, new GeorefTransform(), "GEOM_ARVORE", true);

            // The quad face counts as two triangles beside the single leaf triangle, making 3
            // faces. The two materials give 2 colours.
            Assert.StartsWith("3 faces, 2 cores", info);
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var malhas = ModelSpace(db, tr).Cast<SubDMesh>().ToList();
                Assert.Equal(2, malhas.Count);
                Assert.All(malhas, m => Assert.Equal("GEOM_ARVORE", m.Layer));
                var pts = malhas.SelectMany(m => m.Vertices.Cast<Autodesk.AutoCAD.Geometry.Point3d>()).ToList();
                Assert.Equal(5, pts.Min(p => p.Z), 9);
                Assert.Equal(9, pts.Max(p => p.Z), 9);
                // The model's X range -1..1 is centred on 0, so its centre moves to 100.
                Assert.Equal(100, (pts.Min(p => p.X) + pts.Max(p => p.X)) / 2, 9);
                // Tronco sem textura legível: o marrom de reserva, exato.
                Assert.Contains(malhas, m => m.Color.ColorValue.ToArgb() == System.Drawing.Color.FromArgb(104, 80, 58).ToArgb());
            }
        }

        [Fact]
        public void EntityFactory_PontosDoProjetoNaCamadaDaNuvemPulandoCabecalho()
        {
            Document doc = AbrirDesenho();
            string txt = Path.Combine(_pasta, "pontos.txt");
            // The "x y z" header and the two-value line "1 2" must be skipped. The
            // semicolon-separated line must be accepted.
            File.WriteAllText(txt, "x y z\n480001 6670002 10.5\n480003;6670004;11\n1 2\n");

            // The offsets are subtracted from each coordinate, so 480003 becomes 3 and 6670004
            // becomes 4.
            int n = EntityFactory.CriarPontosProjeto(txt, new GeorefTransform { OffsetX = 480000, OffsetY = 6670000 });

            Assert.Equal(2, n);
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var pontos = ModelSpace(doc.Database, tr).Cast<DBPoint>().ToList();
                Assert.Equal(2, pontos.Count);
                Assert.All(pontos, p => Assert.Equal("GEOM_NUVEM_PONTOS", p.Layer));
                Assert.Equal(3, pontos[1].Position.X, 9);
                Assert.Equal(4, pontos[1].Position.Y, 9);
                Assert.Equal(11, pontos[1].Position.Z, 9);
            }
        }

        [Fact]
        public void EntityFactory_PontosComVirgulaDecimalSaoPulados()
        {
            Document doc = AbrirDesenho();
            string txt = Path.Combine(_pasta, "pontos.txt");
            // The first line uses decimal commas with semicolons and is skipped. The second is
            // comma-separated with a trailing text field. The third uses comma plus space. The
            // last two are kept.
            File.WriteAllText(txt, "480001,5;6670002,5;10,5\n480003,6670004,11,marco de divisa\n480005, 6670006, 12\n");

            int n = EntityFactory.CriarPontosProjeto(txt, new GeorefTransform { OffsetX = 480000, OffsetY = 6670000 });

            Assert.Equal(2, n);
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var pontos = ModelSpace(doc.Database, tr).Cast<DBPoint>().ToList();
                // X values 3 and 5 come from 480003 and 480005 minus the 480000 offset.
                Assert.Equal(new[] { 3.0, 5.0 }, pontos.Select(p => Math.Round(p.Position.X, 9)).ToArray());
            }
        }

        [Fact]
        public void SuperficieContornos_VerticeNaCotaNaoQuebraACurva()
        {
            // Quadrado 10×10 com o centro (5,5) exatamente na cota 5: a curva 5 cruza de x=0 a x=10.
            double[] A = { 0, 0, 0 }, B = { 10, 0, 0 }, C = { 10, 10, 10 }, D = { 0, 10, 10 }, E = { 5, 5, 5 };
            // Four triangles fan around E. E is exactly at level 5, so several triangles meet the
            // contour at a shared vertex, not along an edge.
            var tris = new List<double[][]> { new[] { A, B, E }, new[] { B, C, E }, new[] { C, D, E }, new[] { D, A, E } };

            var r = SuperficieContornos.Gerar(tris, 1, 5);

            // Level 5 must come out as one major curve, not pieces broken at E.
            var c5 = Assert.Single(r.Maiores, c => c.Nivel == 5);
            // Level 5 crosses the left edge (x = 0) and the right edge (x = 10) at y = 5, and
            // passes through E between them.
            Assert.Equal(0, c5.Pontos.Min(p => p[0]), 9);
            Assert.Equal(10, c5.Pontos.Max(p => p[0]), 9);
        }

        [Fact]
        public void GeoJsonFactory_FeicoesViramEntidadesNaCamadaDoTema()
        {
            Document doc = AbrirDesenho();
            var georef = new GeorefTransform { OffsetX = 480000, OffsetY = 6670000 };
            var rio = new Feature
            {
                Camada = "a:rios", GmlId = "rios.1",
                // Anel externo 10×10 com um furo; o último vértice repete o primeiro.
                GeometriaGeoJson = "{\"type\":\"Polygon\",\"coordinates\":[" +
                    "[[480000,6670000],[480010,6670000],[480010,6670010],[480000,6670010],[480000,6670000]]," +
                    "[[480002,6670002],[480004,6670002],[480004,6670004],[480002,6670004],[480002,6670002]]]}",
                Atributos = new Dictionary<string, object> { ["tema"] = "curso", ["classe"] = "margem", ["nome"] = "Arroio" }
            };
            // A 3D point feature with no attributes. Its layer name comes from the camada alone.
            var poco = new Feature
            {
                Camada = "a:pocos", GmlId = "pocos.1",
                GeometriaGeoJson = "{\"type\":\"Point\",\"coordinates\":[480010,6670020,5]}"
            };

            // `CorTraco` 0x00FF80 is packed RGB. `CampoRotulo` names the attribute whose value
            // becomes the label text.
            int n = GeoJsonFactory.CriarVetores(new[] { rio, poco }, georef,
                new EstiloCamada { CorTraco = 0x00FF80, CampoRotulo = "nome" });

            // Two rings plus one point make 3. The label is not counted.
            Assert.Equal(3, n);
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ents = ModelSpace(db, tr);
                var aneis = ents.OfType<Polyline>().ToList();
                Assert.Equal(2, aneis.Count);
                // The closing vertex that repeats the first is dropped, leaving 4 vertices with
                // `Closed` set. Each ring of the polygon becomes its own polyline.
                Assert.All(aneis, p => { Assert.True(p.Closed); Assert.Equal(4, p.NumberOfVertices); Assert.Equal("GEOM_VET_RIOS_CURSO_MARGEM", p.Layer); });
                // The outer ring's third vertex (480010, 6670010) minus the offsets gives (10,10).
                Assert.Equal(10, aneis[0].GetPoint2dAt(2).X, 9);
                Assert.Equal(10, aneis[0].GetPoint2dAt(2).Y, 9);
                // The hole ring starts at (480002, 6670002), which becomes (2,2).
                Assert.Equal(2, aneis[1].GetPoint2dAt(0).X, 9);

                var ponto = ents.OfType<DBPoint>().Single();
                Assert.Equal("GEOM_VET_POCOS", ponto.Layer);
                Assert.Equal(10, ponto.Position.X, 9);
                Assert.Equal(20, ponto.Position.Y, 9);
                Assert.Equal(5, ponto.Position.Z, 9);
                // Creating the entity writes its handle back onto the Feature, linking the feature
                // to the drawing.
                Assert.Equal(ponto.Handle.Value, poco.EntityHandle);

                // Rótulo no centro médio das caixas dos dois anéis: ((5,5) + (3,3)) / 2.
                var rotulo = ents.OfType<DBText>().Single();
                Assert.Equal("Arroio", rotulo.TextString);
                Assert.Equal("GEOM_VET_RIOS_CURSO_MARGEM_ROTULOS", rotulo.Layer);
                Assert.Equal(4, rotulo.AlignmentPoint.X, 9);
                Assert.Equal(4, rotulo.AlignmentPoint.Y, 9);

                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                var camada = (LayerTableRecord)tr.GetObject(lt["GEOM_VET_RIOS_CURSO_MARGEM"], OpenMode.ForRead);
                // 0x00FF80 splits into R = 0, G = 255, B = 128 on the layer colour.
                Assert.Equal(System.Drawing.Color.FromArgb(0, 255, 128).ToArgb(), camada.Color.ColorValue.ToArgb());
            }
        }

        [Fact]
        public void XDataHelper_EtiquetaGravadaNaEntidadeVoltaNaLeitura()
        {
            Document doc = AbrirDesenho();
            Database db = doc.Database;
            var f = new Feature
            {
                Municipio = "porto-alegre", Camada = "a:lotes", GmlId = "lotes.42",
                TimestampDownload = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), HashSnapshot = "abc"
            };
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The point is appended and registered with the transaction before `AplicarXData`,
                // so it is already in the database when its XData is written.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var p = new DBPoint(new Autodesk.AutoCAD.Geometry.Point3d(1, 2, 0));
                ms.AppendEntity(p);
                tr.AddNewlyCreatedDBObject(p, true);
                XDataHelper.AplicarXData(tr, p, f);
                tr.Commit();
            }
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity e = ModelSpace(db, tr).Single();
                // The tag comes back as the municipality, camada and GmlId triple. The timestamp
                // and hash are set but not read back here.
                Assert.Equal(("porto-alegre", "a:lotes", "lotes.42"), XDataHelper.LerEtiqueta(e));
                Assert.Equal("lotes.42", XDataHelper.LerGmlId(e));
            }
        }

        [Fact]
        public void XDataHelper_GeorefGravadaNoDesenhoSubstituiAAnterior()
        {
            AbrirDesenho();
            // A fresh drawing has no stored georeference, so reading it returns null.
            Assert.Null(XDataHelper.LerGeoref());

            // The first write sets only OffsetX and Epsg. The reads below expect every field from
            // the second write, not a mix of the two.
            XDataHelper.GravarGeoref(new GeorefTransform { OffsetX = 1, Epsg = 4326 });
            XDataHelper.GravarGeoref(new GeorefTransform { OffsetX = 480000, OffsetY = 6670000, OffsetZ = 3, Rotacao = 0.25, Escala = 2, Epsg = 31982 });
            GeorefTransform g = XDataHelper.LerGeoref();

            Assert.Equal(480000, g.OffsetX);
            Assert.Equal(6670000, g.OffsetY);
            Assert.Equal(3, g.OffsetZ);
            Assert.Equal(0.25, g.Rotacao);
            Assert.Equal(2, g.Escala);
            Assert.Equal(31982, g.Epsg);
        }

        [Fact]
        public void EnviarForm_RecusaTituloVazioEConfirmaComTitulo()
        {
            // Na thread de tela dos testes: no Mono os async das janelas voltam à primeira que abriu uma.
            TelaTeste.Rodar(() =>
            {
                // The title starts empty.
                using (var f = new EnviarForm("Enviar ao portal", "2 camadas", "", null, false, null))
                {
                    f.Show();
                    // The title field is the first `CampoTexto` and the keyword field is the last,
                    // so this relies on the order the form adds its controls.
                    var titulo = f.Controls.OfType<CampoTexto>().First();
                    var palavras = f.Controls.OfType<CampoTexto>().Last();
                    var enviar = f.Controls.OfType<BotaoMetalico>().Single(b => b.Text == "Enviar");

                    // Clicking with an empty title must keep the form open, leave `Titulo` empty
                    // and show the error label.
                    enviar.PerformClick();
                    Assert.NotEqual(DialogResult.OK, f.DialogResult);
                    Assert.Equal("", f.Titulo);
                    Assert.Contains(f.Controls.OfType<Label>(), l => l.Text == "Dê um título ao que vai para o portal.");

                    // Surrounding spaces are trimmed from the title.
                    titulo.Caixa.Text = "  Rios  ";
                    palavras.Caixa.Text = "rios, Rios; margem,,";
                    enviar.PerformClick();
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                    Assert.Equal("Rios", f.Titulo);
                    // Splitting on commas and semicolons drops empty entries and the
                    // case-insensitive duplicate "Rios", keeping the first spelling seen.
                    Assert.Equal(new[] { "rios", "margem" }, f.Palavras);
                    // Visibility was never touched, so `SoEu` is what the form returns by default.
                    Assert.Equal(Visibilidade.SoEu, f.Quem);
                }
                // The lambda returns a value; 0 is returned only to satisfy `TelaTeste.Rodar`.
                return 0;
            }, "EnviarForm");
        }
    }
}
