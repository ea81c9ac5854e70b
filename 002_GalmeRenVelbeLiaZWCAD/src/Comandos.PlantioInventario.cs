/*
 * Places vegetation blocks from a catalog species in the drawing, reads the planted blocks back,
 * and exports an inventory. Planting works at clicked points, at even steps along a segment, or on
 * a triangular grid inside a closed polyline. PlantarDoCatalogo works out scale factors from the
 * species' size and opens one PlantioArvore for the block file. It then runs every candidate point
 * through one routine that places a single plant, and PontosNaLinha and PontosNaArea (with the
 * even-odd test in Dentro) produce those points. GMPLANTASINV collects block references that carry
 * a FichaPlanta and groups them by species. It gives a form callbacks that write the CSV or,
 * through the georeference and an inverse UTM projection, the GeoJSON map.
 */
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>Faces do sólido, em triângulos, lidas da malha do objeto; null quando a malha não pode ser obtida.</summary>
        private static List<(Point3d A, Point3d B, Point3d C)> MalhaDoSolido(Solid3d so)
        {
            try
            {
                // The mesher method and its settings type are found by reflection. If either is
                // missing, the result is null, and any exception during lookup or meshing is
                // caught below and also gives null.
                var m = typeof(SubDMesh).GetMethods().FirstOrDefault(x => x.Name == "GetObjectMesh" && x.GetParameters().Length == 2);
                var tMF = typeof(SubDMesh).Assembly.GetTypes().FirstOrDefault(x => x.Name == "MeshFaceterData");
                if (m == null || tMF == null) return null;
                // Default faceter settings come from the parameterless constructor and are passed
                // along with the solid to the static mesher.
                var mf = Activator.CreateInstance(tMF);
                var sm = m.Invoke(null, new[] { so, mf });
                var v = sm.GetType().GetProperty("VertexArray")?.GetValue(sm) as Point3dCollection;
                var f = sm.GetType().GetProperty("FaceArray")?.GetValue(sm) as Int32Collection;
                if (v == null || f == null) return null;
                var tris = new List<(Point3d, Point3d, Point3d)>();
                int i = 0;
                // FaceArray holds, for each face, a count n followed by n vertex indices; each
                // face is fanned from its first vertex into n-2 triangles. Example: [4,0,1,2,3]
                // gives (0,1,2) and (0,2,3), and i then moves on to 5.
                while (i < f.Count)
                {
                    int n = f[i++];
                    for (int k = 1; k + 1 < n; k++) tris.Add((v[f[i]], v[f[i + k]], v[f[i + k + 1]]));
                    i += n;
                }
                return tris;
            }
            catch { return null; }
        }

        /// <summary>Pontos sobre uma reta, a partir do começo, com o espaçamento.</summary>
        private static List<Point3d> PontosNaLinha(Point3d a, Point3d b, double esp)
        {
            // The start point is always included, so a zero-length segment returns just that one
            // point.
            var lista = new List<Point3d> { a };
            var comp = a.DistanceTo(b);
            esp = Math.Max(0.1, esp);
            if (comp < 1e-9) return lista;
            var dir = (b - a) / comp;
            // The 1e-9 tolerance keeps an exact multiple from losing its last step to rounding.
            // Example: length 11, spacing 4 gives n=2 and points at 0, 4 and 8. The leftover 3 is
            // more than 2, so the end point is added too. Because the steps follow the 3D
            // direction, inner points get interpolated heights.
            int n = (int)Math.Floor(comp / esp + 1e-9);
            for (int i = 1; i <= n; i++) lista.Add(a + dir * (i * esp));
            if (comp - n * esp > esp * 0.5) lista.Add(b);   // a ponta que sobra
            return lista;
        }

        /// <summary>Pontos em grade triangular (espaçamento de equilátero) dentro do polígono.</summary>
        private static List<Point3d> PontosNaArea(IList<Point2d> poli, double z, double esp)
        {
            var lista = new List<Point3d>();
            double minX = poli.Min(p => p.X), maxX = poli.Max(p => p.X), minY = poli.Min(p => p.Y), maxY = poli.Max(p => p.Y);
            // Rows are esp·√3/2 apart and odd rows shift by half a step, so neighbours form
            // equilateral triangles. Example: esp 2 gives rows about 1.732 apart.
            double dy = esp * Math.Sqrt(3) / 2;
            int linha = 0;
            // Candidates start half a row and half a step inside the bounding box and are kept
            // only if the polygon test accepts them, all at the single height z.
            for (double y = minY + dy / 2; y <= maxY; y += dy)
            {
                for (double x = minX + esp / 2 + (linha % 2 == 1 ? esp / 2 : 0); x <= maxX; x += esp)
                    if (Dentro(poli, x, y)) lista.Add(new Point3d(x, y, z));
                linha++;
            }
            return lista;
        }

        /// <summary>
        /// Even-odd ray casting: each edge (j,i), including the closing edge from the last vertex
        /// to the first, flips the result when it crosses the horizontal ray to the right of the
        /// point. The Y comparison skips horizontal edges, so the division never has a zero
        /// denominator.
        /// </summary>
        private static bool Dentro(IList<Point2d> p, double x, double y)
        {
            bool dentro = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                if ((p[i].Y > y) != (p[j].Y > y) && x < (p[j].X - p[i].X) * (y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) dentro = !dentro;
            return dentro;
        }

        /// <summary>Planta exemplares de uma espécie do catálogo: num ponto (um a um, girando a cada um), em linha ou em área.</summary>
        private void PlantarDoCatalogo(EspecieVeg esp, string dwg, double altura, double largura,
            ModoPlantio modo, double espacamento, bool giroAleatorio, FichaPlanta fichaBase = null, Func<Point3d, List<string>> avisosNoPonto = null)
        {
            // A file counts as the light quality only by its name, compared without case; a null
            // path is treated as empty.
            bool EhLeve(string arq) => string.Equals(Path.GetFileName(arq ?? ""), "bloco-leve.dwg", StringComparison.OrdinalIgnoreCase);
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Size is kept at 0.1 or more, and a missing crown defaults to 70% of size. Example:
            // size 10, no crown, height 5, width 0 gives kz = kxy = 0.5. With width 3.5 and crown
            // 7, kxy is also 0.5.
            double porte = Math.Max(0.1, esp.PorteM), copa = esp.CopaM ?? porte * 0.7;
            double kz = altura / porte;                              // proporção do bloco na qualidade da espécie
            double kxy = largura > 0 ? largura / Math.Max(0.1, copa) : kz;   // largura pedida; sem ela fica na proporção
            var rnd = new Random();
            // A passed base record is used as is and its block size fields are overwritten. One
            // record object is shared by every plant placed in this call.
            var ficha = fichaBase ?? new FichaPlanta
            {
                Especie = esp.Id,
                NomeComum = esp.NomeComum,
                NomeCientifico = esp.NomeCientifico,
                Origem = esp.Origem
            };
            ficha.PorteBloco = porte; ficha.CopaBloco = copa;
            string nome = ficha.NomeComum ?? esp.NomeComum;
            int n = 0;
            // Each distinct warning text is printed only once per call, though every plant still
            // gets its own warnings in its record.
            var avisados = new HashSet<string>();
            // With no width given, the crown shown is the species crown scaled by the height
            // factor.
            Ed.WriteMessage($"\nPlantio de \"{nome}\" ({altura:0.#} m de altura × {(largura > 0 ? largura : copa * kz):0.#} m de copa).");
            PlantioArvore plantio = null;
            double Giro() => giroAleatorio ? rnd.NextDouble() * 360 : 0;
            // The previous placer is disposed before it is replaced. A light file gets the
            // "__leve" suffix on its block name so both qualities keep separate block definitions.
            // dwg is updated so later light checks see the current file.
            void Abrir(string arq)
            {
                plantio?.Dispose();
                plantio = new PlantioArvore(arq, VegBiblioteca.BlocoDe(esp) + (EhLeve(arq) ? "__leve" : "")) { Ficha = ficha };
                dwg = arq;
            }
            // Only offered for more than 30 plants while the heavy file is open. If the light file
            // is missing, it only warns.
            void SugerirLeve(int nPlantas)
            {
                if (nPlantas <= 30 || EhLeve(dwg)) return;
                string leve = CatalogoVegetacaoForm.DwgLeve(dwg);
                if (!File.Exists(leve))
                {
                    Ed.WriteMessage($"\n  ⚠ São {nPlantas} plantas na qualidade Fotorrealista (~20 mil faces cada): o desenho pode ficar pesado para girar. " +
                        "A qualidade Leve desta espécie ainda não está no portal.");
                    return;
                }
                var o = new PromptKeywordOptions($"\nSão {nPlantas} plantas: usar a qualidade Leve (~4 mil faces cada, gira mais leve)?") { AllowNone = true };
                o.Keywords.Add("Sim"); o.Keywords.Add("Nao"); o.Keywords.Default = "Sim";
                var r = Ed.GetKeywords(o);
                if (r.Status == PromptStatus.OK && r.StringResult == "Nao") { Ed.WriteMessage("\n  Fica a Fotorrealista."); return; }
                // Enter returns None and falls through to the default, switching to the light
                // file; any other status, such as Esc, keeps the current one.
                if (r.Status != PromptStatus.OK && r.Status != PromptStatus.None) return;
                Abrir(leve);
                Ed.WriteMessage("\n  Qualidade Leve.");
            }
            // Each placement catches its own exceptions and prints them, so one failure does not
            // stop the batch; n counts only plants that were placed.
            void Uma(Point3d pt)
            {
                try
                {
                    if (avisosNoPonto != null)
                    {
                        List<string> avs = null;
                        try { avs = avisosNoPonto(pt); } catch (Exception e) { Diag.M("avisos do Catálogo do RS: " + e.Message); }   // nunca pode abortar o plantio
                        // Warnings are cleared to null when empty so a previous point's text is
                        // not carried over to this plant.
                        ficha.Avisos = (avs == null || avs.Count == 0) ? null : string.Join(" ", avs);
                        foreach (var av in avs ?? new List<string>()) if (avisados.Add(av)) Ed.WriteMessage("\n  ⚠ " + av);
                    }
                    plantio.Plantar(doc, pt, new Scale3d(kxy, kxy, kz), Giro(), "GEOM_VEGETACAO");
                    n++;
                }
                catch (Exception ex) { Ed.WriteMessage("\n  ⚠ " + ex.Message); }
            }

            try
            {
                // Must run before any mode, since every placement uses the open placer; the
                // finally below disposes it even on early return.
                Abrir(dwg);
                if (modo == ModoPlantio.Ponto)
                {
                    Ed.WriteMessage(" Clique onde plantar; Enter/Esc encerra.\n  dica: ligue o OSNAP da nuvem ou da malha para a planta pousar no chão.\n");
                    // Point mode loops until any non-OK status and never offers the light quality,
                    // since the count is not known in advance.
                    while (true)
                    {
                        var r = Ed.GetPoint(new PromptPointOptions("\nPonto para plantar (Enter/Esc encerra): ") { AllowNone = true });
                        if (r.Status != PromptStatus.OK) break;
                        Uma(r.Value);
                    }
                }
                else if (modo == ModoPlantio.Linha)
                {
                    Ed.WriteMessage($" Em linha, a cada {espacamento:0.##} m: clique o começo e o fim (com o OSNAP no chão; as do meio ficam na cota entre os dois).\n");
                    var p1 = Ed.GetPoint("\nComeço da linha: ");
                    // Cancelling either point returns at once; the finally still runs, and the
                    // summary below is skipped.
                    if (p1.Status != PromptStatus.OK) return;
                    var p2 = Ed.GetPoint(new PromptPointOptions("\nFim da linha: ") { UseBasePoint = true, BasePoint = p1.Value });
                    if (p2.Status != PromptStatus.OK) return;
                    var pontos = PontosNaLinha(p1.Value, p2.Value, espacamento);
                    SugerirLeve(pontos.Count);
                    foreach (var pt in pontos) Uma(pt);
                }
                else
                {
                    Ed.WriteMessage($" Em área, a cada {espacamento:0.##} m: escolha uma polilinha fechada (as plantas ficam na elevação dela).\n");
                    var peo = new PromptEntityOptions("\nPolilinha fechada da área [Ultima]: ");
                    peo.SetRejectMessage("\n  escolha uma polilinha (LWPOLYLINE) fechada.");
                    peo.AddAllowedClass(typeof(Polyline), true);
                    peo.Keywords.Add("Ultima");
                    var per = Ed.GetEntity(peo);
                    ObjectId idP;
                    // The keyword takes the last closed polyline found in model space instead of a
                    // pick.
                    if (per.Status == PromptStatus.Keyword) idP = UltimaPolilinhaFechada(doc.Database);
                    else if (per.Status == PromptStatus.OK) idP = per.ObjectId;
                    else return;
                    if (idP.IsNull) { Ed.WriteMessage("\n  ⚠ não há polilinha fechada no desenho.\n"); return; }
                    List<Point2d> vertices; double cota;
                    bool fechada;
                    using (var t = doc.Database.TransactionManager.StartTransaction())
                    {
                        var pl = (Polyline)t.GetObject(idP, OpenMode.ForRead);
                        vertices = Enumerable.Range(0, pl.NumberOfVertices).Select(i => pl.GetPoint2dAt(i)).ToList();
                        cota = pl.Elevation;
                        // Counted as closed either by the Closed flag or when the first and last
                        // vertices meet within 1e-6.
                        fechada = pl.Closed || (vertices.Count > 2 && vertices[0].GetDistanceTo(vertices[^1]) < 1e-6);
                        // Vertices and elevation are copied out before commit, so the polyline is
                        // not used after the transaction.
                        t.Commit();
                    }
                    if (!fechada || vertices.Count < 3) { Ed.WriteMessage("\n  ⚠ a polilinha não é fechada.\n"); return; }
                    var pontos = PontosNaArea(vertices, cota, espacamento);
                    // The 5000 limit is checked before anything is inserted, so an oversized area
                    // places nothing.
                    if (pontos.Count > 5000) { Ed.WriteMessage($"\n  ⚠ seriam {pontos.Count} plantas: aumente o espaçamento (limite 5000 por vez).\n"); return; }
                    SugerirLeve(pontos.Count);
                    foreach (var pt in pontos) Uma(pt);
                }
            }
            finally { plantio?.Dispose(); }

            // Only after at least one plant: the SHADEMODE command with its R option is queued to
            // run after the current command.
            if (n > 0)
            {
                Ed.WriteMessage($"\n✔ {n} planta(s) de \"{nome}\" na camada GEOM_VEGETACAO, com a ficha (GMPLANTASINV: inventário; GMPLANTASPUBLICAR: mapa do município).\n");
                doc?.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
            }
        }

        /// <summary>
        /// Walks model space in storage order and keeps overwriting the match, so it returns the
        /// last closed polyline with more than two vertices, or Null. Only the Closed flag counts
        /// here, not coincident end vertices.
        /// </summary>
        private static ObjectId UltimaPolilinhaFechada(Database db)
        {
            var id = ObjectId.Null;
            using (var t = db.TransactionManager.StartTransaction())
            {
                foreach (var oid in (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                    if (t.GetObject(oid, OpenMode.ForRead) is Polyline p && p.NumberOfVertices > 2 && p.Closed) id = oid;
                t.Commit();
            }
            return id;
        }

        // =========================================================
        // INVENTÁRIO + MAPA
        // =========================================================

        private static List<PlantaDesenho> PlantasDoDesenho(Database db)
        {
            // Every model-space block reference whose record can be read becomes one entry; any
            // other entity, or a block without a record, is skipped. Rotation goes from radians to
            // degrees.
            var lista = new List<PlantaDesenho>();
            using (var t = db.TransactionManager.StartTransaction())
            {
                foreach (var oid in (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    if (!(t.GetObject(oid, OpenMode.ForRead) is BlockReference br)) continue;
                    var f = FichaPlanta.Ler(br);
                    if (f == null) continue;
                    lista.Add(new PlantaDesenho
                    {
                        Id = oid, Ficha = f, Ponto = br.Position,
                        Altura = f.Altura(br), Copa = f.Copa(br),
                        GiroGraus = br.Rotation * 180.0 / Math.PI,
                        Camada = br.Layer
                    });
                }
                t.Commit();
            }
            return lista;
        }

        /// <summary>
        /// Groups by species id and takes the names and origin from the first plant in each group.
        /// Rows sort by count descending, then by common name.
        /// </summary>
        private static List<LinhaInventario> Inventario(IEnumerable<PlantaDesenho> plantas) =>
            plantas.GroupBy(p => p.Ficha.Especie)
                .Select(g => new LinhaInventario
                {
                    Especie = g.Key, NomeComum = g.First().Ficha.NomeComum, NomeCientifico = g.First().Ficha.NomeCientifico,
                    Origem = g.First().Ficha.Origem, N = g.Count(),
                    AlturaMedia = g.Average(p => p.Altura), CopaMedia = g.Average(p => p.Copa)
                })
                .OrderByDescending(x => x.N).ThenBy(x => x.NomeComum).ToList();

        /// <summary>
        /// Wraps the field in quotes and doubles any inner quote; null becomes an empty quoted
        /// field. Example: a"b becomes "a""b".
        /// </summary>
        private static string Csv(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        /// <summary>
        /// Invariant culture with at most two decimals: 3.456 gives "3.46" and 2 gives "2".
        /// </summary>
        private static string N2(double x) => x.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>Inventário por espécie em CSV (separador ";", números em pt-BR), com a linha de total.</summary>
        private static string InventarioCsv(List<LinhaInventario> inv)
        {
            // pt-BR uses a comma as the decimal mark, which is why fields are split by ";".
            // Example: 2.5 gives "2,50". The closing row carries only the total count.
            var br = new CultureInfo("pt-BR");
            var sb = new StringBuilder("especie;nome_comum;nome_cientifico;origem;quantidade;altura_media_m;largura_media_m\r\n");
            foreach (var x in inv)
                sb.Append(string.Join(";", new[] { Csv(x.Especie), Csv(x.NomeComum), Csv(x.NomeCientifico), Csv(x.Origem),
                    x.N.ToString(br), x.AlturaMedia.ToString("0.00", br), x.CopaMedia.ToString("0.00", br) })).Append("\r\n");
            sb.Append(string.Join(";", new[] { Csv("TOTAL"), "", "", "", inv.Sum(x => x.N).ToString(br), "", "" })).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>O mapa das plantas, direto das fichas, em GeoJSON (EPSG:4326). Plantas cuja coordenada não se converte são deixadas de fora e contadas.</summary>
        private JObject PlantasGeoJson(List<PlantaDesenho> plantas, GeorefTransform georef, int epsg, out int semCoord)
        {
            var feats = new JArray();
            semCoord = 0;
            foreach (var p in plantas)
            {
                // Drawing coordinates become world easting, northing and elevation first; then the
                // EPSG code drives the inverse projection to longitude and latitude.
                var (e, n, cota) = georef.DesenhoParaMundo(p.Ponto.X, p.Ponto.Y, p.Ponto.Z);
                if (!ProjecaoUtm.TentarInverter(epsg, e, n, out var lon, out var lat)) { semCoord++; continue; }
                feats.Add(Feature(p, lon, lat, cota));
            }
            return new JObject
            {
                ["type"] = "FeatureCollection",
                ["crs"] = new JObject { ["type"] = "name", ["properties"] = new JObject { ["name"] = "EPSG:4326" } },
                ["features"] = feats
            };
        }

        private static JObject Feature(PlantaDesenho p, double lon, double lat, double cota)
        {
            // C# % keeps the dividend's sign, hence the +360 and second %. Example: 90° gives 270
            // and -30° gives 30.
            double rot = ((-p.GiroGraus % 360) + 360) % 360;   // do sentido de desenho (CCW) para o do portal (CW)
            var f = new JObject
            {
                ["type"] = "Feature",
                ["geometry"] = new JObject { ["type"] = "Point", ["coordinates"] = new JArray(Math.Round(lon, 8), Math.Round(lat, 8)) },
                ["properties"] = new JObject
                {
                    ["especie"] = p.Ficha.Especie, ["nome_comum"] = p.Ficha.NomeComum, ["nome_cientifico"] = p.Ficha.NomeCientifico,
                    ["altura"] = Math.Round(p.Altura, 2), ["copa"] = Math.Round(p.Copa, 2), ["rotacao"] = Math.Round(rot, 1),
                    ["escala"] = 1, ["cota"] = Math.Round(cota, 3), ["cota_modelo"] = Math.Round(cota, 3), ["fonte_cota"] = "cad",
                    ["situacao"] = p.Ficha.Situacao ?? "existente"
                }
            };
            // The id is written only when the record holds one, so new plants leave it out.
            if (p.Ficha.Fid.HasValue) f["id"] = p.Ficha.Fid.Value;
            return f;
        }

        [Teigha.Runtime.CommandMethod("GMPLANTASINV")]
        public void InventarioPlantas()
        {
            try
            {
                // Nothing runs without a valid license.
                if (!LicencaGuarda.Ok()) return;
                var doc = Application.DocumentManager.MdiActiveDocument;
                var plantas = PlantasDoDesenho(doc.Database);
                if (plantas.Count == 0) { Ed.WriteMessage("\nNenhuma planta com ficha no desenho (insira pelo Gerenciador de Plantas, GMPLANTAS, ou traga do portal, GMVEGWEB).\n"); return; }
                var inv = Inventario(plantas);
                using (var f = new InventarioPlantasForm(inv.Select(x => (x.NomeComum, x.NomeCientifico, x.Origem, x.N, x.AlturaMedia, x.CopaMedia)).ToList()))
                {
                    var path = doc.Database.Filename;
                    // A default export name is offered only for a drawing saved on disk that is
                    // not a template: its folder plus its name without extension.
                    if (!string.IsNullOrEmpty(path) && File.Exists(path) && !path.EndsWith(".dwt", StringComparison.OrdinalIgnoreCase))
                        f.BaseArquivo = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
                    // The CSV gets a UTF-8 byte order mark, while the GeoJSON below is written
                    // without one.
                    f.ExportarCsv = arq => File.WriteAllText(arq, InventarioCsv(inv), new UTF8Encoding(true));
                    f.ExportarGeoJson = arq =>
                    {
                        // The georeference is read when GeoJSON is exported, not when the command
                        // starts.
                        var georef = LerGeoref();
                        var g = PlantasGeoJson(plantas, georef, georef.Epsg, out var sem);
                        File.WriteAllText(arq, g.ToString(Formatting.Indented), new UTF8Encoding(false));   // sem BOM
                        // Returns a note for the form when some plants had no coordinate,
                        // otherwise null.
                        return sem > 0 ? sem + " planta(s) sem coordenada geográfica (o desenho não está georreferenciado nesse ponto)" : null;
                    };
                    // The form is modal and is disposed when it closes; any exception in the
                    // command goes to the shared error handler.
                    Application.ShowModalDialog(f);
                }
            }
            catch (Exception e) { Erro(e); }
        }
    }
}
