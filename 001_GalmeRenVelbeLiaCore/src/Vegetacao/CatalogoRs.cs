/* CatalogoRs.cs
   Catálogo do RS: fichas das espécies, municípios com as regiões fitoecológicas e os modelos 3D
   publicados no portal. A cópia do PC espelha a pasta /vegetacao/ do portal e serve sem internet. */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.Core.Vegetacao
{
    /// <summary>
    /// Dir must be set before ArquivoLocal or Carregar is used. Ler and BaixarAsync set it first.
    /// </summary>
    public sealed class CatalogoRs
    {
        // ─── tabelas fixas (rótulos dos códigos das fichas) ───
        public static readonly Dictionary<string, string> Origens = new Dictionary<string, string>
        { {"nativa_rs","Nativa do RS"}, {"nativa_brasil_nao_rs","Nativa do Brasil, não do RS"}, {"exotica","Exótica"} };
        public static readonly Dictionary<string, string> Tipos = new Dictionary<string, string>
        { {"arvore","Árvore"}, {"arvoreta","Arvoreta"}, {"arbusto","Arbusto"}, {"palmeira","Palmeira"} };
        public static readonly Dictionary<string, string> Folhagens = new Dictionary<string, string>
        { {"perene","Perene"}, {"semidecidua","Semidecídua"}, {"decidua","Decídua"} };
        public static readonly Dictionary<string, string> Geadas = new Dictionary<string, string>
        { {"tolerante","tolera geada"}, {"moderada","tolera geada leve"}, {"sensivel","sensível à geada"} };
        public static readonly string[] Meses = { "jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez" };
        /// <summary>Classes de porte do filtro, pela altura adulta média.</summary>
        public static readonly IList<(string Chave, string Nome)> Portes = new List<(string Chave, string Nome)>
        { ("pequeno", "Pequeno (até 5 m)"), ("medio", "Médio (5 a 10 m)"), ("grande", "Grande (mais de 10 m)") };
        public static readonly IList<string> Cores = new List<string> { "amarela", "branca", "rosa", "roxa", "vermelha", "laranja", "azul", "verde" };
        public static readonly IList<(string Chave, string Nome)> UsosFiltro = new List<(string Chave, string Nome)>
        {
            ("calcada", "Calçada"), ("sob_fiacao", "Sob fiação"), ("praca", "Praça"), ("restauracao", "Restauração"),
            ("app_mata_ciliar", "APP / mata ciliar"), ("melifera", "Melífera"), ("ornamental", "Ornamental")
        };
        /// <summary>Alertas conhecidos; o segundo valor marca os que pedem cuidado antes de plantar.</summary>
        static readonly Dictionary<string, (string, bool)> _alertas = new Dictionary<string, (string, bool)>
        {
            {"toxica", ("tóxica", true)}, {"espinhos", ("espinhos", true)}, {"invasora", ("invasora", true)},
            {"alergenica", ("pólen alergênico", true)}, {"raiz_agressiva", ("raiz agressiva", false)},
            {"queda_galhos", ("queda de galhos", false)}, {"frutos_pesados", ("frutos pesados", false)},
            {"sujeira", ("suja a calçada", false)}
        };
        /// <summary>Acima desta cota (m) a geada é forte o bastante para avisar as sensíveis.</summary>
        const double CotaGeada = 500;
        /// <summary>Caminho do catálogo dentro da pasta /vegetacao/ do portal.</summary>
        const string ArquivoRs = "rs/catalogo_rs.json";

        // ─── conteúdo ───
        public List<FichaRs> Fichas { get; } = new List<FichaRs>();
        /// <summary>
        /// Municipalities are keyed by slug, case-insensitively.
        /// </summary>
        public Dictionary<string, MunicipioRs> Municipios { get; } = new Dictionary<string, MunicipioRs>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Código da região → nome.</summary>
        public IDictionary<string, string> Regioes { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Modelos 3D publicados (itens do catalogo.json do portal).</summary>
        public List<JObject> Modelos { get; } = new List<JObject>();
        /// <summary>Modelos genéricos, por tipo e folhagem (provisorios.json).</summary>
        public List<JObject> Provisorios { get; } = new List<JObject>();
        /// <summary>Aderência mínima (fração da área do município) para a espécie ser indicada.</summary>
        public double IndicadaMin { get; private set; } = 0.25;
        public DateTime? Baixado { get; private set; }
        public string Portal { get; private set; }
        /// <summary>Pasta local que espelha /vegetacao/ do portal.</summary>
        public string Dir { get; private set; }

        // ─── textos ───
        public static (string txt, bool forte) Alerta(string codigo)
        {
            (string, bool) a;
            // Unknown codes appear with underscores turned into spaces and are never strong:
            // "queda_livre" → "queda livre".
            if (codigo != null && _alertas.TryGetValue(codigo, out a)) return a;
            return ((codigo ?? "").Replace('_', ' '), false);
        }

        /// <summary>Fração como porcentagem inteira: 0,734 → "73%".</summary>
        public static string Pct(double x)
        {
            // Math.Round rounds halves to even: 0.125 → "12%".
            return Math.Round(x * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>Faixa "4–7 m"; com um extremo só, esse extremo; sem nenhum, "sem dado".</summary>
        public static string FaixaTexto(double? min, double? max, string unidade)
        {
            if (!min.HasValue && !max.HasValue) return "sem dado";
            var pt = CultureInfo.GetCultureInfo("pt-BR");
            // One bound, or equal bounds, prints a single value. Values use pt-BR: (2.5, null, "
            // m") → "2,5 m".
            if (!min.HasValue || !max.HasValue || min.Value == max.Value)
                return (min ?? max).Value.ToString("0.##", pt) + unidade;
            return min.Value.ToString("0.##", pt) + "–" + max.Value.ToString("0.##", pt) + unidade;
        }

        /// <summary>Acrescenta a versão ao endereço (renova o cache quando o arquivo muda).</summary>
        public static string ComVersao(string url, string versao)
        {
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(versao)) return url;
            // Uses & when a query already exists. The version is URL-escaped.
            return url + (url.Contains("?") ? "&" : "?") + "v=" + Uri.EscapeDataString(versao);
        }

        /// <summary>
        /// O sinônimo ou nome popular que casou com a busca, quando não foi o próprio nome da
        /// ficha; null quando nada casou ou casou o nome principal.
        /// </summary>
        public static string AchouSinonimo(FichaRs f, string busca)
        {
            string b = Norm(busca);
            if (b.Length == 0 || f == null) return null;
            // This is a substring match on normalized text, so "ipe" matches "Ipê-amarelo".
            if (Norm(f.NomeComum).Contains(b) || Norm(f.NomeCientifico).Contains(b)) return null;
            // Synonyms are tried before popular names. The first match is returned in its original
            // spelling.
            return f.Sinonimos.Concat(f.NomesComuns).FirstOrDefault(s => Norm(s).Contains(b));
        }

        // ─── cópia do PC e download ───
        public static string DirDe(string pasta) { return Path.Combine(pasta ?? ".", "catalogo_rs"); }

        /// <summary>Arquivo local de um caminho relativo a /vegetacao/ (a consulta é ignorada).</summary>
        public string ArquivoLocal(string rel)
        {
            // The leading slash is stripped so Path.Combine does not treat the path as rooted.
            string p = (rel ?? "").Split('?')[0].TrimStart('/');
            return Path.Combine(Dir, p.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>A cópia do PC; null quando ainda não foi baixada.</summary>
        public static CatalogoRs Ler(string pasta)
        {
            string dir = DirDe(pasta);
            // The presence of the RS catalogue file alone decides whether a local copy exists.
            if (!File.Exists(Path.Combine(dir, ArquivoRs.Replace('/', Path.DirectorySeparatorChar)))) return null;
            var c = new CatalogoRs { Dir = dir };
            c.Carregar();
            return c;
        }

        /// <summary>
        /// Baixa o catálogo do portal para a pasta do PC (com as fotos das fichas quando pedidas)
        /// e o lê. <paramref name="baixar"/> busca um endereço e devolve os bytes.
        /// </summary>
        public static async Task<CatalogoRs> BaixarAsync(Func<string, Task<byte[]>> baixar, string portal, string pasta,
            bool fotos, IProgress<string> progresso)
        {
            string dir = DirDe(pasta);
            string raiz = portal.TrimEnd('/') + "/vegetacao/";
            var c = new CatalogoRs { Dir = dir };
            progresso?.Report("Baixando as fichas do RS…");
            // A failure here propagates before anything has been written.
            byte[] rs = await baixar(raiz + ArquivoRs).ConfigureAwait(false);
            // Só o catálogo do RS é obrigatório; sem os manifestos, segue sem modelos.
            byte[] cat = null, prov = null;
            progresso?.Report("Baixando a lista de modelos publicados…");
            try { cat = await baixar(raiz + "catalogo.json").ConfigureAwait(false); } catch { }
            try { prov = await baixar(raiz + "provisorios.json").ConfigureAwait(false); } catch { }
            // Valida antes de gravar: um JSON quebrado não apaga a cópia boa do PC.
            JObject.Parse(Encoding.UTF8.GetString(rs));
            Gravar(c.ArquivoLocal(ArquivoRs), rs);
            if (cat != null) Gravar(c.ArquivoLocal("catalogo.json"), cat);
            if (prov != null) Gravar(c.ArquivoLocal("provisorios.json"), prov);
            // The portal is saved without a trailing slash. The time uses the "o" format, which
            // Carregar reads back with RoundtripKind.
            var meta = new JObject { ["portal"] = portal.TrimEnd('/'), ["baixado"] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture) };
            Gravar(c.ArquivoLocal("rs/_baixado.json"), Encoding.UTF8.GetBytes(meta.ToString(Formatting.None)));
            c.Carregar();
            if (fotos)
            {
                // Each photo object gives arquivo and miniatura. Empty values are dropped, and
                // paths shared by several fichas are downloaded once.
                var rels = c.Fichas.SelectMany(f => (f.J["fotos"] as JArray ?? new JArray()).OfType<JObject>())
                    .SelectMany(o => new[] { (string)o["arquivo"], (string)o["miniatura"] })
                    .Where(r => !string.IsNullOrEmpty(r)).Distinct().ToList();
                int n = 0;
                foreach (string rel in rels)
                {
                    // n counts before the skip, so progress shows the position in the list even
                    // when earlier files already exist.
                    n++;
                    string local = c.ArquivoLocal(rel);
                    // A photo already on disk is never downloaded again.
                    if (File.Exists(local)) continue;
                    progresso?.Report("Baixando as fotos das fichas: " + n + " de " + rels.Count + "…");
                    // Foto que falta no portal não derruba o catálogo: a ficha mostra o endereço.
                    try { Gravar(local, await baixar(raiz + string.Join("/", rel.Split('?')[0].TrimStart('/').Split('/').Select(Uri.EscapeDataString))).ConfigureAwait(false)); }
                    catch { }
                }
            }
            return c;
        }

        static void Gravar(string arquivo, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            // The bytes go to a .tmp file first, so a failed write leaves the previous file
            // untouched.
            string tmp = arquivo + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            if (File.Exists(arquivo)) File.Delete(arquivo);
            File.Move(tmp, arquivo);
        }

        void Carregar()
        {
            JObject raiz = JObject.Parse(File.ReadAllText(ArquivoLocal(ArquivoRs), Encoding.UTF8));
            // Without indicada_min the default 0.25 stays.
            IndicadaMin = (double?)raiz["indicada_min"] ?? IndicadaMin;
            foreach (var p in (raiz["regioes"] as JObject ?? new JObject()).Properties())
                Regioes[p.Name] = (string)p.Value;
            foreach (JObject m in (raiz["municipios"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var mu = new MunicipioRs { Slug = (string)m["slug"], Codigo = (string)m["codigo"], Nome = (string)m["nome"] };
                // A municipality without a slug is skipped, since the slug is its key.
                if (string.IsNullOrEmpty(mu.Slug)) continue;
                foreach (var p in (m["regioes"] as JObject ?? new JObject()).Properties())
                    mu.Regioes[p.Name] = (double?)p.Value ?? 0;
                // With a duplicate slug, the later entry replaces the earlier one.
                Municipios[mu.Slug] = mu;
            }
            foreach (JObject j in (raiz["fichas"] as JArray ?? new JArray()).OfType<JObject>())
            {
                FichaRs f = LerFicha(j);
                if (!string.IsNullOrEmpty(f.Slug)) Fichas.Add(f);
            }
            // Models marked retirada are dropped. Provisional models are not filtered this way.
            Modelos.AddRange(Especies("catalogo.json").Where(e => (bool?)e["retirada"] != true));
            Provisorios.AddRange(Especies("provisorios.json"));
            string meta = ArquivoLocal("rs/_baixado.json");
            if (File.Exists(meta))
            {
                JObject mj = JObject.Parse(File.ReadAllText(meta, Encoding.UTF8));
                Portal = (string)mj["portal"];
                DateTime d;
                // An unparsable date leaves Baixado null.
                if (DateTime.TryParse((string)mj["baixado"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)) Baixado = d;
            }
        }

        IEnumerable<JObject> Especies(string rel)
        {
            string a = ArquivoLocal(rel);
            if (!File.Exists(a)) return new JObject[0];
            return (JObject.Parse(File.ReadAllText(a, Encoding.UTF8))["especies"] as JArray ?? new JArray())
                .OfType<JObject>().Where(e => !string.IsNullOrEmpty((string)e["id"]) && !string.IsNullOrEmpty((string)e["glb_cad"])).ToList();
        }

        /// <summary>
        /// A non-array gives an empty list. Null and empty items are dropped.
        /// </summary>
        static string[] L(JToken t) { var a = t as JArray; return a == null ? new string[0] : a.Select(x => (string)x).Where(x => !string.IsNullOrEmpty(x)).ToArray(); }
        static (double?, double?) Fx(JToken t)
        {
            var a = t as JArray;
            if (a == null || a.Count == 0) return (null, null);
            // The first element is the minimum and the last the maximum, and middle elements are
            // ignored: [5] → (5, 5).
            return (a[0].Type == JTokenType.Null ? null : (double?)a[0], a[a.Count - 1].Type == JTokenType.Null ? null : (double?)a[a.Count - 1]);
        }

        static FichaRs LerFicha(JObject j)
        {
            var porte = j["porte_adulto"] as JObject ?? new JObject();
            var fl = j["floracao"] as JObject ?? new JObject();
            var fr = j["frutificacao"] as JObject ?? new JObject();
            var f = new FichaRs
            {
                J = j, Slug = (string)j["slug"], NomeCientifico = (string)j["nome_cientifico"], Familia = (string)j["familia"],
                Tipo = (string)j["tipo"], Origem = (string)j["origem"], Folhagem = (string)j["folhagem"], Geada = (string)j["geada"],
                Modelo = (string)j["modelo"], NomesComuns = L(j["nomes_comuns"]), Sinonimos = L(j["sinonimos"]),
                Alertas = L(j["alertas"]), Usos = L(j["usos"]), Regioes = L(j["regioes"]),
                Comestivel = (bool?)fr["comestivel"] == true, Fauna = (bool?)fr["fauna"] == true,
                Ameacada = j["ameacada_rs"] is JObject || j["ameacada_brasil"] is JObject,
                MesesFlor = (fl["meses"] as JArray ?? new JArray()).Where(x => x.Type == JTokenType.Integer).Select(x => (int)x).ToArray()
            };
            // Fallback order is nome_comum, then the first popular name, then the scientific name.
            f.NomeComum = (string)j["nome_comum"] ?? f.NomesComuns.FirstOrDefault() ?? f.NomeCientifico;
            // A cor vem como texto ("amarela_clara", "branca, rosa"): cada palavra vale no filtro.
            f.CoresFlor = ((string)fl["cor"] ?? "").Split(new[] { '_', ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
            (f.AlturaMin, f.AlturaMax) = Fx(porte["altura_m"]);
            (f.CopaMin, f.CopaMax) = Fx(porte["copa_m"]);
            (f.AltitudeMin, f.AltitudeMax) = Fx(j["altitude_m"]);
            // Normalized text of every name, computed once for the search in Filtrar.
            f.Busca = Norm(string.Join(" ", new[] { f.NomeComum, f.NomeCientifico, f.Familia }.Concat(f.NomesComuns).Concat(f.Sinonimos)));
            return f;
        }

        /// <summary>Minúsculas e sem acentos, para comparar nomes.</summary>
        static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            // FormD splits accented letters into a base letter plus a combining mark. Dropping the
            // marks gives "Ipê" → "ipe".
            foreach (char ch in s.Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString().Trim();
        }

        // ─── consultas ───
        public FichaRs FichaPorSlug(string slug)
        {
            if (string.IsNullOrEmpty(slug)) return null;
            return Fichas.FirstOrDefault(f => string.Equals(f.Slug, slug, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Ficha pelo nome científico (binômio) ou por um sinônimo.</summary>
        public FichaRs FichaDe(string nomeCientifico)
        {
            // Only the first two words count, so authors are ignored: "Handroanthus albus (Cham.)
            // Mattos" → "handroanthus albus".
            string b = Norm(string.Join(" ", (nomeCientifico ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(2)));
            if (b.Length == 0) return null;
            // A binomial match takes precedence over any synonym.
            return Fichas.FirstOrDefault(f => Norm(f.Binomial) == b)
                ?? Fichas.FirstOrDefault(f => f.Sinonimos.Any(s => Norm(string.Join(" ", s.Split(' ').Take(2))) == b));
        }

        /// <summary>Município pelo slug, pelo nome (sem acentos) ou pelo código IBGE.</summary>
        public MunicipioRs MunicipioDe(string slugOuNome)
        {
            if (string.IsNullOrWhiteSpace(slugOuNome)) return null;
            MunicipioRs m;
            // An exact slug is tried first. After that come the name, the IBGE code, or the slug
            // with hyphens read as spaces.
            if (Municipios.TryGetValue(slugOuNome.Trim(), out m)) return m;
            string n = Norm(slugOuNome);
            return Municipios.Values.FirstOrDefault(x => Norm(x.Nome) == n || x.Codigo == slugOuNome.Trim()
                || Norm(x.Slug).Replace('-', ' ') == n.Replace('-', ' '));
        }

        /// <summary>
        /// Parte da área do município (0 a 1) nas regiões onde a espécie é nativa; null para
        /// exótica ou quando o município não tem regiões.
        /// </summary>
        public double? Aderencia(FichaRs f, MunicipioRs mu)
        {
            // Exotic species get null rather than 0, which makes them sort below every native.
            if (f == null || mu == null || mu.Regioes.Count == 0 || f.Origem == "exotica") return null;
            double s = 0;
            foreach (string r in f.Regioes)
            {
                double v;
                if (mu.Regioes.TryGetValue(r, out v)) s += v;
            }
            // Shares are summed and capped at 1: 0.6 + 0.5 → 1.
            return Math.Min(1, s);
        }

        /// <summary>Fichas que passam no filtro: com município, da mais aderente para a menos.</summary>
        public List<(FichaRs f, double? pct)> Filtrar(FiltroRs filtro, MunicipioRs mu)
        {
            filtro = filtro ?? new FiltroRs();
            string busca = Norm(filtro.Busca);
            var r = new List<(FichaRs f, double? pct)>();
            foreach (FichaRs f in Fichas)
            {
                if (busca.Length > 0 && !(f.Busca ?? "").Contains(busca)) continue;
                if (!string.IsNullOrEmpty(filtro.Tipo) && f.Tipo != filtro.Tipo) continue;
                if (!string.IsNullOrEmpty(filtro.Porte) && PorteDe(f) != filtro.Porte) continue;
                if (filtro.Mes > 0 && !f.MesesFlor.Contains(filtro.Mes)) continue;
                if (!string.IsNullOrEmpty(filtro.Cor) && !f.CoresFlor.Contains(filtro.Cor)) continue;
                if (!string.IsNullOrEmpty(filtro.Folhagem) && f.Folhagem != filtro.Folhagem) continue;
                if (filtro.Frutifera && !f.Comestivel) continue;
                if (filtro.Fauna && !f.Fauna) continue;
                if (filtro.Geada && f.Geada != "tolerante") continue;
                if (filtro.Ameacada && !f.Ameacada) continue;
                // Every requested use must be present in the ficha.
                if (filtro.Usos != null && filtro.Usos.Any(u => !f.Usos.Contains(u))) continue;
                double? pct = mu == null ? null : Aderencia(f, mu);
                // Indicadas: só as nativas da região do município.
                if (filtro.Indicadas && mu != null && (pct == null || pct < IndicadaMin)) continue;
                r.Add((f, pct));
            }
            var cult = StringComparer.CurrentCulture;
            // A null pct counts as -1, so it sorts after 0. Ties are ordered by name in the
            // current culture.
            return mu == null
                ? r.OrderBy(x => x.f.NomeComum, cult).ToList()
                : r.OrderByDescending(x => x.pct ?? -1).ThenBy(x => x.f.NomeComum, cult).ToList();
        }

        /// <summary>Classe de porte (chave de <see cref="Portes"/>) pela altura média; "" sem altura.</summary>
        static string PorteDe(FichaRs f)
        {
            double? h = f.AlturaMedia;
            if (h == null) return "";
            // Limits are inclusive, matching Portes: 5 m → pequeno, 10 m → medio.
            return h <= 5 ? "pequeno" : h <= 10 ? "medio" : "grande";
        }

        /// <summary>
        /// O modelo 3D da ficha: o preferido, o próprio, o de uma espécie parecida que a ficha
        /// indica, ou o provisório genérico do tipo e da folhagem; sem nenhum, Especie null.
        /// </summary>
        public ModeloRs ModeloPara(FichaRs f, string preferido = null)
        {
            if (f == null) return new ModeloRs();
            JObject e;
            if (!string.IsNullOrEmpty(preferido))
            {
                e = Modelos.FirstOrDefault(x => (string)x["id"] == preferido) ?? Provisorios.FirstOrDefault(x => (string)x["id"] == preferido);
                // The preferred id is looked up in Modelos, then in Provisorios. It is marked
                // Substituto when it is not this species' own model.
                if (e != null) return new ModeloRs { Especie = e, Substituto = !DaFicha(e, f), Provisorio = Provisorios.Contains(e) };
            }
            e = Modelos.FirstOrDefault(x => DaFicha(x, f));
            if (e != null) return new ModeloRs { Especie = e };
            if (!string.IsNullOrEmpty(f.Modelo))
            {
                // f.Modelo may name either a model id or another ficha's slug.
                e = Modelos.FirstOrDefault(x => (string)x["id"] == f.Modelo || (string)x["ficha_rs"] == f.Modelo);
                if (e != null) return new ModeloRs { Especie = e, Substituto = true };
            }
            // The provisional match is by tipo and folhagem, falling back to tipo only.
            e = Provisorios.FirstOrDefault(x => (string)x["tipo"] == f.Tipo && (string)x["folhagem"] == f.Folhagem)
                ?? Provisorios.FirstOrDefault(x => (string)x["tipo"] == f.Tipo);
            if (e != null) return new ModeloRs { Especie = e, Substituto = true, Provisorio = true };
            return new ModeloRs();
        }

        static bool DaFicha(JObject e, FichaRs f)
        {
            string slug = (string)e["ficha_rs"];
            // A ficha_rs link decides when present. Names are compared only when there is no link.
            if (!string.IsNullOrEmpty(slug)) return string.Equals(slug, f.Slug, StringComparison.OrdinalIgnoreCase);
            string nc = Norm(string.Join(" ", ((string)e["nome_cientifico"] ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(2)));
            return nc.Length > 0 && nc == Norm(f.Binomial);
        }

        /// <summary>
        /// Avisos de plantio no município: exótica, fora da região nativa e, com a cota do ponto,
        /// altitude fora da natural e geada para as sensíveis.
        /// </summary>
        public ResultadoAvisosRs Avisos(FichaRs f, MunicipioRs mu, double? cota = null)
        {
            var r = new ResultadoAvisosRs();
            if (f == null) return r;
            if (f.Origem == "exotica")
                r.Avisos.Add(new AvisoRs { Codigo = "exotica", Texto = "Espécie exótica: prefira uma nativa da região." });
            if (mu != null && f.Origem != "exotica")
            {
                r.Aderencia = Aderencia(f, mu);
                if (r.Aderencia != null)
                {
                    // Indicada and ForaRegiao are always opposites. Both stay unset when Aderencia
                    // is null.
                    r.Indicada = r.Aderencia >= IndicadaMin;
                    r.ForaRegiao = r.Aderencia < IndicadaMin;
                    if (r.ForaRegiao)
                        r.Avisos.Add(new AvisoRs { Codigo = "fora_regiao", Texto = "Não é nativa da região de " + mu.Nome + " (aderência " + Pct(r.Aderencia.Value) + ")." });
                }
            }
            if (cota.HasValue)
            {
                var pt = CultureInfo.GetCultureInfo("pt-BR");
                // At most one altitude warning is given; the maximum is checked first.
                if (f.AltitudeMax.HasValue && cota.Value > f.AltitudeMax.Value)
                    r.Avisos.Add(new AvisoRs { Codigo = "altitude", Texto = "A cota do ponto (" + cota.Value.ToString("0", pt) + " m) passa da altitude natural da espécie (até " + f.AltitudeMax.Value.ToString("0", pt) + " m)." });
                else if (f.AltitudeMin.HasValue && cota.Value < f.AltitudeMin.Value)
                    r.Avisos.Add(new AvisoRs { Codigo = "altitude", Texto = "A cota do ponto (" + cota.Value.ToString("0", pt) + " m) fica abaixo da altitude natural da espécie (desde " + f.AltitudeMin.Value.ToString("0", pt) + " m)." });
                // The frost warning is independent of altitude, and 500 m itself counts.
                if (f.Geada == "sensivel" && cota.Value >= CotaGeada)
                    r.Avisos.Add(new AvisoRs { Codigo = "geada", Texto = "Sensível à geada, e a cota do ponto (" + cota.Value.ToString("0", pt) + " m) tem geada forte no inverno." });
            }
            return r;
        }
    }
}
