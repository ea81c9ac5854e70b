/*
 * Reads and writes feature data on a WFS 2.0 endpoint over a shared HttpClient. Each public call
 * builds a new request, passes it to the auth client's Autenticar and then sends it.
 * GetFeaturesAsync, DescreverAsync and DistintosAsync send GET requests and parse GeoJSON
 * responses. EnviarTransactionAsync posts transaction XML and reads the returned counts and
 * inserted ids. Features carry a SHA-1 hash of their sorted attributes, computed by the static
 * HashAtributos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>Cliente WFS 2.0 do GeoServer (leitura e Transaction).</summary>
    public class WfsClient
    {
        private readonly HttpClient _http;
        private readonly GeoNodeAuthClient _auth;

        public string WfsUrl { get; }

        public WfsClient(string wfsUrl, GeoNodeAuthClient auth, HttpClient http = null)
        {
            WfsUrl = wfsUrl;
            _auth = auth;
            // A caller-supplied HttpClient is used with its own timeout; only the fallback client
            // gets the two-minute timeout.
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        }

        /// <summary>Lê feições de uma camada, tudo em memória — municípios grandes podem ser pesados.</summary>
        public async Task<List<Feature>> GetFeaturesAsync(string municipio, string typeName, Bbox bbox,
            int epsg = 31982, int limit = 20000)
        {
            // The count parameter caps the result at limit features, so a layer with more
            // features is silently truncated to the first limit returned by the server.
            string url = $"{WfsUrl}?service=WFS&version=2.0.0&request=GetFeature&typeNames={Uri.EscapeDataString(typeName)}"
                       + $"&srsName=EPSG:{epsg}&outputFormat=application/json"
                       + $"&count={limit}";
            // The bbox goes in as its string form plus the same EPSG as srsName, so its
            // coordinates must already be in that CRS.
            if (bbox != null) url += $"&bbox={bbox},EPSG:{epsg}";

            var req = new HttpRequestMessage(HttpMethod.Get, url);
            // Credentials are attached to each new request message, so every request must call
            // this before SendAsync.
            _auth.Autenticar(req);
            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var doc = JObject.Parse(json);
            var features = new List<Feature>();

            // If the response has no features array, the cast yields null and the loop throws.
            foreach (JToken f in (JArray)doc["features"])
            {
                var attrs = new Dictionary<string, object>();
                // Each property value must be a JSON scalar; a nested object or array fails the
                // JValue cast, and a JSON null is stored as null.
                foreach (var p in (JObject)f["properties"])
                    attrs[p.Key] = ((JValue)p.Value)?.Value;

                // The hash is computed from the same dictionary stored in Atributos, and the
                // timestamp is taken per feature in UTC.
                features.Add(new Feature
                {
                    GmlId = (string)f["id"],
                    Camada = typeName,
                    Municipio = municipio,
                    Atributos = attrs,
                    GeometriaGeoJson = f["geometry"]?.ToString(Newtonsoft.Json.Formatting.None),
                    HashSnapshot = HashAtributos(attrs),
                    TimestampDownload = DateTime.UtcNow
                });
            }
            return features;
        }

        /// <summary>
        /// Envia uma requisição WFS-T (Transaction xml).
        /// </summary>
        public async Task<WfsTransactionResult> EnviarTransactionAsync(string xml)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, WfsUrl)
            {
                Content = new StringContent(xml, Encoding.UTF8, "text/xml")
            };
            _auth.Autenticar(req);
            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            var corpo = await resp.Content.ReadAsStringAsyncSafe().ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            var doc = XDocument.Parse(corpo);
            XNamespace wfs = "http://www.opengis.net/wfs/2.0";
            // A server can answer with a success status and an ExceptionReport body; the root is
            // matched by local name only, and the whole body goes into the exception message.
            if (doc.Root?.Name.LocalName == "ExceptionReport")
                throw new InvalidOperationException("WFS-T rejeitou a transação: " + corpo);

            // When no TransactionSummary is present, summary is null and every total below reads
            // as 0.
            var summary = doc.Descendants(wfs + "TransactionSummary").FirstOrDefaultSafe();
            var r = new WfsTransactionResult
            {
                Inseridos = LerInt(summary, wfs + "totalInserted"),
                Atualizados = LerInt(summary, wfs + "totalUpdated"),
                Excluidos = LerInt(summary, wfs + "totalDeleted"),
                RespostaXml = corpo
            };

            // ResourceId elements are found at any depth under InsertResults; ids are added in
            // document order, and elements without a rid attribute are skipped.
            foreach (var ins in doc.Descendants(wfs + "InsertResults"))
                foreach (var rid in ins.Descendants())
                    if (rid.Name.LocalName == "ResourceId" && rid.Attribute("rid") != null)
                        r.IdsInseridos.Add((string)rid.Attribute("rid"));

            return r;
        }

        /// <summary>
        /// DescribeFeatureType: namespace, lista de campos e campo de geometria da camada.
        /// </summary>
        public async Task<DescricaoCamada> DescreverAsync(string typeName)
        {
            string url = $"{WfsUrl}?service=WFS&version=2.0.0&request=DescribeFeatureType&typeNames={Uri.EscapeDataString(typeName)}&outputFormat=application/json";
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            _auth.Autenticar(req);
            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var json = JObject.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));

            // Only the first feature type is read; without a featureTypes array, Nome stays null
            // and no fields are collected.
            var ft = (json["featureTypes"] as JArray)?[0];
            var desc = new DescricaoCamada
            {
                Namespace = (string)json["targetNamespace"],
                Prefixo = (string)json["targetPrefix"],
                Nome = (string)ft?["typeName"]
            };
            foreach (var p in ((ft?["properties"]) as JArray ?? new JArray()))
            {
                string campo = (string)p["name"];
                string tipo = (string)p["type"] ?? "";
                string localType = (string)p["localType"] ?? "";
                // For example, properties id:xsd:int, geom:gml:MultiPolygonPropertyType and
                // tema:xsd:string give Campos [id, tema] and CampoGeometria geom, with
                // TipoGeometria taken from geom's localType. Only the first gml property is kept;
                // any later one is dropped from both lists.
                if (tipo.StartsWith("gml:"))
                {
                    // propriedade geométrica
                    if (desc.CampoGeometria == null) { desc.CampoGeometria = campo; desc.TipoGeometria = localType; }
                }
                else
                {
                    desc.Campos.Add(campo);
                }
            }
            return desc;
        }

        /// <summary>
        /// Combinações distintas dos campos pedidos, lidas de todos os registros da camada.
        /// </summary>
        public async Task<List<string[]>> DistintosAsync(string typeName, params string[] campos)
        {
            // propertyName limits the response to the requested fields, and at most 100000
            // features are read.
            string url = $"{WfsUrl}?service=WFS&version=2.0.0&request=GetFeature&typeNames={Uri.EscapeDataString(typeName)}" +
                         $"&outputFormat=application/json&propertyName={Uri.EscapeDataString(string.Join(",", campos))}&count=100000";
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            _auth.Autenticar(req);
            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var json = JObject.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            var vistos = new HashSet<string>();
            var preenchidos = new List<string[]>();
            foreach (JToken f in (json["features"] as JArray ?? new JArray()))
            {
                var linha = new string[campos.Length];
                for (int i = 0; i < campos.Length; i++)
                    linha[i] = (((JValue)f["properties"]?[campos[i]])?.Value)?.ToString();
                if (vistos.Add(string.Join("\u0001", linha)))
                    preenchidos.Add(linha); // desduplica
            }
            return preenchidos;
        }

        /// <summary>Hash determinístico dos atributos.</summary>
        public static string HashAtributos(IDictionary<string, object> atributos)
        {
            var sb = new StringBuilder();
            var chaves = new List<string>(atributos.Keys);
            // Ordinal sorting makes the hash independent of insertion order: {b=2, a=1} and {a=1,
            // b=2} both serialize to "a=1;b=2;".
            chaves.Sort(StringComparer.Ordinal);
            foreach (var c in chaves)
                sb.Append(c).Append('=').Append(atributos[c]?.ToString() ?? "\0").Append(';');
            using (var sha = SHA1.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                // The result is "sha1:" followed by 40 lowercase hex digits.
                return "sha1:" + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Gives 0 when the parent is null, the child is missing or its text is not an integer.
        /// </summary>
        private static int LerInt(XElement el, XName nome)
            => int.TryParse(el?.Element(nome)?.Value, out int v) ? v : 0;
    }

    /// <summary>
    /// Totals read from TransactionSummary, the rid of each inserted feature, and the raw response
    /// XML.
    /// </summary>
    public class WfsTransactionResult
    {
        public int Inseridos { get; set; }
        public int Atualizados { get; set; }
        public int Excluidos { get; set; }
        /// <summary>
        /// Get-only and created empty; EnviarTransactionAsync adds to it.
        /// </summary>
        public List<string> IdsInseridos { get; } = new List<string>();
        public string RespostaXml { get; set; }
    }

    /// <summary>Resumo de uma camada WFS: namespace e campos, para montar XML de transação.</summary>
    public class DescricaoCamada
    {
        public string Namespace { get; set; }
        public string Prefixo { get; set; }
        public string Nome { get; set; }             // typeName do serviço
        public string CampoGeometria { get; set; }
        public string TipoGeometria { get; set; }
        public List<string> Campos { get; } = new List<string>();

        /// <summary>
        /// Checks only the non-geometry fields, with a case-sensitive match on "tema".
        /// </summary>
        public bool TemTema
            => Campos.Contains("tema");
    }

    internal static class Ext
    {
        public static Task<string> ReadAsStringAsyncSafe(this HttpContent c) => c.ReadAsStringAsync();

        /// <summary>
        /// Returns the first element or null, without further enumeration.
        /// </summary>
        public static XElement FirstOrDefaultSafe(this IEnumerable<XElement> xs)
        {
            foreach (var x in xs) return x;
            return null;
        }
    }
}
