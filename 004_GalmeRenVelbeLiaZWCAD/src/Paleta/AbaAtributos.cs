/*
 * Shows the session's features for one chosen layer in an editable grid and keeps the grid's row
 * selection in step with the drawing's selection. Recarregar rebuilds the layer list, the columns
 * and the rows from PluginApp.Sessao, and tags each row with its Feature so that edits, deletion,
 * copying and selection sync can reach the feature from the row. Cell edits and deletions are
 * pushed as Acao pairs onto the undo stack, and each new action clears the redo stack. The
 * _atualizando flag is raised while the grid is being filled or written in code, so the handlers
 * ignore those changes. _ultimaAssinatura lets the Idle handler tell a selection made in the
 * drawing apart from one the table has just pushed there.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Paleta;

/// Aba "Atributos": tabela editável das feições da camada escolhida, com linhas numeradas, ordenação,
/// desfazer/refazer e seleção sincronizada com o desenho.
public class AbaAtributos : UserControl
{
    /// <summary>
    /// Read at selection and reload time; both stay null until the constructor's Alternador calls
    /// run, which is why every use checks for null.
    /// </summary>
    private BotaoTool _tgZoom, _tgTopo;
    const string IcAtualizar = "\uE72C", IcSalvar = "\uE74E", IcCopiar = "\uE8C8", IcExcluir = "\uE74D", IcSelTudo = "\uE8B3", IcBuscar = "\uE721", IcColunas = "\uE71C";
    const string IcDesfazer = "\uE7A7", IcRefazer = "\uE7A6", IcZoom = "\uE71E", IcTopo = "\uE74A";
    /// <summary>
    /// Layer name the rows are filtered by; null until the first reload, which falls back to the
    /// first layer when it is missing or no longer present.
    /// </summary>
    private string _camadaAtual;
    /// <summary>
    /// Set while Recarregar or AplicarNaGrade changes the grid; the layer combo, AoEditar and
    /// SincronizarSelecaoParaDesenho return early while it is true, so those changes do not count
    /// as user edits or selections.
    /// </summary>
    private bool _atualizando;
    /// <summary>
    /// Captured in CellBeginEdit so AoEditar can skip unchanged edits and the undo action can
    /// restore the old value.
    /// </summary>
    private object _valorAntes;
    private readonly DataGridView _grid = new DataGridView();
    private readonly Label _contador = new Label();
    private readonly TextBox _busca = new TextBox();
    private readonly ComboBox _camada = new ComboBox();
    /// <summary>
    /// Attribute keys hidden through DefinirColunas; the set survives reloads and layer changes.
    /// </summary>
    private readonly HashSet<string> _ocultas = new();
    /// <summary>
    /// GmlIds selected in the drawing, replaced as a whole by AoIdle; it drives the row highlight,
    /// the selected-first ordering and the counter.
    /// </summary>
    private HashSet<string> _selecionados = new();
    // ord
    private int _colOrd = -1; private bool _ordAsc = true;
    /// <summary>
    /// Last drawing-selection signature seen or produced here; AoIdle reacts only when the current
    /// signature differs from it.
    /// </summary>
    private string _ultimaAssinatura = "";
    /// <summary>
    /// Undo record: Aplicar redoes the change and Reverter undoes it, both closures over the
    /// feature and values captured when the action was made.
    /// </summary>
    private class Acao { public Action Aplicar, Reverter; }
    /// <summary>
    /// Desfazer moves an action from _desfazer to _refazer and Refazer moves it back.
    /// </summary>
    private readonly Stack<Acao> _desfazer = new(), _refazer = new();

    /// <summary>
    /// Returns a new Font on each call, so each caption label gets its own instance.
    /// </summary>
    private static Font FonteCap() => new("Segoe UI", 7.5f); // fonte dos rótulos de campo

    /// <summary>
    /// Places a button at x and advances x by its width plus a 2 px gap, so successive calls lay
    /// the toolbar out left to right.
    /// </summary>
    private BotaoTool Ferram(Panel barra, string icone, string legenda, string dica, ref int x, Action ac, bool primaria = false)
    {
        var b = new BotaoTool { Icone = icone, Legenda = legenda, Primaria = primaria, Location = new Point(x, 0) };
        new ToolTip().SetToolTip(b, dica);
        // Any exception thrown by the action is discarded here.
        b.Click += (s, e) => { try { ac(); } catch { } };
        barra.Controls.Add(b);
        x += b.Width + 2;
        return b;
    }

    /// Alternador de dois estados (Ligado); usa o mesmo BotaoTool.
    private BotaoTool Alternador(Panel barra, string icone, string legenda, string dica, ref int x, bool ligado)
    {
        // The toggle gets no click action; callers read its Ligado state later or attach their own
        // handler, as the collapse toggle does.
        var b = new BotaoTool { Icone = icone, Legenda = legenda, Alternavel = true, Ligado = ligado, Location = new Point(x, 0) };
        new ToolTip().SetToolTip(b, dica);
        barra.Controls.Add(b);
        x += b.Width + 2;
        return b;
    }

    private void Separador(Panel barra, ref int x)
    {
        // A 2 px gold bar inside a 10 px slot: drawn 3 px after x, and x then advances by 10.
        var s = new Panel { Size = new Size(2, 44), Location = new Point(x + 3, 8), BackColor = Cor.Ouro };
        barra.Controls.Add(s);
        x += 10;
    }

    public AbaAtributos()
    {
        BackColor = Cor.Fundo;
        // Barra de ferramentas metálica
        var barra = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = VelbeLia.ZWCAD.Paleta.Cor.BarraC };
        // Fills the bar with the Cor gradient, then draws a faint 2 px white highlight along the
        // top and a 2 px gold line along the bottom edge.
        barra.Paint += (s, pe) =>
        {
            using (var bg = Cor.PincelBarra(barra.ClientRectangle)) pe.Graphics.FillRectangle(bg, barra.ClientRectangle);
            using (var hi = new SolidBrush(Color.FromArgb(26, 255, 255, 255))) pe.Graphics.FillRectangle(hi, 0, 0, barra.Width, 2);
            using (var p = new Pen(Cor.Ouro, 2f)) pe.Graphics.DrawLine(p, 0, barra.Height - 1, barra.Width, barra.Height - 1);
        };
        int x = 8;
        Ferram(barra, "atualizar", "Atualizar", "Recarregar a tabela", ref x, () => PaletaVelbeLia.Atualizar());
        // Saving runs the GMENVIAR command through PaletaVelbeLia; edits and deletions stay in the
        // local session until then.
        Ferram(barra, "salvar", "Salvar", "Salvar as alterações no servidor (WFS-T)", ref x, () => PaletaVelbeLia.Executar("GMENVIAR"), primaria: true);
        Separador(barra, ref x);

        // —— seletor de camada (filtro da tabela); rótulo acima, como os demais campos ——
        barra.Controls.Add(new Label
        {
            Text = "Camada", Font = FonteCap(), ForeColor = Cor.TextoFraco, BackColor = Cor.BarraB,
            AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Location = new Point(x + 2, 5), Size = new Size(196, 11),
        });
        _camada.DropDownStyle = ComboBoxStyle.DropDownList; _camada.FlatStyle = FlatStyle.Flat;
        _camada.BackColor = Cor.Aco2; _camada.ForeColor = Cor.Texto;
        _camada.Font = new Font("Segoe UI", 9.5f);
        _camada.Location = new Point(x, 19);
        _camada.Size = new Size(200, 26); // mesma área de clique dos campos de texto (Busca)
        // Recarregar refills the items and sets SelectedItem while _atualizando is set, so only a
        // user's pick stores the layer and rebuilds the grid.
        _camada.SelectedIndexChanged += (s, e) => { if (!_atualizando) { _camadaAtual = _camada.SelectedItem as string; Recarregar(); } };
        barra.Controls.Add(_camada);
        // Skips past the 200 px combo plus an 8 px gap.
        x += 208;
        Separador(barra, ref x);

        // —— linha de edição ——
        Ferram(barra, "copiar", "Copiar", "Copiar as feições selecionadas (colar no Excel)", ref x, Copiar);
        Ferram(barra, "excluir", "Excluir", "Excluir as feições selecionadas (tabela + desenho)", ref x, Excluir);
        Ferram(barra, "seltudo", "Sel.tudo", "Selecionar tudo", ref x, () =>
        {
            // A programmatic SelectAll raises no MouseUp or KeyUp, so the drawing sync is called
            // explicitly.
            try { _grid.SelectAll(); SincronizarSelecaoParaDesenho(); } catch { }
        });
        Ferram(barra, "colunas", "Colunas", "Definir tabela (mostrar/ocultar colunas)", ref x, DefinirColunas);
        Separador(barra, ref x);

        // —— busca: rótulo acima, coerente com os demais campos ——
        barra.Controls.Add(new Label
        {
            Text = "Buscar", Font = FonteCap(), ForeColor = Cor.TextoFraco, BackColor = Cor.BarraB,
            AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Location = new Point(x + 2, 5), Size = new Size(176, 11),
        });
        // The bordered panel paints the search icon at its left, and the borderless text box sits
        // 26 px in.
        var caixaBusca = new Panel { Location = new Point(x, 19), Size = new Size(178, 26), BackColor = Cor.Busca, BorderStyle = BorderStyle.FixedSingle };
        caixaBusca.Paint += (s, pe) =>
        {
            pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            IconesTabela.Desenhar(pe.Graphics, "busca", new RectangleF(4, 4, 19, 19), false);
        };
        _busca.Location = new Point(26, 4); _busca.Size = new Size(146, 20); _busca.BorderStyle = BorderStyle.None;
        _busca.BackColor = Cor.Busca; _busca.ForeColor = Cor.Texto;
        _busca.Font = new Font("Segoe UI", 9.5f);
        // Search runs only on Enter; suppressing the key press keeps the Enter out of the text
        // box.
        _busca.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { BuscarESelecionar(); e.SuppressKeyPress = true; } };
        caixaBusca.Controls.Add(_busca);
        barra.Controls.Add(caixaBusca);
        // Skips past the 178 px box plus an 8 px gap.
        x += 186;
        Separador(barra, ref x);
        Ferram(barra, "desfazer", "Desfazer", "Desfazer a última edição", ref x, Desfazer);
        Ferram(barra, "refazer", "Refazer", "Refazer", ref x, Refazer);
        Separador(barra, ref x);
        // Both toggles start on and have no click handler; their Ligado state is read by
        // SincronizarSelecaoParaDesenho, Recarregar and AoIdle.
        _tgZoom = Alternador(barra, "zoom", "Zoom", "Zoom automático: ao clicar na linha, dá zoom na feição", ref x, true);
        _tgTopo = Alternador(barra, "topo", "Ao topo", "Selecionados no topo: feições marcadas no desenho sobem ao topo", ref x, true);
        Separador(barra, ref x);
        // This toggle's click only calls PaletaVelbeLia.AlternarCompacto; its own Ligado state is
        // not read in this class.
        var tgCompacto = Alternador(barra, "compactar", "Recolher", "Recolher / expandir a tabela (libera área do desenho)", ref x, true);
        tgCompacto.Click += (s, e) => { try { PaletaVelbeLia.AlternarCompacto(); } catch { } };
        // Docked right inside the bar; its text is rewritten by Recarregar, AtualizarContador and
        // Copiar.
        _contador.Dock = DockStyle.Right; _contador.Width = 220; _contador.TextAlign = ContentAlignment.MiddleRight;
        _contador.ForeColor = Cor.OuroContador; _contador.BackColor = Color.Transparent; _contador.Font = new Font("Segoe UI Semibold", 9.5f);
        _contador.Padding = new Padding(0, 0, 14, 4);
        _contador.Text = "sem feições";
        barra.Controls.Add(_contador);

        EstilizarGrid();
        _grid.Dock = DockStyle.Fill;
        _grid.CellBeginEdit += (s, e) =>
        {
            // The pre-edit value feeds AoEditar's change test and the undo closure.
            try { _valorAntes = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value; } catch { }
        };
        _grid.CellEndEdit += AoEditar;
        _grid.RowPostPaint += NumeroLinha;
        // Mouse and keyboard selection changes are pushed to the drawing after the button or key
        // is released.
        _grid.MouseUp += (s, e) => SincronizarSelecaoParaDesenho();
        _grid.KeyUp += (s, e) => SincronizarSelecaoParaDesenho();
        _grid.ColumnHeaderMouseClick += OrdenarPorColuna;
        // WinForms docks controls in reverse order of addition, so the bar, added last, takes the
        // top strip first and the grid fills what remains.
        Controls.Add(_grid);
        Controls.Add(barra);
        // The host's Idle event is used to poll the drawing's selection; Dispose removes the
        // handler so a disposed control is not called back.
        try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += AoIdle; } catch { }
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribes only on managed disposal, which mirrors the subscription made in the
        // constructor.
        if (disposing) { try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= AoIdle; } catch { } }
        base.Dispose(disposing);
    }

    // —— visual da tabela ——
    private void EstilizarGrid()
    {
        // Rows come only from Recarregar; removal goes through Excluir so it is marked in the
        // session and can be undone.
        _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false; _grid.AllowUserToResizeRows = false;
        _grid.ReadOnly = false;  // a tabela é EDITÁVEL (correção de atributos offline)
        // linha numerada
        _grid.RowHeadersVisible = true;
        _grid.RowHeadersWidth = 56;
        _grid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
        // grade metálica
        _grid.BackgroundColor = Cor.Fundo; _grid.BorderStyle = BorderStyle.None; _grid.GridColor = Cor.Grade;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        // Full-row multi-select makes SelectedRows the input for copy, delete, search results and
        // drawing sync.
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _grid.MultiSelect = true; _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.RowTemplate.Height = 34;
        // cabeçalho metálico, pintado por célula
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.ColumnHeadersHeight = 36;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Cor.Header0;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 10.5f);
        _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Cor.Header0;
        _grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
        _grid.RowHeadersWidth = 60; // folga para o número da linha
        _grid.RowHeadersDefaultCellStyle.BackColor = Cor.GutterBg;
        _grid.RowHeadersDefaultCellStyle.SelectionBackColor = Cor.SelRow1;
        // linhas zebradas em Segoe UI
        _grid.DefaultCellStyle.BackColor = Cor.LinhaA;     // par
        _grid.DefaultCellStyle.ForeColor = Cor.Texto;
        _grid.DefaultCellStyle.SelectionBackColor = Cor.SelRow0;
        _grid.DefaultCellStyle.SelectionForeColor = Cor.SelRowTxt;
        _grid.DefaultCellStyle.Font = new Font("Segoe UI", 10.5f);
        // Folga: o padding dá aos valores espaço para ler
        _grid.DefaultCellStyle.Padding = new Padding(6, 4, 6, 4);
        _grid.AlternatingRowsDefaultCellStyle.BackColor = Cor.LinhaB; // ímpar (padding herda do default)
        _grid.AlternatingRowsDefaultCellStyle.ForeColor = Cor.Texto;
        _grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = Cor.SelRow0;
        _grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = Cor.SelRowTxt;
        // Column header cells are drawn entirely by CabecalhoMetalico.
        _grid.CellPainting += CabecalhoMetalico;
    }
    /// Pinta cada cabeçalho: metálico (gradiente), filete dourado no fundo, divisor; texto branco
    /// centralizado; seta dourada indica a ordem da coluna ordenada.
    private void CabecalhoMetalico(object sender, DataGridViewCellPaintingEventArgs e)
    {
        // Only column header cells (row -1, column >= 0) are custom-painted; data cells and the
        // top-left corner keep the default painting.
        if (e.RowIndex != -1 || e.ColumnIndex < 0) return;
        using (var bg = new LinearGradientBrush(e.CellBounds, Cor.Aco0, Cor.Header1, LinearGradientMode.Vertical))
            e.Graphics.FillRectangle(bg, e.CellBounds);
        using (var p = new Pen(Cor.Ouro, 2f)) // filete dourado no fundo
            e.Graphics.DrawLine(p, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
        using (var p = new Pen(Cor.AcoBorda))
            e.Graphics.DrawLine(p, e.CellBounds.Right - 1, e.CellBounds.Top + 4, e.CellBounds.Right - 1, e.CellBounds.Bottom - 4); // divisor
        var cor = Color.White;
        var txt = Convert.ToString(e.FormattedValue);
        TextRenderer.DrawText(e.Graphics, txt, _grid.ColumnHeadersDefaultCellStyle.Font, e.CellBounds, cor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        if (e.ColumnIndex == _colOrd) // seta de ordenação
        {
            // The arrow sits 12 px in from the right edge at mid-height; ascending draws a
            // triangle with its apex 4 px above centre, descending one with its apex 4 px below.
            int ax = e.CellBounds.Right - 12, ay = e.CellBounds.Top + e.CellBounds.Height / 2;
            Point[] pts = _ordAsc
                ? new[] { new Point(ax - 5, ay + 3), new Point(ax + 5, ay + 3), new Point(ax, ay - 4) }
                : new[] { new Point(ax - 5, ay - 3), new Point(ax + 5, ay - 3), new Point(ax, ay + 4) };
            using (var br = new SolidBrush(Cor.OuroClaro)) e.Graphics.FillPolygon(br, pts);
        }
        // Marking the cell handled stops the default header painting from drawing over this.
        e.Handled = true;
    }
    /// Ordena as linhas clicando no cabeçalho (asc/desc, alternando).
    private void OrdenarPorColuna(object sender, DataGridViewCellMouseEventArgs e)
    {
        // Clicking the same column flips the direction and a new column starts ascending: column 2
        // gives ascending, column 2 again gives descending, then column 3 gives ascending.
        if (e.RowIndex != -1 || e.ColumnIndex < 0) return; // só cabeçalho
        if (_colOrd == e.ColumnIndex) _ordAsc = !_ordAsc; else { _colOrd = e.ColumnIndex; _ordAsc = true; }
        // Sorting with an IComparer reorders the rows in place; NumeroLinha numbers rows by
        // display index, so they still read 1..n afterwards.
        try { _grid.Sort(new LinhaComparer(e.ColumnIndex, _ordAsc)); } catch { }
        // Repaints so the header arrow follows the new column and direction.
        _grid.Invalidate();
    }
    /// Compara linhas por coluna, levando nulos sempre para o FIM (asc e desc) e sem trocar a numeração
    /// visual (cabeçalho de linha = posição na exibição). Números são comparados como números.
    private class LinhaComparer : IComparer
    {
        /// <summary>
        /// _dir is +1 or -1 and multiplies every non-blank comparison; blank handling ignores it,
        /// so blanks sort last in both directions.
        /// </summary>
        private readonly int _col, _dir;
        public LinhaComparer(int col, bool asc) { _col = col; _dir = asc ? 1 : -1; }
        public int Compare(object a, object b)
        {
            var va = (a as DataGridViewRow)?.Cells[_col].Value;
            var vb = (b as DataGridViewRow)?.Cells[_col].Value;
            // Null, DBNull and values whose text is empty all count as blank.
            bool na = va == null || va == DBNull.Value || va.ToString().Length == 0;
            bool nb = vb == null || vb == DBNull.Value || vb.ToString().Length == 0;
            if (na && nb) return 0;
            if (na) return 1;   // nulo SEMPRE no fim
            if (nb) return -1;
            // When both values are numeric they compare as numbers: "10" against "9" gives 10 > 9,
            // where text order would put "10" first.
            if (Num(va, out var da) && Num(vb, out var db)) return da.CompareTo(db) * _dir;
            // Otherwise the comparison is a case-insensitive text comparison in the current
            // culture; a number paired with text also lands here.
            return string.Compare(va.ToString(), vb.ToString(), StringComparison.CurrentCultureIgnoreCase) * _dir;
        }
        /// <summary>
        /// Native numeric types convert directly; any other value is parsed from its text, first in
        /// the current culture and then in the invariant culture, with NumberStyles.Any.
        /// </summary>
        private static bool Num(object v, out double d)
        {
            switch (v)
            {
                case double x: d = x; return true;
                case float x: d = x; return true;
                case long x: d = x; return true;
                case int x: d = x; return true;
                case decimal x: d = (double)x; return true;
                default:
                    var s = v.ToString();
                    return double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out d)
                        || double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d);
            }
        }
    }
    /// Carimba em cada cabeçalho de linha o seu número (1, 2, 3…).
    private void NumeroLinha(object sender, DataGridViewRowPostPaintEventArgs e)
    {
        // The number is the display index plus 1, so it shows the row's position after sorting,
        // not an identifier.
        var num = (e.RowIndex + 1).ToString();
        using var br = new SolidBrush(Cor.OuroClaro);
        using var f = new Font("Segoe UI Semibold", 9.0f);
        // Right-aligned within the header width minus 8 px, vertically centred in the row.
        var r = new Rectangle(e.RowBounds.X, e.RowBounds.Y, _grid.RowHeadersWidth - 8, e.RowBounds.Height);
        var sf = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
        e.Graphics.DrawString(num, f, br, r, sf);
    }

    /// <summary>
    /// Rebuilds the layer list, the columns and the rows from the session with _atualizando raised,
    /// then writes the counter.
    /// </summary>
    public void Recarregar()
    {
        var s = PluginApp.Sessao;
        _atualizando = true;
        _grid.SuspendLayout();
        _grid.Rows.Clear(); _grid.Columns.Clear();
        // With no session or no features, the layer list is cleared, the grid is left empty and
        // the flag is lowered before returning.
        if (s == null || s.Features.Count == 0) { _camada.Items.Clear(); _contador.Text = "sem feições"; _grid.ResumeLayout(); _atualizando = false; return; }

        // lista de camadas presentes; camada atual padrão = 1ª
        var camadas = s.Features.Values.Select(f => f.Camada ?? "(sem camada)").Distinct().OrderBy(c => c).ToList();
        _camada.Items.Clear();
        foreach (var c in camadas) _camada.Items.Add(c);
        // Features with no layer are grouped as "(sem camada)", and the list is distinct and
        // sorted, so the fallback is the alphabetically first layer; the current layer is kept
        // while it still exists.
        if (_camadaAtual == null || !camadas.Contains(_camadaAtual)) _camadaAtual = camadas.First();
        _camada.SelectedItem = _camadaAtual;

        // Features in the Deletada state are left out of the rows.
        var feicoes = s.Features.Values.Where(f => (f.Camada ?? "(sem camada)") == _camadaAtual && f.Estado != EstadoFeature.Deletada).ToList();
        // Columns come from the first shown feature's attribute keys; if the layer has none left,
        // any session feature supplies them, and a key missing from a row's feature shows as null.
        var referencia = feicoes.FirstOrDefault() ?? s.Features.Values.First();
        foreach (var key in referencia.Atributos.Keys)
        {
            if (_ocultas.Contains(key)) continue;
            // Programmatic sort mode keeps the grid from sorting on header clicks itself;
            // OrdenarPorColuna does that.
            int idx = _grid.Columns.Add(key, key); _grid.Columns[idx].Width = 110; _grid.Columns[idx].SortMode = DataGridViewColumnSortMode.Programmatic; // cabeçalhos pintados à mão
            // Server-calculated fields are read-only and shown in italics with their own colour.
            if (Feature.CamposCalculados.Contains(key))
            {
                var colCalc = _grid.Columns[idx];
                colCalc.ReadOnly = true;                                                          // escrita só pelo servidor
                colCalc.DefaultCellStyle.ForeColor = Cor.Calc;
                colCalc.DefaultCellStyle.Font = new Font("Segoe UI", 9.0f, FontStyle.Italic);     // distinção além da cor (daltonismo)
                colCalc.ToolTipText = "Calculado pelo servidor";
            }
        }
        // Selecionados no topo: com o botão aceso, feições selecionadas sobem (OrderByDescending é estável).
        IEnumerable<Feature> linhas = feicoes;
        // OrderByDescending on a bool puts true first and is stable, so selected features move up
        // while both groups keep their session order.
        if (_tgTopo != null && _tgTopo.Ligado && _selecionados.Count > 0)
            linhas = feicoes.OrderByDescending(f => _selecionados.Contains(f.GmlId));
        foreach (var f in linhas)
        {
            var valores = new object[_grid.Columns.Count];
            int i = 0;
            // Values follow the column order by name; a key absent from this feature gives null,
            // which the comparer sorts last.
            foreach (DataGridViewColumn c in _grid.Columns) valores[i++] = f.Atributos.TryGetValue(c.Name, out var v) ? v : null;
            var rowIdx = _grid.Rows.Add(valores);
            var row = _grid.Rows[rowIdx];
            // The row's Tag holds the Feature itself; editing, deleting, copying and syncing read
            // it back from here.
            row.Tag = f;
            if (_selecionados.Contains(f.GmlId))
                row.DefaultCellStyle.BackColor = Cor.Realce;
            // A non-clean feature gets its row number coloured by state.
            if (f.Estado != EstadoFeature.Limpa) row.HeaderCell.Style.ForeColor = CorEstado(f.Estado);
        }
        _grid.ResumeLayout(); _atualizando = false;
        // The modified count spans every layer in the session, not only the one shown.
        int sujas = s.Features.Values.Count(f => f.Estado != EstadoFeature.Limpa);
        _contador.Text = $"{feicoes.Count} feições · {_selecionados.Count} selec. · {sujas} modif.";
    }

    // —— edição ——
    private void AoEditar(object sender, DataGridViewCellEventArgs e)
    {
        // Ignores edits raised while the grid is being filled and rows without a Feature tag.
        if (_atualizando || e.RowIndex < 0) return;
        if (_grid.Rows[e.RowIndex].Tag is not Feature f) return;
        string campo = _grid.Columns[e.ColumnIndex].Name;
        object depois = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
        // An unchanged value pushes no undo action and marks nothing.
        if (Equals(_valorAntes, depois)) return;
        // Copies into locals that the undo closures capture.
        var alvo = f; var col = campo; var antes = _valorAntes; var dep = depois;
        // Writes straight into the feature's attribute dictionary and marks the feature modified
        // in the session.
        f.Atributos[campo] = depois;
        PluginApp.Sessao.MarcarSuja(f.GmlId);
        _desfazer.Push(new Acao
        {
            Aplicar = () => { alvo.Atributos[col] = dep; PluginApp.Sessao.MarcarSuja(alvo.GmlId); AplicarNaGrade(alvo, col, dep); },
            Reverter = () => { alvo.Atributos[col] = antes; PluginApp.Sessao.MarcarSuja(alvo.GmlId); AplicarNaGrade(alvo, col, antes); },
        });
        // A new edit discards the redo history.
        _refazer.Clear();
        // Recolours the row number from the state left after MarcarSuja.
        _grid.Rows[e.RowIndex].HeaderCell.Style.ForeColor = CorEstado(f.Estado);
        AtualizarContador();
    }
    private void Desfazer()
    {
        if (_desfazer.Count == 0) return;
        var a = _desfazer.Pop();
        // If the revert throws, the error is logged and the action still moves to the redo stack,
        // like a successful one.
        try { a.Reverter(); } catch (Exception ex) { PaletaVelbeLia.LogPub("ERRO ao desfazer: " + ex.Message); }
        _refazer.Push(a);
    }
    private void Refazer()
    {
        if (_refazer.Count == 0) return;
        var a = _refazer.Pop();
        try { a.Aplicar(); } catch (Exception ex) { PaletaVelbeLia.LogPub("ERRO ao refazer: " + ex.Message); }
        _desfazer.Push(a);
    }
    /// <summary>
    /// Writes an undone or redone value into the row whose Tag is this same Feature instance; if
    /// the column is hidden or the feature is not shown, only the counter is refreshed, because the
    /// caller has already updated the feature.
    /// </summary>
    private void AplicarNaGrade(Feature f, string campo, object valor)
    {
        bool temColuna = _grid.Columns.Cast<DataGridViewColumn>().Any(c => c.Name == campo);
        // Raised around the write so handlers that check _atualizando ignore it.
        _atualizando = true;
        if (temColuna)
            foreach (DataGridViewRow row in _grid.Rows)
                if (ReferenceEquals(row.Tag, f)) { row.Cells[campo].Value = valor; break; }
        _atualizando = false;
        AtualizarContador();
    }

    private void AtualizarContador()
    {
        var s = PluginApp.Sessao;
        if (s == null) return;
        int sel = _selecionados.Count;
        int sujas = s.Features.Values.Count(f => f.Estado != EstadoFeature.Limpa);
        // Uses the grid's row count, which after a reload equals the shown features of the current
        // layer.
        _contador.Text = $"{_grid.Rows.Count} feições · {sel} selec. · {sujas} modif.";
    }
    /// <summary>
    /// Selected rows mapped to their features, dropping rows without a Feature tag.
    /// </summary>
    private List<Feature> FeicoesSelecionadas() =>
        _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag as Feature).Where(f => f != null).ToList();

    // —— copiar / excluir / selecionar ——
    private void Copiar()
    {
        // Sorted by display index because SelectedRows need not be in display order; the copy then
        // follows the table's order.
        var linhas = _grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).ToList();
        if (linhas.Count == 0) return;
        var sb = new System.Text.StringBuilder();
        // A tab-separated header line, then one line per row with null cells as empty text, which
        // spreadsheets paste as columns.
        sb.AppendLine(string.Join("\t", _grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Name)));
        foreach (var r in linhas) sb.AppendLine(string.Join("\t", _grid.Columns.Cast<DataGridViewColumn>().Select(c => (r.Cells[c.Index].Value ?? "").ToString())));
        try { Clipboard.SetText(sb.ToString()); } catch { }
        _contador.Text = $"{linhas.Count} feição(ões) copiada(s)";
    }
    private void Excluir()
    {
        var fs = FeicoesSelecionadas();
        if (fs.Count == 0) return;
        // Anything but Yes cancels before the session or the drawing is touched.
        if (MessageBox.Show($"Excluir {fs.Count} feição(ões) da tabela e do desenho?\n" +
                "Use Desfazer para reverter. A exclusão só vai ao servidor ao clicar em \"Salvar\".",
                "GeoMunicípios", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The prior state of each feature is kept so undo can restore it exactly.
        var anteriores = fs.Select(f => new { F = f, Estado = f.Estado }).ToList();
        // Marks each feature deleted in the session; nothing goes to the server until Salvar.
        foreach (var f in fs) PluginApp.Sessao.MarcarSuja(f.GmlId, excluida: true);
        // The ids returned by ExcluirNoDesenho are kept for the redo and restore calls in the undo
        // action.
        var ids = TabelaInterop.ExcluirNoDesenho(fs.Select(f => f.GmlId));
        // The reload drops the deleted features from the rows.
        Recarregar();
        _desfazer.Push(new Acao
        {
            Aplicar = () => { foreach (var f in fs) PluginApp.Sessao.MarcarSuja(f.GmlId, excluida: true); TabelaInterop.ReApagarNoDesenho(ids); Recarregar(); },
            Reverter = () =>
            {
                foreach (var a in anteriores)
                {
                    // Re-adds the feature if the session no longer holds its GmlId, then restores
                    // its saved state.
                    if (!PluginApp.Sessao.Features.ContainsKey(a.F.GmlId)) PluginApp.Sessao.Features[a.F.GmlId] = a.F;
                    a.F.Estado = a.Estado;
                }
                TabelaInterop.RestaurarNoDesenho(ids); Recarregar();
            },
        });
        // A new deletion discards the redo history.
        _refazer.Clear();
    }

    private void BuscarESelecionar()
    {
        // A case-insensitive substring match over every cell of the shown rows; hidden columns are
        // not searched.
        string alvo = _busca.Text.Trim().ToLowerInvariant();
        // The selection is cleared even for an empty query, which then returns without selecting
        // anything.
        _grid.ClearSelection();
        if (alvo.Length == 0) return;
        DataGridViewRow primeira = null;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            bool combina = row.Cells.Cast<DataGridViewCell>().Any(c => c.Value != null && c.Value.ToString().ToLowerInvariant().Contains(alvo));
            row.Selected = combina;
            if (combina && primeira == null) primeira = row;
        }
        // Scrolls so the first match is the top visible row.
        if (primeira != null) _grid.FirstDisplayedScrollingRowIndex = primeira.Index;
        // Matches are pushed to the drawing like a manual selection.
        SincronizarSelecaoParaDesenho();
    }

    /// Checkboxes reais (CheckedListBox com CheckOnClick) para mostrar/ocultar colunas.
    private void DefinirColunas()
    {
        // The checkbox list uses the keys of the first feature of the current layer, as in Recarregar.
        var referencia = PluginApp.Sessao?.Features.Values.FirstOrDefault(x => (x.Camada ?? "(sem camada)") == _camadaAtual && x.Estado != EstadoFeature.Deletada)
                         ?? PluginApp.Sessao?.Features.Values.FirstOrDefault();
        // Without a session or any feature, no dialog opens.
        if (referencia == null) return;
        using var f = new Form { BackColor = Cor.Fundo, Text = "Definir tabela — colunas", StartPosition = FormStartPosition.CenterParent, Size = new Size(300, 420) };
        var clb = new CheckedListBox { Dock = DockStyle.Fill, BackColor = Cor.Aco2, ForeColor = Cor.Texto, CheckOnClick = true, BorderStyle = BorderStyle.None };
        // Each key starts checked unless it is currently hidden.
        foreach (var key in referencia.Atributos.Keys) clb.Items.Add(key, !_ocultas.Contains(key));
        var ok = new BotaoMetalico { Text = "Aplicar", Dock = DockStyle.Bottom, Height = 40 };
        ok.Click += (s2, e2) =>
        {
            // Rebuilds the hidden state for the listed keys: all are shown first, then the
            // unchecked ones are hidden, and keys not in this list keep their previous state.
            foreach (object item in clb.Items) _ocultas.Remove(item.ToString());
            for (int i = 0; i < clb.Items.Count; i++) if (!clb.GetItemChecked(i)) _ocultas.Add(clb.Items[i].ToString());
            f.DialogResult = DialogResult.OK;
        };
        f.Controls.Add(clb); f.Controls.Add(ok);
        // Only Aplicar sets OK, so closing the window keeps the old column set and skips the
        // reload.
        if (f.ShowDialog() == DialogResult.OK) Recarregar();
    }

    /// Seleciona no DESENHO as feições marcadas na tabela (clique, teclado, busca).
    private void SincronizarSelecaoParaDesenho()
    {
        // Skipped while the grid is being filled, so selection changes made by Recarregar are not
        // echoed to the drawing.
        if (_atualizando) return;
        var gmlIds = _grid.SelectedRows.Cast<DataGridViewRow>()
            .OrderBy(r => r.Index).Select(r => r.Tag as Feature).Where(f => f != null).Select(f => f.GmlId).ToList();
        // An empty table selection leaves the drawing's selection as it was.
        if (gmlIds.Count == 0) return;
        TabelaInterop.SelecionarNoDesenho(gmlIds);
        if (_tgZoom != null && _tgZoom.Ligado) TabelaInterop.ZoomPara(gmlIds);
        // Stores the drawing's signature after the push, so the next Idle tick sees no change and
        // does not reload.
        _ultimaAssinatura = TabelaInterop.AssinaturaSelecao(); // evita eco do Idle
    }

    /// Reflexo do clique no DESENHO, quando a assinatura muda (Idle).
    /// Só age com a tabela visível e com linhas.
    private void AoIdle(object sender, EventArgs e)
    {
        try
        {
            // Polls only while the control is visible and has rows.
            if (_grid.Rows.Count == 0 || !Visible) return;
            var sig = TabelaInterop.AssinaturaSelecao();
            if (sig == _ultimaAssinatura) return;
            _ultimaAssinatura = sig;
            // The drawing's selection replaces _selecionados as a whole.
            _selecionados = TabelaInterop.LerSelecaoGmlIds();
            // Selecionados no topo + botão aceso = a tabela se reordena a cada clique no desenho
            if (_tgTopo != null && _tgTopo.Ligado) Recarregar(); else AtualizarContador();
        }
        catch { }
    }

    /// <summary>
    /// Maps a feature state to its row-number colour; Limpa and any other state get the normal text
    /// colour.
    /// </summary>
    private static Color CorEstado(EstadoFeature e) => e switch
    {
        EstadoFeature.Editada => Cor.Ouro,
        EstadoFeature.Nova => System.Drawing.ColorTranslator.FromHtml("#5FBF6A"),
        EstadoFeature.Deletada => Color.IndianRed,
        EstadoFeature.Conflito => Cor.OuroClaro,
        _ => Cor.Texto,
    };
}
