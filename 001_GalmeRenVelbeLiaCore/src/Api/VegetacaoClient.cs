/*
 * Reads municipality, tree and tree-cadastre data from the portal over HTTP using the GeoNode
 * session. VegetacaoClient builds URLs from the auth client's base address, or from environment
 * variables when they are set. Every request goes through GetUrlAsync, which authenticates it and
 * returns the JSON body or throws. Municipality listings map to MunicipioVeg, whose bounding box
 * lets MunicipioEm pick the municipality under a coordinate. Cadastre layers map to
 * CamadaCadastroArvores, and their points are fetched through the portal's WFS as GeoJSON in
 * EPSG:4326.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Auth;

namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>Município da vegetação (caixa do portal).</summary>
    public class MunicipioVeg
    {
        public string Slug { get; set; }
        public string Nome { get; set; }
        public double[] Bbox { get; set; } // [xmin, ymin, xmax, ymax]

        /// <summary>
        /// Bounds are inclusive, so a point on the box edge counts as inside; a null box contains
        /// nothing.
        /// </summary>
        public bool Contem(double lon, double lat) =>
            Bbox != null && lon >= Bbox[0] && lon <= Bbox[2] &&
            lat >= Bbox[1] && lat <= Bbox[3];

        /// <summary>
        /// For example, [-48, -16, -47, -15] gives 1 × 1 = 1. A null box gives double.MaxValue,
        /// which sorts after every real box.
        /// </summary>
        public double Area => Bbox == null ? double.MaxValue
            : (Bbox[2] - Bbox[0]) * (Bbox[3] - Bbox[1]);
    }

    /// <summary>Cliente das árvores/cadastros da vegetação do portal,
    /// autenticado com a sessão GeoNode.</summary>
    public class VegetacaoClient
    {
        private readonly HttpClient _http;
        private readonly GeoNodeAuthClient _auth;

        public VegetacaoClient(GeoNodeAuthClient auth, HttpClient http = null)
        {
            _auth = auth;
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        }

        private Task<JObject> GetAsync(string caminho)
        {
            // When GM_PORTAL_VEG_TESTE is set, it replaces the whole vegetation base. A trailing
            // slash on either base is trimmed before the path is appended.
            var vegBase = Environment.GetEnvironmentVariable("GM_PORTAL_VEG_TESTE")
                       ?? (_auth.BaseUrl + "/gm/vegetacao");
            return GetUrlAsync(vegBase.TrimEnd('/') + "/" + caminho);
        }

        /// <summary>
        /// When GM_PORTAL_CAD_TESTE is set, it replaces BaseUrl, but only for the cadastre listing
        /// and the WFS requests.
        /// </summary>
        private string Portal() =>
            (Environment.GetEnvironmentVariable("GM_PORTAL_CAD_TESTE") ?? _auth.BaseUrl)
            .TrimEnd('/');

        private async Task<JObject> GetUrlAsync(string url)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                _auth.Autenticar(req);
                using (var r = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    var corpo = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject json = null;
                    // The body is parsed before the status check so that an error response can
                    // supply its "erro" message. A body that is not a JSON object leaves json
                    // null.
                    try { json = JObject.Parse(corpo); } catch { }
                    // On failure, the message is the "erro" field if present, otherwise the
                    // numeric status, for example "o portal respondeu 403".
                    if (!r.IsSuccessStatusCode)
                        throw new InvalidOperationException(
                            (string)json?["erro"] ?? $"o portal respondeu {(int)r.StatusCode}");
                    // A successful status whose body is not a JSON object still throws.
                    return json ?? throw new InvalidOperationException(
                        "resposta inesperada do portal");
                }
            }
        }

        public async Task<List<MunicipioVeg>> MunicipiosAsync()
        {
            var json = await GetAsync("municipios/").ConfigureAwait(false);
            // A missing "municipios" key gives an empty list. A bbox that is not an array of
            // exactly four values becomes null, and that municipality never matches Contem.
            return ((JArray)(json["municipios"] ?? new JArray())).Select(m => new MunicipioVeg
            {
                Slug = (string)m["slug"],
                Nome = (string)m["nome"],
                Bbox = m["bbox"] is JArray b && b.Count == 4
                    ? b.Select(v => (double)v).ToArray() : null
            }).ToList();
        }

        /// <summary>O município que contém (lon,lat) — o de menor caixa, se mais
        /// de um a abrange (município com bairro dentro); null se nenhum.</summary>
        public static MunicipioVeg MunicipioEm(
            IEnumerable<MunicipioVeg> municipios, double lon, double lat) =>
            municipios.Where(m => m.Contem(lon, lat)).OrderBy(m => m.Area).FirstOrDefault();

        /// <summary>
        /// The municipality is escaped as a query value and appended to the vegetation base.
        /// </summary>
        public Task<JObject> ArvoresAsync(string municipio) =>
            GetAsync("arvores/?municipio=" + Uri.EscapeDataString(municipio));

        /// <summary>Camadas de cadastros de árvores do portal.</summary>
        public async Task<List<CamadaCadastroArvores>> CadastroCamadasAsync()
        {
            // This uses the portal base from Portal(), not the vegetation base.
            var json = await GetUrlAsync(Portal() + "/gm/cadastro-arvores/").ConfigureAwait(false);
            // A missing "camadas" key gives an empty list. Editar is true only when the JSON value
            // is true; missing, null or false all give false.
            return ((JArray)(json["camadas"] ?? new JArray()))
                .Select(c => new CamadaCadastroArvores
                {
                    Camada = (string)c["camada"],
                    Titulo = (string)c["titulo"],
                    Municipio = (string)c["municipio"],
                    Editar = (bool?)c["editar"] == true
                }).ToList();
        }

        /// <summary>Registros (pontos) de uma camada de cadastros, via WFS do portal
        /// com a sessão GeoNode.</summary>
        public Task<JObject> CadastroArvoresAsync(string camada) =>
            GetUrlAsync(Portal() + "/geoserver/wfs?service=WFS&version=1.0.0&request=GetFeature" +
                "&outputFormat=application/json&srsName=EPSG:4326&typeName=" +
                Uri.EscapeDataString(camada));
    }

    /// <summary>Camada de cadastros de árvores do portal (do web service
    /// /gm/cadastro-arvores/).</summary>
    public class CamadaCadastroArvores
    {
        public string Camada { get; set; }
        public string Titulo { get; set; }
        public string Municipio { get; set; }
        public bool Editar { get; set; }
    }
}
