/*
 * Shows a dialog that asks for a terrain source, chosen from three painted cards, plus a name, a
 * grid spacing and an edge-trim length, and exposes the results through read-only properties once
 * it closes with OK. The caller's Recursos snapshot sets each card's status text and which cards
 * are enabled. It also sets which card starts selected: the cloud first, then the mesh, otherwise
 * the points. Selecionar keeps the marked card, the spacing field, the points sub-panel and the
 * edge-trim default in step. Confirmar parses the fields with fallbacks and closes. The form
 * height comes from the root panel's preferred size, measured before the panel is added.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>Diálogo metálico de "Nova superfície": 3 opções de fonte ilustradas + parâmetros avançados.</summary>
    public class SuperficieForm : FormularioMetalico
    {
        /// <summary>
        /// The order matches the _cartoes indexes used to pick the initial card.
        /// </summary>
        public enum Fonte { Pontos, NuvemSolo, Modelo3D }

        /// <summary>Estado dos recursos do desenho, pra explicar (e habilitar) cada opção.</summary>
        public class Recursos
        {
            /// <summary>
            /// Only changes the points card's status text; the points card is always enabled.
            /// </summary>
            public int PontosSelecionados;
            public bool TemNuvem;
            public bool TemMalha;
            public int FacesMalha;
            /// <summary>
            /// When this is null, the status shows "GEOM_MESH".
            /// </summary>
            public string CamadaMalha;
        }

        /// <summary>
        /// The constructor always calls Selecionar, so this reflects a real card even if the dialog
        /// is cancelled.
        /// </summary>
        public Fonte FonteEscolhida { get; private set; }
        /// <summary>Espaçamento da grade (m): em quantos em quantos metros entra um ponto de solo.</summary>
        public double CelulaGrade { get; private set; } = 1.0;
        /// <summary>Corta a extrapolação da borda (m): só na borda, triângulos com aresta acima disto somem. 0 = desligado.</summary>
        public double ArestaMax { get; private set; } = 5.0;

        public enum ModoPontos { Selecionar, Todos }

        /// <summary>
        /// Set to Selecionar during construction, and set again by whichever points button is
        /// clicked just before it confirms.
        /// </summary>
        public ModoPontos ModoDosPontos { get; private set; }     // só vale pra Fonte.Pontos

        public string NomeSuperficie { get; private set; } = "Superfície 1";

        private readonly CampoTexto _nome = new CampoTexto(false);
        private readonly CampoTexto _celula = new CampoTexto(false);
        private readonly CampoTexto _aresta = new CampoTexto(false);
        /// <summary>
        /// Three cards in Fonte order: points, cloud, mesh.
        /// </summary>
        private readonly Cartao[] _cartoes;
        private readonly FlowLayoutPanel _painelPontos = new FlowLayoutPanel();
        private readonly BotaoMetalico _btSel = new BotaoMetalico(), _btTodos = new BotaoMetalico();

        public SuperficieForm(Recursos r)
            : base("Nova superfície", "escolha a origem dos dados do terreno", 96)
        {
            // With a null snapshot every flag is false, so only the points card is enabled and it
            // becomes the initial choice.
            r = r ?? new Recursos();
            // The last constructor argument enables the card; the points card passes true
            // unconditionally.
            _cartoes = new[]
            {
                new Cartao(Fonte.Pontos, "Pontos no desenho", Glifo.Pontos,
                    "Triangula pontos que você seleciona no desenho (levantamento, nós, blocos de cota).",
                    r.PontosSelecionados > 0 ? r.PontosSelecionados + " ponto(s) já selecionado(s)" : "seleção ao construir", true),
                new Cartao(Fonte.NuvemSolo, "Nuvem de pontos (solo)", Glifo.Nuvem,
                    "Usa só os pontos de SOLO da nuvem. Vãos sem chão (prédios, copas) são interpolados: a superfície sai contínua.",
                    r.TemNuvem ? "nuvem anexada no desenho" : "nenhuma nuvem — rode Nuvem + Classificação", r.TemNuvem),
                new Cartao(Fonte.Modelo3D, "Modelo 3D", Glifo.Malha,
                    "Aproveita a malha do Modelo 3D já no desenho como base do terreno.",
                    r.TemMalha ? "malha em " + (r.CamadaMalha ?? "GEOM_MESH") + " (" + r.FacesMalha + " objeto(s))" : "nenhuma malha no desenho", r.TemMalha)
            };

            // Tudo num TableLayout só.
            var raiz = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = Estilo.Fundo, ColumnCount = 1, RowCount = 3,
                Padding = new Padding(24, 16, 24, 18), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // --- cartões: linha única, altura igualada pelo mais alto ---
            var linha = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = Estilo.Fundo, ColumnCount = 3,
                RowCount = 1, AutoSize = true, Margin = new Padding(0, 0, 0, 6)
            };
            // Three columns of equal width, one per card.
            for (int i = 0; i < 3; i++) linha.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3f));
            // Measures every card at a width of 240 and gives all of them the tallest result, with
            // 168 as the floor, so the row stays even.
            int altura = 168;
            using (var g = CreateGraphics())
                foreach (var c in _cartoes) altura = Math.Max(altura, c.AlturaNecessaria(g, 240));
            foreach (var c in _cartoes)
            {
                c.Height = altura; c.Dock = DockStyle.Fill; c.Margin = new Padding(0, 0, 8, 0);
                // Disabled cards ignore clicks; their cursor already shows "No".
                c.Click += delegate(object s, EventArgs e) { var k = (Cartao)s; if (k.Habilitado) Selecionar(k); };
                // Double-clicking an enabled card selects it and confirms at once.
                c.DoubleClick += delegate(object s, EventArgs e) { var k = (Cartao)s; if (k.Habilitado) { Selecionar(k); Confirmar(); } };
                linha.Controls.Add(c);
            }
            raiz.Controls.Add(linha);                             // row 0 — Dock Fill, sem Top/Bottom misturado

            // --- sub-opção de Pontos: como pegar os pontos ---
            _painelPontos.Dock = DockStyle.Fill;                  // fica na row 1 desde o início
            _painelPontos.BackColor = Estilo.Fundo;
            _painelPontos.AutoSize = true;
            // Keeps the label and both buttons on a single line.
            _painelPontos.WrapContents = false;
            _painelPontos.Margin = new Padding(2, 8, 0, 0);
            _painelPontos.Visible = false;
            _painelPontos.Controls.Add(new Label
            {
                Text = "Como pegar os pontos:", ForeColor = Estilo.TextoFraco,
                Font = new Font("Segoe UI", 9f), AutoSize = true, BackColor = Color.Transparent,
                Margin = new Padding(0, 11, 12, 0)
            });
            _btSel.Text = "Selecionar no desenho"; _btSel.Margin = new Padding(0, 2, 8, 2);
            _btTodos.Text = "Todos os pontos do desenho"; _btTodos.Margin = new Padding(0, 2, 0, 2);
            using (var g = CreateGraphics())
                foreach (var b in new[] { _btSel, _btTodos })
                    b.Size = new Size(Math.Max(b == _btSel ? 190 : 220, TextRenderer.MeasureText(g, b.Text, b.Font).Width + 36), 36);
            // These buttons record the mode and confirm immediately, closing the dialog with OK.
            _btSel.Click += delegate { ModoDosPontos = ModoPontos.Selecionar; Confirmar(); };
            _btTodos.Click += delegate { ModoDosPontos = ModoPontos.Todos; Confirmar(); };
            _painelPontos.Controls.Add(_btSel);
            _painelPontos.Controls.Add(_btTodos);
            raiz.Controls.Add(_painelPontos);
            // Highlights "Selecionar no desenho" as the starting mode.
            SetModoPontos(ModoPontos.Selecionar);

            // --- parâmetros: rótulos, campos e explicação, cada um na sua linha ---
            var prm = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = Estilo.Fundo, ColumnCount = 4,
                RowCount = 3, AutoSize = true, Margin = new Padding(0, 14, 0, 0)
            };
            // Columns split 40/20/20/20; the fourth holds only an empty spacer label.
            prm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            prm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            prm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            prm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            prm.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // rótulos
            // Fixed heights for the input row and the help row; the help row's height is
            // recalculated below.
            prm.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f)); // campos
            prm.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f)); // tutorial — linha própria, nunca esconde nada
            prm.Controls.Add(Rotulo("Nome da superfície"), 0, 0);
            prm.Controls.Add(Rotulo("Espaçamento (m)"), 1, 0);
            prm.Controls.Add(Rotulo("Limpar borda (m)"), 2, 0);
            prm.Controls.Add(new Label(), 3, 0);                                   // vão
            // These initial texts match the property defaults and the exact strings that
            // Selecionar swaps.
            _nome.Caixa.Text = "Superfície 1"; _nome.Margin = new Padding(0, 0, 12, 0); _nome.Dock = DockStyle.Fill;
            _celula.Caixa.Text = "1.0"; _celula.Margin = new Padding(0, 0, 12, 0); _celula.Dock = DockStyle.Fill;
            _aresta.Caixa.Text = "5.0"; _aresta.Margin = new Padding(0, 0, 12, 0); _aresta.Dock = DockStyle.Fill;
            prm.Controls.Add(_nome, 0, 1);
            prm.Controls.Add(_celula, 1, 1);
            prm.Controls.Add(_aresta, 2, 1);
            var ajuda = new Label
            {
                Text = "Espaçamento: de quantos em quantos metros entra um ponto de solo (1 m = 1 ponto/m; menor = mais detalhe, mais pesado).\n" +
                       "Limpar borda: só na BORDA, apaga triângulos com lado maior que isto (0 = não apaga nada). Por dentro é sempre contínua.",
                ForeColor = Estilo.TextoFraco, Font = new Font("Segoe UI", 8.5f), BackColor = Color.Transparent,
                AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 6, 0, 0)
            };
            // Measures the help text with word wrap at 744 px (792 minus the 24 + 24 root padding)
            // and adds 10, keeping at least 44.
            using (var g = CreateGraphics())                                      // confirma as 2 linhas de verdade
                prm.RowStyles[2].Height = Math.Max(44, TextRenderer.MeasureText(g, ajuda.Text, ajuda.Font,
                    new System.Drawing.Size(744, 0), TextFormatFlags.WordBreak).Height + 10);
            prm.Controls.Add(ajuda, 0, 2); prm.SetColumnSpan(ajuda, 4);            // linha 3 — ocupa as 4 colunas
            raiz.Controls.Add(prm);

            // --- botões: canto inferior direito ---
            var bt = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, BackColor = Estilo.Fundo,
                AutoSize = true, WrapContents = false, Margin = new Padding(0, 18, 0, 0)
            };
            var ok = new BotaoMetalico { Text = "Construir superfície", Size = new Size(210, 46) };
            ok.Click += delegate { Confirmar(); };
            var no = new BotaoMetalico { Text = "Cancelar", Size = new Size(120, 46) };
            no.UsarPrata(); no.Margin = new Padding(10, 0, 0, 0);
            no.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            bt.Controls.Add(ok); bt.Controls.Add(no);
            raiz.Controls.Add(bt);

            // Shown before measuring, so the computed height always reserves room for the points
            // panel, whichever card starts selected.
            _painelPontos.Visible = true;
            // Preferred height of the whole content at the final width of 792.
            int hconteudo = raiz.GetPreferredSize(new Size(792, 0)).Height; // largura certa
            ClientSize = new Size(792, Cabecalho.Height + hconteudo + 10);
            Controls.Add(raiz);
            // WinForms docks controls from the back of the z-order to the front, so bringing raiz
            // to the front lets its Fill dock take the space other docked controls leave.
            raiz.BringToFront();
            AcceptButton = ok; CancelButton = no;

            // Picks the cloud if present, else the mesh, else the points. Each choice is an
            // enabled card, because enabling uses the same flags.
            var inicial = r.TemNuvem ? _cartoes[1] : (r.TemMalha ? _cartoes[2] : _cartoes[0]);
            Selecionar(inicial);
        }

        /// <summary>
        /// Fixed 20 px header label for the parameter grid.
        /// </summary>
        private static Label Rotulo(string t)
        {
            return new Label
            {
                Text = t, ForeColor = Estilo.TextoFraco, Font = new Font("Segoe UI", 9f),
                BackColor = Color.Transparent, AutoSize = false, Height = 20, Dock = DockStyle.Fill,
                Margin = new Padding(2, 0, 0, 2)
            };
        }

        private void Selecionar(Cartao c)
        {
            // Exactly one card is marked. Selecionar itself does not check Habilitado; the click
            // handlers and the initial choice do.
            foreach (var k in _cartoes) k.Marcado = (k == c);
            FonteEscolhida = c.Fonte;
            // Spacing is editable only for the cloud source, but Confirmar still parses whatever
            // the field holds.
            _celula.Enabled = (c.Fonte == Fonte.NuvemSolo);
            _painelPontos.Visible = (c.Fonte == Fonte.Pontos);
            // Extrapolação da borda: na malha/pontos planos o valor útil é pequeno (5 m);
            // na nuvem a densidade deriva da grade, então 0 (= desligado) é o sensato.
            if (c.Fonte == Fonte.NuvemSolo && (_aresta.Caixa.Text == "5.0" || _aresta.Caixa.Text == "5,0")) _aresta.Caixa.Text = "0";
            else if (c.Fonte != Fonte.NuvemSolo && _aresta.Caixa.Text == "0") _aresta.Caixa.Text = "5.0";
        }

        /// <summary>Alterna o destaque laranja entre os dois botões (mesmo padrão dos cards/abas).</summary>
        private void SetModoPontos(ModoPontos m)
        {
            // The points buttons do not call this, because they close the dialog right after
            // setting the mode.
            ModoDosPontos = m;
            BotaoMetalico on = (m == ModoPontos.Selecionar) ? _btSel : _btTodos;
            BotaoMetalico off = (m == ModoPontos.Selecionar) ? _btTodos : _btSel;
            // The active button gets the orange pair and the other returns to silver; Invalidate
            // forces both to repaint with the new colours.
            on.CorTopo = Estilo.LaranjaClaro; on.CorFundo = Estilo.LaranjaEscuro; on.ForeColor = Color.White;
            off.UsarPrata();
            on.Invalidate(); off.Invalidate();
        }

        private void Confirmar()
        {
            // A blank or whitespace name falls back to "Superfície 1".
            NomeSuperficie = string.IsNullOrWhiteSpace(_nome.Caixa.Text) ? "Superfície 1" : _nome.Caixa.Text.Trim();
            // Zero, negative or unparsable spacing falls back to 1.0.
            CelulaGrade = Parse(_celula.Caixa.Text, 1.0);
            // Zero is accepted here and means edge trimming is off.
            ArestaMax = Parse(_aresta.Caixa.Text, 5.0, true);
            DialogResult = DialogResult.OK;
            Close();
        }

        private static double Parse(string s, double def, bool permiteZero = false)
        {
            double v;
            // Commas are replaced first, so "2,5" parses as 2.5 under the invariant culture.
            // Parse("-3", 5.0, true) returns 5.0, and "0" is kept only when permiteZero is true.
            if (double.TryParse((s ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out v) && (v > 0 || (permiteZero && v == 0))) return v;
            return def;
        }

        // ---------------- cartão ----------------

        private class Cartao : Control
        {
            public Fonte Fonte { get; private set; }
            public bool Habilitado { get; private set; }
            private readonly string _titulo, _desc, _status;
            private readonly Glifo _glifo;
            private bool _marcado, _sobre;

            public Cartao(Fonte f, string titulo, Glifo glifo, string desc, string status, bool habilitado)
            {
                Fonte = f; _titulo = titulo; _glifo = glifo; _desc = desc; _status = status; Habilitado = habilitado;
                Text = titulo;                                   // leitor de tela lê o título do card
                AccessibleName = titulo;
                // All painting happens in the overrides below, double-buffered, and the card
                // redraws on every resize.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Estilo.Fundo;
                Cursor = habilitado ? Cursors.Hand : Cursors.No;
            }
            /// <summary>
            /// The setter repaints so the border and colours follow the selection.
            /// </summary>
            public bool Marcado { get { return _marcado; } set { _marcado = value; Invalidate(); } }

            /// <summary>
            /// Must mirror the offsets and fonts in OnPaint. For example, a title of 19 px and a
            /// description of 45 px give 66 + 19 + 2 + 45 + 34 = 166, which the caller raises to
            /// the 168 floor. The description is measured at largura - 24, matching the box OnPaint
            /// draws into.
            /// </summary>
            public int AlturaNecessaria(Graphics g, int largura)
            {
                using (var tf = new Font("Segoe UI Semibold", 10.5f)) using (var fd = new Font("Segoe UI", 8.25f))
                {
                    int hd = TextRenderer.MeasureText(g, _titulo, tf).Height;
                    int hdesc = TextRenderer.MeasureText(g, _desc, fd, new System.Drawing.Size(largura - 24, 0), TextFormatFlags.WordBreak).Height;
                    // título começa em 66 (abaixo da ilustração) + descrição + status e margem embaixo
                    return 66 + hd + 2 + hdesc + 34;
                }
            }

            protected override void OnParentChanged(EventArgs e) { base.OnParentChanged(e); BackColor = Estilo.FundoDe(this); }
            protected override void OnMouseEnter(EventArgs e) { _sobre = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _sobre = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                // Fills the corners outside the rounded path with the background colour taken from
                // the parent.
                using (var fb = new SolidBrush(BackColor)) e.Graphics.FillRectangle(fb, ClientRectangle);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // One pixel smaller than the control so the border pen stays inside the drawable
                // area.
                var b = new Rectangle(0, 0, Width - 1, Height - 1);
                Color borda = (_marcado ? Estilo.Laranja : Estilo.AzulClaro);

                using (var p = Estilo.Arredondado(b, 12))
                {
                    // Disabled cards darken by 12, selected ones lighten by 26 and hovered ones by
                    // 12.
                    Color topo = !Habilitado ? Estilo.Ajustar(Estilo.FundoClaro, -12)
                        : _marcado ? Estilo.Ajustar(Estilo.FundoClaro, 26)
                        : _sobre ? Estilo.Ajustar(Estilo.FundoClaro, 12) : Estilo.FundoClaro;
                    // At 90 degrees the gradient runs vertically, from the chosen top colour down
                    // to AzulEscuro.
                    using (var fb = new LinearGradientBrush(b, topo, Estilo.AzulEscuro, 90f)) g.FillPath(fb, p);
                    // A selected card gets an opaque 1.8 px orange border; other cards get a faint
                    // 1 px blue one.
                    using (var pen = new Pen(Color.FromArgb(_marcado ? 220 : 70, borda), _marcado ? 1.8f : 1f)) g.DrawPath(pen, p);
                }

                Color cBase = Habilitado ? Color.White : Color.FromArgb(130, 150, 170);
                // ilustração: imagem do recurso (esmaecida se desabilitado); sem ela, glifo vetorial
                var im = Estilo.Imagem(NomeImagem());
                // A 60×60 image area, centred horizontally and starting 8 px from the top.
                var ri = new Rectangle(Width / 2 - 30, 8, 60, 60);
                if (im != null)
                {
                    if (Habilitado) g.DrawImage(im, ri);
                    else
                        using (var ia = new ImageAttributes())
                        {
                            // Matrix33 scales alpha, so a disabled card draws its image at 35%
                            // opacity.
                            ia.SetColorMatrix(new ColorMatrix { Matrix33 = 0.35f });
                            g.DrawImage(im, ri, 0, 0, im.Width, im.Height, GraphicsUnit.Pixel, ia);
                        }
                }
                else DesenharGlifo(g, new Rectangle(Width / 2 - 22, 16, 44, 44), Habilitado ? borda : Color.FromArgb(120, 130, 150));

                using (var tf = new Font("Segoe UI Semibold", 10.5f))
                using (var fd = new Font("Segoe UI", 8.25f))
                using (var fs = new Font("Segoe UI Semibold", 8f))
                {
                    int ht = TextRenderer.MeasureText(g, _titulo, tf).Height;
                    TextRenderer.DrawText(g, _titulo, tf, new Rectangle(8, 66, Width - 16, ht),
                        cBase, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordEllipsis);
                    int yDesc = 66 + ht + 2;
                    // The description box ends at Height - 30, just above the status line at
                    // Height - 26, and keeps a minimum height of 10.
                    TextRenderer.DrawText(g, _desc, fd, new Rectangle(12, yDesc, Width - 24, Math.Max(10, (Height - 30) - yDesc)),
                        Estilo.TextoFraco, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
                    // Status is orange when selected, blue when enabled and brownish when
                    // disabled.
                    Color cs = Habilitado ? (_marcado ? Estilo.LaranjaClaro : Estilo.AzulClaro) : Color.FromArgb(150, 110, 90);
                    TextRenderer.DrawText(g, _status, fs, new Rectangle(8, Height - 26, Width - 16, 18),
                        cs, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
                }
            }

            /// <summary>
            /// Anything other than points or cloud maps to the mesh image.
            /// </summary>
            private string NomeImagem() { switch (_glifo) { case Glifo.Pontos: return "surf_pontos.png"; case Glifo.Nuvem: return "surf_nuvem.png"; default: return "surf_malha.png"; } }

            private void DesenharGlifo(Graphics g, Rectangle b, Color cor)
            {
                using (var pen = new Pen(cor, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                using (var br = new SolidBrush(cor))
                {
                    if (_glifo == Glifo.Pontos)
                    {
                        foreach (var pt in new[] { new Point(b.Left + 4, b.Bottom - 6), new Point(b.Left + 16, b.Top + 10),
                            new Point(b.Right - 8, b.Top + 4), new Point(b.Right - 4, b.Bottom - 10), new Point(b.Left + 22, b.Bottom - 4) })
                            g.FillEllipse(br, pt.X - 3, pt.Y - 3, 6, 6);
                        return;
                    }
                    if (_glifo == Glifo.Nuvem)
                    {
                        // The fixed seed gives the same 22 dots on every repaint.
                        var rnd = new Random(7);                 // semente fixa: o desenho é sempre o mesmo
                        for (int i = 0; i < 22; i++)
                        {
                            int x = b.Left + rnd.Next(b.Width);
                            // Dots stay 6 px below the top and about 4 px above the bottom of the
                            // glyph box.
                            int y = b.Top + 6 + rnd.Next(b.Height - 10);
                            g.FillEllipse(br, (float)x, (float)y, 2.4f, 2.4f);
                        }
                        return;
                    }
                    // The mesh glyph is a triangle whose inner point p4 joins all three vertices,
                    // which draws three faces.
                    var p1 = new Point(b.Left + 2, b.Bottom - 2);
                    var p2 = new Point(b.Left + b.Width / 2, b.Top + 2);
                    var p3 = new Point(b.Right - 2, b.Bottom - 6);
                    var p4 = new Point(b.Left + b.Width / 2 + 6, b.Bottom - 2);
                    g.DrawPolygon(pen, new[] { p1, p2, p3 });
                    g.DrawLine(pen, p2, p4);
                    g.DrawLine(pen, p1, p4);
                    g.DrawLine(pen, p3, p4);
                }
            }
        }

        /// <summary>
        /// Chooses both the card's image file and its fallback vector drawing.
        /// </summary>
        private enum Glifo { Pontos, Nuvem, Malha }
    }
}
