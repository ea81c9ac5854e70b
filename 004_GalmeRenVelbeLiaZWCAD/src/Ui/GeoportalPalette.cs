/*
 * Shows the geoportal page in one floating, reused window with no taskbar icon. Mostrar either
 * points the open instance at a new URL or creates and shows a new one, kept in a static field
 * that is cleared when the window closes. Once the window is on screen, a WebView2 with its own
 * profile folder starts asynchronously while a label covers it. A 20-second watchdog and the
 * initialization callback both send failures to MostrarFalha, which removes the browser and turns
 * the label into a link that opens the URL in the default browser.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Geoportal em janela flutuante, sem ícone na barra de tarefas.
    /// Usa o WebView2 direto e reusa a mesma instância entre seleções.
    /// Se o WebView2 não estiver disponível, oferece abrir no navegador padrão.
    /// </summary>
    public class GeoportalPalette : Form
    {
        /// <summary>
        /// The single live window; Mostrar also checks IsDisposed, so a disposed instance left here
        /// is replaced rather than reused.
        /// </summary>
        private static GeoportalPalette _aberta;
        private WebView2 _navegador;
        private string _url;
        private readonly Label _aviso = new Label();
        /// <summary>
        /// Set only after a successful initialization and reset by MostrarFalha; Navegar and
        /// Executar touch the browser only while it is true.
        /// </summary>
        private bool _pronto;

        public static void Mostrar(string url)
        {
            if (_aberta != null && !_aberta.IsDisposed)
            {
                // Navegar stores the URL even before initialization succeeds, so a URL passed while
                // the engine is still starting or has failed is used on load or by the browser fallback.
                _aberta.Navegar(url); _aberta.BringToFront(); _aberta.Activate();
                return;
            }
            _aberta = new GeoportalPalette(url);
            _aberta.Show();
        }

        /// <summary>
        /// Watchdog, started just before the asynchronous engine start and stopped by
        /// AoInicializar; if 20 s pass first, its tick reports a failure unless the browser is
        /// already ready.
        /// </summary>
        private readonly Timer _vigia = new Timer { Interval = 20000 };

        private GeoportalPalette(string url)
        {
            _url = url;
            Text = "GeoMunicípios — geoportal";
            StartPosition = FormStartPosition.Manual;
            Size = new Size(820, 760);
            MinimumSize = new Size(420, 320);
            BackColor = Estilo.Fundo;
            ShowInTaskbar = false;
            var tela = Screen.PrimaryScreen.WorkingArea;
            // Places the window near the top-right of the primary screen, e.g. a working area from
            // 0 to 1920 gives X = 1920 − 820 − 20 = 1080 and Y = Top + 110.
            Location = new Point(tela.Right - Width - 20, tela.Top + 110);

            _aviso.Dock = DockStyle.Fill;
            _aviso.ForeColor = Estilo.Texto;
            _aviso.BackColor = Estilo.Fundo;
            _aviso.Font = new Font("Segoe UI", 10f);
            _aviso.TextAlign = ContentAlignment.MiddleCenter;
            _aviso.Padding = new Padding(28);
            _aviso.Text = "Abrindo o geoportal...";
            Controls.Add(_aviso);

            _vigia.Tick += (s, e) =>
            {
                // Stopping first makes the watchdog fire only once.
                _vigia.Stop();
                if (!_pronto) MostrarFalha("O motor do WebView2 não respondeu.");
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting here rather than in the constructor puts the window and its waiting text on
            // screen while the engine loads.
            IniciarNavegador();
        }

        private void IniciarNavegador()
        {
            try
            {
                // Every window uses this same profile folder under local application data, so
                // browser data is kept from one opening to the next.
                var perfil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "GalmeRen", "VelbeLia", "webview");
                Directory.CreateDirectory(perfil);

                _navegador = new WebView2
                {
                    Dock = DockStyle.Fill,
                    CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = perfil }
                };
                _navegador.CoreWebView2InitializationCompleted += AoInicializar;
                Controls.Add(_navegador);
                _navegador.BringToFront();
                // The label goes back on top so it keeps hiding the empty browser until
                // AoInicializar hides it.
                _aviso.BringToFront();

                _vigia.Start();
                // The task is not awaited: the outcome arrives through AoInicializar, and the
                // catch below only sees exceptions thrown synchronously during setup.
                _ = _navegador.EnsureCoreWebView2Async();
            }
            catch (Exception ex)
            {
                MostrarFalha(ex.Message);
            }
        }

        private void AoInicializar(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            _vigia.Stop();
            if (!e.IsSuccess)
            {
                MostrarFalha(e.InitializationException?.Message ?? "falha desconhecida");
                return;
            }
            _pronto = true;
            _aviso.Visible = false;
            // Reads _url at this moment, so a URL stored by Navegar while the engine was starting
            // is the one that loads.
            try { _navegador.CoreWebView2.Navigate(_url); } catch (Exception ex) { MostrarFalha(ex.Message); }
        }

        private void MostrarFalha(string motivo)
        {
            // Clearing the flag first keeps Navegar and Executar away from a browser that is being
            // removed.
            _pronto = false;
            if (_navegador != null)
            {
                Controls.Remove(_navegador);
                try { _navegador.Dispose(); } catch { }
                _navegador = null;
            }
            _aviso.Visible = true;
            _aviso.BringToFront();
            _aviso.Text = "Não consegui abrir o visualizador aqui dentro.\n\n" + motivo +
                          "\n\nCostuma ser a ausência do runtime do WebView2 (Microsoft Edge).\n\n" +
                          "Clique aqui para abrir o geoportal no navegador padrão.";
            _aviso.Cursor = Cursors.Hand;
            // Detaching before attaching leaves exactly one handler when failures repeat, so one
            // click opens one tab.
            _aviso.Click -= AbrirNoNavegador;
            _aviso.Click += AbrirNoNavegador;
        }

        private void AbrirNoNavegador(object sender, EventArgs e)
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default browser;
            // any failure is ignored and the label stays as it is.
            try { Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true }); } catch { }
        }

        /// <summary>Navega para uma nova URL (reuso entre seleções). Se não estiver pronto, guarda a URL para depois.</summary>
        public void Navegar(string url)
        {
            _url = url;
            try { if (_pronto && _navegador?.CoreWebView2 != null) _navegador.CoreWebView2.Navigate(url); } catch { }
        }

        /// <summary>Executa JavaScript na página.</summary>
        public void Executar(string script)
        {
            // The returned task is discarded, so callers get neither the script's result nor its
            // errors; scripts sent before the page is ready are dropped, whereas Navegar keeps its
            // URL.
            try { if (_pronto && _navegador?.CoreWebView2 != null) _navegador.CoreWebView2.ExecuteScriptAsync(script); } catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            _vigia.Stop(); _vigia.Dispose();
            // Cleared only if this window is still the registered one, so the next Mostrar builds
            // a fresh window.
            if (_aberta == this) _aberta = null;
        }
    }
}
