using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Paleta do Geoportal. Hospeda o visualizador do portal dentro do ZWCAD,
    /// numa janela que o usuário mantém do lado enquanto trabalha.
    ///
    /// Usa o WebView2 (runtime do Microsoft Edge). Se por algum motivo ele não
    /// estiver presente, mostramos um aviso que abre o portal no navegador padrão.
    ///
    /// O mesmo formulário serve para várias páginas: Mostrar() reusa a janela
    /// já aberta em vez de abrir uma nova a cada clique do menu.
    /// </summary>
    public class GeoportalPalette : Form
    {
        /// <summary>
        /// Single open instance shared by every Mostrar call; cleared in OnFormClosed only when it
        /// still points to this form, so a newer window is never dropped.
        /// </summary>
        private static GeoportalPalette? _aberta;

        private WebView2? _navegador;
        private string _url;
        private bool _pronto;
        private readonly Label _aviso = new Label();
        private readonly System.Windows.Forms.Timer _vigia = new System.Windows.Forms.Timer { Interval = 20000 };

        // Reaproveita a janela aberta em vez de abrir outra a cada clique.
        public static void Mostrar(string url)
        {
            // IsDisposed is checked because a closed form may still be referenced here; navigating
            // or activating a disposed form would throw.
            if (_aberta != null && !_aberta.IsDisposed)
            {
                // Navegar stores the URL, so one passed while WebView2 is still initializing is
                // the one loaded when it is ready (and the one the fallback link opens).
                _aberta.Navegar(url);
                _aberta.BringToFront();
                _aberta.Activate();
                return;
            }
            _aberta = new GeoportalPalette(url);
            _aberta.Show();   // não-modal: o ZWCAD continua utilizável
        }

        private GeoportalPalette(string url)
        {
            _url = url;
            Text = "GeoMunicípios — geoportal";
            StartPosition = FormStartPosition.Manual;
            Size = new System.Drawing.Size(820, 760);
            MinimumSize = new System.Drawing.Size(420, 320);
            BackColor = Estilo.Fundo;
            ShowInTaskbar = false;

            // Encostada à direita da área de trabalho.
            var wa = Screen.PrimaryScreen!.WorkingArea;
            Location = new System.Drawing.Point(wa.Right - Width - 20, wa.Top + 110);

            _aviso.Dock = DockStyle.Fill;
            _aviso.ForeColor = Estilo.Texto;
            _aviso.BackColor = Estilo.Fundo;
            _aviso.Font = new System.Drawing.Font("Segoe UI", 10f);
            _aviso.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            _aviso.Padding = new Padding(28);
            _aviso.Text = "Abrindo o geoportal...";
            Controls.Add(_aviso);

            // Watchdog that fires once: if initialization has neither succeeded nor reported
            // failure within 20 s, the fallback message is shown. It stops itself so the message
            // is not repeated.
            _vigia.Tick += (s, e) => { _vigia.Stop(); if (!_pronto) MostrarFalha("O motor do WebView2 não respondeu."); };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The browser starts in OnShown rather than in the constructor, so the window and its
            // "opening" message are visible before the WebView2 work begins.
            IniciarNavegador();
        }

        private void IniciarNavegador()
        {
            try
            {
                // O WebView2 grava um perfil; precisa de uma pasta com escrita.
                var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                         "GalmeRen", "VelbeLia", "webview");
                Directory.CreateDirectory(pasta);

                _navegador = new WebView2
                {
                    Dock = DockStyle.Fill,
                    CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = pasta }
                };
                _navegador.CoreWebView2InitializationCompleted += AoInicializar;
                Controls.Add(_navegador);
                _navegador.BringToFront();
                // The notice stays on top of the docked browser until AoInicializar hides it, so a
                // blank browser surface is never shown while loading.
                _aviso.BringToFront();

                // A inicialização só reporta erro depois; se não ficar pronto em
                // 20 s, mostramos a causa.
                _vigia.Start();

                // The task is discarded on purpose: success or failure arrives through
                // CoreWebView2InitializationCompleted, and the catch below only sees synchronous
                // exceptions.
                _ = _navegador.EnsureCoreWebView2Async();
            }
            catch (Exception ex)
            {
                MostrarFalha(ex.Message);
            }
        }

        private void AoInicializar(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // Stopped first so a late watchdog tick cannot replace the page with a failure message
            // after initialization has finished.
            _vigia.Stop();
            if (!e.IsSuccess)
            {
                MostrarFalha(e.InitializationException?.Message ?? "falha desconhecida");
                return;
            }
            _pronto = true;
            _aviso.Visible = false;
            // _navegador cannot be null here, because this handler is only attached to the
            // instance created in IniciarNavegador.
            try { _navegador!.CoreWebView2.Navigate(_url); }
            catch (Exception ex) { MostrarFalha(ex.Message); }
        }

        private void MostrarFalha(string motivo)
        {
            // Cleared so Navegar and Executar do nothing once the browser is gone; they test
            // _pronto, not just whether _navegador is null.
            _pronto = false;
            if (_navegador != null)
            {
                Controls.Remove(_navegador);
                try { _navegador.Dispose(); } catch { }
                _navegador = null;
            }
            _aviso.Visible = true;
            _aviso.BringToFront();
            _aviso.Text = "Não consegui abrir o visualizador aqui dentro.\n\n"
                        + motivo + "\n\n"
                        + "Costuma ser a ausência do runtime do WebView2 (Microsoft Edge).\n\n"
                        + "Clique aqui para abrir o geoportal no navegador padrão.";
            _aviso.Cursor = Cursors.Hand;
            // Removing before adding keeps exactly one handler when MostrarFalha runs more than
            // once, for example watchdog first and then a failed initialization.
            _aviso.Click -= AbrirNoNavegador;
            _aviso.Click += AbrirNoNavegador;
        }

        private void AbrirNoNavegador(object? sender, EventArgs e)
        {
            // Opens the last URL passed to Navegar (or the one this window was created with).
            // UseShellExecute hands the URL to the default browser.
            try { Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>Carrega uma outra página na mesma janela.</summary>
        public void Navegar(string url)
        {
            _url = url;
            try { if (_pronto) _navegador?.CoreWebView2?.Navigate(url); }
            catch { }
        }

        /// <summary>Executa um script na página carregada.</summary>
        public void Executar(string script)
        {
            // Fire-and-forget: the script's result and any asynchronous error are not observed.
            try { if (_pronto) _navegador?.CoreWebView2?.ExecuteScriptAsync(script); }
            catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            _vigia.Stop();
            _vigia.Dispose();
            // Only this window clears the static; a newer window that replaced it stays
            // registered.
            if (ReferenceEquals(_aberta, this)) _aberta = null;
        }
    }
}
