/*
 * Hosts a WebView2 page inside a floating tool window, with a centred notice label that covers the
 * area until the browser engine is ready or has failed. MostrarNoCad sets the loading text and
 * shows the form. OnShown then runs IniciarNavegador, which creates the control with a per-user
 * data folder, starts a 25-second watchdog and requests the core. AoInicializar stops the
 * watchdog, hooks page messages into AoReceberMensagem, sets Pronto, hides the notice and hands
 * the core to the subclass. Pronto gates Enviar, and MostrarFalha clears it, drops the control and
 * shows the reason in the notice.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui;

/// <summary>
/// Janela flutuante base com WebView2 (integração controlada).
/// O controle é criado dentro da janela e a inicialização só começa depois que ela aparece.
/// </summary>
internal abstract class PaletaWebBase : Form
{
    protected WebView2 Navegador;
    protected bool Pronto;
    protected readonly Label Aviso = new();
    /// <summary>
    /// One-shot watchdog, because its tick stops it at once. If the engine has not become ready 25
    /// s after start, the window switches to the failure message.
    /// </summary>
    private readonly System.Windows.Forms.Timer _vigia = new() { Interval = 25000 };

    protected abstract string TituloJanela { get; }
    protected abstract string TextoAbrindo { get; }

    protected abstract void AoMotorPronto(CoreWebView2 core);

    /// <summary>Mensagens recebidas da página (a página usa window.chrome.webview.postMessage).</summary>
    protected virtual void AoReceberMensagem(JObject j, string tipo) { }

    protected PaletaWebBase(Size tamanho, Size minimo)
    {
        Text = TituloJanela;
        StartPosition = FormStartPosition.Manual;
        Size = tamanho;
        MinimumSize = minimo;
        BackColor = Estilo.Fundo;
        ShowInTaskbar = false;

        var area = Screen.PrimaryScreen.WorkingArea;
        // Anchors the window 60 px in from the bottom-left of the primary working area. For
        // example, with a working-area bottom of 1040 and a height of 500, the top edge lands at
        // 480.
        Location = new Point(area.Left + 60, area.Bottom - tamanho.Height - 60);

        Aviso.Dock = DockStyle.Fill;
        Aviso.ForeColor = Estilo.Texto;
        Aviso.BackColor = Estilo.Fundo;
        Aviso.Font = new Font("Segoe UI", 10f);
        Aviso.TextAlign = ContentAlignment.MiddleCenter;
        Aviso.Padding = new Padding(28);
        Controls.Add(Aviso);

        _vigia.Tick += delegate
        {
            _vigia.Stop();
            if (!Pronto) MostrarFalha("O motor do WebView2 não respondeu.");
        };
    }

    /// <summary>Mostra a janela travada por cima do AutoCAD/ZWCAD e dispara o navegador.</summary>
    public void MostrarNoCad()
    {
        Aviso.Text = TextoAbrindo;
        // If showing with a JanelaCad owner throws, the form is still shown, without an owner.
        try { Show(new JanelaCad()); }
        catch { Show(); }
    }

    protected override void OnShown(System.EventArgs e)
    {
        base.OnShown(e);
        // Browser creation waits until the form is on screen, which is the order the class summary
        // requires.
        IniciarNavegador();
    }

    private void IniciarNavegador()
    {
        try
        {
            // Pasta de dados do usuário: gravável, persiste o ambiente WebView2 entre aberturas.
            string pastaDados = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalmeRen", "VelbeLia", "webview");
            System.IO.Directory.CreateDirectory(pastaDados);

            Navegador = new WebView2
            {
                Dock = DockStyle.Fill,
                CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = pastaDados },
            };
            // The handler is attached before EnsureCoreWebView2Async, so the completion event
            // cannot be missed.
            Navegador.CoreWebView2InitializationCompleted += AoInicializar;
            Controls.Add(Navegador);
            Navegador.BringToFront();
            // The notice is kept above the browser so the blank control stays hidden until
            // AoInicializar makes the notice invisible.
            Aviso.BringToFront();

            _vigia.Start();
            // The call is not awaited, and its outcome arrives only through
            // CoreWebView2InitializationCompleted. If that event never comes, the watchdog reports
            // the failure.
            Navegador.EnsureCoreWebView2Async();
        }
        catch (Exception ex)
        {
            MostrarFalha(ex.Message);
        }
    }

    private void AoInicializar(object sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        // The watchdog is stopped first, so a late tick cannot replace the outcome handled here.
        _vigia.Stop();
        if (!e.IsSuccess)
        {
            MostrarFalha(e.InitializationException?.Message ?? "falha desconhecida");
            return;
        }

        try
        {
            CoreWebView2 core = Navegador.CoreWebView2;
            core.WebMessageReceived += (_, a) =>
            {
                string json;
                // TryGetWebMessageAsString throws when the page posted a non-string value. The
                // fallback reads the JSON form instead, so the page may post either a JSON string
                // or a plain object.
                try { json = a.TryGetWebMessageAsString(); }
                catch
                {
                    try { json = a.WebMessageAsJson; }
                    catch { return; }
                }
                if (string.IsNullOrEmpty(json)) return;
                JObject j = null;
                try { j = JObject.Parse(json); } catch { }
                if (j == null) return;
                // Anything that is not a JSON object is dropped, and a missing "tipo" arrives as
                // "". Exceptions from the subclass handler are swallowed here.
                try { AoReceberMensagem(j, j["tipo"]?.ToString() ?? ""); } catch { }
            };

            // Pronto is set before AoMotorPronto runs, so the subclass can already call Enviar
            // from inside it.
            Pronto = true;
            Aviso.Visible = false;
            AoMotorPronto(core);
        }
        catch (Exception ex)
        {
            MostrarFalha(ex.Message);
        }
    }

    /// <summary>Empurra uma mensagem JSON para a página do mapa.</summary>
    protected void Enviar(string json)
    {
        // Does nothing silently while the engine is not ready or after MostrarFalha.
        try { if (Pronto && Navegador?.CoreWebView2 != null) Navegador.CoreWebView2.PostWebMessageAsJson(json); }
        catch { /* janela fechando não deve derrubar o CAD */ }
    }

    /// <summary>
    /// Último recurso: WebView2 indisponível não pode derrubar o CAD. Remove o controle
    /// e cede a área à mensagem.
    /// </summary>
    protected virtual void MostrarFalha(string motivo)
    {
        // Pronto is cleared first so Enviar stops posting. Repeat calls only rewrite the text,
        // because Navegador is already null.
        Pronto = false;
        if (Navegador != null)
        {
            Controls.Remove(Navegador);
            try { Navegador.Dispose(); } catch { }
            Navegador = null;
        }
        Aviso.Visible = true;
        Aviso.BringToFront();
        Aviso.Text = "Não consegui abrir o visualizador aqui dentro.\n\n"
            + motivo + "\n\n"
            + "Costuma ser a ausência do runtime do WebView2 (Microsoft Edge).";
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        _vigia.Stop();
        _vigia.Dispose();
    }
}
