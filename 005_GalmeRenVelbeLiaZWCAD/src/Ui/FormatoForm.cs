/*
 * Lets the user pick an import or export format from cards grouped by category, and exposes the
 * choice in Selecionado. The constructor copies the matching CatalogoFormatos list and narrows it
 * to formats whose OGR driver is listed, keeping the full list if the listing throws. Typing in
 * the search box restarts a 180 ms debounce timer whose tick runs Recarregar, which filters the
 * list, clears the panel and lays the cards out again, group by group, in a wrapping grid.
 * Clicking a card goes through Selecionar, which highlights only that card and enables the confirm
 * button; a double-click or the confirm button ends with OK through Confirmar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Formatos;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Diálogo de escolha de formato, no estilo das telas de entrada. Busca em topo, cards
    /// agrupados com ícone, hierarquia por tipografia. Toda a lógica fica no Core.Formatos;
    /// aqui é só apresentação.
    /// </summary>
    public class FormatoForm : FormularioMetalico
    {
        /// <summary>
        /// Read by the caller after OK; null until some card has been clicked.
        /// </summary>
        public FormatoInfo Selecionado { get; private set; }

        readonly List<FormatoInfo> _fonte;
        readonly Panel _conteudo = new Panel();
        readonly CampoTexto _busca = new CampoTexto(false);
        readonly BotaoMetalico _ok = new BotaoMetalico();
        readonly Label _contagem = new Label();
        /// <summary>
        /// Each keystroke restarts this timer, so the grid is rebuilt only after typing pauses for
        /// 180 ms.
        /// </summary>
        readonly Timer _debounce = new Timer { Interval = 180 };
        readonly List<Cartao> _cartoes = new List<Cartao>();

        public FormatoForm(bool importando)
            : base(importando ? "Abrir dados espaciais" : "Exportar dados espaciais",
                   importando ? "escolha o formato do arquivo a importar"
                              : "escolha o formato de saída", 98)
        {
            // Copied into a new list, so the filtering below never alters the catalog's own
            // collection.
            var fonte = new List<FormatoInfo>(importando ? CatalogoFormatos.ParaImportar
                                                          : CatalogoFormatos.ParaExportar);

            // Com os drivers OGR disponíveis, ficam só os formatos cujo driver está presente.
            // Se a listagem falhar, o catálogo embutido vale como antes.
            try
            {
                // A format stays when its Driver appears in the listing, compared without case; a
                // listing that returns no drivers leaves no formats at all.
                var drv = OgrExterno.ListarFormatos();
                var presentes = new HashSet<string>(System.Linq.Enumerable.Select(drv, d => d.Item1),
                                                    StringComparer.OrdinalIgnoreCase);
                var gravam = new HashSet<string>(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(drv, d => d.Item2), d => d.Item1),
                    StringComparer.OrdinalIgnoreCase);
                fonte = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(fonte,
                    f => presentes.Contains(f.Driver) || gravam.Contains(f.Driver)));
            }
            catch { }
            _fonte = fonte;

            int barra = Cabecalho.Height + 12;
            int altBusca;
            // The label height is measured so the search box sits just below the "BUSCAR" label
            // whatever the font metrics.
            using (var sub = new Font("Segoe UI Semibold", 8.5f))
                altBusca = TextRenderer.MeasureText("BUSCAR", sub).Height;
            int yBusca = barra + altBusca + 6;
            int yGrid = yBusca + 36 + 12;
            // Height is the grid top plus 380 px of grid plus 74 px of footer for the count label
            // and buttons.
            ClientSize = new Size(780, yGrid + 380 + 74);
            int larguraI = 740;

            Controls.Add(Rotulo("Buscar", 20, barra));
            _busca.SetBounds(20, yBusca, larguraI, 36);
            _busca.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _busca.Caixa.TextChanged += (s, e) => { _debounce.Stop(); _debounce.Start(); };
            Controls.Add(_busca);
            _debounce.Tick += (s, e) => { _debounce.Stop(); Recarregar(); };

            // Height works out to 380 + 74 - 68 = 386 px, ending just above the count label.
            _conteudo.SetBounds(20, yGrid, larguraI, ClientSize.Height - yGrid - 68);
            _conteudo.BackColor = Estilo.Painel;
            _conteudo.AutoScroll = true;
            _conteudo.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(_conteudo);

            _contagem.SetBounds(20, ClientSize.Height - 52, 360, 22);
            _contagem.ForeColor = Estilo.TextoFraco;
            _contagem.BackColor = Color.Transparent;
            _contagem.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.Add(_contagem);

            var cancelar = new BotaoMetalico { Text = "Cancelar", Size = new Size(120, 44) };
            cancelar.UsarPrata();
            cancelar.Location = new Point(640, ClientSize.Height - 56);
            cancelar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancelar);

            _ok.Text = importando ? "Abrir" : "Exportar";
            _ok.SetBounds(cancelar.Left - 10 - 140, cancelar.Top, 140, 44);
            _ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _ok.Click += (s, e) => Confirmar();
            Controls.Add(_ok);

            CancelButton = cancelar;
            AcceptButton = _ok;
            // The first load runs in the constructor, so the cards are laid out using the panel
            // width set above.
            Recarregar();
        }

        static Label Rotulo(string t, int x, int y) => new Label
        {
            Text = t.ToUpperInvariant(), Font = new Font("Segoe UI Semibold", 8.5f),
            ForeColor = Estilo.TextoFraco, BackColor = Color.Transparent,
            AutoSize = true, Location = new Point(x, y)
        };

        void Recarregar()
        {
            // The term is trimmed; an empty term shows every format.
            string termo = (_busca.Caixa.Text ?? "").Trim();
            IEnumerable<FormatoInfo> conjunto = _fonte;
            // The match ignores case and checks name, category, description, program and every
            // extension; Contem turns null fields into empty strings.
            if (termo.Length > 0)
                conjunto = System.Linq.Enumerable.Where(_fonte, f =>
                    Contem(f.Nome, termo) || Contem(f.Categoria, termo) ||
                    Contem(f.Descricao, termo) || Contem(f.Programa, termo) ||
                    System.Linq.Enumerable.Any(f.Extensoes, e => Contem(e, termo)));

            var lista = System.Linq.Enumerable.ToList(conjunto);
            _conteudo.Controls.Clear();
            _cartoes.Clear();

            int w = _conteudo.ClientSize.Width;
            // Cards are 172 px wide on a 186 px stride after a 14 px margin; with a 740 px wide
            // panel, (740 - 14) / 186 = 3 cards per row, and at least 1 on narrow panels.
            int porLinha = Math.Max(1, (w - 14) / 186);
            int x = 14, y = 14;

            // One header per category, in the order in which the categories first appear in the
            // filtered list.
            foreach (string grupo in System.Linq.Enumerable.Distinct(
                         System.Linq.Enumerable.Select(lista, f => f.Categoria)))
            {
                _conteudo.Controls.Add(new Label
                {
                    Text = grupo.ToUpperInvariant(), ForeColor = Estilo.LaranjaClaro,
                    BackColor = Color.Transparent, Font = new Font("Segoe UI Semibold", 9f),
                    AutoSize = true, Location = new Point(x, y)
                });
                y += 26;
                int col = 0;
                int xc = x;
                foreach (FormatoInfo f in System.Linq.Enumerable.Where(lista, z => z.Categoria == grupo))
                {
                    var cartao = new Cartao(f) { Location = new Point(xc, y), Size = new Size(172, 196) };
                    cartao.Click += (s, e) => Selecionar((Cartao)s);
                    cartao.DoubleClick += (s, e) => { Selecionar((Cartao)s); Confirmar(); };
                    _conteudo.Controls.Add(cartao);
                    _cartoes.Add(cartao);
                    col++;
                    // When a row fills, the next card starts at the left edge 210 px lower (196 px
                    // card plus 14 px gap); otherwise it moves one stride right.
                    if (col >= porLinha)
                    {
                        col = 0; xc = x; y += 210;
                    }
                    else xc += 186;
                }
                // A partial last row still needs its 210 px: with 3 per row, 4 cards advance y
                // twice, once inside the loop and once here.
                if (col != 0) y += 210;
                y += 6;
            }

            _contagem.Text = string.Format("{0} formato(s) disponível(is)", lista.Count);
            // Selecionado is not cleared on reload, so a choice made before a new search stays
            // confirmable even if its card is no longer shown.
            AtualizarBotao();
        }

        static bool Contem(string s, string t) =>
            (s ?? "").IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;

        void Selecionar(Cartao c)
        {
            // The match is by reference, so exactly one card, the clicked one, is highlighted.
            foreach (Cartao outro in _cartoes) outro.Selecionado = ReferenceEquals(outro, c);
            Selecionado = c.Fonte;
            AtualizarBotao();
        }

        void AtualizarBotao() => _ok.Enabled = Selecionado != null;

        void Confirmar()
        {
            // Guards the double-click and accept paths so the dialog never returns OK without a
            // chosen format.
            if (Selecionado == null) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>Cartão do formato: ícone, nome em Segoe UI Semibold, extensões acima da
        /// descrição e o programa a que pertence.</summary>
        class Cartao : Control
        {
            public FormatoInfo Fonte { get; }
            readonly Image _icone;
            bool _sel;

            /// <summary>
            /// The setter repaints at once, so the highlight border follows the selection.
            /// </summary>
            public bool Selecionado { get => _sel; set { _sel = value; Invalidate(); } }

            public Cartao(FormatoInfo f)
            {
                Fonte = f;
                Text = AccessibleName = f.Nome;
                // May yield null; OnPaint then draws the Selo text in place of the icon.
                _icone = Estilo.Imagem(f.IconeArquivo);
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
                BackColor = Estilo.Painel;
            }

            protected override void OnParentChanged(EventArgs e)
            {
                base.OnParentChanged(e);
                // The background is taken from the new parent, so the corners outside the rounded
                // outline blend into it.
                BackColor = Estilo.FundoDe(this);
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                using (var b = new SolidBrush(BackColor)) e.Graphics.FillRectangle(b, ClientRectangle);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The whole rectangle is filled first, so the area outside the rounded path shows
                // the parent's colour.
                using (var b = new SolidBrush(BackColor)) g.FillRectangle(b, ClientRectangle);

                // One pixel is taken off each size so the border drawn on this path stays inside
                // the control.
                var r = new Rectangle(0, 0, Width - 1, Height - 1);
                using (var path = Estilo.Arredondado(r, 11))
                using (var lin = new LinearGradientBrush(r, Estilo.FundoClaro, Estilo.AzulEscuro, 90f))
                    g.FillPath(lin, path);

                // Ícone central; sem ícone, o código do selo no lugar dele.
                if (_icone != null)
                    g.DrawImage(_icone, new Rectangle((Width - 74) / 2, 10, 74, 74));
                else
                    TextRenderer.DrawText(g, Fonte.Selo, new Font("Segoe UI Semibold", 14f),
                        new Rectangle(0, 20, Width, 54), Estilo.Texto,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

                // Text rows sit at fixed offsets below the 74 px icon: name at 90, extensions at
                // 108, description at 126 with up to two wrapped lines, and program 24 px above
                // the bottom.
                TextRenderer.DrawText(g, Fonte.Nome, new Font("Segoe UI Semibold", 9.25f),
                    new Rectangle(6, 90, Width - 12, 20), Estilo.Texto,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.WordEllipsis);
                TextRenderer.DrawText(g, string.Join(" ", Fonte.Extensoes),
                    new Font("Segoe UI", 7.75f), new Rectangle(6, 108, Width - 12, 16),
                    Estilo.LaranjaClaro, TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, Fonte.Descricao, new Font("Segoe UI", 7.75f),
                    new Rectangle(8, 126, Width - 16, 30), Estilo.TextoFraco,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(g, Fonte.Programa, new Font("Segoe UI", 7.25f),
                    new Rectangle(8, Height - 24, Width - 16, 16), Estilo.Prata,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.WordEllipsis);

                using (var path = Estilo.Arredondado(r, 11))
                using (var p = new Pen(_sel ? Estilo.LaranjaClaro
                                            : Color.FromArgb(90, 0, 0, 0), _sel ? 2.4f : 1f))
                    g.DrawPath(p, path);
            }
        }
    }
}
