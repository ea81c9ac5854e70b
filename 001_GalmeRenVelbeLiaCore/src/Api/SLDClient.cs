/*
 * Fetches the SLD style of a GeoServer layer and turns it into an EstiloCamada for drawing on the
 * client side. ObterAsync tries a WMS GetStyles request first and then the REST style document,
 * authenticating each request through GeoNodeAuthClient, and passes the first successful body to
 * Analisar. Analisar takes summary colors, widths and label settings from the first symbolizer of
 * each kind. It then builds one RegraSld per Rule through Regra, which reads values with
 * Parametro, Cor, Numero and Tracos. Results are cached per layer name for the life of the
 * instance, including null for layers with no usable style.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using GalmeRen.VelbeLia.Core.Auth;

namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>
    /// Regras das camadas do GeoServer (SLD) — a mesma formatação do mapa
    /// (superfície de trabalho, → "deixar o mapa igual ao do GeoServer").
    /// Lê o estilo principal (GetStyles) e, se o WMS não traduzir as regras,
    /// busca no catálogo REST do GeoServer (/rest/styles/<estilo>.sld)
    /// autenticando na sessão. Falhou → null e o cliente
    /// desenha padrão.
    /// </summary>
    public class SldClient
    {
        private readonly HttpClient _http;
        private readonly GeoNodeAuthClient _auth;
        /// <summary>
        /// Keys compare case-insensitively, so "ws:Rios" and "WS:rios" share one entry. A value may
        /// be null, which records a layer with no usable style.
        /// </summary>
        private readonly Dictionary<string, EstiloCamada> _cache =
            new Dictionary<string, EstiloCamada>(StringComparer.OrdinalIgnoreCase);

        public SldClient(GeoNodeAuthClient auth, HttpClient http = null)
        {
            _auth = auth;
            // When no client is injected, one is created with a 45-second timeout and reused for
            // every request from this instance.
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        }

        /// <summary>Estilo da camada ("ws:nome"); null se não houver.</summary>
        public async Task<EstiloCamada> ObterAsync(string camada)
        {
            // A cached null also returns here, so this instance does not request a layer again
            // once it has failed.
            if (_cache.TryGetValue(camada, out var cached)) return cached;

            // The order matters. The WMS GetStyles request is tried first. The REST path takes the
            // style name from the layer name with its workspace removed, and is tried only if the
            // first request yields nothing usable.
            var candidatos = new[]
            {
                _auth.BaseUrl + "/geoserver/ows?service=WMS&version=1.1.1&request=GetStyles" +
                    "&layers=" + Uri.EscapeDataString(camada),
                _auth.BaseUrl + "/geoserver/rest/styles/" +
                    Uri.EscapeDataString(SemWorkspace(camada)) + ".sld"
            };
            foreach (var url in candidatos)
            {
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, url);
                    _auth.Autenticar(req);
                    var resp = await _http.SendAsync(req).ConfigureAwait(false);
                    // A non-success status, an exception, an unparseable body or a style with
                    // TemAlgo false all fall through to the next candidate.
                    if (!resp.IsSuccessStatusCode) continue;

                    var estilo = Analisar(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (estilo != null && estilo.TemAlgo)
                    {
                        _cache[camada] = estilo;
                        return estilo;
                    }
                }
                catch
                {
                    // tenta o próximo caminho (ows → REST)
                }
            }

            // This is reached only when every candidate has failed.
            _cache[camada] = null;
            return null;
        }

        private static string SemWorkspace(string camada)
        {
            // For "ws:rios" the index is 2 and the result is "rios"; a name without a colon comes
            // back unchanged.
            var i = camada.IndexOf(':');
            return i >= 0 ? camada.Substring(i + 1) : camada;
        }

        /// <summary>Analisa o SLD; null se o XML não for reconhecido.</summary>
        public static EstiloCamada Analisar(string xml)
        {
            XDocument doc;
            // Any parse failure, including null or empty input, returns null rather than an empty
            // style, and ObterAsync treats that as a failed candidate.
            try { doc = XDocument.Parse(xml); }
            catch { return null; }

            var e = new EstiloCamada();
            // Summary values come from the first symbolizer of each kind anywhere in the document,
            // whichever Rule it belongs to.
            var poly = Primeiro(doc, "PolygonSymbolizer");
            if (poly != null)
            {
                e.CorPreenchimento = Cor(Parametro(poly, "Fill", "fill"));
                e.CorTraco = Cor(Parametro(poly, "Stroke", "stroke"));
                e.LarguraTraco = Numero(Parametro(poly, "Stroke", "stroke-width"));
            }
            var line = Primeiro(doc, "LineSymbolizer");
            if (line != null)
            {
                // The line stroke only fills in what the polygon left unset. A width of 0 means
                // absent, because Numero returns 0 for missing or unparseable text.
                e.CorTraco = e.CorTraco ?? Cor(Parametro(line, "Stroke", "stroke"));
                if (e.LarguraTraco <= 0) e.LarguraTraco = Numero(Parametro(line, "Stroke", "stroke-width"));
            }
            var point = Primeiro(doc, "PointSymbolizer");
            // When the stroke color is still unset, the Mark fill becomes the stroke color, or the
            // symbolizer's own Fill when there is no Mark.
            if (point != null) e.CorTraco = e.CorTraco ?? Cor(Parametro(
                point.Descendants().FirstOrDefault(x => x.Name.LocalName == "Mark") ?? point, "Fill", "fill"));

            var texto = Primeiro(doc, "TextSymbolizer");
            if (texto != null)
            {
                var label = texto.Elements().FirstOrDefault(el => el.Name.LocalName == "Label");
                if (label != null)
                {
                    var prop = label.Descendants().FirstOrDefault(el => el.Name.LocalName == "PropertyName");
                    // With a PropertyName, its field name is used; otherwise the whole label text
                    // is used, trimmed.
                    e.CampoRotulo = (prop?.Value ?? label.Value)?.Trim();
                }
                e.CorRotulo = Cor(Parametro(texto, "Fill", "fill"));
                var tam = Numero(Parametro(texto, "Font", "font-size"));
                // A size of 0 or less leaves TamanhoRotulo at whatever value EstiloCamada already
                // holds.
                if (tam > 0) e.TamanhoRotulo = tam;
            }

            // regras (Rule): filtros + símbolos por regra (formatação do GeoServer)
            foreach (var regra in doc.Descendants().Where(el => el.Name.LocalName == "Rule"))
            {
                // Regra may throw, for example from SldFiltro.Predicado; catching each rule
                // separately keeps the remaining rules.
                try { e.Regras.Add(Regra(regra)); }
                catch
                {
                    // regra ilegível: ignora, as outras continuam valendo
                }
            }
            return e;
        }

        /// <summary>Uma regra do SLD: filtro + símbolos (cor, tracejado) +
        /// regra do rótulo.</summary>
        private static RegraSld Regra(XElement regra)
        {
            var r = new RegraSld
            {
                Nome = regra.Elements().FirstOrDefault(el => el.Name.LocalName == "Name")?.Value,
                Senao = regra.Elements().Any(el => el.Name.LocalName == "ElseFilter")
            };
            var filtro = regra.Elements().FirstOrDefault(el => el.Name.LocalName == "Filter");
            if (filtro != null) r.Filtro = SldFiltro.Predicado(filtro);

            foreach (var el in regra.Elements())
            {
                var nome = el.Name.LocalName;
                if (nome == "PolygonSymbolizer" || nome == "LineSymbolizer")
                {
                    // Polygon and line symbolizers are read the same way; a LineSymbolizer without
                    // a Fill block gets a null fill color.
                    var fill = Parametro(el, "Fill", "fill");
                    // Missing opacity becomes 1 (fully opaque); text that does not parse becomes 0
                    // through Numero.
                    var opac = Parametro(el, "Fill", "fill-opacity");
                    var dash = Parametro(el, "Stroke", "stroke-dasharray");
                    r.Simbolos.Add(new SimboloSld
                    {
                        Tipo = nome == "PolygonSymbolizer" ? "Polygon" : "Line",
                        CorTraco = Cor(Parametro(el, "Stroke", "stroke")),
                        CorPreenchimento = Cor(fill),
                        OpacidadePreenchimento = string.IsNullOrWhiteSpace(opac) ? 1 : Numero(opac),
                        LarguraTraco = Numero(Parametro(el, "Stroke", "stroke-width")),
                        Tracejado = Tracos(dash)
                    });
                }
                else if (nome == "PointSymbolizer")
                {
                    // Without a Mark, both point colors stay null.
                    var mark = el.Descendants().FirstOrDefault(x => x.Name.LocalName == "Mark");
                    r.Simbolos.Add(new SimboloSld
                    {
                        Tipo = "Point",
                        CorPreenchimento = mark == null ? null : Cor(Parametro(mark, "Fill", "fill")),
                        CorTraco = mark == null ? null : Cor(Parametro(mark, "Stroke", "stroke"))
                    });
                }
                else if (nome == "TextSymbolizer" && r.Rotulo == null)
                {
                    var rot = new RotuloSld
                    {
                        Cor = Cor(Parametro(el, "Fill", "fill")),
                        Tamanho = Numero(Parametro(el, "Font", "font-size"))
                    };
                    // Label mistura PropertyName e texto literal (CQL):
                    //   <ogc:PropertyName>pn</ogc:PropertyName> ao longo da área
                    //   Área <ogc:PropertyName>numero_area</ogc:PropertyName> m²
                    var label = el.Elements().FirstOrDefault(x => x.Name.LocalName == "Label");
                    if (label != null)
                    {
                        // Each node becomes one part, in document order. Elements go through
                        // SldFiltro.Expressao. Non-blank text stays a constant and is not trimmed,
                        // so spaces around literal words are kept between parts.
                        foreach (var nó in label.Nodes())
                        {
                            if (nó is XElement e)
                            {
                                if (rot.Campo == null &&
                                    (e.Name.LocalName == "PropertyName" ||
                                     e.Name.LocalName == "ValueReference"))
                                {
                                    // Only the first PropertyName or ValueReference fills Campo;
                                    // later ones still become parts.
                                    rot.Campo = e.Value.Trim(); // compat: campo principal
                                }
                                rot.Partes.Add(SldFiltro.Expressao(e));
                            }
                            else if (nó is XText t && !string.IsNullOrWhiteSpace(t.Value))
                            {
                                var lit = t.Value;
                                rot.Partes.Add(_ => lit);
                            }
                        }
                    }
                    var place = el.Elements().FirstOrDefault(x => x.Name.LocalName == "LabelPlacement");
                    // This is true only when LabelPlacement has a direct LinePlacement child.
                    rot.AoLongoDaLinha = place != null &&
                        place.Elements().Any(x => x.Name.LocalName == "LinePlacement");
                    var rot0 = place?.Descendants().FirstOrDefault(x => x.Name.LocalName == "Rotation");
                    if (rot0 != null)
                    {
                        // A child element inside Rotation, such as a PropertyName, becomes an
                        // expression evaluated per feature.
                        var expr = rot0.Elements().FirstOrDefault();
                        if (expr != null) rot.Rotacao = SldFiltro.Expressao(expr);
                        else
                        {
                            var fixo = rot0.Value.Trim();  // ângulo fixo (sem PropertyName)
                            // A fixed angle of "0" or unparseable text sets no rotation; "45"
                            // gives a constant that returns "45".
                            if (Numero(fixo) != 0)
                                rot.Rotacao = _ => fixo;
                        }
                    }
                    if (rot.Partes.Count > 0) r.Rotulo = rot;
                }
            }
            return r;
        }

        /// <summary>stroke-dasharray ("10 5", "4 4") → valores; null = contínuo.</summary>
        private static double[] Tracos(string s)
        {
            // "10 5" gives [10, 5], and "10,,5" also gives [10, 5] because empty entries are
            // dropped. "4" or "0 0" leaves fewer than two positive values and gives null.
            if (string.IsNullOrWhiteSpace(s)) return null;
            var d = s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                     .Select(Numero).Where(x => x > 0).ToArray();
            return d.Length >= 2 ? d : null;
        }

        private static XElement Primeiro(XDocument doc, string nome) =>
            doc.Descendants().FirstOrDefault(el => el.Name.LocalName == nome);

        /// <summary>Valor de SvgParameter/CssParameter de um bloco do símbolo.</summary>
        private static string Parametro(XElement simbolo, string bloco, string nome)
        {
            // The block is searched only among the symbolizer's direct children. Within the block,
            // the first CssParameter or SvgParameter whose name attribute matches is used; the
            // result is null if either is missing.
            var b = simbolo.Elements().FirstOrDefault(el => el.Name.LocalName == bloco);
            if (b == null) return null;
            return b.Elements()
                    .Where(el => el.Name.LocalName == "CssParameter" ||
                                 el.Name.LocalName == "SvgParameter")
                    .FirstOrDefault(el => (string)el.Attribute("name") == nome)
                    ?.Value?.Trim();
        }

        private static int? Cor(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return null;
            var h = texto.Trim().TrimStart('#');
            // "#f00" becomes "ff0000", which parses to 16711680.
            if (h.Length == 3) h = "" + h[0] + h[0] + h[1] + h[1] + h[2] + h[2]; // #abc
            if (h.Length != 6) return null; // 'none', rgba(), nomes CSS…
            // Six characters that are not hex digits fail TryParse and also give null; a success
            // is the plain RGB value with no alpha.
            return int.TryParse(h, NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out var rgb) ? rgb : null;
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse as 1.5 on any machine locale. A failure returns
        /// 0, which callers treat as not set.
        /// </summary>
        private static double Numero(string texto) =>
            double.TryParse(texto, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) ? v : 0;
    }
}
