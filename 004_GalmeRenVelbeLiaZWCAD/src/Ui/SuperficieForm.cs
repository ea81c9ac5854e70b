/*
 * Lets the user pick where a terrain surface's data comes from, using three clickable cards:
 * drawing points, ground points of a cloud, or an existing 3D mesh. It also collects the surface
 * name, grid spacing and edge-trimming length. A Recursos snapshot of the drawing, passed to the
 * constructor, decides which cards are enabled, what their status lines say and which card starts
 * selected. Selecionar keeps FonteEscolhida, the enabled fields, the point-mode row and the edge
 * default in step with the marked card. Confirmar parses the text fields into the public
 * properties, falling back to defaults, then closes with OK. It runs from the build button, a card
 * double-click or either point-mode button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Dialogo unico para ESCOLHER DE ONDE VEM OS DADOS da superficie, no estilo visual das ferramentas
    /// novas (janela seca, fundo escuro, botoes laranja). Cada caminho aparece como um cartao clicavel
    /// com a fonte do dado e quanto existe no desenho agora, e dai para baixo so as opcoes daquela fonte.
    /// O nome ja vem com "Superficie 1" e pode ser trocado no campo do dialogo.
    /// </summary>
    public class SuperficieForm : FormularioMetalico
    {
        /// <summary>PontosDesenho é o mesmo cartão "Pontos no desenho" (Pontos).</summary>
        public enum Fonte { Pontos, NuvemSolo, Modelo3D, PontosDesenho = Pontos }
        /// <summary>Como os pontos sao pegos quando quem manda e a fonte "Pontos":
        /// selecionando na hora, ou pegando todos os pontos de levantamento do desenho de uma vez.</summary>
        public enum ModoPontos { Selecionar, Todos }

        /// <summary>
        /// Assigned by Selecionar, which the constructor always calls, so it names the card that
        /// was marked when the dialog closed.
        /// </summary>
        public Fonte FonteEscolhida { get; private set; }
        public ModoPontos ModoDosPontos { get; private set; }
        /// <summary>
        /// These defaults equal the initial field texts and the Parse fallbacks, so they are still
        /// valid if the dialog is cancelled and Confirmar never runs.
        /// </summary>
        public string NomeSuperficie { get; private set; } = "Superfície 1";
        public double CelulaGrade { get; private set; } = 1.0;
        /// <summary>Corta borda alongada da nuvem, onde for muito espaçada. 0 desliga.</summary>
        public double ArestaMax { get; private set; } = 5.0;

        /// <summary>O desenho atual, para mostrar nos cartões quanto há de cada coisa.</summary>
        public class Recursos
        {
            /// <summary>
            /// Only changes the status text of the Pontos card; that card is enabled regardless.
            /// </summary>
            public int    PontosSelecionados;
            /// <summary>
            /// Enables the cloud card and makes it the first choice at startup.
            /// </summary>
            public bool   TemNuvem;
            /// <summary>
            /// Enables the 3D model card; it is the first choice when there is no cloud.
            /// </summary>
            public bool   TemMalha;
            public int    FacesMalha;
            /// <summary>
            /// When null, the status line shows "GEOM_MESH" instead.
            /// </summary>
            public string CamadaMalha;
        }

        /// <summary>
        /// The order is fixed at Pontos, NuvemSolo, Modelo3D; the initial selection in the
        /// constructor picks cards by these indices.
        /// </summary>
        private readonly Cartao[] _cartoes;
        private readonly CampoTexto _nome = new CampoTexto(false);
        private readonly CampoTexto _celula = new CampoTexto(false);
        private readonly CampoTexto _aresta = new CampoTexto(false);
        private readonly FlowLayoutPanel _painelPontos = new FlowLayoutPanel();
        private readonly BotaoMetalico _btSel = new BotaoMetalico();
        private readonly BotaoMetalico _btTodos = new BotaoMetalico();

        public SuperficieForm(Recursos r)
            : base("Nova superfície", "escolha a origem dos dados do terreno", 96)
        {
            // A null snapshot is treated as an empty drawing: only the Pontos card is enabled, and
            // it starts selected.
            r = r ?? new Recursos();

            _cartoes = new[]
            {
                new Cartao(Fonte.Pontos, "Pontos no desenho", Glifo.Pontos,
                    "Triangula pontos que você seleciona no desenho (levantamento, nós, blocos de cota).",
                    r.PontosSelecionados > 0 ? $"{r.PontosSelecionados} ponto(s) já selecionado(s)" : "seleção ao construir",
                    habilitado: true),
                new Cartao(Fonte.NuvemSolo, "Nuvem de pontos (solo)", Glifo.Nuvem,
                    "Usa só os pontos de SOLO da nuvem. Vãos sem chão (prédios, copas) são interpolados: a superfície sai contínua.",
                    r.TemNuvem ? "nuvem anexada no desenho" : "nenhuma nuvem — rode Nuvem + Classificação",
                    habilitado: r.TemNuvem),
                new Cartao(Fonte.Modelo3D, "Modelo 3D", Glifo.Malha,
                    "Aproveita a malha do Modelo 3D já no desenho como base do terreno.",
                    r.TemMalha ? $"malha em {r.CamadaMalha ?? "GEOM_MESH"} ({r.FacesMalha} objeto(s))" : "nenhuma malha no desenho",
                    habilitado: r.TemMalha),
            };

            // layout do conteudo: cartoes da fonte, renomear, espacamento e os botoes
            var tabela = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = Estilo.Fundo, ColumnCount = 1, RowCount = 3,
                Padding = new Padding(24, 16, 24, 18), AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
            };
            tabela.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // cartoes da fonte (as mesmas cores/altura das ferramentas novas)
            var linhaCartoes = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = Estilo.Fundo, ColumnCount = 3, RowCount = 1,
                AutoSize = true, Margin = new Padding(0, 0, 0, 6),
            };
            // Three equal columns of 33.3% each, so the cards share the row width evenly.
            for (int i = 0; i < 3; i++) linhaCartoes.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 100 / 3f));

            // mesma altura para os TRES cartoes (a do mais descritivo), pra nao ficarem
            // uns mais altos que os outros quando o texto da descricao estoura uma linha
            int altura = 168;
            // Each card measures itself at an assumed 240 px width. The tallest result, with a
            // minimum of 168, becomes the height of all three cards.
            using (var g = CreateGraphics())
                foreach (var c in _cartoes) altura = Math.Max(altura, c.AlturaNecessaria(g, 240));

            foreach (var c in _cartoes)
            {
                c.Height = altura;
                c.Dock = DockStyle.Fill;
                c.Margin = new Padding(0, 0, 8, 0);
                // Clicks on a disabled card are ignored; the card's cursor already shows which
                // cards accept them.
                c.Click += (s, e) => { var cc = (Cartao)s; if (cc.Habilitado) Selecionar(cc); };
                // A double-click selects the card and confirms in one step, using the current
                // field values.
                c.DoubleClick += (s, e) => { var cc = (Cartao)s; if (cc.Habilitado) { Selecionar(cc); Confirmar(); } };
                linhaCartoes.Controls.Add(c);
            }
            tabela.Controls.Add(linhaCartoes);

            // modo dos pontos — aparece logo abaixo dos cartões quando a fonte é "Pontos".
            // Botões, não caixa de seleção: a escolha aqui decide se o programa pergunta ou pega tudo direto.
            _painelPontos.Dock = DockStyle.Fill;
            _painelPontos.BackColor = Estilo.Fundo;            // sem isso fica a cor padrao do WinForms (cinza) na linha
            _painelPontos.AutoSize = true;
            // No wrapping, so the label and both buttons stay on one row.
            _painelPontos.WrapContents = false;
            _painelPontos.Margin = new Padding(2, 8, 0, 0);
            // Hidden by default; Selecionar shows it only for the Pontos source, and the
            // constructor shows it briefly for measuring.
            _painelPontos.Visible = false;
            _painelPontos.Controls.Add(new Label
            {
                Text = "Como pegar os pontos:", ForeColor = Estilo.TextoFraco,
                Font = new Font("Segoe UI", 9F), AutoSize = true,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 11, 12, 0),
            });
            _btSel.Text = "Selecionar no desenho";
            _btSel.Margin = new Padding(0, 2, 8, 2);
            _btTodos.Text = "Todos os pontos do desenho";
            _btTodos.Margin = new Padding(0, 2, 0, 2);
            using (var g = CreateGraphics())
            {
                foreach (var b in new[] { _btSel, _btTodos })
                {
                    // The width is the larger of a minimum (190 or 220) and the text width plus 36
                    // px of padding. For example, a 170 px caption on _btSel gives max(190, 206) =
                    // 206.
                    int w = Math.Max(b == _btSel ? 190 : 220,
                        TextRenderer.MeasureText(g, b.Text, b.Font).Width + 36);
                    b.Size = new Size(w, 36);
                }
            }
            // Each mode button records its mode and confirms immediately, so choosing a mode also
            // builds the surface with the current fields.
            _btSel.Click += (s, e) => { ModoDosPontos = ModoPontos.Selecionar; Confirmar(); };
            _btTodos.Click += (s, e) => { ModoDosPontos = ModoPontos.Todos; Confirmar(); };
            _painelPontos.Controls.Add(_btSel);
            _painelPontos.Controls.Add(_btTodos);
            tabela.Controls.Add(_painelPontos);   // logo apos os cartoes
            // Starts with "Selecionar no desenho" painted orange and the other button silver.
            SetModoPontos(ModoPontos.Selecionar);

            // renomear e parametros
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = Estilo.Fundo, ColumnCount = 4, RowCount = 3, AutoSize = true,
                Margin = new Padding(0, 14, 0, 0),
            };
            // The name gets 40% of the width; spacing and edge take 20% each, and the fourth 20%
            // column holds only an empty header label.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The fixed 48 px row holds the text fields. The help row's 44 px is a placeholder
            // that is replaced after measuring the help text.
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

            grid.Controls.Add(Rotulo("Nome da superfície"), 0, 0);
            grid.Controls.Add(Rotulo("Espaçamento (m)"), 1, 0);
            grid.Controls.Add(Rotulo("Limpar borda (m)"), 2, 0);
            grid.Controls.Add(new Label(), 3, 0);

            // These initial texts match the property defaults, and Selecionar recognises "5.0" and
            // "0" here when it swaps the edge default.
            _nome.Caixa.Text = "Superfície 1";
            _nome.Margin = new Padding(0, 0, 12, 0); _nome.Dock = DockStyle.Fill;
            _celula.Caixa.Text = "1.0";
            _celula.Margin = new Padding(0, 0, 12, 0); _celula.Dock = DockStyle.Fill;
            _aresta.Caixa.Text = "5.0";
            _aresta.Margin = new Padding(0, 0, 12, 0); _aresta.Dock = DockStyle.Fill;
            grid.Controls.Add(_nome, 0, 1);
            grid.Controls.Add(_celula, 1, 1);
            grid.Controls.Add(_aresta, 2, 1);

            var ajuda = new Label
            {
                Text = "Espaçamento: de quantos em quantos metros entra um ponto de solo (1 m = 1 ponto/m; menor = mais detalhe, mais pesado).\nLimpar borda: só na BORDA, apaga triângulos com lado maior que isto (0 = não apaga nada). Por dentro é sempre contínua.",
                ForeColor = Estilo.TextoFraco, Font = new Font("Segoe UI", 8.5F),
                BackColor = Color.Transparent, AutoSize = false, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 6, 0, 0),
            };
            // Measures the help text wrapped at 744 px (792 minus the 24 + 24 side padding) and
            // adds 10 px, never going below 44 px, so both help lines fit without clipping.
            using (var g = CreateGraphics())
                grid.RowStyles[2].Height = Math.Max(44, TextRenderer.MeasureText(g, ajuda.Text, ajuda.Font, new Size(744, 0), TextFormatFlags.WordBreak).Height + 10);
            // a ajuda fica embaixo das caixas, ocupando as quatro colunas
            grid.Controls.Add(ajuda, 0, 2);
            // Spans all four columns so the help text uses the full width under the fields.
            grid.SetColumnSpan(ajuda, 4);
            tabela.Controls.Add(grid);

            // botoes
            var botoes = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, BackColor = Estilo.Fundo,
                AutoSize = true, WrapContents = false, Margin = new Padding(0, 18, 0, 0),
            };
            // The panel flows right to left, so the build button sits at the right edge and Cancel
            // sits to its left.
            var construir = new BotaoMetalico { Text = "Construir superfície", Size = new Size(210, 46) };
            construir.Click += (s, e) => Confirmar();
            var cancelar = new BotaoMetalico { Text = "Cancelar", Size = new Size(120, 46) };
            cancelar.UsarPrata();
            cancelar.Margin = new Padding(10, 0, 0, 0);
            // Cancel closes with DialogResult.Cancel and skips Confirmar, so the properties keep
            // their defaults.
            cancelar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            botoes.Controls.Add(construir); botoes.Controls.Add(cancelar);
            tabela.Controls.Add(botoes);

            // Selecionar, called at the end of the constructor, hides the row again for other
            // sources, but the window keeps the height measured with it.
            _painelPontos.Visible = true;   // conta na medida da altura da janela

            // Asks the table for its preferred height at the fixed 792 px width; the window height
            // is that plus the header and 10 px.
            int conteudo = tabela.GetPreferredSize(new Size(792, 0)).Height;
            ClientSize = new Size(792, Cabecalho.Height + conteudo + 10);
            Controls.Add(tabela);             // depois do cabecalho -> preenche o espaco abaixo dele
            // Controls at the front of the z-order dock last, so the filled table takes only the
            // space the header leaves.
            tabela.BringToFront();

            AcceptButton = construir;
            CancelButton = cancelar;

            // The initial pick is the cloud if there is one, then the mesh, then points. The
            // chosen card is always an enabled one.
            var marcado = r.TemNuvem ? _cartoes[1] : (r.TemMalha ? _cartoes[2] : _cartoes[0]);
            Selecionar(marcado);
        }

        /// <summary>
        /// Header label for the parameter grid; it fills its cell so the three captions line up
        /// over their fields.
        /// </summary>
        private static Label Rotulo(string t) => new Label
        {
            Text = t, ForeColor = Estilo.TextoFraco, Font = new Font("Segoe UI", 9F),
            BackColor = Color.Transparent, AutoSize = false, Height = 20,
            Dock = DockStyle.Fill, Margin = new Padding(2, 0, 0, 2),
        };

        /// <summary>
        /// Marks exactly one card and adapts the fields to its source. The edge swap only replaces
        /// untouched defaults: moving to the cloud turns "5.0" or "5,0" into "0", and moving away
        /// turns "0" back into "5.0". A typed value such as "3" survives the switch.
        /// </summary>
        private void Selecionar(Cartao c)
        {
            // Assigning Marcado repaints each card, so the old highlight clears and the new one
            // appears at once.
            foreach (var x in _cartoes) x.Marcado = ReferenceEquals(x, c);
            FonteEscolhida = c.Fonte;
            // Spacing applies only to the cloud source; for the others the field is greyed out but
            // is still parsed in Confirmar.
            _celula.Enabled = c.Fonte == Fonte.NuvemSolo;
            _painelPontos.Visible = c.Fonte == Fonte.Pontos;
            // na nuvem a borda começa zerada; nas outras fontes volta ao padrão de 5 m.
            if (c.Fonte == Fonte.NuvemSolo && (_aresta.Caixa.Text == "5.0" || _aresta.Caixa.Text == "5,0")) _aresta.Caixa.Text = "0";
            else if (c.Fonte != Fonte.NuvemSolo && _aresta.Caixa.Text == "0") _aresta.Caixa.Text = "5.0";
        }

        // os dois botoes de modo dos pontos: o escolhido vira laranja, o outro fica prata
        private void SetModoPontos(ModoPontos m)
        {
            ModoDosPontos = m;
            // The chosen button gets the orange colours and the other gets the silver style; both
            // are invalidated so the change shows immediately.
            var marcado = m == ModoPontos.Selecionar ? _btSel : _btTodos;
            var outro = m == ModoPontos.Selecionar ? _btTodos : _btSel;
            marcado.CorTopo = Estilo.LaranjaClaro;
            marcado.CorFundo = Estilo.LaranjaEscuro;
            marcado.ForeColor = Color.White;
            outro.UsarPrata();
            marcado.Invalidate(); outro.Invalidate();
        }

        private void Confirmar()
        {
            // A blank name falls back to "Superfície 1"; any other name is trimmed.
            NomeSuperficie = string.IsNullOrWhiteSpace(_nome.Caixa.Text) ? "Superfície 1" : _nome.Caixa.Text.Trim();
            // Spacing must be positive; zero, negative or unreadable text gives 1.0.
            CelulaGrade = Parse(_celula.Caixa.Text, 1.0);
            // Zero is allowed here, since it turns edge trimming off; negative or unreadable text
            // gives 5.0.
            ArestaMax = Parse(_aresta.Caixa.Text, 5.0, permiteZero: true);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Turns commas into dots and parses with the invariant culture, so both "2,5" and "2.5"
        /// give 2.5. A value like "1,000" becomes "1.000", which gives 1.0. Values outside the
        /// allowed range, including NaN, return def.
        /// </summary>
        private static double Parse(string s, double def, bool permiteZero = false)
        {
            if (double.TryParse((s ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double v)
                && (v > 0 || (permiteZero && v == 0))) return v;
            return def;
        }

        /// <summary>
        /// Selects both the PNG illustration and the hand-drawn fallback drawing for each card.
        /// </summary>
        private enum Glifo { Pontos, Nuvem, Malha }

        /// <summary>
        /// A selectable card drawn entirely in OnPaint. Selection, hover and enabled state only
        /// change how it is painted; the form handles the clicks.
        /// </summary>
        private class Cartao : Control
        {
            private readonly string _titulo, _desc, _status;
            private readonly Glifo _glifo;
            public Fonte Fonte { get; }
            public bool Habilitado { get; }
            /// <summary>
            /// _sobre tracks whether the mouse is over the card and brightens the fill while it is.
            /// </summary>
            private bool _marcado, _sobre;
            public bool Marcado { get { return _marcado; } set { _marcado = value; Invalidate(); } }

            public Cartao(Fonte f, string titulo, Glifo glifo, string desc, string status, bool habilitado)
            {
                Fonte = f; _titulo = titulo; _glifo = glifo; _desc = desc; _status = status; Habilitado = habilitado;
                Text = titulo;
                AccessibleName = titulo;
                // Double-buffered user painting avoids flicker, and ResizeRedraw repaints the
                // whole card when the layout stretches it.
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                       | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
                BackColor = Estilo.Fundo;
                // The cursor shows whether a click will be accepted.
                Cursor = habilitado ? Cursors.Hand : Cursors.No;
            }

            /// <summary>
            /// Follows the same vertical layout as OnPaint: 66 px for the illustration, the title,
            /// a 2 px gap, the description wrapped to largura - 24, and 34 px for the status. For
            /// example, a 19 px title and a 45 px description give 166, so the form's 168 minimum
            /// still applies.
            /// </summary>
            public int AlturaNecessaria(Graphics g, int largura)
            {
                using (var st = new Font("Segoe UI Semibold", 10.5F))
                using (var sd = new Font("Segoe UI", 8.25F))
                {
                    int tit = TextRenderer.MeasureText(g, _titulo, st).Height;
                    int desc = TextRenderer.MeasureText(g, _desc, sd, new Size(largura - 24, 0), TextFormatFlags.WordBreak).Height;
                    // ilustracao + titulo + gap + descricao + status (com folga)
                    return 66 + tit + 2 + desc + 34;
                }
            }

            // acompanha o fundo do controle pai
            protected override void OnParentChanged(EventArgs e)
            {
                base.OnParentChanged(e);
                // Takes its background from Estilo.FundoDe whenever the card is placed in a
                // parent, so the corners outside the rounded shape blend in.
                BackColor = Estilo.FundoDe(this);
            }

            protected override void OnMouseEnter(EventArgs e) { _sobre = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _sobre = false; Invalidate(); base.OnMouseLeave(e); }

            /// <summary>
            /// Fills the whole rectangle, corners included, with BackColor before OnPaint draws the
            /// rounded card on top.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                using (var b = new SolidBrush(BackColor)) e.Graphics.FillRectangle(b, ClientRectangle);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                // Shrunk by one pixel so the right and bottom border strokes stay inside the
                // control.
                var r = new Rectangle(0, 0, Width - 1, Height - 1);
                var borda = _marcado ? Estilo.Laranja : Estilo.AzulClaro;
                using (var p = Estilo.Arredondado(r, 12))
                {
                    // A vertical gradient from a state-dependent top colour down to AzulEscuro.
                    // Disabled cards are darker, a marked card is brightest, and hover sits in
                    // between.
                    using (var fundo = new System.Drawing.Drawing2D.LinearGradientBrush(r,
                        !Habilitado ? Estilo.Ajustar(Estilo.FundoClaro, -12) :
                        _marcado ? Estilo.Ajustar(Estilo.FundoClaro, 26) :
                        _sobre ? Estilo.Ajustar(Estilo.FundoClaro, 12) : Estilo.FundoClaro,
                        Estilo.AzulEscuro, 90))
                        g.FillPath(fundo, p);
                    // A marked card gets a nearly opaque 1.8 px orange border; the others get a
                    // faint 1 px blue one.
                    using (var pen = new Pen(Color.FromArgb(_marcado ? 220 : 70, borda), _marcado ? 1.8f : 1f))
                        g.DrawPath(pen, p);
                }

                // ilustracao (surf_pontos/nuvem/malha.png) em 60 px.
                // Sem PNG da o simbolo desenhado a mao como fallback.
                var cor = Habilitado ? Color.White : Color.FromArgb(130, 150, 170);
                // A null image falls back to the hand-drawn glyph below.
                var ilustracao = Estilo.Imagem(NomeImagem());
                // A 60×60 frame centred horizontally, 8 px from the top, ending at y 68, just
                // below the title's y of 66.
                var quadro = new Rectangle(Width / 2 - 30, 8, 60, 60);
                if (ilustracao != null)
                {
                    if (Habilitado) g.DrawImage(ilustracao, quadro);
                    else using (var ia = new System.Drawing.Imaging.ImageAttributes())   // desabilitado: esmaece
                    {
                        // Matrix33 scales alpha, so a disabled card draws its image at 35%
                        // opacity.
                        var cm = new System.Drawing.Imaging.ColorMatrix { Matrix33 = 0.35f };
                        ia.SetColorMatrix(cm);
                        g.DrawImage(ilustracao, quadro, 0, 0, ilustracao.Width, ilustracao.Height,
                            GraphicsUnit.Pixel, ia);
                    }
                }
                else
                {
                    // The fallback glyph uses a smaller 44 px box, centred the same way. It takes
                    // the border colour when enabled and a grey when disabled.
                    DesenharGlifo(g, new Rectangle(Width / 2 - 22, 16, 44, 44), Habilitado ? borda : Color.FromArgb(120, 130, 150));
                }

                using (var st = new Font("Segoe UI Semibold", 10.5F))
                using (var sd = new Font("Segoe UI", 8.25F))
                using (var ss = new Font("Segoe UI Semibold", 8F))
                {
                    int hTit = TextRenderer.MeasureText(g, _titulo, st).Height;
                    TextRenderer.DrawText(g, _titulo, st, new Rectangle(8, 66, Width - 16, hTit), cor,
                        TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter);
                    // The description starts 2 px below the title, matching the gap counted in
                    // AlturaNecessaria.
                    int yDesc = 66 + hTit + 2;
                    // The description box stops 30 px above the bottom and is at least 10 px high;
                    // text that does not fit ends in an ellipsis.
                    TextRenderer.DrawText(g, _desc, sd, new Rectangle(12, yDesc, Width - 24, Math.Max(10, Height - 30 - yDesc)), Estilo.TextoFraco,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
                    var corStatus = Habilitado ? (_marcado ? Estilo.LaranjaClaro : Estilo.AzulClaro) : Color.FromArgb(150, 110, 90);
                    // The status line is 18 px high and starts 26 px above the bottom edge, in the
                    // space reserved by AlturaNecessaria.
                    TextRenderer.DrawText(g, _status, ss, new Rectangle(8, Height - 26, Width - 16, 18), corStatus,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
                }
            }

            // ilustracao da fonte ("Pontos no desenho" usa surf_pontos.png: so os vertices)
            private string NomeImagem()
            {
                switch (_glifo)
                {
                    case Glifo.Pontos: return "surf_pontos.png";
                    case Glifo.Nuvem:  return "surf_nuvem.png";
                    // Any glyph other than Pontos or Nuvem, which here is Malha, uses the mesh
                    // image.
                    default:           return "surf_malha.png";
                }
            }

            // pontos: so os vertices, sem aresta
            private void DesenharGlifo(Graphics g, Rectangle b, Color cor)
            {
                using (var pen = new Pen(cor, 2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                using (var brush = new SolidBrush(cor))
                {
                    if (_glifo == Glifo.Pontos)
                    {
                        // Five fixed dots placed by offsets from the box corners, so they keep
                        // their shape when the box moves.
                        var v = new[] { new Point(b.Left + 4, b.Bottom - 6), new Point(b.Left + 16, b.Top + 10), new Point(b.Right - 8, b.Top + 4), new Point(b.Right - 4, b.Bottom - 10), new Point(b.Left + 22, b.Bottom - 4) };
                        foreach (var p in v) g.FillEllipse(brush, p.X - 3, p.Y - 3, 6, 6);
                    }
                    else if (_glifo == Glifo.Nuvem)
                    {
                        // nuvem de pontinhos irregular
                        var rnd = new Random(7);
                        // The fixed seed 7 makes the 22 dots land in the same places on every
                        // repaint.
                        for (int i = 0; i < 22; i++)
                        {
                            // x covers the full box width; y starts 6 px down and spans height -
                            // 10, so dots stay off the top and bottom edges.
                            int x = b.Left + rnd.Next(b.Width), y = b.Top + 6 + rnd.Next(b.Height - 10);
                            g.FillEllipse(brush, x, y, 2.4f, 2.4f);
                        }
                    }
                    else
                    {
                        // The mesh glyph is a triangle p1-p2-p3 with an inner point p4 near the
                        // bottom, joined to each corner.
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
        }
    }
}
