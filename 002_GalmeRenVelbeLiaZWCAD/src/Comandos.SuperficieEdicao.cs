/*
 * Commands that edit the terrain surface kept in memory as SuperficieBuilder.Atual, plus the steps
 * that finish the 3D mesh model. Each editing command checks the licence and the active document
 * first. It then makes sure a surface is loaded, either the one already in memory or one rebuilt
 * from the triangles drawn on layer GEOM_SUPERFICIE. After changing the triangulation in place, it
 * redraws that layer and forces rendering. The finishing helpers gather the mesh onto one layer,
 * group the meshes, and turn on group selection through PICKSTYLE.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;

namespace GalmeRen.VelbeLia.ZWCAD
{
    // EDIÇÃO DA SUPERFÍCIE (apagar/limpar/recortar triângulos) + finalização e agrupamento do modelo 3D.
    public partial class Comandos
    {
        /// <summary>
        /// Interactive cut loop: each contour removes the triangles inside it and closes the hole,
        /// and the user then keeps or undoes that single cut.
        /// </summary>
        [CommandMethod("GMSUPRECORTAR")]
        public void RecortarEUnirSup()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // If memory is empty, the surface is rebuilt from the drawing, so this command
                // also works after the surface was only drawn.
                if (!GarantirSuperficieAtual(doc)) { Ed.WriteMessage("\n⚠ Não achei superfície. Rode \"Nova Superfície\" primeiro.\n"); return; }
                Ed.WriteMessage("\nRecortar e unir: contorne a área a retirar (morro, ruído). Os triângulos de dentro saem e o buraco é fechado ligando as bordas aos vizinhos.\n");
                int cortes = 0;
                // The loop ends only when PedirContornoSup returns null, which happens on cancel,
                // Encerrar, or a polyline with fewer than three vertices.
                while (true)
                {
                    var pol = PedirContornoSup();
                    if (pol == null) break;
                    // Only X and Y go to the cut, so the contour acts as a plan-view boundary and
                    // its Z is ignored.
                    var contorno = pol.Select(p => new[] { p.X, p.Y }).ToList();
                    // A clone is taken before the cut. Desfazer then restores the previous surface
                    // simply by reassigning Atual to this copy.
                    var antes = SuperficieBuilder.Atual.Clonar();
                    SuperficieTin.ResultadoRecorte res = SuperficieBuilder.Atual.RecortarEUnir(contorno);
                    // When nothing falls inside the contour, there is no redraw, no keep/undo
                    // question, and no increment of the cut count.
                    if (res.TriRemovidos == 0) { Ed.WriteMessage("\n  (nenhum triângulo dentro do contorno)"); continue; }
                    SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                    // Regen failures are swallowed so a display refresh problem does not abort the
                    // loop.
                    try { VistaHelper.Regen(doc.Editor); } catch { }
                    MaterialCores.ForcarRenderizacao();
                    Ed.WriteMessage($"\n  {res.TriRemovidos} triângulo(s) removido(s) ({res.PontosRemovidos} vértices); {res.BuracosFechados} buraco(s) fechado(s) com {res.TriNovos} triângulo(s) novo(s){(res.BuracosAbertos > 0 ? $"; {res.BuracosAbertos} ficou aberto (encosta na borda da superfície)" : "")}.");
                    PromptKeywordOptions pko = new PromptKeywordOptions("\nManter o resultado? [Sim/Desfazer]: ", "Sim Desfazer"); pko.AllowNone = true; pko.Keywords.Default = "Sim";
                    var pkr = Ed.GetKeywords(pko);
                    // Only an explicit Desfazer restores the copy. Enter (default Sim) or any
                    // non-OK status falls to the else branch and counts the cut as kept.
                    if (pkr.Status == PromptStatus.OK && pkr.StringResult == "Desfazer") { SuperficieBuilder.Atual = antes; SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE"); try { VistaHelper.Regen(doc.Editor); } catch { } MaterialCores.ForcarRenderizacao(); Ed.WriteMessage("\n  recorte desfeito."); }
                    else cortes++;
                }
                // Contour lines are not regenerated here, so the user is told to rerun that
                // command.
                if (cortes > 0) Ed.WriteMessage($"\n✔ {cortes} recorte(s) aplicado(s). Rode \"Curvas de Nível\" de novo para atualizar.\n");
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>
        /// Returns the contour as plan points with Z = 0, or null to tell the caller to stop.
        /// </summary>
        private static List<Point3d> PedirContornoSup()
        {
            PromptKeywordOptions pko = new PromptKeywordOptions("\nContorno da área [Poligonal/Selecionar polilinha/Encerrar]: ", "Poligonal Selecionar Encerrar"); pko.Keywords.Default = "Poligonal"; pko.AllowNone = true;
            PromptResult pr = Ed.GetKeywords(pko);
            if (pr.Status != PromptStatus.OK || pr.StringResult == "Encerrar") return null;
            // The typed polygon is delegated to AoiHelper, and its result is returned unchanged.
            if (pr.StringResult == "Poligonal") return AoiHelper.PoligonalInterativa(Ed, "\nPrimeiro ponto do contorno: ", "ponto");
            // Only Polyline entities can be picked, so other curve types are rejected by the
            // prompt itself.
            PromptEntityOptions peo = new PromptEntityOptions("\nSelecione a polilinha que contorna a área: "); peo.SetRejectMessage("\nSelecione uma POLILINHA."); peo.AddAllowedClass(typeof(Polyline), false);
            PromptEntityResult per = Ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return null;
            List<Point3d> lista = new List<Point3d>();
            using (Transaction tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                Polyline pl = (Polyline)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                // Only vertex positions are read, so an arc segment contributes just its two end
                // vertices.
                for (int i = 0; i < pl.NumberOfVertices; i++) { Point2d p = pl.GetPoint2dAt(i); lista.Add(new Point3d(p.X, p.Y, 0)); }
                tr.Commit();
            }
            // A polyline with fewer than three vertices cannot enclose an area and returns null,
            // which ends the caller's loop.
            return lista.Count >= 3 ? lista : null;
        }

        // Garante que SuperficieBuilder.Atual reflete o que está desenhado na camada.
        private static bool GarantirSuperficieAtual(Document doc)
        {
            // A non-empty surface in memory always wins, and the drawing is read only when memory
            // is null or has zero triangles.
            if (SuperficieBuilder.Atual != null && SuperficieBuilder.Atual.Triangulos.Count > 0) return true;
            List<double[][]> tris = ExtrairTriangulos(doc, "GEOM_SUPERFICIE");
            if (tris.Count == 0) return false;
            // The triangles read from the layer are converted back into a shared-vertex TIN, and
            // the result counts only if it is non-empty.
            SuperficieBuilder.Atual = SuperficieTin.DeTriangulos(tris);
            return SuperficieBuilder.Atual.Triangulos.Count > 0;
        }

        // Índice do triângulo que contém o ponto (x,y) em planta; -1 se fora de todos.
        private static int TrianguloEm(SuperficieTin tin, double x, double y)
        {
            if (tin == null) return -1;
            // Linear scan in index order, returning the first hit. A point on an edge shared by
            // two triangles therefore gets the lower index.
            for (int i = 0; i < tin.Triangulos.Count; i++)
            {
                int[] t = tin.Triangulos[i];
                double[] A = tin.Pontos[t[0]], B = tin.Pontos[t[1]], C = tin.Pontos[t[2]];
                if (DentroTri(x, y, A[0], A[1], B[0], B[1], C[0], C[1])) return i;
            }
            return -1;
        }
        private static bool DentroTri(double px, double py, double ax, double ay, double bx, double by, double cx, double cy)
        {
            // Each Sinal value is a 2D cross product, and its sign tells which side of an edge the
            // point lies on.
            double d1 = Sinal(px, py, ax, ay, bx, by), d2 = Sinal(px, py, bx, by, cx, cy), d3 = Sinal(px, py, cx, cy, ax, ay);
            bool neg = (d1 < 0) || (d2 < 0) || (d3 < 0), pos = (d1 > 0) || (d2 > 0) || (d3 > 0);
            // The point counts as inside unless the signs disagree, so zeros are allowed and
            // points on edges or vertices are accepted. Example: with A(0,0), B(1,0), C(0,1) and
            // P(0.5,0), the values are 0, 0.5 and 0.5, all non-negative, so P is inside.
            return !(neg && pos);
        }
        /// <summary>
        /// (px-bx)(ay-by) - (ax-bx)(py-by) is the cross product of (A-B) and (P-B), and is zero
        /// when P lies on line AB.
        /// </summary>
        private static double Sinal(double px, double py, double ax, double ay, double bx, double by) { return (px - bx) * (ay - by) - (ax - bx) * (py - by); }
        /// <summary>
        /// Longest edge of a triangle measured in plan only. Example: vertices (0,0), (3,0) and
        /// (0,4) give edges 3, 5 and 4, so the result is 5 whatever the Z values are.
        /// </summary>
        private static double MaxArestaTri(SuperficieTin tin, int[] t)
        {
            double[] A = tin.Pontos[t[0]], B = tin.Pontos[t[1]], C = tin.Pontos[t[2]];
            double d1 = DistXY(A, B), d2 = DistXY(B, C), d3 = DistXY(C, A);
            return Math.Max(d1, Math.Max(d2, d3));
        }
        private static double DistXY(double[] a, double[] b) { double dx = a[0] - b[0], dy = a[1] - b[1]; return Math.Sqrt(dx * dx + dy * dy); }

        // ===================== TROCAR ARESTA (quadriláteros) =====================
        [CommandMethod("GMSUPTROCA")]
        public void TrocarArestaSup()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                Document doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
                if (!GarantirSuperficieAtual(doc)) { Ed.WriteMessage("\n⚠ Não achei superfície. Rode \"Nova Superfície\" primeiro.\n"); return; }
                Ed.WriteMessage("\nClique sobre a aresta a trocar (Enter/Esc encerra).\n");
                // The reference is captured once, so every swap in this loop changes the same
                // object that Redesenhar draws from.
                SuperficieTin tin = SuperficieBuilder.Atual;
                int trocas = 0;
                while (true)
                {
                    PromptPointOptions ppo = new PromptPointOptions("\nAresta a trocar: "); ppo.AllowNone = true;
                    PromptPointResult ppr = Ed.GetPoint(ppo);
                    if (ppr.Status != PromptStatus.OK) break;
                    // A false return means no swappable edge was found at the clicked point. The
                    // message suggests a non-convex quadrilateral as the likely reason.
                    if (tin.TrocarAresta(ppr.Value.X, ppr.Value.Y))
                    {
                        SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                        try { VistaHelper.Regen(doc.Editor); } catch { }
                        trocas++;
                    }
                    else Ed.WriteMessage("\n  (não achei aresta trocável aqui — quad. não convexo?)");
                }
                // Rendering is forced only once at the end, and only if at least one swap
                // succeeded.
                if (trocas > 0) { MaterialCores.ForcarRenderizacao(); Ed.WriteMessage($"\n✔ {trocas} aresta(s) trocada(s). Regere as curvas se precisar.\n"); }
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        // ===================== SUAVIZAR SUPERFÍCIE =====================
        [CommandMethod("GMSUPSUAVIZAR")]
        public void SuavizarSup()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                Document doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
                if (!GarantirSuperficieAtual(doc)) { Ed.WriteMessage("\n⚠ Não achei superfície. Rode \"Nova Superfície\" primeiro.\n"); return; }
                // The number of passes is truncated by the cast, so an input of 2.7 gives 2
                // passes.
                int it = (int)PedirDouble("\nQuantas passadas de suavização <2>: ", 2);
                double fat = PedirDouble("\nIntensidade 0..1 <0.5>: ", 0.5);
                // The returned count is reported to the user as the number of interior vertices
                // moved.
                int moved = SuperficieBuilder.Atual.Suavizar(it, fat);
                SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                MaterialCores.ForcarRenderizacao();
                Ed.WriteMessage($"\n✔ Superfície suavizada: {it} passada(s), {moved} vértices interiores. Regere as curvas.\n");
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        // ===================== ELEVAR / REBAIXAR =====================
        [CommandMethod("GMSUPELEVAR")]
        public void ElevarSup()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                Document doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
                if (!GarantirSuperficieAtual(doc)) { Ed.WriteMessage("\n⚠ Não achei superfície. Rode \"Nova Superfície\" primeiro.\n"); return; }
                PromptDoubleOptions pdo = new PromptDoubleOptions(PromptPadrao("\nDeslocamento em Z (negativo rebaixa) <0>: ")); pdo.AllowNegative = true; pdo.AllowZero = true; pdo.DefaultValue = 0; pdo.UseDefaultValue = true;
                PromptDoubleResult pdr = Ed.GetDouble(pdo);
                // A cancelled prompt or a zero offset returns without changing or redrawing
                // anything.
                if (pdr.Status != PromptStatus.OK || pdr.Value == 0) return;
                // The single signed offset from the prompt goes to Deslocar, and a negative value
                // lowers the surface.
                SuperficieBuilder.Atual.Deslocar(pdr.Value);
                SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                MaterialCores.ForcarRenderizacao();
                Ed.WriteMessage($"\n✔ Superfície deslocada {pdr.Value:0.###} m em Z. Regere as curvas.\n");
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        // ===================== MODIFICAR COTA DE UM VÉRTICE =====================
        [CommandMethod("GMSUPCOTA")]
        public void ModificarCotaSup()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                Document doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
                if (!GarantirSuperficieAtual(doc)) { Ed.WriteMessage("\n⚠ Não achei superfície. Rode \"Nova Superfície\" primeiro.\n"); return; }
                SuperficieTin tin = SuperficieBuilder.Atual;
                int mod = 0;
                while (true)
                {
                    PromptPointOptions ppo = new PromptPointOptions("\nClique perto do vértice (Enter/Esc encerra): "); ppo.AllowNone = true;
                    PromptPointResult ppr = Ed.GetPoint(ppo);
                    if (ppr.Status != PromptStatus.OK) break;
                    // The nearest vertex is found in plan. A negative index means none was found,
                    // and the loop simply asks for another click.
                    int vi = tin.VerticeMaisProximo(ppr.Value.X, ppr.Value.Y);
                    if (vi < 0) continue;
                    double cot = tin.Pontos[vi][2];
                    // The current elevation is offered as the default, so pressing Enter writes
                    // back the same value.
                    PromptDoubleOptions pdo = new PromptDoubleOptions(PromptPadrao($"\nNova cota do vértice <{cot:0.###}>: ")); pdo.AllowNegative = true; pdo.AllowZero = true; pdo.DefaultValue = cot; pdo.UseDefaultValue = true;
                    PromptDoubleResult pdr = Ed.GetDouble(pdo);
                    // Cancelling the elevation prompt ends the whole loop, not just the edit of
                    // this vertex.
                    if (pdr.Status != PromptStatus.OK) break;
                    // The new Z is written straight into the shared point array. RecalcularZ then
                    // runs before the redraw.
                    tin.Pontos[vi][2] = pdr.Value;
                    tin.RecalcularZ();
                    SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                    try { VistaHelper.Regen(doc.Editor); } catch { }
                    mod++;
                }
                if (mod > 0) { MaterialCores.ForcarRenderizacao(); Ed.WriteMessage($"\n✔ {mod} cota(s) modificada(s). Regere as curvas.\n"); }
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        // ===================== SIMPLIFICAR (muitos vértices) =====================
        [CommandMethod("GMSUPSIMPLIFICAR")]
        public void SimplificarSup()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                Document doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
                if (!GarantirSuperficieAtual(doc)) { Ed.WriteMessage("\n⚠ Não achei superfície. Rode \"Nova Superfície\" primeiro.\n"); return; }
                SuperficieTin tin = SuperficieBuilder.Atual;
                double cel = PedirDouble("\nTamanho da célula de simplificação (m) <2>: ", 2);
                int antes = tin.Pontos.Count;
                Dictionary<long, double[]> mapa = new Dictionary<long, double[]>();
                foreach (double[] p in tin.Pontos)
                {
                    // Floor rather than truncation puts negative coordinates in the right cell.
                    // With cel = 2, x = -0.5 goes to cell -1, not 0, and x = 3.9 goes to cell 1.
                    long cx = (long)Math.Floor(p[0] / cel), cy = (long)Math.Floor(p[1] / cel);
                    // The two cell indices are combined into one dictionary key by multiplying
                    // each by a constant and XOR-ing the products.
                    long key = cx * 73856093L ^ cy * 19349663L;
                    double[] existe;
                    // The lowest point in each cell is kept. Example: if a cell holds Z 10.2 and
                    // then 9.8, the 9.8 point replaces the first. On equal Z, the earlier point
                    // stays.
                    if (!mapa.TryGetValue(key, out existe) || p[2] < existe[2]) mapa[key] = p; // guarda o mais baixo da célula
                }
                List<double[]> warch = new List<double[]>(mapa.Values);
                // Triangulation needs at least three points. Below that the command returns, and
                // the current surface is left unchanged.
                if (warch.Count < 3) { Ed.WriteMessage("\n⚠ Célula grande demais — sobrariam menos de 3 pontos.\n"); return; }
                SuperficieTin novo = SuperficieTin.Construir(warch, 0);
                // The new TIN replaces Atual outright, so the earlier surface is not kept anywhere
                // by this command.
                SuperficieBuilder.Atual = novo;
                SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                MaterialCores.ForcarRenderizacao();
                Ed.WriteMessage($"\n✔ Simplificada: {antes} → {novo.Pontos.Count} pontos, {novo.Triangulos.Count} triângulos. Regere as curvas.\n");
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        // ===================== FINALIZAR MODELO 3D (camada única + grupo) =====================
        // parte 0: só reúne a camada; parte 1: só agrupa; demais: as duas etapas.
        private static void FinalizarModelo3D(int parte = -1)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
            // Each stage has its own try block, so a failure while gathering layers is reported
            // and grouping is still attempted.
            if (parte != 1)
            {
                try
                {
                    // Meshes on GEOM_MESH are gathered onto the single target layer. The return
                    // value is used only to add the count to the message.
                    int reunidos = MalhaCamada.Consolidar("GEOM_MESH", "Modelo 3D Georreferenciado");
                    Ed.WriteMessage("\n  ✔ malha numa camada só: \"Modelo 3D Georreferenciado\"" + (reunidos > 0 ? $" ({reunidos} objeto(s) reunidos)" : ""));
                }
                catch (System.Exception ex) { Ed.WriteMessage("\n  ⚠ não consegui reunir as camadas da malha: " + ex.Message); }
            }
            // With parte = 0 the method stops after the layer step. The default of -1 goes on to
            // grouping.
            if (parte == 0) return;
            try
            {
                MalhaEdicao.Resultado res = MalhaEdicao.Agrupar(doc, "Modelo 3D Georreferenciado");
                // PICKSTYLE changes and the layer forcing happen only when grouping produced at
                // least one mesh.
                if (res.MalhasSaida > 0)
                {
                    try
                    {
                        short pick = 1;
                        try { pick = Convert.ToInt16(Application.GetSystemVariable("PICKSTYLE")); } catch { }
                        // Bit 1 of PICKSTYLE turns on group selection, and the OR keeps any other
                        // bits already set. Example: 2 becomes 3. If reading the variable fails,
                        // the fallback of 1 is written.
                        Application.SetSystemVariable("PICKSTYLE", (short)(pick | 1));
                    }
                    catch { }
                    Ed.WriteMessage($"\n  ✔ {res.MalhasEntrada} malha(s) agrupadas automaticamente ({res.Mensagem})");
                    // Every mesh in the group is placed on the target layer, and the returned
                    // count is shown only when it is above zero.
                    int ajustadas = MalhaEdicao.ForcarCamadaDoGrupo(doc, "Modelo 3D Georreferenciado");
                    Ed.WriteMessage("\n  ✔ grupo inteiro na camada \"Modelo 3D Georreferenciado\"" + (ajustadas > 0 ? $" ({ajustadas} malha(s) ajustada(s))" : ""));
                }
            }
            catch (System.Exception ex) { Ed.WriteMessage("\n  ⚠ não consegui agrupar as malhas: " + ex.Message); }
        }

        // Coloca a vista em estilo realista (opcionalmente passando antes pelo 2D para forçar a troca).
        private static void EntrarNoRealista(bool alternarAntes = false)
        {
            // The two Ctrl+C characters cancel any running command before SHADEMODE is queued.
            // Passing through 2D first makes the switch to Realistic take effect even when that
            // style is already set. The string runs only after the current command ends.
            try { Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("\u0003\u0003" + (alternarAntes ? "._SHADEMODE\n_2\n" : "") + "._SHADEMODE\n_R\n", true, false, true); }
            catch { }
        }

        // ===================== AGRUPAR MODELO 3D =====================
        [CommandMethod("GM3DAGRUPAR")]
        public void AgruparModelo3D()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                Document doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
                MalhaEdicao.Resultado res = MalhaEdicao.Agrupar(doc, "Modelo 3D Georreferenciado");
                if (res.MalhasSaida == 0) { Ed.WriteMessage("\n⚠ " + res.Mensagem + "\n"); return; }
                try
                {
                    short pick = 1;
                    try { pick = Convert.ToInt16(Application.GetSystemVariable("PICKSTYLE")); } catch { }
                    // This is the same group-selection switch as in FinalizarModelo3D. The closing
                    // message tells the user how to click the whole group and how to ungroup
                    // temporarily.
                    Application.SetSystemVariable("PICKSTYLE", (short)(pick | 1));
                }
                catch { }
                Ed.WriteMessage($"\n✔ Modelo 3D agrupado: {res.MalhasEntrada} malhas num grupo — {res.Mensagem}.\n  Clique numa malha para selecionar o GRUPO todo (seleção por grupo ligada). Para desagrupar temporariamente, tecle Shift+Ctrl+A.\n");
            }
            catch (System.Exception ex) { Erro(ex); }
        }
    }
}
