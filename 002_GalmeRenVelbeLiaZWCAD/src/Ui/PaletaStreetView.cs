using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Navegador do Google Street View dentro do CAD — usa o mesmo runtime do WebView2
    /// das outras palhetas.
    ///
    /// A posição sai da URL: ao navegar/arrastar o panorama o Maps escreve
    /// `@lat,lon,zoom a,campo y,heading h` na barra de endereço. O C# lê a URL a cada
    /// 150 ms e só avisa quando ela muda. Um gancho injetado na página também posta
    /// `{tipo:"url"}` a cada pushState/replaceState/popstate/hashchange.
    /// </summary>
    internal sealed class PaletaStreetView : PaletaWebBase
    {
        private static PaletaStreetView? _aberta;
        private string _urlInicial;

        /// <summary>
        /// Groups: 1 latitude, 2 longitude, 3 field of view (the "y" value), 4 optional heading.
        /// The zoom value before "a" is matched but not captured.
        /// </summary>
        private static readonly Regex RxPano = new(
            @"@(-?\d+(?:\.\d+)?),(-?\d+(?:\.\d+)?),(?:\d+(?:\.\d+)?)a,(\d+(?:\.\d+)?)y(?:,(-?\d+(?:\.\d+)?)h)?",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>Navegação do panorama na página: lat, lon, heading (0 se o endereço
        ///  não traz), campo de visão (o "y" da URL). NÃO é o zoom do mapa.</summary>
        public static event Action<double, double, double, double>? PosicaoMudou;

        /// <summary>Fechou a janela — quem usa zera o estado.</summary>
        public static event Action? Fechada;

        protected override string TituloJanela => "GeoMunicípios — Street View";
        protected override string TextoAbrindo => "Abrindo o Street View…";

        public static bool Aberta => _aberta is not null && !_aberta.IsDisposed;

        /// <summary>Abre o Street View no ponto (grau decimal WGS84), ou só muda o lugar
        ///  da janela que já está aberta. O rumo (graus, NaN = sem rumo) fixa para onde
        ///  ela já abre olhando.</summary>
        public static void Mostrar(double lat, double lon, double rumo = double.NaN)
        {
            var url = MontarUrl(lat, lon, rumo);
            // An open window only navigates; before the engine is ready the new URL replaces the
            // initial one.
            if (Aberta)
            {
                try
                {
                    if (_aberta!.Navegador?.CoreWebView2 is not null && _aberta.Pronto)
                        _aberta.Navegador.CoreWebView2.Navigate(url);
                    else
                        _aberta._urlInicial = url;
                    _aberta.Activate();
                }
                catch { }
                return;
            }
            _aberta = new PaletaStreetView(url);
            _aberta.MostrarNoCad();
        }

        /// <summary>Fecha a janela se estiver aberta (dispara <see cref="Fechada"/>).</summary>
        public static void Fechar()
        {
            if (Aberta) { try { _aberta!.Close(); } catch { } }
        }

        private static string MontarUrl(double lat, double lon, double rumo)
        {
            var inv = CultureInfo.InvariantCulture;
            var u = "https://www.google.com/maps/@?api=1&map_action=pano&hl=pt-BR"
                  + "&viewpoint=" + lat.ToString("F7", inv) + "," + lon.ToString("F7", inv);
            if (!double.IsNaN(rumo))
                u += "&heading=" + (((rumo % 360) + 360) % 360).ToString("F1", inv);
            return u;
        }

        /// <summary>
        /// Polling catches URL changes that raise neither SourceChanged nor HistoryChanged.
        /// </summary>
        private readonly System.Windows.Forms.Timer _poll = new() { Interval = 150 };
        private string _ultimaUrl = "";

        private PaletaStreetView(string urlInicial) : base(new Size(760, 560), new Size(420, 320))
        {
            _urlInicial = urlInicial;
            _poll.Tick += (_, _) => LerUrl();
        }

        protected override void AoMotorPronto(CoreWebView2 core)
        {
            // menu de contexto da página ligado e pop-up ("abrir no Google Maps") vira
            // navegação comum — na palheta ele não faz sentido, a gente já mostra a página
            core.Settings.AreDefaultContextMenusEnabled = true;
            // Pop-ups are opened inside this same view instead of in a new window.
            core.NewWindowRequested += (_, a) =>
            {
                a.Handled = true;
                try { core.Navigate(a.Uri); } catch { }
            };
            // SourceChanged cobre as navegações de página inteira e o HistoryChanged
            // os saltos entre panoramas feitos por history.pushState.
            core.SourceChanged += (_, _) => LerUrl();
            core.HistoryChanged += (_, _) => LerUrl();
            NavegarComGancho(core, ScriptGancho());
        }

        /// <summary>
        /// The __gmHook flag keeps the history wrappers from being installed twice in the same
        /// document.
        /// </summary>
        private static string ScriptGancho() =>
            "(function(){" +
            "if(window.__gmHook)return;window.__gmHook=1;" +
            "var p=function(){try{window.chrome.webview.postMessage(JSON.stringify({tipo:'url',u:location.href}));}catch(e){}};" +
            "['pushState','replaceState'].forEach(function(k){var o=history[k];history[k]=function(){var r=o.apply(this,arguments);p();return r;};});" +
            "window.addEventListener('popstate',p);window.addEventListener('hashchange',p);" +
            "})();";

        /// <summary>Primeiro carregamento + vigia. O gancho vai por
        ///  AddScriptToExecuteOnDocumentCreatedAsync (roda em todo documento) e a
        ///  navegação acontece DEPOIS do cadastro. O loop de URL começa depois do
        ///  cadastro, mesmo que o gancho seja rejeitado — aí a leitura assume sozinha.</summary>
        private async void NavegarComGancho(CoreWebView2 core, string gancho)
        {
            try { await core.AddScriptToExecuteOnDocumentCreatedAsync(gancho); }
            catch { /* rejeição não costuma acontecer */ }
            try { core.Navigate(_urlInicial); } catch { /* host fechando/no meio da criação */ }
            // Polling starts even when the hook was rejected, so position tracking still works.
            _poll.Start();
        }

        protected override void AoReceberMensagem(JObject j, string tipo)
        {
            if (tipo == "url") ProcessarUrl(j["u"]?.ToString() ?? "");
        }

        /// <summary>Lê o endereço da aba atual — a fonte de verdade (o Maps escreve o
        ///  panorama no endereço em todo movimento).</summary>
        private void LerUrl()
        {
            try
            {
                var core = Navegador?.CoreWebView2;
                if (core is null) return;
                ProcessarUrl(core.Source ?? "");
            }
            catch { /* motor fechando */ }
        }

        private void ProcessarUrl(string url)
        {
            try
            {
                // Repeats from polling, events and the hook are dropped, so PosicaoMudou fires
                // once for each distinct address.
                if (string.IsNullOrEmpty(url) || url == _ultimaUrl) return;
                _ultimaUrl = url;
                var m = RxPano.Match(url);
                if (!m.Success) return;
                var inv = CultureInfo.InvariantCulture;
                var lat = double.Parse(m.Groups[1].Value, inv);
                var lon = double.Parse(m.Groups[2].Value, inv);
                var ey = double.Parse(m.Groups[3].Value, inv);
                // Addresses without a heading report 0.
                var heading = m.Groups[4].Success ? double.Parse(m.Groups[4].Value, inv) : 0;
                PosicaoMudou?.Invoke(lat, lon, heading, ey);
            }
            catch { }
        }

        protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
        {
            // Polling stops before the base close, so LerUrl does not run on a closing engine.
            _poll.Stop();
            _poll.Dispose();
            base.OnFormClosed(e);
            if (ReferenceEquals(_aberta, this)) _aberta = null;
            try { Fechada?.Invoke(); } catch { }
        }
    }
}
