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
    /// <summary>Um tile a baixar de um plano de mosaico.</summary>
    public class TileMosaico
    {
        public string Url { get; set; }
        /// <summary>Posição do tile dentro do mosaico, em pixels.</summary>
        public int DestinoX { get; set; }
        public int DestinoY { get; set; }
    }

    /// <summary>
    /// Plano de montagem de um mosaico: tudo que precisa estar calculado ANTES de
    /// baixar, porque cada tile cai em uma posição fixa.
    /// </summary>
    public class PlanoMosaico
    {
        public int Largura { get; set; }
        public int Altura { get; set; }
        public Bbox Bbox { get; set; }
        public int TileWidth { get; set; }
        public int TileHeight { get; set; }
        public string Nivel { get; set; }
        public List<TileMosaico> Tiles { get; set; } = new List<TileMosaico>();
    }

    /// <summary>
    /// Orto pelo GeoWebCache (WMTS).
    /// Lê o GetCapabilities da camada e monta apenas os tiles necessários para a
    /// área do modelo, no nível de zoom que atende a resolução pedida.
    /// </summary>
    public class WmtsClient
    {
        private HttpClient _http;
        private readonly GeoNodeAuthClient _auth;
        private bool _carregado;
        private readonly Dictionary<string, CamadaWmts> _camadas =
            new Dictionary<string, CamadaWmts>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TileMatrixSet> _conjuntos =
            new Dictionary<string, TileMatrixSet>(StringComparer.OrdinalIgnoreCase);

        public WmtsClient(GeoNodeAuthClient auth = null, HttpClient http = null)
        {
            // Os tiles são baixados em paralelo. O limite padrão do .NET (2
            // conexões por servidor) fazia as threads disputarem 2 sockets, e um tile
            // que demorava segurava os outros. Com 16, o paralelo
            // de verdade volta a usar a rede.
            if (System.Net.ServicePointManager.DefaultConnectionLimit < 16)
                System.Net.ServicePointManager.DefaultConnectionLimit = 16;
            _auth = auth;
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        }

        /// <summary>Endereço onde os tiles são pedidos.</summary>
        public string BaseUrl { get; private set; }

        // O endereço do GeoWebCache varia conforme o GeoServer está publicado:
        //   /geoserver/gwc/service/wmts/rest/WMTSCapabilities.xml
        //   /geoserver/gwc/service/wmts<…KVP…>
        //   /gwc/service/wmts/rest/WMTSCapabilities.xml           ← sem o GeoServer
        // Segue tentando até achar.
        private static readonly (string capabilities, string tiles)[] Endpoints =
        {
            ("/geoserver/gwc/service/wmts/rest/WMTSCapabilities.xml",
             "/geoserver/gwc/service/wmts"),
            ("/geoserver/gwc/service/wmts?SERVICE=WMTS&VERSION=1.0.0&REQUEST=GetCapabilities",
             "/geoserver/gwc/service/wmts"),
            ("/gwc/service/wmts/rest/WMTSCapabilities.xml", "/gwc/service/wmts"),
            ("/gwc/service/wmts?SERVICE=WMTS&VERSION=1.0.0&REQUEST=GetCapabilities",
             "/gwc/service/wmts"),
            // WMTS pelo endpoint OWS
            ("/geoserver/ows?SERVICE=WMTS&VERSION=1.0.0&REQUEST=GetCapabilities",
             "/geoserver/ows"),
        };

        public async Task CarregarAsync()
        {
            // Once loaded, later calls do nothing; a new client is needed to read the capabilities
            // again.
            if (_carregado) return;
            var tentativas = new System.Text.StringBuilder();
            foreach (var (capabilities, tiles) in Endpoints)
            {
                var req = new HttpRequestMessage(HttpMethod.Get,
                    _auth.BaseUrl + capabilities);
                _auth.Autenticar(req);
                HttpResponseMessage resp;
                // A network failure on one endpoint is recorded and the next endpoint is tried;
                // only when all fail is the combined report thrown.
                try { resp = await _http.SendAsync(req).ConfigureAwait(false); }
                catch (Exception ex)
                        { tentativas.AppendLine("  " + capabilities + "\n      "
                                + ex.Message); continue; }
                // The body is read before the status is checked because the server's error text
                // lives in it.
                string xml = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    tentativas.AppendLine($"  {(int)resp.StatusCode}  {capabilities}");
                    // A mensagem do servidor fica no corpo, nao no cabecalho — e ela
                    // que diz a causa (LayerNotDefined ⇒ camada nao publicada).
                    string detalhe = Detalhe(xml);
                    if (detalhe != null) tentativas.AppendLine("      " + detalhe);
                    continue;
                }
                // Guards against a 200 response that is not a capabilities document, such as a
                // login page.
                if (xml.IndexOf("Capabilities", StringComparison.OrdinalIgnoreCase) < 0)
                { tentativas.AppendLine("  resposta inesperada em " + capabilities); continue; }
                try { Analisar(xml); }
                catch (System.Xml.XmlException ex)
                { tentativas.AppendLine("  resposta inesperada em " + capabilities + "\n      " + ex.Message); continue; }
                // A valid document with no layers moves on to the next endpoint; layers parsed
                // from it remain in the dictionaries.
                if (_camadas.Count > 0)
                {
                    BaseUrl = _auth.BaseUrl + tiles;
                    UltimoXml = xml;
                    _carregado = true;
                    return;
                }
                tentativas.AppendLine("  sem camadas em " + capabilities);
            }
            throw new InvalidOperationException(
                "não encontrei o serviço WMTS (GeoWebCache) neste servidor.\n"
                + tentativas + "\nUse WMS para esta camada.");
        }

        /// <summary>
        /// O GetCapabilities exatamente como o servidor o devolveu.
        /// </summary>
        public string UltimoXml { get; private set; }

        /// <summary>
        /// Distingue erro do servidor de resposta legítima:
        ///   "LayerNotDefined: no layer named ..."  → camada ausente/renomeada
        /// Retorna null para corpo vazio.
        /// </summary>
        private static string Detalhe(string corpo)
        {
            if (string.IsNullOrWhiteSpace(corpo)) return null;
            try
            {
                var doc = XDocument.Parse(corpo);
                string msg = doc.Descendants()
                    .FirstOrDefault(e => e.Name.LocalName == "ExceptionText"
                                      || e.Name.LocalName == "ServiceException")?.Value;
                // Only the first line of the exception text is kept so the report stays one line
                // per attempt.
                if (!string.IsNullOrWhiteSpace(msg)) return msg.Trim().Split('\n')[0].Trim();
            }
            catch { }
            // Corpo que nao e XML — geralmente pagina de "faca login"
            var curto = corpo.Replace('\n', ' ').Replace('\r', ' ').Trim();
            // Cut to 160 characters so an HTML page does not flood the message.
            return curto.Substring(0, Math.Min(160, curto.Length));
        }

        /// <summary>
        /// Carrega a partir de um capabilities já baixado, com o endereço dos tiles informado.
        /// </summary>
        public void CarregarDeXml(string xml, string baseUrlTiles)
        {
            Analisar(xml);
            BaseUrl = baseUrlTiles;
            UltimoXml = xml;
            // Unlike CarregarAsync, this always parses and never throws for an empty layer list;
            // loaded stays false if no layer was found.
            _carregado = _camadas.Count > 0;
        }

        private void Analisar(string xml)
        {
            XDocument doc = XDocument.Parse(xml);
            foreach (var lay in doc.Descendants().Where(e => e.Name.LocalName == "Layer"))
            {
                // Layers without an identifier are skipped; a repeated identifier overwrites the
                // earlier entry.
                string id = lay.Elements().FirstOrDefault(e => e.Name.LocalName == "Identifier")?.Value;
                if (string.IsNullOrEmpty(id)) continue;
                var cam = new CamadaWmts { Id = id };
                // Preferência: image/vnd.jpeg-png, depois PNG, depois JPEG e, por
                // fim, o primeiro formato publicado.
                var formatos = lay.Elements()
                    .Where(e => e.Name.LocalName == "Format")
                    .Select(e => e.Value).ToList();
                cam.Formato = formatos.FirstOrDefault(f => f == "image/vnd.jpeg-png")
                    ?? formatos.FirstOrDefault(f => f == "image/png")
                       ?? formatos.FirstOrDefault(f => f.Contains("png"))
                          ?? formatos.FirstOrDefault(f => f.Contains("jpeg"))
                             ?? formatos.FirstOrDefault() ?? "image/png";
                foreach (var link in lay.Elements().Where(e => e.Name.LocalName == "TileMatrixSetLink"))
                {
                    string m = link.Elements().FirstOrDefault(e => e.Name.LocalName == "TileMatrixSet")?.Value;
                    if (!string.IsNullOrEmpty(m)) cam.MatrixSets.Add(m);
                }
                _camadas[id] = cam;
            }

            foreach (var ms in doc.Descendants().Where(e => e.Name.LocalName == "TileMatrixSet"))
            {
                string id = ms.Elements().FirstOrDefault(e => e.Name.LocalName == "Identifier")?.Value;
                string crs = ms.Elements().FirstOrDefault(e => e.Name.LocalName == "SupportedCRS")?.Value;
                // A set without a CRS is skipped because its EPSG drives every lookup by reference
                // system.
                if (string.IsNullOrEmpty(id) || crs == null) continue;
                var conj = new TileMatrixSet { Id = id, Crs = crs, Epsg = EpsgDe(crs) };
                foreach (var tm in ms.Elements().Where(e => e.Name.LocalName == "TileMatrix"))
                {
                    string[] o = (Texto(tm, "TopLeftCorner") ?? "").Split(
                        new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Levels without a two-number TopLeftCorner are dropped, since tile positions
                    // cannot be computed from them.
                    if (o.Length < 2) continue;
                    conj.Niveis.Add(new TileMatrix
                    {
                        Id = Texto(tm, "Identifier"),
                        ScaleDenominator = Num(Texto(tm, "ScaleDenominator")),
                        TopLeftX = Num(o[0]), TopLeftY = Num(o[1]),
                        TileWidth = (int)Num(Texto(tm, "TileWidth")),
                        TileHeight = (int)Num(Texto(tm, "TileHeight")),
                        MatrixWidth = (int)Num(Texto(tm, "MatrixWidth")),
                        MatrixHeight = (int)Num(Texto(tm, "MatrixHeight")),
                    });
                }
                // Menos detalhado primeiro, para a escolha de nível partir dele.
                conj.Niveis = conj.Niveis.OrderByDescending(n => n.ScaleDenominator).ToList();
                _conjuntos[id] = conj;
            }
        }

        private static string Texto(XElement pai, string nome) =>
            pai.Elements().FirstOrDefault(e => e.Name.LocalName == nome)?.Value;

        /// <summary>
        /// Invariant culture so a decimal point parses the same on a comma-locale machine;
        /// unreadable numbers become 0.
        /// </summary>
        private static double Num(string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;

        private static int EpsgDe(string crs)
        {
            // "urn:ogc:def:crs:EPSG::31982" ou "EPSG:31982"
            var partes = crs.Split(':');
            // Scans from the end so the code is taken from the last numeric part, which covers
            // both URN and short forms; a CRS with no number gives 0.
            for (int i = partes.Length - 1; i >= 0; i--)
                if (int.TryParse(partes[i], out int v)) return v;
            return 0;
        }

        public bool TemCamada(string nome) => _camadas.ContainsKey(nome);
        /// <summary>A camada tem tiles (um conjunto com níveis) no SRC.</summary>
        public bool TemTile(string nome, int epsg) => nome != null && ConjuntoPara(nome, epsg)?.Niveis.Count > 0;
        public string FormatoDe(string nome) =>
            _camadas.TryGetValue(nome, out var c) ? c.Formato : null;

        // ----------------------------------------------------------------
        // Escolha do nível de zoom
        // ----------------------------------------------------------------

        /// <summary>Conjunto de tiles da camada no SRC informado.</summary>
        public TileMatrixSet ConjuntoPara(string camada, int epsg)
        {
            if (!_camadas.TryGetValue(camada, out var cam)) return null;
            foreach (var id in cam.MatrixSets)
            {
                if (_conjuntos.TryGetValue(id, out var c) && c.Epsg == epsg) return c;
            }
            return null;
        }

        /// <summary>
        /// Conjunto de tiles para um SRC, independente da camada. Quando há
        /// vários, prefere o que tem mais níveis.
        /// </summary>
        public TileMatrixSet ConjuntoGlobalPorEpsg(int epsg)
        {
            TileMatrixSet melhor = null;
            foreach (var c in _conjuntos.Values)
            {
                // Sets with no levels are ignored because no plan could be built from them.
                if (c.Epsg != epsg || c.Niveis.Count == 0) continue;
                if (melhor == null || c.Niveis.Count > melhor.Niveis.Count) melhor = c;
            }
            return melhor;
        }

        /// <summary>SRCs em que a camada está disponível.</summary>
        public IEnumerable<int> EpsgDisponiveis(string camada)
        {
            if (!_camadas.TryGetValue(camada, out var cam)) return Enumerable.Empty<int>();
            return cam.MatrixSets.Where(_conjuntos.ContainsKey).Select(id => _conjuntos[id].Epsg).Distinct();
        }

        /// <summary>
        /// Monta o plano de mosaico para a área: escolhe o nível de zoom que dá a
        /// resolução pedida e lista os tiles para cobrir a caixa.
        /// </summary>
        public PlanoMosaico Planejar(string camada, Bbox bbox, int epsg,
                                     double resolucaoAlvo, int maxTiles = 400)
        {
            var conj = ConjuntoPara(camada, epsg);
            if (conj == null || conj.Niveis.Count == 0) return null;
            if (!_camadas.ContainsKey(camada)) return null;

            // Do menos detalhado para o mais, até atingir a resolução ou o limite de tiles.
            TileMatrix nivel = null;
            foreach (var n in conj.Niveis)
            {
                // The 0.28 mm pixel size turns the scale denominator into ground metres per pixel;
                // for example, 1:2000 gives 0.56 m per pixel, so a 256-pixel tile spans 143.36 m.
                double mpx = n.ScaleDenominator * 0.00028; // OGC: 0,28 mm por pixel
                // The +1 allows for the box straddling a tile edge on each side, so the estimate
                // can run one tile over the exact count and never under it.
                int cols = (int)Math.Ceiling((bbox.MaxX - bbox.MinX) / (mpx * n.TileWidth)) + 1;
                int rows = (int)Math.Ceiling((bbox.MaxY - bbox.MinY) / (mpx * n.TileHeight)) + 1;
                // Levels run from least to most detailed, so once one level exceeds the tile
                // budget every later level does too; the previous level is kept.
                if (cols * rows > maxTiles) break;
                nivel = n;
                // Stops at the first level whose pixel is at least as fine as the target, so no
                // finer level (and more tiles) is downloaded needlessly.
                if (mpx <= resolucaoAlvo) break; // já detalhado o bastante
            }
            // Even the coarsest level exceeded the budget; it is used anyway so a plan still comes
            // back.
            if (nivel == null) nivel = conj.Niveis[0];

            double res = nivel.ScaleDenominator * 0.00028;
            double tamX = res * nivel.TileWidth, tamY = res * nivel.TileHeight;

            // Índice dos tiles que cobrem a caixa
            int c0 = (int)Math.Floor((bbox.MinX - nivel.TopLeftX) / tamX);
            int c1 = (int)Math.Floor((bbox.MaxX - nivel.TopLeftX) / tamX);
            int r0 = (int)Math.Floor((nivel.TopLeftY - bbox.MaxY) / tamY);
            int r1 = (int)Math.Floor((nivel.TopLeftY - bbox.MinY) / tamY);

            // Limita aos limites da matriz
            c0 = Math.Max(0, c0); r0 = Math.Max(0, r0);
            c1 = Math.Min(nivel.MatrixWidth - 1, c1);
            r1 = Math.Min(nivel.MatrixHeight - 1, r1);
            if (c1 < c0 || r1 < r0) return null;

            // The mosaic box is snapped to whole tile edges, so it is usually larger than the
            // requested box; consumers must use this box, not the original, to place the image.
            var plano = new PlanoMosaico
            {
                Nivel = nivel.Id,
                TileWidth = nivel.TileWidth, TileHeight = nivel.TileHeight,
                Largura = (c1 - c0 + 1) * nivel.TileWidth,
                Altura = (r1 - r0 + 1) * nivel.TileHeight,
                Bbox = new Bbox
                {
                    MinX = nivel.TopLeftX + c0 * tamX,
                    MaxX = nivel.TopLeftX + (c1 + 1) * tamX,
                    MaxY = nivel.TopLeftY - r0 * tamY,
                    MinY = nivel.TopLeftY - (r1 + 1) * tamY,
                },
            };
            // Tiles are listed row by row, with each destination offset relative to the first
            // tile, so (c0, r0) lands at pixel 0,0.
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                    plano.Tiles.Add(new TileMosaico {
                        Url = UrlTile(camada, conj, nivel, r, c),
                        DestinoX = (c - c0) * nivel.TileWidth,
                        DestinoY = (r - r0) * nivel.TileHeight,
                    });
            return plano;
        }

        /// <summary>URL GetTile (KVP) do GeoWebCache para um tile.</summary>
        public string UrlTile(string camada, TileMatrixSet conjunto, TileMatrix nivel,
                              int linha, int coluna)
        {
            string formato = _camadas.TryGetValue(camada, out var c) ? c.Formato : "image/png";
            return BaseUrl
                + "?SERVICE=WMTS&VERSION=1.0.0&REQUEST=GetTile"
                + "&LAYER=" + Uri.EscapeDataString(camada)
                + "&STYLE=&FORMAT=" + Uri.EscapeDataString(formato)
                + "&TILEMATRIXSET=" + Uri.EscapeDataString(conjunto.Id)
                + "&TILEMATRIX=" + Uri.EscapeDataString(nivel.Id)
                + $"&TILEROW={linha}&TILECOL={coluna}";
        }

        /// <summary>
        /// Mesmo tile pelo endpoint OWS/WMS (GetMap).
        /// Mesma grade que o GeoWebCache serviria, sem depender dele.
        /// </summary>
        public string UrlTileWms(string camada, TileMatrixSet conjunto, TileMatrix nivel,
                                 int linha, int coluna)
        {
            double mpx = nivel.ScaleDenominator * 0.00028;
            double tamX = mpx * nivel.TileWidth, tamY = mpx * nivel.TileHeight;
            double minx = nivel.TopLeftX + coluna * tamX;
            double maxY = nivel.TopLeftY - linha * tamY;
            double maxx = minx + tamX, miny = maxY - tamY;
            // Invariant formatting keeps a decimal point in the bbox under any culture.
            string bbox = FormattableString.Invariant($"{minx},{miny},{maxx},{maxY}");
            // Always goes through /geoserver/ows, whichever endpoint supplied the capabilities.
            string owsBase = _auth.BaseUrl + "/geoserver/ows";
            return owsBase
                + "?service=WMS&version=1.1.1&request=GetMap"
                + "&layers=" + Uri.EscapeDataString(camada)
                + $"&styles=&srs=EPSG:{conjunto.Epsg}&bbox={bbox}"
                + $"&width={nivel.TileWidth}&height={nivel.TileHeight}"
                + "&format=image/png&transparent=true&tiled=true";
        }

        /// <summary>
        /// Sessão expirada: o GeoWebCache devolve 403 com HTML em vez de imagem.
        /// Diferente de tile fora da área (que é uma resposta válida e vazia), isto
        /// repetiria para todo tile da rodada — então quem baixa para na primeira.
        /// </summary>
        public bool SessaoRecusada { get; private set; }
        public string UltimaRecusa { get; private set; }

        /// <summary>Diagnóstico: derruba o cliente como se o cookie de sessão tivesse vencido.</summary>
        public void SimularCookieVencido()
        {
            // The old client is replaced without disposal, so cookies held by it are lost for
            // later requests.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        }

        public async Task<byte[]> BaixarTileAsync(string url) =>
            (await BaixarTileComStatusAsync(url).ConfigureAwait(false)).Bytes;

        public struct RespostaTile { public byte[] Bytes; public bool Vazio; public bool Respondeu; }

        public async Task<RespostaTile> BaixarTileComStatusAsync(string url, int timeoutMs = 0)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            _auth?.Autenticar(req);
            using (var cts = timeoutMs > 0
                ? new System.Threading.CancellationTokenSource(timeoutMs)
                : new System.Threading.CancellationTokenSource())
            {
            try
            {
                var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
                string tipo = resp.Content.Headers.ContentType?.MediaType ?? "";
                // 401 or 403 marks the session as refused so the caller can stop the round; the
                // result has Respondeu false.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    SessaoRecusada = true; UltimaRecusa = $"{(int)resp.StatusCode} {tipo}";
                    return default;
                }
                if (!resp.IsSuccessStatusCode || tipo.Contains("xml") || tipo.StartsWith("text"))
                {
                    // Corpo de erro do GeoWebCache/OWS — nao e tile; fica
                    // registrado para diagnostico.
                    string corpo = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    UltimaRecusa = $"{(int)resp.StatusCode} {tipo} " +
                        (corpo.Length > 300 ? corpo.Substring(0, 300) : corpo);
                    // A missing layer repeats for every tile like an expired session, so it sets
                    // the same flag.
                    if (corpo.Contains("LayerNotDefined")
                        || corpo.Contains("Could not find layer")
                        || (corpo.Contains("InvalidParameterValue")
                            && corpo.Contains("locator=\"LAYER\"")))
                    {
                        SessaoRecusada = true;
                    }
                    // TileOutOfRange or 404 means a legitimate empty tile outside the coverage,
                    // not a failure.
                    return new RespostaTile { Vazio = corpo.Contains("TileOutOfRange")
                                                      || resp.StatusCode == System.Net.HttpStatusCode.NotFound,
                                              Respondeu = true };
                }
                var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                // A tile that arrives clears the refusal flag, so the flag reflects the latest
                // response.
                SessaoRecusada = false;
                return new RespostaTile { Bytes = bytes, Vazio = bytes.Length == 0 };
            }
            catch { return default; }   // falha de rede: tile fica em branco, não derruba
            }
        }

        /// <summary>
        /// Resolução nativa da cobertura (m/pixel) via WCS DescribeCoverage.
        /// Retorna 0 quando não é possível obtê-la.
        /// </summary>
        public async Task<double> ResolucaoNativaAsync(string alternate)
        {
            try
            {
                // The colon in the workspace:layer name is replaced with a double underscore, as
                // WCS 2.0 coverage identifiers expect.
                string cov = (alternate ?? "").Replace(":", "__");
                string url = _auth.BaseUrl + "/geoserver/ows?service=WCS&version=2.0.1&request=DescribeCoverage"
                    + "&coverageId=" + Uri.EscapeDataString(cov);
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                _auth.Autenticar(req);
                var resp = await _http.SendAsync(req).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return 0;
                string xml = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var doc = XDocument.Parse(xml);
                double menor = 0;
                foreach (var v in doc.Descendants()
                    .Where(e => e.Name.LocalName == "offsetVector"))
                {
                    foreach (string p in (v.Value ?? "").Split(new[] { ' ' },
                        StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!double.TryParse(p, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double d))
                            continue;
                        d = Math.Abs(d);
                        // Keeps the largest absolute component of any offset vector as the pixel
                        // size.
                        if (d > menor) menor = d;
                    }
                }
                // Values outside 0.0005 to 100 are treated as unusable and reported as 0, as are
                // all errors.
                return menor > 0.0005 && menor < 100 ? menor : 0;
            }
            catch { return 0; }
        }
    }
}
