/*
 * Hosts a WebView2 in a floating form for web-based viewers. Subclasses supply the title, the
 * loading text, what to load once the engine is ready and how to handle incoming messages.
 * MostrarNoCad shows the form owned by the process main window, and OnShown then creates the
 * browser while a 25-second timer shows a failure text if initialization has not completed. Once
 * ready, JSON messages from the page are parsed and dispatched by their "tipo" field, and Enviar
 * posts JSON back only while Pronto is true.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>Janela flutuante com o motor embutido (WebView2) para os visualizadores web.
    /// Mostra um aviso enquanto o motor abre e explica a falha quando ele não sobe.</summary>
    internal abstract class PaletaWebBase : Form
    {
        protected WebView2 Navegador;
        protected bool Pronto;
        protected readonly Label Aviso = new Label();
        /// <summary>
        /// The timer fires once, since its Tick handler stops it before checking Pronto.
        /// </summary>
        private readonly System.Windows.Forms.Timer _vigia = new System.Windows.Forms.Timer { Interval = 25000 };

        protected PaletaWebBase(Size tamanho, Size minimo)
        {
            // These abstract members run inside the base constructor, before any subclass
            // constructor body, so overrides must not depend on subclass fields.
            Text = TituloJanela;
            StartPosition = FormStartPosition.Manual;
            Size = tamanho;
            MinimumSize = minimo;
            BackColor = Estilo.Fundo;
            ShowInTaskbar = false;
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Places the window 60 px in from the left and bottom edges of the primary screen's
            // working area.
            Location = new Point(wa.Left + 60, wa.Bottom - tamanho.Height - 60);

            Aviso.Dock = DockStyle.Fill;
            Aviso.ForeColor = Estilo.Texto;
            Aviso.BackColor = Estilo.Fundo;
            Aviso.Font = new Font("Segoe UI", 10f);
            Aviso.TextAlign = ContentAlignment.MiddleCenter;
            Aviso.Padding = new Padding(28);
            Controls.Add(Aviso);

            _vigia.Tick += (s, e) => { _vigia.Stop(); if (!Pronto) MostrarFalha("O motor do WebView2 não respondeu."); };
        }

        protected abstract string TituloJanela { get; }
        protected abstract string TextoAbrindo { get; }
        protected abstract void AoMotorPronto(CoreWebView2 core);
        protected virtual void AoReceberMensagem(JObject j, string tipo) { }

        public void MostrarNoCad()
        {
            Aviso.Text = TextoAbrindo;
            try
            {
                // Making the CAD main window the owner keeps the palette above it; if that fails,
                // the form is shown without an owner.
                Show(new JanelaCad());
            }
            catch { Show(); }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            IniciarNavegador();
        }

        private void IniciarNavegador()
        {
            try
            {
                // Every palette shares this one user-data folder under LocalApplicationData.
                string dados = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalmeRen", "VelbeLia", "webview");
                Directory.CreateDirectory(dados);
                Navegador = new WebView2 {
                    Dock = DockStyle.Fill,
                    CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = dados }
                };
                Navegador.CoreWebView2InitializationCompleted += AoInicializar;
                Controls.Add(Navegador);
                Navegador.BringToFront();
                // The notice is kept above the browser until AoInicializar hides it.
                Aviso.BringToFront();
                _vigia.Start();
                // Not awaited: success or failure arrives through the
                // CoreWebView2InitializationCompleted event.
                Navegador.EnsureCoreWebView2Async();
            }
            catch (Exception ex) { MostrarFalha(ex.Message); }
        }

        private void AoInicializar(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            _vigia.Stop();
            if (!e.IsSuccess) { MostrarFalha(e.InitializationException?.Message ?? "falha desconhecida"); return; }
            try
            {
                var core = Navegador.CoreWebView2;
                core.WebMessageReceived += (s, a) =>
                {
                    string raw;
                    // Reads the message as a string first and falls back to its JSON form; if both
                    // fail, the message is dropped.
                    try { raw = a.TryGetWebMessageAsString(); }
                    catch { try { raw = a.WebMessageAsJson; } catch { return; } }
                    if (string.IsNullOrEmpty(raw)) return;
                    JObject j = null;
                    try { j = JObject.Parse(raw); } catch { }
                    if (j == null) return;
                    // A missing "tipo" is passed as "", and exceptions thrown by subclass handlers
                    // are swallowed.
                    try { AoReceberMensagem(j, j["tipo"]?.ToString() ?? ""); } catch { }
                };
                // Pronto is set before AoMotorPronto runs, so Enviar already works inside it.
                Pronto = true;
                Aviso.Visible = false;
                AoMotorPronto(core);
            }
            catch (Exception ex) { MostrarFalha(ex.Message); }
        }

        protected void Enviar(string json)
        {
            // Messages sent before the engine is ready, or after a failure, are silently dropped.
            try { if (Pronto && Navegador?.CoreWebView2 != null) Navegador.CoreWebView2.PostWebMessageAsJson(json); } catch { }
        }

        protected virtual void MostrarFalha(string motivo)
        {
            Pronto = false;
            // Removes and disposes the browser; with Pronto false, later Enviar calls do nothing.
            if (Navegador != null) { Controls.Remove(Navegador); try { Navegador.Dispose(); } catch { } Navegador = null; }
            Aviso.Visible = true;
            Aviso.BringToFront();
            Aviso.Text = "Não consegui abrir o visualizador aqui dentro.\n\n" + motivo +
                "\n\nCostuma ser a ausência do runtime do WebView2 (Microsoft Edge).";
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            _vigia.Stop();
            _vigia.Dispose();
        }
    }

    /// <summary>
    /// Owner wrapper around the current process's main window handle, or IntPtr.Zero when it cannot
    /// be read.
    /// </summary>
    internal sealed class JanelaCad : System.Windows.Forms.IWin32Window
    {
        public IntPtr Handle { get; }
        public JanelaCad()
        {
            try { Handle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; }
            catch { Handle = IntPtr.Zero; }
        }
    }
}
