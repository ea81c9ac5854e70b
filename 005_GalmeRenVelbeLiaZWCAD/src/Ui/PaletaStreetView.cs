using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Street View dentro do ZWCAD, num painel flutuante não-modal.
    ///
    /// Sincronia Street View → desenho: o Street View devolve a nova
    /// posição/rumo pelo próprio URL. O painel injeta uma ponte JS que
    /// escuta pushState/replaceState/popstate/hashchange e devolve o URL
    /// por postMessage; o URL também é lido por polling.
    /// </summary>
    internal sealed class PaletaStreetView : PaletaWebBase
    {
        /// <summary>
        /// Only one panel exists at a time; Mostrar reuses it.
        /// </summary>
        private static PaletaStreetView _aberta;
        private string _urlInicial;

        /// <summary>
        /// Disparado quando a posição no Street View muda. Args:
        /// <c>(lat, lon, rumo, y)</c>, lidos do URL do Street View.
        /// </summary>
        public static event Action<double, double, double, double> PosicaoMudou;

        /// <summary>
        /// Disparado quando o painel fecha (utilizador ou código).
        /// </summary>
        public static event Action Fechada;

        protected override string TituloJanela => "GeoMunicípios — Street View";
        protected override string TextoAbrindo => "Abrindo o Street View…";

        /// <summary>Se o painel está aberto agora.</summary>
        public static bool Aberta => _aberta != null && !_aberta.IsDisposed;

        /// <summary>
        /// Abre ou traz à frente o painel Street View apontado para o
        /// <c>(lat, lon)</c> WGS84. <paramref name="rumo"/> opcional (graus
        /// a partir do Norte, sentido horário) aponta de início.
        /// </summary>
        public static void Mostrar(double lat, double lon, double rumo = double.NaN)
        {
            string url = MontarUrl(lat, lon, rumo);
            if (Aberta)
            {
                try
                {
                    if (_aberta.Navegador?.CoreWebView2 != null && _aberta.Pronto)
                        _aberta.Navegador.CoreWebView2.Navigate(url);
                    else
                        _aberta._urlInicial = url;  // pendura na próxima navegação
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
            if (Aberta)
            {
                try { _aberta.Close(); } catch { }
            }
        }

        private static string MontarUrl(double lat, double lon, double rumo)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            string url = "https://www.google.com/maps/@?api=1&map_action=pano"
                       + "&hl=pt-BR&viewpoint=" + lat.ToString("F7", inv) + "," + lon.ToString("F7", inv);
            if (!double.IsNaN(rumo))
                url += "&heading=" + ((rumo % 360.0 + 360.0) % 360.0).ToString("F1", inv);
            return url;
        }

        private PaletaStreetView(string urlInicial) : base(new System.Drawing.Size(760, 560), new System.Drawing.Size(420, 320))
        {
            _urlInicial = urlInicial;   // navegação adiada até o motor do WebView2 ficar pronto
            // Polling every 150 ms also catches URL changes that produce neither a message nor an
            // event.
            _poll.Tick += delegate { LerUrl(); };
        }

        protected override void AoMotorPronto(CoreWebView2 core)
        {
            core.Settings.AreDefaultContextMenusEnabled = true;
            // Links that would open a new window load in this panel instead.
            core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs a)
            {
                a.Handled = true;
                try { core.Navigate(a.Uri); } catch { }
            };

            // Street View navega por SPA (history.pushState), sem disparar
            // navegação real do documento — pollar o URL é o jeito fiável de
            // pegar a posição atual depois de cada arrastar/troca de pano.
            core.SourceChanged += delegate { LerUrl(); };
            core.HistoryChanged += delegate { LerUrl(); };

            // O gancho entra antes da primeira navegação (AddScript só vale
            // para os documentos criados depois).
            NavegarComGancho(core,
                "(function(){if(window.__gmHook)return;window.__gmHook=1;" +
                "var p=function(){try{window.chrome.webview.postMessage(JSON.stringify({tipo:'url',u:location.href}));}catch(e){}};" +
                "['pushState','replaceState'].forEach(function(k){var o=history[k];" +
                "history[k]=function(){var r=o.apply(this,arguments);p();return r;};});" +
                "window.addEventListener('popstate',p);window.addEventListener('hashchange',p);})();");
        }

        private async void NavegarComGancho(CoreWebView2 core, string gancho)
        {
            try { await core.AddScriptToExecuteOnDocumentCreatedAsync(gancho); } catch { }
            try { core.Navigate(_urlInicial); } catch { }
            // Polling starts only after the first navigation is requested.
            _poll.Start();
        }

        protected override void AoReceberMensagem(JObject j, string tipo)
        {
            if (tipo == "url") ProcessarUrl(j["u"]?.ToString() ?? "");
        }

        private void LerUrl()
        {
            try
            {
                CoreWebView2 core = Navegador?.CoreWebView2;
                if (core == null) return;
                // Source acompanha o SPA: pushState do Street View muda o href
                // sem disparar navegação real. Pollar a cada 150 ms pega
                // cada mudança de foto/pano.
                ProcessarUrl(core.Source ?? "");
            }
            catch { }
        }

        private void ProcessarUrl(string url)
        {
            try
            {
                // Events, messages and polling report the same URL many times; only a change is
                // processed.
                if (string.IsNullOrEmpty(url) || url == _ultimaUrl) return;
                _ultimaUrl = url;

                // URLs do tipo .../maps/@LAT,LON,Na,Yy,Hh/...
                Match m = RxPano.Match(url);
                if (!m.Success) return;

                CultureInfo inv = CultureInfo.InvariantCulture;
                double lat = double.Parse(m.Groups[1].Value, inv);
                double lon = double.Parse(m.Groups[2].Value, inv);
                double dist = double.Parse(m.Groups[3].Value, inv);   // valor 'y' do URL
                // A URL without the h part gives heading 0.
                double hdg = m.Groups[4].Success ? double.Parse(m.Groups[4].Value, inv) : 0.0;

                // The fourth argument is the number before "y", not a distance.
                PosicaoMudou?.Invoke(lat, lon, hdg, dist);
            }
            catch { }
        }

        private readonly Timer _poll = new Timer { Interval = 150 };
        private string _ultimaUrl = "";
        /// <summary>
        /// Groups: 1 lat, 2 lon, 3 the y value, 4 the optional heading; the "a" value is matched
        /// but discarded.
        /// </summary>
        private static readonly Regex RxPano = new Regex(
            @"@(-?\d+(?:\.\d+)?),(-?\d+(?:\.\d+)?),(?:\d+(?:\.\d+)?)a,(\d+(?:\.\d+)?)y(?:,(-?\d+(?:\.\d+)?)h)?",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer stops first, so no tick runs LerUrl on a closing form.
            _poll.Stop();
            _poll.Dispose();
            base.OnFormClosed(e);
            if (_aberta == this) _aberta = null;
            try { Fechada?.Invoke(); } catch { }
        }
    }
}
