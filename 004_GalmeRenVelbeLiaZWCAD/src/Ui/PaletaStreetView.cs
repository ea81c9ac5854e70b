/*
 * Hosts a Google Maps panorama view in a WebView2 palette, keeping at most one open instance in a
 * static field. Mostrar either re-points the open palette or creates a new one. Once the engine is
 * ready, a script injected on every new document wraps pushState/replaceState and listens for
 * popstate/hashchange to post the page URL back. SourceChanged, HistoryChanged and a 150 ms timer
 * also read the current source, and every route ends in ProcessarUrl. ProcessarUrl drops repeated
 * URLs, parses the "@lat,lon,…" segment and raises PosicaoMudou. Closing stops the timer, clears
 * the static field if it still holds this instance, and raises Fechada.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Palaeta do Street View dentro do CAD. Ao navegar no Google Street View
    /// a posição e o ângulo da foto são lidos da URL e entregues ao chamador.
    /// </summary>
    internal sealed class PaletaStreetView : PaletaWebBase
    {
        /// <summary>
        /// Current palette; OnFormClosed clears it only when it still refers to the closing
        /// instance.
        /// </summary>
        private static PaletaStreetView _aberta;
        /// <summary>
        /// URL loaded by NavegarComGancho once the engine is ready; Mostrar overwrites it before
        /// then, so the latest request wins.
        /// </summary>
        private string _urlInicial;
        /// <summary>
        /// Polling safety net; it only starts after the first navigation in NavegarComGancho and is
        /// stopped and disposed on close.
        /// </summary>
        private readonly System.Windows.Forms.Timer _poll = new System.Windows.Forms.Timer { Interval = 150 };
        /// <summary>
        /// Last URL handled, so the same address arriving from the hook, the events and the timer
        /// is parsed only once.
        /// </summary>
        private string _ultimaUrl = "";

        /// <summary>lat, lon, rumo (graus, norte 0, horário) ao navegar.</summary>
        public static event Action<double, double, double, double> PosicaoMudou;
        public static event Action Fechada;

        protected override string TituloJanela => "GeoMunicípios — Street View";
        protected override string TextoAbrindo => "Abrindo o Street View…";

        public static bool Aberta => _aberta != null && !_aberta.IsDisposed;

        /// <summary>
        /// A NaN rumo leaves the heading out of the URL.
        /// </summary>
        public static void Mostrar(double lat, double lon, double rumo = double.NaN)
        {
            var url = MontarUrl(lat, lon, rumo);
            if (Aberta)
            {
                try
                {
                    // Before the engine is ready there is nothing to navigate, so the URL is
                    // stored for NavegarComGancho to load.
                    if (_aberta.Navegador?.CoreWebView2 != null && _aberta.Pronto)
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

        public static void Fechar()
        {
            if (Aberta) { try { _aberta.Close(); } catch { } }
        }

        private static string MontarUrl(double lat, double lon, double rumo)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Invariant culture keeps the decimal point regardless of the Windows locale; F7 turns
            // -23.5 into "-23.5000000".
            var u = "https://www.google.com/maps/@?api=1&map_action=pano&hl=pt-BR" +
                    "&viewpoint=" + lat.ToString("F7", inv) + "," + lon.ToString("F7", inv);
            if (!double.IsNaN(rumo))
            {
                // Wraps any angle into [0, 360): -30 gives (-30 + 360) % 360 = 330, and 725 gives
                // (5 + 360) % 360 = 5.
                var h = (rumo % 360 + 360) % 360;
                u += "&heading=" + h.ToString("F1", inv);
            }
            return u;
        }

        private PaletaStreetView(string urlInicial) :
            base(new Size(760, 560), new Size(420, 320))
        {
            _urlInicial = urlInicial;
            _poll.Tick += (s, e) => LerUrl();
        }

        // @<lat>,<lon>,<alt>a,<fov>y[,<rumo>h][,<inclinacao>t][,<rolagem>r]
        private static readonly Regex RxPano = new Regex(
            @"@(-?\d+(?:\.\d+)?),(-?\d+(?:\.\d+)?),(?:\d+(?:\.\d+)?)a,(\d+(?:\.\d+)?)y(?:,(-?\d+(?:\.\d+)?)h)?",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);

        protected override void AoMotorPronto(CoreWebView2 core)
        {
            core.Settings.AreDefaultContextMenusEnabled = true;
            // (1) popups/novas janelas (campo de pesquisa, login, links) → carrega
            // na mesma paleta.
            core.NewWindowRequested += (s, a) => { a.Handled = true; try { core.Navigate(a.Uri); } catch { } };
            // These events cover full navigations; in-page history changes arrive through the
            // injected hook and the timer.
            core.SourceChanged += (s, a) => LerUrl();
            core.HistoryChanged += (s, a) => LerUrl();
            // (2) o Maps é um SPA: navegar dentro dele (zoom, mudança de pano)
            // usa history.pushState e NÃO dispara SourceChanged. Reportamos
            // a URL nova por mensagem e fazemos polling leve como rede de segurança.
            NavegarComGancho(core,
                "(function(){if(window.__gmHook)return;window.__gmHook=1;" +
                "var p=function(){try{window.chrome.webview.postMessage(JSON.stringify({tipo:'url',u:location.href}));}catch(e){}};" +
                "['pushState','replaceState'].forEach(function(k){var o=history[k];history[k]=function(){var r=o.apply(this,arguments);p();return r;};});" +
                "window.addEventListener('popstate',p);window.addEventListener('hashchange',p);})();");
        }

        /// <summary>
        /// The script is registered before the navigation, so it runs on the first page. If
        /// registering fails, the navigation and polling still go ahead.
        /// </summary>
        private async void NavegarComGancho(CoreWebView2 core, string gancho)
        {
            try { await core.AddScriptToExecuteOnDocumentCreatedAsync(gancho); } catch { }
            try { core.Navigate(_urlInicial); } catch { }
            _poll.Start();
        }

        protected override void AoReceberMensagem(JObject j, string tipo)
        {
            if (tipo == "url") ProcessarUrl((j["u"])?.ToString() ?? "");
        }

        private void LerUrl()
        {
            try
            {
                var core = Navegador?.CoreWebView2;
                if (core == null) return;
                ProcessarUrl(core.Source ?? "");
            }
            catch { }
        }

        private void ProcessarUrl(string url)
        {
            try
            {
                // The URL is recorded before matching, so URLs that are not panoramas are also
                // skipped on later ticks.
                if (string.IsNullOrEmpty(url) || url == _ultimaUrl) return;
                _ultimaUrl = url;
                // Requires "@lat,lon,<n>a,<n>y"; the ",<n>h" part is optional.
                var m = RxPano.Match(url);
                if (!m.Success) return;
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                var lat = double.Parse(m.Groups[1].Value, inv);
                var lon = double.Parse(m.Groups[2].Value, inv);
                var rumo = double.Parse(m.Groups[3].Value, inv);
                // For "@-23.5,-46.6,3a,75y,90h" this gives lat -23.5, lon -46.6, rumo 75 and h 90,
                // and the event receives (-23.5, -46.6, 90, 75). Without an "h" segment the third
                // argument is 0.
                var h = m.Groups[4].Success ? double.Parse(m.Groups[4].Value, inv) : 0.0;
                PosicaoMudou?.Invoke(lat, lon, h, rumo);
            }
            catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer is disposed before the base close logic runs, so no later tick can touch a
            // closed form.
            _poll.Stop(); _poll.Dispose();
            base.OnFormClosed(e);
            if (ReferenceEquals(_aberta, this)) _aberta = null;
            // Exceptions from subscribers are swallowed so that closing always finishes.
            try { Fechada?.Invoke(); } catch { }
        }
    }
}
