/*
 * Runs one step of a scripted UI test inside the CAD host: TbPasso takes an operation word and its
 * argument, acts on the drawing, WinForms dialogs, native Win32 windows, the mouse and keyboard,
 * or the plugin's session objects, and reports each outcome through Tb. Most steps find their
 * target through TbTopo, TbAchar and TbTodos, and many await TbEsperar before returning. The
 * "caso" step resets the shared per-case state (_tbCaso, the cloud baseline _tbNuvensNoCaso and
 * the watchers) that later steps such as "nuvens" and the screenshot steps read. Steps that switch
 * or open documents run their awaits under _tbContexto and then install a fresh TbContexto.
 * TbClasseJanela, built on the GetClassNameW import, supplies the window class names the
 * native-dialog steps match on.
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
using Bricscad.ApplicationServices;
using Newtonsoft.Json.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using CadApp = Bricscad.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Imports the Unicode GetClassNameW from user32 under a local name; it copies the class
        /// name of a window handle into the buffer, writing at most max characters.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        private static extern int TbGetClassName(IntPtr hWnd, StringBuilder nome, int max);

        /// <summary>
        /// Returns the Win32 class name of a window, such as "Edit" or "SysTreeView32", which the
        /// "arquivo" and "telanativa" steps use to tell child controls apart.
        /// </summary>
        private static string TbClasseJanela(IntPtr h)
        {
            // A capacity of 256 characters is passed as the limit, so a longer class name is cut
            // off at that length.
            var sb = new StringBuilder(256);
            TbGetClassName(h, sb, sb.Capacity);
            return sb.ToString();
        }

        /// <summary>Executa um passo do roteiro de teste (op + argumento) e registra o resultado
        /// no trace. Devolve false só no passo "fim".</summary>
        private static async Task<bool> TbPasso(string op, string arg)
        {
            // The step still runs when it is on the wrong thread; the mismatch is only written to
            // the trace so the log shows which step left the CAD thread. A _tbThread of zero turns
            // the check off.
            if (_tbThread != 0 && Thread.CurrentThread.ManagedThreadId != _tbThread)
                Tb("ERRO passo '" + op + "' fora da thread do CAD (thread " +
                    Thread.CurrentThread.ManagedThreadId + ")");
            // Captured once per step; steps that switch documents (desenho, abrirdwg, novaaba,
            // ativar) read MdiActiveDocument again for their log line, because this reference
            // still points to the previous document.
            Document doc = CadApp.DocumentManager.MdiActiveDocument;

            switch (op)
            {
                // Starts a new test case. It first clears any forms left over by the previous
                // case, then resets the per-case state.
                case "caso":
                {
                    // fecha formulários que sobraram do caso anterior
                    for (Form aberto; (aberto = TbTopo(true)) != null; )
                    {
                        // The loop variable is copied into a local so the lambda passed to Invoke
                        // captures this particular form.
                        Form sobra = aberto;
                        Tb("SOBRA do caso anterior: '" + sobra.Text + "' (" + sobra.GetType().Name + ") fechado");
                        // Close is marshalled with Invoke when the form belongs to another UI
                        // thread; otherwise it is called directly.
                        if (sobra.InvokeRequired) sobra.Invoke(new Action(() => sobra.Close()));
                        else sobra.Close();
                        await TbEsperar(1500);
                        // If the same form is still on top after closing and waiting, the loop
                        // stops instead of retrying that form forever.
                        if (TbTopo(true) == sobra) break;
                    }
                    // The case name becomes the prefix of every screenshot file written by "tela",
                    // "telanativa", "telatela" and "telaform".
                    _tbCaso = arg;
                    TbVigiaForms.N = 0;
                    // Baseline cloud count for this case; the "nuvens" step measures new clouds
                    // against it.
                    _tbNuvensNoCaso = TbContarNuvens(doc.Database);
                    T3Vigia.Zerar();
                    Tb("CASO " + arg);
                    // Any failure writing the banner to the command line is ignored so the case
                    // still starts.
                    try { doc.Editor.WriteMessage("\n=== CASO " + arg + " ===\n"); } catch { }
                    break;
                }
                case "enviar":
                {
                    // Queues the text on the command line of the active document (activate true,
                    // no wrap-up of an inactive document, no echo) and returns without waiting for
                    // the command to finish.
                    doc.SendStringToExecute(TbTexto(arg), true, false, false);
                    await TbEsperar(400);
                    break;
                }
                case "cmd":
                {
                    await TbCmd(TbTexto(arg));
                    break;
                }
                // Waits for a form whose title matches. A trailing integer is taken as the timeout
                // in ms: "Exportar camadas 5000" waits up to 5000 ms for "Exportar camadas", while
                // "Salvar" waits the default 15000 ms.
                case "form":
                {
                    string[] partes = arg.Split(' ');
                    int limite = 15000;
                    string titulo = arg;
                    // The last word counts as a timeout only when there are at least two words and
                    // it parses as an int, so a title that really ends in a number must be
                    // followed by an explicit timeout.
                    if (partes.Length > 1 && int.TryParse(partes[partes.Length - 1], out int ms))
                    {
                        limite = ms;
                        titulo = string.Join(" ", partes.Take(partes.Length - 1));
                    }
                    var sw = Stopwatch.StartNew();
                    Form achado = null;
                    // Polls TbForm every 100 ms until it returns a form or the time runs out;
                    // achado stays null on timeout.
                    while (sw.ElapsedMilliseconds < limite && (achado = TbForm(titulo)) == null)
                        await TbEsperar(100);
                    Tb(achado == null
                        ? "form '" + titulo + "' NAO apareceu em " + limite + " ms"
                        : "form '" + achado.Text + "' em " + sw.ElapsedMilliseconds + " ms");
                    await TbEsperar(600);
                    break;
                }
                // Clicks a control on the top form by its visible text. The text is compared with
                // '&' mnemonic markers removed, trimmed and case-insensitively, so "&Salvar "
                // matches "salvar".
                case "clicar":
                {
                    Form form = TbTopo(false);
                    Control alvo = form != null
                        ? TbAchar(form, c => (c.Text ?? "").Replace("&", "").Trim().Equals(arg, StringComparison.OrdinalIgnoreCase))
                        : null;
                    var sw = Stopwatch.StartNew();
                    // A control that exists but is disabled is polled every 250 ms for up to 15 s
                    // before the click is attempted.
                    while (alvo != null && !alvo.Enabled && sw.ElapsedMilliseconds < 15000)
                        await TbEsperar(250);
                    Tb(alvo != null
                        ? "clicar '" + arg + "' (" + alvo.GetType().Name + (alvo.Enabled ? "" : ", DESABILITADO") + ")"
                        : "clicar '" + arg + "': controle NAO achado" +
                          (form != null ? " em '" + form.Text + "'" : " (sem formulario)"));
                    // A control still disabled after the wait is logged as DESABILITADO and left
                    // unclicked.
                    if (alvo != null && alvo.Enabled)
                    {
                        // Buttons use PerformClick; any other control gets its protected
                        // Control.OnClick called through reflection, which raises its Click event.
                        if (alvo is Button botao) botao.PerformClick();
                        else typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(alvo, new object[] { EventArgs.Empty });
                    }
                    await TbEsperar(800);
                    break;
                }
                // Matches only check boxes and radio buttons, using the same text rule as
                // "clicar".
                case "marcar":
                {
                    Form form = TbTopo(false);
                    Control alvo = form != null
                        ? TbAchar(form, c => (c is CheckBox || c is RadioButton) &&
                            (c.Text ?? "").Replace("&", "").Trim().Equals(arg, StringComparison.OrdinalIgnoreCase))
                        : null;
                    // A check box is toggled, not set, so running the step twice on one box
                    // returns it to its first state; a radio button is always set to checked.
                    if (alvo is CheckBox caixa) caixa.Checked = !caixa.Checked;
                    else if (alvo is RadioButton radio) radio.Checked = true;
                    Tb("marcar '" + arg + "': " + (alvo != null ? "ok" : "NAO achado"));
                    await TbEsperar(300);
                    break;
                }
                // The argument is "label=value", split at the first '='. Without an '=' IndexOf
                // returns -1 and Substring throws. The label is matched by prefix, not by whole
                // text.
                case "valor":
                {
                    int igual = arg.IndexOf('=');
                    string rotulo = arg.Substring(0, igual);
                    string valor = arg.Substring(igual + 1);
                    Form form = TbTopo(false);
                    Control rot = form != null
                        ? TbAchar(form, c => c is Label &&
                            (c.Text ?? "").Replace("&", "").Trim().StartsWith(rotulo, StringComparison.OrdinalIgnoreCase))
                        : null;
                    Control campo = null;
                    if (rot != null)
                    {
                        // campo editável mais próximo do rótulo
                        Point pr = form.PointToClient(rot.Parent.PointToScreen(rot.Location));
                        // Chooses the TextBox, NumericUpDown or ComboBox nearest the label, with
                        // vertical distance weighted four times: with the label at (10,50), a box
                        // at (120,52) scores 2*4+110=118 and beats a box at (10,80), which scores
                        // 30*4+0=120, so a field on the same row is preferred.
                        campo = TbTodos(form)
                            .Where(c => c is TextBox || c is NumericUpDown || c is ComboBox)
                            .OrderBy(c =>
                            {
                                Point p = form.PointToClient(c.Parent.PointToScreen(c.Location));
                                return Math.Abs(p.Y - pr.Y) * 4 + Math.Abs(p.X - pr.X);
                            })
                            .FirstOrDefault();
                    }
                    // A NumericUpDown value is parsed with the invariant culture, so the script
                    // must use '.' as the decimal separator whatever the system locale.
                    if (campo is NumericUpDown numero)
                        numero.Value = decimal.Parse(valor, CultureInfo.InvariantCulture);
                    else if (campo is ComboBox combo && combo.DropDownStyle == ComboBoxStyle.DropDownList)
                    {
                        int indice = combo.FindStringExact(valor);
                        if (indice < 0) indice = combo.FindString(valor);
                        if (indice >= 0) combo.SelectedIndex = indice;
                    }
                    else if (campo != null)
                        campo.Text = valor;
                    Tb("valor '" + rotulo + "' = '" + valor + "': " +
                        (campo != null ? campo.GetType().Name + " ok" : "campo NAO achado"));
                    await TbEsperar(300);
                    break;
                }
                // Selects the item at the given zero-based index in the first list-like control of
                // the top form. Each type is selected only when the index is below its item count;
                // otherwise only the control type is logged.
                case "lista":
                {
                    int indice = int.Parse(arg);
                    Form form = TbTopo(false);
                    Control lista = form != null
                        ? TbAchar(form, c => c is ListBox || c is ComboBox || c is ListView || c is DataGridView)
                        : null;
                    if (lista is ListBox caixaLista && caixaLista.Items.Count > indice)
                        caixaLista.SelectedIndex = indice;
                    else if (lista is ComboBox combo && combo.Items.Count > indice)
                        combo.SelectedIndex = indice;
                    else if (lista is ListView vista && vista.Items.Count > indice)
                    {
                        // A ListView item is both selected and focused so handlers keyed on either
                        // the selection or the focused item see it.
                        vista.Items[indice].Selected = true;
                        vista.Items[indice].Focused = true;
                    }
                    else if (lista is DataGridView grade && grade.Rows.Count > indice)
                        grade.CurrentCell = grade.Rows[indice].Cells.Cast<DataGridViewCell>().First(cel => cel.Visible);
                    Tb("lista " + indice + ": " + (lista != null ? lista.GetType().Name : "NAO achada"));
                    await TbEsperar(500);
                    break;
                }
                // Selects a list item by text. The exact pass runs over all items before the
                // substring pass, and both stop once achado is set, so an exact match wins even
                // when a partial match comes earlier in the list.
                case "listatexto":
                {
                    Form form = TbTopo(false);
                    Control lista = form != null ? TbAchar(form, c => c is ListView || c is ListBox) : null;
                    int achado = -1;
                    // primeiro texto exato, depois trecho
                    Func<string, bool>[] criterios =
                    {
                        s => s.Equals(arg, StringComparison.OrdinalIgnoreCase),
                        s => s.IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0
                    };
                    if (lista is ListView vista)
                    {
                        // Each ListView item is tested on its own text and on all subitem texts
                        // joined with spaces, so a word from any column can match.
                        foreach (var criterio in criterios)
                            for (int i = 0; i < vista.Items.Count && achado < 0; i++)
                                if (criterio(vista.Items[i].Text ?? "") ||
                                    criterio(string.Join(" ", vista.Items[i].SubItems
                                        .Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text))))
                                    achado = i;
                        if (achado >= 0)
                        {
                            // The previous selection is cleared first so a multi-select ListView
                            // ends with only the found item selected, and EnsureVisible scrolls it
                            // into view.
                            vista.SelectedItems.Clear();
                            vista.Items[achado].Selected = true;
                            vista.Items[achado].Focused = true;
                            vista.EnsureVisible(achado);
                        }
                    }
                    else if (lista is ListBox caixaLista)
                    {
                        foreach (var criterio in criterios)
                            for (int i = 0; i < caixaLista.Items.Count && achado < 0; i++)
                                if (criterio(caixaLista.Items[i]?.ToString() ?? ""))
                                    achado = i;
                        if (achado >= 0) caixaLista.SelectedIndex = achado;
                    }
                    Tb("listatexto '" + arg + "': " + (lista != null
                        ? (achado >= 0 ? "item " + achado : "item NAO achado")
                        : "lista NAO achada"));
                    await TbEsperar(500);
                    break;
                }
                // Logs the items of every ListView and ListBox on the top form, joined with " ||
                // ", as a diagnostic. Null item texts are written as empty strings.
                case "itens":
                {
                    Form form = TbTopo(false);
                    List<Control> listas = form != null
                        ? TbTodos(form).Where(c => c is ListView || c is ListBox).ToList()
                        : new List<Control>();
                    foreach (Control lista in listas)
                    {
                        IEnumerable<string> textos = lista is ListView vista
                            ? vista.Items.Cast<ListViewItem>().Select(item => item.Text)
                            : ((ListBox)lista).Items.Cast<object>().Select(o => o?.ToString());
                        List<string> itens = textos.Select(t => t ?? "").ToList();
                        Tb("ITENS " + lista.GetType().Name + " " + itens.Count + ": " + string.Join(" || ", itens));
                    }
                    if (listas.Count == 0)
                        Tb("ITENS: nenhuma lista em '" + form?.Text + "'");
                    break;
                }
                // Checks the item at the given index in the first ListView with check boxes or
                // CheckedListBox on the top form; an index at or beyond the count logs NAO achado.
                case "checar":
                {
                    int indice = int.Parse(arg);
                    Form form = TbTopo(false);
                    Control lista = form != null
                        ? TbAchar(form, c => (c is ListView v && v.CheckBoxes) || c is CheckedListBox)
                        : null;
                    string marcado = null;
                    if (lista is ListView vista && vista.Items.Count > indice)
                    {
                        vista.Items[indice].Checked = true;
                        marcado = vista.Items[indice].Text;
                    }
                    else if (lista is CheckedListBox caixas && caixas.Items.Count > indice)
                    {
                        caixas.SetItemChecked(indice, true);
                        marcado = caixas.Items[indice].ToString();
                    }
                    Tb("checar " + indice + ": " + (marcado ?? "NAO achado"));
                    await TbEsperar(400);
                    break;
                }
                // Drives a native file or folder dialog. It waits up to 15 s for the window, types
                // the path into its first "Edit" child, or into the folder tree when there is no
                // edit box, then sends OK and accepts any overwrite prompt.
                case "arquivo":
                {
                    var sw = Stopwatch.StartNew();
                    IntPtr janela = IntPtr.Zero;
                    while (sw.ElapsedMilliseconds < 15000 && (janela = TbNativa(null)) == IntPtr.Zero)
                        await TbEsperar(200);
                    if (janela == IntPtr.Zero)
                    {
                        Tb("arquivo: janela nativa NAO apareceu");
                        break;
                    }
                    IntPtr edit = IntPtr.Zero;
                    // Enumeration stops at the first child with class "Edit", which is the one
                    // that gets the path.
                    TbEnumFilhas(janela, new TbEnumProc((h, l) =>
                    {
                        if (TbClasseJanela(h) == "Edit") { edit = h; return false; }
                        return true;
                    }), IntPtr.Zero);
                    if (edit == IntPtr.Zero)
                    {
                        // seletor de pasta (árvore) em vez de campo de nome
                        bool arvore = false;
                        TbEnumFilhas(janela, new TbEnumProc((h, l) =>
                        {
                            if (TbClasseJanela(h) == "SysTreeView32") { arvore = true; return false; }
                            return true;
                        }), IntPtr.Zero);
                        if (!arvore)
                        {
                            Tb("arquivo: campo NAO achado em '" + TbTituloJanela(janela) + "'");
                            break;
                        }
                        // For the folder picker a path that is not an existing directory is
                        // reduced to its parent directory, so a file path selects the folder that
                        // holds it.
                        string pasta = Directory.Exists(arg) ? arg : Path.GetDirectoryName(arg);
                        // The wParam of 1 tells the folder browser that lParam is a path string
                        // rather than an item list.
                        TbSetText(janela, 1127, 1, pasta);              // BFFM_SETSELECTIONW
                        await TbEsperar(600);
                        TbPostMessage(janela, 273, 1, IntPtr.Zero);     // WM_COMMAND, IDOK
                        Tb("arquivo (pasta) '" + pasta + "' em '" + TbTituloJanela(janela) + "'");
                        await TbEsperar(1500);
                        break;
                    }
                    // WM_SETTEXT sets the edit text directly without keyboard input, and OK is
                    // posted to the dialog, not to the edit box.
                    TbSetText(edit, 12, IntPtr.Zero, arg);              // WM_SETTEXT
                    await TbEsperar(300);
                    TbPostMessage(janela, 273, 1, IntPtr.Zero);
                    Tb("arquivo '" + arg + "' em '" + TbTituloJanela(janela) + "'");
                    await TbEsperar(1500);
                    // If the same dialog is still the native window after the first OK, a second
                    // OK is posted.
                    if (TbNativa(null) == janela)
                    {
                        TbPostMessage(janela, 273, 1, IntPtr.Zero);
                        await TbEsperar(1000);
                    }
                    IntPtr confirmar = TbNativa("Confirmar");
                    if (confirmar != IntPtr.Zero)
                    {
                        // Both the task-dialog button click and a plain WM_COMMAND with the same
                        // id 6 are posted to the "Confirmar" window, so the overwrite prompt
                        // answers yes whichever of the two it handles.
                        TbPostMessage(confirmar, 1126, 6, IntPtr.Zero); // TDM_CLICK_BUTTON, IDYES
                        TbPostMessage(confirmar, 273, 6, IntPtr.Zero);
                        Tb("arquivo: substituir o existente ('" + TbTituloJanela(confirmar) + "')");
                        await TbEsperar(1000);
                    }
                    break;
                }
                // Closes the top form without pressing any of its buttons; with no form only
                // "(nenhum)" is logged.
                case "fechar":
                {
                    Form form = TbTopo(false);
                    Tb("fechar '" + (form?.Text ?? "(nenhum)") + "'");
                    form?.Close();
                    await TbEsperar(800);
                    break;
                }
                // A native dialog takes priority and gets IDCANCEL; only when none is open is a
                // real Escape key press sent to the top form or the main CAD window.
                case "esc":
                {
                    IntPtr nativa = TbNativa(null);
                    if (nativa != IntPtr.Zero)
                    {
                        TbPostMessage(nativa, 273, 2, IntPtr.Zero);     // WM_COMMAND, IDCANCEL
                        Tb("esc (janela nativa '" + TbTituloJanela(nativa) + "')");
                        await TbEsperar(1000);
                        break;
                    }
                    Form form = TbTopo(false);
                    // SendInput goes to whatever window has focus, so the target is brought to the
                    // front before the keys are sent.
                    NvTrazerParaFrente(form == null ? CadApp.MainWindow.Handle : form.Handle);
                    await TbEsperar(150);
                    // Type 1 marks a keyboard input; the pair is key down then key up of virtual
                    // key 27, and flag 2 marks the release.
                    var baixa = new NvEntrada { Tipo = 1 };
                    baixa.U.K = new NvTecla { Vk = 27 };
                    var solta = new NvEntrada { Tipo = 1 };
                    solta.U.K = new NvTecla { Vk = 27, Flags = 2u };
                    NvSendInput(2, new[] { baixa, solta }, Marshal.SizeOf(typeof(NvEntrada)));
                    Tb("esc" + (form == null ? "" : " (no formulario '" + form.Text + "')"));
                    await TbEsperar(800);
                    break;
                }
                // Waits until the CAD is idle: no command running, no open form and no native
                // dialog. The default limit is 20000 ms.
                case "livre":
                {
                    int limite = arg.Length > 0 ? int.Parse(arg) : 20000;
                    var sw = Stopwatch.StartNew();
                    while (sw.ElapsedMilliseconds < limite &&
                           (!string.IsNullOrEmpty(doc.CommandInProgress) || TbTopo(true) != null ||
                            TbNativa(null) != IntPtr.Zero))
                        await TbEsperar(100);
                    // The state is read again after the loop so the log reports why it ended,
                    // timeout or idle, together with whatever is still open and the T3Vigia
                    // summary.
                    Form aberto = TbTopo(true);
                    IntPtr nativa = TbNativa(null);
                    bool livre = string.IsNullOrEmpty(doc.CommandInProgress) && aberto == null && nativa == IntPtr.Zero;
                    Tb("LIVRE " + (livre ? "ok" : "NAO") + " em " + sw.ElapsedMilliseconds +
                        " ms cmd='" + doc.CommandInProgress + "'" +
                        (aberto == null ? "" : " form='" + aberto.Text + "'") +
                        (nativa == IntPtr.Zero ? "" : " nativa='" + TbTituloJanela(nativa) + "'") +
                        " " + T3Vigia.Texto());
                    break;
                }
                // Makes a drawing. With "path semsc" the current database is saved to that path
                // and reopened; otherwise T3PrepararDesenho builds it with a georeference. The
                // path is split at the first space, so it cannot contain spaces.
                case "desenho":
                {
                    string[] partes = arg.Split(new[] { ' ' }, 2);
                    if (partes.Length > 1 && partes[1] == "semsc")
                    {
                        // CreateDirectory makes the whole target folder chain and does nothing
                        // when it already exists.
                        Directory.CreateDirectory(Path.GetDirectoryName(partes[0]));
                        // SaveAs runs under a document lock because the step is not running inside
                        // a command that would hold one.
                        using (doc.LockDocument())
                            doc.Database.SaveAs(partes[0], DwgVersion.AC1032);
                        CadApp.DocumentManager.MdiActiveDocument = CadApp.DocumentManager.Open(partes[0], false);
                        await TbEsperar(1500);
                    }
                    else
                    {
                        // The await inside runs under _tbContexto, so its continuation is posted
                        // there; the finally installs a new TbContexto even when preparation
                        // throws.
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
                    break;
                }
                // Opens a DWG and makes it the active document. A failure is logged and the step
                // continues, so the next log line shows the document still active.
                case "abrirdwg":
                {
                    SynchronizationContext.SetSynchronizationContext(_tbContexto);
                    try
                    {
                        CadApp.DocumentManager.MdiActiveDocument = CadApp.DocumentManager.Open(arg, false);
                        await TbEsperar(4000);
                    }
                    catch (Exception ex)
                    {
                        Tb("abrirdwg FALHOU: " + ex.Message);
                    }
                    finally
                    {
                        SynchronizationContext.SetSynchronizationContext(TbContexto.Instalar());
                    }
                    Tb("abrirdwg " + CadApp.DocumentManager.MdiActiveDocument.Name);
                    break;
                }
                // Creates an empty drawing file, deleting any file already there, opens it as a
                // new tab and writes the georeference into it.
                case "novaaba":
                {
                    SynchronizationContext.SetSynchronizationContext(_tbContexto);
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(arg));
                        if (File.Exists(arg)) File.Delete(arg);
                        // new Database(true, true) builds a default drawing with no document
                        // attached; it is saved and disposed before being opened through the
                        // document manager.
                        using (var novo = new Database(true, true))
                            novo.SaveAs(arg, DwgVersion.AC1032);
                        CadApp.DocumentManager.MdiActiveDocument = CadApp.DocumentManager.Open(arg, false);
                        await TbEsperar(3000);
                        // Runs after the new document has become active, under its lock, so
                        // GravarGeoref acts on the just-opened tab.
                        using (CadApp.DocumentManager.MdiActiveDocument.LockDocument())
                            XDataHelper.GravarGeoref(new GeorefTransform { Epsg = 31982 });
                    }
                    catch (Exception ex)
                    {
                        Tb("novaaba FALHOU: " + ex.Message);
                    }
                    finally
                    {
                        SynchronizationContext.SetSynchronizationContext(TbContexto.Instalar());
                    }
                    Tb("novaaba " + CadApp.DocumentManager.MdiActiveDocument.Name +
                        " (abertos: " + CadApp.DocumentManager.Count + ")");
                    break;
                }
                // Activates the open document whose name contains the argument. The loop does not
                // break, so when several names match, the last one enumerated wins.
                case "ativar":
                {
                    Document aba = null;
                    foreach (Document d in CadApp.DocumentManager)
                        if (d.Name.IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0)
                            aba = d;
                    if (aba == null)
                    {
                        Tb("ativar '" + arg + "': aba NAO achada");
                        break;
                    }
                    // Switching the active document is done under _tbContexto like the open steps,
                    // and the fresh context is installed afterwards.
                    SynchronizationContext.SetSynchronizationContext(_tbContexto);
                    try
                    {
                        CadApp.DocumentManager.MdiActiveDocument = aba;
                        await TbEsperar(2500);
                    }
                    finally
                    {
                        SynchronizationContext.SetSynchronizationContext(TbContexto.Instalar());
                    }
                    Tb("ativar " + CadApp.DocumentManager.MdiActiveDocument.Name);
                    break;
                }
                // Lists the point clouds in model space as handle@layer with their easting and
                // northing extents rounded to whole units.
                case "nuvemid":
                {
                    Database db = doc.Database;
                    var nuvens = new List<string>();
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var espaco = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                        foreach (ObjectId id in espaco)
                        {
                            // The filter uses ObjectClass.Name, so entities that are not point
                            // clouds are never opened.
                            if (id.ObjectClass == null ||
                                id.ObjectClass.Name.IndexOf("PointCloud", StringComparison.OrdinalIgnoreCase) < 0)
                                continue;
                            var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                            string extensao;
                            // GeometricExtents can throw for an entity without computable bounds;
                            // that cloud is listed as "sem extensão" instead of ending the step.
                            try
                            {
                                Extents3d e = ent.GeometricExtents;
                                extensao = string.Format(CultureInfo.InvariantCulture, "E {0:F0}-{1:F0} N {2:F0}-{3:F0}",
                                    e.MinPoint.X, e.MaxPoint.X, e.MinPoint.Y, e.MaxPoint.Y);
                            }
                            catch
                            {
                                extensao = "sem extensão";
                            }
                            nuvens.Add(id.Handle + "@" + ent.Layer + " " + extensao);
                        }
                        // The transaction only read objects, so it is aborted rather than
                        // committed.
                        tr.Abort();
                    }
                    Tb("NUVEMID " + (arg.Length > 0 ? arg + " " : "") + Path.GetFileName(doc.Name) + ": " +
                        nuvens.Count + " nuvem(ns)" +
                        (nuvens.Count > 0 ? " | " + string.Join(" | ", nuvens) : ""));
                    break;
                }
                // Adds an n×n grid of DBPoints. For "1000 2000 10 3" x and y take 995, 1000 and
                // 1005, giving 9 points; z = 100 + 5*sin(0.5i)*cos(0.4j) stays between 95 and 105.
                case "pontos":
                {
                    // centro X, centro Y, lado, pontos por lado
                    double[] v = arg.Split(' ').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    // Division by (n - 1) below means the grid expects at least 2 points per side.
                    int n = (int)v[3];
                    using (doc.LockDocument())
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var espaco = (BlockTableRecord)tr.GetObject(
                            SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                        for (int i = 0; i < n; i++)
                        {
                            for (int j = 0; j < n; j++)
                            {
                                double x = v[0] - v[2] / 2d + v[2] * i / (n - 1);
                                double y = v[1] - v[2] / 2d + v[2] * j / (n - 1);
                                var ponto = new DBPoint(new Point3d(x, y, 100d + 5d * Math.Sin(i * 0.5) * Math.Cos(j * 0.4)));
                                espaco.AppendEntity(ponto);
                                tr.AddNewlyCreatedDBObject(ponto, true);
                            }
                        }
                        tr.Commit();
                    }
                    Tb("pontos " + (n * n) + " criados");
                    break;
                }
                // Moves the main window to the screen at the given index of Screen.AllScreens. It
                // first restores the window, places it 50 px inside that screen's working area,
                // then maximizes it so maximizing happens on that screen.
                case "monitor":
                {
                    Screen tela = Screen.AllScreens[int.Parse(arg)];
                    IntPtr principal = CadApp.MainWindow.Handle;
                    TbShowWindow(principal, 9);                         // SW_RESTORE
                    TbMover(principal, tela.WorkingArea.X + 50, tela.WorkingArea.Y + 50,
                        tela.WorkingArea.Width - 100, tela.WorkingArea.Height - 100, true);
                    await TbEsperar(800);
                    TbShowWindow(principal, 3);                         // SW_MAXIMIZE
                    await TbEsperar(2000);
                    Tb("monitor " + arg + " " + tela.DeviceName + " " + tela.Bounds);
                    break;
                }
                // Sets or clears a process environment variable from "NAME=value". With nothing
                // after '=' the value is null, which removes the variable; names containing SENHA
                // have their value masked in the log.
                case "env":
                {
                    int igual = arg.IndexOf('=');
                    string nome = arg.Substring(0, igual);
                    Environment.SetEnvironmentVariable(nome,
                        igual + 1 < arg.Length ? arg.Substring(igual + 1) : null);
                    Tb("env " + (nome.IndexOf("SENHA", StringComparison.OrdinalIgnoreCase) >= 0 ? nome + "=***" : arg));
                    break;
                }
                case "aba":
                {
                    Tb("aba: " + TbAtivarAba());
                    await TbEsperar(1500);
                    break;
                }
                // "max" maximizes the main window; otherwise "W H" restores it and places it at
                // the top-left of its current screen's working area with that width and height.
                case "janela":
                {
                    IntPtr principal = CadApp.MainWindow.Handle;
                    if (arg == "max")
                    {
                        TbShowWindow(principal, 3);
                        await TbEsperar(2500);
                        Tb("janela maximizada");
                        break;
                    }
                    string[] medidas = arg.Split(' ');
                    Rectangle area = Screen.FromHandle(principal).WorkingArea;
                    TbShowWindow(principal, 9);
                    await TbEsperar(500);
                    TbMover(principal, area.X, area.Y, int.Parse(medidas[0]), int.Parse(medidas[1]), true);
                    await TbEsperar(2500);
                    Tb("janela " + arg + " em " + area);
                    break;
                }
                // Moves the mouse to absolute screen coordinates over the main window and clicks
                // the left button. A third word of any content turns the step into a move only,
                // which hover tests use.
                case "clique":
                {
                    string[] partes = arg.Split(' ');
                    int x = int.Parse(partes[0]);
                    int y = int.Parse(partes[1]);
                    NvTrazerParaFrente(CadApp.MainWindow.Handle);
                    await TbEsperar(200);
                    NvMouseAbs(x, y, 0u, 0);
                    await TbEsperar(150);
                    if (partes.Length < 3)
                    {
                        NvMouseAbs(x, y, 2u, 0);                        // botão esquerdo desce
                        NvMouseAbs(x, y, 4u, 0);                        // botão esquerdo sobe
                    }
                    Tb((partes.Length >= 3 ? "mouse em " : "clique ") + x + "," + y);
                    await TbEsperar(800);
                    break;
                }
                case "espera":
                {
                    await TbEsperar(int.Parse(arg));
                    break;
                }
                // Waits until the running command name contains the first word, up to an optional
                // timeout in ms (default 15000); "ativo CMD 3000" waits 3 s.
                case "ativo":
                {
                    string[] partes = arg.Split(' ');
                    int limite = partes.Length > 1 ? int.Parse(partes[1]) : 15000;
                    var sw = Stopwatch.StartNew();
                    while (sw.ElapsedMilliseconds < limite &&
                           (doc.CommandInProgress ?? "").IndexOf(partes[0], StringComparison.OrdinalIgnoreCase) < 0)
                        await TbEsperar(100);
                    // The result is judged by elapsed time, so a command that appears only on the
                    // last poll after the limit is still reported as NAO.
                    Tb("ativo '" + partes[0] + "': " + (sw.ElapsedMilliseconds >= limite
                        ? "NAO em " + limite + " ms (cmd='" + doc.CommandInProgress + "')"
                        : "sim em " + sw.ElapsedMilliseconds + " ms"));
                    await TbEsperar(500);
                    break;
                }
                // Puts the plugin's login into failure states through the Simular methods:
                // "impossivel" makes renewal fail, "cookie" adds an expired WMTS cookie, and
                // anything else just expires the session.
                case "sessao":
                {
                    if (PluginApp.Auth == null)
                    {
                        Tb("sessao: NAO conectado");
                        break;
                    }
                    if (arg == "impossivel")
                    {
                        PluginApp.Auth.SimularRenovacaoImpossivel();
                        Tb("sessao vencida e renovacao impossivel (simulado)");
                        break;
                    }
                    if (arg == "cookie")
                    {
                        PluginApp.Auth.SimularRenovacaoImpossivel();
                        PluginApp.Wmts?.SimularCookieVencido();
                        Tb("sessao, renovacao e cookie do GeoServer vencidos (simulado)");
                        break;
                    }
                    PluginApp.Auth.SimularSessaoVencida();
                    Tb("sessao vencida (simulada)");
                    break;
                }
                // Logs in either from the saved credentials ("salvo") or as "user [portal]",
                // reading the password from GM_TESTE_SENHA_ plus the upper-case user name so it
                // never appears in the script.
                case "conectar":
                {
                    try
                    {
                        if (arg == "salvo")
                        {
                            // Auth is cleared before TentarAgora so the automatic connection runs
                            // as if no one were logged in.
                            PluginApp.Auth = null;
                            AutoConexao.TentarAgora();
                        }
                        else
                        {
                            string[] partes = arg.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                            string usuario = partes[0];
                            // The portal is the rest of the line after the user name; when absent
                            // the current URL is used.
                            string portal = partes.Length > 1 ? partes[1].Trim() : PluginApp.UrlAtual;
                            string senha = Environment.GetEnvironmentVariable("GM_TESTE_SENHA_" + usuario.ToUpperInvariant());
                            if (string.IsNullOrEmpty(senha))
                            {
                                Tb("conectar: sem a variavel GM_TESTE_SENHA_" + usuario.ToUpperInvariant());
                                // This break leaves the whole switch from inside the try, so no
                                // final connection line is logged.
                                break;
                            }
                            await AutoConexao.Conectar(portal, usuario, senha);
                        }
                        Tb("conectar: usuario=" + PluginApp.Auth?.Usuario +
                            " portal=" + PluginApp.UrlAtual +
                            " conectado=" + (PluginApp.Auth?.EstaConectado ?? false) +
                            " datasets=" + (PluginApp.Datasets?.Count ?? -1));
                    }
                    catch (Exception ex)
                    {
                        Tb("conectar " + arg + " FALHOU: " + ex.Message);
                    }
                    break;
                }
                // Checks whether a dataset whose Alternate contains the argument is in the
                // plugin's catalog, and whether WFS returns features for that layer for the
                // current municipality and the current user.
                case "verrecurso":
                {
                    string usuario = PluginApp.Auth?.Usuario ?? "(sem login)";
                    try
                    {
                        List<DatasetGeoNode> datasets = await PluginApp.Catalogo.ListarDatasetsAsync();
                        DatasetGeoNode dataset = datasets.FirstOrDefault(d =>
                            d.Alternate != null && d.Alternate.IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0);
                        // A found layer name is remembered in _tbAlternate, so a later run for a
                        // user who does not see the dataset in the catalog still queries WFS with
                        // the known name.
                        if (dataset != null) _tbAlternate[arg] = dataset.Alternate;
                        _tbAlternate.TryGetValue(arg, out string camada);
                        string resultado;
                        if (camada == null)
                            resultado = "sem nome da camada";
                        else
                        {
                            try
                            {
                                // A WFS failure is caught here so the log still shows the catalog
                                // result next to the error.
                                var feicoes = await PluginApp.Wfs.GetFeaturesAsync(PluginApp.MunicipioAtual, camada, null, 31982, 100);
                                resultado = feicoes.Count + " feicoes";
                            }
                            catch (Exception ex)
                            {
                                resultado = "ERRO " + ex.Message;
                            }
                        }
                        Tb("verrecurso [" + usuario + "] '" + arg + "': na lista do plugin=" +
                            (dataset == null ? "NAO" : "SIM") + " (" + datasets.Count + " camadas) | WFS " +
                            camada + " -> " + resultado);
                    }
                    catch (Exception ex)
                    {
                        Tb("verrecurso [" + usuario + "] '" + arg + "' FALHOU: " + ex.Message);
                    }
                    break;
                }
                // Waits for the current ProgressoTarefa to finish or disappear, up to the limit
                // (default 600000 ms). The first 500 ms wait lets a task started by the previous
                // step register first.
                case "tarefa":
                {
                    int limite = arg.Length > 0 ? int.Parse(arg) : 600000;
                    var sw = Stopwatch.StartNew();
                    await TbEsperar(500);
                    while (sw.ElapsedMilliseconds < limite && ProgressoTarefa.Atual != null && !ProgressoTarefa.Atual.Terminou)
                        await TbEsperar(200);
                    ProgressoTarefa tarefa = ProgressoTarefa.Atual;
                    Tb("tarefa: " + (tarefa != null && !tarefa.Terminou
                        ? "NAO terminou em " + limite + " ms ('" + tarefa.Titulo + "')"
                        : "terminou em " + sw.ElapsedMilliseconds + " ms"));
                    await TbEsperar(1500);
                    break;
                }
                // Opens the bubble palette at bubble index "N" (default 0) and waits, default
                // 180000 ms, for its page to report a loaded cloud. It then measures a distance
                // inside the page, saves that measurement as a line in the drawing and closes the
                // palette.
                case "foto":
                {
                    string[] partes = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    int bolha = partes.Length == 0 ? 0 : int.Parse(partes[0]);
                    int limite = partes.Length <= 1 ? 180000 : int.Parse(partes[1]);
                    // Needs the bubble data loaded by an earlier GMBUBBLES run; without it the
                    // step only logs and stops.
                    if (_dataAtual == null)
                    {
                        Tb("FOTO sem bolhas carregadas (rode GMBUBBLES antes)");
                        break;
                    }
                    PaletaBolhas.Mostrar(_e57Atual, _dataAtual, _viewerAtual, bolha);
                    var sw = Stopwatch.StartNew();
                    string estado = null;
                    while (sw.ElapsedMilliseconds < limite)
                    {
                        await TbEsperar(1000);
                        estado = await PaletaBolhas.TesteJs("window.__gm ? window.__gm.estado() : null");
                        // Polls the page's window.__gm.estado() once per iteration until the
                        // returned JSON contains "temNUV":true or the limit passes.
                        if (estado != null && estado.Contains("\"temNUV\":true")) break;
                    }
                    string nuvem = Path.Combine(_dataAtual, "cloud_" + bolha + ".bin");
                    Tb("FOTO bolha " + bolha + " em " + sw.ElapsedMilliseconds + " ms: estado=" + estado +
                        " cloud_" + bolha + ".bin=" +
                        (File.Exists(nuvem) ? new FileInfo(nuvem).Length + " bytes" : "AUSENTE"));
                    // The script samples up to 40 cloud indices at fractional steps of 0.618034
                    // across the columns, takes the 3D point under each pixel as A, and then the
                    // first point more than 0.5 away as B; if none qualifies, B is the cloud
                    // origin. It returns A, B, their distance d, or an erro field.
                    string medicao = await PaletaBolhas.TesteJs("(function(){try{if(typeof NUV==='undefined'||!NUV)return {erro:'sem NUV'};var n=NUV.col.length,A=null,B=null,ka=-1;for(var t=0;t<40&&!B;t++){var k=Math.floor(n*((t*0.618034)%1));var q=__gm.pontoNoPixel(NUV.col[k],NUV.row[k]);if(!q)continue;if(!A){A=q;ka=k;continue;}if(Math.hypot(q.x-A.x,q.y-A.y,q.z-A.z)>0.5)B=q;}if(!A)return {erro:'nenhum pixel com ponto 3D',n:n};if(!B)B={x:NUV.org[0],y:NUV.org[1],z:NUV.org[2],olho:true};return {a:[A.x,A.y,A.z],b:[B.x,B.y,B.z],d:Math.hypot(B.x-A.x,B.y-A.y,B.z-A.z),ate_olho:!!B.olho,range:A.range};}catch(e){return {erro:String(e)};}})()");
                    Tb("FOTO medicao " + medicao);
                    // Only a JSON object without "erro" is saved; anything else is logged without
                    // writing to the drawing.
                    if (medicao != null && medicao.StartsWith("{") && !medicao.Contains("\"erro\""))
                    {
                        JObject resultado = JObject.Parse(medicao);
                        var salvar = new JObject();
                        salvar["tipo"] = "salvar";
                        salvar["geo"] = "linha";
                        // The saved message is a "linha" geometry between the two measured points
                        // A and B, and d is logged in metres with three decimals.
                        salvar["pontos"] = new JArray(resultado["a"], resultado["b"]);
                        PaletaBolhas.TesteSalvar(salvar);
                        Tb("FOTO medicao salva no desenho: " +
                            ((double)resultado["d"]).ToString("0.000", CultureInfo.InvariantCulture) + " m");
                    }
                    await TbEsperar(1500);
                    PaletaBolhas.TesteFechar();
                    break;
                }
                // Waits until no visible non-modal form has a title containing the text, with the
                // same trailing-timeout rule as "form" and a default of 600000 ms.
                case "semjanela":
                {
                    string[] partes = arg.Split(' ');
                    int limite = 600000;
                    string titulo = arg;
                    if (partes.Length > 1 && int.TryParse(partes[partes.Length - 1], out int ms))
                    {
                        limite = ms;
                        titulo = arg.Substring(0, arg.LastIndexOf(' '));
                    }
                    var sw = Stopwatch.StartNew();
                    string aberta = null;
                    await TbEsperar(1000);
                    while (sw.ElapsedMilliseconds < limite)
                    {
                        aberta = null;
                        // OpenForms is copied to an array because forms may close during the scan;
                        // errors from a form being disposed are ignored.
                        foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray())
                        {
                            try
                            {
                                if (!f.IsDisposed && f.Visible && !f.Modal &&
                                    f.Text.IndexOf(titulo, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    aberta = f.Text;
                                    break;
                                }
                            }
                            catch { }
                        }
                        if (aberta == null) break;
                        await TbEsperar(500);
                    }
                    Tb("semjanela '" + titulo + "': " + (aberta != null
                        ? "NAO fechou em " + limite + " ms ('" + aberta + "')"
                        : "fechada em " + sw.ElapsedMilliseconds + " ms"));
                    break;
                }
                // Requests cancellation of the running task and logs its title; with no task only
                // the absence is logged.
                case "cancelar":
                {
                    ProgressoTarefa tarefa = ProgressoTarefa.Atual;
                    Tb("cancelar: " + (tarefa != null ? "'" + tarefa.Titulo + "'" : "NAO ha tarefa em andamento"));
                    tarefa?.Cancelar();
                    await TbEsperar(500);
                    break;
                }
                // Collects, lets finalizers run, then collects again so objects released by
                // finalizers are also reclaimed before memory is read.
                case "gc":
                {
                    var sw = Stopwatch.StartNew();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    Tb("gc em " + sw.ElapsedMilliseconds + " ms");
                    break;
                }
                // Saves a screenshot through GravarTela to "<case>-<arg>.png" in _tbPasta.
                case "tela":
                {
                    GravarTela(Path.Combine(_tbPasta, _tbCaso + "-" + arg + ".png"));
                    break;
                }
                // Waits for a native dialog, logs each child window's class and text, then copies
                // its screen rectangle to "<case>-<arg>.png".
                case "telanativa":
                {
                    var sw = Stopwatch.StartNew();
                    IntPtr janela = IntPtr.Zero;
                    while (sw.ElapsedMilliseconds < 15000 && (janela = TbNativa(null)) == IntPtr.Zero)
                        await TbEsperar(200);
                    if (janela == IntPtr.Zero)
                    {
                        Tb("telanativa: janela nativa NAO apareceu");
                        break;
                    }
                    await TbEsperar(1200);
                    TbEnumFilhas(janela, new TbEnumProc((h, l) =>
                    {
                        Tb("  filha " + TbClasseJanela(h) + " '" + TbTituloJanela(h) + "'");
                        return true;
                    }), IntPtr.Zero);
                    string arquivo = Path.Combine(_tbPasta, _tbCaso + "-" + arg + ".png");
                    try
                    {
                        TbGetWindowRect(janela, out TbRect r);
                        Rectangle area = Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
                        using (var imagem = new Bitmap(area.Width, area.Height))
                        {
                            using (Graphics g = Graphics.FromImage(imagem))
                                g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                            imagem.Save(arquivo, ImageFormat.Png);
                        }
                        Tb("telanativa '" + TbTituloJanela(janela) + "' " + arquivo);
                    }
                    catch (Exception ex)
                    {
                        Tb("telanativa falhou: " + ex.Message);
                    }
                    break;
                }
                case "telatela":
                {
                    string arquivo = Path.Combine(_tbPasta, _tbCaso + "-" + arg + ".png");
                    try
                    {
                        Rectangle tela = Screen.FromHandle(CadApp.MainWindow.Handle).Bounds;
                        TbGetWindowRect(CadApp.MainWindow.Handle, out TbRect r);
                        // The main window rectangle is cut to the bounds of the screen that holds
                        // it, so the bitmap never includes area outside that monitor; an empty
                        // intersection makes the Bitmap constructor throw, which is logged.
                        Rectangle area = Rectangle.Intersect(tela, Rectangle.FromLTRB(r.L, r.T, r.R, r.B));
                        using (var imagem = new Bitmap(area.Width, area.Height))
                        {
                            using (Graphics g = Graphics.FromImage(imagem))
                                g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                            imagem.Save(arquivo, ImageFormat.Png);
                        }
                        Tb("telatela " + arquivo);
                    }
                    catch (Exception ex)
                    {
                        Tb("telatela falhou: " + ex.Message);
                    }
                    break;
                }
                // Captures the top form through FotoJanela rather than from the screen, saving
                // "<case>-<arg>.png".
                case "telaform":
                {
                    Form form = TbTopo(false);
                    if (form == null)
                    {
                        Tb("telaform: sem formulario");
                        break;
                    }
                    string arquivo = Path.Combine(_tbPasta, _tbCaso + "-" + arg + ".png");
                    try
                    {
                        using (Bitmap imagem = FotoJanela(form.Handle))
                            imagem.Save(arquivo, ImageFormat.Png);
                        Tb("telaform '" + form.Text + "' " + arquivo);
                    }
                    catch (Exception ex)
                    {
                        Tb("telaform falhou: " + ex.Message);
                    }
                    break;
                }
                // Waits for cloud insertion to settle while answering prompts. It presses "Sim" on
                // the "Inserir a nuvem" question, accepts any modal JanelaMensagem, and stops when
                // the cloud count and the idle state have held steady long enough. The default
                // limit is 600000 ms.
                case "nuvens":
                {
                    int limite = arg.Length > 0 ? int.Parse(arg) : 600000;
                    // antes is the count from "caso", or from the previous "nuvens" step, so only
                    // clouds added since then are counted.
                    int antes = _tbNuvensNoCaso;
                    var sw = Stopwatch.StartNew();
                    int ultima = -1;
                    long desde = 0L;
                    while (sw.ElapsedMilliseconds < limite)
                    {
                        await TbEsperar(500);
                        Form pergunta = TbForm("Inserir a nuvem");
                        if (pergunta != null && pergunta.Visible)
                        {
                            Tb("PERGUNTA 'Inserir a nuvem' apareceu em " + sw.ElapsedMilliseconds + " ms");
                            (TbAchar(pergunta, c => c is Button &&
                                (c.Text ?? "").Replace("&", "").Trim().StartsWith("Sim", StringComparison.OrdinalIgnoreCase)) as Button)
                                ?.PerformClick();
                            await TbEsperar(800);
                        }
                        foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray())
                        {
                            if (!f.Visible || !f.Modal || f.GetType().Name != "JanelaMensagem") continue;
                            Tb("MENSAGEM '" + f.Text + "': " + string.Join(" | ",
                                TbTodos(f).Where(c => c is Label && !string.IsNullOrWhiteSpace(c.Text)).Select(c => c.Text)));
                            // The message's labels are logged before its OK or Yes button is
                            // pressed, so the log keeps what the dialog said.
                            TbTodos(f).OfType<Button>()
                                .FirstOrDefault(b => b.DialogResult == DialogResult.OK || b.DialogResult == DialogResult.Yes)
                                ?.PerformClick();
                            await TbEsperar(800);
                        }
                        int atual = TbContarNuvens(doc.Database);
                        bool ocioso = string.IsNullOrEmpty(doc.CommandInProgress) &&
                            (ProgressoTarefa.Atual == null || ProgressoTarefa.Atual.Terminou) &&
                            TbTopo(true) == null;
                        // Any change in the count, or any sign of work (a command, an unfinished
                        // task, an open form), restarts the quiet period from now.
                        if (atual != ultima || !ocioso)
                        {
                            ultima = atual;
                            desde = sw.ElapsedMilliseconds;
                        }
                        else if ((atual > antes && sw.ElapsedMilliseconds - desde >= 8000L) ||
                                 (atual <= antes && sw.ElapsedMilliseconds - desde >= 60000L))
                            break;
                    }
                    int total = TbContarNuvens(doc.Database);
                    Form restante = TbTopo(true);
                    // The reported time subtracts the quiet period: stopping at 20000 ms with new
                    // clouds gives (20000-8000)/1000 = 12 s; Math.Max clamps it at 0 when the wait
                    // was shorter than the period.
                    Tb("NUVENS " + (total - antes) + " nova(s) em " +
                        Math.Max(0L, (sw.ElapsedMilliseconds - (total > antes ? 8000 : 60000)) / 1000L) + " s" +
                        (sw.ElapsedMilliseconds < limite ? "" : " (TEMPO ESGOTADO)") +
                        (restante == null ? "" : " — formulario aberto: '" + TbTopo(true).Text + "'"));
                    // The new total becomes the baseline for the next "nuvens" step in the same
                    // case.
                    _tbNuvensNoCaso = total;
                    break;
                }
                // Counts model-space entities by "TypeName@Layer"; the SortedDictionary keeps the
                // keys in order, so logs from different runs line up.
                case "contar":
                {
                    Database db = doc.Database;
                    var contagem = new SortedDictionary<string, int>();
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var espaco = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                        foreach (ObjectId id in espaco)
                        {
                            var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                            string chave = ent.GetType().Name + "@" + ent.Layer;
                            contagem[chave] = (contagem.TryGetValue(chave, out int n) ? n : 0) + 1;
                        }
                        tr.Abort();
                    }
                    Tb("CONTAGEM " + (arg.Length > 0 ? arg + " " : "") + contagem.Values.Sum() + " entidades: " +
                        string.Join(", ", contagem.Select(kv => kv.Key + "=" + kv.Value)));
                    break;
                }
                // "start=value" picks the combo whose current text starts with start and selects
                // its first item containing value. It does not use a label like "valor" does, and
                // it throws without an '='.
                case "combo":
                {
                    int igual = arg.IndexOf('=');
                    string inicio = arg.Substring(0, igual);
                    string valor = arg.Substring(igual + 1);
                    Form form = TbTopo(false);
                    ComboBox combo = form != null
                        ? TbTodos(form).OfType<ComboBox>().FirstOrDefault(cb =>
                            (cb.Text ?? "").StartsWith(inicio, StringComparison.OrdinalIgnoreCase))
                        : null;
                    int achado = -1;
                    if (combo != null)
                        for (int i = 0; i < combo.Items.Count && achado < 0; i++)
                            if ((combo.Items[i]?.ToString() ?? "").IndexOf(valor, StringComparison.OrdinalIgnoreCase) >= 0)
                                achado = i;
                    if (achado >= 0) combo.SelectedIndex = achado;
                    Tb("combo '" + inicio + "' = '" + valor + "': " + (combo != null
                        ? (achado >= 0 ? "item " + achado + " '" + combo.Items[achado]?.ToString() + "'" : "item NAO achado")
                        : "lista NAO achada"));
                    await TbEsperar(500);
                    break;
                }
                // Logs every control on the top form whose text contains the argument, with its
                // type, to check what a dialog shows.
                case "texto":
                {
                    Form form = TbTopo(false);
                    List<string> textos = form != null
                        ? TbTodos(form)
                            .Where(c => (c.Text ?? "").IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0)
                            .Select(c => c.GetType().Name + ": " + c.Text)
                            .ToList()
                        : new List<string>();
                    Tb("TEXTO '" + arg + "': " + (textos.Count != 0 ? string.Join(" || ", textos) : "NAO achado"));
                    break;
                }
                // Lists each model-space block reference that FichaPlanta.Ler reads as a plant
                // sheet, with its names, model, height, Z and feature id. Blocks it returns null
                // for are skipped.
                case "fichas":
                {
                    Database db = doc.Database;
                    var fichas = new List<string>();
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var espaco = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                        foreach (ObjectId id in espaco)
                        {
                            if (!(tr.GetObject(id, OpenMode.ForRead) is BlockReference bloco)) continue;
                            FichaPlanta ficha = FichaPlanta.Ler(bloco);
                            if (ficha == null) continue;
                            fichas.Add(ficha.Especie + " [" + ficha.NomeComum + " / " + ficha.NomeCientifico + " / " +
                                ficha.Origem + " / " + ficha.Familia + "] ficha_rs=" + ficha.FichaRs +
                                " modelo=" + ficha.Modelo +
                                " alt=" + ficha.Altura(bloco).ToString("0.0", CultureInfo.InvariantCulture) +
                                " z=" + bloco.Position.Z.ToString("0", CultureInfo.InvariantCulture) +
                                (ficha.Fid.HasValue ? " fid=" + ficha.Fid + "@" + ficha.Municipio : "") +
                                " avisos=" + (ficha.Avisos ?? "-"));
                        }
                        tr.Abort();
                    }
                    Tb("FICHAS " + fichas.Count);
                    foreach (string ficha in fichas)
                        Tb("FICHA " + ficha);
                    break;
                }
                case "faixabotao":
                {
                    Tb("FAIXABOTAO " + arg + ": " + TbBotaoFaixa(arg));
                    break;
                }
                // The only step that returns false, which ends the script.
                case "fim":
                    return false;
                default:
                    // An unknown operation is logged and the step still returns true, so the
                    // script goes on with the next step.
                    Tb("passo desconhecido '" + op + "'");
                    break;
            }
            return true;
        }
    }
}
