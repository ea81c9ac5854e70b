/*
 * Shows a dialog where the user picks how detailed the 3D model of an area should be. It builds
 * one custom-painted card per level, each carrying a target mesh edge from Nivel and a size
 * estimate. The "foto" card exists only when CadInfo.TexturaDoTileset is true; the "alto",
 * "padrao" and "maximo" cards are always added. Clicking a card calls Selecionar, which copies the
 * card's key and edge into Detalhe and AlvoM. Confirmar closes with OK, and callers read those two
 * properties afterwards. Nivel, MbFoto and SegundosFoto are public static helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Quanto detalhe ter no modelo 3D do recorte. Vira uma "aresta alvo" que a malha é simplificada até alcançar.
    /// </summary>
    public class QualidadeForm : FormularioMetalico
    {
        /// <summary>
        /// Card order is "foto" first when present, then "alto", "padrao", "maximo"; the default
        /// selection relies on "foto" being at index 0.
        /// </summary>
        private readonly Cartao[] _cartoes;

        /// <summary>Chave do nível escolhido ("foto", "alto", "padrao" ou "maximo").</summary>
        public string Detalhe { get; private set; } = "alto";

        /// <summary>Resolução-alvo da malha, em metros.</summary>
        public double AlvoM { get; private set; } = 0.22;

        /// <summary>Até quanto a área vale baixar inteira de uma vez. Acima, a pessoa confirma.</summary>
        public const double AvisoFotoHa = 10;

        /// <summary>
        /// Kept so Confirmar can decide whether the large-area warning applies.
        /// </summary>
        private readonly double _areaHa;
        private readonly Label _aviso = new Label();

        /// <summary>
        /// blocosFoto 0 means the block count is derived from the area, and blocosFotoNovos -1
        /// means every block counts as new. The subtitle shows the native resolution in cm only
        /// when nativaM exceeds 0.01.
        /// </summary>
        public QualidadeForm(double areaHa, double nativaM, int blocosFoto = 0, int blocosFotoNovos = -1)
            : base("Detalhe do modelo 3D",
                CadInfo.TexturaDoTileset
                    ? (nativaM > 0.01
                        ? $"resolução nativa ≈ {nativaM * 100:F0} cm · "
                        : "") + "Alta com a foto do modelo 3D · Normal com a cor da nuvem"
                    : (nativaM > 0.01
                        ? $"resolução nativa do recurso ≈ {nativaM * 100:F0} cm · cor pela nuvem"
                        : "malha colorida pela imagem aérea"), 96)
        {
            _areaHa = areaHa;
            // Round(nativaM, 2), or 0.12 when nativaM is 0.01 or less; both the "maximo" and
            // "foto" cards use this edge.
            var nativa = Nivel("maximo", nativaM);   // aresta (m) do detalhe total do recurso

            var lista = new List<Cartao>();
            if (CadInfo.TexturaDoTileset)
            {
                // One block per started hectare, at least one: 2.3 ha gives 3 blocks, and 0 ha
                // gives 1.
                int blocos = blocosFoto > 0 ? blocosFoto : Math.Max(1, (int)Math.Ceiling(areaHa));
                // Example: 5 blocks with 3 new gives "(2 já baixado(s))" and 3*35 + 5*5 = 130 s,
                // which Duracao shows as "2 min".
                int novos = blocosFotoNovos < 0 ? blocos : blocosFotoNovos;
                string esp = $"{blocos} bloco(s) de 1 ha" + (novos < blocos ? $" ({blocos - novos} já baixado(s))" : "")
                    + " · ≈ " + Duracao(SegundosFoto(blocos, novos));
                // This card shows the word "nativa" instead of a cm value and uses MbFoto rather
                // than MbEstimado. Above AvisoFotoHa its description becomes a warning.
                lista.Add(new Cartao("foto", "Alta · Fotorrealista", "nativa", MbFoto(areaHa),
                    areaHa <= AvisoFotoHa
                        ? "Geometria e FOTO do próprio modelo 3D, como no portal. Mais pesada. " + esp + "."
                        : $"Área grande: " + esp + ". Vai demorar e pesar no CAD; dá para cancelar e manter o que já entrou.") { AlvoM = nativa });
            }
            // Example with nativaM 0.2: normal 0.36 m, rapido 0.66 m, while nativa stays 0.2 m.
            double normal = Nivel("alto", nativaM), rapido = Nivel("padrao", nativaM);
            lista.AddRange(new[]
            {
                new Cartao("alto", CadInfo.TexturaDoTileset ? "Normal" : "Equilibrado", Cm(normal),
                    MbEstimado(normal, areaHa),
                    "Malha simplificada, colorida pela nuvem. Leve; bom para áreas grandes.") { AlvoM = normal },
                new Cartao("padrao", "Rápido", Cm(rapido), MbEstimado(rapido, areaHa),
                    "Leve para navegar. Volumes e terreno, sem detalhe fino.") { AlvoM = rapido },
                new Cartao("maximo", "Máximo", Cm(nativa),
                    MbEstimado(nativa, areaHa),
                    "A resolução nativa do recurso — detalhe de fachada e meio-fio. Pesa.") { AlvoM = nativa }
            });
            _cartoes = lista.ToArray();

            // The column auto-sizes so its preferred height can size the form further down.
            var coluna = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = Estilo.Fundo,
                ColumnCount = 1, Padding = new Padding(24, 18, 24, 20),
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            coluna.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (var c in _cartoes)
            {
                c.Height = 86;
                c.Dock = DockStyle.Fill;
                c.Margin = new Padding(0, 0, 0, 8);
                // A double click goes through Confirmar, so the large-area confirmation still
                // applies.
                c.Click += (s, e) => Selecionar((Cartao)s);
                c.DoubleClick += (s, e) => { Selecionar((Cartao)s); Confirmar(); };
                coluna.Controls.Add(c);
            }
            // "foto" is preselected only when present and the area is at most 10 ha; otherwise the
            // "alto" card, which is always in the list, so First cannot fail.
            Selecionar(_cartoes[0].Chave == "foto" && areaHa <= AvisoFotoHa ? _cartoes[0] : System.Linq.Enumerable.First(_cartoes, c => c.Chave == "alto"));

            _aviso.ForeColor = Estilo.TextoFraco;
            _aviso.Font = new Font("Segoe UI", 8.5f);
            _aviso.BackColor = Color.Transparent;
            _aviso.AutoSize = false;
            _aviso.Height = 40;
            _aviso.Dock = DockStyle.Fill;
            _aviso.Margin = new Padding(2, 12, 0, 8);
            _aviso.Text = CadInfo.TexturaDoTileset
                ? "Alta é mais pesada: a malha nativa com a foto (~700 mil triângulos e ~80 MB por hectare). " +
                  "Normal, Rápido e Máximo: malha simplificada colorida pela nuvem de pontos do local " +
                  "(ou pela imagem aérea onde não há nuvem)."
                : "A malha vem colorida pela nuvem de pontos do local (ou pela imagem aérea onde não há nuvem). " +
                  "Para a nuvem densa com snap, use \"Modelo 3D + Nuvem\".";
            coluna.Controls.Add(_aviso);

            var rodape = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = Estilo.Fundo,
                ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 6, 0, 0)
            };
            rodape.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rodape.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // The label is left empty when the area is zero or negative.
            rodape.Controls.Add(new Label
            {
                Text = areaHa > 0 ? $"área: {areaHa:F2} ha" : "",
                ForeColor = Estilo.TextoFraco, Font = new Font("Segoe UI", 8.5f),
                BackColor = Color.Transparent, AutoSize = true, Anchor = AnchorStyles.Left,
                Margin = new Padding(2, 16, 0, 0)
            });

            // With RightToLeft, Cancelar, added first, sits rightmost and Baixar sits to its left.
            var botoes = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft, BackColor = Estilo.Fundo,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false, Margin = new Padding(0)
            };
            var cancelar = new BotaoMetalico { Text = "Cancelar", Size = new Size(120, 46) };
            cancelar.UsarPrata();
            cancelar.Margin = new Padding(10, 0, 0, 0);
            cancelar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            var ok = new BotaoMetalico { Text = "Baixar", Size = new Size(150, 46) };
            ok.Click += (s, e) => Confirmar();
            botoes.Controls.Add(cancelar);
            botoes.Controls.Add(ok);

            rodape.Controls.Add(botoes);
            coluna.Controls.Add(rodape);

            // Measures the column at the 700 px width so the client height is exactly the header
            // plus the content.
            int conteudo = coluna.GetPreferredSize(new Size(700, 0)).Height;
            ClientSize = new Size(700, Cabecalho.Height + conteudo);
            Controls.Add(coluna);
            // Moving the Fill-docked column to the front of the z-order makes it dock last, taking
            // only the space other docked controls leave.
            coluna.BringToFront();

            // Enter runs Confirmar through the Baixar button; Escape closes as Cancel.
            AcceptButton = ok;
            CancelButton = cancelar;
        }

        /// <summary>
        /// Exactly one card is marked, matched by reference. The first call from the constructor
        /// replaces the "alto"/0.22 initial values with the default card's.
        /// </summary>
        private void Selecionar(Cartao escolhido)
        {
            foreach (var c in _cartoes) c.Marcado = ReferenceEquals(c, escolhido);
            Detalhe = escolhido.Chave;
            AlvoM = escolhido.AlvoM;
        }

        private void Confirmar()
        {
            // Only "foto" on an area above 10 ha asks. Any answer other than Yes returns and
            // leaves the dialog open with the choice intact.
            if (Detalhe == "foto" && _areaHa > AvisoFotoHa)
            {
                var r = Mensagem.Mostrar(this,
                    $"A área tem {_areaHa:F1} ha. O Fotorrealista vem em blocos de 1 ha, um de cada vez, e cada bloco entra no desenho " +
                    "assim que chega — vai demorar e o desenho fica pesado (~700 mil faces e ~80 MB por hectare).\n\n" +
                    "Dá para cancelar a qualquer momento e manter o que já entrou.\n\n" +
                    "Continuar?", "GeoMunicípios — Fotorrealista em área grande", Mensagem.Tipo.Aviso, true);
                if (r != DialogResult.Yes) return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>Aresta-alvo (m) para um nível desejado, respeitando a nativa do recurso.</summary>
        public static double Nivel(string detalhe, double nativaM)
        {
            // Without a usable native value the base is 0.12 m. That gives "maximo" 0.12, "padrao"
            // Round(0.396) = 0.40 and the default 0.22, the same as AlvoM's initial value.
            double nat = nativaM > 0.01 ? nativaM : 0.12;
            switch (detalhe)
            {
                // Any key not listed here, "alto" included, takes the 1.8x edge.
                case "maximo": case "foto":                  return Math.Round(nat, 2);
                case "padrao":    return Math.Round(nat * 3.3, 2);   // Rápido: bem mais grosseiro
                default:          return Math.Round(nat * 1.8, 2);   // Normal: médio de verdade
            }
        }

        /// <summary>"≈ 735 MB" estimado pelo número de faces que uma aresta-alvo gera sobre a área (MDS + nuvem).</summary>
        private static string MbEstimado(double arestaM, double areaHa)
        {
            // Area in m², at least 1 so a zero area still yields a figure.
            double m2 = Math.Max(1, areaHa * 10000);
            double a = Math.Max(0.05, arestaM);
            // Worked example: 1 ha at a 0.22 m edge gives 10000 * 1.5 / 0.0484 ≈ 309917 faces.
            double faces = m2 * 1.5 / (a * a);                     // MDS (1) + nuvem (~0,5)
            // One tile per 4.5 ha or part of it; the face cap grows by 500000 per tile.
            int tiles = Math.Max(1, (int)Math.Ceiling(areaHa / 4.5));
            double faces3d = Math.Min(faces, 500000 * tiles);     // limite do exportador
            double mb = faces3d * 145.0 / 1e6;                     // ≈ 145 B por face no OBJ
            // Continuing the example: 309917 * 145 / 1e6 ≈ 44.9 MB. Dividing by 5 and rounding
            // gives 9, which times 5 shows as "≈ 45 MB". The result is never below 1.
            double arredondado = Math.Max(1, Math.Round(mb / 5) * 5);   // de 5 em 5
            return $"≈ {arredondado:F0} MB";
        }

        private static string Cm(double arestaM) => $"{arestaM * 100:F0} cm";

        /// <summary>Tamanho estimado do Fotorrealista: ~80 MB por hectare, de 5 em 5.</summary>
        public static string MbFoto(double areaHa)
        {
            // Example: 2.3 ha gives 184 / 5 = 36.8, rounded to 37, then times 5 = "≈ 185 MB". 0 ha
            // shows "≈ 1 MB".
            double mb = Math.Max(1, Math.Round(areaHa * 80.0 / 5.0) * 5.0);
            return $"≈ {mb:F0} MB";
        }

        /// <summary>Segundos estimados para baixar: cada bloco novo paga o download da textura (~35 s), e todo bloco ~5 s.</summary>
        public static double SegundosFoto(int blocos, int novos)
            => novos * 35.0 + blocos * 5.0;

        /// <summary>
        /// Below 90 s the value is rounded to tens with a 10 s floor; from 90 s up it is rounded to
        /// whole minutes. Math.Round rounds halves to even, so 25 s shows "20 s" and 90 s shows "2
        /// min".
        /// </summary>
        private static string Duracao(double s)
            => s < 90 ? $"{Math.Max(10, Math.Round(s / 10) * 10):F0} s"
                      : $"{Math.Round(s / 60.0):F0} min";

        /// <summary>
        /// A clickable card that paints its title, description and a right column with the edge,
        /// the word "triângulo" and the size estimate.
        /// </summary>
        private class Cartao : Control
        {
            public string Chave { get; }
            private readonly string _titulo, _aresta, _cores, _descricao;
            /// <summary>
            /// Set through the object initializer after construction; Selecionar copies it into the
            /// form's AlvoM.
            /// </summary>
            public double AlvoM;
            private bool _marcado, _sobre;

            public Cartao(string chave, string titulo, string aresta, string cores, string descricao)
            {
                Chave = chave; _titulo = titulo; _aresta = aresta; _cores = cores; _descricao = descricao;
                // UserPaint with double buffering draws everything in OnPaint without flicker, and
                // ResizeRedraw repaints on every resize.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                         | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Estilo.Fundo;
                Cursor = Cursors.Hand;
            }

            public bool Marcado
            {
                get => _marcado;
                // Invalidates so the marker and colors repaint as soon as the selection changes.
                set { _marcado = value; Invalidate(); }
            }

            protected override void OnParentChanged(EventArgs e)
            {
                base.OnParentChanged(e);
                // Re-reads the background from Estilo.FundoDe whenever the card is reparented;
                // OnPaintBackground uses it for the corners outside the rounded shape.
                BackColor = Estilo.FundoDe(this);
            }
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                using (var fundo = new SolidBrush(BackColor)) e.Graphics.FillRectangle(fundo, ClientRectangle);
            }
            /// <summary>
            /// Hover only changes the fill brightness, through _sobre.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e) { _sobre = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _sobre = false; Invalidate(); base.OnMouseLeave(e); }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // One pixel smaller than the control so the border stroke stays inside the visible
                // area.
                var r = new Rectangle(0, 0, Width - 1, Height - 1);

                // A marked card uses orange, otherwise light blue. The fill is lightened by 26
                // when marked, by 12 on hover, and left plain otherwise.
                Color atual = _marcado ? Estilo.Laranja : Estilo.AzulClaro;
                Color fundo = _marcado ? Estilo.Ajustar(Estilo.FundoClaro, 26)
                               : (_sobre ? Estilo.Ajustar(Estilo.FundoClaro, 12) : Estilo.FundoClaro);

                using (var path = Estilo.Arredondado(r, 12))
                {
                    using (var f = new System.Drawing.Drawing2D.LinearGradientBrush(r, fundo, Estilo.AzulEscuro, 90f))
                        g.FillPath(f, path);
                    // The border is opaque and thicker (alpha 220, 1.8 px) when marked, and faint
                    // (70, 1 px) otherwise.
                    using (var borda = new Pen(Color.FromArgb(_marcado ? 220 : 70, atual), _marcado ? 1.8f : 1f))
                        g.DrawPath(borda, path);
                }
                // Barrinha da cor da qualidade do lado esquerdo
                using (var acento = new SolidBrush(atual)) g.FillRectangle(acento, 0, 12, 4, Height - 24);

                // Marcador de seleção (círculo preenchido quando marcado)
                var ind = new Rectangle(20, Height / 2 - 9, 18, 18);
                using (var borda = new Pen(Color.FromArgb(180, atual), 1.6f)) g.DrawEllipse(borda, ind);
                if (_marcado) using (var cheio = new SolidBrush(atual)) g.FillEllipse(cheio, ind.X + 4, ind.Y + 4, 10, 10);

                // The right column is 130 px wide and ends 18 px from the edge. Text starts at x =
                // 52, past the marker. With a 652 px card, colArea = 504 and colTexto = 504 - 52 -
                // 14 = 438.
                int aresta_w = 130, gap = 14;
                int colArea = Width - aresta_w - 18;       // canto direito: aresta / triângulos / memória
                int colTexto = colArea - 52 - gap;         // título + descrição

                using (var tCarta = new Font("Segoe UI Semibold", 12f))
                using (var tGrande = new Font("Segoe UI Semibold", 13f))
                using (var tPeq = new Font("Segoe UI", 8.75f))
                {
                    TextRenderer.DrawText(g, _titulo, tCarta, new Rectangle(52, 12, colTexto, 24),
                        Color.White, TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, _descricao, tPeq, new Rectangle(52, 40, colTexto, 34),
                        Estilo.TextoFraco, TextFormatFlags.NoPadding | TextFormatFlags.WordBreak
                                           | TextFormatFlags.EndEllipsis);

                    // _aresta is the cm value or "nativa". _cores, drawn last, holds the MB
                    // estimate the form passed as the fourth constructor argument.
                    TextRenderer.DrawText(g, _aresta, tGrande, new Rectangle(colArea, 14, aresta_w, 24),
                        _marcado ? Estilo.LaranjaClaro : Color.White, TextFormatFlags.Right | TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, "triângulo", tPeq, new Rectangle(colArea, 40, aresta_w, 18),
                        Estilo.TextoFraco, TextFormatFlags.Right | TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, _cores, tPeq, new Rectangle(colArea, 58, aresta_w, 18),
                        Estilo.TextoFraco, TextFormatFlags.Right | TextFormatFlags.NoPadding);
                }
            }
        }
    }
}
