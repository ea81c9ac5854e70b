using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Color = System.Drawing.Color;


namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        static void Coletar(Entity e, Matrix3d m, Color? corBloco, Transaction tr, LayerTable camadas, List<TriCor> tris, ref int semMalha, int nivel)
        {
            // Recursion cap for nested block references; a nesting deeper than 12 levels adds no
            // triangles, which also stops a block that ends up referencing itself.
            if (nivel > 12) return;
            // BYBLOCK dentro do bloco herda a cor do bloco.
            Color cor = e.ColorIndex == 0 && corBloco.HasValue ? corBloco.Value
                      : MaterialCores.CorEfetiva(e, camadas, tr) ?? corBloco ?? Color.FromArgb(90, 140, 70);

            if (e is BlockReference br)
            {
                // Each nested level composes its transform as m * BlockTransform, so inner
                // geometry lands in the outer block's space and then in the caller's space.
                var def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                foreach (ObjectId id in def)
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity inner)
                        Coletar(inner, m * br.BlockTransform, cor, tr, camadas, tris, ref semMalha, nivel + 1);
                return;
            }
            if (e is SubDMesh sd)
            {
                var v = sd.Vertices;
                var faces = sd.FaceArray;
                for (int i = 0; i < faces.Count;)
                {
                    // FaceArray is a flat list in which each face is its vertex count followed by
                    // that many indices; a face [4, 0, 1, 2, 3] becomes the fan (0,1,2) and
                    // (0,2,3).
                    int n = (int)faces[i++];
                    // Fan triangulation around the face's first vertex yields n-2 triangles and
                    // assumes the face is convex; a face with fewer than 3 vertices yields none.
                    for (int k = 1; k + 1 < n; k++)
                        tris.Add(new TriCor { A = v[(int)faces[i]].TransformBy(m), B = v[(int)faces[i + k]].TransformBy(m), C = v[(int)faces[i + k + 1]].TransformBy(m), Cor = cor });
                    // Skips past the indices read above, so i lands on the next face's count.
                    i += n;
                }
                return;
            }
            if (e is PolyFaceMesh pm)
            {
                // Malha poliface: vértices e faces são registros à parte (PolyFaceMeshVertex e
                // FaceRecord); índice negativo marca aresta invisível (o vértice é o valor
                // absoluto) e zero é vértice ausente.
                var vs = new List<Point3d>();
                foreach (ObjectId id in pm)
                {
                    var o = tr.GetObject(id, OpenMode.ForRead);
                    if (o is PolyFaceMeshVertex pv) vs.Add(pv.Position.TransformBy(m));
                    else if (o is FaceRecord fr)
                    {
                        // Takes up to four indices; zeros are dropped, so a triangular FaceRecord
                        // (fourth index 0) gives one triangle and a quad gives two.
                        var idx = Enumerable.Range(0, 4).Select(i => Math.Abs((int)fr.GetVertexAt((short)i))).Where(i => i > 0).ToList();
                        // Indices are 1-based into the vertices already read; a face naming a
                        // vertex not yet seen is skipped, so vertex records must come before the
                        // faces that use them.
                        for (int k = 1; k + 1 < idx.Count; k++)
                            if (idx[0] <= vs.Count && idx[k] <= vs.Count && idx[k + 1] <= vs.Count)
                                tris.Add(new TriCor { A = vs[idx[0] - 1], B = vs[idx[k] - 1], C = vs[idx[k + 1] - 1], Cor = cor });
                    }
                }
                return;
            }
            // Entity types other than blocks, meshes, polyface meshes and solids add no triangles
            // and are not counted in semMalha.
            if (e is Solid3d so)
            {
                // Pela tesselação do próprio ZWCAD (a mesma que desenha o sólido).
                var malha = MalhaDoSolido(so);
                // A solid that cannot be tessellated is counted, not failed, so the caller can
                // report how many were left out.
                if (malha == null) { semMalha++; return; }
                foreach (var (a, b, c) in malha)
                    tris.Add(new TriCor { A = a.TransformBy(m), B = b.TransformBy(m), C = c.TransformBy(m), Cor = cor });
                return;
            }
        }

        // SubDMesh.GetObjectMesh (procurado por reflexão, pode faltar na versão instalada)
        // com um MeshFaceterData padrão; null quando não dá para tesselar.
        static List<(Point3d, Point3d, Point3d)> MalhaDoSolido(Solid3d so)
        {
            try
            {
                // Matched by name and parameter count only, so any two-argument overload named
                // GetObjectMesh is taken.
                var gomId = typeof(SubDMesh).GetMethods().FirstOrDefault(x => x.Name == "GetObjectMesh" && x.GetParameters().Length == 2);
                var mftId = typeof(SubDMesh).Assembly.GetTypes().FirstOrDefault(x => x.Name == "MeshFaceterData");
                if (gomId == null || mftId == null) return null;
                var data = Activator.CreateInstance(mftId);
                // Invoked as a static method with a default-constructed MeshFaceterData; any
                // exception here, or in the loop below, ends in the catch and returns null.
                var resp = gomId.Invoke(null, new object[] { so, data });
                var vertices = (resp.GetType().GetProperty("VertexArray")?.GetValue(resp)) as Point3dCollection;
                var faces = (resp.GetType().GetProperty("FaceArray")?.GetValue(resp)) as Int32Collection;
                if (vertices == null || faces == null) return null;
                var tris = new List<(Point3d, Point3d, Point3d)>();
                for (int i = 0; i < faces.Count;)
                {
                    // Same face layout as SubDMesh.FaceArray: a count, then that many indices,
                    // fanned from the first.
                    int n = faces[i++];
                    for (int k = 1; k + 1 < n; k++) tris.Add((vertices[faces[i]], vertices[faces[i + k]], vertices[faces[i + k + 1]]));
                    i += n;
                }
                return tris;
            }
            catch { return null; }
        }

        /// <summary>Pontos de uma linha a cada "esp", incluindo o início; o fim só entra se
        /// sobrar mais de meio espaçamento depois do último. A cota dos pontos do meio é
        /// interpolada entre os dois extremos.</summary>
        static List<Point3d> PontosNaLinha(Point3d a, Point3d b, double esp)
        {
            var pts = new List<Point3d> { a };
            double comp = a.DistanceTo(b);
            // Spacing is clamped to at least 0.1 so a zero or negative value cannot loop without
            // end.
            esp = Math.Max(0.1, esp);
            // A zero-length line gives only the start point.
            if (comp < 1e-9) return pts;
            var dir = (b - a) / comp;
            // The 1e-9 keeps a length that is an exact multiple from losing its last step to
            // rounding; comp 10, esp 2.5 gives n 4, points at 0, 2.5, 5, 7.5, 10.
            int n = (int)Math.Floor(comp / esp + 1e-9);
            for (int i = 1; i <= n; i++) pts.Add(a + dir * (i * esp));
            // With comp 10 and esp 3, points fall at 0, 3, 6, 9; the 1 m left over is not more
            // than 1.5, so the end is not added. With comp 11 the 2 m left over adds the end at
            // 11.
            if (comp - n * esp > esp * 0.5) pts.Add(b);
            return pts;
        }

        // ============================ PLANTIO ============================

        /// <summary>Pontos a cada "esp" dentro da polilinha (grade triangular: linhas
        /// alternadas deslocadas de meio espaçamento), todos na cota z.</summary>
        static List<Point3d> PontosNaArea(IList<Point2d> poli, double z, double esp)
        {
            var pts = new List<Point3d>();
            double xmin = poli.Min(p => p.X), xmax = poli.Max(p => p.X);
            double ymin = poli.Min(p => p.Y), ymax = poli.Max(p => p.Y);
            // Row spacing is esp·√3/2, so each point is esp from its neighbours in the same row
            // and in the next row (esp 2 gives rows about 1.732 apart). The first row and column
            // start half a step in from the bounding box.
            double alt = esp * Math.Sqrt(3) / 2, x0 = xmin + esp / 2, y0 = ymin + alt / 2;
            int linha = 0;
            // No guard on esp here: zero spacing would never advance y or x.
            for (double y = y0; y <= ymax; y += alt, linha++)
            {
                // Odd rows shift by half a spacing, which makes the grid triangular.
                double xs = x0 + (linha % 2 == 1 ? esp / 2 : 0);
                for (double x = xs; x <= xmax; x += esp)
                    if (Dentro(poli, x, y)) pts.Add(new Point3d(x, y, z));
            }
            return pts;
        }

        static bool Dentro(IList<Point2d> p, double x, double y)
        {
            bool d = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                if ((p[i].Y > y) != (p[j].Y > y) && x < (p[j].X - p[i].X) * (y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X)
                    d = !d;
            return d;
        }


        // ============== PLANTAR DO CATÁLOGO ==============

        void PlantarDoCatalogo(EspecieVeg esp, string dwg, double altura, double largura, ModoPlantio modo, double espacamento, bool giroAleatorio, FichaPlanta fichaBase = null, Func<Point3d, List<string>> avisosNoPonto = null)
        {
            var doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Porte is clamped to at least 0.1 so kz cannot divide by zero; with no copa value,
            // copa is taken as 70% of porte.
            double porte = Math.Max(0.1, esp.PorteM), copa = esp.CopaM ?? porte * 0.7;
            // Without a width, the horizontal scale follows the vertical one, so the block keeps
            // its proportions. Porte 10 and height 5 give kz = kxy = 0.5.
            double kz = altura / porte, kxy = largura > 0 ? largura / Math.Max(0.1, copa) : kz;
            var rnd = new Random();
            // A fichaBase passed in is changed in place below (PorteBloco, CopaBloco, Avisos), and
            // the same instance is shared by every plant.
            var ficha = fichaBase ?? new FichaPlanta { Especie = esp.Id, NomeComum = esp.NomeComum, NomeCientifico = esp.NomeCientifico, Origem = esp.Origem };
            ficha.PorteBloco = porte; ficha.CopaBloco = copa;
            string nomeT = ficha.NomeComum ?? esp.NomeComum;
            static bool EhLeve(string arq) => string.Equals(Path.GetFileName(arq ?? ""), "bloco-leve.dwg", StringComparison.OrdinalIgnoreCase);

            int feitos = 0;
            var avisados = new HashSet<string>();   // alerta de alcance uma vez só por comando
            Ed.WriteMessage($"\nPlantio de \"{nomeT}\" ({altura:0.#} m de altura × {(largura > 0 ? largura : copa * kz):0.#} m de copa).");
            PlantioArvore plantio = null;
            double Giro() => giroAleatorio ? rnd.NextDouble() * 360.0 : 0;
            void Abrir(string arq)
            {
                plantio?.Dispose();
                // The light model gets its own block name suffix, so it does not reuse a detailed
                // definition with the same name already in the drawing.
                plantio = new PlantioArvore(arq, VegBiblioteca.BlocoDe(esp) + (EhLeve(arq) ? "__leve" : "")) { Ficha = ficha };
                // After a switch to the light file, EhLeve(dwg) is true, so SugerirLeve does not
                // ask again.
                dwg = arq; // a sugestão da leve é uma vez só por comando
            }

            /// <summary>Quantidade: a Fotorrealista é pesada (~20 mil faces por planta); ao
            /// plantar muitas, oferece a Leve do mesmo bloco, sempre com opção de ficar.</summary>
            void SugerirLeve(int nPlantas)
            {
                // The question comes up only above 30 plants and only when the model in use is not
                // already the light one.
                if (nPlantas <= 30 || EhLeve(dwg)) return;
                string leve = CatalogoVegetacaoForm.DwgLeve(dwg);
                if (!File.Exists(leve))
                {
                    Ed.WriteMessage($"\n  ⚠ São {nPlantas} plantas na qualidade Fotorrealista (~20 mil faces cada): " +
                                    "o desenho pode ficar pesado para girar. A qualidade Leve desta espécie " +
                                    "ainda não está no portal.");
                    return;
                }
                var qo = new PromptKeywordOptions($"\nSão {nPlantas} plantas: usar a qualidade Leve (~4 mil faces cada, gira mais leve)?") { AllowNone = true };
                qo.Keywords.Add("Sim"); qo.Keywords.Add("Nao"); qo.Keywords.Default = "Sim";
                var qr = Ed.GetKeywords(qo);
                if (qr.Status == PromptStatus.OK && qr.StringResult == "Nao") { Ed.WriteMessage("\n  Fica a Fotorrealista."); return; }
                // Enter (None) accepts the default Sim and falls through to Abrir; only cancel or
                // error keeps the detailed model.
                if (qr.Status != PromptStatus.OK && qr.Status != PromptStatus.None) return;  // Esc: fica a Fotorrealista
                Abrir(leve);
                Ed.WriteMessage("\n  Qualidade Leve.");
            }

            void Uma(Point3d pt)
            {
                try
                {
                    if (avisosNoPonto != null)
                    {
                        List<string> av = null;
                        // A failing warning source only logs; the plant is still placed, with no
                        // warning on its ficha.
                        try { av = avisosNoPonto(pt); }
                        catch (Exception ex) { Diag.M("avisos do Catálogo do RS: " + ex.Message); }
                        // a ficha leva o aviso deste ponto (pode mudar de um para outro);
                        // cada alerta aparece uma vez só por comando
                        ficha.Avisos = av == null || av.Count == 0 ? null : string.Join(" ", av);
                        foreach (var g in av ?? new List<string>())
                            if (avisados.Add(g)) Ed.WriteMessage("\n  ⚠ " + g);
                    }
                    // One failing plant reports and lets the rest continue; feitos counts only
                    // those actually placed.
                    plantio.Plantar(doc, pt, new Scale3d(kxy, kxy, kz), Giro(), "GEOM_VEGETACAO");
                    feitos++;
                }
                catch (Exception ex) { Ed.WriteMessage("\n  ⚠ " + ex.Message); }
            }
            try
            {
                Abrir(dwg);
                if (modo == ModoPlantio.Pontos)
                {
                    Ed.WriteMessage(" Clique onde plantar; Enter/Esc encerra.\n" +
                        "  dica: ligue o OSNAP da nuvem ou da malha para a planta pousar no chão.\n");
                    while (true)
                    {
                        var pr = Ed.GetPoint(new PromptPointOptions("\nPonto para plantar (Enter/Esc encerra): ") { AllowNone = true });
                        if (pr.Status != PromptStatus.OK) break;
                        Uma(pr.Value);
                    }
                }
                else if (modo == ModoPlantio.Linha)
                {
                    Ed.WriteMessage($" Em linha, a cada {espacamento:0.##} m: clique o começo e o fim (com o OSNAP no chão; as do meio ficam na cota entre os dois).\n");
                    var p1 = Ed.GetPoint(new PromptPointOptions("\nComeço da linha: "));
                    if (p1.Status != PromptStatus.OK) return;
                    var p2 = Ed.GetPoint(new PromptPointOptions("\nFim da linha: ") { UseBasePoint = true, BasePoint = p1.Value });
                    if (p2.Status != PromptStatus.OK) return;
                    var pontos = PontosNaLinha(p1.Value, p2.Value, espacamento);
                    SugerirLeve(pontos.Count);
                    foreach (var pt in pontos) Uma(pt);
                }
                else
                {
                    Ed.WriteMessage($" Em área, a cada {espacamento:0.##} m: escolha uma polilinha fechada " +
                                    "(as plantas ficam na elevação dela).\n");
                    var pe = new PromptEntityOptions("\nPolilinha fechada da área [Ultima]: ");
                    pe.SetRejectMessage("\n  escolha uma polilinha (LWPOLYLINE) fechada.");
                    pe.AddAllowedClass(typeof(Polyline), true);
                    pe.Keywords.Add("Ultima");
                    var pr = Ed.GetEntity(pe);
                    ObjectId idPoli;
                    // The Ultima keyword takes the most recent closed polyline in model space
                    // instead of a picked one.
                    if (pr.Status == PromptStatus.Keyword) idPoli = UltimaPolilinhaFechada(doc.Database);
                    else if (pr.Status == PromptStatus.OK) idPoli = pr.ObjectId;
                    else return;
                    if (idPoli.IsNull) { Ed.WriteMessage("\n  ⚠ não há polilinha fechada no desenho.\n"); return; }

                    List<Point2d> poli; double elev; bool fechada;
                    using (var t = doc.Database.TransactionManager.StartTransaction())
                    {
                        var pl = (Polyline)t.GetObject(idPoli, OpenMode.ForRead);
                        poli = Enumerable.Range(0, pl.NumberOfVertices).Select(i => pl.GetPoint2dAt(i)).ToList();
                        elev = pl.Elevation;
                        // A polyline that is not flagged Closed but whose last vertex repeats the
                        // first within 1e-6 also counts as closed.
                        fechada = pl.Closed || (poli.Count > 2 && poli[0].GetDistanceTo(poli[poli.Count - 1]) < 1e-6);
                        t.Commit();
                    }
                    if (!fechada || poli.Count < 3) { Ed.WriteMessage("\n  ⚠ a polilinha não é fechada.\n"); return; }

                    var pontos = PontosNaArea(poli, elev, espacamento);
                    // Over 5000 points, nothing is planted, so the drawing is not flooded.
                    if (pontos.Count > 5000) { Ed.WriteMessage($"\n  ⚠ seriam {pontos.Count} plantas: aumente o espaçamento (limite 5000 por vez).\n"); return; }
                    SugerirLeve(pontos.Count);

                    foreach (var pt in pontos) Uma(pt);
                }
            }
            finally
            {
                // Disposes whichever model ends up open, including one replaced by the switch to
                // the light file.
                plantio?.Dispose();
            }
            if (feitos > 0)
            {
                Ed.WriteMessage($"\n✔ {feitos} planta(s) de \"{nomeT}\" na camada GEOM_VEGETACAO, " +
                                "com a ficha (GMPLANTASINV: inventário; GMPLANTASPUBLICAR: mapa do município).\n");
                // a planta fotorrealista só aparece com o estilo visual Realístico
                doc?.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
            }
        }

        /// <summary>A última polilinha FECHADA do espaço do modelo (a mais recente na ordem
        /// do desenho), ou ObjectId.Null quando não há nenhuma.</summary>
        static ObjectId UltimaPolilinhaFechada(Database db)
        {
            var achado = ObjectId.Null;
            using (var t = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                    if (t.GetObject(id, OpenMode.ForRead) is Polyline pl && pl.NumberOfVertices > 2 && pl.Closed)
                        achado = id;
                t.Commit();
            }
            return achado;
        }

        // ============== INVENTÁRIO DO DESENHO ==============

        static List<PlantaDesenho> PlantasDoDesenho(Database db)
        {
            var lista = new List<PlantaDesenho>();
            using var t = db.TransactionManager.StartTransaction();
            foreach (ObjectId id in (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                if (t.GetObject(id, OpenMode.ForRead) is BlockReference br && FichaPlanta.Ler(br) is FichaPlanta f)
                    lista.Add(new PlantaDesenho
                    {
                        Id = id, Ficha = f, Ponto = br.Position,
                        Altura = f.Altura(br), Copa = f.Copa(br), GiroGraus = br.Rotation * 180.0 / Math.PI,
                        Camada = br.Layer
                    });
            }
            t.Commit();
            return lista;
        }

        static List<LinhaInventario> Inventario(IEnumerable<PlantaDesenho> plantas) =>
            plantas.GroupBy(p => p.Ficha.Especie)
                   .Select(g => new LinhaInventario
                   {
                       Especie = g.Key, NomeComum = g.First().Ficha.NomeComum, NomeCientifico = g.First().Ficha.NomeCientifico,
                       Origem = g.First().Ficha.Origem, N = g.Count(),
                       AlturaMedia = g.Average(p => p.Altura), CopaMedia = g.Average(p => p.Copa)
                   })
                   .OrderByDescending(x => x.N).ThenBy(x => x.NomeComum).ToList();

        /// <summary>
        /// CSV field quoting: inner quotes are doubled and null becomes an empty quoted field.
        /// </summary>
        static string Csv(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        /// <summary>
        /// Invariant culture keeps the dot as the decimal separator, so numbers do not collide with
        /// CSV commas under a culture that uses a decimal comma.
        /// </summary>
        static string N2(double x) => x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}
