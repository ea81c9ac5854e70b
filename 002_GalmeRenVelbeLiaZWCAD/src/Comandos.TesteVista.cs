/*
 * Implements two diagnostic commands that time the switch of the drawing view to one fixed target
 * center and size, each after a different preparation of the drawing. GMVISTATESTE asks for a
 * variant number, prepares the drawing for that variant and passes an action to VtMedir, and the
 * long it returns is handed to VtRelatar with a label. Most variants share the direto action,
 * which copies the current view and overwrites only its center, width and height with VtX, VtY,
 * VtW and VtH. Variants 6, 11 and 12 return early: 6 and 12 queue command text for the CAD to run
 * later, GMVISTAJUMP reports variant 12 on its own, and 11 reports inside its branch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Teste de diagnostico do SetCurrentView "a frio": cada variante prepara o
        /// desenho de um jeito, mede a troca de vista e imprime o relatorio.
        /// </summary>
        [CommandMethod("GMVISTATESTE")]
        public async void VistaTeste()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            // Starts empty so that, if any version query below throws, the empty catch leaves a
            // blank string and the test still runs.
            string versao = "";
            try
            {
                versao = "BricsCAD " + Autodesk.AutoCAD.ApplicationServices.Application.Version
                    + " | ACADVER=" + Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("ACADVER")
                    + " | _VERNUM=" + Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("_VERNUM")
                    + " | NET " + Environment.Version;
            }
            catch { }
            Diag.M("VistaTeste: " + versao);
            ed.WriteMessage("\n" + versao);
            // The answer is parsed as an integer, and any number outside 1 to 15 ends up in the
            // default branch.
            var pr = ed.GetString("\nDigite o numero da variante (1 a 15) e Enter: ");
            if (pr.Status != PromptStatus.OK) return;
            if (!int.TryParse(pr.StringResult.Trim(), out int variante))
            {
                ed.WriteMessage("\nDigite so o numero, de 1 a 15.");
                return;
            }
            Diag.M("VistaTeste: ==== variante " + variante + " (a frio) ====");

            // variante 2: variaveis de exibicao do desenho (salva/restaura).
            var salvasVar = new[] { "GRIDMODE", "SNAPMODE", "ORTHOMODE", "UCSICON" };
            // Holds the values read in variant 2, one per name in salvasVar and in the same order;
            // a slot stays null when reading or zeroing that variable failed.
            var salvosValor = new object[salvasVar.Length];

            // A vista fria em si.
            System.Action direto = () =>
            {
                // Starting from GetCurrentView keeps every view property except center, width and
                // height, so only those three differ from what is on screen.
                ViewTableRecord v = ed.GetCurrentView();
                v.CenterPoint = new Point2d(VtX, VtY);
                v.Width = VtW;
                v.Height = VtH;
                ed.SetCurrentView(v);
            };

            // Every branch that reaches the final report assigns ms; branches that return early
            // never need it.
            long ms;
            switch (variante)
            {
                case 1: // a frio (referencia)
                    // Reference case: the target view is applied with no preparation, giving the
                    // baseline for the other variants.
                    ms = VtMedir(ed, direto);
                    break;

                case 2: // zera as variaveis de exibicao antes da vista, restaura depois.
                    // Each variable is read and then set to 0 inside its own try, so one variable
                    // that fails does not stop the others from being zeroed.
                    for (int i = 0; i < salvasVar.Length; i++)
                    {
                        try
                        {
                            salvosValor[i] = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable(salvasVar[i]);
                            Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable(salvasVar[i], 0);
                        }
                        catch { }
                    }
                    ms = VtMedir(ed, direto);
                    // Only slots that were actually read are restored, because a null slot means
                    // the original value is unknown.
                    for (int i = 0; i < salvasVar.Length; i++)
                    {
                        try { if (salvosValor[i] != null) Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable(salvasVar[i], salvosValor[i]); }
                        catch { }
                    }
                    break;

                case 3: // variar em etapas (interpola da vista atual ate a alvo, 8 etapas).
                    ms = VtMedir(ed, () =>
                    {
                        ViewTableRecord v = ed.GetCurrentView();
                        double ix = v.CenterPoint.X, iy = v.CenterPoint.Y, iw = v.Width, ih = v.Height;
                        // Moves in eight equal steps from the starting view to the target; the
                        // start values are captured once before the loop, so each step is
                        // interpolated from the original view and not from the previous step.
                        for (int k = 1; k <= 8; k++)
                        {
                            // Example: at k = 4, p = 0.5, so with a start center X of 0 and VtX of
                            // 100 the step center X is 50.
                            double p = k / 8.0;
                            v.CenterPoint = new Point2d(ix + (VtX - ix) * p, iy + (VtY - iy) * p);
                            v.Width = iw + (VtW - iw) * p;
                            v.Height = ih + (VtH - ih) * p;
                            var sw = System.Diagnostics.Stopwatch.StartNew();
                            ed.SetCurrentView(v);
                            Diag.M("VistaTeste: etapa " + k + " " + sw.ElapsedMilliseconds + " ms");
                        }
                    });
                    break;

                case 4: // pre-aquecimento: uma vista pequena antes da alvo.
                    // The warm-up change is timed on its own and reported as 4a before the real
                    // target view is measured.
                    long fraca = VtMedir(ed, () =>
                    {
                        ViewTableRecord v = ed.GetCurrentView();
                        // Shrinks the current view by 1 percent without moving it, so the warm-up
                        // is a small change to the drawing.
                        v.Width *= 0.99; v.Height *= 0.99;
                        ed.SetCurrentView(v);
                    });
                    VtRelatar(ed, "4a aquecimento pequeno", fraca);
                    ms = VtMedir(ed, direto);
                    break;

                case 5: // enquadrar em vista planta antes.
                    ms = VtMedir(ed, () =>
                    {
                        ViewTableRecord v = ed.GetCurrentView();
                        // Sets a plan direction with Target at the target point and CenterPoint at
                        // the origin, so the requested point is placed through Target instead of
                        // through the center.
                        v.ViewDirection = new Vector3d(0, 0, 1);
                        v.Target = new Point3d(VtX, VtY, 0);
                        v.CenterPoint = new Point2d(0, 0);
                        v.ViewTwist = 0;
                        v.Width = VtW;
                        v.Height = VtH;
                        ed.SetCurrentView(v);
                    });
                    break;

                case 6: // ZOOM _W disparado pelo CAD via SendStringToExecute.
                    // Invariant culture forces a decimal point, so the comma in the command text
                    // can only be read as the separator between X and Y.
                    System.Globalization.CultureInfo cultLoc = System.Globalization.CultureInfo.InvariantCulture;
                    Diag.M("VistaTeste: 6 ZOOM _W disparado");
                    // Builds a window from corner to corner around the target. Example: VtX 100
                    // and VtW 40 give corners at X 80.0 and 120.0. The command is only queued, so
                    // no time can be measured here.
                    doc.SendStringToExecute(
                        "_.ZOOM _W " + (VtX - VtW / 2).ToString("F1", cultLoc) + "," + (VtY - VtH / 2).ToString("F1", cultLoc)
                        + " " + (VtX + VtW / 2).ToString("F1", cultLoc) + "," + (VtY + VtH / 2).ToString("F1", cultLoc)
                        + " ", true, false, false);
                    ed.WriteMessage("\n6: _ZOOM disparado; veja se demora/da aviso.");
                    return;

                case 7: // troca de unidade e IMAGEFRAME com o documento travado, depois a vista.
                    VtVoltar(ed);
                    // The first unit value is set outside the measured action, so that the second
                    // change inside it is a real change.
                    try { Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("INSUNITS", (short)4); } catch { }
                    ms = VtMedir(ed, () =>
                    {
                        // The system variables are changed while the document is locked, then
                        // direto runs after the lock is released, and both steps fall inside the
                        // measurement.
                        using (doc.LockDocument())
                        {
                            try { Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("INSUNITS", (short)6); } catch { }
                            try { Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("IMAGEFRAME", (short)0); } catch { }
                        }
                        direto();
                    });
                    break;

                case 8: // dialogo modal com um form vazio antes da vista.
                    VtVoltar(ed);
                    using (var falso = new Form { Text = "Teste", Width = 700, Height = 500, StartPosition = FormStartPosition.CenterScreen })
                    {
                        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                        falso.Controls.Add(ok); falso.AcceptButton = ok;
                        Application.ShowModalDialog(falso);
                    }
                    ms = VtMedir(ed, direto);
                    break;

                case 9: // espera fora do contexto do comando antes da vista.
                    VtVoltar(ed);
                    ed.WriteMessage("\nAguardando (fora do contexto do comando)...");
                    // Because the command method is async void, it hands control back to the CAD
                    // at this await; ConfigureAwait(true) resumes on the captured context before
                    // the view is applied.
                    await Task.Delay(500).ConfigureAwait(true);
                    ms = VtMedir(ed, direto);
                    break;

                case 10: // troca de unidade, espera e vista aplicada pela VistaHelper.
                    VtVoltar(ed);
                    try { Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("INSUNITS", (short)4); } catch { }
                    await Task.Delay(500).ConfigureAwait(true);
                    // Unlike variant 7, the unit and frame changes here happen before the
                    // measurement, so only the application of the view is timed.
                    using (doc.LockDocument())
                    {
                        try { Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("INSUNITS", (short)6); } catch { }
                        try { Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("IMAGEFRAME", (short)0); } catch { }
                    }
                    ms = VtMedir(ed, () =>
                    {
                        var v = ed.GetCurrentView();
                        v.CenterPoint = new Point2d(VtX, VtY);
                        v.Width = VtW;
                        v.Height = VtH;
                        // Here the view is applied through VistaHelper.Aplicar instead of a direct
                        // SetCurrentView, so its timing can be compared with variant 1.
                        VistaHelper.Aplicar(ed, v);
                    });
                    break;

                case 11: // a vista dentro de ExecuteInCommandContextAsync.
                    VtVoltar(ed);
                    ed.WriteMessage("\nAguardando e entrando no contexto de comando...");
                    await Task.Delay(500).ConfigureAwait(true);
                    Diag.M("VistaTeste 11: CommandInProgress='" + doc.CommandInProgress + "' IsApplicationContext=" + Application.DocumentManager.IsApplicationContext);
                    try
                    {
                        // Assigned inside the callback and read once the awaited call completes;
                        // it stays 0 if the callback never runs.
                        long ms11 = 0;
                        await Application.DocumentManager.ExecuteInCommandContextAsync(async o =>
                        {
                            Diag.M("VistaTeste 11 (dentro): CommandInProgress='" + doc.CommandInProgress + "'");
                            ms11 = VtMedir(ed, direto);
                            await Task.CompletedTask;
                        }, null);
                        // Reported here because this branch returns before the shared report at
                        // the end.
                        VtRelatar(ed, "11 ExecuteInCommandContextAsync", ms11);
                    }
                    catch (Exception e11)
                    {
                        Diag.M("VistaTeste 11 excecao: " + e11.Message);
                        ed.WriteMessage("\n11 falhou: " + e11.Message);
                    }
                    // Returning skips the final report, which would otherwise print ms for this
                    // branch.
                    return;

                case 12: // a vista num comando proprio (GMVISTAJUMP) disparado por SendStringToExecute.
                    VtVoltar(ed);
                    ed.WriteMessage("\nAguardando e disparando comando GMVISTAJUMP...");
                    await Task.Delay(500).ConfigureAwait(true);
                    // The trailing space submits the command name; GMVISTAJUMP then measures and
                    // reports the view on its own.
                    doc.SendStringToExecute("GMVISTAJUMP ", true, false, false);
                    return;

                case 13: // CacheForm aberto, vista medida antes de fechar o dialogo.
                    VtVoltar(ed);
                    // Set before the using block so ms has a value even when the dialog throws
                    // before the measurement.
                    ms = 0;
                    using (var cf = new CacheForm())
                    {
                        Application.ShowModalDialog(cf);
                        // ShowModalDialog returns only when the dialog closes, so this measurement
                        // runs after that but before the form is disposed.
                        ms = VtMedir(ed, direto);
                    }
                    break;

                case 14: // CacheForm fechado antes da vista.
                    VtVoltar(ed);
                    using (var cf = new CacheForm())
                    {
                        Application.ShowModalDialog(cf);
                    }
                    // The form has already been disposed by the using block here, which is the
                    // difference from variant 13.
                    ms = VtMedir(ed, direto);
                    break;

                case 15: // MapaFundoForm aberto, vista medida antes de fechar o dialogo.
                    VtVoltar(ed);
                    ms = 0;
                    // The form is given null as its only constructor argument.
                    using (var mf = new MapaFundoForm(null))
                    {
                        Application.ShowModalDialog(mf);
                        ms = VtMedir(ed, direto);
                    }
                    break;

                default:
                    // Reached for any integer outside 1 to 15, including 0 and negatives.
                    ed.WriteMessage("\nVariante invalida.");
                    return;
            }
            // Shared report for variants 1 to 5, 7 to 10 and 13 to 15.
            VtRelatar(ed, variante + " (a frio)", ms);
        }

        /// <summary>Subcomando da variante 12 do VistaTeste.</summary>
        [CommandMethod("GMVISTAJUMP")]
        public void VistaJump()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            Diag.M("VistaTeste 12: CommandInProgress='" + doc.CommandInProgress + "'");
            // Repeats the direto steps here because this method is a separate command with no
            // access to that local action.
            long ms = VtMedir(ed, () =>
            {
                ViewTableRecord v = ed.GetCurrentView();
                v.CenterPoint = new Point2d(VtX, VtY);
                v.Width = VtW;
                v.Height = VtH;
                ed.SetCurrentView(v);
            });
            VtRelatar(ed, "12 via comando (SendStringToExecute)", ms);
        }
    }
}
