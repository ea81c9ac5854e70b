/*
 * Places vegetation blocks from a species catalog into the active drawing, then reads them back
 * for an inventory and for publication. PlantarDoCatalogo works out the scale from the species'
 * size, opens one PlantioArvore, and inserts an instance at each clicked point, at points along a
 * line, or at points inside a closed polyline. Every instance carries a FichaPlanta.
 * PlantasDoDesenho collects the model-space block references whose ficha can be read, and
 * Inventario groups them by species for the inventory dialog. That dialog exports CSV or GeoJSON
 * through callbacks. GravarFidsPublicados takes the static _fidsPendentes list under a lock,
 * empties it, and writes each fid into its block's ficha.
 */
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DbPolyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    /// <summary>
    /// One FichaPlanta object is shared by every plant in this run. When fichaBase is given, the
    /// caller's object is changed. The dwg parameter is reassigned if the light quality is chosen,
    /// and n counts only the insertions that succeeded.
    /// </summary>
    private void PlantarDoCatalogo(EspecieVeg esp, string dwg, double altura, double largura, ModoPlantio modo, double espacamento,
        bool giroAleatorio, FichaPlanta? fichaBase = null, Func<Point3d, List<string>>? avisosNoPonto = null)
    {
        // Only the file name is compared, ignoring case, so a light file matches from any folder.
        // A null path becomes empty and gives false.
        static bool EhLeve(string? arq) =>
            string.Equals(Path.GetFileName(arq ?? ""), "bloco-leve.dwg", StringComparison.OrdinalIgnoreCase);

        var doc = Application.DocumentManager.MdiActiveDocument;

        // O bloco representa o porte da espécie; sem copa conhecida, a copa é 0,7 do porte.
        double blocoPorte = Math.Max(0.1, esp.PorteM), blocoCopa = esp.CopaM ?? blocoPorte * 0.7;
        // Here blocoPorte is the block's height and blocoCopa its canopy. Example: porte 10 and no
        // CopaM give blocoCopa 7. With altura 5, kz is 0.5. If largura is 0, kxy equals kz, so the
        // canopy is drawn 3.5 m wide. With largura 4, kxy is 4/7 ≈ 0.571. The 0.1 floor avoids
        // dividing by zero.
        double kz = altura / blocoPorte, kxy = largura > 0 ? largura / Math.Max(0.1, blocoCopa) : kz;
        var rnd = new Random();
        var ficha = fichaBase ?? new FichaPlanta { Especie = esp.Id, NomeComum = esp.NomeComum, NomeCientifico = esp.NomeCientifico, Origem = esp.Origem };
        // These values are written on the shared ficha, so every plant records the same reference
        // block size.
        ficha.PorteBloco = blocoPorte; ficha.CopaBloco = blocoCopa;
        string desc = ficha.NomeComum ?? esp.NomeComum;
        int n = 0;
        var avisados = new HashSet<string>();   // cada aviso uma vez no plantio, não um por planta

        Ed.WriteMessage($"\nPlantio de \"{desc}\" ({altura:0.#} m de altura × {(largura > 0 ? largura : blocoCopa * kz):0.#} m de copa).");
        PlantioArvore? plantio = null;
        // The result is a rotation in degrees, from 0 up to but not including 360, or always 0
        // when random rotation is off.
        double Giro() => giroAleatorio ? rnd.NextDouble() * 360 : 0;
        // Disposes the previous PlantioArvore so that only one is open at a time. The "__leve"
        // suffix gives the light file its own block name, so both qualities can coexist in the
        // drawing. Reassigning dwg lets EhLeve(dwg) in SugerirLeve see the file now in use.
        void Abrir(string arq)
        {
            plantio?.Dispose();
            plantio = new PlantioArvore(arq, VegBiblioteca.BlocoDe(esp) + (EhLeve(arq) ? "__leve" : "")) { Ficha = ficha };
            dwg = arq;
        }
        // Asks only for more than 30 plants and only when the file in use is not already light.
        // Enter (None) accepts the default Sim and switches to Leve. "Nao" keeps the current file.
        // Esc matches neither branch and keeps the current file without a message. Point mode
        // never calls this.
        void SugerirLeve(int nPlantas)
        {
            if (nPlantas <= 30 || EhLeve(dwg)) return;
            string leve = CatalogoVegetacaoForm.DwgLeve(dwg);
            if (!File.Exists(leve))
                Ed.WriteMessage($"\n  ⚠ São {nPlantas} plantas na qualidade Fotorrealista (~20 mil faces cada): o desenho pode ficar pesado para girar. " +
                    "A qualidade Leve desta espécie ainda não está no portal.");
            else
            {
                var o = new PromptKeywordOptions($"\nSão {nPlantas} plantas: usar a qualidade Leve (~4 mil faces cada, gira mais leve)?")
                { AllowNone = true };
                o.Keywords.Add("Sim"); o.Keywords.Add("Nao"); o.Keywords.Default = "Sim";
                var r = Ed.GetKeywords(o);
                if (r.Status == PromptStatus.OK && r.StringResult == "Nao") Ed.WriteMessage("\n  Fica a Fotorrealista.");
                else if (r.Status is PromptStatus.OK or PromptStatus.None) { Abrir(leve); Ed.WriteMessage("\n  Qualidade Leve."); }
            }
        }
        // A failure while placing one plant is printed and the loop goes on, so n stays below the
        // number of points tried.
        void Uma(Point3d p0)
        {
            try
            {
                // Avisos do ponto: vão para a ficha e aparecem uma vez cada no editor.
                if (avisosNoPonto != null)
                {
                    List<string> av;
                    // If the callback throws, the error is only logged and the point is treated as
                    // having no warnings.
                    try { av = avisosNoPonto(p0) ?? new List<string>(); }
                    catch (Exception ex) { Diag.M("avisos do Catálogo do RS: " + ex.Message); av = new List<string>(); }
                    // Avisos is reset at every point, so warnings from the previous plant never
                    // carry over to the shared ficha.
                    ficha.Avisos = av.Count == 0 ? null : string.Join(" ", av);
                    foreach (var aviso in av) if (avisados.Add(aviso)) Ed.WriteMessage($"\n  ⚠ {aviso}");
                }
                // The ! holds because Abrir runs before any call to Uma. X and Y take the canopy
                // scale and Z takes the height scale.
                plantio!.Plantar(doc, p0, new Scale3d(kxy, kxy, kz), Giro(), "GEOM_VEGETACAO");
                n++;
            }
            catch (Exception q) { Ed.WriteMessage("\n  ⚠ " + q.Message); }
        }

        // The finally disposes the plantio on every early return below as well.
        try
        {
            Abrir(dwg);

            if (modo == ModoPlantio.Pontos)
            {
                Ed.WriteMessage(" Clique onde plantar; Enter/Esc encerra." +
                    "\n  dica: ligue o OSNAP da nuvem ou da malha para a planta pousar no chão.\n");
                while (true)
                {
                    // With AllowNone, Enter returns None. That, Esc, or any other non-OK status
                    // ends the loop.
                    var r = Ed.GetPoint(new PromptPointOptions("\nPonto para plantar (Enter/Esc encerra): ") { AllowNone = true });
                    if (r.Status != PromptStatus.OK) break;
                    Uma(r.Value);
                }
            }
            else if (modo == ModoPlantio.Linha)
            {
                Ed.WriteMessage($" Em linha, a cada {espacamento:0.##} m: clique o começo e o fim (com o OSNAP no chão; as do meio ficam na cota entre os dois).\n");
                var a = Ed.GetPoint(new PromptPointOptions("\nComeço da linha: "));
                if (a.Status != PromptStatus.OK) return;
                var b = Ed.GetPoint(new PromptPointOptions("\nFim da linha: ") { UseBasePoint = true, BasePoint = a.Value });
                if (b.Status != PromptStatus.OK) return;
                var pts = PontosNaLinha(a.Value, b.Value, espacamento);
                // The quality is settled before any plant is placed, so all points in the line use
                // the same block.
                SugerirLeve(pts.Count);
                foreach (var p0 in pts) Uma(p0);
            }
            else // Area
            {
                Ed.WriteMessage($" Em área, a cada {espacamento:0.##} m: escolha uma polilinha fechada (as plantas ficam na elevação dela).\n");
                var pe = new PromptEntityOptions("\nPolilinha fechada da área [Ultima]: ");
                pe.SetRejectMessage("\n  escolha uma polilinha (LWPOLYLINE) fechada.");
                // exactMatch limits the pick to lightweight polylines, not 2D or 3D polyline
                // entities.
                pe.AddAllowedClass(typeof(DbPolyline), exactMatch: true);
                pe.Keywords.Add("Ultima");
                var r = Ed.GetEntity(pe);
                ObjectId pl;
                // "Ultima" is the only keyword, so a Keyword status means that option was chosen.
                if (r.Status == PromptStatus.Keyword) pl = UltimaPolilinhaFechada(doc.Database);
                else if (r.Status == PromptStatus.OK) pl = r.ObjectId;
                else return;
                // UltimaPolilinhaFechada returns ObjectId.Null when no closed polyline exists.
                if (pl.IsNull) { Ed.WriteMessage("\n  ⚠ não há polilinha fechada no desenho.\n"); return; }

                List<Point2d> verts;
                double elev;
                bool fechada;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var pline = (DbPolyline)tr.GetObject(pl, OpenMode.ForRead);
                    verts = Enumerable.Range(0, pline.NumberOfVertices).Select(i => pline.GetPoint2dAt(i)).ToList();
                    elev = pline.Elevation;
                    // A polyline counts as closed if it has the Closed flag, or if it has more
                    // than two vertices and its first and last vertices lie within 1e-6 of each
                    // other. The vertices are 2D, and the height comes from Elevation.
                    fechada = pline.Closed || (verts.Count > 2 && verts[0].GetDistanceTo(verts[^1]) < 1e-6);
                    tr.Commit();
                }
                if (!fechada || verts.Count < 3) { Ed.WriteMessage("\n  ⚠ a polilinha não é fechada.\n"); return; }

                var pontos = PontosNaArea(verts, elev, espacamento);
                // The limit is checked before anything is inserted, so an oversized area plants
                // nothing.
                if (pontos.Count > 5000) { Ed.WriteMessage($"\n  ⚠ seriam {pontos.Count} plantas: aumente o espaçamento (limite 5000 por vez).\n"); return; }
                SugerirLeve(pontos.Count);
                foreach (var p0 in pontos) Uma(p0);
            }
        }
        finally { plantio?.Dispose(); }

        // SendStringToExecute only queues the command. It runs after this command ends, switching
        // shading to Realistic only when at least one plant was placed.
        if (n > 0)
        {
            Ed.WriteMessage($"\n✔ {n} planta(s) de \"{desc}\" na camada GEOM_VEGETACAO, com a ficha (GMPLANTASINV: inventário; GMPLANTASPUBLICAR: mapa do município).\n");
            // Troca o estilo de sombreamento para Realista depois do comando.
            doc?.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
        }
    }


    // Polilinha fechada mais recente do modelo (a usada em vez de pegar na tela).
    private static ObjectId UltimaPolilinhaFechada(Database db)
    {
        ObjectId best = ObjectId.Null;
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        // Unlike the check in PlantarDoCatalogo, this requires the Closed flag and does not accept
        // a polyline whose first and last vertices merely coincide.
        foreach (ObjectId id in ms)
            if (tr.GetObject(id, OpenMode.ForRead) is DbPolyline p && p.NumberOfVertices > 2 && p.Closed) best = id; // fica a última criada
        tr.Commit();
        return best;
    }

    // ---------- Inventário e publicação ----------

    private sealed class PlantaDesenho
    {
        public ObjectId Id;
        public FichaPlanta Ficha = null!;
        public Point3d Ponto;          // ponto de inserção, em coordenadas do desenho
        /// <summary>
        /// Altura and Copa are read from the ficha against the block reference. GiroGraus is the
        /// block rotation converted from radians.
        /// </summary>
        public double Altura, Copa, GiroGraus;
        public string Camada = null!;
    }

    private sealed class LinhaInventario
    {
        public string Especie = null!, NomeComum = null!, NomeCientifico = null!, Origem = null!;
        /// <summary>
        /// N is the number of plants of the species, and the averages are taken over those plants.
        /// </summary>
        public int N;
        public double AlturaMedia, CopaMedia;
    }

    // Todas as plantas do desenho com ficha (referências de bloco do espaço do modelo cuja ficha se lê).
    private static List<PlantaDesenho> PlantasDoDesenho(Database db)
    {
        var lista = new List<PlantaDesenho>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                // Only model space is scanned. Blocks nested in other blocks or placed on layouts
                // are not listed.
                if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
                var f = FichaPlanta.Ler(br);
                if (f == null) continue;   // não é uma planta do catálogo
                // Example: a Rotation of π/2 rad gives GiroGraus 90.
                lista.Add(new PlantaDesenho { Id = id, Ficha = f, Ponto = br.Position,
                    Altura = f.Altura(br), Copa = f.Copa(br), GiroGraus = br.Rotation * 180 / Math.PI,
                    Camada = br.Layer });
            }
            tr.Commit();
        }
        return lista;
    }

    // Por espécie (a partir da mais plantada), com a média das dimensões de cada uma.
    private static List<LinhaInventario> Inventario(IEnumerable<PlantaDesenho> plantas) =>
        plantas.GroupBy(p => p.Ficha.Especie)
            .Select(g => new LinhaInventario
            {
                Especie = g.Key, NomeComum = g.First().Ficha.NomeComum, NomeCientifico = g.First().Ficha.NomeCientifico,
                Origem = g.First().Ficha.Origem, N = g.Count(),
                AlturaMedia = g.Average(p => p.Altura), CopaMedia = g.Average(p => p.Copa)
            })
            .OrderByDescending(x => x.N).ThenBy(x => x.NomeComum).ToList();

    // CSV no estilo PT-BR: ';' e números com vírgula decimal.
    private static string Csv(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
    private static string N2(double x) => x.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Text fields are quoted, with inner quotes doubled. Numbers use pt-BR format, so 3.5 becomes
    /// "3,50". Lines end in CRLF.
    /// </summary>
    private static string InventarioCsv(List<LinhaInventario> inv)
    {
        var pt = new CultureInfo("pt-BR");
        // The largura_media_m column carries CopaMedia.
        var sb = new StringBuilder("especie;nome_comum;nome_cientifico;origem;quantidade;altura_media_m;largura_media_m\r\n");
        foreach (var l in inv) sb.Append(string.Join(";", Csv(l.Especie), Csv(l.NomeComum), Csv(l.NomeCientifico), Csv(l.Origem),
            l.N.ToString(pt), l.AlturaMedia.ToString("0.00", pt), l.CopaMedia.ToString("0.00", pt))).Append("\r\n");
        // The TOTAL row sums N and leaves the other fields empty and unquoted.
        sb.Append(string.Join(";", Csv("TOTAL"), "", "", "", inv.Sum(x => x.N).ToString(pt), "", "")).Append("\r\n");
        return sb.ToString();
    }

    // GeoJSON das plantas: ponto em WGS84 (EPSG:4326, ordem lon, lat) + atributos.
    private JObject PlantasGeoJson(List<PlantaDesenho> plantas, GeorefTransform georef, int epsg, out int semCoord)
    {
        var features = new JArray();
        semCoord = 0;
        foreach (var p in plantas)
        {
            // The georef maps drawing coordinates to world coordinates. The projection inversion
            // for the given EPSG then yields longitude and latitude. Points that cannot be
            // inverted are counted in semCoord and left out of the output.
            var (mx, my, cota) = georef.DesenhoParaMundo(p.Ponto.X, p.Ponto.Y, p.Ponto.Z);
            if (!ProjecaoUtm.TentarInverter(epsg, mx, my, out double lon, out double lat)) { semCoord++; continue; }
            features.Add(Feature(p, lon, lat, cota));
        }
        return new JObject
        {
            ["type"] = "FeatureCollection",
            ["crs"] = new JObject { ["type"] = "name", ["properties"] = new JObject { ["name"] = "EPSG:4326" } },
            ["features"] = features
        };
    }

    private static JObject Feature(PlantaDesenho p, double lon, double lat, double cota)
    {
        // Negates the counter-clockwise CAD angle and brings it into [0, 360). Example: 30 gives
        // -30, then 330 after adding 360, and stays 330.
        double rotation = ((-p.GiroGraus) % 360 + 360) % 360;
        var f = new JObject
        {
            ["type"] = "Feature",
            ["geometry"] = new JObject { ["type"] = "Point", ["coordinates"] = new JArray(Math.Round(lon, 8), Math.Round(lat, 8)) },
            ["properties"] = new JObject
            {
                ["especie"] = p.Ficha.Especie, ["nome_comum"] = p.Ficha.NomeComum, ["nome_cientifico"] = p.Ficha.NomeCientifico,
                ["altura"] = Math.Round(p.Altura, 2), ["copa"] = Math.Round(p.Copa, 2),
                ["rotacao"] = Math.Round(rotation, 1), ["escala"] = 1,
                ["cota"] = Math.Round(cota, 3), ["cota_modelo"] = Math.Round(cota, 3),
                ["fonte_cota"] = "cad", ["situacao"] = p.Ficha.Situacao ?? "existente"
            }
        };
        // The feature id is written only when the ficha already has a Fid.
        if (p.Ficha.Fid.HasValue) f["id"] = p.Ficha.Fid.Value;
        return f;
    }

    [CommandMethod("GMPLANTASINV")]
    public void InventarioPlantas()
    {
        try
        {
            // Without a valid license the command returns without a message.
            if (!LicencaGuarda.Ok()) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            var plantas = PlantasDoDesenho(doc.Database);
            if (plantas.Count == 0)
            { Ed.WriteMessage("\nNenhuma planta com ficha no desenho (insira pelo Gerenciador de Plantas, GMPLANTAS, ou traga do portal, GMVEGWEB).\n"); return; }

            var inv = Inventario(plantas);
            using var dlg = new InventarioPlantasForm(inv.Select(x => (x.NomeComum, x.NomeCientifico, x.Origem, x.N, x.AlturaMedia, x.CopaMedia)).ToList());
            // A default export name is offered only for a saved drawing that exists on disk and is
            // not a .dwt template. The path keeps the folder and drops the extension.
            if (!string.IsNullOrEmpty(doc.Database.Filename) && File.Exists(doc.Database.Filename) && !doc.Database.Filename.EndsWith(".dwt", StringComparison.OrdinalIgnoreCase))
                dlg.BaseArquivo = Path.Combine(Path.GetDirectoryName(doc.Database.Filename)!, Path.GetFileNameWithoutExtension(doc.Database.Filename));
            // The CSV is written with a UTF-8 byte-order mark, while the GeoJSON below is written
            // without one.
            dlg.ExportarCsv = arq => File.WriteAllText(arq, InventarioCsv(inv), new UTF8Encoding(true));
            dlg.ExportarGeoJson = arq =>
            {
                // The georeference is read when the export runs, not when the dialog opens.
                var georef = LerGeoref();
                var gj = PlantasGeoJson(plantas, georef, georef.Epsg, out int semCoord);
                File.WriteAllText(arq, gj.ToString(Formatting.Indented), new UTF8Encoding(false));
                // Returns null when every plant got a coordinate, or otherwise a message with the
                // count of plants left out.
                return semCoord == 0 ? null : $"{semCoord} planta(s) sem coordenada geográfica (o desenho não está georreferenciado nesse ponto)";
            };
            Application.ShowModalDialog(dlg);
        }
        catch (Exception ex) { Erro(ex); }
    }

    // Grava na ficha de cada planta publicada o fid que o portal devolveu. Lê e esvazia a lista das pendentes,
    // que anda num campo estático.
    [CommandMethod("GMPLANTASFIDS", CommandFlags.NoBlockEditor)]
    public void GravarFidsPublicados()
    {
        List<KeyValuePair<ObjectId, FichaPlanta>> pend;
        // The snapshot is taken and the list emptied under the lock, so the transaction below runs
        // without holding it.
        lock (_fidsPendentes) { pend = _fidsPendentes.ToList(); _fidsPendentes.Clear(); }
        if (pend.Count == 0) return;
        try
        {
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            using var tr = db.TransactionManager.StartTransaction();
            foreach (var par in pend)
            {
                // Skips ids that are null, erased, or belong to a different open drawing.
                if (par.Key.IsNull || par.Key.IsErased || par.Key.Database != db) continue;
                if (tr.GetObject(par.Key, OpenMode.ForWrite) is not BlockReference br) continue;
                par.Value.Gravar(br, tr);
            }
            // Commits once for all plants. An exception before this point leaves the transaction
            // uncommitted, so none of the fids are written.
            tr.Commit();
        }
        catch (Exception ex)
        {
            Ed.WriteMessage("\n⚠ O fid das plantas publicadas não foi gravado na ficha: " + ex.Message + "\n");
            Diag.M("GMPLANTASFIDS: " + ex);
        }
    }
}
