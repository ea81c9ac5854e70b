using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>
    /// Cliente WMS do GeoServer: GetCapabilities, para descobrir a EXTENSÃO (bbox) de cada camada por CRS.
    /// </summary>
    public class WmsCapabilitiesClient
    {
        private readonly HttpClient _http;
        private readonly GeoNodeAuthClient _auth;

        // nome da camada WMS → (código EPSG → bbox nesse CRS)
        private Dictionary<string, Dictionary<int, Bbox>> _cache;

        public WmsCapabilitiesClient(GeoNodeAuthClient auth, HttpClient http = null)
        {
            _auth = auth;
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        }

        /// <summary>Baixa o GetCapabilities uma única vez e extrai os bbox de todas as camadas.</summary>
        public async Task CarregarAsync()
        {
            // Capabilities are fetched only once per instance; later calls return at once, even
            // after the server's layers change.
            if (_cache != null) return;
            string url = $"{_auth.BaseUrl}/geoserver/ows?service=WMS&version=1.1.1&request=GetCapabilities";
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            _auth.Autenticar(req);
            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            string xml = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Two concurrent first calls can both download; the last to finish overwrites the
            // cache.
            _cache = Analisar(xml);
        }

        private static Dictionary<string, Dictionary<int, Bbox>> Analisar(string xml)
        {
            // Layer names are matched case-insensitively in Extensao and CrsDisponiveis.
            var resultado = new Dictionary<string, Dictionary<int, Bbox>>(StringComparer.OrdinalIgnoreCase);
            XDocument doc;
            try { doc = XDocument.Parse(xml); }
            catch { return resultado; }

            // só as camadas com Name próprio; as camadas-grupo sem Name são ignoradas.
            foreach (XElement eLayer in doc.Descendants().Where(e => e.Name.LocalName == "Layer"))
            {
                string nome = eLayer.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value;
                if (string.IsNullOrEmpty(nome)) continue;

                var porCrs = new Dictionary<int, Bbox>();
                foreach (XElement bb in eLayer.Elements().Where(e => e.Name.LocalName == "BoundingBox"))
                {
                    string srs = (string)bb.Attribute("SRS") ?? (string)bb.Attribute("CRS"); // WMS 1.1.1 = SRS; WMS 1.3.0 = CRS
                    if (string.IsNullOrEmpty(srs)) continue;
                    // All digits of the SRS string are kept: "EPSG:31982" gives 31982, but a URN
                    // carrying a version number would merge its digits into the code and fail to
                    // match.
                    string codigoDigitos = new string(srs.Where(char.IsDigit).ToArray());
                    if (!int.TryParse(codigoDigitos, out int epsg)) continue;

                    if (TryDouble(bb, "minx", out double minx) && TryDouble(bb, "miny", out double miny)
                        && TryDouble(bb, "maxx", out double maxx) && TryDouble(bb, "maxy", out double maxy))
                    {
                        // A later BoundingBox for the same EPSG replaces the earlier one.
                        porCrs[epsg] = new Bbox { MinX = minx, MinY = miny, MaxX = maxx, MaxY = maxy };
                    }
                }
                // Layers with no usable BoundingBox are left out, so Extensao returns null for
                // them as for unknown layers.
                if (porCrs.Count > 0) resultado[nome] = porCrs;
            }
            return resultado;
        }

        private static bool TryDouble(XElement el, string attr, out double valor)
        {
            valor = 0;
            XAttribute a = el.Attribute(attr);
            // Invariant culture keeps the dot as decimal separator regardless of the machine
            // locale.
            return a != null && double.TryParse(a.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out valor);
        }

        /// <summary>
        /// Extensão (bbox) da camada no CRS pedido; <c>null</c> se a camada não existe ou não tem esse CRS
        /// declarado.
        /// </summary>
        public Bbox Extensao(string camada, int epsg)
        {
            // Returns null until CarregarAsync has completed.
            if (_cache == null) return null;
            if (!_cache.TryGetValue(camada, out var porCrs)) return null;
            return porCrs.TryGetValue(epsg, out var bbox) ? bbox : null;
        }

        /// <summary>
        /// Extensão da camada no CRS, pelo nome com ou sem o workspace ("lotes" acha
        /// "geonode:lotes"); false quando não há.
        /// </summary>
        public bool CamadaEm(string nome, int epsg, out Bbox ext)
        {
            ext = Extensao(nome, epsg);
            if (ext == null && _cache != null && !string.IsNullOrEmpty(nome))
                foreach (var k in _cache.Keys)
                    if (string.Equals(GeoServerApi.NomeCamada(k), nome, StringComparison.OrdinalIgnoreCase)
                        && (ext = Extensao(k, epsg)) != null) break;
            return ext != null;
        }

        /// <summary>CRS em que a camada está disponível.</summary>
        public IEnumerable<int> CrsDisponiveis(string camada)
            => _cache != null && _cache.TryGetValue(camada, out var porCrs) ? porCrs.Keys : Enumerable.Empty<int>();
    }
}
