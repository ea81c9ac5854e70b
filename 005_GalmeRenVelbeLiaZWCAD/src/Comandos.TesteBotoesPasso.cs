/*
 * Carries out one step of a scripted interface test inside the CAD process. TbPasso takes an
 * operation name and its argument text and dispatches on the name. Depending on the step it drives
 * Windows Forms controls, native dialogs, open documents, the drawing database or plugin services,
 * and passes a line describing the outcome to Tb. Steps share state through static fields: _tbCaso
 * names the current case and prefixes screenshot files under _tbPasta, _tbNuvensNoCaso holds the
 * point-cloud baseline for the nuvens step, and _tbAlternate remembers layer names between
 * verrecurso calls. A caso step closes leftover forms and resets these counters, so it belongs at
 * the start of each case. Many steps end with a fixed wait through TbEsperar before returning.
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
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Newtonsoft.Json.Linq;

using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;

using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;

using CadApp = ZwSoft.ZwCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>Executa um passo do runner de teste no thread do CAD.
        /// Devolve false somente no passo "fim".</summary>
        private static async Task<bool> TbPasso(string op, string arg)
        {
            // When _tbThread has been recorded, a step running on any other thread is reported as
            // an error but still executes; a value of 0 skips the check entirely.
            if (_tbThread != 0 && Thread.CurrentThread.ManagedThreadId != _tbThread)
                Tb("ERRO passo '" + op + "' fora da thread do CAD (thread " + Thread.CurrentThread.ManagedThreadId.ToString() + ")");
            // Read once per step. Steps that open or switch documents read MdiActiveDocument again
            // for their report, because doc keeps pointing at the document that was active when
            // the step began.
            Document doc = CadApp.DocumentManager.MdiActiveDocument;

            // Each case parses its own argument format from arg. A malformed number or a missing
            // separator makes int.Parse, Substring or an index throw, and only the cases with
            // their own try blocks catch that.
            switch (op)
            {
                case "caso":
                    {
                        Form sobra;
                        // Closes leftover forms from the previous case one at a time. Closing goes
                        // through Invoke when the form belongs to another thread, and after a 1.5
                        // s pause the loop stops if TbTopo still returns the same form, so a form
                        // that will not close cannot keep the loop running forever.
                        while ((sobra = TbTopo(true)) != null)
                        {
                            Tb("SOBRA do caso anterior: '" + sobra.Text + "' (" + sobra.GetType().Name + ") fechado");
                            Form fs = sobra;
                            if (fs.InvokeRequired) fs.Invoke(new Action(() => fs.Close()));
                            else fs.Close();
                            await TbEsperar(1500);
                            if (TbTopo(true) == fs) break;
                        }
                        // Resets the per-case state: the case name used in screenshot file names,
                        // the counter in TbVigiaForms, the point-cloud baseline that the nuvens
                        // step measures new clouds against, and T3Vigia.
                        _tbCaso = arg;
                        TbVigiaForms.N = 0;
                        _tbNuvensNoCaso = TbContarNuvens(doc.Database);
                        T3Vigia.Zerar();
                        Tb("CASO " + arg);
                        // The banner on the command line is best effort; an exception from
                        // WriteMessage is ignored so the case still starts.
                        try { doc.Editor.WriteMessage("\n=== CASO " + arg + " ===\n"); }
                        catch { }
                        return true;
                    }
                case "enviar":
                    // Queues the text with SendStringToExecute and waits only 400 ms, without
                    // waiting for the command to finish, unlike cmd, which awaits TbCmd. Both
                    // steps pass arg through TbTexto first.
                    doc.SendStringToExecute(TbTexto(arg), true, false, false);
                    await TbEsperar(400);
                    return true;
                case "cmd":
                    await TbCmd(TbTexto(arg));
                    return true;
                case "form":
                    {
                        // The argument is a form name, optionally followed by a timeout in
                        // milliseconds. For "Propriedades 5000" the name is "Propriedades" and the
                        // limit is 5000 ms; "Propriedades" alone keeps 15000. Only the last word
                        // is tested, so a name that itself ends in a number needs a timeout
                        // appended.
                        string[] partes = arg.Split(' ');
                        int limite = 15000;
                        string nome = arg;
                        int ms;
                        if (partes.Length > 1 && int.TryParse(partes[partes.Length - 1], out ms))
                        {
                            limite = ms;
                            nome = string.Join(" ", partes.Take(partes.Length - 1));
                        }
                        Stopwatch sw = Stopwatch.StartNew();
                        Form achado = null;
                        // Polls TbForm every 100 ms until it returns a form or the limit passes.
                        // The result is only reported: the step waits another 600 ms and returns
                        // true either way.
                        while (sw.ElapsedMilliseconds < limite && (achado = TbForm(nome)) == null)
                            await TbEsperar(100);
                        Tb(achado == null
                            ? "form '" + nome + "' NAO apareceu em " + limite.ToString() + " ms"
                            : "form '" + achado.Text + "' em " + sw.ElapsedMilliseconds.ToString() + " ms");
                        await TbEsperar(600);
                        return true;
                    }
                case "clicar":
                    {
                        // The target matches on the control Name or on its Text with the ampersand
                        // mnemonic marker removed, compared case-insensitively, so "&Salvar"
                        // matches the argument "salvar". With no form, alvo stays null.
                        Form f = TbTopo(false);
                        Control alvo = f != null
                            ? TbAchar(f, c => c.Name == arg || string.Equals((c.Text ?? "").Replace("&", ""), arg, StringComparison.OrdinalIgnoreCase))
                            : null;
                        Stopwatch sw = Stopwatch.StartNew();
                        // Waits up to 15 s for a found control to become enabled. If it is still
                        // disabled, the report marks it DESABILITADO and no click is made.
                        while (alvo != null && !alvo.Enabled && sw.ElapsedMilliseconds < 15000L)
                            await TbEsperar(250);
                        if (alvo != null)
                            Tb("clicar '" + arg + "' (" + alvo.GetType().Name + (!alvo.Enabled ? ", DESABILITADO" : "") + ")");
                        else
                            Tb("clicar '" + arg + "': controle NAO achado" + (f != null ? " em '" + f.Text + "'" : " (sem formulario)"));
                        if (alvo != null && alvo.Enabled)
                        {
                            // Buttons go through PerformClick. Any other control has its protected
                            // OnClick invoked by reflection, which raises Click on controls that
                            // have no public click method.
                            Button botao = alvo as Button;
                            if (botao != null)
                                botao.PerformClick();
                            else
                                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)
                                    .Invoke(alvo, new object[] { EventArgs.Empty });
                        }
                        await TbEsperar(800);
                        return true;
                    }
                case "marcar":
                    {
                        Form f = TbTopo(false);
                        // Only check boxes and radio buttons whose text matches are considered. A
                        // check box is toggled rather than set, so running the step twice restores
                        // the original state; a radio button is always set to checked.
                        Control alvo = f != null
                            ? TbAchar(f, c => (c is CheckBox || c is RadioButton) && string.Equals((c.Text ?? "").Replace("&", ""), arg, StringComparison.OrdinalIgnoreCase))
                            : null;
                        CheckBox caixa = alvo as CheckBox;
                        if (caixa != null)
                            caixa.Checked = !caixa.Checked;
                        else
                        {
                            RadioButton opcao = alvo as RadioButton;
                            if (opcao != null) opcao.Checked = true;
                        }
                        Tb("marcar '" + arg + "': " + (alvo != null ? "ok" : "NAO achado"));
                        await TbEsperar(300);
                        return true;
                    }
                case "valor":
                    {
                        // The argument format is label=value, split at the first '=' so the value
                        // itself may contain '='. An argument without '=' makes Substring throw.
                        int igual = arg.IndexOf('=');
                        string rot = arg.Substring(0, igual);
                        string valor = arg.Substring(igual + 1);
                        Form f = TbTopo(false);
                        // The label is found by a case-insensitive substring of its text, and the
                        // first match in TbAchar's order wins.
                        Control rotulo = f != null
                            ? TbAchar(f, c => c is Label && (c.Text ?? "").IndexOf(rot, StringComparison.OrdinalIgnoreCase) >= 0)
                            : null;
                        Control campo = null;
                        if (rotulo != null)
                        {
                            // Label and candidate positions are both converted through screen
                            // coordinates into the form's client space, so controls nested in
                            // different containers can be compared.
                            Point pr = f.PointToClient(rotulo.Parent.PointToScreen(rotulo.Location));
                            campo = TbTodos(f)
                                .Where(c => c is TextBox || c is NumericUpDown || c is ComboBox)
                                .OrderBy(c =>
                                {
                                    Point pc = f.PointToClient(c.Parent.PointToScreen(c.Location));
                                    // The input nearest the label wins, with vertical distance
                                    // weighted four times the horizontal one so a field on the
                                    // same row beats one below. For a label at (10, 50), a field
                                    // at (120, 52) scores 2*4+110 = 118 and one at (20, 80) scores
                                    // 30*4+10 = 130, so the first is chosen. Any field on the form
                                    // qualifies, however far away.
                                    return Math.Abs(pc.Y - pr.Y) * 4 + Math.Abs(pc.X - pr.X);
                                })
                                .FirstOrDefault();
                        }
                        // Numbers are parsed with the invariant culture, so the value uses a point
                        // as decimal separator, as in 2.5. A value outside the control's Minimum
                        // and Maximum makes the Value setter throw.
                        NumericUpDown numero = campo as NumericUpDown;
                        if (numero != null)
                            numero.Value = decimal.Parse(valor, CultureInfo.InvariantCulture);
                        else
                        {
                            ComboBox combo = campo as ComboBox;
                            // A DropDownList combo cannot take free text, so the item is chosen by
                            // exact text first and then by prefix; if neither matches, the
                            // selection is left unchanged. Other fields simply get their Text set.
                            if (combo != null && combo.DropDownStyle == ComboBoxStyle.DropDownList)
                            {
                                int idx = combo.FindStringExact(valor);
                                if (idx < 0) idx = combo.FindString(valor);
                                if (idx >= 0) combo.SelectedIndex = idx;
                            }
                            else if (campo != null)
                                campo.Text = valor;
                        }
                        Tb("valor '" + rot + "' = '" + valor + "': " + (campo != null ? campo.GetType().Name + " ok" : "campo NAO achado"));
                        await TbEsperar(300);
                        return true;
                    }
                case "lista":
                    {
                        // The argument is a zero-based index applied to the first list-like
                        // control found. Each control type checks the index against its own count;
                        // an index beyond the count changes nothing but is still reported with the
                        // control type.
                        int idx = int.Parse(arg);
                        Form f = TbTopo(false);
                        Control lista = f != null
                            ? TbAchar(f, c => c is ListBox || c is ComboBox || c is ListView || c is DataGridView)
                            : null;
                        ListBox caixa = lista as ListBox;
                        if (caixa != null && caixa.Items.Count > idx)
                            caixa.SelectedIndex = idx;
                        else
                        {
                            ComboBox combo = lista as ComboBox;
                            if (combo != null && combo.Items.Count > idx)
                                combo.SelectedIndex = idx;
                            else
                            {
                                ListView lv = lista as ListView;
                                if (lv != null && lv.Items.Count > idx)
                                {
                                    // For a ListView, both Selected and Focused are set on the
                                    // item.
                                    lv.Items[idx].Selected = true;
                                    lv.Items[idx].Focused = true;
                                }
                                else
                                {
                                    DataGridView grade = lista as DataGridView;
                                    if (grade != null && grade.Rows.Count > idx)
                                        grade.CurrentCell = grade.Rows[idx].Cells.Cast<DataGridViewCell>().First(cel => cel.Visible);
                                }
                            }
                        }
                        Tb("lista " + idx.ToString() + ": " + (lista != null ? lista.GetType().Name : "NAO achada"));
                        await TbEsperar(500);
                        return true;
                    }
                case "listatexto":
                    {
                        Form f = TbTopo(false);
                        Control lista = f != null ? TbAchar(f, c => c is ListView || c is ListBox) : null;
                        int achou = -1;
                        // The criteria are tried in order over the whole list: first an exact
                        // case-insensitive match, and only if no item matched, a substring match.
                        // With "Rio Grande" at index 0 and "Rio" at index 1, the argument "rio"
                        // picks index 1 by the exact rule.
                        Func<string, bool>[] criterios =
                        {
                            t => string.Equals(t, arg, StringComparison.OrdinalIgnoreCase),
                            t => t.IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0
                        };
                        ListView lv = lista as ListView;
                        if (lv != null)
                        {
                            // The achou < 0 guard stops the loops at the first hit and skips the
                            // second criterion once the first has found an item. Each ListView
                            // item is tested by its Text and by all its subitem texts joined with
                            // spaces; in WinForms the subitems begin with the item's own text.
                            foreach (Func<string, bool> criterio in criterios)
                                for (int i = 0; i < lv.Items.Count && achou < 0; i++)
                                    if (criterio(lv.Items[i].Text ?? "")
                                        || criterio(string.Join(" ", lv.Items[i].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text))))
                                        achou = i;
                            if (achou >= 0)
                            {
                                // Clears any previous selection first, so only the found item ends
                                // up selected, then focuses that item and scrolls it into view.
                                lv.SelectedItems.Clear();
                                lv.Items[achou].Selected = true;
                                lv.Items[achou].Focused = true;
                                lv.EnsureVisible(achou);
                            }
                        }
                        else
                        {
                            ListBox caixa = lista as ListBox;
                            if (caixa != null)
                            {
                                foreach (Func<string, bool> criterio in criterios)
                                    for (int i = 0; i < caixa.Items.Count && achou < 0; i++)
                                    {
                                        object item = caixa.Items[i];
                                        // ListBox items are compared by ToString, with a null item
                                        // counting as an empty string.
                                        if (criterio((item == null ? null : item.ToString()) ?? ""))
                                            achou = i;
                                    }
                                if (achou >= 0) caixa.SelectedIndex = achou;
                            }
                        }
                        Tb("listatexto '" + arg + "': " + (lista != null ? (achou >= 0 ? "item " + achou.ToString() : "item NAO achado") : "lista NAO achada"));
                        await TbEsperar(500);
                        return true;
                    }
                case "itens":
                    {
                        Form f = TbTopo(false);
                        // Reports every ListView and ListBox on the top form, one line per list
                        // with its item count and texts joined by " || ". For a ListView only the
                        // main Text of each item is listed, not the subitems. Nothing is selected
                        // or changed.
                        List<Control> listas = f != null
                            ? TbTodos(f).Where(c => c is ListView || c is ListBox).ToList()
                            : new List<Control>();
                        foreach (Control lista in listas)
                        {
                            ListView lv = lista as ListView;
                            IEnumerable<string> textos = lv == null
                                ? ((ListBox)lista).Items.Cast<object>().Select(o => o == null ? null : o.ToString())
                                : lv.Items.Cast<ListViewItem>().Select(it => it.Text);
                            List<string> itens = textos.Select(t => t ?? "").ToList();
                            Tb("ITENS " + lista.GetType().Name + " " + itens.Count.ToString() + ": " + string.Join(" || ", itens));
                        }
                        if (listas.Count == 0)
                            Tb("ITENS: nenhuma lista em '" + (f == null ? null : f.Text) + "'");
                        return true;
                    }
                case "checar":
                    {
                        // Checks the item at a zero-based index in the first ListView or
                        // CheckedListBox. The step only ever checks, never unchecks, and reports
                        // NAO achado when the index is out of range or no list exists.
                        int idx = int.Parse(arg);
                        Form f = TbTopo(false);
                        Control lista = f != null ? TbAchar(f, c => c is ListView || c is CheckedListBox) : null;
                        string marcado = null;
                        ListView lv = lista as ListView;
                        if (lv != null && lv.Items.Count > idx)
                        {
                            lv.Items[idx].Checked = true;
                            marcado = lv.Items[idx].Text;
                        }
                        else
                        {
                            CheckedListBox caixa = lista as CheckedListBox;
                            if (caixa != null && caixa.Items.Count > idx)
                            {
                                caixa.SetItemChecked(idx, true);
                                marcado = caixa.Items[idx].ToString();
                            }
                        }
                        Tb("checar " + idx.ToString() + ": " + (marcado ?? "NAO achado"));
                        await TbEsperar(400);
                        return true;
                    }
                case "arquivo":
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        IntPtr dlg = IntPtr.Zero;
                        // Waits up to 15 s, polling every 200 ms, for TbNativa to report a native
                        // window; without one the step reports and returns.
                        while (sw.ElapsedMilliseconds < 15000L && (dlg = TbNativa(null)) == IntPtr.Zero)
                            await TbEsperar(200);
                        if (dlg == IntPtr.Zero)
                        {
                            Tb("arquivo: janela nativa NAO apareceu");
                            return true;
                        }
                        IntPtr edit = IntPtr.Zero;
                        // Enumerates the dialog's child windows and keeps the first whose class is
                        // Edit; returning false from the callback stops the enumeration at that
                        // child.
                        TbEnumFilhas(dlg, new TbEnumProc((h, l) =>
                        {
                            if (TbClasseJanela(h) == "Edit") { edit = h; return false; }
                            return true;
                        }), IntPtr.Zero);
                        // With no Edit child, the dialog is treated as a folder picker only when
                        // it contains a SysTreeView32 child; otherwise the step reports that no
                        // field was found.
                        if (edit == IntPtr.Zero)
                        {
                            bool arvore = false;
                            TbEnumFilhas(dlg, new TbEnumProc((h, l) =>
                            {
                                if (TbClasseJanela(h) == "SysTreeView32") { arvore = true; return false; }
                                return true;
                            }), IntPtr.Zero);
                            if (!arvore)
                            {
                                Tb("arquivo: campo NAO achado em '" + TbTituloJanela(dlg) + "'");
                                return true;
                            }
                            // The folder is arg itself when it names an existing directory,
                            // otherwise the directory part of arg, so passing a file path selects
                            // its folder. The text is sent to the dialog with 1127 and 1, and
                            // after 600 ms 273 is posted with 1.
                            string pasta = Directory.Exists(arg) ? arg : Path.GetDirectoryName(arg);
                            TbSetText(dlg, 1127, (IntPtr)1, pasta);
                            await TbEsperar(600);
                            TbPostMessage(dlg, 273, (IntPtr)1, IntPtr.Zero);
                            Tb("arquivo (pasta) '" + pasta + "' em '" + TbTituloJanela(dlg) + "'");
                            await TbEsperar(1500);
                            return true;
                        }
                        // For a dialog with an Edit child, the path is written into that child,
                        // and after 300 ms 273 is posted to the dialog with 1.
                        TbSetText(edit, 12, IntPtr.Zero, arg);
                        await TbEsperar(300);
                        TbPostMessage(dlg, 273, (IntPtr)1, IntPtr.Zero);
                        Tb("arquivo '" + arg + "' em '" + TbTituloJanela(dlg) + "'");
                        await TbEsperar(1500);
                        // If TbNativa still returns the same dialog after 1.5 s, the same post is
                        // repeated once.
                        if (TbNativa(null) == dlg)
                        {
                            TbPostMessage(dlg, 273, (IntPtr)1, IntPtr.Zero);
                            await TbEsperar(1000);
                        }
                        // A window returned by TbNativa("Confirmar") gets two posts carrying 6,
                        // and the report records this as replacing the existing file.
                        IntPtr confirmar = TbNativa("Confirmar");
                        if (confirmar != IntPtr.Zero)
                        {
                            TbPostMessage(confirmar, 1126, (IntPtr)6, IntPtr.Zero);
                            TbPostMessage(confirmar, 273, (IntPtr)6, IntPtr.Zero);
                            Tb("arquivo: substituir o existente ('" + TbTituloJanela(confirmar) + "')");
                            await TbEsperar(1000);
                        }
                        return true;
                    }
                case "fechar":
                    {
                        // Closes the form from TbTopo(false) directly, without Invoke, and reports
                        // (nenhum) when there is none.
                        Form f = TbTopo(false);
                        Tb("fechar '" + ((f == null ? null : f.Text) ?? "(nenhum)") + "'");
                        if (f != null) f.Close();
                        await TbEsperar(800);
                        return true;
                    }
                case "esc":
                    {
                        // A native window takes priority: it gets 273 posted with 2, and the step
                        // ends without sending any keystroke.
                        IntPtr nativa = TbNativa(null);
                        if (nativa != IntPtr.Zero)
                        {
                            TbPostMessage(nativa, 273, (IntPtr)2, IntPtr.Zero);
                            Tb("esc (janela nativa '" + TbTituloJanela(nativa) + "')");
                            await TbEsperar(1000);
                            return true;
                        }
                        Form f = TbTopo(false);
                        // Otherwise the top form, or the CAD main window when no form is open, is
                        // brought to the front before input is sent, so the input goes to that
                        // window.
                        NvTrazerParaFrente(f == null ? CadApp.MainWindow.Handle : f.Handle);
                        await TbEsperar(150);
                        // Two entries with key code 27 are built, differing only in Flags 2 on the
                        // second, and both are sent in one NvSendInput call. The count 2 matches
                        // the array length, and the size comes from the NvEntrada layout.
                        NvEntrada baixa = new NvEntrada { Tipo = 1 };
                        baixa.U.K = new NvTecla { Vk = 27 };
                        NvEntrada solta = new NvEntrada { Tipo = 1 };
                        solta.U.K = new NvTecla { Vk = 27, Flags = 2u };
                        NvSendInput(2, new NvEntrada[] { baixa, solta }, Marshal.SizeOf(typeof(NvEntrada)));
                        Tb("esc" + (f == null ? "" : " (no formulario '" + f.Text + "')"));
                        await TbEsperar(800);
                        return true;
                    }
                case "livre":
                    {
                        // The argument is an optional limit in milliseconds, 20000 when empty. The
                        // loop waits while a command is in progress, a form is open or a native
                        // window exists. The state is then read once more, so the report reflects
                        // the moment after the wait rather than the last loop test.
                        int limite = arg.Length > 0 ? int.Parse(arg) : 20000;
                        Stopwatch sw = Stopwatch.StartNew();
                        while (sw.ElapsedMilliseconds < limite
                            && (!string.IsNullOrEmpty(doc.CommandInProgress) || TbTopo(true) != null || TbNativa(null) != IntPtr.Zero))
                            await TbEsperar(100);
                        Form topo = TbTopo(true);
                        IntPtr nativa = TbNativa(null);
                        bool livre = string.IsNullOrEmpty(doc.CommandInProgress) && topo == null && nativa == IntPtr.Zero;
                        Tb("LIVRE " + (livre ? "ok" : "NAO") + " em " + sw.ElapsedMilliseconds.ToString() + " ms cmd='" + doc.CommandInProgress + "'"
                            + (topo == null ? "" : " form='" + topo.Text + "'")
                            + (nativa != IntPtr.Zero ? " nativa='" + TbTituloJanela(nativa) + "'" : "")
                            + " " + T3Vigia.Texto());
                        return true;
                    }
                case "desenho":
                    {
                        // The argument is a path, optionally followed by semsc. With semsc the
                        // current database is saved to that path in AC1027 format under a document
                        // lock, after creating the directory, and the saved file is opened and
                        // made active. Without it, T3PrepararDesenho prepares the drawing with a
                        // GeorefTransform for EPSG 31982.
                        string[] partes = arg.Split(new[] { ' ' }, 2);
                        if (partes.Length > 1 && partes[1] == "semsc")
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(partes[0]));
                            using (doc.LockDocument())
                                doc.Database.SaveAs(partes[0], DwgVersion.AC1027);
                            CadApp.DocumentManager.MdiActiveDocument = CadApp.DocumentManager.Open(partes[0], false);
                            await TbEsperar(1500);
                        }
                        else
                        {
                            // The awaited call runs with _tbContexto as the current
                            // synchronization context, so its continuations are posted through it.
                            // The finally installs the context returned by TbContexto.Instalar
                            // whether or not the call throws; an exception still leaves TbPasso
                            // after that.
                            SynchronizationContext.SetSynchronizationContext(_tbContexto);
                            try
                            {
                                await T3PrepararDesenho(partes[0], new GeorefTransform { Epsg = 31982 });
                            }
                            finally
                            {
                                SynchronizationContext.SetSynchronizationContext(TbContexto.Instalar());
                            }
                        }
                        Tb("desenho " + CadApp.DocumentManager.MdiActiveDocument.Name);
                        return true;
                    }
                case "abrirdwg":
                    // Opens the file in arg, makes it active and waits 4 s. A failed open is
                    // reported but not rethrown, and the closing report names whichever document
                    // is active afterwards, which is still the previous one when the open failed.
                    SynchronizationContext.SetSynchronizationContext(_tbContexto);
                    try
                    {
                        CadApp.DocumentManager.MdiActiveDocument = CadApp.DocumentManager.Open(arg, false);
                        await TbEsperar(4000);
                    }
                    catch (Exception e)
                    {
                        Tb("abrirdwg FALHOU: " + e.Message);
                    }
                    finally
                    {
                        SynchronizationContext.SetSynchronizationContext(TbContexto.Instalar());
                    }
                    Tb("abrirdwg " + CadApp.DocumentManager.MdiActiveDocument.Name);
                    return true;
                case "novaaba":
                    // Creates an empty drawing at arg, deleting any existing file there first. It
                    // then opens the drawing as the active document and writes a georeference for
                    // EPSG 31982 through XDataHelper under a document lock.
                    SynchronizationContext.SetSynchronizationContext(_tbContexto);
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(arg));
                        if (File.Exists(arg)) File.Delete(arg);
                        // Database(true, true) builds the default drawing contents without
                        // attaching a document, so the database can be saved directly and disposed
                        // before the file is opened.
                        using (Database nova = new Database(true, true))
                            nova.SaveAs(arg, DwgVersion.AC1027);
                        CadApp.DocumentManager.MdiActiveDocument = CadApp.DocumentManager.Open(arg, false);
                        // After the 3 s wait, MdiActiveDocument is read again, so the lock is
                        // taken on the document just opened.
                        await TbEsperar(3000);
                        using (CadApp.DocumentManager.MdiActiveDocument.LockDocument())
                            XDataHelper.GravarGeoref(new GeorefTransform { Epsg = 31982 });
                    }
                    catch (Exception e)
                    {
                        Tb("novaaba FALHOU: " + e.Message);
                    }
                    finally
                    {
                        SynchronizationContext.SetSynchronizationContext(TbContexto.Instalar());
                    }
                    // The report adds how many documents are open, so repeated novaaba steps can
                    // be checked against the tab count.
                    Tb("novaaba " + CadApp.DocumentManager.MdiActiveDocument.Name + " (abertos: " + CadApp.DocumentManager.Count.ToString() + ")");
                    return true;
                case "ativar":
                    {
                        Document alvo = null;
                        // Every open document whose name contains arg is tested and the loop does
                        // not break, so the last match in enumeration order wins. With tabs
                        // obra1.dwg and obra2.dwg, "obra" activates obra2.dwg.
                        foreach (Document aberto in CadApp.DocumentManager)
                            if (aberto.Name.IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0)
                                alvo = aberto;
                        if (alvo == null)
                        {
                            Tb("ativar '" + arg + "': aba NAO achada");
                            return true;
                        }
                        SynchronizationContext.SetSynchronizationContext(_tbContexto);
                        try
                        {
                            CadApp.DocumentManager.MdiActiveDocument = alvo;
                            // Waits 2.5 s after switching, under the same context swap used by the
                            // other document steps.
                            await TbEsperar(2500);
                        }
                        finally
                        {
                            SynchronizationContext.SetSynchronizationContext(TbContexto.Instalar());
                        }
                        Tb("ativar " + CadApp.DocumentManager.MdiActiveDocument.Name);
                        return true;
                    }
                case "nuvemid":
                    {
                        // Lists the point-cloud entities in model space with their handle, layer
                        // and plan extents; the optional arg is only a label in the report.
                        Database db = doc.Database;
                        List<string> nuvens = new List<string>();
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                            foreach (ObjectId id in ms)
                            {
                                // Only ids whose runtime class name contains PointCloud are
                                // opened, so other entities cost just the class check; an id with
                                // no class is skipped.
                                if (id.ObjectClass == null || id.ObjectClass.Name.IndexOf("PointCloud", StringComparison.OrdinalIgnoreCase) < 0)
                                    continue;
                                Entity ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                                string extensao;
                                try
                                {
                                    // Extents are printed as whole easting and northing ranges,
                                    // for example E 500100-500250 N 7000000-7000300. An entity
                                    // whose GeometricExtents throws is listed as sem extensão.
                                    Extents3d ext = ent.GeometricExtents;
                                    extensao = string.Format(CultureInfo.InvariantCulture, "E {0:F0}-{1:F0} N {2:F0}-{3:F0}",
                                        ext.MinPoint.X, ext.MaxPoint.X, ext.MinPoint.Y, ext.MaxPoint.Y);
                                }
                                catch
                                {
                                    extensao = "sem extensão";
                                }
                                nuvens.Add(id.Handle.ToString() + "@" + ent.Layer + " " + extensao);
                            }
                            // The transaction only read data, so it is aborted rather than
                            // committed.
                            tr.Abort();
                        }
                        Tb("NUVEMID " + (arg.Length > 0 ? arg + " " : "") + Path.GetFileName(doc.Name) + ": " + nuvens.Count.ToString() + " nuvem(ns)"
                            + (nuvens.Count > 0 ? " | " + string.Join(" | ", nuvens) : ""));
                        return true;
                    }
                case "pontos":
                    {
                        // The argument is four numbers with point decimals: centre x, centre y,
                        // side length and points per side. "0 0 10 3" gives x and y values of -5,
                        // 0 and 5, nine points in all. The step divides by n - 1, so n must be at
                        // least 2.
                        double[] v = arg.Split(' ').Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
                        int n = (int)v[3];
                        using (doc.LockDocument())
                        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                            for (int i = 0; i < n; i++)
                                for (int j = 0; j < n; j++)
                                {
                                    double x = v[0] - v[2] / 2d + v[2] * i / (n - 1);
                                    double y = v[1] - v[2] / 2d + v[2] * j / (n - 1);
                                    // Heights follow 100 + 5·sin(0.5i)·cos(0.4j), so every z stays
                                    // between 95 and 105.
                                    DBPoint ponto = new DBPoint(new Point3d(x, y, 100d + 5d * Math.Sin(i * 0.5) * Math.Cos(j * 0.4)));
                                    ms.AppendEntity(ponto);
                                    tr.AddNewlyCreatedDBObject(ponto, true);
                                }
                            // The points are added under a document lock and committed together;
                            // an exception before Commit leaves none of them in the drawing.
                            tr.Commit();
                        }
                        Tb("pontos " + (n * n).ToString() + " criados");
                        return true;
                    }
                case "monitor":
                    {
                        // The argument is a zero-based index into Screen.AllScreens, and an index
                        // beyond the list throws. The main window gets TbShowWindow with 9 and is
                        // moved to that monitor's working area, inset 50 px on each side: a
                        // 1920×1040 area at 0,0 gives a window at 50,50 sized 1820×940. After 800
                        // ms it gets TbShowWindow with 3.
                        Screen tela = Screen.AllScreens[int.Parse(arg)];
                        IntPtr janela = CadApp.MainWindow.Handle;
                        TbShowWindow(janela, 9);
                        TbMover(janela, tela.WorkingArea.X + 50, tela.WorkingArea.Y + 50, tela.WorkingArea.Width - 100, tela.WorkingArea.Height - 100, true);
                        await TbEsperar(800);
                        TbShowWindow(janela, 3);
                        await TbEsperar(2000);
                        Tb("monitor " + arg + " " + tela.DeviceName + " " + tela.Bounds.ToString());
                        return true;
                    }
                case "env":
                    {
                        int igual = arg.IndexOf('=');
                        // The argument is NAME=value, set for this process only. An empty value,
                        // as in "GM_X=", passes null, which removes the variable; an argument
                        // without '=' throws.
                        Environment.SetEnvironmentVariable(arg.Substring(0, igual), igual + 1 >= arg.Length ? null : arg.Substring(igual + 1));
                        Tb("env " + arg);
                        return true;
                    }
                case "aba":
                    Tb("aba: " + TbAtivarAba());
                    await TbEsperar(1500);
                    return true;
                case "janela":
                    {
                        IntPtr janela = CadApp.MainWindow.Handle;
                        // "max" calls TbShowWindow with 3 and waits 2.5 s. Any other argument is
                        // width and height in pixels: the window gets TbShowWindow with 9 and is
                        // placed at the top-left corner of the working area of the monitor it is
                        // on.
                        if (arg == "max")
                        {
                            TbShowWindow(janela, 3);
                            await TbEsperar(2500);
                            Tb("janela maximizada");
                            return true;
                        }
                        string[] tam = arg.Split(' ');
                        Rectangle area = Screen.FromHandle(janela).WorkingArea;
                        TbShowWindow(janela, 9);
                        await TbEsperar(500);
                        TbMover(janela, area.X, area.Y, int.Parse(tam[0]), int.Parse(tam[1]), true);
                        await TbEsperar(2500);
                        Tb("janela " + arg + " em " + area.ToString());
                        return true;
                    }
                case "clique":
                    {
                        // The argument is x y, with an optional third word. The CAD main window is
                        // brought forward and NvMouseAbs is called at the point with flags 0. Only
                        // when there is no third word do two more calls follow with flags 2 and 4,
                        // which the report calls a click rather than a move.
                        string[] partes = arg.Split(' ');
                        int x = int.Parse(partes[0]);
                        int y = int.Parse(partes[1]);
                        NvTrazerParaFrente(CadApp.MainWindow.Handle);
                        await TbEsperar(200);
                        NvMouseAbs(x, y, 0u, 0);
                        await TbEsperar(150);
                        if (partes.Length < 3)
                        {
                            NvMouseAbs(x, y, 2u, 0);
                            NvMouseAbs(x, y, 4u, 0);
                        }
                        Tb((partes.Length >= 3 ? "mouse em " : "clique ") + x.ToString() + "," + y.ToString());
                        await TbEsperar(800);
                        return true;
                    }
                case "espera":
                    await TbEsperar(int.Parse(arg));
                    return true;
                case "ativo":
                    {
                        string[] partes = arg.Split(' ');
                        // The argument is a command name and an optional limit, 15000 ms by
                        // default. The wait ends as soon as CommandInProgress contains the name,
                        // case-insensitively, with null treated as empty.
                        int limite = partes.Length > 1 ? int.Parse(partes[1]) : 15000;
                        Stopwatch sw = Stopwatch.StartNew();
                        while (sw.ElapsedMilliseconds < limite
                            && (doc.CommandInProgress ?? "").IndexOf(partes[0], StringComparison.OrdinalIgnoreCase) < 0)
                            await TbEsperar(100);
                        // Success is judged from the elapsed time, not from a final check of the
                        // command.
                        Tb("ativo '" + partes[0] + "': " + (sw.ElapsedMilliseconds >= limite
                            ? "NAO em " + limite.ToString() + " ms (cmd='" + doc.CommandInProgress + "')"
                            : "sim em " + sw.ElapsedMilliseconds.ToString() + " ms"));
                        await TbEsperar(500);
                        return true;
                    }
                case "sessao":
                    // Without PluginApp.Auth the step only reports. "impossivel" and "cookie" both
                    // call SimularRenovacaoImpossivel, and cookie also calls SimularCookieVencido
                    // on the WMTS client when one exists; any other argument calls
                    // SimularSessaoVencida.
                    if (PluginApp.Auth == null)
                    {
                        Tb("sessao: NAO conectado");
                        return true;
                    }
                    if (arg == "impossivel")
                    {
                        PluginApp.Auth.SimularRenovacaoImpossivel();
                        Tb("sessao vencida e renovacao impossivel (simulado)");
                        return true;
                    }
                    if (arg == "cookie")
                    {
                        PluginApp.Auth.SimularRenovacaoImpossivel();
                        WmtsClient wmts = PluginApp.Wmts;
                        if (wmts != null) wmts.SimularCookieVencido();
                        Tb("sessao, renovacao e cookie do GeoServer vencidos (simulado)");
                        return true;
                    }
                    PluginApp.Auth.SimularSessaoVencida();
                    Tb("sessao vencida (simulada)");
                    return true;
                case "conectar":
                    try
                    {
                        // "salvo" clears PluginApp.Auth and calls AutoConexao.TentarAgora. Any
                        // other argument is a user name optionally followed by a portal URL, which
                        // defaults to PluginApp.UrlAtual.
                        if (arg == "salvo")
                        {
                            PluginApp.Auth = null;
                            AutoConexao.TentarAgora();
                        }
                        else
                        {
                            // An empty argument leaves partes empty, so partes[0] throws and the
                            // catch below reports FALHOU.
                            string[] partes = arg.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                            string usuario = partes[0];
                            string portal = partes.Length > 1 ? partes[1].Trim() : PluginApp.UrlAtual;
                            // The password comes only from an environment variable named after the
                            // upper-cased user, so user teste reads GM_TESTE_SENHA_TESTE; an
                            // earlier env step can set it.
                            string senha = Environment.GetEnvironmentVariable("GM_TESTE_SENHA_" + usuario.ToUpperInvariant());
                            if (string.IsNullOrEmpty(senha))
                            {
                                Tb("conectar: sem a variavel GM_TESTE_SENHA_" + usuario.ToUpperInvariant());
                                return true;
                            }
                            await AutoConexao.Conectar(portal, usuario, senha);
                        }
                        // The report gives the resulting user, portal, connection state and
                        // dataset count, which is -1 when PluginApp.Datasets is null.
                        Tb("conectar: usuario=" + (PluginApp.Auth == null ? null : PluginApp.Auth.Usuario)
                            + " portal=" + PluginApp.UrlAtual
                            + " conectado=" + (PluginApp.Auth != null && PluginApp.Auth.EstaConectado).ToString()
                            + " datasets=" + (PluginApp.Datasets == null ? -1 : PluginApp.Datasets.Count).ToString());
                    }
                    catch (Exception e)
                    {
                        Tb("conectar " + arg + " FALHOU: " + e.Message);
                    }
                    return true;
                case "verrecurso":
                    {
                        string usuario = (PluginApp.Auth == null ? null : PluginApp.Auth.Usuario) ?? "(sem login)";
                        try
                        {
                            // Fetches the plugin's dataset list and takes the first entry whose
                            // Alternate contains arg, case-insensitively.
                            List<DatasetGeoNode> camadas = await PluginApp.Catalogo.ListarDatasetsAsync();
                            DatasetGeoNode ds = camadas.FirstOrDefault(d => d.Alternate != null && d.Alternate.IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0);
                            // A found name is stored in _tbAlternate under arg. A later call whose
                            // list no longer contains the dataset still queries WFS with the name
                            // found earlier, and with no name either way the WFS query is skipped.
                            if (ds != null) _tbAlternate[arg] = ds.Alternate;
                            string camada;
                            _tbAlternate.TryGetValue(arg, out camada);
                            string resultado;
                            if (camada == null)
                                resultado = "sem nome da camada";
                            else
                            {
                                try
                                {
                                    // The WFS request passes the current municipality, the layer
                                    // name, null, 31982 and 100. Its feature count or its error
                                    // message goes into the report, while a failure of the list
                                    // call goes to the outer catch.
                                    var feicoes = await PluginApp.Wfs.GetFeaturesAsync(PluginApp.MunicipioAtual, camada, null, 31982, 100);
                                    resultado = feicoes.Count.ToString() + " feicoes";
                                }
                                catch (Exception e)
                                {
                                    resultado = "ERRO " + e.Message;
                                }
                            }
                            Tb("verrecurso [" + usuario + "] '" + arg + "': na lista do plugin=" + (ds == null ? "NAO" : "SIM")
                                + " (" + camadas.Count.ToString() + " camadas) | WFS " + camada + " -> " + resultado);
                        }
                        catch (Exception e)
                        {
                            Tb("verrecurso [" + usuario + "] '" + arg + "' FALHOU: " + e.Message);
                        }
                        return true;
                    }
                case "tarefa":
                    {
                        // The argument is a limit, 600000 ms by default. After an initial 500 ms,
                        // the loop waits while ProgressoTarefa.Atual exists and has not finished.
                        // No current task counts as done, so the step reports terminou when no
                        // task is running at that point.
                        int limite = arg.Length > 0 ? int.Parse(arg) : 600000;
                        Stopwatch sw = Stopwatch.StartNew();
                        await TbEsperar(500);
                        while (sw.ElapsedMilliseconds < limite && ProgressoTarefa.Atual != null && !ProgressoTarefa.Atual.Terminou)
                            await TbEsperar(200);
                        ProgressoTarefa tarefa = ProgressoTarefa.Atual;
                        Tb("tarefa: " + (tarefa != null && !tarefa.Terminou
                            ? "NAO terminou em " + limite.ToString() + " ms ('" + tarefa.Titulo + "')"
                            : "terminou em " + sw.ElapsedMilliseconds.ToString() + " ms"));
                        await TbEsperar(1500);
                        return true;
                    }
                case "foto":
                    {
                        string[] partes = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // The argument is an optional bubble index, 0 by default, and an optional
                        // limit, 180000 ms by default. Nothing else happens unless _dataAtual is
                        // set.
                        int bolha = partes.Length == 0 ? 0 : int.Parse(partes[0]);
                        int limite = partes.Length > 1 ? int.Parse(partes[1]) : 180000;
                        if (_dataAtual == null)
                        {
                            Tb("FOTO sem bolhas carregadas (rode GMBUBBLES antes)");
                            return true;
                        }
                        // Shows the bubble palette, then polls the page state every second through
                        // TesteJs until the text contains "temNUV":true or the limit passes. The
                        // text is matched literally, so any spacing inside the returned JSON
                        // matters.
                        PaletaBolhas.Mostrar(_e57Atual, _dataAtual, _viewerAtual, bolha);
                        Stopwatch sw = Stopwatch.StartNew();
                        string estado = null;
                        while (sw.ElapsedMilliseconds < limite)
                        {
                            await TbEsperar(1000);
                            estado = await PaletaBolhas.TesteJs("window.__gm ? window.__gm.estado() : null");
                            if (estado != null && estado.Contains("\"temNUV\":true")) break;
                        }
                        // The report includes the size of cloud_<bubble>.bin in _dataAtual, or
                        // AUSENTE when that file is missing.
                        string nuvem = Path.Combine(_dataAtual, "cloud_" + bolha.ToString() + ".bin");
                        Tb("FOTO bolha " + bolha.ToString() + " em " + sw.ElapsedMilliseconds.ToString() + " ms: estado=" + estado
                            + " cloud_" + bolha.ToString() + ".bin="
                            + (File.Exists(nuvem) ? new FileInfo(nuvem).Length.ToString() + " bytes" : "AUSENTE"));
                        // The script samples up to 40 pixels of NUV with a fractional stride. It
                        // keeps the first pixel that maps to a 3D point as A and the first later
                        // one more than 0.5 away from A as B; without B it measures from A to
                        // NUV.org, flagged ate_olho. It returns a, b, the distance d and A's
                        // range, or an object with erro.
                        string medida = await PaletaBolhas.TesteJs("(function(){try{if(typeof NUV==='undefined'||!NUV)return {erro:'sem NUV'};var n=NUV.col.length,A=null,B=null,ka=-1;for(var t=0;t<40&&!B;t++){var k=Math.floor(n*((t*0.618034)%1));var q=__gm.pontoNoPixel(NUV.col[k],NUV.row[k]);if(!q)continue;if(!A){A=q;ka=k;continue;}if(Math.hypot(q.x-A.x,q.y-A.y,q.z-A.z)>0.5)B=q;}if(!A)return {erro:'nenhum pixel com ponto 3D',n:n};if(!B)B={x:NUV.org[0],y:NUV.org[1],z:NUV.org[2],olho:true};return {a:[A.x,A.y,A.z],b:[B.x,B.y,B.z],d:Math.hypot(B.x-A.x,B.y-A.y,B.z-A.z),ate_olho:!!B.olho,range:A.range};}catch(e){return {erro:String(e)};}})()");
                        Tb("FOTO medicao " + medida);
                        // The measurement is saved only when the result looks like a JSON object
                        // without an erro key. It goes to TesteSalvar as a line from a to b, and d
                        // is reported with three decimals.
                        if (medida != null && medida.StartsWith("{") && !medida.Contains("\"erro\""))
                        {
                            JObject med = JObject.Parse(medida);
                            JObject salvar = new JObject();
                            salvar["tipo"] = "salvar";
                            salvar["geo"] = "linha";
                            salvar["pontos"] = new JArray(med["a"], med["b"]);
                            PaletaBolhas.TesteSalvar(salvar);
                            Tb("FOTO medicao salva no desenho: " + ((double)med["d"]).ToString("0.000", CultureInfo.InvariantCulture) + " m");
                        }
                        await TbEsperar(1500);
                        // Once past the _dataAtual check, the step always closes the palette after
                        // a final 1.5 s wait.
                        PaletaBolhas.TesteFechar();
                        return true;
                    }
                case "semjanela":
                    {
                        // The argument is a title fragment, optionally followed by a limit that
                        // defaults to 600000 ms. When the last word is a number, the title is
                        // everything before the last space.
                        string[] partes = arg.Split(' ');
                        int limite = 600000;
                        string titulo = arg;
                        int ms;
                        if (partes.Length > 1 && int.TryParse(partes[partes.Length - 1], out ms))
                        {
                            limite = ms;
                            titulo = arg.Substring(0, arg.LastIndexOf(' '));
                        }
                        Stopwatch sw = Stopwatch.StartNew();
                        string aberta = null;
                        await TbEsperar(1000);
                        // After a first 1 s wait, the loop ends as soon as no visible, non-modal,
                        // undisposed form has a title containing the fragment; modal forms are
                        // ignored here.
                        while (sw.ElapsedMilliseconds < limite)
                        {
                            aberta = null;
                            // OpenForms is copied with ToArray before the scan, because
                            // enumerating the live collection throws when forms open or close
                            // meanwhile. An exception from any single form is swallowed and that
                            // form is skipped.
                            foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray())
                            {
                                try
                                {
                                    if (!form.IsDisposed && form.Visible && !form.Modal && form.Text.IndexOf(titulo, StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        aberta = form.Text;
                                        break;
                                    }
                                }
                                catch { }
                            }
                            if (aberta == null) break;
                            await TbEsperar(500);
                        }
                        Tb("semjanela '" + titulo + "': " + (aberta != null
                            ? "NAO fechou em " + limite.ToString() + " ms ('" + aberta + "')"
                            : "fechada em " + sw.ElapsedMilliseconds.ToString() + " ms"));
                        return true;
                    }
                case "cancelar":
                    {
                        // Cancels ProgressoTarefa.Atual when there is one, reporting its title
                        // first.
                        ProgressoTarefa tarefa = ProgressoTarefa.Atual;
                        Tb("cancelar: " + (tarefa != null ? "'" + tarefa.Titulo + "'" : "NAO ha tarefa em andamento"));
                        if (tarefa != null) tarefa.Cancelar();
                        await TbEsperar(500);
                        return true;
                    }
                case "gc":
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        // Collects, waits for pending finalizers, then collects again so objects
                        // released by those finalizers are reclaimed in the same step.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                        Tb("gc em " + sw.ElapsedMilliseconds.ToString() + " ms");
                        return true;
                    }
                case "tela":
                    // File names combine the case and the argument: case c01 with argument inicio
                    // gives c01-inicio.png in _tbPasta.
                    GravarTela(Path.Combine(_tbPasta, _tbCaso + "-" + arg + ".png"));
                    return true;
                case "telanativa":
                    {
                        // Waits up to 15 s for a native window, then 1.2 s more, and passes every
                        // child window to TbRepintar before capturing.
                        Stopwatch sw = Stopwatch.StartNew();
                        IntPtr nativa = IntPtr.Zero;
                        while (sw.ElapsedMilliseconds < 15000L && (nativa = TbNativa(null)) == IntPtr.Zero)
                            await TbEsperar(200);
                        if (nativa == IntPtr.Zero)
                        {
                            Tb("telanativa: janela nativa NAO apareceu");
                            return true;
                        }
                        await TbEsperar(1200);
                        TbEnumFilhas(nativa, new TbEnumProc((h, l) => { TbRepintar(h); return true; }), IntPtr.Zero);
                        string arquivo = Path.Combine(_tbPasta, _tbCaso + "-" + arg + ".png");
                        try
                        {
                            TbRect r;
                            // The capture copies the screen area under the window's rectangle, so
                            // anything covering the window appears in the image. Any failure,
                            // including a zero-size rectangle, is reported instead of thrown.
                            TbGetWindowRect(nativa, out r);
                            Rectangle area = Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
                            using (Bitmap bmp = new Bitmap(area.Width, area.Height))
                            {
                                using (Graphics g = Graphics.FromImage(bmp))
                                    g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                                bmp.Save(arquivo, ImageFormat.Png);
                            }
                            Tb("telanativa '" + TbTituloJanela(nativa) + "' " + arquivo);
                        }
                        catch (Exception e)
                        {
                            Tb("telanativa falhou: " + e.Message);
                        }
                        return true;
                    }
                case "telatela":
                    {
                        string arquivo = Path.Combine(_tbPasta, _tbCaso + "-" + arg + ".png");
                        try
                        {
                            Rectangle monitor = Screen.FromHandle(CadApp.MainWindow.Handle).Bounds;
                            TbRect r;
                            TbGetWindowRect(CadApp.MainWindow.Handle, out r);
                            // The main window's rectangle is clipped to the monitor it is on, so
                            // parts outside that monitor are left out. An empty intersection makes
                            // the Bitmap constructor throw, which the catch reports.
                            Rectangle area = Rectangle.Intersect(monitor, Rectangle.FromLTRB(r.L, r.T, r.R, r.B));
                            using (Bitmap bmp = new Bitmap(area.Width, area.Height))
                            {
                                using (Graphics g = Graphics.FromImage(bmp))
                                    g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                                bmp.Save(arquivo, ImageFormat.Png);
                            }
                            Tb("telatela " + arquivo);
                        }
                        catch (Exception e)
                        {
                            Tb("telatela falhou: " + e.Message);
                        }
                        return true;
                    }
                case "telaform":
                    {
                        Form f = TbTopo(false);
                        if (f == null)
                        {
                            Tb("telaform: sem formulario");
                            return true;
                        }
                        string arquivo = Path.Combine(_tbPasta, _tbCaso + "-" + arg + ".png");
                        try
                        {
                            // The top form is captured with FotoJanela from its handle rather than
                            // copied from the screen.
                            using (Bitmap bmp = FotoJanela(f.Handle))
                                bmp.Save(arquivo, ImageFormat.Png);
                            Tb("telaform '" + f.Text + "' " + arquivo);
                        }
                        catch (Exception e)
                        {
                            Tb("telaform falhou: " + e.Message);
                        }
                        return true;
                    }
                case "nuvens":
                    {
                        int limite = arg.Length > 0 ? int.Parse(arg) : 600000;
                        // The argument is a limit, 600000 ms by default. New clouds are counted
                        // against _tbNuvensNoCaso, which holds the count at the start of the case
                        // or after the previous nuvens step.
                        int antes = _tbNuvensNoCaso;
                        Stopwatch sw = Stopwatch.StartNew();
                        int ultima = -1;
                        long desde = 0L;
                        while (sw.ElapsedMilliseconds < limite)
                        {
                            await TbEsperar(500);
                            // Each 500 ms round answers the Inserir a nuvem question by clicking
                            // the button whose DialogResult is Yes. It then reports every visible
                            // modal JanelaMensagem with its label texts and dismisses it with its
                            // OK button.
                            Form pergunta = TbForm("Inserir a nuvem");
                            if (pergunta != null && pergunta.Visible)
                            {
                                Tb("PERGUNTA 'Inserir a nuvem' apareceu em " + sw.ElapsedMilliseconds.ToString() + " ms");
                                Button sim = TbAchar(pergunta, c => c is Button && ((Button)c).DialogResult == DialogResult.Yes) as Button;
                                if (sim != null) sim.PerformClick();
                                await TbEsperar(800);
                            }
                            foreach (Form janela in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray())
                            {
                                if (!janela.Visible || !janela.Modal || janela.GetType().Name != "JanelaMensagem") continue;
                                Tb("MENSAGEM '" + janela.Text + "': " + string.Join(" | ", TbTodos(janela).Where(c => c is Label).Select(c => c.Text)));
                                Button ok = TbTodos(janela).OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.OK);
                                if (ok != null) ok.PerformClick();
                                await TbEsperar(800);
                            }
                            int agora = TbContarNuvens(doc.Database);
                            // The drawing counts as idle when no command runs, no unfinished task
                            // exists and TbTopo(true) finds no form.
                            bool ocioso = string.IsNullOrEmpty(doc.CommandInProgress)
                                && (ProgressoTarefa.Atual == null || ProgressoTarefa.Atual.Terminou)
                                && TbTopo(true) == null;
                            // Any change in the count, or any busy round, restarts the quiet
                            // timer; ultima starts at -1, so the first round always does. The loop
                            // ends after 8 s of quiet when new clouds exist, or after 60 s of
                            // quiet when none do. Because && binds tighter than ||, the two pairs
                            // are tested separately.
                            if (agora != ultima || !ocioso)
                            {
                                ultima = agora;
                                desde = sw.ElapsedMilliseconds;
                            }
                            else if (agora > antes && sw.ElapsedMilliseconds - desde >= 8000L || agora <= antes && sw.ElapsedMilliseconds - desde >= 60000L)
                                break;
                        }
                        int total = TbContarNuvens(doc.Database);
                        Form aberto = TbTopo(true);
                        // The reported seconds take the quiet period back out of the elapsed time.
                        // With antes 2, a third cloud counted at 30 s and quiet until about 38 s,
                        // the report reads 1 nova(s) em 30 s; Math.Max keeps the figure from going
                        // negative.
                        Tb("NUVENS " + (total - antes).ToString() + " nova(s) em "
                            + Math.Max(0L, (sw.ElapsedMilliseconds - (total <= antes ? 60000 : 8000)) / 1000L).ToString() + " s"
                            + (sw.ElapsedMilliseconds < limite ? "" : " (TEMPO ESGOTADO)")
                            + (aberto == null ? "" : " — formulario aberto: '" + TbTopo(true).Text + "'"));
                        // Moves the baseline forward, so a following nuvens step in the same case
                        // counts only the clouds added after this one.
                        _tbNuvensNoCaso = total;
                        return true;
                    }
                case "contar":
                    {
                        Database db = doc.Database;
                        // Counts every model-space entity by runtime type and layer, as in
                        // DBPoint@0=9. The keys are sorted, so the report lists them in order
                        // after the total; the optional arg is only a label.
                        SortedDictionary<string, int> contagem = new SortedDictionary<string, int>();
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                            foreach (ObjectId id in ms)
                            {
                                Entity ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                                string chave = ent.GetType().Name + "@" + ent.Layer;
                                int atual;
                                contagem[chave] = (contagem.TryGetValue(chave, out atual) ? atual : 0) + 1;
                            }
                            tr.Abort();
                        }
                        Tb("CONTAGEM " + (arg.Length > 0 ? arg + " " : "") + contagem.Values.Sum().ToString() + " entidades: "
                            + string.Join(", ", contagem.Select(kv => kv.Key + "=" + kv.Value.ToString())));
                        return true;
                    }
                case "combo":
                    {
                        // The argument is start=text. The combo is the first on the top form whose
                        // current Text starts with start, and the chosen item is the first whose
                        // text contains text, both case-insensitive. An argument without '='
                        // throws.
                        int igual = arg.IndexOf('=');
                        string ini = arg.Substring(0, igual);
                        string texto = arg.Substring(igual + 1);
                        Form f = TbTopo(false);
                        ComboBox combo = f != null
                            ? TbTodos(f).OfType<ComboBox>().FirstOrDefault(c => (c.Text ?? "").StartsWith(ini, StringComparison.OrdinalIgnoreCase))
                            : null;
                        int achou = -1;
                        if (combo != null)
                        {
                            for (int i = 0; i < combo.Items.Count && achou < 0; i++)
                            {
                                object item = combo.Items[i];
                                if (((item == null ? null : item.ToString()) ?? "").IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0)
                                    achou = i;
                            }
                        }
                        // achou stays -1 whenever combo is null, so SelectedIndex is only set on a
                        // found combo with a matching item.
                        if (achou >= 0) combo.SelectedIndex = achou;
                        string res;
                        if (combo != null)
                        {
                            if (achou >= 0)
                            {
                                object item = combo.Items[achou];
                                res = "item " + achou.ToString() + " '" + (item == null ? null : item.ToString()) + "'";
                            }
                            else
                                res = "item NAO achado";
                        }
                        else
                            res = "lista NAO achada";
                        Tb("combo '" + ini + "' = '" + texto + "': " + res);
                        await TbEsperar(500);
                        return true;
                    }
                case "texto":
                    {
                        Form f = TbTopo(false);
                        // Reports the text of every visible control on the top form that contains
                        // arg, joined by " || ", or NAO achado when there is none.
                        List<string> textos = f != null
                            ? TbTodos(f).Where(c => c.Visible && (c.Text ?? "").IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0).Select(c => c.Text).ToList()
                            : new List<string>();
                        Tb("TEXTO '" + arg + "': " + (textos.Count != 0 ? string.Join(" || ", textos) : "NAO achado"));
                        return true;
                    }
                case "fichas":
                    {
                        // Reads every block reference in model space for which FichaPlanta.Ler
                        // returns a record. The step reports a count line, then one FICHA line per
                        // record with names, origin, family, model, height, insertion z, optional
                        // fid with its municipality, and warnings.
                        Database db = doc.Database;
                        List<string> fichas = new List<string>();
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                            foreach (ObjectId id in ms)
                            {
                                BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                                if (br == null) continue;
                                // Block references for which Ler returns null are skipped.
                                FichaPlanta ficha = FichaPlanta.Ler(br);
                                if (ficha == null) continue;
                                fichas.Add(ficha.Especie + " [" + ficha.NomeComum + " / " + ficha.NomeCientifico + " / " + ficha.Origem + " / " + ficha.Familia
                                    + "] ficha_rs=" + ficha.FichaRs + " modelo=" + ficha.Modelo
                                    + " alt=" + ficha.Altura(br).ToString("0.0", CultureInfo.InvariantCulture)
                                    + " z=" + br.Position.Z.ToString("0", CultureInfo.InvariantCulture)
                                    + (ficha.Fid.HasValue ? " fid=" + ficha.Fid.ToString() + "@" + ficha.Municipio : "")
                                    + " avisos=" + (ficha.Avisos ?? "-"));
                            }
                            tr.Abort();
                        }
                        Tb("FICHAS " + fichas.Count.ToString());
                        foreach (string ficha in fichas)
                            Tb("FICHA " + ficha);
                        return true;
                    }
                case "faixabotao":
                    // Reports the text that TbBotaoFaixa returns for arg.
                    Tb("FAIXABOTAO " + arg + ": " + TbBotaoFaixa(arg));
                    return true;
                case "fim":
                    return false;
                default:
                    // An unknown operation is only reported, and it still returns true.
                    Tb("passo desconhecido '" + op + "'");
                    return true;
            }
        }
    }
}
