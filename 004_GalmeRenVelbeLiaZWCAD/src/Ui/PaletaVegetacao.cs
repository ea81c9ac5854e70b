/*
 * Shows a non-modal floating form that lists the species of a VegBiblioteca as clickable cards in
 * a scrolling grid, filtered by category buttons. Only one form is kept at a time: Mostrar brings
 * an existing, undisposed one forward. Repovoar rebuilds the cards whenever a filter is clicked.
 * It reuses thumbnails that are cached by file path for the form's lifetime and disposed when the
 * form closes. Clicking a card stores the species' DXF path, block name, common name and size in
 * static properties, then sends GMVEGPLANTAR to the active document so that command can read them.
 * The palette stays open afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Palaeta flutuante do plantio de vegetação: lista as espécies da
    /// biblioteca local, seleção por categoria, clique numa espécie → o CAD recebe
    /// o comando de plantio e a palaeta permanece aberta. Não é modal: NÃO bloqueia o CAD.
    /// </summary>
    public class PaletaVegetacao : FormularioMetalico
    {
        /// <summary>
        /// Never set back to null; Mostrar detects a closed palette through IsDisposed, since a
        /// modeless form shown with Show is disposed when it closes.
        /// </summary>
        private static PaletaVegetacao _aberta;

        /// <summary>
        /// Supplies the species list, the thumbnail and DXF paths, and the folder shown in the
        /// footer.
        /// </summary>
        private readonly VegBiblioteca _bib;
        /// <summary>DXF escolhido pela lista, consumido por GMVEGPLANTAR.</summary>
        public static string DxfSelecionado { get; private set; }
        /// <summary>
        /// Set together with DxfSelecionado only in Plantar, after the DXF file is confirmed to
        /// exist. The values persist until the next successful pick, even after the palette closes.
        /// </summary>
        public static string BlocoSelecionado { get; private set; }
        public static string NomeSelecionado { get; private set; }
        public static double PorteSelecionado { get; private set; }
        /// <summary>
        /// Depends only on the DXF path; the other three selection properties are not checked.
        /// </summary>
        public static bool TemSelecao => !string.IsNullOrEmpty(DxfSelecionado);

        /// <summary>
        /// When a palette is already open, the given library is ignored and the existing one is
        /// reused.
        /// </summary>
        public static void Mostrar(VegBiblioteca bib)
        {
            if (_aberta != null && !_aberta.IsDisposed)
            {
                _aberta.BringToFront();
                _aberta.Activate();
                return;
            }
            _aberta = new PaletaVegetacao(bib);
            _aberta.Show();
        }

        /// <summary>
        /// Keyed by thumbnail path. A null image is cached too, so a missing or unreadable file is
        /// not retried on every filter change.
        /// </summary>
        private readonly Dictionary<string, Image> _thumbs = new Dictionary<string, Image>();
        private readonly FlowLayoutPanel _grade = new FlowLayoutPanel();
        private readonly List<BotaoFiltro> _filtros = new List<BotaoFiltro>();
        private readonly Label _rodape = new Label();
        /// <summary>
        /// Must be one of the keys passed to AddFiltro; Passa and Repovoar compare against it.
        /// </summary>
        private string _filtro = "todas";

        private PaletaVegetacao(VegBiblioteca bib) : base("Vegetação", "biblioteca local · clique numa espécie e plante no desenho", 92)
        {
            _bib = bib;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 640);
            MinimumSize = new Size(420, 420);

            // Anchors the palette 20 px from the right edge and 110 px below the top of the
            // primary screen's working area. For example, a right edge of 1920 and an outer width
            // of 576 give X = 1324.
            var wa = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(wa.Right - Width - 20, wa.Top + 110);
            // Cached thumbnails outlive the cards, so they are freed here rather than by each
            // card.
            FormClosed += LiberarMiniaturas;

            var tabela = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Estilo.Fundo,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(14, 12, 14, 10)
            };
            tabela.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Filter bar and footer take their natural height, and the grid gets all the remaining
            // height.
            tabela.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tabela.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tabela.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var barra = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true, BackColor = Estilo.Fundo,
                Margin = new Padding(0, 0, 0, 8)
            };
            // These keys are the ones Passa recognises; any other key matches only species whose
            // category is exactly that text.
            AddFiltro(barra, "todas", "Todas");
            AddFiltro(barra, "arvore", "Árvores");
            AddFiltro(barra, "arbusto", "Arbustos");
            AddFiltro(barra, "ornamental", "Ornamentais");
            tabela.Controls.Add(barra, 0, 0);

            _grade.Dock = DockStyle.Fill;
            _grade.AutoScroll = true;
            _grade.WrapContents = true;
            _grade.BackColor = Estilo.Painel;
            _grade.Padding = new Padding(8);
            _grade.Margin = new Padding(0);
            tabela.Controls.Add(_grade, 0, 1);

            _rodape.Dock = DockStyle.Fill;
            _rodape.ForeColor = Estilo.TextoFraco;
            _rodape.Font = new Font("Segoe UI", 8.5f);
            _rodape.BackColor = Color.Transparent;
            _rodape.AutoSize = false;
            _rodape.Height = 22;
            _rodape.TextAlign = ContentAlignment.MiddleLeft;
            _rodape.Margin = new Padding(2, 6, 0, 0);
            tabela.Controls.Add(_rodape, 0, 2);

            Controls.Add(tabela);
            // Docking is resolved from the back of the z-order, so the Fill table comes last and
            // takes only the space left by other docked controls on the form.
            tabela.BringToFront();
            Repovoar();
        }

        private void AddFiltro(Control pai, string chave, string texto)
        {
            var b = new BotaoFiltro(chave, texto) { Margin = new Padding(0, 0, 8, 0) };
            // Clicking rebuilds the grid even when the filter already equals this key.
            b.Click += (s, e) => { _filtro = chave; Repovoar(); };
            _filtros.Add(b);
            pai.Controls.Add(b);
        }

        private bool Passa(EspecieVeg e)
        {
            // "todas" is the only filter that accepts a species with no category.
            if (_filtro == "todas") return true;
            string cat = (e.Categoria ?? "").ToLowerInvariant();
            // Categories are compared in lower case, so "Palmeira" is also listed under Árvores.
            if (_filtro == "arvore") return cat == "arvore" || cat == "palmeira";  // palmeiras caem junto
            return cat == _filtro;
        }

        private Image Thumb(EspecieVeg e)
        {
            string p = _bib.CaminhoThumb(e);
            if (string.IsNullOrEmpty(p)) return null;
            Image img;
            // A hit returns the cached value, which may be null.
            if (_thumbs.TryGetValue(p, out img)) return img;
            img = null;
            try
            {
                if (File.Exists(p))
                {
                    // The image is loaded from an in-memory copy of the bytes and then copied into
                    // a new Bitmap. The file is therefore not kept open, and the bitmap stays
                    // valid after both the stream and the source image are disposed.
                    using (var ms = new MemoryStream(File.ReadAllBytes(p)))
                    using (var origem = Image.FromStream(ms))
                        img = new Bitmap(origem);        // cópia, para soltar o arquivo
                }
            }
            catch { img = null; }
            _thumbs[p] = img;
            return img;
        }

        private void Repovoar()
        {
            // Highlights exactly the button whose key equals the current filter.
            foreach (var f in _filtros) f.Marcado = f.Chave == _filtro;

            // Layout is suspended while all cards are swapped, so the panel reflows once instead
            // of once per card.
            _grade.SuspendLayout();
            _grade.Controls.Clear();
            int n = 0;
            foreach (var esp in _bib.Especies)
            {
                if (!Passa(esp)) continue;
                var cartao = new CartaoVeg(esp, Thumb(esp)) { Margin = new Padding(6) };
                // The sender's own species is used, so each card plants what it shows.
                cartao.Escolhido += (s, ev) => Plantar(((CartaoVeg)s).Especie);
                _grade.Controls.Add(cartao);
                n++;
            }
            _grade.ResumeLayout();

            // For example, with n = 1 the footer reads "1 espécie  ·  pasta: " followed by the
            // library folder.
            _rodape.Text = n.ToString() + (n == 1 ? " espécie" : " espécies") + "  ·  pasta: " + _bib.Pasta;
        }

        private void Plantar(EspecieVeg e)
        {
            string dxf = _bib.CaminhoDxf(e);
            // The check runs before any selection property changes, so a failed pick keeps the
            // previous selection.
            if (string.IsNullOrEmpty(dxf) || !File.Exists(dxf))
            {
                Ui.Mensagem.Mostrar(this,
                    "Não encontrei o arquivo do bloco desta espécie:\n" + (dxf ?? "(vazio)"),
                    "Vegetação", Ui.Mensagem.Tipo.Erro);
                return;
            }
            DxfSelecionado = dxf;
            BlocoSelecionado = VegBiblioteca.BlocoDe(e);
            NomeSelecionado = e.NomeComum;
            PorteSelecionado = e.PorteM;
            // With no active document, the selection is still stored but no command is sent.
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            // The trailing newline submits the command. The arguments activate the document, do
            // not wrap up an inactive one, and echo the command.
            doc?.SendStringToExecute("GMVEGPLANTAR\n", true, false, true);
        }

        private void LiberarMiniaturas(object s, FormClosedEventArgs e)
        {
            // Null entries from failed loads are skipped, and a failing Dispose does not stop the
            // loop.
            foreach (var img in _thumbs.Values) { try { img?.Dispose(); } catch { } }
        }

        /// <summary>
        /// Owner-drawn, rounded category button whose highlight follows Marcado.
        /// </summary>
        private class BotaoFiltro : Control
        {
            private bool _marcado;
            private bool _sobre;
            public string Chave { get; }
            public bool Marcado { get => _marcado; set { _marcado = value; Invalidate(); } }

            public BotaoFiltro(string chave, string texto)
            {
                Chave = chave;
                Text = texto;
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
                Cursor = Cursors.Hand;
                Font = new Font("Segoe UI Semibold", 9.0f);
                // Width is the measured text width plus 26 px of padding, and height is fixed at
                // 30 px.
                using (var g = CreateGraphics())
                    Size = new Size((int)g.MeasureString(texto, Font).Width + 26, 30);
                BackColor = Estilo.Fundo;
            }

            protected override void OnParentChanged(EventArgs e)
            {
                base.OnParentChanged(e);
                // Takes its background from the parent so the corners outside the rounded shape
                // blend in.
                BackColor = Estilo.FundoDe(this);
            }
            protected override void OnMouseEnter(EventArgs e) { _sobre = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _sobre = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnPaintBackground(PaintEventArgs e) { using (var b = new SolidBrush(BackColor)) e.Graphics.FillRectangle(b, ClientRectangle); }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                var r = new Rectangle(0, 0, Width - 1, Height - 1);
                using (var path = Estilo.Arredondado(r, 8))
                {
                    // A marked button uses the orange gradient with strength 90; otherwise
                    // hovering lightens the top colour by 20 and the strength is 40.
                    Color topo = _marcado ? Estilo.LaranjaClaro : (_sobre ? Estilo.Ajustar(Estilo.FundoClaro, 20) : Estilo.FundoClaro);
                    Color fundo = _marcado ? Estilo.LaranjaEscuro : Estilo.AzulEscuro;
                    Estilo.PintarMetal(g, r, path, topo, fundo, _marcado ? 90 : 40);
                    using (var caneta = new Pen(_marcado ? Estilo.Laranja : Color.FromArgb(90, 255, 255, 255), 1.2f))
                        g.DrawPath(caneta, path);
                }
                TextRenderer.DrawText(g, Text, Font, r, _marcado ? Color.White : Estilo.Texto,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Species card: thumbnail on top, then common name, scientific name and size. Clicking it
        /// raises Escolhido.
        /// </summary>
        private class CartaoVeg : Control
        {
            private readonly Image _thumb;
            private bool _sobre;
            public EspecieVeg Especie { get; }
            public event EventHandler Escolhido;

            public CartaoVeg(EspecieVeg esp, Image thumb)
            {
                Especie = esp;
                _thumb = thumb;
                // StandardClick is what makes OnClick, and therefore Escolhido, fire on a mouse
                // click.
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                    | ControlStyles.ResizeRedraw | ControlStyles.StandardClick, true);
                Size = new Size(152, 196);
                Cursor = Cursors.Hand;
                BackColor = Estilo.Painel;
            }
            protected override void OnParentChanged(EventArgs e)
            {
                base.OnParentChanged(e);
                BackColor = Estilo.FundoDe(this);
            }
            protected override void OnMouseEnter(EventArgs e) { _sobre = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _sobre = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnClick(EventArgs e)
            {
                // Escolhido runs before the base Click event, so the plant command is sent first.
                Escolhido?.Invoke(this, EventArgs.Empty);
                base.OnClick(e);
            }
            protected override void OnPaintBackground(PaintEventArgs e) { using (var b = new SolidBrush(BackColor)) e.Graphics.FillRectangle(b, ClientRectangle); }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                var r = new Rectangle(0, 0, Width - 1, Height - 1);
                Color borda = _sobre ? Estilo.Laranja : Estilo.AzulClaro;

                using (var path = Estilo.Arredondado(r, 12))
                {
                    Color topo = _sobre ? Estilo.Ajustar(Estilo.FundoClaro, 22) : Estilo.FundoClaro;
                    using (var b = new LinearGradientBrush(r, topo, Estilo.AzulEscuro, 90f))
                        g.FillPath(b, path);
                    using (var caneta = new Pen(Color.FromArgb(_sobre ? 220 : 80, borda), _sobre ? 1.8f : 1.0f))
                        g.DrawPath(caneta, path);
                }

                // Image box inset 10 px: with the 152 px card width it spans 131 x 118 px.
                var areaImg = new Rectangle(10, 10, Width - 21, 118);
                using (var fundoImg = new SolidBrush(Color.FromArgb(248, 249, 250)))
                using (var path = Estilo.Arredondado(areaImg, 8))
                {
                    g.FillPath(fundoImg, path);
                }
                if (_thumb != null)
                {
                    // Fits the thumbnail inside the box while keeping its aspect ratio.
                    var dest = Encaixar(_thumb.Size, areaImg);
                    g.DrawImage(_thumb, dest);
                }
                else
                {
                    TextRenderer.DrawText(g, "sem\nminiatura", new Font("Segoe UI", 8.5f), areaImg, Color.Gray,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }

                // With the 118 px image box, the text starts at y = 136: name at 136, scientific
                // name at 154 and size at 171, ending at 186 inside the 196 px card.
                int y = areaImg.Bottom + 8;
                var rNome = new Rectangle(10, y, Width - 20, 18);
                TextRenderer.DrawText(g, Especie.NomeComum ?? "", new Font("Segoe UI Semibold", 9.5f), rNome, Color.White,
                    TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);

                if (!string.IsNullOrEmpty(Especie.NomeCientifico))
                {
                    var rCient = new Rectangle(10, y + 18, Width - 20, 16);
                    using (var f = new Font("Segoe UI", 8.0f, FontStyle.Italic))
                        TextRenderer.DrawText(g, Especie.NomeCientifico, f, rCient, Estilo.TextoFraco,
                            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                }

                var rPorte = new Rectangle(10, y + 35, Width - 20, 15);
                // "0.#" keeps at most one decimal: 12.35 prints as "12.4" and 8 as "8", using the
                // current culture's separator.
                TextRenderer.DrawText(g, string.Format("porte ~{0:0.#} m", Especie.PorteM), new Font("Segoe UI", 8.0f), rPorte,
                    Estilo.LaranjaClaro, TextFormatFlags.NoPadding);
            }

            /// <summary>
            /// Scales by the smaller of the two ratios and centres the result. A 400x200 image in a
            /// 131x118 box at (10,10) gives s = 0.3275, size 131x65 and position (10,36).
            /// </summary>
            private static Rectangle Encaixar(Size img, Rectangle box)
            {
                // An image with a non-positive dimension would divide by zero, so it gets the
                // whole box.
                if (img.Width <= 0 || img.Height <= 0) return box;
                double s = Math.Min((double)box.Width / img.Width, (double)box.Height / img.Height);
                int w = Math.Max(1, (int)(img.Width * s));
                int h = Math.Max(1, (int)(img.Height * s));
                return new Rectangle(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
            }
        }
    }
}
