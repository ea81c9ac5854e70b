using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    // Troca de vista + redesenho.
    public static class VistaHelper
    {
        // Última vista pedida (para não reaplicar a mesma).
        static bool _tem;
        /// <summary>
        /// Centre and size of the last request applied; only meaningful once _tem is true.
        /// </summary>
        static double _cx;
        static double _cy;
        static double _w;
        static double _h;
        // Alterna o fator do ZOOM de redesenho.
        static bool _alterna;

        // GM_VISTA_API=1: usa só a API (SetCurrentView), sem ZOOM nativo.
        static readonly bool SoApi = Environment.GetEnvironmentVariable("GM_VISTA_API") == "1";

        // Guard de reentrância: fica true enquanto SetCurrentView roda, para que
        // tratadores de eventos ignorem o que for disparado durante a troca.
        public static bool EmVista { get; private set; }
        public static ViewTableRecord Nova()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            return doc.Editor.GetCurrentView();
        }
        public static void Aplicar(Editor ed, ViewTableRecord v)
        {
            // Compara a vista pedida com a atual e com o último pedido.
            {
                try
                {
                    var vAtual = ed.GetCurrentView();
                    // 0.5 % of the current width, floored at 1e-9; for a width of 200 the
                    // tolerance is 1.0.
                    double tol = Math.Max(Math.Abs(vAtual.Width), 1e-9) * 0.005;
                    // Tolerances here are relative to the requested size, not the current one.
                    bool mesmoPedido = _tem
                        && Math.Abs(_cx - v.CenterPoint.X) < Math.Max(Math.Abs(v.Width), 1e-9) * 0.005
                        && Math.Abs(_cy - v.CenterPoint.Y) < Math.Max(Math.Abs(v.Height), 1e-9) * 0.005
                        && Math.Abs(_w - v.Width) < Math.Max(Math.Abs(v.Width), 1e-9) * 0.005
                        && Math.Abs(_h - v.Height) < Math.Max(Math.Abs(v.Height), 1e-9) * 0.005;
                    bool aindaLa =
                        Math.Abs(vAtual.CenterPoint.X - v.CenterPoint.X) < tol
                     && Math.Abs(vAtual.CenterPoint.Y - v.CenterPoint.Y) < tol;
                    Diag.M("SetCurrentView: pedido"
                        + " c=(" + v.CenterPoint.X.ToString("F1") + "," + v.CenterPoint.Y.ToString("F1") + ")"
                        + " w=" + v.Width.ToString("F1") + " h=" + v.Height.ToString("F1")
                        + " | atual"
                        + " c=(" + vAtual.CenterPoint.X.ToString("F1") + "," + vAtual.CenterPoint.Y.ToString("F1") + ")"
                        + " w=" + vAtual.Width.ToString("F1") + " h=" + vAtual.Height.ToString("F1")
                        + " | mesmoPedido=" + mesmoPedido + " aindaLa=" + aindaLa);
                    // Tolerância de 0,5 % da largura atual.
                    bool jaEsta = (mesmoPedido && aindaLa)
                        || (aindaLa
                            && Math.Abs(vAtual.Width - v.Width) < tol
                            && Math.Abs(vAtual.Height - v.Height) < tol);
                    if (jaEsta)
                    {
                        Diag.M("SetCurrentView: ignorada (vista ja e a pedida)");
                        return;
                    }
                    // Recorded only when the view is going to be applied, including when the
                    // native ZOOM takes over below.
                    _tem = true;
                    _cx = v.CenterPoint.X;
                    _cy = v.CenterPoint.Y;
                    _w = v.Width;
                    _h = v.Height;
                }
                catch { }
            }
            // Vistas planas de topo vão pelo ZOOM nativo.
            if (!SoApi && ZoomNativo(ed, v)) return;
            // Lets pending screen updates and messages run before the view changes.
            try { ed.UpdateScreen(); System.Windows.Forms.Application.DoEvents(); } catch { }
            // Desliga a grade durante a troca e restaura depois.
            object gridAnt = null;
            // The grid is restored only if its value could be read.
            try { gridAnt = Application.GetSystemVariable("GRIDMODE"); } catch { }
            try { if (gridAnt != null) Application.SetSystemVariable("GRIDMODE", 0); } catch { }
            string diagDoc;
            try
            {
                var doc = ed.Document;
                diagDoc = " cmd='" + doc.CommandInProgress + "' lock=" + doc.LockMode().ToString()
                        + " quiescente=" + doc.Editor.IsQuiescent.ToString();
                diagDoc += " appCtx=" + Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.IsApplicationContext.ToString();
            }
            catch (Exception ex) { diagDoc = " estado?" + ex.Message; }
            Diag.M("SetCurrentView: inicio" + (EmVista ? " [REENTRANTE]" : "") + diagDoc);
            // Guard de reentrância durante a chamada.
            bool antes = EmVista;
            EmVista = true;
            try { ed.SetCurrentView(v); }
            finally
            {
                EmVista = antes;
                Diag.M("SetCurrentView: fim");
                // Runs even when SetCurrentView throws, so the grid is not left off.
                try { if (gridAnt != null) Application.SetSystemVariable("GRIDMODE", gridAnt); } catch { }
            }
        }
        // Substituto do regen: flush gráfico, UpdateScreen e um redesenho leve.
        public static void Regen(Editor ed)
        {
            if (ed == null) return;
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                Diag.M("Regen(substituto): flush grafico");
                doc.TransactionManager.QueueForGraphicsFlush();
            }
            catch (Exception ex) { Diag.M("Regen(substituto): flush falhou: " + ex.Message); }
            try { Diag.M("Regen(substituto): UpdateScreen"); ed.UpdateScreen(); Diag.M("Regen(substituto): ok"); }
            catch (Exception ex) { Diag.M("Regen(substituto): UpdateScreen falhou: " + ex.Message); }
            Redesenhar(ed, false);
        }
        // Flush gráfico + UpdateScreen, sem mexer na vista.
        public static void RegenSemVista(Editor ed)
        {
            if (ed == null) return;
            try
            {
                Application.DocumentManager.MdiActiveDocument
                    .TransactionManager.QueueForGraphicsFlush();
            }
            catch (Exception ex) { Diag.M("RegenSemVista: flush falhou: " + ex.Message); }
            try { ed.UpdateScreen(); }
            catch (Exception ex) { Diag.M("RegenSemVista: UpdateScreen falhou: " + ex.Message); }
            Diag.M("RegenSemVista: ok");
        }
        // Troca de vista pelo comando ZOOM _W nativo.
        // Só serve para vistas PLANAS de topo; inclinadas ou com viewtwist
        // retornam false e caem no SetCurrentView.
        static bool ZoomNativo(Editor ed, ViewTableRecord v)
        {
            try
            {
                var vd = v.ViewDirection;
                // Accepts only a top view looking down +Z with no twist; any other view returns
                // false.
                if (Math.Abs(vd.X) > 1e-9 || Math.Abs(vd.Y) > 1e-9 || vd.Z <= 0.0
                    || Math.Abs(v.ViewTwist) > 1e-9)
                    return false;
                var tg = v.Target; // compensação do DCS (vistas planas)
                // The centre is relative to the target, so adding the target gives the window
                // centre for plan views.
                double cx = tg.X + v.CenterPoint.X, cy = tg.Y + v.CenterPoint.Y;
                double hw = v.Width / 2.0, hh = v.Height / 2.0;
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                // "R" with the invariant culture keeps full precision and a '.' decimal separator;
                // '*' makes the points absolute WCS coordinates.
                string P(double x, double y) => "*" + x.ToString("R", ci) + "," + y.ToString("R", ci);
                // The trailing space acts as Enter to end the command.
                string cmd = "._ZOOM _W " + P(cx - hw, cy - hh) + " " + P(cx + hw, cy + hh) + " ";
                return Nativo(ed.Document, cmd, "Aplicar");
            }
            catch (Exception ex) { Diag.M("ZoomNativo falhou: " + ex.Message); return false; }
        }
        // Envia o comando NATIVO à fila do documento.
        // false = caller usa o método antigo.
        static bool Nativo(Document doc, string cmd, string quem)
        {
            try
            {
                if (doc == null) return false;
                string emCurso = doc.CommandInProgress ?? "";
                // A ZOOM of the CAD under way takes the view; GMZOOMFEICAO only has the word in its name.
                if (emCurso.IndexOf("ZOOM", StringComparison.OrdinalIgnoreCase) >= 0 && !emCurso.StartsWith("GM", StringComparison.OrdinalIgnoreCase))
                {
                    Diag.M(quem + ": ZOOM em andamento, pedido ignorado");
                    // True means handled, so the caller does not fall back to SetCurrentView.
                    return true; // outro ZOOM já tratará
                }
                // Com outro comando em curso, fica com SetCurrentView.
                if (emCurso.Length > 0)
                {
                    Diag.M(quem + ": dentro do comando " + emCurso + ", usa SetCurrentView");
                    return false;
                }
                Diag.M(quem + ": ZOOM nativo -> " + cmd.Trim());
                // Queued asynchronously: returning true doesn't mean the zoom has already
                // happened.
                doc.SendStringToExecute(cmd, true, false, false);
                return true;
            }
            catch (Exception ex)
            {
                // Quem chama cai em SetCurrentView.
                Diag.M(quem + ": ZOOM nativo falhou: " + ex.Message);
                return false;
            }
        }
        static DateTime _ultimoRedesenho = DateTime.MinValue;

        // Redesenho leve por um ZOOM mínimo, no máximo um a cada 5 s (salvo
        // forcar). O fator alterna entre 1.0001X e 0.9999X para não acumular.
        public static void Redesenhar(Editor ed, bool forcar)
        {
            try
            {
                if (ed == null) return;
                // Unless forced, calls within 5 s of the last redraw do nothing.
                if (!forcar && (DateTime.UtcNow - _ultimoRedesenho).TotalSeconds < 5.0)
                    return;
                _ultimoRedesenho = DateTime.UtcNow;
                if (!SoApi)
                {
                    // The factor flips on every call, so a pair of redraws leaves the scale where
                    // it was.
                    string cmd = "._ZOOM _S " + ((_alterna = !_alterna) ? "1.0001X " : "0.9999X ");
                    if (Nativo(ed.Document, cmd, "Redesenhar")) return;
                }
                // Fallback (movimento mínimo da vista para forçar o redesenho)
                var v = ed.GetCurrentView();
                // This fallback always enlarges by 0.01 % and does not alternate, so repeated
                // fallbacks add up.
                v.Width = v.Width * 1.0001;
                v.Height = v.Height * 1.0001;
                Diag.M("Redesenhar: ajuste minimo da vista");
                ed.SetCurrentView(v);
            }
            catch (Exception ex) { Diag.M("Redesenhar falhou: " + ex.Message); }
        }
    }
}
