/*
 * Wraps every HTTP call the tree features make, each request authenticated through the shared auth
 * client and sent through one HttpClient. The catalog is assembled from the portal's static
 * catalog and provisional files, with a disk copy used when the download fails, and then topped up
 * with species from the central API while online. Tree submissions follow create, then upload
 * photo or 3D file, then query or act, all addressed by the id in the URL. Central calls go
 * through Pedir and the portal's planted-tree routes through PedirPortal. Both turn failed
 * statuses into InvalidOperationException carrying the server's own message when the body has one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Vegetacao;

namespace GalmeRen.VelbeLia.Core.Api
{

    /// <summary>Canal de árvores: o portal serve o catálogo, a central guarda o que chega de árvore nova
    /// e as árvores plantadas são gravadas por município.</summary>
    public class ArvoreFotoClient
    {
        private readonly HttpClient _http;
        private readonly GeoNodeAuthClient _auth;
        public ArvoreFotoClient(GeoNodeAuthClient auth, HttpClient http = null)
        {
            _auth = auth;
            // When no client is injected, one with a three-minute timeout is created; an injected
            // client keeps whatever timeout it already has.
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        }
        private string Portal { get { return _auth.BaseUrl.TrimEnd('/'); } }
        private string Central
        {
            get
            {
                string envioTeste = Environment.GetEnvironmentVariable("GM_CENTRAL_TESTE");
                string apiBase = envioTeste ?? (Portal + "/geopdg-api/api/v1");
                return apiBase.TrimEnd('/') + "/central";
            }
        }
        /// <summary>
        /// An empty body is treated as an empty object, and a non-JSON body leaves resp null, so a
        /// successful non-JSON reply still returns an empty JObject.
        /// </summary>
        private async Task<JToken> Pedir(HttpMethod m, string url, HttpContent corpo = null)
        {
            using (HttpRequestMessage req = new HttpRequestMessage(m, url))
            {
                _auth.Autenticar(req);
                if (corpo != null) req.Content = corpo;
                using (HttpResponseMessage r = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    string txt = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JToken resp = null;
                    try { resp = string.IsNullOrWhiteSpace(txt) ? new JObject() : JToken.Parse(txt); } catch { /* não é JSON */ }
                    if (!r.IsSuccessStatusCode)
                    {
                        // The server's "detail" text is preferred. A 404 with no detail gets a
                        // fixed message, a 401 replaces any detail, and other failures fall back
                        // to the numeric status.
                        string det = (resp as JObject)?["detail"]?.ToString();
                        if (r.StatusCode == HttpStatusCode.NotFound && det == null)
                            det = "o servidor deste portal ainda não tem a árvore por foto";
                        if (r.StatusCode == HttpStatusCode.Unauthorized)
                            det = "entre no portal pelo plugin (login) para usar o catálogo do servidor";
                        throw new InvalidOperationException(det ?? ("o servidor respondeu " + (int)r.StatusCode));
                    }
                    return resp ?? new JObject();
                }
            }
        }
        /// <summary>
        /// Only the exact lowercase strings are accepted, so "Nativa" is rejected; the check runs
        /// before any request is sent.
        /// </summary>
        private static void OrigemObrigatoria(string o)
        {
            if (o != "nativa" && o != "exotica")
                throw new InvalidOperationException("Escolha a origem da planta: Nativa ou Exótica.");
        }
        private static HttpContent Json(JObject o)
        {
            // Serialized compactly as UTF-8 with a JSON content type, the form every POST body in
            // this class uses.
            return new StringContent(o.ToString(Formatting.None), Encoding.UTF8, "application/json");
        }

        /// <summary>Catálogo de árvores do servidor.</summary>
        public async Task<List<EspecieServidor>> CatalogoAsync(string pastaCache = null)
        {
            // The catalog must download and parse; the provisional file is optional and becomes
            // null on any error.
            List<EspecieServidor> lista = new List<EspecieServidor>();
            JToken cat, prov;
            bool online = true;
            try
            {
                byte[] bytesCat = await BaixarSemCacheAsync(Portal + "/vegetacao/catalogo.json").ConfigureAwait(false);
                cat = JToken.Parse(Encoding.UTF8.GetString(bytesCat));
                try
                {
                    byte[] bytesProv = await BaixarSemCacheAsync(Portal + "/vegetacao/provisorios.json").ConfigureAwait(false);
                    prov = JToken.Parse(Encoding.UTF8.GetString(bytesProv));
                }
                catch { prov = null; }
                // The cache is written only after both downloads parsed, and a failed write does
                // not stop the load.
                if (pastaCache != null)
                {
                    try
                    {
                        Directory.CreateDirectory(pastaCache);
                        File.WriteAllText(Path.Combine(pastaCache, "catalogo.json"), cat.ToString(Formatting.None), Encoding.UTF8);
                        if (prov != null)
                            File.WriteAllText(Path.Combine(pastaCache, "provisorios.json"), prov.ToString(Formatting.None), Encoding.UTF8);
                    }
                    catch { /* sem cache, segue */ }
                }
            }
            catch when (pastaCache != null && File.Exists(Path.Combine(pastaCache, "catalogo.json")))
            {
                // Reached only when the download or parse failed and a cached catalogo.json
                // exists; without a cache the original exception reaches the caller.
                online = false;
                cat = JToken.Parse(File.ReadAllText(Path.Combine(pastaCache, "catalogo.json"), Encoding.UTF8));
                try
                {
                    string cp = Path.Combine(pastaCache, "provisorios.json");
                    prov = File.Exists(cp) ? JToken.Parse(File.ReadAllText(cp, Encoding.UTF8)) : null;
                }
                catch { prov = null; }
            }
            // Set on every call, so it reflects only the most recent catalog load.
            ListaOffline = !online;
            // Catalog entries are added first and provisional ones after; a null provisional block
            // yields no entries.
            foreach (var blocoItera in new[] { new { J = cat, Prov = false }, new { J = prov, Prov = true } })
            {
                JToken blocoJson = blocoItera.J;
                bool ehProv = blocoItera.Prov;
                foreach (JObject e in (blocoJson?["especies"] as JArray) ?? new JArray())
                {
                    string id = (string)e["id"];
                    string glb = (string)e["glb_cad"];
                    // Entries without an id or a CAD model path are skipped in both blocks.
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(glb)) continue;
                    // The retired flag is honoured only for the main catalog; provisional entries
                    // are kept even when marked retired.
                    if (!ehProv)
                    {
                        bool? retSt = (bool?)e["retirada"];
                        if (retSt == true) continue;
                    }
                    string versao = (string)e["glb_kb"];
                    // Defaults are height 8 and crown 5, with the crown taken from copa_modelo_m,
                    // then copa_m.tipica. Provisional entries get no thumbnail URL, and Provisorio
                    // is also true for catalog entries that flag themselves provisional.
                    lista.Add(new EspecieServidor
                    {
                        Id = id, NomeComum = (string)e["nome_comum"],
                        NomeCientifico = (string)e["nome_cientifico"] ?? "",
                        Familia = (string)e["familia"],
                        Porte = (double?)e["porte_m"] ?? 8,
                        Copa = (double?)e["copa_modelo_m"] ?? (double?)(e["copa_m"] as JObject)?["tipica"] ?? 5,
                        UrlGlbCad = CatalogoRs.ComVersao(Absoluta(Portal + "/vegetacao/", glb), versao),
                        UrlGlbCadLeve = string.IsNullOrEmpty((string)e["glb_cad_leve"]) ? null : CatalogoRs.ComVersao(Absoluta(Portal + "/vegetacao/", (string)e["glb_cad_leve"]), versao),
                        UrlMiniatura = ehProv ? null : Central + "/arvores-miniatura/" + Uri.EscapeDataString(id),
                        Credito = (string)e["credito"],
                        Status = "aprovada", Envio = false,
                        GlbKb = versao, Provisorio = ehProv || (bool?)e["provisorio"] == true,
                        FichaRs = (string)e["ficha_rs"]
                    });
                    // Origin and categories are filled in on the entry just added.
                    Classificar(lista[lista.Count - 1], e);
                }
            }
            // From cache the central is not contacted, so offline lists contain only portal
            // species.
            if (!online) return lista;
            JToken envio;
            // Any central failure is swallowed and the portal species are still returned.
            try { envio = await Pedir(HttpMethod.Get, Central + "/arvores-catalogo").ConfigureAwait(false); }
            catch { envio = null; }
            // Central entries need only a model URL and no retired flag; there is no id check
            // here, unlike the portal blocks.
            foreach (JObject e in (JArray)envio?["especies"] ?? new JArray())
            {
                if (string.IsNullOrEmpty((string)e["glb_cad"])) continue;
                if ((bool?)e["retirada"] == true) continue;
                // Central defaults differ from the portal's (height 6, crown 4), URLs are used as
                // given without Absoluta, and the status defaults to "aprovada" when missing.
                lista.Add(new EspecieServidor
                {
                    Id = (string)e["id"], NomeComum = (string)e["nome_comum"],
                    NomeCientifico = (string)e["nome_cientifico"], Familia = (string)e["familia"],
                    Porte = (double?)e["porte_m"] ?? 6,
                    Copa = (double?)e["copa_modelo_m"] ?? 4,
                    UrlGlbCad = (string)e["glb_cad"], UrlMiniatura = (string)e["miniatura_png"],
                    Credito = (string)e["credito"], Status = (string)e["status"] ?? "aprovada", Envio = true,
                    BytesCad = (long?)(e["bytes"] as JObject)?["modelo__cad.glb"]
                });
                Classificar(lista[lista.Count - 1], e);
            }
            return lista;
        }
        /// <summary>
        /// Categoria defaults to "arvore" and empty category strings are dropped. EmVaso is true
        /// whenever the "afundar_m" key is present, even with a JSON null value.
        /// </summary>
        private static void Classificar(EspecieServidor s, JObject e)
        {
            s.Origem = (string)e["origem"]; s.Categoria = (string)e["categoria"] ?? "arvore";
            s.Categorias = ((e["categorias"] as JArray) ?? new JArray()).Select(x => (string)x).Where(x => !string.IsNullOrEmpty(x)).ToArray();
            s.EmVaso = e["afundar_m"] != null;
        }
        public async Task<JObject> CriarModelo3dAsync(string nomeComum, string nomeCientifico, string familia,
            double? altura, string origemPlanta, bool terceiros, string autorLicenca)
        {
            // Origin is validated before building the body, so an invalid choice never reaches the
            // server.
            OrigemObrigatoria(origemPlanta);
            JObject o = new JObject
            {
                ["tipo"] = "modelo3d",
                ["nome_comum"] = nomeComum, ["nome_cientifico"] = nomeCientifico, ["familia"] = familia ?? "",
                ["direitos"] = true, ["origem"] = "cad", ["origem_planta"] = origemPlanta,
                ["terceiros"] = terceiros, ["autor_licenca"] = autorLicenca ?? ""
            };
            // Height is sent as an invariant-culture string, so 12.5 goes out as "12.5" regardless
            // of the machine's locale.
            if (altura.HasValue) o["altura"] = altura.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return (JObject)await Pedir(HttpMethod.Post, Central + "/arvores", Json(o)).ConfigureAwait(false);
        }
        public async Task<JObject> EnviarModelo3dAsync(string id, string arquivo)
        {
            FileInfo fi = new FileInfo(arquivo);
            // The limit is 104,857,600 bytes and is checked before the file is read.
            // FileInfo.Length throws if the file does not exist.
            if (fi.Length > 100L * 1024 * 1024) throw new InvalidOperationException("o arquivo passa de 100 MB; simplifique o modelo ou diminua as texturas");
            // The extension is lowercased first, so "MODELO.GLB" matches ".glb".
            if (!Formatos3D.Contains(fi.Extension.ToLowerInvariant()))
                throw new InvalidOperationException("formato não aceito: envie GLB, glTF, OBJ (com MTL e texturas num .zip), FBX, 3DS, DAE, PLY ou STL, ou um .zip");
            // The whole file is loaded into memory and sent as raw octet-stream.
            ByteArrayContent c = new ByteArrayContent(File.ReadAllBytes(arquivo));
            c.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The original file name goes along escaped in the query string, alongside the id that
            // names the entry in the path.
            return (JObject)await Pedir(HttpMethod.Put, Central + "/arvores/" + id + "/modelo3d?nome=" + Uri.EscapeDataString(fi.Name), c).ConfigureAwait(false);
        }
        /// <summary>
        /// Lowercase with the leading dot, matching the form of FileInfo.Extension after
        /// lowercasing.
        /// </summary>
        public static readonly string[] Formatos3D = { ".glb", ".gltf", ".obj", ".fbx", ".3ds", ".dae", ".ply", ".stl", ".zip" };
        public async Task<JArray> PendentesAsync()
        {
            JObject d = (JObject)await Pedir(HttpMethod.Get, Central + "/arvores-pendentes").ConfigureAwait(false);
            // A reply without "arvores" yields an empty array rather than null.
            return (JArray)d["arvores"] ?? new JArray();
        }
        public async Task<JObject> AdminAsync(string id, string acao, string motivo = null)
        {
            // "motivo" is included only when non-empty, so both null and "" omit the key.
            JObject o = new JObject { ["acao"] = acao };
            if (!string.IsNullOrEmpty(motivo)) o["motivo"] = motivo;
            return (JObject)await Pedir(HttpMethod.Post, Central + "/arvores/" + id + "/admin", Json(o)).ConfigureAwait(false);
        }
        public async Task<JObject> PublicarArvoresAsync(string municipio, JArray inserir, JArray alterar)
        {
            // Null arrays become empty ones, so the body always carries both "inserir" and
            // "alterar".
            JObject o = new JObject { ["municipio"] = municipio, ["inserir"] = inserir ?? new JArray(), ["alterar"] = alterar ?? new JArray() };
            return await PedirPortal(HttpMethod.Post, "arvores/", o).ConfigureAwait(false);
        }
        private static string Absoluta(string baseUrl, string x)
        {
            // Absolute http(s) URLs pass through unchanged, case-insensitively.
            if (x.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || x.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return x;
            return x.StartsWith("/") ? new Uri(new Uri(baseUrl), x).ToString() : baseUrl + Uri.EscapeDataString(x);
        }
        /// <summary>Peso do arquivo a partir do cabeçalho (HEAD), sem baixar o corpo; null sem avisar quando não dá.</summary>
        public async Task<long?> TamanhoAsync(string url)
        {
            // Any exception or failed status gives null. The result can also be null when the
            // server omits Content-Length.
            try
            {
                using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Head, url))
                {
                    _auth.Autenticar(req);
                    using (HttpResponseMessage r = await _http.SendAsync(req).ConfigureAwait(false))
                        return r.IsSuccessStatusCode ? r.Content.Headers.ContentLength : null;
                }
            }
            catch { return null; }
        }
        /// <summary>Marca que o último catálogo subiu do cache porque o portal não respondeu.</summary>
        public bool ListaOffline { get; private set; }
        public async Task<byte[]> BaixarSemCacheAsync(string url)
        {
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                _auth.Autenticar(req);
                // No-cache asks intermediaries for a fresh copy, which keeps the catalog files
                // current.
                req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using (HttpResponseMessage r = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    if (!r.IsSuccessStatusCode)
                        throw new InvalidOperationException("o servidor respondeu " + (int)r.StatusCode + " ao baixar " + url.Split('?')[0].Split('/').Last());
                    return await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
            }
        }
        /// <summary>Baixa um arquivo do portal.</summary>
        public async Task<byte[]> BaixarAsync(string url)
        {
            // Same as BaixarSemCacheAsync but without the no-cache header and with a generic error
            // message.
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                _auth.Autenticar(req);
                using (HttpResponseMessage r = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    if (!r.IsSuccessStatusCode)
                        throw new InvalidOperationException("o servidor respondeu " + (int)r.StatusCode + " ao baixar o arquivo");
                    return await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
            }
        }
        /// <summary>Lista de espécies da flora; a versão memorizada vale 30 dias.</summary>
        public async Task<List<EspecieFlora>> FloraAsync(string cacheArquivo)
        {
            string txt = null;
            try
            {
                // The cache is fresh when last written under 30 days ago by local time; a read
                // error just falls back to the network.
                if (File.Exists(cacheArquivo) && DateTime.Now - File.GetLastWriteTime(cacheArquivo) < TimeSpan.FromDays(30))
                    txt = File.ReadAllText(cacheArquivo, Encoding.UTF8);
            }
            catch { txt = null; }
            if (txt == null)
            {
                // Unlike the catalog, network errors here are not caught and reach the caller.
                JToken resp = await Pedir(HttpMethod.Get, Central + "/arvores-flora").ConfigureAwait(false);
                txt = resp.ToString(Formatting.None);
                // A failed cache write is ignored; the downloaded text is still used.
                try { Directory.CreateDirectory(Path.GetDirectoryName(cacheArquivo)); File.WriteAllText(cacheArquivo, txt, Encoding.UTF8); }
                catch { /* sem cache, segue só com a versão pedida */ }
            }
            // Each entry is a positional array: scientific name, family, list of popular names, an
            // unused fourth slot, origin and a native flag. For ["X y","F",["a"],0,"nativa",1],
            // Origem is "nativa" and NativaRs is true. Shorter arrays give an empty origin and
            // false.
            return ((JArray)JObject.Parse(txt)["e"] ?? new JArray()).Select(x => new EspecieFlora
            {
                Cientifico = (string)x[0], Familia = (string)x[1],
                Populares = ((JArray)x[2] ?? new JArray()).Select(v => (string)v).ToArray(),
                Origem = ((JArray)x).Count > 4 ? (string)x[4] ?? "" : "",
                NativaRs = ((JArray)x).Count > 5 && (int?)x[5] == 1
            }).ToList();
        }
        /// <summary>
        /// Like CriarModelo3dAsync but without "tipo", third-party or license fields, and with an
        /// optional crown width sent in invariant culture.
        /// </summary>
        public async Task<JObject> CriarAsync(string nomeComum, string nomeCientifico, string familia,
            double? altura, double? copa, string origemPlanta)
        {
            OrigemObrigatoria(origemPlanta);
            JObject o = new JObject
            {
                ["nome_comum"] = nomeComum, ["nome_cientifico"] = nomeCientifico, ["familia"] = familia ?? "",
                ["direitos"] = true, ["origem"] = "cad", ["origem_planta"] = origemPlanta
            };
            if (altura.HasValue) o["altura"] = altura.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (copa.HasValue) o["copa"] = copa.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return (JObject)await Pedir(HttpMethod.Post, Central + "/arvores", Json(o)).ConfigureAwait(false);
        }
        public async Task<JObject> EnviarFotoAsync(string id, string arquivo)
        {
            FileInfo fi = new FileInfo(arquivo);
            // The limit is 20,971,520 bytes.
            if (fi.Length > 20L * 1024 * 1024) throw new InvalidOperationException("a foto passa de 20 MB; envie uma menor");
            string ext = fi.Extension.ToLowerInvariant();
            // ".png" maps to image/png and ".heic"/".heif" to image/heic; any other extension is
            // labelled image/jpeg without inspecting the bytes.
            string tipo = ext == ".png" ? "image/png" : (ext == ".heic" || ext == ".heif") ? "image/heic" : "image/jpeg";
            ByteArrayContent c = new ByteArrayContent(File.ReadAllBytes(arquivo));
            c.Headers.ContentType = new MediaTypeHeaderValue(tipo);
            return (JObject)await Pedir(HttpMethod.Put, Central + "/arvores/" + id + "/foto", c).ConfigureAwait(false);
        }
        public async Task<JObject> EstadoAsync(string id)
        {
            return (JObject)await Pedir(HttpMethod.Get, Central + "/arvores/" + id).ConfigureAwait(false);
        }
        public async Task<JObject> RecorteAsync(string id, string acao)
        {
            return (JObject)await Pedir(HttpMethod.Post, Central + "/arvores/" + id + "/recorte", Json(new JObject { ["acao"] = acao })).ConfigureAwait(false);
        }
        public async Task<JObject> DestinoAsync(string id, string acao)
        {
            return (JObject)await Pedir(HttpMethod.Post, Central + "/arvores/" + id + "/destino", Json(new JObject { ["acao"] = acao })).ConfigureAwait(false);
        }
        public async Task<JArray> MinhasAsync()
        {
            JObject d = (JObject)await Pedir(HttpMethod.Get, Central + "/arvores").ConfigureAwait(false);
            return (JArray)d["arvores"] ?? new JArray();
        }
        public async Task<JObject> ApagarAsync(string id, string plantadas)
        {
            // plantadas must not be null, since Uri.EscapeDataString throws ArgumentNullException
            // on null.
            return (JObject)await Pedir(HttpMethod.Delete, Central + "/arvores/" + id + "?plantadas=" + Uri.EscapeDataString(plantadas)).ConfigureAwait(false);
        }
        public async Task<JObject> FichaAsync(string id, JObject campos)
        {
            return (JObject)await Pedir(HttpMethod.Post, Central + "/arvores/" + id + "/ficha", Json(campos)).ConfigureAwait(false);
        }

        /// <summary>Pedido às rotas de vegetação do portal, onde ficam as árvores plantadas.</summary>
        private async Task<JObject> PedirPortal(HttpMethod m, string caminho, JObject corpo = null)
        {
            // GM_PORTAL_VEG_TESTE, when set, replaces the vegetation route base; caminho is
            // appended after a single slash.
            string baseUrl = (Environment.GetEnvironmentVariable("GM_PORTAL_VEG_TESTE") ?? (Portal + "/gm/vegetacao")).TrimEnd('/');
            using (HttpRequestMessage req = new HttpRequestMessage(m, baseUrl + "/" + caminho))
            {
                _auth.Autenticar(req);
                if (corpo != null) req.Content = Json(corpo);
                using (HttpResponseMessage r = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    string txt = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject resp = null;
                    // Unlike Pedir, an empty or non-JSON body leaves resp null here instead of
                    // becoming an empty object.
                    try { resp = JObject.Parse(txt); } catch { /* não é JSON */ }
                    // A 404 always throws, whatever the body says, with a message chosen by
                    // whether the path targets the per-species route.
                    if (r.StatusCode == HttpStatusCode.NotFound)
                        throw new InvalidOperationException(caminho.StartsWith("especie")
                            ? "este portal ainda não conta as árvores plantadas por espécie (falta atualizar o portal)"
                            : "este portal ainda não tem a rota das árvores plantadas");
                    // A 403 on the planted-tree path without an "erro" field gets a specific
                    // message. This runs before the generic check, which otherwise reports "erro"
                    // or the numeric status.
                    if (r.StatusCode == HttpStatusCode.Forbidden && resp?["erro"] == null && caminho.StartsWith("arvores"))
                        throw new InvalidOperationException("o portal ainda não aceita gravar árvores pelo plugin (falta a rota com o login do plugin)");
                    if (!r.IsSuccessStatusCode)
                        throw new InvalidOperationException((string)resp?["erro"] ?? ("o portal respondeu " + (int)r.StatusCode));
                    return resp ?? new JObject();
                }
            }
        }
        /// <summary>As árvores da espécie que já estão plantadas, por município.</summary>
        public async Task<PlantadasEspecie> PlantadasAsync(string especie)
        {
            JObject d = await PedirPortal(HttpMethod.Get, "especie/?especie=" + Uri.EscapeDataString(especie)).ConfigureAwait(false);
            // DeOutros is true only when the server reports trees by other users and does not
            // report the caller as admin.
            PlantadasEspecie p = new PlantadasEspecie { Total = (int?)d["total"] ?? 0, DeOutros = (bool?)d["de_outros"] == true && (bool?)d["admin"] != true };
            foreach (JObject m in (JArray)d["municipios"] ?? new JArray())
                p.Municipios.Add(((string)m["nome"], (int?)m["n"] ?? 0));
            return p;
        }
        /// <summary>Aplica uma ação às árvores plantadas de uma espécie, opcionalmente com a espécie nova.</summary>
        public Task ResolverPlantadasAsync(string especie, string acao, EspecieServidor nova)
        {
            // "nova" is attached only when a replacement species is given, carrying its id and
            // names.
            JObject o = new JObject { ["especie"] = especie, ["acao"] = acao };
            if (nova != null) o["nova"] = new JObject { ["especie"] = nova.Id, ["nome_comum"] = nova.NomeComum, ["nome_cientifico"] = nova.NomeCientifico };
            // The PedirPortal task is returned directly, so errors surface when the caller awaits
            // it; the response object is discarded.
            return PedirPortal(HttpMethod.Post, "especie/", o);
        }
    }
}
