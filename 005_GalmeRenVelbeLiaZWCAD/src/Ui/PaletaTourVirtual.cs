using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Crs;
using System;
using System.Globalization;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>Tour virtual (fotos 360 geolocalizadas) dentro do CAD, numa janela leve (WebView2).
    /// O mapa sempre posiciona as fotos pelas coordenadas lat/lon. Coordenadas UTM são usadas SÓ na legenda.</summary>
    internal sealed class PaletaTourVirtual : PaletaWebBase
    {
        private const string HostViewer = "appassets.geomun", HostFotos = "tour.geomun";
        private static PaletaTourVirtual _aberta;

        private readonly string _pasta, _viewer;
        private readonly System.Collections.Generic.List<FotoTour> _fotos;
        private int _inicial;
        // Rumo da foto inicial, em graus (ou NaN se a foto não tem).
        private double _rumoInicial = double.NaN;
        // Só para legenda em UTM; NÃO entra na navegação.
        private readonly int _epsg;
        private readonly string _crsRotulo;

        protected override string TituloJanela => "GeoMunicípios — Tour Virtual Local";
        protected override string TextoAbrindo => "Abrindo o tour virtual local…";

        /// <summary>O visualizador trocou de foto: chega o índice da foto e o <c>rumo</c> em graus
        /// informado por ele (0 quando não vem).</summary>
        public static event Action<int, double> PosicaoMudou;
        /// <summary>A janela do tour foi fechada.</summary>
        public static event Action Fechada;

        public static bool Aberta => _aberta != null && !_aberta.IsDisposed;

        /// <summary>Abre o tour virtual local. O visualizador (tour.html e afins) fica na pasta
        /// <paramref name="viewerDir"/>, carregado pelo WebView2 via mapeamento <c>https://appassets.geomun/</c>.
        /// <paramref name="rumo"/> é o rumo em graus da foto inicial (ou <c>double.NaN</c> se não tem).</summary>
        public static void Mostrar(string pasta, string viewerDir, System.Collections.Generic.List<FotoTour> fotos, int indice, double rumo = double.NaN, int epsg = 0)
        {
            // Reuse needs the same list instance, not equal contents, so passing a freshly built
            // list of the same photos closes and reopens the viewer.
            if (Aberta && string.Equals(_aberta._pasta, pasta, StringComparison.OrdinalIgnoreCase) && ReferenceEquals(_aberta._fotos, fotos))
            {
                // Mesma pasta e mesma lista de fotos: NÃO reinicia o visualizador, só troca de foto.
                _aberta.Ir(indice, rumo);
                // Activate can throw if the window is closing at that moment; a failed focus
                // should not abort the photo change already sent.
                try { _aberta.Activate(); } catch { }
                return;
            }
            // Only one tour window is kept, so any other tour is closed before the new one
            // replaces it in _aberta.
            Fechar();
            _aberta = new PaletaTourVirtual(pasta, viewerDir, fotos, indice, rumo, epsg);
            _aberta.MostrarNoCad();
        }

        /// <summary>Fecha a janela do tour, se estiver aberta.</summary>
        public static void Fechar()
        {
            if (Aberta) { try { _aberta.Close(); } catch { } }
        }

        private PaletaTourVirtual(string pasta, string viewerDir, System.Collections.Generic.List<FotoTour> fotos, int indice, double rumo, int epsg)
            : base(new System.Drawing.Size(980, 620), new System.Drawing.Size(460, 340))
        {
            _pasta = pasta; _viewer = viewerDir; _fotos = fotos; _inicial = indice; _rumoInicial = rumo; _epsg = epsg;
            _crsRotulo = RotuloCrs(epsg);
        }

        private static string RotuloCrs(int epsg)
        {
            // Zero or a negative code means no projected CRS was chosen, giving an empty label,
            // and MontarIndice then adds no e/n fields.
            if (epsg <= 0) return "";
            string nome = null;
            // A failing or unknown catalogue lookup still gives a label with just the code, for
            // example "EPSG:31983".
            try { nome = Core.Crs.CrsCatalog.Buscar(epsg)?.Nome; } catch { }
            return "EPSG:" + epsg + (string.IsNullOrEmpty(nome) ? "" : " — " + nome);
        }

        /// <summary>Pede o visualizador para mostrar outra foto sem recarregar tudo. <c>rumo</c> (graus ou
        /// NaN) só é enviado quando existe.</summary>
        private void Ir(int indice, double rumo)
        {
            // Keeps _inicial and _rumoInicial current so that a later "pronto" from a reloaded page
            // reopens at this photo and heading.
            _inicial = indice;
            _rumoInicial = rumo;
            var inv = CultureInfo.InvariantCulture;
            // Invariant culture keeps the decimal point, because a pt-BR comma would break the
            // JSON; 45.5 becomes ,"rumo":45.50.
            string r = double.IsNaN(rumo) ? "" : ",\"rumo\":" + rumo.ToString("F2", inv);
            Enviar("{\"tipo\":\"abrir\",\"indice\":" + indice + r + "}");
        }

        protected override void AoMotorPronto(CoreWebView2 core)
        {
            core.SetVirtualHostNameToFolderMapping(HostViewer, _viewer, CoreWebView2HostResourceAccessKind.Allow);
            core.SetVirtualHostNameToFolderMapping(HostFotos, _pasta, CoreWebView2HostResourceAccessKind.Allow);
            core.Navigate("https://" + HostViewer + "/tour.html");
        }

        protected override void AoReceberMensagem(JObject j, string tipo)
        {
            // The index is sent only when the page says it is ready; a message posted before its
            // listener exists would be lost.
            if (tipo == "pronto")
            {
                Enviar(MontarIndice());
                if (!double.IsNaN(_rumoInicial)) { Ir(_inicial, _rumoInicial); _rumoInicial = double.NaN; }
                return;
            }
            if (tipo == "tour")
            {
                int id = (int?)j["id"] ?? -1;
                // Sem rumo na mensagem, vale 0.
                double rumo = (double?)j["rumo"] ?? 0;
                // Ids outside the photo list are dropped so that subscribers can index _fotos
                // directly.
                if (id >= 0 && id < _fotos.Count) PosicaoMudou?.Invoke(id, rumo);
            }
        }

        private string MontarIndice()
        {
            var inv = CultureInfo.InvariantCulture;
            // Capacity is a rough guess of about 110 characters per photo plus the header; it only
            // saves regrowth.
            var sb = new System.Text.StringBuilder(_fotos.Count * 110 + 128);
            // JValue serialization quotes and escapes the label, so names with quotes or accents
            // still give valid JSON.
            sb.Append("{\"tipo\":\"indice\",\"crs\":").Append(new JValue(_crsRotulo).ToString(Formatting.None))
              .Append(",\"base\":\"https://").Append(HostFotos).Append("/\",\"inicial\":").Append(_inicial).Append(",\"fotos\":[");
            for (int i = 0; i < _fotos.Count; i++)
            {
                var f = _fotos[i];
                if (i > 0) sb.Append(',');
                // "R" keeps lat/lon round-trippable, since the map places photos by them, while
                // altitude and heading are rounded to 2 decimals.
                sb.Append("{\"f\":").Append(new JValue(f.Arquivo).ToString(Formatting.None))
                  .Append(",\"lat\":").Append(f.Lat.ToString("R", inv))
                  .Append(",\"lon\":").Append(f.Lon.ToString("R", inv))
                  .Append(",\"alt\":").Append(f.Alt.ToString("F2", inv))
                  .Append(",\"h\":").Append(f.Rumo.ToString("F2", inv));
                // UTM do CRS escolhido — só para a legenda; o mapa continua pelo lat/lon.
                if (_epsg > 0 && ProjecaoUtm.TentarProjetar(_epsg, f.Lon, f.Lat, out double e, out double n))
                    sb.Append(",\"e\":").Append(e.ToString("F3", inv)).Append(",\"n\":").Append(n.ToString("F3", inv));
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Only clears the static slot if it still points to this window, so closing an old one
            // cannot orphan a newer tour.
            if (ReferenceEquals(_aberta, this)) _aberta = null;
            // Subscriber exceptions are swallowed so closing always completes.
            try { Fechada?.Invoke(); } catch { }
        }
    }
}
