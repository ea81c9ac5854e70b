/*
 * Shows a modal gallery of basemap sources as clickable thumbnail cards, grouped under headings. A
 * GeoMunicípios group comes first when it has entries: raster datasets from the live session, or
 * orthophotos already downloaded when no session is connected. The catalog groups follow it. The
 * constructor lays out the scroll panel and buttons, Montar builds the cards, and Aplicar stays
 * disabled until a card is clicked. Once the form is shown, each card's thumbnail is downloaded
 * asynchronously through one shared HttpClient and handed back to the UI thread. After
 * DialogResult.OK, the caller reads Selecionada or Remover.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Basemaps;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>Galeria de mapas de fundo: miniaturas dos provedores públicos e das ortofotos do GeoMunicípios.</summary>
    public class MapaFundoForm : FormularioMetalico
    {
        /// <summary>Fonte escolhida.</summary>
        public FonteBasemap Selecionada { get; private set; }
        /// <summary>Marcado quando o usuário pede para remover o mapa atual.</summary>
        public bool Remover { get; private set; }

        readonly Panel _conteudo = new Panel();
        readonly BotaoMetalico _ok = new BotaoMetalico();
        readonly List<Cartao> _cartoes = new List<Cartao>();

        public MapaFundoForm(string chaveAtiva)
            : base("Mapa de fundo", "escolha o provedor e o tipo de mapa", 98)
        {
            ClientSize = new Size(720, 620);
            int topo = Cabecalho.Height;

            // The panel is inset 18 px on each side, so its width is 684. Its height leaves 96 px
            // at the bottom for the note label and the button row.
            _conteudo.SetBounds(18, topo + 10, 720 - 36, ClientSize.Height - topo - 10 - 96);
            _conteudo.BackColor = Estilo.Painel;
            _conteudo.AutoScroll = true;
            _conteudo.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(_conteudo);

            Label obs = new Label
            {
                Text = "USGS cobre apenas os EUA. Para o Brasil, use Esri, Google ou OpenStreetMap.",
                ForeColor = Estilo.TextoFraco, BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 8.5f), AutoSize = true,
                Location = new Point(18, ClientSize.Height - 86),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            Controls.Add(obs);

            BotaoMetalico cancelar = new BotaoMetalico { Text = "Cancelar", Size = new Size(120, 42) };
            cancelar.UsarPrata();
            cancelar.Location = new Point(720 - 18 - 120, ClientSize.Height - 54);
            cancelar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancelar);

            _ok.Text = "Aplicar";
            // Aplicar sits 10 px left of Cancelar. With Cancelar at x = 582, Aplicar starts at
            // 442.
            _ok.SetBounds(cancelar.Left - 10 - 130, cancelar.Top, 130, 42);
            _ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _ok.Click += (s, e) => Confirmar();
            Controls.Add(_ok);

            // The remove button is only added when a current basemap key was passed in.
            if (!string.IsNullOrEmpty(chaveAtiva))
            {
                BotaoMetalico remover = new BotaoMetalico { Text = "Remover mapa", Size = new Size(150, 42) };
                remover.UsarAzul();
                remover.Location = new Point(18, ClientSize.Height - 54);
                remover.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                remover.Click += (s, e) => { Remover = true; DialogResult = DialogResult.OK; Close(); };
                Controls.Add(remover);
            }

            CancelButton = cancelar;
            AcceptButton = _ok;

            // Must run after _conteudo has its bounds, because Montar derives the cards per row
            // from the panel's client width.
            Montar(chaveAtiva);
            AtualizarBotao();
        }

        void Montar(string chaveAtiva)
        {
            int larguraArea = _conteudo.ClientSize.Width;
            // Each card is 150 px wide with a 14 px gap, so the pitch is 164. For a width of 684,
            // (684 - 14) / 164 gives 4 cards per row. Math.Max keeps at least one column on a very
            // narrow panel.
            int porLinha = Math.Max(1, (larguraArea - 14) / 164);
            int margem = 14;
            int y = 14;

            // A list of pairs keeps the group order: GeoMunicípios first, then the catalog groups
            // in the order CatalogoBasemaps.Grupos yields them.
            List<KeyValuePair<string, List<FonteBasemap>>> grupos = new List<KeyValuePair<string, List<FonteBasemap>>>();
            List<FonteBasemap> wms = FontesWms();
            if (wms.Count > 0)
                grupos.Add(new KeyValuePair<string, List<FonteBasemap>>("GeoMunicípios", wms));
            foreach (string g in CatalogoBasemaps.Grupos)
                grupos.Add(new KeyValuePair<string, List<FonteBasemap>>(g, CatalogoBasemaps.Do(g).ToList()));

            foreach (KeyValuePair<string, List<FonteBasemap>> par in grupos)
            {
                string titulo = par.Key;
                Label t = new Label
                {
                    Text = titulo.ToUpperInvariant(), ForeColor = Estilo.LaranjaClaro,
                    BackColor = Color.Transparent, Font = new Font("Segoe UI Semibold", 9f),
                    AutoSize = true, Location = new Point(margem, y)
                };
                _conteudo.Controls.Add(t);
                y += 26;

                int coluna = 0, x = margem;
                foreach (FonteBasemap f in par.Value)
                {
                    Cartao c = new Cartao(f) { Location = new Point(x, y), Size = new Size(150, 150) };
                    // This only highlights the matching card. Selecionada stays null until a
                    // click, so Aplicar starts disabled even when a key matches.
                    c.Selecionado = !string.IsNullOrEmpty(chaveAtiva) && f.Chave == chaveAtiva;
                    c.Click += (s, e) => SelecionarCartao((Cartao)s);
                    // Double-click selects the card and closes at once with OK.
                    c.DoubleClick += (s, e) => { SelecionarCartao((Cartao)s); Confirmar(); };
                    _conteudo.Controls.Add(c);
                    _cartoes.Add(c);

                    coluna++;
                    // When a row fills, x resets and y moves down one pitch. Otherwise the next
                    // card goes 164 px to the right.
                    if (coluna >= porLinha) { coluna = 0; x = margem; y += 164; }
                    else x += 164;
                }
                // A partly filled last row has not advanced y yet, so it is advanced here. A full
                // row already advanced y in the loop.
                if (coluna != 0) y += 164;
                y += 6;
            }
        }

        static List<FonteBasemap> FontesWms()
        {
            List<FonteBasemap> lista = new List<FonteBasemap>();
            List<DatasetGeoNode> datasets = PluginApp.Datasets;
            // Sem sessão ativa: lista as ortofotos já baixadas.
            if (PluginApp.Auth == null || !PluginApp.Auth.EstaConectado)
            {
                try
                {
                    // Any error while listing the cache is swallowed, keeping whatever entries
                    // were added before it.
                    foreach (OrtofotoOffline.Dados d in OrtofotoOffline.Listar(PluginApp.Cache.Raiz))
                        lista.Add(new FonteBasemap
                        {
                            Grupo = "GeoMunicípios", Nome = d.Titulo + " (offline)", Atribuicao = d.Alternate,
                            EhWms = true, Raster = new DatasetGeoNode { Alternate = d.Alternate, Titulo = d.Titulo, Subtipo = "raster" }
                        });
                }
                catch { }
                return lista;
            }
            if (datasets == null) return lista;
            // Only raster datasets become sources. The name falls back to Alternate when Titulo is
            // null.
            foreach (DatasetGeoNode d in datasets.Where(x => x.EhRaster))
                lista.Add(new FonteBasemap
                {
                    Grupo = "GeoMunicípios", Nome = d.Titulo ?? d.Alternate, Atribuicao = d.Alternate,
                    EhWms = true, Raster = d, MiniaturaUrl = d.ThumbnailUrl
                });
            return lista;
        }

        void SelecionarCartao(Cartao c)
        {
            // Each card's flag is rewritten, which keeps exactly one card highlighted.
            foreach (Cartao outro in _cartoes)
                outro.Selecionado = ReferenceEquals(outro, c);
            Selecionada = c.Fonte;
            AtualizarBotao();
        }

        void AtualizarBotao() { _ok.Enabled = Selecionada != null; }

        void Confirmar()
        {
            if (Selecionada == null) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Each call is async void and returns at its first await, so all downloads run
            // concurrently. Failures are caught inside CarregarMiniatura.
            foreach (Cartao c in _cartoes)
                CarregarMiniatura(c);
        }

        async void CarregarMiniatura(Cartao c)
        {
            Bitmap bmp = null;
            try
            {
                byte[] bytes = null;
                if (c.Fonte.EhWms)
                {
                    // Miniatura da ortofoto vem do próprio GeoMunicípios.
                    if (!string.IsNullOrEmpty(c.Fonte.MiniaturaUrl))
                    {
                        HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, c.Fonte.MiniaturaUrl);
                        // The auth header is added when a session object exists. If that fails,
                        // the request is still sent without it.
                        try { PluginApp.Auth?.Autenticar(req); } catch { }
                        // ConfigureAwait(false) lets the rest of this method run off the UI
                        // thread. That is why the card is updated later through BeginInvoke.
                        HttpResponseMessage rt = await _http.SendAsync(req).ConfigureAwait(false);
                        if (rt.IsSuccessStatusCode) bytes = await rt.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    }
                }
                else
                {
                    (int z, int x, int y) = Amostra(c.Fonte);
                    // Fills the tile template. For a non-USGS source this gives z = 12, x = 1556,
                    // y = 2315.
                    string url = c.Fonte.Url.Replace("{z}", z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());
                    if (c.Fonte.Subdominios != null && c.Fonte.Subdominios.Length > 0)
                        url = url.Replace("{s}", c.Fonte.Subdominios[(x + y) % c.Fonte.Subdominios.Length]);

                    bytes = await _http.GetByteArrayAsync(url).ConfigureAwait(false);
                }
                if (bytes != null && bytes.Length > 0)
                {
                    // The image is copied into a new Bitmap so it no longer depends on the
                    // MemoryStream, which GDI+ would otherwise need kept open.
                    using (MemoryStream ms = new MemoryStream(bytes))
                    using (Bitmap original = new Bitmap(ms))
                        bmp = new Bitmap(original);
                }
            }
            catch { bmp = null; }

            try
            {
                // The card may have been disposed while the download ran. In that case the bitmap
                // is simply released.
                if (c.IsDisposed)
                {
                    bmp?.Dispose();
                    return;
                }
                // Without a window handle, BeginInvoke cannot marshal, so the bitmap is released
                // instead.
                if (c.IsHandleCreated)
                    c.BeginInvoke(new Action(() =>
                    {
                        // Runs on the UI thread. A null bitmap marks the card as failed, so it
                        // paints "sem prévia" instead of "carregando…".
                        if (bmp != null) c.Miniatura = bmp; else c.Falhou = true;
                        if (!c.IsDisposed) c.Invalidate();
                    }));
                else
                    bmp?.Dispose();
            }
            catch { bmp?.Dispose(); }
        }

        static (int, int, int) Amostra(FonteBasemap f)
        {
            // Picks one sample tile at zoom 12. USGS sources use a point in the United States,
            // matching the on-screen note; every other source uses a point in Brazil.
            int z = 12;
            double lon, lat;
            if (f.Grupo == "USGS") { lon = -122.42; lat = 37.77; }
            else { lon = -43.17; lat = -22.91; }
            int n = 1 << z;
            // Standard Web Mercator tile indexing with n = 4096 tiles per axis. For lon -43.17:
            // (136.83 / 360) * 4096 ≈ 1556.8, which floors to x = 1556.
            int x = (int)Math.Floor((lon + 180.0) / 360.0 * n);
            double rad = lat * Math.PI / 180.0;
            // Mercator latitude to tile row. For lat -22.91: ln(tan + sec) ≈ -0.411, and (1 +
            // 0.1308) / 2 * 4096 ≈ 2315.9, which floors to y = 2315.
            int y = (int)Math.Floor((1.0 - Math.Log(Math.Tan(rad) + 1.0 / Math.Cos(rad)) / Math.PI) / 2.0 * n);
            return (z, x, y);
        }

        /// <summary>
        /// One static client serves every thumbnail request from all instances of the form. Each
        /// request times out after 15 seconds and carries a fixed User-Agent.
        /// </summary>
        static readonly HttpClient _http = CriarHttp();
        static HttpClient CriarHttp()
        {
            HttpClient c = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "VelbeLia/0.1 (GalmeRen; ZWCAD)");
            return c;
        }

        /// <summary>Cartão de uma fonte: miniatura, nome e atribuição.</summary>
        class Cartao : Control
        {
            public FonteBasemap Fonte { get; }
            /// <summary>
            /// Set from CarregarMiniatura on the UI thread. Until then OnPaint draws a placeholder.
            /// </summary>
            public Image Miniatura;
            public bool Falhou;

            bool _sel;
            /// <summary>
            /// The setter repaints so the border colour and width follow the selection at once.
            /// </summary>
            public bool Selecionado { get { return _sel; } set { _sel = value; Invalidate(); } }

            public Cartao(FonteBasemap f)
            {
                Fonte = f;
                Text = AccessibleName = f.Nome;
                // User painting with double buffering avoids flicker, and ResizeRedraw repaints
                // the whole card on resize.
                SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
                Cursor = Cursors.Hand;
                BackColor = Estilo.Painel;
            }

            protected override void OnParentChanged(EventArgs e)
            {
                base.OnParentChanged(e);
                // Takes the background from the parent, so the corners outside the rounded shape
                // blend in.
                BackColor = Estilo.FundoDe(this);
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                using (SolidBrush b = new SolidBrush(BackColor)) e.Graphics.FillRectangle(b, ClientRectangle);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The rectangle is filled before the rounded shapes, so the area outside the
                // corners shows the parent colour.
                using (SolidBrush fundo = new SolidBrush(BackColor)) g.FillRectangle(fundo, ClientRectangle);

                Rectangle inteiro = new Rectangle(0, 0, Width - 1, Height - 1);
                // The image box is inset 6 px and is 92 px tall. Width - 13 leaves the same inset
                // on the right of the 1 px border.
                Rectangle imagem = new Rectangle(6, 6, Width - 13, 92);

                using (GraphicsPath p = Estilo.Arredondado(inteiro, 10))
                using (LinearGradientBrush gb = new LinearGradientBrush(inteiro, Estilo.FundoClaro, Estilo.AzulEscuro, 90))
                    g.FillPath(gb, p);

                using (GraphicsPath p = Estilo.Arredondado(imagem, 7))
                {
                    // The clip rounds the corners of the thumbnail or placeholder. ResetClip later
                    // lets the text and border draw outside it.
                    g.SetClip(p, CombineMode.Replace);
                    if (Miniatura != null)
                        g.DrawImage(Miniatura, imagem);
                    else
                    {
                        using (SolidBrush sb = new SolidBrush(Color.FromArgb(20, 26, 42))) g.FillRectangle(sb, imagem);
                        TextRenderer.DrawText(g, Falhou ? "sem prévia" : "carregando…", new Font("Segoe UI", 8f),
                            imagem, Estilo.TextoFraco, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                    g.ResetClip();
                    using (Pen bd = new Pen(Color.FromArgb(120, 0, 0, 0), 1f)) g.DrawPath(bd, p);
                }

                // The name and attribution lines sit under the image box. WordEllipsis trims long
                // text so it stays inside the 150 px card.
                Rectangle nome = new Rectangle(6, imagem.Bottom + 4, Width - 12, 20);
                TextRenderer.DrawText(g, Fonte.Nome, new Font("Segoe UI Semibold", 8.75f), nome,
                    Estilo.Texto, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordEllipsis);

                Rectangle atrib = new Rectangle(6, imagem.Bottom + 22, Width - 12, 16);
                TextRenderer.DrawText(g, Fonte.Atribuicao, new Font("Segoe UI", 7.25f), atrib,
                    Estilo.TextoFraco, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordEllipsis);

                using (GraphicsPath p = Estilo.Arredondado(inteiro, 10))
                using (Pen pen = new Pen(_sel ? Estilo.LaranjaClaro : Color.FromArgb(90, 0, 0, 0), _sel ? 2.4f : 1f))
                    g.DrawPath(pen, p);
            }
        }
    }
}
