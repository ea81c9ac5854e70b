/*
 * Shows the session's features as an editable attribute grid, one layer at a time, below a
 * toolbar. Recarregar rebuilds the columns and rows from PluginApp.Sessao and stores each Feature
 * in its row's Tag, so editing, copying, deleting, searching and selecting all act on the feature
 * itself. A cell edit or a delete writes to the session and pushes an Acao closure pair onto the
 * undo stack. Selection goes from grid to drawing when the mouse or a key is released. It comes
 * back from drawing to grid by comparing a selection signature on every host Idle event. The
 * _atualizando flag silences the edit and selection handlers while code fills the grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Paleta
{
    /// <summary>
    /// Tabela dos atributos como <b>grade editável</b>, no estilo do QGIS.
    ///
    /// <b>Auto-atualização</b>: cada linha guarda a sua feição.
    /// <b>Busca</b>: localiza e já deixa a(s) feição(ões) marcada(s).
    /// <b>Recolher</b>: recolhe / expande a tabela.
    /// </summary>
    public class AbaAtributos : UserControl
    {
        // ───── ícones (Segoe MDL2) + rótulo curto ─────
        const string IcAtualizar = "\uE72C", IcSalvar = "\uE74E", IcCopiar = "\uE8C8",
            IcExcluir = "\uE74D", IcSelTudo = "\uE8B3", IcBuscar = "\uE721",
            IcColunas = "\uE71C", IcDesfazer = "\uE7A7", IcRefazer = "\uE7A6", IcZoom = "\uE71E",
            IcTopo = "\uE74A";

        /// <summary>
        /// Each row's Tag holds its Feature, and each column's Name is an attribute key, so cells
        /// are matched to features and fields by reference and by name, never by position.
        /// </summary>
        readonly DataGridView _grid = new DataGridView();
        readonly Label _contador = new Label();
        readonly TextBox _busca = new TextBox();
        /// <summary>
        /// Layer picker: choosing an item sets _camadaAtual and reloads the grid.
        /// </summary>
        readonly ComboBox _camada = new ComboBox();
        /// <summary>
        /// Name of the layer shown. It is null until the first Recarregar, which falls back to the
        /// first layer in alphabetical order when this one is null or no longer exists.
        /// </summary>
        string     _camadaAtual;
        BotaoTool  _tgZoom;
        BotaoTool  _tgTopo;
        /// <summary>
        /// True while code fills or writes cells. AoEditar, the layer handler and
        /// SincronizarSelecaoParaDesenho return early while it is set, so programmatic changes are
        /// not taken as user edits or user selections.
        /// </summary>
        bool       _atualizando;
        /// <summary>
        /// Cell value captured in CellBeginEdit. AoEditar compares it with the new value and keeps
        /// it as the value to restore on undo.
        /// </summary>
        object     _valorAntes;

        /// <summary>
        /// Returns a new small caption font on each call, used for the labels above the layer
        /// picker and the search box.
        /// </summary>
        static Font FonteCap() { return new Font("Segoe UI", 7.5f); }

        /// <summary>
        /// Field names the user hid in DefinirColunas. They are kept by name only, so a field
        /// hidden in one layer is also hidden in any other layer that has a field with the same
        /// name.
        /// </summary>
        readonly HashSet<string> _ocultas = new HashSet<string>();
        // selecção sincronizada no desenho (GmlId das feições escolhidas)
        HashSet<string> _selecionados = new HashSet<string>();
        /// <summary>
        /// -1 means no column is sorted, so CabecalhoMetalico draws no arrow.
        /// </summary>
        int  _colOrd = -1;   // coluna em que se ordenou (para a seta)
        bool _ordAsc = true;
        /// <summary>
        /// Last value of TabelaInterop.AssinaturaSelecao seen. AoIdle acts only when the current
        /// signature differs from it.
        /// </summary>
        string _ultimaAssinatura = "";   // detecta mudanças na selecção do desenho

        // desfazer / refazer: pilhas de ações (cada uma pode ser revertida e reaplicada)
        readonly Stack<Acao> _desfazer = new Stack<Acao>();
        /// <summary>
        /// A new edit or delete clears this stack, so redo is only possible right after undo.
        /// </summary>
        readonly Stack<Acao> _refazer  = new Stack<Acao>();
        /// <summary>
        /// One undoable step. Aplicar redoes it and Reverter undoes it; both are closures over the
        /// values captured when the step was made.
        /// </summary>
        class Acao { public Action Aplicar; public Action Reverter; }

        /// <summary>
        /// Builds the toolbar from left to right with a running x coordinate, then styles the grid,
        /// wires its events and subscribes to the host Idle event.
        /// </summary>
        public AbaAtributos()
        {
            BackColor = Cor.Fundo;

            // ── barra de ferramentas (topo), naturalmente expandida ──
            Panel barra = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Cor.BarraC };
            // Paints the toolbar background gradient, then a 2-pixel translucent white strip at
            // the top and a 2-pixel gold line along the bottom edge.
            barra.Paint += (s, e) => {
                using (var br = Cor.PincelBarra(barra.ClientRectangle))
                    e.Graphics.FillRectangle(br, barra.ClientRectangle);
                using (var hi = new SolidBrush(Color.FromArgb(26, 255, 255, 255)))   // brilho suave
                    e.Graphics.FillRectangle(hi, 0, 0, barra.Width, 2);
                using (var borda = new Pen(Cor.Ouro, 2f))
                    e.Graphics.DrawLine(borda, 0, barra.Height - 1, barra.Width, barra.Height - 1);
            };
            // Running left edge of the next toolbar item. Ferram, Alternador and Separador advance
            // it through ref, and inline items add their own width plus a gap.
            int x = 8;

            // 1 — Tabela
            Ferram(barra, "atualizar", "Atualizar", "Recarregar a tabela", ref x, () => PaletaVelbeLia.Atualizar());
            // Saving only runs the "GMENVIAR" command; sending the data happens in that command,
            // not in this control.
            Ferram(barra, "salvar", "Salvar",    "Salvar as alterações no servidor (WFS-T)", ref x, () => PaletaVelbeLia.Executar("GMENVIAR"), primaria: true);
            Separador(barra, ref x);

            // camada (a tabela mostra uma de cada vez, com as colunas corretas)
            barra.Controls.Add(new Label {
                Text = "Camada", Font = FonteCap(), ForeColor = Cor.TextoFraco, BackColor = Cor.BarraB,
                AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(x + 2, 5), Size = new Size(196, 11) });
            _camada.DropDownStyle = ComboBoxStyle.DropDownList;
            _camada.FlatStyle = FlatStyle.Flat;
            _camada.BackColor = Cor.Aco2;
            _camada.ForeColor = Cor.Texto;
            _camada.Font = new Font("Segoe UI", 9.5f);
            _camada.Location = new Point(x, 19);
            _camada.Size = new Size(200, 26);
            // Skipped during Recarregar, which sets SelectedItem itself and would otherwise call
            // itself again through this handler.
            _camada.SelectedIndexChanged += (s, e) => {
                if (_atualizando) return;
                _camadaAtual = _camada.SelectedItem as string;
                Recarregar();
            };
            barra.Controls.Add(_camada);
            // 200-pixel combo box plus an 8-pixel gap.
            x += 208;
            Separador(barra, ref x);

            // 2 — Seleção
            Ferram(barra, "copiar",  "Copiar",    "Copiar as feições selecionadas (colar no Excel)", ref x, Copiar);
            Ferram(barra, "excluir", "Excluir",   "Excluir as feições selecionadas (tabela + desenho)", ref x, Excluir);
            // Selecting all rows also sends the selection to the drawing; any exception is
            // swallowed and the button does nothing.
            Ferram(barra, "seltudo", "Sel.tudo",  "Selecionar tudo", ref x, () => { try { _grid.SelectAll(); SincronizarSelecaoParaDesenho(); } catch { } });
            Ferram(barra, "colunas", "Colunas",   "Definir tabela (mostrar/ocultar colunas)", ref x, DefinirColunas);
            Separador(barra, ref x);

            // busca (caixa única: lupa + texto)
            barra.Controls.Add(new Label {
                Text = "Buscar", Font = FonteCap(), ForeColor = Cor.TextoFraco, BackColor = Cor.BarraB,
                AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(x + 2, 5), Size = new Size(176, 11) });
            // caixa única da busca: lupa + texto, dentro de um painel com borda
            Panel campoBusca = new Panel { Location = new Point(x, 19), Size = new Size(178, 26),
                                           BackColor = Cor.Busca, BorderStyle = BorderStyle.FixedSingle };
            // The magnifier is drawn at 4,4 with a size of 19, and the text box starts at x = 26,
            // just to its right.
            campoBusca.Paint += (s, e) => {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                IconesTabela.Desenhar(e.Graphics, "busca", new RectangleF(4f, 4f, 19f, 19f), false);
            };
            _busca.Location = new Point(26, 4);
            _busca.Size = new Size(146, 20);
            _busca.BorderStyle = BorderStyle.None;
            _busca.BackColor = Cor.Busca;
            _busca.ForeColor = Cor.Texto;
            _busca.Font = new Font("Segoe UI", 9.5f);
            // Enter runs the search. SuppressKeyPress stops the key from also reaching the text
            // box.
            _busca.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { BuscarESelecionar(); e.SuppressKeyPress = true; } };
            campoBusca.Controls.Add(_busca);
            barra.Controls.Add(campoBusca);
            // 178-pixel search panel plus an 8-pixel gap.
            x += 186;
            Separador(barra, ref x);

            // 3 — Edição
            Ferram(barra, "desfazer", "Desfazer", "Desfazer a última edição", ref x, Desfazer);
            Ferram(barra, "refazer",  "Refazer",  "Refazer", ref x, Refazer);
            Separador(barra, ref x);

            // 4 — Selecção  (ambos activos por defeito)
            _tgZoom = Alternador(barra, "zoom", "Zoom", "Zoom automático: ao clicar na linha, dá zoom na feição", ref x, ligado: true);
            _tgTopo = Alternador(barra, "topo", "Ao topo", "Selecionados no topo: feições marcadas no desenho sobem ao topo", ref x, ligado: true);
            Separador(barra, ref x);

            // recolher / expandir a tabela (expandida por defeito)
            Alternador(barra, "compactar", "Recolher", "Recolher / expandir a tabela (libera área do desenho)",
                ref x, ligado: true).Click += (s, e) => { try { PaletaVelbeLia.AlternarCompacto(); } catch { } };

            // contador
            _contador.Dock = DockStyle.Right;
            // Docked right inside the toolbar. Its text is replaced by Recarregar,
            // AtualizarContador and Copiar.
            _contador.Width = 220;
            _contador.TextAlign = ContentAlignment.MiddleRight;
            _contador.ForeColor = Cor.OuroContador;
            _contador.BackColor = Color.Transparent;
            _contador.Font = new Font("Segoe UI Semibold", 9.5f);
            _contador.Padding = new Padding(0, 0, 14, 4);
            _contador.Text = "sem feições";
            barra.Controls.Add(_contador);

            EstilizarGrid();
            _grid.Dock = DockStyle.Fill;
            // Captures the value before editing so AoEditar can tell whether anything changed and
            // what to restore.
            _grid.CellBeginEdit += (s, e) => {
                try { _valorAntes = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value; } catch { }
            };
            _grid.CellEndEdit += AoEditar;
            _grid.RowPostPaint += NumeroLinha;   // numeração: ligada (como no QGIS)
            // Selection is pushed to the drawing only after a mouse button or key is released, not
            // on every selection change.
            _grid.MouseUp += (s, e) => SincronizarSelecaoParaDesenho();
            _grid.KeyUp   += (s, e) => SincronizarSelecaoParaDesenho();
            // Header clicks run OrdenarPorColuna; the built-in sort is turned off for each column
            // in Recarregar.
            _grid.ColumnHeaderMouseClick += OrdenarPorColuna;

            // The Fill grid is added before the Top toolbar so docking gives the toolbar its
            // height first and the grid fills the space below it.
            Controls.Add(_grid);
            Controls.Add(barra);

            // polling no Idle: detecta a mudança da selecção no desenho e actualiza SEM bloquear.
            try { ZwSoft.ZwCAD.ApplicationServices.Core.Application.Idle += AoIdle; } catch { }
        }

        /// <summary>
        /// Unsubscribes from the host application's static Idle event. Otherwise the event would
        /// keep this control referenced and AoIdle would keep running after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) { try { ZwSoft.ZwCAD.ApplicationServices.Core.Application.Idle -= AoIdle; } catch { } }
            base.Dispose(disposing);
        }

        // ───── ferramenta: ícone sobre rótulo curto, destaque opcional ─────
        BotaoTool Ferram(Panel barra, string icone, string legenda, string dica,
                         ref int x, Action ac, bool primaria = false)
        {
            // Creates a toolbar button with its left edge at the current x.
            var b = new BotaoTool { Icone = icone, Legenda = legenda, Primaria = primaria, Location = new Point(x, 0) };
            // Each button gets its own ToolTip instance.
            new ToolTip().SetToolTip(b, dica);
            // The action runs inside a catch-all, so a failing action leaves no visible trace.
            b.Click += (s, e) => { try { ac(); } catch { } };
            barra.Controls.Add(b);
            // Moves x past the button plus a 2-pixel gap.
            x += b.Width + 2;
            return b;
        }

        // alternador de ligado/desligado (mesmo aspecto dos outros botões, realçado quando ON)
        BotaoTool Alternador(Panel barra, string icone, string legenda, string dica,
                             ref int x, bool ligado)
        {
            // No action is attached here. Callers either read Ligado later or attach their own
            // Click handler.
            var b = new BotaoTool { Icone = icone, Legenda = legenda, Alternavel = true, Ligado = ligado, Location = new Point(x, 0) };
            new ToolTip().SetToolTip(b, dica);
            barra.Controls.Add(b);
            x += b.Width + 2;
            return b;
        }

        void Separador(Panel barra, ref int x)
        {
            // Draws a 2×44 gold bar 3 pixels right of x and moves x on by 10.
            barra.Controls.Add(new Panel {
                Size = new Size(2, 44), Location = new Point(x + 3, 8), BackColor = Cor.Ouro });
            x += 10;
        }

        void EstilizarGrid()
        {
            // numeração de apresentação na fila lateral (RowPostPaint)
            _grid.AllowUserToAddRows = false;
            // Rows are only added through Recarregar and removed through Excluir, so every row
            // keeps a Feature in its Tag.
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.ReadOnly = false;
            _grid.RowHeadersVisible = true;     // fila lateral: a que numera
            _grid.RowHeadersWidth   = 56;
            _grid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            _grid.BackgroundColor = Cor.Fundo;
            _grid.BorderStyle = BorderStyle.None;
            _grid.GridColor = Cor.Grade;
            _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            // Full-row, multi-row selection fills SelectedRows, which FeicoesSelecionadas, Copiar
            // and the drawing sync read.
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = true;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.RowTemplate.Height = 34;
            _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _grid.ColumnHeadersHeight = 36;

            // Visual styles are turned off so the header colours set below, and the custom
            // painting, take effect.
            _grid.EnableHeadersVisualStyles = false;   // cabeçalho metálico seguro
            _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Cor.Header0;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 10.5f);
            _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Cor.Header0;
            _grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 0, 6, 0);

            _grid.RowHeadersWidth = 60;   // fila lateral da numeração
            _grid.RowHeadersDefaultCellStyle.BackColor = Cor.GutterBg;
            _grid.RowHeadersDefaultCellStyle.SelectionBackColor = Cor.SelRow1;

            // linhas: fundo ESCURO real (nada de branco)
            _grid.DefaultCellStyle.BackColor = Cor.LinhaA;
            _grid.DefaultCellStyle.ForeColor = Cor.Texto;
            _grid.DefaultCellStyle.SelectionBackColor = Cor.SelRow0;
            _grid.DefaultCellStyle.SelectionForeColor = Cor.SelRowTxt;
            _grid.DefaultCellStyle.Font = new Font("Segoe UI", 10.5f);
            _grid.DefaultCellStyle.Padding = new Padding(6, 4, 6, 4);
            _grid.AlternatingRowsDefaultCellStyle.BackColor = Cor.LinhaB;
            _grid.AlternatingRowsDefaultCellStyle.ForeColor = Cor.Texto;
            _grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = Cor.SelRow0;
            _grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = Cor.SelRowTxt;

            // Column headers are fully painted by CabecalhoMetalico.
            _grid.CellPainting += CabecalhoMetalico;
        }

        void CabecalhoMetalico(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Acts only on column header cells (RowIndex -1, ColumnIndex ≥ 0). The top-left corner
            // cell, whose column index is -1, keeps its default painting.
            if (e.RowIndex != -1 || e.ColumnIndex < 0) return;   // só cabeçalho de coluna
            using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(
                e.CellBounds, Cor.Aco0, Cor.Header1, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                e.Graphics.FillRectangle(br, e.CellBounds);
            using (var top = new Pen(Cor.Ouro, 2f))
                e.Graphics.DrawLine(top, e.CellBounds.Left, e.CellBounds.Bottom - 1,
                                    e.CellBounds.Right, e.CellBounds.Bottom - 1);
            using (var div = new Pen(Cor.AcoBorda))
                e.Graphics.DrawLine(div, e.CellBounds.Right - 1, e.CellBounds.Top + 4,
                                    e.CellBounds.Right - 1, e.CellBounds.Bottom - 4);
            TextRenderer.DrawText(e.Graphics, Convert.ToString(e.FormattedValue),
                _grid.ColumnHeadersDefaultCellStyle.Font, e.CellBounds, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            // indicador de ordenação (seta), como no QGIS/Excel
            if (e.ColumnIndex == _colOrd)
            {
                // The arrow is centred 12 pixels from the header's right edge. Ascending puts the
                // tip above the base (cy-4 against cy+3); descending flips it.
                int cx = e.CellBounds.Right - 12, cy = e.CellBounds.Top + e.CellBounds.Height / 2;
                var pts = _ordAsc
                    ? new Point[] { new Point(cx - 5, cy + 3), new Point(cx + 5, cy + 3), new Point(cx, cy - 4) }
                    : new Point[] { new Point(cx - 5, cy - 3), new Point(cx + 5, cy - 3), new Point(cx, cy + 4) };
                using (var br = new SolidBrush(Cor.OuroClaro)) e.Graphics.FillPolygon(br, pts);
            }
            // Handled = true stops the grid from painting the default header over this one.
            e.Handled = true;
        }

        /// <summary>Ordena por uma coluna ao clicar no cabeçalho (1.º crescente, 2.º decrescente).</summary>
        void OrdenarPorColuna(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Only column header clicks sort.
            if (e.RowIndex != -1 || e.ColumnIndex < 0) return;   // só cabeçalhos de coluna
            // Clicking the sorted column again flips the direction; clicking another column starts
            // ascending. For example, column 2 gives ascending, column 2 again gives descending,
            // then column 3 gives ascending.
            if (_colOrd == e.ColumnIndex) _ordAsc = !_ordAsc;
            else { _colOrd = e.ColumnIndex; _ordAsc = true; }
            // Sorting moves whole rows, so each Tag stays with its cells. A failing sort is
            // ignored.
            try { _grid.Sort(new LinhaComparer(e.ColumnIndex, _ordAsc)); } catch { }
            // Repaints so the arrow moves to the sorted header.
            _grid.Invalidate();
        }

        /// <summary>Comparador que ordena numérica e alfabeticamente e põe os vazios no fim.</summary>
        class LinhaComparer : System.Collections.IComparer
        {
            /// <summary>
            /// _dir is +1 for ascending and -1 for descending; it multiplies every non-empty
            /// comparison.
            /// </summary>
            readonly int _col, _dir;
            public LinhaComparer(int col, bool asc) { _col = col; _dir = asc ? 1 : -1; }
            public int Compare(object a, object b)
            {
                var ra = a as DataGridViewRow; var rb = b as DataGridViewRow;
                object va = ra?.Cells[_col].Value, vb = rb?.Cells[_col].Value;
                // A value counts as empty when it is null, DBNull or a string that is empty once
                // converted.
                bool na = va == null || va == DBNull.Value || va.ToString().Length == 0;
                bool nb = vb == null || vb == DBNull.Value || vb.ToString().Length == 0;
                // Empty values are returned without applying _dir, so they stay at the end in both
                // directions.
                if (na && nb) return 0;
                if (na) return 1;
                if (nb) return -1;
                double da, db;
                // When both values read as numbers they are compared as numbers, so 9 sorts before
                // 10. As strings, "10" would come first. Otherwise the comparison is a
                // current-culture, case-insensitive string compare.
                if (Num(va, out da) && Num(vb, out db)) return da.CompareTo(db) * _dir;
                return string.Compare(va.ToString(), vb.ToString(), StringComparison.CurrentCultureIgnoreCase) * _dir;
            }
            /// <summary>
            /// Boxed numeric types are used directly. Anything else is parsed with
            /// NumberStyles.Any, first in the current culture and then in the invariant culture, so
            /// both "1,5" and "1.5" can count as numbers.
            /// </summary>
            static bool Num(object v, out double d)
            {
                if (v is double) { d = (double)v; return true; }
                if (v is float) { d = (float)v; return true; }
                if (v is long) { d = (long)v; return true; }
                if (v is int) { d = (int)v; return true; }
                if (v is decimal) { d = (double)(decimal)v; return true; }
                string s = v.ToString();
                return double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out d)
                    || double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d);
            }
        }

        /// <summary>Numeração das linhas na fila lateral do DataGridView (visual, sem alterar dados).</summary>
        void NumeroLinha(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            // The number is the 1-based display index, so it follows the current sort order rather
            // than any id in the data.
            string num = (e.RowIndex + 1).ToString();
            using (var br = new System.Drawing.SolidBrush(Cor.OuroClaro))
            using (var f = new System.Drawing.Font("Segoe UI Semibold", 9f))
            {
                // The text area is the row header width minus 8, and the number is right-aligned
                // inside it, leaving an 8-pixel margin.
                var r = new System.Drawing.Rectangle(e.RowBounds.X, e.RowBounds.Y,
                                                     _grid.RowHeadersWidth - 8, e.RowBounds.Height);
                var fmt = new System.Drawing.StringFormat {
                    Alignment = System.Drawing.StringAlignment.Far,
                    LineAlignment = System.Drawing.StringAlignment.Center };
                e.Graphics.DrawString(num, f, br, r, fmt);
            }
        }

        // ───── dados ─────

        public void Recarregar()
        {
            // Rebuilds the layer list, columns and rows from the session for the current layer.
            var s = PluginApp.Sessao;
            // Set first so that clearing the grid and setting _camada.SelectedItem below do not
            // fire the edit, selection or layer handlers.
            _atualizando = true;
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            _grid.Columns.Clear();

            // With no session or no features, the grid and layer list are left empty and
            // _camadaAtual keeps its old value.
            if (s == null || s.Features.Count == 0)
            {
                _camada.Items.Clear();
                _contador.Text = "sem feições";
                _grid.ResumeLayout();
                _atualizando = false;
                return;
            }

            // camadas existentes no projecto
            var camadas = s.Features.Values.Select(f => f.Camada ?? "(sem camada)")
                                    .Distinct().OrderBy(c => c).ToList();
            _camada.Items.Clear();
            foreach (string c in camadas) _camada.Items.Add(c);
            // Keeps the chosen layer if it still exists; otherwise falls back to the first one
            // alphabetically.
            if (_camadaAtual == null || !camadas.Contains(_camadaAtual))
                _camadaAtual = camadas.First();
            _camada.SelectedItem = _camadaAtual;

            // a tabela mostra UMA camada de cada vez (com SEUS atributos)
            var feicoes = s.Features.Values
                .Where(f => (f.Camada ?? "(sem camada)") == _camadaAtual
                            && f.Estado != EstadoFeature.Apagada).ToList();

            // colunas da camada actual (respeitando as colunas ocultadas)
            var modelo = feicoes.FirstOrDefault() ?? s.Features.Values.First();
            // Columns follow the key order of the first non-deleted feature in the layer. If the
            // layer has none, the session's first feature is used. Features without a key get a
            // null cell.
            foreach (string campo in modelo.Atributos.Keys)
            {
                if (_ocultas.Contains(campo)) continue;
                // Name and header text are both the field name; cells are later looked up by this
                // Name.
                int idx = _grid.Columns.Add(campo, campo);
                _grid.Columns[idx].Width = 110;
                // Programmatic sort mode stops the built-in header-click sort, leaving sorting to
                // OrdenarPorColuna.
                _grid.Columns[idx].SortMode = DataGridViewColumnSortMode.Programmatic;   // ordenação própria
                // campo que o servidor calcula: só leitura, para ninguém o editar à mão
                if (Feature.CamposCalculados.Contains(campo))
                {
                    // Fields in Feature.CamposCalculados become read-only, grey-italic columns
                    // with a tooltip.
                    var col = _grid.Columns[idx];
                    col.ReadOnly = true;
                    col.DefaultCellStyle.ForeColor = Cor.Calc;
                    col.DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Italic);
                    col.ToolTipText = "Calculado pelo servidor";
                }
            }

            // ordem das linhas: "ao topo" — as selecionadas no desenho sobem
            IEnumerable<Feature> porExibir = feicoes;
            // OrderByDescending on a bool puts true first and is stable. For example, rows A, B, C
            // with only C selected in the drawing become C, A, B.
            if (_tgTopo != null && _tgTopo.Ligado && _selecionados.Count > 0)
                porExibir = feicoes.OrderByDescending(f => _selecionados.Contains(f.GmlId));

            foreach (var f in porExibir)
            {
                // One value per visible column, in column order.
                object[] valores = new object[_grid.Columns.Count];
                int i = 0;
                foreach (DataGridViewColumn c in _grid.Columns)
                    valores[i++] = f.Atributos.TryGetValue(c.Name, out object v) ? v : null;

                int idxLinha = _grid.Rows.Add(valores);
                var row = _grid.Rows[idxLinha];
                row.Tag = f;                                  // a própria feição

                // Rows selected in the drawing get the highlight background.
                if (_selecionados.Contains(f.GmlId))          // realce do que está no desenho
                    row.DefaultCellStyle.BackColor = Cor.Realce;
                // The row number's colour shows the feature's state; rows in the Limpa state keep
                // the default colour.
                if (f.Estado != EstadoFeature.Limpa)
                    row.HeaderCell.Style.ForeColor = CorEstado(f.Estado);
            }

            _grid.ResumeLayout();
            _atualizando = false;

            // Counts modified features across all layers, deleted ones included, since Apagada is
            // not Limpa. The feature count, by contrast, is for the shown layer only.
            int modif = s.Features.Values.Count(f => f.Estado != EstadoFeature.Limpa);
            _contador.Text = $"{feicoes.Count} feições · {_selecionados.Count} selec. · {modif} modif.";
        }

        void AoEditar(object sender, DataGridViewCellEventArgs e)
        {
            // Ignores edits made during reloads and edits to header cells.
            if (_atualizando || e.RowIndex < 0) return;
            var f = _grid.Rows[e.RowIndex].Tag as Feature;
            if (f == null) return;
            string campo = _grid.Columns[e.ColumnIndex].Name;
            object novo = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
            // Equals handles nulls, so opening and leaving a cell without a change adds no undo
            // step.
            if (Equals(_valorAntes, novo)) return;

            // fixar alvo + valores numas variáveis locais, para os fechos
            // abaixo (desfazer/refazer) capturarem valores imutáveis e não a célula viva
            var alvo = f; string col = campo; object antes = _valorAntes, dep = novo;
            // Stores the cell's value as the grid holds it, then marks the feature dirty in the
            // session.
            f.Atributos[campo] = novo;
            PluginApp.Sessao.MarcarSuja(f.GmlId);
            // Both closures write the feature, mark it dirty again and update the grid through
            // AplicarNaGrade, which finds the row by feature rather than by index.
            _desfazer.Push(new Acao {
                Aplicar  = () => { alvo.Atributos[col] = dep;   PluginApp.Sessao.MarcarSuja(alvo.GmlId); AplicarNaGrade(alvo, col, dep);   },
                Reverter = () => { alvo.Atributos[col] = antes; PluginApp.Sessao.MarcarSuja(alvo.GmlId); AplicarNaGrade(alvo, col, antes); }
            });
            // A new edit ends the redo history.
            _refazer.Clear();
            // Recolours the row number from f.Estado as it stands after MarcarSuja.
            _grid.Rows[e.RowIndex].HeaderCell.Style.ForeColor = CorEstado(f.Estado);
            AtualizarContador();
        }

        // ───── desfazer / refazer ─────
        void Desfazer()
        {
            // Does nothing on an empty stack. Failures are logged, and the step still moves to the
            // redo stack.
            if (_desfazer.Count == 0) return;
            var acao = _desfazer.Pop();
            try { acao.Reverter(); } catch (Exception e) { PaletaVelbeLia.LogPub("ERRO ao desfazer: " + e.Message); }
            _refazer.Push(acao);
        }

        void Refazer()
        {
            // The mirror of Desfazer: reapplies the step and moves it back onto the undo stack,
            // even if reapplying failed.
            if (_refazer.Count == 0) return;
            var acao = _refazer.Pop();
            try { acao.Aplicar(); } catch (Exception e) { PaletaVelbeLia.LogPub("ERRO ao refazer: " + e.Message); }
            _desfazer.Push(acao);
        }

        /// <summary>Reflecte um valor na grelha, sem reagir à edição.</summary>
        void AplicarNaGrade(Feature f, string campo, object valor)
        {
            // If the field's column is hidden, or the feature's row is not in the grid (for
            // example, another layer is shown), only the counter is refreshed. The feature itself
            // has already been changed by the caller.
            bool temColuna = _grid.Columns.Cast<DataGridViewColumn>().Any(c => c.Name == campo);
            // Guards the handlers while writing the cell.
            _atualizando = true;
            if (temColuna)
            {
                foreach (DataGridViewRow row in _grid.Rows)
                    if (row.Tag == f) { row.Cells[campo].Value = valor; break; }
            }
            _atualizando = false;
            AtualizarContador();
        }

        /// <summary>
        /// Counts rows in the grid, selected features from the drawing, and modified features in
        /// the whole session.
        /// </summary>
        void AtualizarContador()
        {
            var s = PluginApp.Sessao;
            if (s == null) return;
            int modif = s.Features.Values.Count(f => f.Estado != EstadoFeature.Limpa);
            _contador.Text = $"{_grid.Rows.Count} feições · {_selecionados.Count} selec. · {modif} modif.";
        }

        /// <summary>
        /// Features of the selected rows, skipping any row without a Feature in its Tag.
        /// </summary>
        List<Feature> FeicoesSelecionadas()
        {
            return _grid.SelectedRows.Cast<DataGridViewRow>()
                .Select(r => r.Tag as Feature).Where(f => f != null).ToList();
        }

        /// <summary>Copia as feições seleccionadas (TAB entre colunas, para colar no Excel).</summary>
        void Copiar()
        {
            // SelectedRows does not follow display order, so rows are sorted by Index to copy them
            // top to bottom.
            var linhas = _grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).ToList();
            if (linhas.Count == 0) return;
            var sb = new StringBuilder();
            // The header line holds the column names, so hidden columns, which are not in the
            // grid, are not copied.
            sb.AppendLine(string.Join("\t", _grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Name)));
            foreach (var r in linhas)
                sb.AppendLine(string.Join("\t", _grid.Columns.Cast<DataGridViewColumn>()
                    .Select(c => (r.Cells[c.Index].Value ?? "").ToString())));
            // A clipboard failure is ignored.
            try { Clipboard.SetText(sb.ToString()); } catch { }
            _contador.Text = $"{linhas.Count} feição(ões) copiada(s)";
        }

        /// <summary>Exclui as feições seleccionadas na tabela E no desenho (marcadas para apagar no servidor).</summary>
        void Excluir()
        {
            // Does nothing when no rows are selected.
            var fs = FeicoesSelecionadas();
            if (fs.Count == 0) return;
            // Any answer other than Yes cancels.
            if (MessageBox.Show(
                $"Excluir {fs.Count} feição(ões) da tabela e do desenho?\n" +
                "Use Desfazer para reverter. A exclusão só vai ao servidor ao clicar em \"Salvar\".",
                "GeoMunicípios", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            // Records each feature's state before the delete so undo can restore it exactly.
            var anteriores = fs.Select(f => new { F = f, Estado = f.Estado }).ToList();   // para desfazer
            // Marks each feature for deletion in the session; the drawing objects are removed
            // next.
            foreach (var f in fs) PluginApp.Sessao.MarcarSuja(f.GmlId, apagar: true);
            // The ids returned here are kept so undo can restore these drawing objects and redo
            // can delete them again.
            var ids = TabelaInterop.ExcluirNoDesenho(fs.Select(f => f.GmlId));
            // Reloading drops the deleted rows, since Recarregar skips features in the Apagada
            // state.
            Recarregar();
            _desfazer.Push(new Acao {
                Aplicar  = () => {
                    foreach (var f in fs) PluginApp.Sessao.MarcarSuja(f.GmlId, apagar: true);
                    TabelaInterop.ReApagarNoDesenho(ids); Recarregar();
                },
                Reverter = () => {
                    // Undo puts a feature back into the session dictionary if its GmlId is no
                    // longer there, then restores its previous state.
                    foreach (var a in anteriores)
                    { if (!PluginApp.Sessao.Features.ContainsKey(a.F.GmlId)) PluginApp.Sessao.Features[a.F.GmlId] = a.F; a.F.Estado = a.Estado; }
                    TabelaInterop.RestaurarNoDesenho(ids); Recarregar();
                }
            });
            _refazer.Clear();
        }

        void BuscarESelecionar()
        {
            // Matching is a case-insensitive substring test. An empty search just clears the
            // selection and does not touch the drawing.
            string alvo = _busca.Text.Trim().ToLowerInvariant();
            _grid.ClearSelection();
            if (alvo.Length == 0) return;

            DataGridViewRow primeira = null;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // A row matches when any of its cells, converted to text, contains the search
                // text. For example, "rua" matches "Rua Nova".
                bool bate = row.Cells.Cast<DataGridViewCell>()
                    .Any(c => c.Value != null && c.Value.ToString().ToLowerInvariant().Contains(alvo));
                // Every row is set: matches are selected and all other rows are deselected.
                row.Selected = bate;          // << fica marcada, como pede
                if (bate && primeira == null) primeira = row;
            }
            // Scrolls so the first match is the top visible row.
            if (primeira != null)
                _grid.FirstDisplayedScrollingRowIndex = primeira.Index;

            SincronizarSelecaoParaDesenho();   // leva a selecção ao desenho
        }

        /// <summary>Caixa para mostrar / ocultar colunas — igual à de "Editar feições".</summary>
        void DefinirColunas()
        {
            // Takes the field list from the same model feature Recarregar uses, so the dialog
            // lists the current layer's fields.
            var s = PluginApp.Sessao;
            // The column list comes from the first feature of the current layer, as in Recarregar.
            var modelo = s?.Features.Values.FirstOrDefault(x => (x.Camada ?? "(sem camada)") == _camadaAtual
                                                                 && x.Estado != EstadoFeature.Apagada)
                         ?? s?.Features.Values.FirstOrDefault();
            if (modelo == null) return;

            // Modal dialog, disposed when the using block ends.
            using (var f = new Form())
            {
                f.Text = "Definir tabela — colunas";
                f.StartPosition = FormStartPosition.CenterParent;
                f.Size = new Size(300, 420);
                f.BackColor = Cor.Fundo;

                var clb = new CheckedListBox { Dock = DockStyle.Fill, BackColor = Cor.Aco2,
                                               ForeColor = Cor.Texto, CheckOnClick = true,
                                               BorderStyle = BorderStyle.None };
                // A checked item means the column is visible.
                foreach (string campo in modelo.Atributos.Keys)
                    clb.Items.Add(campo, !_ocultas.Contains(campo));

                var bt = new Ui.BotaoMetalico { Text = "Aplicar", Dock = DockStyle.Bottom, Height = 40 };
                // Only fields listed in the dialog change: each is removed from _ocultas, and each
                // unchecked one is added back. Setting DialogResult closes the modal form.
                bt.Click += (s2, e2) => {
                    // Only the fields listed in this dialog are updated, so columns hidden for
                    // other layers stay hidden.
                    foreach (object item in clb.Items) _ocultas.Remove(item.ToString());
                    for (int i = 0; i < clb.Items.Count; i++)
                        if (!clb.GetItemChecked(i)) _ocultas.Add(clb.Items[i].ToString());
                    f.DialogResult = DialogResult.OK;
                };
                f.Controls.Add(clb);
                f.Controls.Add(bt);
                // Reloads only on Aplicar. Closing the window any other way leaves _ocultas
                // unchanged.
                if (f.ShowDialog() == DialogResult.OK) Recarregar();
            }
        }

        /// <summary>
        /// Selecção da tabela → desenho (com zoom, se ligado). O sentido desenho → tabela
        /// é feito por polling no Idle (AoIdle), sem bloquear o trabalho.
        /// </summary>
        void SincronizarSelecaoParaDesenho()
        {
            // Ignored during reloads, so rows selected by code are not sent back to the drawing.
            if (_atualizando) return;
            // Ids are taken in display order from rows that carry a Feature.
            var gmlIds = _grid.SelectedRows.Cast<DataGridViewRow>()
                .OrderBy(r => r.Index)
                .Select(r => r.Tag as Feature).Where(f => f != null)
                .Select(f => f.GmlId).ToList();
            // An empty grid selection leaves the drawing's selection as it is.
            if (gmlIds.Count == 0) return;
            TabelaInterop.SelecionarNoDesenho(gmlIds);
            if (_tgZoom != null && _tgZoom.Ligado) TabelaInterop.ZoomPara(gmlIds);
            // Stores the new signature so AoIdle does not take this selection as a change from the
            // drawing and reload.
            _ultimaAssinatura = TabelaInterop.AssinaturaSelecao();   // o que se escreveu agora não é "novo"
        }

        /// <summary>
        /// Runs on every host Idle event, so it checks the cheap conditions first and returns
        /// early.
        /// </summary>
        void AoIdle(object sender, EventArgs e)
        {
            try
            {
                // Skips the work while the grid is empty or the control is hidden.
                if (_grid.Rows.Count == 0 || !Visible) return;
                string asn = TabelaInterop.AssinaturaSelecao();
                if (asn == _ultimaAssinatura) return;
                _ultimaAssinatura = asn;
                // The drawing's selected ids replace the set used for highlighting, for "ao topo"
                // ordering and for the counter.
                _selecionados = TabelaInterop.LerSelecaoGmlIds();
                // With "Ao topo" on, the grid reloads to reorder and highlight rows. Otherwise
                // only the counter changes, and rows keep the order and highlight from the last
                // Recarregar.
                if (_tgTopo != null && _tgTopo.Ligado) Recarregar(); else AtualizarContador();
            }
            catch { }
        }

        /// <summary>
        /// Row number colour for each state: gold for Modificada, a fixed HTML colour for Nova,
        /// IndianRed for Apagada, light gold for Salvando, and the normal text colour for anything
        /// else.
        /// </summary>
        static Color CorEstado(EstadoFeature e)
        {
            switch (e)
            {
                case EstadoFeature.Modificada: return Cor.Ouro;
                case EstadoFeature.Nova:       return ColorTranslator.FromHtml("#5FBF6A");
                case EstadoFeature.Apagada:    return Color.IndianRed;
                case EstadoFeature.Salvando:   return Cor.OuroClaro;
                default:                       return Cor.Texto;
            }
        }
    }
}
