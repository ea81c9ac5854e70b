/*
 * Shows a species sheet in a dialog, preferably as HTML in a WebView2 and otherwise as plain text.
 * On Shown, Abrir builds the HTML with FichaRsHtml.Html, writes it into the catalog folder and
 * starts the WebView2; the completion callback maps the virtual host onto that folder, so the
 * sheet and its images load from one origin, and then navigates to it. Url is handed to the HTML
 * builder to turn each relative link into a local or portal address. The _pronto flag and the
 * _vigia timer are shared by the callbacks: any failure, or ten seconds without a finished
 * navigation, ends in Texto, which swaps the browser for a read-only text box. The insert button
 * closes with OK; the close button and Escape close with Cancel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using GalmeRen.VelbeLia.Core.Vegetacao;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Ficha botânica da espécie no estilo das telas de entrada. Renderiza o HTML da ficha com
    /// o WebView2, carregado por host virtual mapeado na pasta do catálogo: a ficha e as imagens
    /// ficam num caminho só. `podeInserir` controla se há a ação de inserir no desenho.
    /// </summary>
    public class FichaRsForm : FormularioMetalico
    {
        /// <summary>
        /// The same name feeds the folder mapping, the URLs built by Url and Abrir, and the
        /// NavigationStarting filter, so all of them must stay in step.
        /// </summary>
        const string Host = "gmrs.local";

        readonly CatalogoRs _cat;
        readonly FichaRs _f;
        readonly MunicipioRs _mu;
        readonly bool _prov;
        readonly string _portal;

        readonly Panel _corpo = new Panel();
        WebView2 _web;
        /// <summary>
        /// Set when navigation completes or the text fallback is shown, so a later watchdog tick
        /// does not replace a working view.
        /// </summary>
        bool _pronto;
        /// <summary>
        /// Watchdog started just before WebView2 initialization; if nothing marks the view ready
        /// within 10 s, it switches to the text fallback.
        /// </summary>
        readonly Timer _vigia = new Timer { Interval = 10000 };

        public FichaRsForm(CatalogoRs cat, FichaRs f, MunicipioRs mu, bool provisorio,
                           string portal, bool podeInserir)
            : base(f.NomeComum, f.Binomial +
                   (mu != null ? " · aderência em " + mu.Nome : ""), 84)
        {
            _cat = cat; _f = f; _mu = mu; _prov = provisorio;
            // A null portal becomes empty, and trailing slashes are trimmed so the "/vegetacao/"
            // join yields exactly one slash.
            _portal = (portal ?? "").TrimEnd('/');

            ClientSize = new Size(860, 780);

            int y = Cabecalho.Height + 8;
            // The panel runs from below the header to 64 px above the bottom, leaving room for the
            // 42 px buttons placed at Height - 54.
            _corpo.SetBounds(12, y, ClientSize.Width - 24, ClientSize.Height - y - 64);
            _corpo.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _corpo.BackColor = Color.White;
            Controls.Add(_corpo);

            var bInserir = new BotaoMetalico { Text = "Inserir no desenho" };
            bInserir.SetBounds(12, ClientSize.Height - 54, 220, 42);
            bInserir.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            bInserir.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            // The button is always built but hidden when insertion is not allowed, so the dialog
            // can then only end with Cancel.
            bInserir.Visible = podeInserir;

            var bFechar = new BotaoMetalico { Text = "Fechar" };
            bFechar.SetBounds(ClientSize.Width - 152, ClientSize.Height - 54, 140, 42);
            bFechar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            bFechar.UsarPrata();
            bFechar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(bInserir); Controls.Add(bFechar);

            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };

            // The timer is stopped before the check, so one start produces at most one fallback.
            _vigia.Tick += (s, e) => { _vigia.Stop(); if (!_pronto) Texto("o WebView2 não respondeu"); };
            // Errors from disposing the browser are swallowed so closing the form cannot fail on
            // them.
            FormClosed += (s, e) => { _vigia.Stop(); try { _web?.Dispose(); } catch { } };
            Shown += (s, e) => Abrir();
        }

        // Link relativo: arquivo já presente no catálogo local é servido pelo host virtual;
        // o ausente vai ao portal.
        string Url(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return "";
            if (!File.Exists(_cat.ArquivoLocal(rel))) return _portal + "/vegetacao/" + rel;
            return "https://" + Host + "/" + rel.Split('?')[0];
        }

        void Abrir()
        {
            try
            {
                // Url goes in as a delegate, so every link in the sheet is resolved against the
                // local catalog at build time.
                string html = FichaRsHtml.Html(_cat, _f, _mu, _prov, Url);

                // Na pasta do catálogo, ao lado das imagens, para o mapeamento de host servir
                // a ficha e as imagens juntas.
                File.WriteAllText(Path.Combine(_cat.Dir, "_ficha.html"), html,
                                  new UTF8Encoding(false));

                string ud = Path.Combine(Environment.GetFolderPath(
                                Environment.SpecialFolder.LocalApplicationData),
                                "GalmeRen", "VelbeLia", "webview");
                Directory.CreateDirectory(ud);

                _web = new WebView2 { Dock = DockStyle.Fill,
                                      CreationProperties = new CoreWebView2CreationProperties
                                      { UserDataFolder = ud } };
                _web.CoreWebView2InitializationCompleted += (s, init) =>
                {
                    // The form may be closed before initialization finishes; nothing is touched
                    // then.
                    if (IsDisposed) return;
                    if (!init.IsSuccess)
                    {
                        Texto(init.InitializationException?.Message ?? "falha desconhecida");
                        return;
                    }
                    try
                    {
                        var view = _web.CoreWebView2;
                        // The mapping must exist before Navigate, or the virtual host would not
                        // resolve.
                        view.SetVirtualHostNameToFolderMapping(
                            Host, _cat.Dir, CoreWebView2HostResourceAccessKind.Allow);
                        view.Settings.AreDevToolsEnabled = false;
                        view.Settings.IsStatusBarEnabled = false;
                        view.Settings.AreDefaultContextMenusEnabled = false;

                        // Links externos abrem no navegador; a ficha em si segue no host virtual.
                        view.NavigationStarting += (a, b) =>
                        {
                            // Only pages on the virtual host and about: URIs load inside the view;
                            // everything else is cancelled and handed to Externo, which drops
                            // non-http(s) schemes.
                            if (b.Uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase)
                                || b.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                                return;
                            b.Cancel = true;
                            Externo(b.Uri);
                        };
                        // New-window requests are always handled here, so the view never opens a
                        // window of its own.
                        view.NewWindowRequested += (a, b) => { b.Handled = true; Externo(b.Uri); };
                        view.NavigationCompleted += (a, b) => { _pronto = true; _vigia.Stop(); };

                        view.Navigate("https://" + Host + "/_ficha.html");
                    }
                    catch (Exception ex) { Texto(ex.Message); }
                };
                // Filho do painel branco, no mesmo fundo da tela.
                _corpo.Controls.Add(_web);
                // Started before the asynchronous initialization so that a stalled initialization
                // also falls back to text.
                _vigia.Start();
                // Not awaited: the result arrives through CoreWebView2InitializationCompleted
                // above.
                _web.EnsureCoreWebView2Async();
            }
            catch (Exception ex) { Texto(ex.Message); }
        }

        // Só links http(s) vão ao navegador.
        static void Externo(string uri)
        {
            if (string.IsNullOrEmpty(uri)) return;
            if (!(uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                 || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri)
                                                    { UseShellExecute = true }); }
            catch { }
        }

        // Cai de pé sem o runtime do WebView2: a ficha em texto corrido, com o motivo no
        // registro de diagnóstico.
        void Texto(string motivo)
        {
            if (IsDisposed) return;
            // Marks the form ready and stops the watchdog, so no later tick repeats the fallback.
            _pronto = true; _vigia.Stop();
            Diag.M("Ficha do RS sem o WebView2: " + motivo);
            try
            {
                // The browser is removed before the text box is added, so the fill-docked box gets
                // the whole panel.
                if (_web != null) { _corpo.Controls.Remove(_web); _web.Dispose(); _web = null; }
            }
            catch { }

            var caixa = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 10.5f), BackColor = Color.White,
                Text = FichaRsHtml.Texto(_cat, _f, _mu, _prov).Replace("\n", "\r\n")
                                                              .Replace("\r\r\n", "\r\n")
            };
            _corpo.Controls.Add(caixa);
        }
    }
}
