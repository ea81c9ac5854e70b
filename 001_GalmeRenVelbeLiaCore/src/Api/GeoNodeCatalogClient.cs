/*
 * Queries a GeoNode portal's REST API for datasets and 3D resources and turns each JSON item into
 * a DatasetGeoNode through one shared parser. It also fetches thumbnails and WMS map images from
 * the same portal. Every request is built on the auth client's base URL and passed through its
 * Autenticar before being sent on one HttpClient kept for the object's lifetime. The listings read
 * pages of 100 and stop at an empty page, at the reported total or at a short page, with a cap of
 * 50 pages. WMS takes two steps: UrlWms builds a GetMap URL, then BaixarWmsAsync downloads it and
 * writes the PNG, turning an XML reply into an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>
    /// Catálogo do GeoNode: lista datasets e tiles3d do portal com bbox geográfico e baixa o
    /// recorte como mosaico raster via WMS.
    /// </summary>
    public class GeoNodeCatalogClient
    {
        private readonly HttpClient _http;
        private readonly GeoNodeAuthClient _auth;

        /// <summary>
        /// When no HttpClient is passed, one is created with a 90-second timeout; a supplied client
        /// keeps its own settings.
        /// </summary>
        public GeoNodeCatalogClient(GeoNodeAuthClient auth, HttpClient http = null)
        {
            _auth = auth;
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        }

        public string BaseUrl => _auth.BaseUrl;

        /// <summary>Datasets do GeoNode, com bbox geográfico.</summary>
        public async Task<List<DatasetGeoNode>> ListarDatasetsAsync()
        {
            var lista = new List<DatasetGeoNode>();
            int pagina = 1;
            while (true)
            {
                string url = $"{_auth.BaseUrl}/api/v2/datasets/?page_size=100&advertised=all&page={pagina}";
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                _auth.Autenticar(req);
                HttpResponseMessage resp = await _http.SendAsync(req).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject raiz = JObject.Parse(json);
                JArray datasets = raiz["datasets"] as JArray;
                // A missing or empty "datasets" array ends paging even when the total says more
                // remain.
                if (datasets == null || datasets.Count == 0) break;
                foreach (JToken d in datasets)
                    lista.Add(Ler(d));
                // Without "total" in the reply, the count collected so far is used, so the loop
                // stops after the first page. With a total of 230, pages 1, 2 and 3 bring 100, 100
                // and 30 items, and the check stops at 230 >= 230.
                int total = (int?)raiz["total"] ?? lista.Count;
                if (lista.Count >= total) break;
                // Pre-increment: once page 50 has been read the counter becomes 51 and the loop
                // ends, so at most 5000 items are listed.
                if (++pagina > 50) break;
            }
            return lista;
        }

        /// <summary>Recursos de nuvem pontual (3D Tiles e nuvem de pontos) do GeoNode.</summary>
        public async Task<List<DatasetGeoNode>> ListarTiles3dAsync()
        {
            string semFiltro = "page_size=100&advertised=all";
            // An HttpRequestException from either filtered pass, including a non-success status
            // raised by EnsureSuccessStatusCode, drops any partial result and falls back to one
            // unfiltered scan; other exceptions propagate.
            try
            {
                var lista = await VarrerRecursos3dAsync("filter%7Bsubtype%7D=3dtiles&page_size=100&advertised=all").ConfigureAwait(false);

                // Point clouds whose Pk already came from the 3dtiles pass are skipped, so a
                // resource matching both filters appears once.
                var nuvens = await VarrerRecursos3dAsync("filter%7Bsubtype%7D=pointcloud&page_size=100&advertised=all").ConfigureAwait(false);
                foreach (var p in nuvens)
                    if (!lista.Any(x => x.Pk == p.Pk))
                        lista.Add(p);

                return lista;
            }
            catch (HttpRequestException)
            {
                // sem o filtro por subtipo, varre tudo e separa no cliente
                return await VarrerRecursos3dAsync(semFiltro).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// queryBase must already be URL-encoded; only the page number is appended here.
        /// </summary>
        private async Task<List<DatasetGeoNode>> VarrerRecursos3dAsync(string queryBase)
        {
            var lista = new List<DatasetGeoNode>();
            int pagina = 1;
            while (true)
            {
                string url = $"{_auth.BaseUrl}/api/v2/resources/?{queryBase}&page={pagina}";
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                _auth.Autenticar(req);
                HttpResponseMessage resp = await _http.SendAsync(req).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject raiz = JObject.Parse(json);
                // Accepts items under either "resources" or "datasets", whichever the reply
                // carries.
                JArray arr = (raiz["resources"] ?? raiz["datasets"]) as JArray;
                if (arr == null || arr.Count == 0) break;
                foreach (JToken d in arr)
                {
                    DatasetGeoNode ds = Ler(d);
                    // Keeps only items the model flags as 3D tiles or a published cloud, even when
                    // the server already filtered by subtype.
                    if (ds.EhTiles3d || ds.EhNuvemPublicada)
                        lista.Add(ds);
                }
                // There is no total here, so a page shorter than 100 counts as the last. A final
                // page of exactly 100 costs one more request, which comes back empty and stops the
                // loop above.
                if (arr.Count < 100) break;
                if (++pagina > 50) break;
            }
            return lista;
        }

        /// <summary>
        /// A missing pk becomes 0; missing string fields stay null.
        /// </summary>
        private static DatasetGeoNode Ler(JToken d)
        {
            string alternate = (string)d["alternate"];
            var ds = new DatasetGeoNode
            {
                Pk = (int?)d["pk"] ?? 0,
                Alternate = alternate,
                Titulo = (string)d["title"],
                Subtipo = (string)d["subtype"],
                Abstract = (string)d["abstract"],
                ThumbnailUrl = (string)d["thumbnail_url"]
            };
            // extent.coords must hold exactly four entries, read as minX, minY, maxX, maxY;
            // otherwise BboxGeografico stays unset.
            var coords = d["extent"]?["coords"] as JArray;
            if (coords != null && coords.Count == 4)
            {
                ds.BboxGeografico = new Bbox
                {
                    MinX = (double)coords[0],
                    MinY = (double)coords[1],
                    MaxX = (double)coords[2],
                    MaxY = (double)coords[3]
                };
            }
            // PodeEditar is set only when perms contains the exact string "change_dataset_data".
            var perms = d["perms"] as JArray;
            if (perms != null)
                foreach (JToken p in perms)
                    if ((string)p == "change_dataset_data") { ds.PodeEditar = true; break; }
            return ds;
        }

        /// <summary>
        /// Pasta em /nuvem/ do recurso publicado, tirada dos links do recurso; null se
        /// nenhum link apontar para ela.
        /// </summary>
        public async Task<string> PastaNuvemAsync(int pk)
        {
            // Any failure, whether network, bad JSON or a non-success status, yields null rather
            // than an exception.
            try
            {
                string url = $"{_auth.BaseUrl}/api/v2/resources/{pk}/";
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                _auth.Autenticar(req);
                HttpResponseMessage resp = await _http.SendAsync(req).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject raiz = JObject.Parse(json);
                // Reads links from a "resource" wrapper when present, else from the root object.
                JToken res = raiz["resource"] ?? raiz;
                JArray links = res["links"] as JArray;
                if (links != null)
                    foreach (JToken l in links)
                    {
                        string href = (string)l["url"] ?? (string)l["link"] ?? "";
                        int i = href.IndexOf("/nuvem/", StringComparison.OrdinalIgnoreCase);
                        if (i >= 0)
                        {
                            // 7 is the length of "/nuvem/", and only the first path segment after
                            // it is kept. For ".../nuvem/Obra%20A/tileset.json" the segment is
                            // "Obra%20A", returned as "Obra A". The first link with a non-empty
                            // segment wins.
                            string pasta = href.Substring(i + 7).TrimStart('/').Split('/')[0];
                            if (!string.IsNullOrWhiteSpace(pasta))
                                return Uri.UnescapeDataString(pasta);
                        }
                    }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>Miniatura do dataset (quando o serviço remoto fornece).</summary>
        public async Task<byte[]> BaixarMiniaturaAsync(DatasetGeoNode ds)
        {
            if (string.IsNullOrEmpty(ds.ThumbnailUrl)) return null;
            // URLs starting with "http" are used as they are; relative ones are joined to the base
            // URL with a single slash.
            string url = ds.ThumbnailUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? ds.ThumbnailUrl
                : _auth.BaseUrl + "/" + ds.ThumbnailUrl.TrimStart('/');
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            _auth.Autenticar(req);
            // Only sending and reading sit in the try; there a failure gives null instead of
            // throwing.
            try
            {
                var resp = await _http.SendAsync(req).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// URL do mapa WMS da layer na extensão — o GeoServer do portal gera o mosaico
        /// já recortado.
        /// </summary>
        public string UrlWms(string alternate, Bbox bbox, int epsg, int larguraPx, int alturaPx)
        {
            string crs = $"EPSG:{epsg}";
            // Invariant formatting keeps a dot as decimal separator in every culture, so 1.5 never
            // becomes "1,5" and breaks the comma-separated bbox.
            string bb = FormattableString.Invariant($"{bbox.MinX},{bbox.MinY},{bbox.MaxX},{bbox.MaxY}");
            // Only the layer name is escaped; the bbox is read in the units of the given EPSG
            // code.
            return $"{_auth.BaseUrl}/geoserver/ows?service=WMS&version=1.1.1&request=GetMap" +
                   $"&layers={Uri.EscapeDataString(alternate)}&styles=&srs={crs}&bbox={bb}" +
                   $"&width={larguraPx}&height={alturaPx}&format=image/png&transparent=true";
        }

        /// <summary>Baixa a imagem WMS para um arquivo PNG (verifica que veio imagem, não erro XML).</summary>
        public async Task<string> BaixarWmsAsync(string url, string destino)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            _auth.Autenticar(req);
            HttpResponseMessage resp = await _http.SendAsync(req).ConfigureAwait(false);
            // HTTP error statuses throw before the content type is checked.
            resp.EnsureSuccessStatusCode();
            string tipo = resp.Content.Headers.ContentType?.MediaType ?? "";
            byte[] bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // Any media type containing "xml" is taken as a WMS error report, and nothing is
            // written to disk.
            if (tipo.Contains("xml"))
            {
                throw new InvalidOperationException(ExtrairExcecaoWms(bytes));
            }
            // The destination folder is created when the path names one; an existing file is
            // overwritten.
            string pastaDestino = System.IO.Path.GetDirectoryName(destino);
            if (!string.IsNullOrEmpty(pastaDestino))
                System.IO.Directory.CreateDirectory(pastaDestino);
            System.IO.File.WriteAllBytes(destino, bytes);
            return destino;
        }

        private static string ExtrairExcecaoWms(byte[] bytes)
        {
            string texto = System.Text.Encoding.UTF8.GetString(bytes);
            try
            {
                var doc = System.Xml.Linq.XDocument.Parse(texto);
                // Takes the first element named ServiceException, whatever its namespace.
                var enviado = System.Linq.Enumerable.FirstOrDefault(doc.Descendants(), e =>
                    e.Name.LocalName == "ServiceException");
                string inner = enviado?.Value.Trim();
                if (!string.IsNullOrWhiteSpace(inner))
                {
                    // primeira linha útil da stack, sem ruído
                    string linha = System.Linq.Enumerable.FirstOrDefault(inner.Split('\n').Select(l => l.Trim()),
                        l => l.Length > 0 && !l.StartsWith("at ") && !l.Contains("Exception:"));
                    // The chosen line is the first non-blank trimmed line that neither starts with
                    // "at " nor contains "Exception:"; if none qualifies, the first 200 characters
                    // of the exception text are used.
                    return "o servidor recusou a requisição WMS — " + (linha ?? inner.Substring(0, Math.Min(200, inner.Length)));
                }
            }
            catch { }
            // Reached when the XML does not parse or has no ServiceException text, and then quotes
            // the first 300 characters of the raw reply.
            return "o servidor recusou a requisição WMS: " + texto.Substring(0, Math.Min(texto.Length, 300));
        }
    }
}
