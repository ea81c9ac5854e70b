/*
 * Runs one step of a scripted UI test inside the CAD host. TbPasso takes an operation name and its
 * argument text and dispatches on the name. Depending on the step it drives WinForms dialogs,
 * native windows, the active drawing, the bubble palette, the login state or the main window, and
 * it usually awaits TbEsperar afterwards so the UI can settle. Case state lives in static fields
 * that persist between calls: _tbCaso prefixes screenshot file names, _tbNuvensNoCaso is the
 * cloud-count baseline that "nuvens" compares against, and _tbAlternate keeps layer names found by
 * "verrecurso". A "caso" step resets that state, so a script opens each case with it before the
 * steps that depend on it. Steps that open or switch documents make _tbContexto the current
 * SynchronizationContext while they await, then install a fresh context from TbContexto.Instalar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Returns false only for the "fim" step and true for every other op, unknown ones
        /// included. Malformed numeric arguments are not caught in most cases, so int.Parse or
        /// double.Parse failures propagate out of the await to the caller. Most branches end with a
        /// fixed wait so that the next step sees a settled UI.
        /// </summary>
        private static async Task<bool> TbPasso(string op, string arg)
        {
            // A _tbThread of 0 means no thread was recorded, and the check is skipped. A mismatch
            // only passes an error line to Tb, and the step still runs on the current thread.
            if (_tbThread != 0 && Thread.CurrentThread.ManagedThreadId != _tbThread)
            {
                Tb($"ERRO passo '{op}' fora da thread do CAD (thread {Thread.CurrentThread.ManagedThreadId})");
            }
            // Captured once at entry. Steps that change the active document later in this call
            // still read CommandInProgress and Database from this instance, and re-read
            // MdiActiveDocument only for their final messages.
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            switch (op)
            {
                case "caso":
                    {
                        Form topo;
                        // Closes every form left over from the previous case, one at a time,
                        // re-querying TbTopo(true) after each close because closing one form can
                        // expose another.
                        while ((topo = TbTopo(true)) != null)
                        {
                            Tb("SOBRA do caso anterior: '" + topo.Text + "' (" + topo.GetType().Name + ") fechado");
                            // A form created on another thread must be closed on that thread, so
                            // the Close call is marshalled through Invoke when InvokeRequired is
                            // set.
                            if (topo.InvokeRequired)
                            {
                                topo.Invoke((System.Windows.Forms.MethodInvoker)delegate
                                {
                                    topo.Close();
                                });
                            }
                            else
                            {
                                topo.Close();
                            }
                            await TbEsperar(1500);
                            // If the same instance is still on top after the 1.5 s wait, the form
                            // stayed open; breaking here keeps the loop from retrying it forever.
                            if (object.ReferenceEquals(TbTopo(true), topo))
                            {
                                break;
                            }
                        }
                        // The case name set here becomes the prefix of every screenshot file
                        // written by "tela", "telatela", "telanativa" and "telaform" until the
                        // next "caso".
                        _tbCaso = arg;
                        TbVigiaForms.N = 0;
                        // This count is the baseline that "nuvens" subtracts to report new clouds,
                        // so it reflects the drawing that is active when the case starts.
                        _tbNuvensNoCaso = TbContarNuvens(doc.Database);
                        T3Vigia.Zerar();
                        Tb("CASO " + arg);
                        // Writing the banner is wrapped in an empty catch, so an editor that
                        // cannot take output never aborts the case setup.
                        try
                        {
                            doc.Editor.WriteMessage("\n=== CASO " + arg + " ===\n");
                        }
                        catch
                        {
                        }
                        break;
                    }
                case "enviar":
                    // SendStringToExecute only queues the text to run when the host is idle, with
                    // activate true, wrapUpInactiveDoc false and echoCommand false. The 400 ms
                    // wait does not prove the command finished; "ativo", "livre" or "tarefa" can
                    // wait for that.
                    doc.SendStringToExecute(TbTexto(arg), true, false, false);
                    await TbEsperar(400);
                    break;
                case "cmd":
                    await TbCmd(TbTexto(arg));
                    break;
                case "form":
                    {
                        // When the last word parses as an integer it is the timeout. For example,
                        // "Exportar nuvem 20000" waits up to 20000 ms for a form titled by
                        // "Exportar nuvem", while "Exportar" waits the default 15000 ms. A lone
                        // number such as "5000" has a single word, so it is used as the title.
                        string[] k = arg.Split(' ');
                        int timeout = 15000;
                        string titulo = arg;
                        if (k.Length > 1 && int.TryParse(k[k.Length - 1], out int lido))
                        {
                            timeout = lido;
                            titulo = string.Join(" ", k.Take(k.Length - 1));
                        }
                        Stopwatch sw = Stopwatch.StartNew();
                        Form form = null;
                        // Polls TbForm every 100 ms. The elapsed check comes first, so once the
                        // time is up form keeps its last value, which is null.
                        while (sw.ElapsedMilliseconds < timeout && (form = TbForm(titulo)) == null)
                        {
                            await TbEsperar(100);
                        }
                        Tb((form == null) ? ("form '" + titulo + "' NAO apareceu em " + timeout + " ms") : ("form '" + form.Text + "' em " + sw.ElapsedMilliseconds + " ms"));
                        // The extra 600 ms wait runs whether or not the form appeared.
                        await TbEsperar(600);
                        break;
                    }
                case "clicar":
                    {
                        Form form = TbTopo(false);
                        // Matches the first control whose Text contains arg, using an ordinal,
                        // case-sensitive Contains. Controls with null Text never match.
                        Control alvo = ((form != null) ? TbAchar(form, (Control c) => c.Text?.Contains(arg) ?? false) : null);
                        Stopwatch sw = Stopwatch.StartNew();
                        // A matched but disabled control is polled every 250 ms for up to 15 s.
                        // The same control reference is kept, so a form rebuilt in the meantime is
                        // not searched again.
                        while (alvo != null && !alvo.Enabled && sw.ElapsedMilliseconds < 15000)
                        {
                            await TbEsperar(250);
                        }
                        Tb((alvo != null) ? ("clicar '" + arg + "' (" + alvo.GetType().Name + ((!alvo.Enabled) ? ", DESABILITADO" : "") + ")") : ("clicar '" + arg + "': controle NAO achado" + ((form != null) ? (" em '" + form.Text + "'") : " (sem formulario)")));
                        if (alvo != null && alvo.Enabled)
                        {
                            // A Button is clicked through PerformClick. Any other control has its
                            // protected OnClick invoked by reflection, which raises its Click
                            // handlers without a real mouse event.
                            if (alvo is Button b)
                            {
                                b.PerformClick();
                            }
                            else
                            {
                                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(alvo, new object[1] { EventArgs.Empty });
                            }
                        }
                        await TbEsperar(800);
                        break;
                    }
                case "marcar":
                    {
                        Form form = TbTopo(false);
                        Control alvo = ((form != null) ? TbAchar(form, (Control c) => c.Text?.Contains(arg) ?? false) : null);
                        // A CheckBox is toggled, not forced on, so marking the same box twice
                        // restores it. A RadioButton is always set to checked.
                        if (alvo is CheckBox cb)
                        {
                            cb.Checked = !cb.Checked;
                        }
                        else if (alvo is RadioButton rb)
                        {
                            rb.Checked = true;
                        }
                        // "ok" only means some control matched. A match that is neither a CheckBox
                        // nor a RadioButton is left unchanged.
                        Tb("marcar '" + arg + "': " + ((alvo != null) ? "ok" : "NAO achado"));
                        await TbEsperar(300);
                        break;
                    }
                case "valor":
                    {
                        // arg must contain '=' and is split at the first one. For example,
                        // "Altura=2.5" gives rot "Altura" and valor "2.5", and any later '=' stays
                        // inside the value.
                        int igual = arg.IndexOf('=');
                        string rot = arg.Substring(0, igual);
                        string valor = arg.Substring(igual + 1);
                        Form form = TbTopo(false);
                        Control rotulo = ((form != null) ? TbAchar(form, (Control c) => c.Text?.Contains(rot) ?? false) : null);
                        Control campo = null;
                        if (rotulo != null)
                        {
                            // Location is relative to the label's own parent, so it is converted
                            // to screen coordinates and back into form client coordinates to match
                            // the fields measured below.
                            Point pr = form.PointToClient(rotulo.Parent.PointToScreen(rotulo.Location));
                            // Picks the visible input nearest the label by Manhattan distance.
                            // Controls 40 px wide or less are left out. Left and Top are relative
                            // to each control's own parent, so each field's position is also
                            // converted into form client coordinates.
                            campo = (from c in TbTodos(form)
                                     where c.Visible && c.Width > 40 && (c is NumericUpDown || c is TextBox || c is ComboBox)
                                     let pc = form.PointToClient(c.Parent.PointToScreen(c.Location))
                                     orderby Math.Abs(pc.X - pr.X) + Math.Abs(pc.Y - pr.Y)
                                     select c).FirstOrDefault();
                        }
                        if (campo is NumericUpDown num)
                        {
                            // Parsed with the invariant culture, so decimals use a dot, as in
                            // "2.5". A value outside the control's Minimum and Maximum makes the
                            // Value setter throw.
                            num.Value = decimal.Parse(valor, CultureInfo.InvariantCulture);
                        }
                        else if (campo is ComboBox co && co.DropDownStyle == ComboBoxStyle.DropDownList)
                        {
                            int ix = co.FindStringExact(valor);
                            if (ix < 0)
                            {
                                ix = co.FindString(valor);
                            }
                            if (ix >= 0)
                            {
                                co.SelectedIndex = ix;
                            }
                        }
                        else if (campo != null)
                        {
                            // TextBoxes and editable combos take the value as plain Text.
                            campo.Text = valor;
                        }
                        Tb("valor '" + rot + "' = '" + valor + "': " + ((campo != null) ? (campo.GetType().Name + " ok") : "campo NAO achado"));
                        await TbEsperar(300);
                        break;
                    }
                case "lista":
                    {
                        int i = int.Parse(arg);
                        Form form = TbTopo(false);
                        // Takes the first visible control wider than 40 px without filtering by
                        // type, so the list has to be the first such control TbAchar reaches. An
                        // index past the item count changes nothing, but the message still names
                        // the control type.
                        Control alvo = ((form != null) ? TbAchar(form, (Control c) => c.Visible && c.Width > 40) : null);
                        if (alvo is ListBox lb && lb.Items.Count > i)
                        {
                            lb.SelectedIndex = i;
                        }
                        else if (alvo is ComboBox co && co.Items.Count > i)
                        {
                            co.SelectedIndex = i;
                        }
                        else if (alvo is ListView lsv && lsv.Items.Count > i)
                        {
                            lsv.Items[i].Selected = true;
                            lsv.Items[i].Focused = true;
                        }
                        else if (alvo is DataGridView gv && gv.Rows.Count > i)
                        {
                            // Selects a row by making its first visible cell current. First throws
                            // if row i has no visible cell.
                            gv.CurrentCell = gv.Rows[i].Cells.Cast<DataGridViewCell>().First((DataGridViewCell c) => c.Visible);
                        }
                        Tb("lista " + i + ": " + ((alvo != null) ? alvo.GetType().Name : "NAO achada"));
                        await TbEsperar(500);
                        break;
                    }
                case "listatexto":
                    {
                        Form form = TbTopo(false);
                        Control alvo = ((form != null) ? TbAchar(form, (Control c) => c.Visible && c.Width > 40 && (c is ListBox || c is ComboBox || c is ListView)) : null);
                        int ix = -1;
                        // Two matching passes: exact equality first, then a case-insensitive
                        // substring match. Both loops stop once ix is set, so an exact match
                        // anywhere beats an earlier partial one. For example, with items "Ipê
                        // amarelo" and "Ipê" and arg "Ipê", the first pass already picks index 1.
                        Func<string, bool>[] escolhas = new Func<string, bool>[2] { (string s2) => s2 == arg, (string s2) => s2.IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0 };
                        if (alvo is ListView lsv)
                        {
                            foreach (Func<string, bool> test in escolhas)
                            {
                                for (int j = 0; j < lsv.Items.Count && ix < 0; j++)
                                {
                                    // A ListView row matches on its Text or on all its subitem
                                    // texts joined by spaces. In WinForms the first subitem
                                    // carries the item's own text.
                                    if (!test(lsv.Items[j].Text ?? "") && !test(string.Join(" ", lsv.Items[j].SubItems.Cast<ListViewItem.ListViewSubItem>().Select((ListViewItem.ListViewSubItem s2) => s2.Text))))
                                    {
                                        continue;
                                    }
                                    ix = j;
                                }
                            }
                            if (ix >= 0)
                            {
                                // The old selection is cleared first, so with multi-select only
                                // the found row ends up selected; EnsureVisible then scrolls to
                                // it.
                                lsv.SelectedItems.Clear();
                                lsv.Items[ix].Selected = true;
                                lsv.Items[ix].Focused = true;
                                lsv.EnsureVisible(ix);
                            }
                        }
                        else if (alvo is ListBox lb)
                        {
                            foreach (Func<string, bool> test in escolhas)
                            {
                                for (int j = 0; j < lb.Items.Count && ix < 0; j++)
                                {
                                    if (test(lb.Items[j]?.ToString() ?? ""))
                                    {
                                        ix = j;
                                    }
                                }
                            }
                            if (ix >= 0)
                            {
                                lb.SelectedIndex = ix;
                            }
                        }
                        Tb("listatexto '" + arg + "': " + ((alvo != null) ? ((ix >= 0) ? ("item " + ix) : "item NAO achado") : "lista NAO achada"));
                        await TbEsperar(500);
                        break;
                    }
                case "itens":
                    {
                        Form form = TbTopo(false);
                        // Every visible ListBox or ListView in the top form is dumped, in the
                        // order TbTodos yields them. Without a form the list is empty and the
                        // message shows an empty title.
                        List<Control> listas = ((form != null) ? TbTodos(form).Where((Control c) => (c is ListBox || c is ListView) && c.Visible).ToList() : new List<Control>());
                        foreach (Control lista in listas)
                        {
                            // The cast to ListBox holds because the filter above admits only
                            // ListBox or ListView, and null items become empty strings.
                            IEnumerable<string> textos = ((lista is ListView lv) ? lv.Items.Cast<ListViewItem>().Select((ListViewItem v) => v.Text) : ((ListBox)lista).Items.Cast<object>().Select((object v) => v?.ToString()));
                            List<string> itens = textos.Select((string s2) => s2 ?? "").ToList();
                            Tb("ITENS " + lista.GetType().Name + " " + itens.Count + ": " + string.Join(" || ", itens));
                        }
                        if (listas.Count == 0)
                        {
                            Tb("ITENS: nenhuma lista em '" + ((Control)form)?.Text + "'");
                        }
                        break;
                    }
                case "checar":
                    {
                        // Only checks and never unchecks. On a ListView, setting Checked has a
                        // visible effect only when the control shows check boxes.
                        int ic = int.Parse(arg);
                        Form form = TbTopo(false);
                        // Uses the same first-visible-control-wider-than-40-px rule as "lista", so
                        // the checkable list has to come first.
                        Control alvo = ((form != null) ? TbAchar(form, (Control c) => c.Visible && c.Width > 40) : null);
                        string nome = null;
                        if (alvo is ListView lsv && lsv.Items.Count > ic)
                        {
                            lsv.Items[ic].Checked = true;
                            nome = lsv.Items[ic].Text;
                        }
                        else if (alvo is CheckedListBox clb && clb.Items.Count > ic)
                        {
                            clb.SetItemChecked(ic, true);
                            nome = clb.Items[ic].ToString();
                        }
                        Tb("checar " + ic + ": " + (nome ?? "NAO achado"));
                        await TbEsperar(400);
                        break;
                    }
                case "arquivo":
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        IntPtr caixa = IntPtr.Zero;
                        // Waits up to 15 s, polling every 200 ms, for the native window
                        // TbNativa(null) returns.
                        while (sw.ElapsedMilliseconds < 15000 && (caixa = TbNativa(null)) == IntPtr.Zero)
                        {
                            await TbEsperar(200);
                        }
                        if (caixa == IntPtr.Zero)
                        {
                            Tb("arquivo: janela nativa NAO apareceu");
                            break;
                        }
                        IntPtr edFile = IntPtr.Zero;
                        // Looks for a child window of class "Edit". The callback keeps the first
                        // match and returns false to end the walk.
                        TbEnumFilhas(caixa, delegate (IntPtr w, IntPtr l)
                        {
                            if (TbClasseJanela(w) == "Edit")
                            {
                                edFile = w;
                                return false;
                            }
                            return true;
                        }, IntPtr.Zero);
                        // With no Edit child, a child whose class starts with "SysTreeView" marks
                        // a folder-style dialog. A window with neither kind of child is reported
                        // and left alone.
                        if (edFile == IntPtr.Zero)
                        {
                            bool haArvore = false;
                            TbEnumFilhas(caixa, delegate (IntPtr w, IntPtr l)
                            {
                                if (TbClasseJanela(w).StartsWith("SysTreeView"))
                                {
                                    haArvore = true;
                                }
                                return !haArvore;
                            }, IntPtr.Zero);
                            if (!haArvore)
                            {
                                Tb("arquivo: campo NAO achado em '" + TbTituloJanela(caixa) + "'");
                                break;
                            }
                            // An existing directory in arg is used as is; otherwise its parent
                            // path is used. For example, a path ending in "dados\a.e57" gives the
                            // path ending in "dados".
                            string pasta = (Directory.Exists(arg) ? arg : Path.GetDirectoryName(arg));
                            TbSetText(caixa, 1127, 1, pasta);
                            await TbEsperar(600);
                            TbPostMessage(caixa, 273, 1, IntPtr.Zero);
                            Tb("arquivo (pasta) '" + pasta + "' em '" + TbTituloJanela(caixa) + "'");
                            await TbEsperar(1500);
                        }
                        else
                        {
                            // The path goes into the Edit child, and then the same message and
                            // argument as in the folder branch are posted to the dialog itself.
                            TbSetText(edFile, 12, IntPtr.Zero, arg);
                            await TbEsperar(300);
                            TbPostMessage(caixa, 273, 1, IntPtr.Zero);
                            Tb("arquivo '" + arg + "' em '" + TbTituloJanela(caixa) + "'");
                            await TbEsperar(1500);
                            // If the same native window is still on top after 1.5 s, the message
                            // is posted a second time.
                            if (TbNativa(null) == caixa)
                            {
                                TbPostMessage(caixa, 273, 1, IntPtr.Zero);
                                await TbEsperar(1000);
                            }
                            // A native window found with "Confirmar" gets two messages with
                            // argument 6, and the message records this as replacing the existing
                            // file.
                            IntPtr confirmar = TbNativa("Confirmar");
                            if (confirmar != IntPtr.Zero)
                            {
                                TbPostMessage(confirmar, 1126, 6, IntPtr.Zero);
                                TbPostMessage(confirmar, 273, 6, IntPtr.Zero);
                                Tb("arquivo: substituir o existente ('" + TbTituloJanela(confirmar) + "')");
                                await TbEsperar(1000);
                            }
                        }
                        break;
                    }
                case "fechar":
                    {
                        // Closes whatever TbTopo(false) returns; with no form, only the message is
                        // written.
                        Form f = TbTopo(false);
                        Tb("fechar '" + (((f != null) ? f.Text : null) ?? "(nenhum)") + "'");
                        f?.Close();
                        await TbEsperar(800);
                        break;
                    }
                case "esc":
                    {
                        // A native window takes priority: it receives message 273 with argument 2
                        // instead of a key press.
                        IntPtr w4 = TbNativa(null);
                        if (w4 != IntPtr.Zero)
                        {
                            TbPostMessage(w4, 273, 2, IntPtr.Zero);
                            Tb("esc (janela nativa '" + TbTituloJanela(w4) + "')");
                            await TbEsperar(1000);
                        }
                        else
                        {
                            Form alvo = TbTopo(false);
                            // The key goes to whichever window has focus, so the top form, or the
                            // CAD main window when there is none, is brought forward first and
                            // given 150 ms to activate.
                            NvTrazerParaFrente(((Control)(object)alvo)?.Handle ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle);
                            await TbEsperar(150);
                            // Two entries, key code 27 pressed and then released with the TeSobe
                            // flag, are sent in one NvSendInput call with the marshalled size of
                            // NvEntrada.
                            NvEntrada tecla = new NvEntrada
                            {
                                Tipo = 1,
                                U = new NvUniao
                                {
                                    K = new NvTecla
                                    {
                                        Vk = 27
                                    }
                                }
                            };
                            NvEntrada soltar = new NvEntrada
                            {
                                Tipo = 1,
                                U = new NvUniao
                                {
                                    K = new NvTecla
                                    {
                                        Vk = 27,
                                        Flags = TeSobe
                                    }
                                }
                            };
                            NvSendInput(2u, new NvEntrada[2] { tecla, soltar }, Marshal.SizeOf(typeof(NvEntrada)));
                            Tb("esc" + ((alvo != null) ? (" (no formulario '" + alvo.Text + "')") : ""));
                            await TbEsperar(800);
                        }
                        break;
                    }
                case "livre":
                    {
                        // An empty arg means a 20000 ms limit. The wait ends once no command is
                        // running, TbTopo(true) is null and no native window is found, polling
                        // every 100 ms.
                        int limite = ((arg.Length > 0) ? int.Parse(arg) : 20000);
                        Stopwatch swLivre = Stopwatch.StartNew();
                        while (swLivre.ElapsedMilliseconds < limite && (!string.IsNullOrEmpty(doc.CommandInProgress) || TbTopo(true) != null || TbNativa(null) != IntPtr.Zero))
                        {
                            await TbEsperar(100);
                        }
                        Form aberto = TbTopo(true);
                        IntPtr nativa = TbNativa(null);
                        // After the wait, the three conditions are checked once more, so the
                        // verdict reflects the state at the moment of reporting.
                        bool livre = string.IsNullOrEmpty(doc.CommandInProgress) && aberto == null && nativa == IntPtr.Zero;
                        Tb("LIVRE " + (livre ? "ok" : "NAO") + " em " + swLivre.ElapsedMilliseconds + " ms cmd='" + doc.CommandInProgress + "'" + ((aberto == null) ? "" : (" form='" + aberto.Text + "'")) + ((nativa == IntPtr.Zero) ? "" : (" nativa='" + TbTituloJanela(nativa) + "'")) + " " + T3Vigia.Texto());
                        break;
                    }
                case "desenho":
                    {
                        // Splits at the first space only. A second part equal to "semsc" saves the
                        // current database to the path and reopens it; any other form goes through
                        // T3PrepararDesenho.
                        string[] partesDes = arg.Split(new char[] { ' ' }, 2);
                        if (partesDes.Length > 1 && partesDes[1] == "semsc")
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(partesDes[0]));
                            // SaveAs needs the document lock. The saved copy is then opened
                            // read-write and made the active document.
                            using (DocumentLock trava = doc.LockDocument())
                            {
                                doc.Database.SaveAs(partesDes[0], DwgVersion.AC1032);
                            }
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, partesDes[0], false);
                            await TbEsperar(1500);
                        }
                        else
                        {
                            // While _tbContexto is current, the continuation after the await is
                            // posted to it. The finally installs the instance from
                            // TbContexto.Instalar whether or not the preparation throws.
                            SynchronizationContext.SetSynchronizationContext(_tbContexto);
                            try
                            {
                                await T3PrepararDesenho(partesDes[0], new GeorefTransform
                                {
                                    Epsg = 31982
                                });
                            }
                            finally
                            {
                                SynchronizationContext.SetSynchronizationContext(TbContexto.Instalar());
                            }
                        }
                        // MdiActiveDocument is read again because the step may have switched
                        // documents.
                        Tb("desenho " + Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name);
                        break;
                    }
                case "foto":
                    {
                        // "no timeout" with both parts optional: bubble 0 and 180000 ms by
                        // default. For example, "3 60000" opens bubble 3 and waits up to 60 s.
                        string[] fa = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        int no = ((fa.Length == 0) ? 0 : int.Parse(fa[0]));
                        int timeoutFoto = ((fa.Length > 1) ? int.Parse(fa[1]) : 180000);
                        // Needs the data folder of bubbles loaded earlier; without it the step
                        // ends here with a message.
                        if (Comandos._dataAtual == null)
                        {
                            Tb("FOTO sem bolhas carregadas (rode GMBUBBLES antes)");
                            break;
                        }
                        PaletaBolhas.Mostrar(Comandos._e57Atual, Comandos._dataAtual, Comandos._viewerAtual, no);
                        Stopwatch fotoSw = Stopwatch.StartNew();
                        string estado = null;
                        // Every second the palette's page state is read through TesteJs. The check
                        // is a plain substring test on the returned JSON text, so it needs exactly
                        // "temNUV":true with no space. On timeout the step still goes on to the
                        // measurement.
                        while (fotoSw.ElapsedMilliseconds < timeoutFoto)
                        {
                            await TbEsperar(1000);
                            estado = await PaletaBolhas.TesteJs("window.__gm ? window.__gm.estado() : null");
                            if (estado != null && estado.Contains("\"temNUV\":true"))
                            {
                                break;
                            }
                        }
                        string arqBin = Path.Combine(Comandos._dataAtual, "cloud_" + no + ".bin");
                        Tb("FOTO bolha " + no + " em " + fotoSw.ElapsedMilliseconds + " ms: estado=" + estado + " cloud_" + no + ".bin=" + (File.Exists(arqBin) ? (new FileInfo(arqBin).Length + " bytes") : "AUSENTE"));
                        // The script samples up to 40 indices k = floor(n * frac(t * 0.618034));
                        // for n = 1000, t = 1 gives 618 and t = 2 gives 236. A is the first sample
                        // that maps to a 3D point, and B is the first later one more than 0.5 away
                        // from A. Without such a B, the point NUV.org is used and the result is
                        // flagged ate_olho. Failures come back as an object with erro.
                        string med = await PaletaBolhas.TesteJs("(function(){try{if(typeof NUV==='undefined'||!NUV)return {erro:'sem NUV'};var n=NUV.col.length,A=null,B=null,ka=-1;for(var t=0;t<40&&!B;t++){var k=Math.floor(n*((t*0.618034)%1));var q=__gm.pontoNoPixel(NUV.col[k],NUV.row[k]);if(!q)continue;if(!A){A=q;ka=k;continue;}if(Math.hypot(q.x-A.x,q.y-A.y,q.z-A.z)>0.5)B=q;}if(!A)return {erro:'nenhum pixel com ponto 3D',n:n};if(!B)B={x:NUV.org[0],y:NUV.org[1],z:NUV.org[2],olho:true};return {a:[A.x,A.y,A.z],b:[B.x,B.y,B.z],d:Math.hypot(B.x-A.x,B.y-A.y,B.z-A.z),ate_olho:!!B.olho,range:A.range};}catch(e){return {erro:String(e)};}})()");
                        Tb("FOTO medicao " + med);
                        // Only a JSON object without an "erro" key is saved. Points a and b become
                        // a "linha" geometry in a "salvar" message, and the distance d is printed
                        // with three decimals.
                        if (med != null && med.StartsWith("{") && !med.Contains("\"erro\""))
                        {
                            Newtonsoft.Json.Linq.JObject o = Newtonsoft.Json.Linq.JObject.Parse(med);
                            Newtonsoft.Json.Linq.JObject msgMed = new Newtonsoft.Json.Linq.JObject();
                            msgMed["tipo"] = "salvar";
                            msgMed["geo"] = "linha";
                            msgMed["pontos"] = new Newtonsoft.Json.Linq.JArray(o["a"], o["b"]);
                            PaletaBolhas.TesteSalvar(msgMed);
                            Tb("FOTO medicao salva no desenho: " + ((double)o["d"]).ToString("0.000", CultureInfo.InvariantCulture) + " m");
                        }
                        // The palette is closed after 1.5 s on every path that reaches here,
                        // including a failed measurement.
                        await TbEsperar(1500);
                        PaletaBolhas.TesteFechar();
                        break;
                    }
                case "semjanela":
                    {
                        string[] ta = arg.Split(' ', StringSplitOptions.None);
                        int tSem = 600000;
                        string tTit = arg;
                        // A trailing integer is the timeout, and the title is everything before
                        // the last space. For example, "Processando 30000" waits up to 30 s for
                        // the "Processando" window to go, while a bare title waits 600000 ms.
                        if (ta.Length > 1 && int.TryParse(ta[ta.Length - 1], out var tVezes))
                        {
                            tSem = tVezes;
                            tTit = arg.Substring(0, arg.LastIndexOf(' '));
                        }
                        Stopwatch swSem = Stopwatch.StartNew();
                        string achado = null;
                        // The first 1 s wait gives the window time to appear before its absence
                        // counts as closed.
                        await TbEsperar(1000);
                        while (swSem.ElapsedMilliseconds < tSem)
                        {
                            achado = null;
                            // OpenForms is copied before iterating because forms can open or close
                            // during the loop. The per-form try also skips forms that fail on
                            // access mid-check.
                            Form[] telas = System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray();
                            foreach (Form tela in telas)
                            {
                                try
                                {
                                    // Modal and hidden forms are ignored, and the title match is
                                    // case-insensitive. The loop ends as soon as no matching form
                                    // remains.
                                    if (!tela.IsDisposed && tela.Visible && !tela.Modal && tela.Text.IndexOf(tTit, StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        achado = tela.Text;
                                        break;
                                    }
                                }
                                catch
                                {
                                }
                            }
                            if (achado == null)
                            {
                                break;
                            }
                            await TbEsperar(500);
                        }
                        Tb("semjanela '" + tTit + "': " + ((achado != null) ? ("NAO fechou em " + tSem + " ms ('" + achado + "')") : ("fechada em " + swSem.ElapsedMilliseconds + " ms")));
                        break;
                    }
                case "cancelar":
                    {
                        ProgressoTarefa prog = ProgressoTarefa.Atual;
                        Tb("cancelar: " + ((prog != null) ? ("'" + prog.Titulo + "'") : "NAO ha tarefa em andamento"));
                        // Cancels only the task ProgressoTarefa.Atual returns at this moment; with
                        // none, only the message is written.
                        prog?.Cancelar();
                        await TbEsperar(500);
                        break;
                    }
                case "gc":
                    {
                        Stopwatch swGc = Stopwatch.StartNew();
                        // The second Collect reclaims objects whose finalizers ran during
                        // WaitForPendingFinalizers.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                        Tb("gc em " + swGc.ElapsedMilliseconds + " ms");
                        break;
                    }
                case "telanativa":
                    {
                        Stopwatch swN = Stopwatch.StartNew();
                        IntPtr win = IntPtr.Zero;
                        // Same 15 s wait for a native window as in "arquivo", followed by 1.2 s
                        // before capturing.
                        while (swN.ElapsedMilliseconds < 15000 && (win = TbNativa(null)) == IntPtr.Zero)
                        {
                            await TbEsperar(200);
                        }
                        if (win == IntPtr.Zero)
                        {
                            Tb("telanativa: janela nativa NAO apareceu");
                            break;
                        }
                        await TbEsperar(1200);
                        TbEnumFilhas(win, (IntPtr _, IntPtr _) => true, IntPtr.Zero);
                        string caminhoN = Path.Combine(_tbPasta, _tbCaso + "-" + arg + ".png");
                        try
                        {
                            TbGetWindowRect(win, out var rN);
                            // CopyFromScreen grabs the screen pixels inside the window rectangle,
                            // so anything overlapping the window is captured too. The file is
                            // named from the case and arg, as "<caso>-<arg>.png" in _tbPasta.
                            Rectangle area = Rectangle.FromLTRB(rN.L, rN.T, rN.R, rN.B);
                            using Bitmap bN = new Bitmap(area.Width, area.Height);
                            using (Graphics g = Graphics.FromImage(bN))
                            {
                                g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                            }
                            bN.Save(caminhoN, ImageFormat.Png);
                            Tb("telanativa '" + TbTituloJanela(win) + "' " + caminhoN);
                        }
                        catch (Exception ex)
                        {
                            Tb("telanativa falhou: " + ex.Message);
                        }
                        break;
                    }
                case "telatela":
                    {
                        string caminho = Path.Combine(_tbPasta, _tbCaso + "-" + arg + ".png");
                        try
                        {
                            Rectangle area = Screen.FromHandle(Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle).Bounds;
                            TbGetWindowRect(Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle, out var rJanela);
                            // The capture is the part of the main window on the screen that holds
                            // it, so areas spilling onto another monitor are cut off. An empty
                            // intersection makes the Bitmap constructor throw, and the catch
                            // reports it.
                            Rectangle quadro = Rectangle.Intersect(area, Rectangle.FromLTRB(rJanela.L, rJanela.T, rJanela.R, rJanela.B));
                            using Bitmap bmp = new Bitmap(quadro.Width, quadro.Height);
                            using (Graphics g = Graphics.FromImage(bmp))
                            {
                                g.CopyFromScreen(quadro.Location, Point.Empty, quadro.Size);
                            }
                            bmp.Save(caminho, ImageFormat.Png);
                            Tb("telatela " + caminho);
                        }
                        catch (Exception ex)
                        {
                            Tb("telatela falhou: " + ex.Message);
                        }
                        break;
                    }
                case "telaform":
                    {
                        Form f = TbTopo(false);
                        if (f == null)
                        {
                            Tb("telaform: sem formulario");
                            break;
                        }
                        string caminho = Path.Combine(_tbPasta, _tbCaso + "-" + arg + ".png");
                        try
                        {
                            using Bitmap b = FotoJanela(f.Handle);
                            b.Save(caminho, ImageFormat.Png);
                            Tb("telaform '" + f.Text + "' " + caminho);
                        }
                        catch (Exception ex)
                        {
                            Tb("telaform falhou: " + ex.Message);
                        }
                        break;
                    }
                case "nuvens":
                    {
                        // An empty arg means a 600000 ms limit. qtd is the baseline set by "caso"
                        // or by the previous "nuvens".
                        int tn = ((arg.Length == 0) ? 600000 : int.Parse(arg));
                        int qtd = _tbNuvensNoCaso;
                        Stopwatch swn = Stopwatch.StartNew();
                        int ult = -1;
                        long mudou = 0L;
                        while (swn.ElapsedMilliseconds < tn)
                        {
                            await TbEsperar(500);
                            // An "Inserir a nuvem" question is answered by clicking the first
                            // button whose text contains "Usar".
                            Form msg = TbForm("Inserir a nuvem");
                            if (msg != null && msg.Visible)
                            {
                                Tb("PERGUNTA 'Inserir a nuvem' apareceu em " + swn.ElapsedMilliseconds + " ms");
                                (TbAchar(msg, (Control c) => c is Button && c.Text.Contains("Usar")) as Button)?.PerformClick();
                                await TbEsperar(800);
                            }
                            Form[] telas = System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray();
                            foreach (Form tela in telas)
                            {
                                // Visible modal forms of type JanelaMensagem have their texts
                                // written out and are dismissed by clicking their first visible
                                // button, so they cannot stall the wait.
                                if (tela.Visible && tela.Modal && tela.GetType().Name == "JanelaMensagem")
                                {
                                    Tb("MENSAGEM '" + tela.Text + "': " + string.Join(" | ", from c in TbTodos(tela)
                                                                                                         where c.Visible && !string.IsNullOrEmpty(c.Text)
                                                                                                         select c.Text));
                                    Button fechar = TbTodos(tela).OfType<Button>().FirstOrDefault((Button b) => b.Visible);
                                    if (fechar != null)
                                    {
                                        fechar.PerformClick();
                                    }
                                    await TbEsperar(800);
                                }
                            }
                            int atual = TbContarNuvens(doc.Database);
                            // Idle means no command is running, there is no unfinished task, and
                            // TbTopo(true) is null. A change in the count, or any non-idle poll,
                            // restarts the quiet timer.
                            bool ociosoN = string.IsNullOrEmpty(doc.CommandInProgress) && (ProgressoTarefa.Atual == null || ProgressoTarefa.Atual.Terminou) && TbTopo(true) == null;
                            if (atual != ult || !ociosoN)
                            {
                                ult = atual;
                                mudou = swn.ElapsedMilliseconds;
                            }
                            else if ((atual > qtd && swn.ElapsedMilliseconds - mudou >= 8000) || (atual <= qtd && swn.ElapsedMilliseconds - mudou >= 60000))
                            {
                                break;
                            }
                        }
                        int aAtual = TbContarNuvens(doc.Database);
                        // The reported seconds are the elapsed time minus the quiet window for the
                        // same condition, clamped at 0. In the example above, 48.5 s gives 40 s.
                        Tb("NUVENS " + (aAtual - qtd) + " nova(s) em " + Math.Max(0L, (swn.ElapsedMilliseconds - ((aAtual > qtd) ? 8000 : 60000)) / 1000) + " s" + ((swn.ElapsedMilliseconds < tn) ? "" : " (TEMPO ESGOTADO)") + ((TbTopo(true) == null) ? "" : (" — formulario aberto: '" + TbTopo(true).Text + "'")));
                        // The baseline moves to the current count, so a later "nuvens" in the same
                        // case counts only clouds added after this one.
                        _tbNuvensNoCaso = aAtual;
                        break;
                    }
                case "contar":
                    {
                        Database db = doc.Database;
                        SortedDictionary<string, int> cont = new SortedDictionary<string, int>();
                        // A read-only OpenCloseTransaction is aborted after counting, so nothing
                        // in the database changes.
                        using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                        {
                            foreach (ObjectId objectId in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                            {
                                Entity ent = (Entity)tr.GetObject(objectId, OpenMode.ForRead);
                                // Keys are "Type@Layer" in a sorted dictionary, so the output is
                                // stable across runs. For example, three lines on layer 0 and 100
                                // points give "DBPoint@...=100, Line@0=3" with a total of 103.
                                string chave = ent.GetType().Name + "@" + ent.Layer;
                                cont[chave] = (cont.TryGetValue(chave, out var n) ? n : 0) + 1;
                            }
                            tr.Abort();
                        }
                        Tb("CONTAGEM " + ((arg.Length == 0) ? "" : (arg + " ")) + cont.Values.Sum() + " entidades: " + string.Join(", ", from kv in cont
                                                                                                                                          select kv.Key + "=" + kv.Value));
                        break;
                    }
                case "combo":
                    {
                        // arg must contain '='. The prefix selects the first ComboBox whose
                        // current Text starts with it, and the rest is searched case-insensitively
                        // as a substring of the items. For example, "Esp=ipe" picks the combo
                        // showing "Espécie..." and its first item containing "ipe".
                        int igual = arg.IndexOf('=');
                        string ini = arg.Substring(0, igual);
                        string texto = arg.Substring(igual + 1);
                        Form f = TbTopo(false);
                        ComboBox cb = ((f != null) ? (from c in TbTodos(f).OfType<ComboBox>()
                                                       where c.Text.StartsWith(ini)
                                                       select c).FirstOrDefault() : null);
                        int ix = -1;
                        if (cb != null)
                        {
                            for (int o = 0; o < cb.Items.Count && ix < 0; o++)
                            {
                                if ((cb.Items[o]?.ToString() ?? "").IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    ix = o;
                                }
                            }
                        }
                        if (ix >= 0)
                        {
                            cb.SelectedIndex = ix;
                        }
                        Tb("combo '" + ini + "' = '" + texto + "': " + ((cb != null) ? ((ix >= 0) ? ("item " + ix + " '" + cb.Items[ix]?.ToString() + "'") : "item NAO achado") : "lista NAO achada"));
                        await TbEsperar(500);
                        break;
                    }
                case "texto":
                    {
                        Form f = TbTopo(false);
                        // Lists every control in the top form whose Text contains arg, as an
                        // ordinal, case-sensitive match, each shown with its type name.
                        List<string> campos = ((f != null) ? TbTodos(f).Where((Control c) => !string.IsNullOrEmpty(c.Text) && c.Text.Contains(arg)).Select((Control c) => c.GetType().Name + ": " + c.Text).ToList() : new List<string>());
                        Tb("TEXTO '" + arg + "': " + ((campos.Count != 0) ? string.Join(" || ", campos) : "NAO achado"));
                        break;
                    }
                case "fichas":
                    {
                        Database db = doc.Database;
                        List<string> dump = new List<string>();
                        using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                        {
                            foreach (ObjectId objectId in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                            {
                                // Only block references are read, and those for which
                                // FichaPlanta.Ler returns null are skipped.
                                BlockReference br = tr.GetObject(objectId, OpenMode.ForRead) as BlockReference;
                                if (br == null)
                                {
                                    continue;
                                }
                                FichaPlanta ficha = FichaPlanta.Ler(br);
                                if (ficha != null)
                                {
                                    // Height has one decimal, Z is rounded to whole units,
                                    // fid@municipality appears only when Fid has a value, and null
                                    // warnings show as "-".
                                    dump.Add(ficha.Especie + " [" + ficha.NomeComum + " / " + ficha.NomeCientifico + " / " + ficha.Origem + " / " + ficha.Familia + "] ficha_rs=" + ficha.FichaRs + " modelo=" + ficha.Modelo + " alt=" + ficha.Altura(br).ToString("0.0", CultureInfo.InvariantCulture) + " z=" + br.Position.Z.ToString("0", CultureInfo.InvariantCulture) + ((!ficha.Fid.HasValue) ? "" : (" fid=" + ficha.Fid + "@" + ficha.Municipio)) + " avisos=" + (ficha.Avisos ?? "-"));
                                }
                            }
                            tr.Abort();
                        }
                        // The count is written before the individual lines, so the whole dump can
                        // be checked against it.
                        Tb("FICHAS " + dump.Count);
                        foreach (string s in dump)
                        {
                            Tb("FICHA " + s);
                        }
                        break;
                    }
                case "faixabotao":
                    Tb("FAIXABOTAO " + arg + ": " + TbBotaoFaixa(arg));
                    break;
                case "fim":
                    // The only path that returns false.
                    return false;
                default:
                    // An unknown op is only reported, and the method still returns true. The
                    // position of default among the labels does not affect matching.
                    Tb("passo desconhecido '" + op + "'");
                    break;
                case "conectar":
                    try
                    {
                        // "salvo" clears the current login and calls AutoConexao.TentarAgora. Any
                        // other arg is "user [portal]", with the portal falling back to
                        // PluginApp.UrlAtual.
                        if (arg == "salvo")
                        {
                            PluginApp.Auth = null;
                            AutoConexao.TentarAgora();
                        }
                        else
                        {
                            string[] partes = arg.Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                            string usr = partes[0];
                            string porAps = ((partes.Length > 1) ? partes[1].Trim() : PluginApp.UrlAtual);
                            // The password comes only from the environment variable
                            // GM_TESTE_SENHA_ plus the upper-cased user. When it is missing, the
                            // break leaves the switch before any connection attempt.
                            string senha = Environment.GetEnvironmentVariable("GM_TESTE_SENHA_" + usr.ToUpperInvariant());
                            if (string.IsNullOrEmpty(senha))
                            {
                                Tb("conectar: sem a variavel GM_TESTE_SENHA_" + usr.ToUpperInvariant());
                                break;
                            }
                            await AutoConexao.Conectar(porAps, usr, senha);
                        }
                        // Reports the login state as it is right after the call, with -1 datasets
                        // when PluginApp.Datasets is null.
                        Tb("conectar: usuario=" + PluginApp.Auth?.Usuario + " portal=" + PluginApp.UrlAtual + " conectado=" + (PluginApp.Auth?.EstaConectado ?? false) + " datasets=" + (PluginApp.Datasets?.Count ?? -1));
                    }
                    catch (Exception ex)
                    {
                        Tb("conectar " + arg + " FALHOU: " + ex.Message);
                    }
                    break;
                case "verrecurso":
                    {
                        string usrv = PluginApp.Auth?.Usuario ?? "(sem login)";
                        try
                        {
                            List<GalmeRen.VelbeLia.Core.Api.DatasetGeoNode> lista = await PluginApp.Catalogo.ListarDatasetsAsync();
                            // Matches a dataset by exact title. A match stores its layer name in
                            // _tbAlternate, and later calls reuse the stored name even when the
                            // current user's list lacks the dataset.
                            GalmeRen.VelbeLia.Core.Api.DatasetGeoNode ach = lista.FirstOrDefault(d => d.Titulo == arg);
                            if (ach != null)
                            {
                                _tbAlternate[arg] = ach.Alternate;
                            }
                            _tbAlternate.TryGetValue(arg, out string alternate);
                            string resultado;
                            if (alternate == null)
                            {
                                resultado = "sem nome da camada";
                            }
                            else
                            {
                                try
                                {
                                    // Queries the layer through WFS for the current municipality.
                                    // A WFS failure is written into the result, so the catalogue
                                    // part of the message is still reported.
                                    var fs = await PluginApp.Wfs.GetFeaturesAsync(PluginApp.MunicipioAtual, alternate, null, 31982, 100);
                                    resultado = fs.Count + " feicoes";
                                }
                                catch (Exception ew)
                                {
                                    resultado = "ERRO " + ew.Message;
                                }
                            }
                            Tb("verrecurso [" + usrv + "] '" + arg + "': na lista do plugin=" + (ach == null ? "NAO" : "SIM") + " (" + lista.Count + " camadas) | WFS " + alternate + " -> " + resultado);
                        }
                        catch (Exception ev)
                        {
                            Tb("verrecurso [" + usrv + "] '" + arg + "' FALHOU: " + ev.Message);
                        }
                        break;
                    }
                case "sessao":
                    // Needs a login. "impossivel" simulates a failing renewal, "cookie" also
                    // expires the GeoServer cookie when Wmts exists, and any other arg only
                    // expires the session.
                    if (PluginApp.Auth == null) { Tb("sessao: NAO conectado"); break; }
                    if (arg == "impossivel") { PluginApp.Auth.SimularRenovacaoImpossivel(); Tb("sessao vencida e renovacao impossivel (simulado)"); }
                    else if (arg == "cookie") { PluginApp.Auth.SimularRenovacaoImpossivel(); PluginApp.Wmts?.SimularCookieVencido(); Tb("sessao, renovacao e cookie do GeoServer vencidos (simulado)"); }
                    else { PluginApp.Auth.SimularSessaoVencida(); Tb("sessao vencida (simulada)"); }
                    break;
                case "ativo":
                    {
                        // "name [ms]" with a 15000 ms default; the wait ends when
                        // CommandInProgress contains the name, ignoring case.
                        string[] ka = arg.Split(' ', StringSplitOptions.None);
                        int esperaAtivo = ((ka.Length > 1) ? int.Parse(ka[1]) : 15000);
                        Stopwatch swAtivo = Stopwatch.StartNew();
                        while (swAtivo.ElapsedMilliseconds < esperaAtivo && ((doc.CommandInProgress ?? "").IndexOf(ka[0], StringComparison.OrdinalIgnoreCase) < 0))
                        {
                            await TbEsperar(100);
                        }
                        // Success is judged by elapsed time, so a match seen on a poll that ends
                        // after the limit is still reported as a miss.
                        Tb("ativo '" + ka[0] + "': " + ((swAtivo.ElapsedMilliseconds >= esperaAtivo) ? ("NAO em " + esperaAtivo + " ms (cmd='" + doc.CommandInProgress + "')") : ("sim em " + swAtivo.ElapsedMilliseconds + " ms")));
                        await TbEsperar(500);
                        break;
                    }
                case "aba":
                    Tb("aba: " + TbAtivarAba());
                    await TbEsperar(1500);
                    break;
                case "tela":
                    // The file name follows the same "<caso>-<arg>.png" pattern in _tbPasta as the
                    // other screenshot steps.
                    GravarTela(Path.Combine(_tbPasta, _tbCaso + "-" + arg + ".png"));
                    break;
                case "abrirdwg":
                    SynchronizationContext.SetSynchronizationContext(_tbContexto);
                    try
                    {
                        try
                        {
                            // Opens arg read-write as the active document and waits 4 s. Open
                            // errors are only reported, and the final message then names whichever
                            // document is active.
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, arg, false);
                            await TbEsperar(4000);
                        }
                        catch (Exception ex)
                        {
                            Tb("abrirdwg FALHOU: " + ex.Message);
                        }
                    }
                    finally
                    {
                        SynchronizationContext.SetSynchronizationContext(TbContexto.Instalar());
                    }
                    Tb("abrirdwg " + Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name);
                    break;
                case "novaaba":
                    SynchronizationContext.SetSynchronizationContext(_tbContexto);
                    try
                    {
                        try
                        {
                            // Any existing file at arg is deleted, then an empty database built
                            // with default contents and no document is saved there and opened.
                            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(arg));
                            if (File.Exists(arg))
                            {
                                File.Delete(arg);
                            }
                            using (Database banco = new Database(true, true))
                            {
                                banco.SaveAs(arg, Autodesk.AutoCAD.DatabaseServices.DwgVersion.AC1032);
                            }
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, arg, false);
                            await TbEsperar(3000);
                            // After 3 s the newly active document is locked while
                            // XDataHelper.GravarGeoref writes the georeference.
                            using (DocumentLock l = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
                            {
                                GeorefTransform g = new GeorefTransform
                                {
                                    Epsg = 31982
                                };
                                XDataHelper.GravarGeoref(g);
                            }
                        }
                        catch (Exception ex)
                        {
                            Tb("novaaba FALHOU: " + ex.Message);
                        }
                    }
                    finally
                    {
                        SynchronizationContext.SetSynchronizationContext(TbContexto.Instalar());
                    }
                    Tb("novaaba " + Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name + " (abertos: " + Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Count + ")");
                    break;
                case "ativar":
                    {
                        Autodesk.AutoCAD.ApplicationServices.Document alvo = null;
                        // The loop does not stop at the first hit, so the last document whose name
                        // contains arg, ignoring case, is the one activated.
                        foreach (Autodesk.AutoCAD.ApplicationServices.Document d in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                        {
                            if (d.Name.IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                alvo = d;
                            }
                        }
                        if (alvo == null)
                        {
                            Tb("ativar '" + arg + "': aba NAO achada");
                            break;
                        }
                        SynchronizationContext.SetSynchronizationContext(_tbContexto);
                        try
                        {
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = alvo;
                            await TbEsperar(2500);
                        }
                        finally
                        {
                            SynchronizationContext.SetSynchronizationContext(TbContexto.Instalar());
                        }
                        Tb("ativar " + Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name);
                        break;
                    }
                case "nuvemid":
                    {
                        Database bd = doc.Database;
                        List<string> ids = new List<string>();
                        using (OpenCloseTransaction tr = bd.TransactionManager.StartOpenCloseTransaction())
                        {
                            foreach (ObjectId oid in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(bd), OpenMode.ForRead))
                            {
                                // Filters on ObjectClass.Name before opening, so only entities
                                // whose class name contains "PointCloud" are read.
                                if (oid.ObjectClass != null && oid.ObjectClass.Name.IndexOf("PointCloud", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    Entity en = (Entity)tr.GetObject(oid, OpenMode.ForRead);
                                    string ext;
                                    try
                                    {
                                        // GeometricExtents can throw for entities without
                                        // computable bounds; that cloud is then listed as "sem
                                        // extensão" instead of ending the step.
                                        Extents3d limites = en.GeometricExtents;
                                        ext = string.Format(CultureInfo.InvariantCulture, "E {0:F0}-{1:F0} N {2:F0}-{3:F0}", limites.MinPoint.X, limites.MaxPoint.X, limites.MinPoint.Y, limites.MaxPoint.Y);
                                    }
                                    catch
                                    {
                                        ext = "sem extensão";
                                    }
                                    ids.Add(oid.Handle.ToString() + "@" + en.Layer + " " + ext);
                                }
                            }
                            tr.Abort();
                        }
                        Tb("NUVEMID " + ((arg.Length == 0) ? "" : (arg + " ")) + Path.GetFileName(doc.Name) + ": " + ids.Count + " nuvem(ns)" + ((ids.Count <= 0) ? "" : (" | " + string.Join(" | ", ids))));
                        break;
                    }
                case "pontos":
                    {
                        // Four numbers "cx cy size n" with dot decimals. n needs at least 2,
                        // because the spacing divides by n - 1.
                        double[] v = (from s in arg.Split(' ')
                                      select double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                        int n = (int)v[3];
                        using (DocumentLock trava = doc.LockDocument())
                        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            BlockTableRecord bt = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                            for (int i = 0; i < n; i++)
                            {
                                for (int j = 0; j < n; j++)
                                {
                                    // Builds an n by n grid centred on (cx, cy) spanning size in
                                    // each axis. For example, "1000 2000 10 3" gives x values 995,
                                    // 1000 and 1005.
                                    double x = v[0] - v[2] / 2.0 + v[2] * i / (n - 1);
                                    double y = v[1] - v[2] / 2.0 + v[2] * j / (n - 1);
                                    // Heights vary between 95 and 105 as 100 + 5 sin(0.5 i)
                                    // cos(0.4 j), so the grid is not flat.
                                    DBPoint p = new DBPoint(new Point3d(x, y, 100.0 + 5.0 * Math.Sin(i * 0.5) * Math.Cos(j * 0.4)));
                                    bt.AppendEntity(p);
                                    tr.AddNewlyCreatedDBObject(p, true);
                                }
                            }
                            // Points are added under a document lock in a write transaction, and
                            // the commit makes them permanent.
                            tr.Commit();
                        }
                        Tb("pontos " + n * n + " criados");
                        break;
                    }
                case "monitor":
                    {
                        // arg is an index into Screen.AllScreens and must be in range.
                        Screen scr = Screen.AllScreens[int.Parse(arg)];
                        IntPtr janela = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                        TbShowWindow(janela, 9);
                        // The window is placed 50 px inside the chosen screen's working area on
                        // every side before the second TbShowWindow call. For example, a 1920x1040
                        // area at 0,0 gives 50,50 with size 1820x940.
                        TbMover(janela, scr.WorkingArea.X + 50, scr.WorkingArea.Y + 50, scr.WorkingArea.Width - 100, scr.WorkingArea.Height - 100, true);
                        await TbEsperar(800);
                        TbShowWindow(janela, 3);
                        await TbEsperar(2000);
                        Tb("monitor " + arg + " " + scr.DeviceName + " " + scr.Bounds.ToString());
                        break;
                    }
                case "env":
                    {
                        int eq = arg.IndexOf('=');
                        string chaveEnv = arg.Substring(0, eq);
                        // arg must contain '='. An empty value passes null, which removes the
                        // variable from the process. For example, "NOME=" deletes NOME, while
                        // "NOME=1" sets it.
                        string valorEnv = ((eq + 1 >= arg.Length) ? null : arg.Substring(eq + 1));
                        Environment.SetEnvironmentVariable(chaveEnv, valorEnv);
                        Tb("env " + arg);
                        break;
                    }
                case "janela":
                    {
                        IntPtr janela = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                        // "max" only calls TbShowWindow with 3. Otherwise arg is "width height",
                        // and the window is placed at the top-left corner of the working area of
                        // its current screen.
                        if (arg == "max")
                        {
                            TbShowWindow(janela, 3);
                            await TbEsperar(2500);
                            Tb("janela maximizada");
                            break;
                        }
                        string[] win = arg.Split(' ');
                        Rectangle trabalho = Screen.FromHandle(janela).WorkingArea;
                        TbShowWindow(janela, 9);
                        await TbEsperar(500);
                        TbMover(janela, trabalho.X, trabalho.Y, int.Parse(win[0]), int.Parse(win[1]), true);
                        await TbEsperar(2500);
                        Tb("janela " + arg + " em " + trabalho.ToString());
                        break;
                    }
                case "clique":
                    {
                        // "x y" moves the pointer and then presses and releases the button there.
                        // Any third token turns it into a move only, and the message changes
                        // accordingly.
                        string[] k4 = arg.Split(' ');
                        int cx = int.Parse(k4[0]);
                        int cy = int.Parse(k4[1]);
                        // The main window is brought forward and given 200 ms, then the pointer is
                        // moved and left 150 ms before any button events.
                        NvTrazerParaFrente(Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle);
                        await TbEsperar(200);
                        NvMouseAbs(cx, cy, 0u, 0);
                        await TbEsperar(150);
                        if (k4.Length < 3)
                        {
                            NvMouseAbs(cx, cy, MeEsqDesce, 0);
                            NvMouseAbs(cx, cy, MeEsqSobe, 0);
                        }
                        Tb(((k4.Length >= 3) ? "mouse em " : "clique ") + cx + "," + cy);
                        await TbEsperar(800);
                        break;
                    }
                case "espera":
                    // arg is the wait in milliseconds and must be an integer.
                    await TbEsperar(int.Parse(arg));
                    break;
                case "tarefa":
                    {
                        int limite = ((arg.Length > 0) ? int.Parse(arg) : 600000);
                        Stopwatch swT = Stopwatch.StartNew();
                        // The first 500 ms wait gives a task time to register before
                        // ProgressoTarefa.Atual is checked. After that, the loop polls every 200
                        // ms until there is no task or the current one has finished, up to 600000
                        // ms by default.
                        await TbEsperar(500);
                        while (swT.ElapsedMilliseconds < limite && ProgressoTarefa.Atual != null && !ProgressoTarefa.Atual.Terminou)
                        {
                            await TbEsperar(200);
                        }
                        ProgressoTarefa prog = ProgressoTarefa.Atual;
                        Tb("tarefa: " + ((prog != null && !prog.Terminou) ? ("NAO terminou em " + limite + " ms ('" + prog.Titulo + "')") : ("terminou em " + swT.ElapsedMilliseconds + " ms")));
                        await TbEsperar(1500);
                        break;
                    }
            }
            return true;
        }

        /// <summary>
        /// Fills the buffer with the window's class name, writing at most tamanho characters, and
        /// returns the number copied, which is 0 on failure.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW")]
        private static extern int TbGetClassName(IntPtr janela, StringBuilder nome, int tamanho);

        [DllImport("user32.dll", EntryPoint = "UpdateWindow")]
        private static extern bool TbRepintar(IntPtr janela);

        /// <summary>
        /// A 256-character buffer holds the longest class name Win32 allows. A failed call leaves
        /// it empty, so the result is then an empty string rather than null, which keeps the "Edit"
        /// and "SysTreeView" comparisons in "arquivo" from throwing.
        /// </summary>
        private static string TbClasseJanela(IntPtr janela)
        {
            var nome = new StringBuilder(256);
            TbGetClassName(janela, nome, nome.Capacity);
            return nome.ToString();
        }
    }
}
