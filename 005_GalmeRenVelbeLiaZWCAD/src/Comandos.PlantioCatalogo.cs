/*
 * Plants vegetation blocks from a species catalogue into the model space of the active ZWCAD
 * drawing, and reads the planted blocks back for an inventory. PlantarDoCatalogo works out scale
 * factors from the species' block size and opens a PlantioArvore for the chosen DWG. It then
 * collects points by clicking, along a line or inside a closed polyline, and inserts one block per
 * point through the local helper Uma, attaching a FichaPlanta to each. When many plants are about
 * to be placed, it may switch to the light-quality DWG before inserting any. PlantasDoDesenho
 * collects the block references that carry a ficha, Inventario groups them by species, and Csv and
 * N2 format values as text fields.
 */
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
        // ============================ PLANTIO ============================


        // ============== PLANTAR DO CATÁLOGO ==============

        void PlantarDoCatalogo(EspecieVeg esp, string dwg, double altura, double largura, ModoPlantio modo, double espacamento, bool giroAleatorio, FichaPlanta fichaBase = null, Func<Point3d, List<string>> avisosNoPonto = null)
        {
            var doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The block height is clamped to at least 0.1 so the divisions below never hit zero.
            // When the species has no canopy value, the canopy defaults to 70% of the height:
            // PorteM 10 with a null CopaM gives copa 7.
            double porte = Math.Max(0.1, esp.PorteM), copa = esp.CopaM ?? porte * 0.7;
            // kz is the vertical scale and kxy the horizontal one. For example, altura 5 with
            // porte 10 gives kz 0.5, and largura 3.5 with copa 7 gives kxy 0.5. When largura is 0
            // or less, kxy equals kz and the block scales uniformly.
            double kz = altura / porte, kxy = largura > 0 ? largura / Math.Max(0.1, copa) : kz;
            var rnd = new Random();
            // A fichaBase passed in is reused and changed in place: PorteBloco, CopaBloco and
            // Avisos are written onto it for every plant.
            var ficha = fichaBase ?? new FichaPlanta { Especie = esp.Id, NomeComum = esp.NomeComum, NomeCientifico = esp.NomeCientifico, Origem = esp.Origem };
            ficha.PorteBloco = porte; ficha.CopaBloco = copa;
            string nomeT = ficha.NomeComum ?? esp.NomeComum;
            // Only the file name is compared, ignoring case, so any folder holding bloco-leve.dwg
            // counts as the light quality.
            static bool EhLeve(string arq) => string.Equals(Path.GetFileName(arq ?? ""), "bloco-leve.dwg", StringComparison.OrdinalIgnoreCase);

            int feitos = 0;
            var avisados = new HashSet<string>();   // alerta de alcance uma vez só por comando
            // Without a width, the reported canopy is copa × kz, which is the canopy the uniform
            // scaling will produce.
            Ed.WriteMessage($"\nPlantio de \"{nomeT}\" ({altura:0.#} m de altura × {(largura > 0 ? largura : copa * kz):0.#} m de copa).");
            PlantioArvore plantio = null;
            // Returns degrees in [0, 360) when rotation is random, and 0 otherwise.
            double Giro() => giroAleatorio ? rnd.NextDouble() * 360.0 : 0;
            void Abrir(string arq)
            {
                // The previous PlantioArvore is disposed before it is replaced. The "__leve"
                // suffix gives the light and full qualities distinct block names.
                plantio?.Dispose();
                plantio = new PlantioArvore(arq, VegBiblioteca.BlocoDe(esp) + (EhLeve(arq) ? "__leve" : "")) { Ficha = ficha };
                dwg = arq; // a sugestão da leve é uma vez só por comando
            }

            /// <summary>Quantidade: a Fotorrealista é pesada (~20 mil faces por planta); ao
            /// plantar muitas, oferece a Leve do mesmo bloco, sempre com opção de ficar.</summary>
            void SugerirLeve(int nPlantas)
            {
                // Thirty plants or fewer never trigger the offer; 31 does. It is also skipped when
                // the current DWG is already the light one.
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
                // Because AllowNone is set, pressing Enter returns None, which falls through to
                // Abrir(leve). Enter therefore picks the default answer, Sim.
                if (qr.Status != PromptStatus.OK && qr.Status != PromptStatus.None) return;  // Esc: fica a Fotorrealista
                Abrir(leve);
                Ed.WriteMessage("\n  Qualidade Leve.");
            }

            void Uma(Point3d pt)
            {
                // A failure on one point is reported and skipped, and planting moves on to the
                // next point. feitos counts only the plants actually inserted.
                try
                {
                    if (avisosNoPonto != null)
                    {
                        List<string> av = null;
                        // If the callback throws, the error is only logged, av stays null and the
                        // plant is still inserted.
                        try { av = avisosNoPonto(pt); }
                        catch (Exception ex) { Diag.M("avisos do Catálogo do RS: " + ex.Message); }
                        // a ficha leva o aviso deste ponto (pode mudar de um para outro);
                        // cada alerta aparece uma vez só por comando
                        ficha.Avisos = av == null || av.Count == 0 ? null : string.Join(" ", av);
                        foreach (var g in av ?? new List<string>())
                            if (avisados.Add(g)) Ed.WriteMessage("\n  ⚠ " + g);
                    }
                    // Horizontal axes take kxy and height takes kz, always on the layer
                    // GEOM_VEGETACAO.
                    plantio.Plantar(doc, pt, new Scale3d(kxy, kxy, kz), Giro(), "GEOM_VEGETACAO");
                    feitos++;
                }
                catch (Exception ex) { Ed.WriteMessage("\n  ⚠ " + ex.Message); }
            }
            try
            {
                // Abrir must run before any call to Uma, because plantio is null until then.
                Abrir(dwg);
                if (modo == ModoPlantio.Pontos)
                {
                    Ed.WriteMessage(" Clique onde plantar; Enter/Esc encerra.\n" +
                        "  dica: ligue o OSNAP da nuvem ou da malha para a planta pousar no chão.\n");
                    while (true)
                    {
                        var pr = Ed.GetPoint(new PromptPointOptions("\nPonto para plantar (Enter/Esc encerra): ") { AllowNone = true });
                        // Enter, Esc or any other non-OK status ends the click loop.
                        if (pr.Status != PromptStatus.OK) break;
                        Uma(pr.Value);
                    }
                }
                else if (modo == ModoPlantio.Linha)
                {
                    Ed.WriteMessage($" Em linha, a cada {espacamento:0.##} m: clique o começo e o fim (com o OSNAP no chão; as do meio ficam na cota entre os dois).\n");
                    var p1 = Ed.GetPoint(new PromptPointOptions("\nComeço da linha: "));
                    // Returning here still runs the finally block, which disposes plantio.
                    if (p1.Status != PromptStatus.OK) return;
                    // The base point draws a rubber band from the start of the line.
                    var p2 = Ed.GetPoint(new PromptPointOptions("\nFim da linha: ") { UseBasePoint = true, BasePoint = p1.Value });
                    if (p2.Status != PromptStatus.OK) return;
                    var pontos = PontosNaLinha(p1.Value, p2.Value, espacamento);
                    // The light-quality offer comes before the first insertion, so the whole line
                    // uses one quality. Point mode never offers it, since its count is not known
                    // in advance.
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
                    // The Ultima keyword skips picking and takes the latest closed polyline in
                    // model space.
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
                        // A polyline counts as closed if its Closed flag is set or if its first
                        // and last vertices lie within 1e-6 of each other.
                        fechada = pl.Closed || (poli.Count > 2 && poli[0].GetDistanceTo(poli[poli.Count - 1]) < 1e-6);
                        t.Commit();
                    }
                    if (!fechada || poli.Count < 3) { Ed.WriteMessage("\n  ⚠ a polilinha não é fechada.\n"); return; }

                    var pontos = PontosNaArea(poli, elev, espacamento);
                    // The 5000 cap is checked before the quality prompt, so an oversized area asks
                    // nothing and inserts nothing.
                    if (pontos.Count > 5000) { Ed.WriteMessage($"\n  ⚠ seriam {pontos.Count} plantas: aumente o espaçamento (limite 5000 por vez).\n"); return; }
                    SugerirLeve(pontos.Count);

                    foreach (var pt in pontos) Uma(pt);
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns and exceptions, so the
                // opened DWG is always released.
                plantio?.Dispose();
            }
            // The summary and the shade-mode switch happen only when at least one plant was
            // inserted. SendStringToExecute queues the command to run after this method returns.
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
                // Every closed match overwrites achado, so the last one in model-space iteration
                // order wins. Unlike the area check in PlantarDoCatalogo, this requires the Closed
                // flag and more than two vertices; coinciding endpoints alone do not count.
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
                // Only block references for which FichaPlanta.Ler returns a ficha are kept. The
                // rotation is converted from radians to degrees.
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

        /// <summary>
        /// Names and origin come from the first plant of each species group. Rows are sorted by
        /// count descending, then by common name: three of one species and one of another puts the
        /// three first.
        /// </summary>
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
        /// Wraps the text in double quotes and doubles any inner quote, so a"b becomes "a""b". Null
        /// becomes "".
        /// </summary>
        static string Csv(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        /// <summary>
        /// Gives at most two decimals with a dot separator: 3.14159 gives "3.14" and 2.0 gives "2".
        /// </summary>
        static string N2(double x) => x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}
