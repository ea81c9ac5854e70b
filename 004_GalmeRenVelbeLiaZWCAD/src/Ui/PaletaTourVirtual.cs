using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Crs;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>Uma foto do tour: posição GPS, rumo e a projeção no mapa.</summary>
    internal sealed class FotoTour
    {
        public string Arquivo;          // caminho absoluto ou relativo à pasta
        public double Lat, Lon, Alt;    // WGS84
        public double Rumo;             // graus, norte 0, horário
        public double E, N;             // projetada no CRS do projeto
        public double X, Y;             // CAD
        public string Sequencia;        // agrupamento por trajeto
    }

    /// <summary>
    /// Tour virtual local dentro do CAD: visualizador de 360° com
    /// os panos servidos direto do disco e remapeados para a origem dos
    /// arquivos do viewer embutido — nada vai a um servidor. Ao avançar entre
    /// fotos o índice e o rumo da foto atual são entregues ao chamador.
    /// Uma palheta, singleton separado do Street View.
    /// </summary>
    internal sealed class PaletaTourVirtual : PaletaWebBase
    {
        /// <summary>
        /// Two virtual hosts keep the viewer files and the photo folder as separate origins, each
        /// mapped straight to disk.
        /// </summary>
        const string HostViewer = "appassets.geomun";
        const string HostFotos = "tour.geomun";
        /// <summary>
        /// A singleton of its own, separate from the Street View palette.
        /// </summary>
        static PaletaTourVirtual _aberta;

        private readonly string _pasta;
        private readonly string _viewer;
        private readonly List<FotoTour> _fotos;
        private int _inicial;
        private readonly int _epsg;
        private readonly string _crsRotulo;

        /// <summary>Índice da foto atual e rumo (graus) para girar a seta.</summary>
        public static event Action<int, double> PosicaoMudou;
        public static event Action Fechada;

        protected override string TituloJanela => "GeoMunicípios — Tour Virtual Local";
        protected override string TextoAbrindo => "Abrindo o tour virtual local…";
        public static bool Aberta => _aberta != null && !_aberta.IsDisposed;

        public static void Mostrar(string pasta, string viewerDir, List<FotoTour> fotos,
            int indice, double rumo = double.NaN, int epsg = 0)
        {
            // Reuse happens only for the same folder (case-insensitive) and the very same list
            // instance; any other request closes the palette and rebuilds it.
            if (Aberta && string.Equals(_aberta._pasta, pasta, StringComparison.OrdinalIgnoreCase)
                && ReferenceEquals(_aberta._fotos, fotos))
            {
                // An open palette is only told to jump; the index is not sent again.
                _aberta.Ir(indice, rumo);
                try { _aberta.Activate(); } catch { }
                return;
            }
            Fechar();
            _aberta = new PaletaTourVirtual(pasta, viewerDir, fotos, indice, rumo, epsg);
            _aberta.MostrarNoCad();
        }

        public static void Fechar()
        {
            if (Aberta) { try { _aberta.Close(); } catch { } }
        }

        /// <summary>
        /// NaN means no initial heading.
        /// </summary>
        private double _rumoInicial = double.NaN;

        private PaletaTourVirtual(string pasta, string viewerDir, List<FotoTour> fotos,
            int indice, double rumo, int epsg) :
            base(new Size(980, 620), new Size(460, 340))
        {
            _pasta = pasta;
            _viewer = viewerDir;
            _fotos = fotos;
            // _inicial is also changed by Ir, so a later index rebuild opens on the most recent
            // photo.
            _inicial = indice;
            _rumoInicial = rumo;
            _epsg = epsg;
            _crsRotulo = RotuloCrs(epsg);
        }

        private static string RotuloCrs(int epsg)
        {
            // Zero or a negative value means no CRS, and the label is empty.
            if (epsg <= 0) return "";
            string nome = null;
            try { nome = CrsCatalog.Buscar(epsg)?.Nome; } catch { }
            // If the catalog lookup fails or has no name, the label is just "EPSG:<code>".
            return "EPSG:" + epsg + (string.IsNullOrEmpty(nome) ? "" : " — " + nome);
        }

        private void Ir(int indice, double rumo)
        {
            _inicial = indice;
            _rumoInicial = rumo;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // The rumo field is left out when it is NaN, so the viewer keeps its current heading.
            var r = double.IsNaN(rumo) ? "" : ",\"rumo\":" + rumo.ToString("F2", inv);
            Enviar("{\"tipo\":\"abrir\",\"indice\":" + indice + r + "}");
        }

        protected override void AoMotorPronto(CoreWebView2 core)
        {
            // Pano e HTML/JS em origens virtuais diferentes: os JPGs dos panos
            // ficam em disco e são lidos de lá — nada é copiado para %TEMP%.
            core.SetVirtualHostNameToFolderMapping(HostViewer, _viewer,
                CoreWebView2HostResourceAccessKind.Allow);
            core.SetVirtualHostNameToFolderMapping(HostFotos, _pasta,
                CoreWebView2HostResourceAccessKind.Allow);
            core.Navigate("https://" + HostViewer + "/tour.html");
        }

        protected override void AoReceberMensagem(JObject j, string tipo)
        {
            // The index is sent only after the page reports "pronto"; a message sent before the
            // page script runs would be lost.
            if (tipo == "pronto")
            {
                Enviar(MontarIndice());
                if (!double.IsNaN(_rumoInicial)) { Ir(_inicial, _rumoInicial); _rumoInicial = double.NaN; }
                return;
            }
            if (tipo == "tour")
            {
                // A missing id becomes -1 and is rejected by the range check, as is any index
                // outside the list.
                int id = (int?)j["id"] ?? -1;
                double rumo = (double?)j["rumo"] ?? 0;
                if (id >= 0 && id < _fotos.Count) PosicaoMudou?.Invoke(id, rumo);
            }
        }

        private string MontarIndice()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Capacity is estimated at about 110 characters per photo plus a header, to avoid
            // regrowing the buffer.
            var sb = new StringBuilder(_fotos.Count * 110 + 128);
            // JValue serialization escapes quotes and backslashes in the label and the file names.
            sb.Append("{\"tipo\":\"indice\",\"crs\":").Append(new JValue(_crsRotulo).ToString(Formatting.None))
              .Append(",\"base\":\"https://").Append(HostFotos).Append("/\"")
              .Append(",\"inicial\":").Append(_inicial).Append(",\"fotos\":[");
            double e, n;
            for (int i = 0; i < _fotos.Count; i++)
            {
                var f = _fotos[i];
                if (i > 0) sb.Append(',');
                // "R" keeps lat and lon round-trippable; altitude and heading are rounded to 2
                // decimals.
                sb.Append("{\"f\":").Append(new JValue(f.Arquivo).ToString(Formatting.None))
                  .Append(",\"lat\":").Append(f.Lat.ToString("R", inv))
                  .Append(",\"lon\":").Append(f.Lon.ToString("R", inv))
                  .Append(",\"alt\":").Append(f.Alt.ToString("F2", inv))
                  .Append(",\"h\":").Append(f.Rumo.ToString("F2", inv));
                // Easting and northing are written only when a CRS is set and the projection
                // succeeds; otherwise those keys are omitted.
                if (_epsg > 0 && ProjecaoUtm.TentarProjetar(_epsg, f.Lon, f.Lat, out e, out n))
                    sb.Append(",\"e\":").Append(e.ToString("F3", inv))
                      .Append(",\"n\":").Append(n.ToString("F3", inv));
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (ReferenceEquals(_aberta, this)) _aberta = null;
            try { Fechada?.Invoke(); } catch { }
        }
    }
}
