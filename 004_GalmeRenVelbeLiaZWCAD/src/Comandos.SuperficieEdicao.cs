/*
 * Commands that edit the triangulated surface held in the shared SuperficieBuilder.Atual, plus a
 * routine and a command that group the 3D model meshes on one layer. Each surface command checks
 * the licence and the active document, then calls GarantirSuperficieAtual, which reuses the
 * surface in memory or rebuilds it from the triangles on the GEOM_SUPERFICIE layer. The edit then
 * changes that shared object in place or replaces it. After that, the layer is redrawn with
 * SuperficieBuilder.Redesenhar and the display is refreshed with MaterialCores.ForcarRenderizacao.
 * Contour lines are never regenerated here, so the final messages ask the user to run them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>GMSUPRECORTAR — recorta e une: contorna um morro/ruído e os triângulos de dentro são
        /// apagados, o buraco é fechado aproveitando os vizinhos.</summary>
        [CommandMethod("GMSUPRECORTAR")]
        public void RecortarEUnirSup()
        {
            // Any exception in the command is reported through Erro instead of reaching the host.
            try
            {
                // When the licence check fails, the command returns without a message.
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                var doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
                if (!GarantirSuperficieAtual(doc))
                {
                    Ed.WriteMessage("\n⚠ Não achei superfície. Rode \"Nova Superfície\" primeiro.\n"); return;
                }
                Ed.WriteMessage("\nRecortar e unir: contorne a área a retirar (morro, ruído). Os triângulos de dentro saem e o buraco é fechado ligando as bordas aos vizinhos.\n");
                // Counts only the clips the user keeps; an undone clip is not counted.
                int n = 0;
                // Repeats until PedirContornoSup returns null. That happens on Encerrar, on Esc,
                // or when a selected polyline has fewer than 3 vertices.
                while (true)
                {
                    var pts = PedirContornoSup();
                    if (pts == null) break;
                    // The contour is passed to RecortarEUnir as plain [x, y] pairs, so any Z of
                    // the picked points is dropped.
                    var poly = pts.Select(p => new double[] { p.X, p.Y }).ToList();
                    // The snapshot is taken before clipping so the Desfazer branch can restore the
                    // surface from before the clip by assigning this clone back to Atual.
                    var anterior = SuperficieBuilder.Atual.Clonar();
                    var r = SuperficieBuilder.Atual.RecortarEUnir(poly);
                    // If nothing was inside the contour, there is no redraw and no keep/undo
                    // prompt, and the loop asks for the next contour.
                    if (r.TriRemovidos == 0) { Ed.WriteMessage("\n  (nenhum triângulo dentro do contorno)"); continue; }
                    SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                    // A failed Regen is ignored so the drawing problem does not end the editing
                    // loop.
                    try { doc.Editor.Regen(); } catch { }
                    MaterialCores.ForcarRenderizacao();
                    // The open-holes clause is added only when BuracosAbertos is above zero.
                    Ed.WriteMessage($"\n  {r.TriRemovidos} triângulo(s) removido(s) ({r.PontosRemovidos} vértices); " +
                                    $"{r.BuracosFechados} buraco(s) fechado(s) com {r.TriNovos} triângulo(s) novo(s)" +
                                    $"{(r.BuracosAbertos > 0 ? $"; {r.BuracosAbertos} ficou aberto (encosta na borda da superfície)" : "")}.");
                    // With AllowNone and the default Sim, pressing Enter keeps the result.
                    var opt = new PromptKeywordOptions("\nManter o resultado? [Sim/Desfazer]: ", "Sim Desfazer") { AllowNone = true };
                    opt.Keywords.Default = "Sim";
                    var pr = Ed.GetKeywords(opt);
                    // Only an explicit Desfazer with an OK status undoes the clip, so Esc at this
                    // prompt also keeps it.
                    if (pr.Status == PromptStatus.OK && pr.StringResult == "Desfazer")
                    {
                        // The clone becomes the current surface, and the next clip in the loop
                        // snapshots it again.
                        SuperficieBuilder.Atual = anterior;
                        SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                        try { doc.Editor.Regen(); } catch { }
                        MaterialCores.ForcarRenderizacao();
                        Ed.WriteMessage("\n  recorte desfeito.");
                    }
                    else n++;
                }
                if (n > 0) Ed.WriteMessage($"\n✔ {n} recorte(s) aplicado(s). Rode \"Curvas de Nível\" de novo para atualizar.\n");
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>Pede o contorno da área de edição: poligonal pelos cliques ou uma polilinha selecionada.</summary>
        static List<Point3d> PedirContornoSup()
        {
            // Returns null to end the caller's loop; otherwise it returns the contour vertices in
            // order.
            var opt = new PromptKeywordOptions("\nContorno da área [Poligonal/Selecionar polilinha/Encerrar]: ", "Poligonal Selecionar Encerrar");
            opt.Keywords.Default = "Poligonal";
            opt.AllowNone = true;
            var pr = Ed.GetKeywords(opt);
            if (pr.Status != PromptStatus.OK || pr.StringResult == "Encerrar") return null;
            // The interactive polygon is returned exactly as AoiHelper.PoligonalInterativa gives
            // it; the 3-point check below applies only to a selected polyline.
            if (pr.StringResult == "Poligonal")
                return AoiHelper.PoligonalInterativa(Ed, "\nPrimeiro ponto do contorno: ", "ponto");
            // polilinha selecionada
            var peo = new PromptEntityOptions("\nSelecione a polilinha que contorna a área: ");
            peo.SetRejectMessage("\nSelecione uma POLILINHA.");
            // exactMatch false also accepts classes derived from Polyline. Any other entity shows
            // the reject message and the prompt repeats.
            peo.AddAllowedClass(typeof(Polyline), false);
            var per = Ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return null;
            var pts = new List<Point3d>();
            // A short read-only transaction on the active document; it is committed right after
            // the vertices are copied.
            using (var tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                var pl = (Polyline)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    // Only vertex positions are read, so an arc segment is reduced to its two end
                    // vertices, and Z is set to 0.
                    var p = pl.GetPoint2dAt(i);
                    pts.Add(new Point3d(p.X, p.Y, 0));
                }
                tr.Commit();
            }
            // A polyline with fewer than 3 vertices cannot enclose an area, so null is returned
            // and the caller stops as if Encerrar had been chosen.
            return pts.Count >= 3 ? pts : null;
        }

        /// <summary>Garante a superfície em edição: memória; senão reconstrói de GEOM_SUPERFICIE. False se não há.</summary>
        static bool GarantirSuperficieAtual(Document doc)
        {
            // A surface in memory with no triangles is treated as missing, and the layer is read
            // again.
            if (SuperficieBuilder.Atual != null && SuperficieBuilder.Atual.Triangulos.Count > 0) return true;
            var lista = ExtrairTriangulos(doc, "GEOM_SUPERFICIE");
            if (lista.Count == 0) return false;
            // The rebuilt surface becomes the shared one that every later command edits.
            SuperficieBuilder.Atual = SuperficieTin.DeTriangulos(lista);
            return SuperficieBuilder.Atual.Triangulos.Count > 0;
        }

        /// <summary>Índice do triângulo da superfície atual que contém o ponto (XY); -1 se nenhum.</summary>
        static int TrianguloEm(SuperficieTin tin, double x, double y)
        {
            // A linear scan over all triangles; the first match wins. A point on a shared edge
            // therefore returns the triangle with the lower index.
            if (tin == null) return -1;
            for (int i = 0; i < tin.Triangulos.Count; i++)
            {
                var t = tin.Triangulos[i];
                var A = tin.Pontos[t[0]]; var B = tin.Pontos[t[1]]; var C = tin.Pontos[t[2]];
                if (DentroTri(x, y, A[0], A[1], B[0], B[1], C[0], C[1])) return i;
            }
            return -1;
        }

        /// <summary>Ponto dentro (ou na borda) do triângulo. (x1,y1)..(x3,y3) = vértices.</summary>
        static bool DentroTri(double px, double py, double x1, double y1, double x2, double y2, double x3, double y3)
        {
            // Each value is the side of one edge that the point lies on. Example: for triangle
            // (0,0),(1,0),(0,1) and point (0.25,0.25), d1=0.25, d2=0.5 and d3=0.25, all positive,
            // so the point is inside. For point (1,1), d1=1 and d2=-1, so it is outside.
            double d1 = Sinal(px, py, x1, y1, x2, y2);
            double d2 = Sinal(px, py, x2, y2, x3, y3);
            double d3 = Sinal(px, py, x3, y3, x1, y1);
            // A zero value is neither negative nor positive, so points on an edge count as inside.
            // The test works for either vertex winding because it only rejects mixed signs.
            bool neg = (d1 < 0) || (d2 < 0) || (d3 < 0);
            bool pos = (d1 > 0) || (d2 > 0) || (d3 > 0);
            return !(neg && pos);
        }

        /// <summary>
        /// The cross product of the edge (x1,y1)-(x2,y2) with the vector from (x2,y2) to the point,
        /// up to sign. It is zero when the point lies on that edge's line.
        /// </summary>
        static double Sinal(double px, double py, double x1, double y1, double x2, double y2)
        {
            return (px - x2) * (y1 - y2) - (x1 - x2) * (py - y2);
        }

        /// <summary>A maior aresta (plano) de um triângulo do TIN.</summary>
        static double MaxArestaTri(SuperficieTin tin, int[] t)
        {
            // Lengths are measured in plan only, so a steep short edge is not counted as long.
            var A = tin.Pontos[t[0]]; var B = tin.Pontos[t[1]]; var C = tin.Pontos[t[2]];
            double ab = DistXY(A, B), bc = DistXY(B, C), ca = DistXY(C, A);
            return Math.Max(ab, Math.Max(bc, ca));
        }

        /// <summary>
        /// Plan distance; any third coordinate (Z) is ignored.
        /// </summary>
        static double DistXY(double[] a, double[] b)
        {
            double dx = a[0] - b[0], dy = a[1] - b[1];
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>GMSUPTROCA — clique numa aresta compartilhada por dois triângulos e ela é trocada
        /// pela diagonal oposta. Repete até Enter.</summary>
        [CommandMethod("GMSUPTROCA")]
        public void TrocarArestaSup()
        {
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                var doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
                if (!GarantirSuperficieAtual(doc)) { Ed.WriteMessage("\n⚠ Não achei superfície. Rode \"Nova Superfície\" primeiro.\n"); return; }
                Ed.WriteMessage("\nClique sobre a aresta a trocar (Enter/Esc encerra).\n");
                // The reference is taken once. TrocarAresta changes this same object, which is the
                // one Redesenhar draws.
                var tin = SuperficieBuilder.Atual;
                int n = 0;
                while (true)
                {
                    var ppo = new PromptPointOptions("\nAresta a trocar: ") { AllowNone = true };
                    var pr = Ed.GetPoint(ppo);
                    if (pr.Status != PromptStatus.OK) break;
                    // The layer is redrawn and the counter goes up only when a flip actually
                    // happened.
                    if (tin.TrocarAresta(pr.Value.X, pr.Value.Y)) { SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE"); try { doc.Editor.Regen(); } catch { } n++; }
                    else Ed.WriteMessage("\n  (não achei aresta trocável aqui — quad. não convexo?)");
                }
                // Rendering is forced once at the end, not after every flip.
                if (n > 0) { MaterialCores.ForcarRenderizacao(); Ed.WriteMessage($"\n✔ {n} aresta(s) trocada(s). Regere as curvas se precisar.\n"); }
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>GMSUPSUAVIZAR — suaviza os Z dos vértices interiores da superfície,
        /// em passadas e com a intensidade pedidas.</summary>
        [CommandMethod("GMSUPSUAVIZAR")]
        public void SuavizarSup()
        {
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                var doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
                if (!GarantirSuperficieAtual(doc)) { Ed.WriteMessage("\n⚠ Não achei superfície. Rode \"Nova Superfície\" primeiro.\n"); return; }
                // The cast truncates, so an answer of 2.7 gives 2 passes.
                int passadas = (int)PedirDouble("\nQuantas passadas de suavização <2>: ", 2);
                double intensidade = PedirDouble("\nIntensidade 0..1 <0.5>: ", 0.5);
                // The returned count is reported as the number of interior vertices.
                int moved = SuperficieBuilder.Atual.Suavizar(passadas, intensidade);
                SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                MaterialCores.ForcarRenderizacao();
                Ed.WriteMessage($"\n✔ Superfície suavizada: {passadas} passada(s), {moved} vértices interiores. Regere as curvas.\n");
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>GMSUPELEVAR — aplica um deslocamento Z em toda a superfície.</summary>
        [CommandMethod("GMSUPELEVAR")]
        public void ElevarSup()
        {
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                var doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
                if (!GarantirSuperficieAtual(doc)) { Ed.WriteMessage("\n⚠ Não achei superfície. Rode \"Nova Superfície\" primeiro.\n"); return; }
                // Zero and negative values are accepted at the prompt, so a negative value lowers
                // the surface.
                var opt = new PromptDoubleOptions(PromptPadrao("\nDeslocamento em Z (negativo rebaixa) <0>: "))
                { AllowNegative = true, AllowZero = true, DefaultValue = 0, UseDefaultValue = true };
                var pr = Ed.GetDouble(opt);
                // A zero offset or a cancelled prompt leaves the surface untouched, with no
                // redraw.
                if (pr.Status != PromptStatus.OK || pr.Value == 0) return;
                SuperficieBuilder.Atual.Deslocar(pr.Value);
                SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                MaterialCores.ForcarRenderizacao();
                Ed.WriteMessage($"\n✔ Superfície deslocada {pr.Value:0.###} m em Z. Regere as curvas.\n");
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>GMSUPCOTA — clique num vértice e digite a nova cota (Z). Atualiza a malha.</summary>
        [CommandMethod("GMSUPCOTA")]
        public void ModificarCotaSup()
        {
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                var doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
                if (!GarantirSuperficieAtual(doc)) { Ed.WriteMessage("\n⚠ Não achei superfície. Rode \"Nova Superfície\" primeiro.\n"); return; }
                var tin = SuperficieBuilder.Atual;
                int n = 0;
                while (true)
                {
                    var ppo = new PromptPointOptions("\nClique perto do vértice (Enter/Esc encerra): ") { AllowNone = true };
                    var pr = Ed.GetPoint(ppo);
                    if (pr.Status != PromptStatus.OK) break;
                    // A negative index means no vertex was found, and the user is asked for
                    // another point.
                    int idx = tin.VerticeMaisProximo(pr.Value.X, pr.Value.Y);
                    if (idx < 0) continue;
                    // The current elevation is offered as the default, so pressing Enter keeps it.
                    double atual = tin.Pontos[idx][2];
                    var opt = new PromptDoubleOptions(PromptPadrao($"\nNova cota do vértice <{atual:0.###}>: "))
                    { AllowNegative = true, AllowZero = true, DefaultValue = atual, UseDefaultValue = true };
                    var r2 = Ed.GetDouble(opt);
                    // Esc at the elevation prompt ends the whole loop, not just this vertex.
                    if (r2.Status != PromptStatus.OK) break;
                    // The Z is written directly into the shared point array, then RecalcularZ runs
                    // before the redraw.
                    tin.Pontos[idx][2] = r2.Value;
                    tin.RecalcularZ();
                    SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                    try { doc.Editor.Regen(); } catch { }
                    n++;
                }
                if (n > 0) { MaterialCores.ForcarRenderizacao(); Ed.WriteMessage($"\n✔ {n} cota(s) modificada(s). Regere as curvas.\n"); }
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>GMSUPSIMPLIFICAR — reduz o número de pontos da malha preservando formas (grid de célula).</summary>
        [CommandMethod("GMSUPSIMPLIFICAR")]
        public void SimplificarSup()
        {
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                var doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
                if (!GarantirSuperficieAtual(doc)) { Ed.WriteMessage("\n⚠ Não achei superfície. Rode \"Nova Superfície\" primeiro.\n"); return; }
                var tin = SuperficieBuilder.Atual;
                double celula = PedirDouble("\nTamanho da célula de simplificação (m) <2>: ", 2);
                int antes = tin.Pontos.Count;
                var grid = new Dictionary<long, double[]>();
                foreach (var p in tin.Pontos)
                {
                    // Floor, not truncation, keeps negative coordinates in their own cells. With
                    // cell size 2, x=3.9 falls in cell 1 and x=-0.5 in cell -1; truncation would
                    // put -0.5 in cell 0 together with positive values.
                    long ix = (long)Math.Floor(p[0] / celula);
                    long iy = (long)Math.Floor(p[1] / celula);
                    // The two cell indices are combined into one dictionary key. Multiplication
                    // binds tighter than ^, so each index is scaled before the XOR.
                    long key = ix * 73856093L ^ iy * 19349663L;
                    // The first point in a cell seeds the entry, and a later point replaces it
                    // only if its Z is lower.
                    if (!grid.TryGetValue(key, out var cur) || p[2] < cur[2]) grid[key] = p;  // mantém o ponto mais baixo da célula
                }
                var reduzidos = new List<double[]>(grid.Values);
                // Triangulating needs at least three points. With fewer, the command returns and
                // the current surface is not replaced.
                if (reduzidos.Count < 3) { Ed.WriteMessage("\n⚠ Célula grande demais — sobrariam menos de 3 pontos.\n"); return; }
                // A new surface is built from the reduced points and replaces Atual, so the old
                // triangles are discarded rather than edited.
                var nova = SuperficieTin.Construir(reduzidos, 0);
                SuperficieBuilder.Atual = nova;
                SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                MaterialCores.ForcarRenderizacao();
                Ed.WriteMessage($"\n✔ Simplificada: {antes} → {nova.Pontos.Count} pontos, {nova.Triangulos.Count} triângulos. Regere as curvas.\n");
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>Encerra o Modelo 3D: reúne a malha numa camada só e agrupa as malhas,
        /// ligando a seleção por grupo (PICKSTYLE).</summary>
        static void FinalizarModelo3D(int parte = -1)
        {
            // parte selects the steps. -1 runs both, 0 only gathers the meshes onto one layer, and
            // 1 only groups them.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (parte != 1)
            {
                // 1) camada única
                try
                {
                    // Consolidar returns how many objects it moved; zero leaves the count out of
                    // the message.
                    int mov = MalhaCamada.Consolidar("GEOM_MESH", "Modelo 3D Georreferenciado");
                    Ed.WriteMessage("\n  ✔ malha numa camada só: \"Modelo 3D Georreferenciado\"" + (mov > 0 ? $" ({mov} objeto(s) reunidos)" : ""));
                }
                catch (System.Exception ex) { Ed.WriteMessage("\n  ⚠ não consegui reunir as camadas da malha: " + ex.Message); }
            }
            if (parte == 0) return;            // só a parte de camada pedida
            // 2) agrupar as malhas
            try
            {
                var rAgr = MalhaEdicao.Agrupar(doc, "Modelo 3D Georreferenciado");
                // PICKSTYLE and the group layer are touched only when grouping produced at least
                // one output mesh.
                if (rAgr.MalhasSaida > 0)
                {
                    // Liga a seleção por Grupo: um clique pega o conjunto.
                    try
                    {
                        // If PICKSTYLE cannot be read, 1 is assumed. OR-ing with 1 turns on group
                        // selection and keeps the other bits, so 2 becomes 3.
                        short ps = 1;
                        try { ps = Convert.ToInt16(Application.GetSystemVariable("PICKSTYLE")); } catch { }
                        Application.SetSystemVariable("PICKSTYLE", (short)(ps | 1));
                    }
                    catch { }
                    // The message reports the input mesh count together with the message from
                    // Agrupar.
                    Ed.WriteMessage($"\n  ✔ {rAgr.MalhasEntrada} malha(s) agrupadas automaticamente ({rAgr.Mensagem})");
                    // força a camada oficial no grupo
                    int mesmas = MalhaEdicao.ForcarCamadaDoGrupo(doc, "Modelo 3D Georreferenciado");
                    // Each mesh in the group is placed on the official layer, and the adjusted
                    // count is shown only when above zero.
                    Ed.WriteMessage("\n  ✔ grupo inteiro na camada \"Modelo 3D Georreferenciado\"" + (mesmas > 0 ? $" ({mesmas} malha(s) ajustada(s))" : ""));
                }
            }
            catch (System.Exception ex) { Ed.WriteMessage("\n  ⚠ não consegui agrupar as malhas: " + ex.Message); }
        }

        /// <summary>Cancela o comando em curso e entra no estilo visual Realista;
        /// opcionalmente passa antes pelo estilo 2D.</summary>
        static void EntrarNoRealista(bool alternarAntes = false)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // The string is queued and runs after the current command returns. When
                // alternarAntes is set, SHADEMODE _2 runs before SHADEMODE _R. Any error from
                // queuing is ignored.
                doc?.SendStringToExecute(
                    "\x03\x03" + (alternarAntes ? "._SHADEMODE\n_2\n" : "") + "._SHADEMODE\n_R\n", true, false, true);
            }
            catch { }
        }

        /// <summary>
        /// Standalone grouping command. Unlike FinalizarModelo3D, it neither consolidates layers
        /// nor forces the group's layer.
        /// </summary>
        [CommandMethod("GM3DAGRUPAR")]
        public void AgruparModelo3D()
        {
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                var doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
                var r = MalhaEdicao.Agrupar(doc, "Modelo 3D Georreferenciado");
                // When no mesh comes out, Mensagem explains why, and PICKSTYLE is left as it was.
                if (r.MalhasSaida == 0) { Ed.WriteMessage("\n⚠ " + r.Mensagem + "\n"); return; }
                // Liga a seleção por grupo (PICKSTYLE): um clique numa malha seleciona o GRUPO inteiro.
                try
                {
                    // Same PICKSTYLE handling as in FinalizarModelo3D: default 1 if the read
                    // fails, then bit 1 is set.
                    short ps = 1;
                    try { ps = Convert.ToInt16(Application.GetSystemVariable("PICKSTYLE")); } catch { }
                    Application.SetSystemVariable("PICKSTYLE", (short)(ps | 1));
                }
                catch { }
                Ed.WriteMessage($"\n✔ Modelo 3D agrupado: {r.MalhasEntrada} malhas num grupo — {r.Mensagem}.\n  Clique numa malha para selecionar o GRUPO todo (seleção por grupo ligada). Para desagrupar temporariamente, tecle Shift+Ctrl+A.\n");
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>
        /// Creates a layer with default properties when the name is missing; an existing layer is
        /// not changed.
        /// </summary>
        private static void GarantirCamadaSup(Database db, string nome)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // The table is opened for write only when a layer has to be added.
                if (!lt.Has(nome)) { lt.UpgradeOpen(); LayerTableRecord ltr = new LayerTableRecord(); ltr.Name = nome; lt.Add(ltr); tr.AddNewlyCreatedDBObject(ltr, true); }
                tr.Commit();
            }
        }

        [CommandMethod("GMSUPAPAGAR")]
        public void ApagarTriangulos()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                if (!GarantirSuperficieAtual(doc)) { Ed.WriteMessage("\n⚠ Não achei superfície na camada GEOM_SUPERFICIE. Rode \"Nova Superfície\" primeiro.\n"); return; }
                Ed.WriteMessage("\nClique DENTRO dos triângulos a remover (Enter/Esc encerra).\n");
                SuperficieTin tin = SuperficieBuilder.Atual;
                int removidos = 0;
                while (true)
                {
                    PromptPointOptions ppo = new PromptPointOptions("\nPonto dentro do triângulo: "); ppo.AllowNone = true;
                    PromptPointResult ppr = Ed.GetPoint(ppo);
                    if (ppr.Status != PromptStatus.OK) break;
                    // Every click searches again, so the index shift caused by earlier removals
                    // never leaves a stale index.
                    int idx = TrianguloEm(tin, ppr.Value.X, ppr.Value.Y);
                    if (idx < 0) { Ed.WriteMessage("\n  (nenhum triângulo aqui)"); continue; }
                    // Only the triangle's entry is removed; its vertices stay in Pontos.
                    tin.Triangulos.RemoveAt(idx);
                    SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                    // Refreshes the view through VistaHelper; a failure is ignored so the loop
                    // continues.
                    try { VistaHelper.Regen(doc.Editor); } catch { }
                    removidos++;
                }
                if (removidos > 0) { MaterialCores.ForcarRenderizacao(); Ed.WriteMessage($"\n✔ {removidos} triângulo(s) removido(s). Rode \"Curvas de Nível\" de novo para atualizar.\n"); }
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        [CommandMethod("GMSUPLIMPAR")]
        public void LimparSuperficie()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                if (!GarantirSuperficieAtual(doc)) { Ed.WriteMessage("\n⚠ Não achei superfície na camada GEOM_SUPERFICIE. Rode \"Nova Superfície\" primeiro.\n"); return; }
                // Triangles are tested against this limit by their longest plan edge.
                double lim = PedirDouble("\nRemover triângulos com aresta maior que <20>: ", 20);
                SuperficieTin tin = SuperficieBuilder.Atual;
                int antes = tin.Triangulos.Count;
                // The count is taken first so that a limit every triangle exceeds removes nothing.
                // Example: with limit 20, a triangle with edges 12, 18 and 25 has a longest edge
                // of 25, which is above 20, so it goes.
                if (tin.Triangulos.Count(t => MaxArestaTri(tin, t) > lim) == antes)
                {
                    Ed.WriteMessage($"\n⚠ Com {lim:0.##} m TODOS os {antes} triângulos sairiam (a superfície inteira). Nada foi removido: use um valor maior.\n"); return;
                }
                // The longest edge of each triangle is computed again in this second pass.
                tin.Triangulos.RemoveAll(t => MaxArestaTri(tin, t) > lim);
                // The number removed is the difference between the triangle counts before and
                // after.
                int removidos = antes - tin.Triangulos.Count;
                SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                MaterialCores.ForcarRenderizacao();
                Ed.WriteMessage($"\n✔ {removidos} triângulo(s) com aresta > {lim:0.##} m removido(s). Rode \"Curvas de Nível\" para atualizar.\n");
            }
            catch (System.Exception ex) { Erro(ex); }
        }
    }
}
