/*
 * Shows one floating palette at a time, listing the species of a VegBiblioteca as clickable cards
 * that can be narrowed by category buttons. The constructor builds three rows: a filter bar, a
 * scrolling card grid and a footer. It then calls Repovoar, which rebuilds the grid again whenever
 * a filter button changes _filtro. Thumbnails are read once per file path, cached in _thumbs and
 * disposed when the window closes. Clicking a card checks that the species' .dxf exists, stores
 * its path, block name, common name and size in the static properties, and queues GMVEGPLANTAR in
 * the active drawing, which reads those properties.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>Paleta moderna da biblioteca de vegetação (azul+laranja, efeito metálico): miniaturas dos
    /// blocos, filtro por tipo, e ao escolher uma espécie dispara o comando de plantar no desenho.
    /// NÃO mexe no desenho — quem insere/redimensiona o bloco é o comando <c>GMVEGPLANTAR</c>.</summary>
    public class PaletaVegetacao : FormularioMetalico
    {
        /// <summary>
        /// Holds the single palette; Mostrar reuses it while it is not disposed.
        /// </summary>
        private static PaletaVegetacao _aberta;
        /// <summary>
        /// Keyed by thumbnail file path. A null value marks a file that could not be read, so it is
        /// not tried again on the next rebuild. The cards draw these same images, so they are
        /// disposed only when the form closes.
        /// </summary>
        private readonly Dictionary<string, Image> _thumbs = new Dictionary<string, Image>();
        private readonly FlowLayoutPanel _grade = new FlowLayoutPanel();
        private readonly List<BotaoFiltro> _filtros = new List<BotaoFiltro>();
        private readonly Label _rodape = new Label();
        private readonly VegBiblioteca _bib;
        /// <summary>
        /// Holds one of the keys passed to AddFiltro; it starts at "todas", so every species shows
        /// on first display.
        /// </summary>
        private string _filtro = "todas";

        /// <summary>Último bloco escolhido na paleta (caminho do .dxf) — o comando GMVEGPLANTAR lê isto.</summary>
        public static string DxfSelecionado { get; private set; }
        /// <summary>
        /// Set together with DxfSelecionado, and only in Plantar. Being static, the values outlive
        /// the palette window.
        /// </summary>
        public static string BlocoSelecionado { get; private set; }
        public static string NomeSelecionado { get; private set; }
        public static double PorteSelecionado { get; private set; }
        /// <summary>
        /// Becomes true only after a Plantar whose .dxf passed the existence check.
        /// </summary>
        public static bool TemSelecao => !string.IsNullOrEmpty(DxfSelecionado);

        public static void Mostrar(VegBiblioteca bib)
        {
            // A second call while the palette is open only brings it forward; the bib passed in
            // that call is ignored.
            if (_aberta != null && !_aberta.IsDisposed) { _aberta.BringToFront(); _aberta.Activate(); return; }
            _aberta = new PaletaVegetacao(bib);
            _aberta.Show();
        }

        private PaletaVegetacao(VegBiblioteca bib) : base("Vegetação", "biblioteca local · clique numa espécie e plante no desenho", 92)
        {
            _bib = bib;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 640);
            MinimumSize = new Size(420, 420);
            // Places the window 20 px in from the right edge of the primary screen's working area
            // and 110 px below its top; for example, with Right 1920 and Width 580, Left is 1320.
            var wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            Location = new Point(wa.Right - Width - 20, wa.Top + 110);
            // Disposes each cached thumbnail, including ones shared by several cards, once the
            // window is gone; null entries are skipped by the ?. operator.
            FormClosed += (s, e) => { foreach (var img in _thumbs.Values) { try { img?.Dispose(); } catch { } } };

            var painel = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Estilo.Fundo, ColumnCount = 1, RowCount = 3, Padding = new Padding(14, 12, 14, 10) };
            painel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows 0 and 2 size to their content and row 1 takes the remaining height, so only the
            // card grid stretches when the window is resized.
            painel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); painel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); painel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var barraFiltros = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, BackColor = Estilo.Fundo, Margin = new Padding(0, 0, 0, 8) };
            // The keys here must match what Passa compares against the lowercased category; the
            // first argument is the key and the second is the button text.
            AddFiltro(barraFiltros, "todas", "Todas"); AddFiltro(barraFiltros, "arvore", "Árvores"); AddFiltro(barraFiltros, "arbusto", "Arbustos"); AddFiltro(barraFiltros, "ornamental", "Ornamentais");
            painel.Controls.Add(barraFiltros, 0, 0);

            _grade.Dock = DockStyle.Fill; _grade.AutoScroll = true; _grade.WrapContents = true; _grade.BackColor = Estilo.Painel; _grade.Padding = new Padding(8); _grade.Margin = new Padding(0);
            painel.Controls.Add(_grade, 0, 1);

            _rodape.Dock = DockStyle.Fill; _rodape.ForeColor = Estilo.TextoFraco; _rodape.Font = new Font("Segoe UI", 8.5f); _rodape.BackColor = Color.Transparent; _rodape.AutoSize = false; _rodape.Height = 22; _rodape.TextAlign = ContentAlignment.MiddleLeft; _rodape.Margin = new Padding(2, 6, 0, 0);
            painel.Controls.Add(_rodape, 0, 2);

            Controls.Add(painel);
            painel.BringToFront();
            Repovoar();
        }

        private void AddFiltro(Control pai, string chave, string texto)
        {
            var b = new BotaoFiltro(chave, texto) { Margin = new Padding(0, 0, 8, 0) };
            // Each lambda captures its own chave, so a click sets that button's key and rebuilds
            // the whole grid.
            b.Click += (s, e) => { _filtro = chave; Repovoar(); };
            _filtros.Add(b); pai.Controls.Add(b);
        }

        /// <summary>
        /// "todas" accepts everything. "arvore" also accepts category "palmeira", so palms show
        /// under Árvores. Any other key needs an exact match with the lowercased category. A null
        /// Categoria becomes "" and fails every filter except "todas".
        /// </summary>
        private bool Passa(EspecieVeg e)
        {
            if (_filtro == "todas") return true;
            var c = (e.Categoria ?? "").ToLowerInvariant();
            if (_filtro == "arvore") return c == "arvore" || c == "palmeira";
            return c == _filtro;
        }

        private Image Thumb(EspecieVeg e)
        {
            // No path means no thumbnail, and the card then draws its "sem miniatura" placeholder.
            string f = _bib.CaminhoThumb(e);
            if (string.IsNullOrEmpty(f)) return null;
            // A cached null is returned as is, so a missing or unreadable file is not retried.
            if (_thumbs.TryGetValue(f, out var img)) return img;
            img = null;
            // An image from Image.FromStream needs its stream kept open, so it is copied into a
            // new Bitmap and then both the stream and the source are disposed. Any error, such as
            // a bad image file, leaves null.
            try { if (File.Exists(f)) { using (var ms = new MemoryStream(File.ReadAllBytes(f))) using (var src = Image.FromStream(ms)) img = new Bitmap(src); } } catch { img = null; }
            _thumbs[f] = img; // reaproveita (inclusive null) pra não erguer de novo a cada re-renderização
            return img;
        }

        private void Repovoar()
        {
            // Highlights only the button whose key equals the current filter.
            foreach (var b in _filtros) b.Marcado = b.Chave == _filtro;

            // Suspending layout around the clear and the adds makes the grid lay out once instead
            // of once per card.
            _grade.SuspendLayout();
            _grade.Controls.Clear();
            int n = 0;
            foreach (var e in _bib.Especies)
            {
                if (!Passa(e)) continue;
                var cartao = new CartaoVeg(e, Thumb(e)) { Margin = new Padding(6) };
                // The species is read from the card that raised the event, not from the loop
                // variable.
                cartao.Escolhido += (s, ev) => Plantar(((CartaoVeg)s).Especie);
                _grade.Controls.Add(cartao);
                n++;
            }
            _grade.ResumeLayout();
            // With n = 1 the footer reads "1 espécie", and with n = 0 it reads "0 espécies",
            // followed by the library folder.
            _rodape.Text = n.ToString() + (n == 1 ? " espécie" : " espécies") + "  ·  pasta: " + _bib.Pasta;
        }

        private void Plantar(EspecieVeg e)
        {
            string dxf = _bib.CaminhoDxf(e);
            // When the block file is missing, an error message is shown and the previous selection
            // stays as it was.
            if (string.IsNullOrEmpty(dxf) || !File.Exists(dxf))
            {
                Mensagem.Mostrar(this, "Não encontrei o arquivo do bloco desta espécie:\n" + (dxf ?? "(vazio)"), "Vegetação", Mensagem.Tipo.Erro, false);
                return;
            }
            // The static properties are filled before the command is queued, so GMVEGPLANTAR finds
            // them when it runs.
            DxfSelecionado = dxf;
            BlocoSelecionado = VegBiblioteca.BlocoDe(e);
            NomeSelecionado = e.NomeComum;
            PorteSelecionado = e.PorteM;
            var doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The trailing newline submits the command. With no active document nothing is sent,
            // though the selection is already stored.
            doc?.SendStringToExecute("GMVEGPLANTAR\n", true, false, true);
        }

        // ------------------------------------------------------------- controles

        private class BotaoFiltro : Control
        {
            /// <summary>
            /// _marcado means this button is the current filter; _sobre means the mouse is over it.
            /// </summary>
            private bool _marcado, _sobre;
            public string Chave { get; }
            /// <summary>
            /// Setting the value invalidates the control so the highlight repaints right away.
            /// </summary>
            public bool Marcado { get => _marcado; set { _marcado = value; Invalidate(); } }
            /// <summary>
            /// The width is the measured text width plus 26 px and the height is fixed at 30. It is
            /// measured only here, so changing Text or Font later does not resize the button.
            /// </summary>
            public BotaoFiltro(string chave, string texto) { Chave = chave; Text = texto; SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Cursor = Cursors.Hand; Font = new Font("Segoe UI Semibold", 9f); using (var g = CreateGraphics()) { Size = new Size((int)g.MeasureString(texto, Font).Width + 26, 30); } BackColor = Estilo.Fundo; }
            /// <summary>
            /// OnPaintBackground fills with BackColor, so taking the parent's background makes the
            /// area outside the rounded outline blend with the container.
            /// </summary>
            protected override void OnParentChanged(EventArgs e) { base.OnParentChanged(e); BackColor = Estilo.FundoDe(this); }
            protected override void OnMouseEnter(EventArgs e) { _sobre = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _sobre = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnPaintBackground(PaintEventArgs e) { using (var sb = new System.Drawing.SolidBrush(BackColor)) e.Graphics.FillRectangle(sb, ClientRectangle); }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                var r = new Rectangle(0, 0, Width - 1, Height - 1);
                using (var gp = Estilo.Arredondado(r, 8))
                {
                    // A selected button uses an orange gradient. An unselected button under the
                    // mouse gets a lightened top colour, and otherwise the plain light background
                    // is used.
                    var topo = _marcado ? Estilo.LaranjaClaro : _sobre ? Estilo.Ajustar(Estilo.FundoClaro, 20) : Estilo.FundoClaro;
                    var baixo = _marcado ? Estilo.LaranjaEscuro : Estilo.AzulEscuro;
                    Estilo.PintarMetal(g, r, gp, topo, baixo, _marcado ? 90 : 40);
                    using (var pen = new Pen(_marcado ? Estilo.Laranja : Color.FromArgb(90, 255, 255, 255), 1.2f)) g.DrawPath(pen, gp);
                }
                TextRenderer.DrawText(g, Text, Font, r, _marcado ? Color.White : Estilo.Texto, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// A 152×196 card with the thumbnail, common and scientific names and size; a click raises
        /// Escolhido, which the palette turns into Plantar.
        /// </summary>
        private class CartaoVeg : Control
        {
            private bool _sobre;
            private readonly Image _thumb;
            public EspecieVeg Especie { get; }
            public event EventHandler Escolhido;

            public CartaoVeg(EspecieVeg esp, Image thumb)
            {
                Especie = esp; _thumb = thumb;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Size = new Size(152, 196); Cursor = Cursors.Hand; BackColor = Estilo.Painel;
            }
            protected override void OnParentChanged(EventArgs e) { base.OnParentChanged(e); BackColor = Estilo.FundoDe(this); }
            protected override void OnMouseEnter(EventArgs e) { _sobre = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _sobre = false; Invalidate(); base.OnMouseLeave(e); }
            /// <summary>
            /// Escolhido is raised before the base Click handling runs.
            /// </summary>
            protected override void OnClick(EventArgs e) { Escolhido?.Invoke(this, EventArgs.Empty); base.OnClick(e); }
            protected override void OnPaintBackground(PaintEventArgs e) { using (var sb = new System.Drawing.SolidBrush(BackColor)) e.Graphics.FillRectangle(sb, ClientRectangle); }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                var r = new Rectangle(0, 0, Width - 1, Height - 1);
                var borda = _sobre ? Estilo.Laranja : Estilo.AzulClaro;
                using (var gp = Estilo.Arredondado(r, 12))
                {
                    using (var pincel = new System.Drawing.Drawing2D.LinearGradientBrush(r, _sobre ? Estilo.Ajustar(Estilo.FundoClaro, 22) : Estilo.FundoClaro, Estilo.AzulEscuro, 90f))
                        g.FillPath(pincel, gp);
                    using (var pen = new Pen(Color.FromArgb(_sobre ? 220 : 80, borda), _sobre ? 1.8f : 1.0f)) g.DrawPath(pen, gp);
                }
                // miniatura (área clara só atrás da imagem, pra branco não sumir no fundo escuro)
                var pic = new Rectangle(10, 10, Width - 21, 118);
                // A light box is drawn behind the picture area so thumbnails with white or
                // transparent parts stay visible on the dark card.
                using (var bg = new System.Drawing.SolidBrush(Color.FromArgb(248, 249, 250))) using (var rp = Estilo.Arredondado(pic, 8)) g.FillPath(bg, rp);
                if (_thumb != null)
                {
                    var alvo = Encaixar(_thumb.Size, pic);
                    g.DrawImage(_thumb, alvo);
                }
                else
                {
                    TextRenderer.DrawText(g, "sem\nminiatura", new Font("Segoe UI", 8.5f), pic, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                // textos
                int y = pic.Bottom + 8;
                TextRenderer.DrawText(g, Especie.NomeComum ?? "", new Font("Segoe UI Semibold", 9.5f), new Rectangle(10, y, Width - 20, 18), Color.White, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                // The scientific-name line is drawn only when that name exists; the size line
                // keeps its position either way.
                if (!string.IsNullOrEmpty(Especie.NomeCientifico))
                    using (var fonteCientifico = new Font("Segoe UI", 8f, FontStyle.Italic))
                        TextRenderer.DrawText(g, Especie.NomeCientifico, fonteCientifico, new Rectangle(10, y + 18, Width - 20, 16), Estilo.TextoFraco, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                // The "0.#" format keeps at most one decimal, using the current culture's
                // separator: 12.34 gives "porte ~12.3 m" and 8 gives "porte ~8 m".
                TextRenderer.DrawText(g, string.Format("porte ~{0:0.#} m", Especie.PorteM), new Font("Segoe UI", 8f), new Rectangle(10, y + 35, Width - 20, 15), Estilo.LaranjaClaro, TextFormatFlags.Left | TextFormatFlags.NoPadding);
            }
            /// <summary>
            /// Scales the image by the smaller of the two box/image ratios, keeping its aspect
            /// ratio, and centres it. For example, a 300×150 image in a 150×120 box gives k = 0.5,
            /// a 150×75 size and a y offset of (120−75)/2 = 22. Zero-sized images return the box
            /// itself, and each side is at least 1 px.
            /// </summary>
            private static Rectangle Encaixar(Size img, Rectangle box)
            {
                if (img.Width <= 0 || img.Height <= 0) return box;
                double k = Math.Min((double)box.Width / img.Width, (double)box.Height / img.Height);
                int w = Math.Max(1, (int)(img.Width * k)), h = Math.Max(1, (int)(img.Height * k));
                return new Rectangle(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
            }
        }
    }
}
