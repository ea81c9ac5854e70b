/*
 * Two dialogs built on the metallic form base. The species sheet writes the HTML into the catalog
 * folder, maps that folder to a virtual host inside a WebView2 control, and navigates there once
 * the engine has initialized. A 10-second timer, a failed initialization or any exception swaps
 * the body for a read-only text box. The format picker filters the import or export catalog by the
 * drivers the external listing reports, and a debounced search rebuilds a grid of painted cards
 * grouped by category. Clicking a card sets Selecionado, which enables the confirm button, and
 * confirming closes with OK only when something is selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Vegetacao;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// A ficha da espécie: o conteúdo é montado pelo <see cref="FichaRsHtml"/>
    /// e exibido em um <see cref="WebView2"/>. O cabeçalho, o rodapé e os
    /// botões são programáticos.
    /// O HTML vai por um arquivo temporário servido num hostname virtual; as
    /// imagens que já estão na base são lidas dali, as demais vêm do portal.
    /// O texto simples entra só se o tempo de inicialização do motor estourar
    /// ou ele falhar.
    /// </summary>
    public class FichaRsForm : FormularioMetalico
    {
        // Servidor virtual da base local, mapeado para a pasta do catálogo.
        private const string Host = "gmrs.local";
        private readonly CatalogoRs _cat;
        private readonly FichaRs _f;
        private readonly MunicipioRs? _mu;
        private readonly bool _prov;
        /// <summary>
        /// Stored without a trailing slash so Url can append "/vegetacao/"; a null portal becomes
        /// "", which leaves portal URLs starting at "/vegetacao/".
        /// </summary>
        private readonly string _portal;

        private WebView2? _web;
        private bool _pronto; // o motor respondeu e a ficha está na tela
        private readonly Panel _corpo = new();
        /// <summary>
        /// Watchdog for the engine: Abrir starts it, and it is stopped by a completed navigation or
        /// by the text fallback.
        /// </summary>
        private readonly System.Windows.Forms.Timer _vigia = new() { Interval = 10000 };

        public FichaRsForm(CatalogoRs cat, FichaRs f, MunicipioRs? mu, bool provisorio, string portal, bool podeInserir)
            : base(f.NomeComum, f.Binomial + (mu != null ? " · aderência em " + mu.Nome : ""), 84)
        {
            _cat = cat; _f = f; _mu = mu; _prov = provisorio; _portal = (portal ?? "").TrimEnd('/');
            ClientSize = new Size(860, 780);

            int topoCorpo = Cabecalho.Height + 8;
            // The body fills the area below the header and leaves 64 px at the bottom for the
            // buttons, which sit at Height - 54 and are 42 px tall.
            _corpo.SetBounds(12, topoCorpo, ClientSize.Width - 24, ClientSize.Height - topoCorpo - 64);
            _corpo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            _corpo.BackColor = Color.White;
            Controls.Add(_corpo);

            var ins = new BotaoMetalico { Text = "Inserir no desenho" };
            ins.SetBounds(12, ClientSize.Height - 54, 220, 42);
            ins.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            // The caller reads DialogResult OK as "insert"; when podeInserir is false the button
            // is hidden and only Cancel results remain.
            ins.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            ins.Visible = podeInserir;
            var fec = new BotaoMetalico { Text = "Fechar" };
            fec.SetBounds(ClientSize.Width - 152, ClientSize.Height - 54, 140, 42);
            fec.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            fec.UsarPrata();
            fec.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(ins); Controls.Add(fec);
            // Escape closes with Cancel, the same as the Fechar button.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };

            // The tick stops the timer so it fires once, and it falls back to text only if neither
            // the navigation nor Texto has already set _pronto.
            _vigia.Tick += (s, e) => { _vigia.Stop(); if (!_pronto) Texto("o WebView2 não respondeu"); };
            FormClosed += (s, e) =>
            {
                _vigia.Stop();
                // Disposal errors are swallowed so closing the form never throws.
                try { _web?.Dispose(); } catch { }
            };
            // Abrir runs on Shown, so the window is already visible while the engine starts.
            Shown += (s, e) => Abrir();
        }

        /// <summary>
        /// A URL que a ficha usa para uma imagem ou um estilo: a do hostname
        /// virtual quando o arquivo já está na base, a do portal antes que ele
        /// tenha sido buscado. Assim a mesma ficha funciona nos dois estados.
        /// </summary>
        private string Url(string? rel)
        {
            // A null or empty path gives an empty URL.
            if (string.IsNullOrEmpty(rel)) return "";
            // A file not yet in the local base is fetched from the portal with its path unchanged,
            // query string included.
            if (!File.Exists(_cat.ArquivoLocal(rel!))) return _portal + "/vegetacao/" + rel;
            return "https://" + Host + "/" + rel!.Split('?')[0];
        }

        private void Abrir()
        {
            try
            {
                // Url is passed as a delegate so the builder resolves each image and style against
                // the current local state.
                string html = FichaRsHtml.Html(_cat, _f, _mu, _prov, Url);
                File.WriteAllText(Path.Combine(_cat.Dir, "_ficha.html"), html, new UTF8Encoding(false));
                // The engine's user data folder lives under LocalApplicationData and is created
                // before the control receives it through CreationProperties.
                string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalmeRen", "VelbeLia", "webview");
                Directory.CreateDirectory(dataDir);

                _web = new WebView2
                {
                    Dock = DockStyle.Fill,
                    CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = dataDir }
                };
                // Subscribed before EnsureCoreWebView2Async so the completion event cannot be
                // missed.
                _web.CoreWebView2InitializationCompleted += (s, e) =>
                {
                    if (IsDisposed) return; // saiu enquanto o motor abria
                    // A failed initialization goes straight to the text fallback, using the
                    // exception message when there is one.
                    if (!e.IsSuccess) { Texto(e.InitializationException?.Message ?? "falha desconhecida"); return; }
                    try
                    {
                        var core = _web!.CoreWebView2;
                        // The mapping must exist before Navigate, or the request to the virtual
                        // host would not resolve to the catalog folder.
                        core.SetVirtualHostNameToFolderMapping(Host, _cat.Dir,
                            CoreWebView2HostResourceAccessKind.Allow);
                        // Dev tools, the status bar and the default context menu are turned off so
                        // the sheet behaves as a plain view.
                        core.Settings.AreDevToolsEnabled = false;
                        core.Settings.IsStatusBarEnabled = false;
                        core.Settings.AreDefaultContextMenusEnabled = false;

                        // Links externos abrem no navegador do Windows; a ficha
                        // só navega dentro do hostname virtual.
                        core.NavigationStarting += (a, b) =>
                        {
                            // Only URLs under the virtual host and about: pages load in place;
                            // every other navigation is cancelled and handed to Externo.
                            if (b.Uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase) ||
                                b.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
                            b.Cancel = true;
                            Externo(b.Uri);
                        };
                        // Marking the request handled stops the engine from opening its own
                        // window; the link goes to the system browser instead.
                        core.NewWindowRequested += (a, b) => { b.Handled = true; Externo(b.Uri); };
                        // Any completed navigation marks the sheet as shown and stops the watchdog
                        // before its 10 seconds run out.
                        core.NavigationCompleted += (a, b) => { _pronto = true; _vigia.Stop(); };
                        core.Navigate("https://" + Host + "/_ficha.html");
                    }
                    catch (Exception ex) { Texto(ex.Message); }
                };
                // The control is added to the body before initialization starts.
                _corpo.Controls.Add(_web);
                _vigia.Start();
                // Not awaited: the result arrives through CoreWebView2InitializationCompleted
                // above, and the watchdog covers the case where it never does.
                _web.EnsureCoreWebView2Async();
            }
            catch (Exception ex) { Texto(ex.Message); }
        }

        private static void Externo(string uri)
        {
            // Only http and https are handed to the shell; empty URIs and other schemes such as
            // mailto: or file: are ignored.
            if (string.IsNullOrEmpty(uri) ||
                !(uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                  uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))) return;
            // UseShellExecute lets Windows open the URL in the default browser; launch errors are
            // swallowed.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>Caminho antigo: o texto simples. Só quando o motor não sobe.</summary>
        private void Texto(string motivo)
        {
            if (IsDisposed) return; // fechada no meio da inicialização
            // Setting _pronto and stopping the timer keeps a later watchdog tick from running the
            // fallback a second time.
            _pronto = true;
            _vigia.Stop();
            Diag.M("Ficha do RS sem o WebView2: " + motivo);
            try
            {
                // The failed browser is removed and disposed so the text box fills the body alone.
                if (_web != null) { _corpo.Controls.Remove(_web); _web.Dispose(); _web = null; }
            }
            catch { }
            var txt = new System.Windows.Forms.TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 10.5f), BackColor = Color.White,
                Text = FichaRsHtml.Texto(_cat, _f, _mu, _prov).Replace("\n", "\r\n").Replace("\r\r\n", "\r\n")
            };
            _corpo.Controls.Add(txt);
        }
    }

    /// <summary>
    /// Escolha do formato espacial: grade de cartões com ícone, busca e seções
    /// por categoria. A lista fica só com os formatos que o ogrinfo conhece.
    /// </summary>
    public class FormatoForm : FormularioMetalico
    {
        /// <summary>
        /// The list after driver filtering; every search filters from here, never from the
        /// displayed cards.
        /// </summary>
        private readonly List<FormatoInfo> _fonte;
        /// <summary>
        /// Null until a card is clicked; the caller reads it after an OK result.
        /// </summary>
        public FormatoInfo Selecionado { get; private set; }

        private readonly Panel _conteudo = new();
        private readonly CampoTexto _busca = new(false);
        private readonly BotaoMetalico _ok = new();
        private readonly Label _contagem = new();
        /// <summary>
        /// Search debounce: Recarregar runs 180 ms after the last keystroke.
        /// </summary>
        private readonly System.Windows.Forms.Timer _debounce = new() { Interval = 180 };
        private readonly List<Cartao> _cartoes = new();

        public FormatoForm(bool importando)
            : base(importando ? "Abrir dados espaciais" : "Exportar dados espaciais",
                   importando ? "escolha o formato do arquivo a importar" : "escolha o formato de saída", 98)
        {
            // Copied into a new list so filtering never touches the catalog's own collection.
            var lista = new List<FormatoInfo>(importando ? CatalogoFormatos.ParaImportar : CatalogoFormatos.ParaExportar);
            try
            {
                // Mantém só os drivers que o ogrinfo listou. Sem o binário a
                // lista fica intacta: a checagem nunca vira uma fonte de erro.
                var reais = Core.Formatos.OgrExterno.ListarFormatos();
                // Driver names are compared case-insensitively; Item1 is the driver name and Item2
                // is the flag used to build the write set.
                var presentes = new HashSet<string>(System.Linq.Enumerable.Select(reais, d => d.Item1), StringComparer.OrdinalIgnoreCase);
                var grava = new HashSet<string>(
                    System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(reais, d => d.Item2), d => d.Item1),
                    StringComparer.OrdinalIgnoreCase);
                // Keeps the formats whose Driver appears in the listing; an exception anywhere in
                // this block leaves the full list.
                lista = new List<FormatoInfo>(System.Linq.Enumerable.Where(lista,
                    f => presentes.Contains(f.Driver) || grava.Contains(f.Driver)));
            }
            catch { }
            _fonte = lista;

            int topo = Cabecalho.Height;
            int ep;
            // The height of the label text decides where the search box sits, so the layout
            // follows the font metrics.
            using (var f = new Font("Segoe UI Semibold", 8.5f)) ep = TextRenderer.MeasureText("BUSCAR", f).Height;
            int yEti = topo + 12;
            int yCaixa = yEti + ep + 6;
            int yGrade = yCaixa + 36 + 12;
            // The client height leaves 380 px for the grid and 74 px for the footer below the
            // search box.
            ClientSize = new Size(780, yGrade + 380 + 74);
            int esq = 20, lar = 740;

            Controls.Add(Rotulo("Buscar", esq, yEti));
            _busca.SetBounds(esq, yCaixa, lar, 36);
            _busca.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Each keystroke restarts the timer, so typing quickly triggers a single rebuild.
            _busca.Caixa.TextChanged += (s, e) => { _debounce.Stop(); _debounce.Start(); };
            Controls.Add(_busca);
            // The tick stops the timer so each pause in typing rebuilds only once.
            _debounce.Tick += (s, e) => { _debounce.Stop(); Recarregar(); };

            // Grid height is ClientSize.Height - yGrade - 68 = 380 + 74 - 68 = 386 px.
            _conteudo.SetBounds(esq, yGrade, lar, ClientSize.Height - yGrade - 68);
            _conteudo.BackColor = Estilo.Painel;
            _conteudo.AutoScroll = true;
            _conteudo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            Controls.Add(_conteudo);

            _contagem.SetBounds(esq, ClientSize.Height - 52, 360, 22);
            _contagem.ForeColor = Estilo.TextoFraco;
            _contagem.BackColor = Color.Transparent;
            _contagem.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            Controls.Add(_contagem);

            var cancel = new BotaoMetalico { Text = "Cancelar", Size = new Size(120, 44) };
            cancel.UsarPrata();
            cancel.Location = new Point(ClientSize.Width - cancel.Width - esq, ClientSize.Height - 56);
            cancel.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            _ok.Text = importando ? "Abrir" : "Exportar";
            _ok.SetBounds(cancel.Left - 10 - 140, cancel.Top, 140, 44);
            _ok.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            _ok.Click += (s, e) => Confirmar();
            Controls.Add(_ok);
            // Escape triggers Cancelar and Enter triggers _ok.
            CancelButton = cancel;
            AcceptButton = _ok;

            // First fill with an empty search shows every format that survived the filter.
            Recarregar();
        }

        private static Label Rotulo(string t, int x, int y) => new()
        {
            Text = t.ToUpperInvariant(), Font = new Font("Segoe UI Semibold", 8.5f),
            ForeColor = Estilo.TextoFraco, BackColor = Color.Transparent,
            AutoSize = true, Location = new Point(x, y)
        };

        private void Recarregar()
        {
            // A null or blank term shows the whole list.
            string termo = (_busca.Caixa.Text ?? "").Trim();
            IEnumerable<FormatoInfo> vis = _fonte;
            if (termo.Length > 0)
                vis = _fonte.Where(f => Contem(f.Nome, termo) || Contem(f.Categoria, termo) ||
                    Contem(f.Descricao, termo) || Contem(f.Programa, termo) || f.Extensoes.Any(e => Contem(e, termo)));
            var lista = vis.ToList();

            // Old cards are dropped from both the panel and _cartoes so Selecionar only sees the
            // current ones.
            _conteudo.Controls.Clear();
            _cartoes.Clear();
            int larg = _conteudo.ClientSize.Width;
            // Each card is 172 px wide with a 14 px gap, a stride of 186; a width of 740 gives
            // (740 - 14) / 186 = 3 columns, and never fewer than 1.
            int cols = Math.Max(1, (larg - 14) / 186);
            int x0 = 14, y = 14;
            // Categories appear in the order of their first format in the list, each with an
            // orange heading.
            foreach (string grupo in lista.Select(f => f.Categoria).Distinct())
            {
                _conteudo.Controls.Add(new Label { Text = grupo.ToUpperInvariant(), ForeColor = Estilo.LaranjaClaro,
                    BackColor = Color.Transparent, Font = new Font("Segoe UI Semibold", 9f), AutoSize = true,
                    Location = new Point(x0, y) });
                y += 26;
                int c = 0, x = x0;
                foreach (var f in lista.Where(z => z.Categoria == grupo))
                {
                    var card = new Cartao(f) { Location = new Point(x, y), Size = new Size(172, 196) };
                    card.Click += (s, e) => Selecionar((Cartao)s);
                    card.DoubleClick += (s, e) => { Selecionar((Cartao)s); Confirmar(); };
                    _conteudo.Controls.Add(card);
                    _cartoes.Add(card);
                    // After cols cards the row wraps to x0 and moves 210 px down (196 card + 14
                    // gap).
                    if (++c >= cols) { c = 0; x = x0; y += 210; }
                    else x += 186;
                }
                // A partly filled last row still needs its height before the next heading.
                if (c != 0) y += 210;
                y += 6;
            }
            _contagem.Text = $"{lista.Count} formato(s) disponível(is)";
            // Selecionado keeps its value across rebuilds, so the button state follows it even
            // though the new cards start unhighlighted.
            AtualizarBotao();
        }

        /// <summary>
        /// A null field counts as empty; the match is ordinal and ignores case.
        /// </summary>
        private static bool Contem(string s, string t) => (s ?? "").IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;

        private void Selecionar(Cartao c)
        {
            // Only the clicked card is highlighted; every other card is cleared and repainted.
            foreach (var k in _cartoes) k.Selecionado = k == c;
            Selecionado = c.Fonte;
            AtualizarBotao();
        }

        private void AtualizarBotao() => _ok.Enabled = Selecionado != null;

        private void Confirmar()
        {
            // Enter or a double-click with nothing selected does nothing.
            if (Selecionado == null) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>Um cartão do catálogo: ícone + nome + extensões + descrição + programa.</summary>
        private class Cartao : Control
        {
            /// <summary>
            /// Null when Estilo has no image for the format; OnPaint then draws the Selo text
            /// instead.
            /// </summary>
            private readonly Image? _icone;
            private bool _sel;
            public FormatoInfo Fonte { get; }
            /// <summary>
            /// The setter invalidates so the border repaints with the new state.
            /// </summary>
            public bool Selecionado { get => _sel; set { _sel = value; Invalidate(); } }

            public Cartao(FormatoInfo f)
            {
                Fonte = f;
                Text = AccessibleName = f.Nome;
                _icone = Estilo.Imagem(f.IconeArquivo);
                // Fully user-painted and double-buffered, and redrawn on resize, which avoids
                // flicker when the grid is rebuilt.
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
                Cursor = Cursors.Hand;
                BackColor = Estilo.Painel;
            }

            protected override void OnParentChanged(EventArgs e)
            {
                base.OnParentChanged(e);
                // The background is taken from the parent through Estilo.FundoDe so the corners
                // outside the rounded shape blend with the panel.
                BackColor = Estilo.FundoDe(this);
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                // Fills the background itself instead of the default painting, in the same color
                // used by OnPaint.
                using (var b = new SolidBrush(BackColor)) e.Graphics.FillRectangle(b, ClientRectangle);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                using (var b = new SolidBrush(BackColor)) g.FillRectangle(b, ClientRectangle);
                var r = new Rectangle(0, 0, Width - 1, Height - 1);
                // Rounded card with an 11 px radius and a vertical gradient from FundoClaro to
                // AzulEscuro.
                using (var p = Estilo.Arredondado(r, 11))
                using (var fb = new System.Drawing.Drawing2D.LinearGradientBrush(r, Estilo.FundoClaro, Estilo.AzulEscuro, 90f))
                    g.FillPath(fb, p);
                // A 74 px icon centered at the top; below it come the name at y 90, extensions at
                // 108, up to 30 px of description at 126, and the program 24 px above the bottom
                // edge.
                if (_icone != null) g.DrawImage(_icone, new Rectangle((Width - 74) / 2, 10, 74, 74));
                else TextRenderer.DrawText(g, Fonte.Selo, new Font("Segoe UI Semibold", 14f),
                    new Rectangle(0, 20, Width, 54), Estilo.Texto, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, Fonte.Nome, new Font("Segoe UI Semibold", 9.25f),
                    new Rectangle(6, 90, Width - 12, 20), Estilo.Texto,
                    TextFormatFlags.Top | TextFormatFlags.HorizontalCenter | TextFormatFlags.WordEllipsis);
                TextRenderer.DrawText(g, string.Join(" ", Fonte.Extensoes), new Font("Segoe UI", 7.75f),
                    new Rectangle(6, 108, Width - 12, 16), Estilo.LaranjaClaro,
                    TextFormatFlags.Top | TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, Fonte.Descricao, new Font("Segoe UI", 7.75f),
                    new Rectangle(8, 126, Width - 16, 30), Estilo.TextoFraco,
                    TextFormatFlags.Top | TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(g, Fonte.Programa, new Font("Segoe UI", 7.25f),
                    new Rectangle(8, Height - 24, Width - 16, 16), Estilo.Prata,
                    TextFormatFlags.Top | TextFormatFlags.HorizontalCenter | TextFormatFlags.WordEllipsis);
                // A selected card gets a 2.4 px orange border; the others get a thin translucent
                // black one.
                using (var p = Estilo.Arredondado(r, 11))
                using (var pen = new Pen(_sel ? Estilo.LaranjaClaro : Color.FromArgb(90, 0, 0, 0), _sel ? 2.4f : 1f))
                    g.DrawPath(pen, p);
            }
        }
    }
}
