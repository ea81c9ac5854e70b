// Stand-in for GeoNode: OAuth2 token endpoint (password and refresh grants), user info,
// and the /api/v2 catalogue (datasets, resources, thumbnails) over the data folder's layers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.Stubs.Portal
{
    public class Usuario
    {
        public string Nome;
        public bool Superusuario;
        public string Sessao;   // JSESSIONID que o GeoServer deu a este token
        public DateTime Expira;
    }

    /// <summary>Tokens de acesso e de renovação emitidos (em memória).</summary>
    public class Sessoes
    {
        public static readonly TimeSpan Validade = TimeSpan.FromHours(1);
        private readonly Dictionary<string, Usuario> _acesso = new Dictionary<string, Usuario>();
        private readonly Dictionary<string, Usuario> _renovacao = new Dictionary<string, Usuario>();
        private readonly Dictionary<string, string> _cookies = new Dictionary<string, string>();

        public (string acesso, string renovacao) Emitir(string nome, bool superusuario)
        {
            lock (this)
            {
                string a = Aleatorio(), r = Aleatorio();
                var u = new Usuario { Nome = nome, Superusuario = superusuario, Expira = DateTime.UtcNow + Validade, Sessao = Aleatorio().Substring(0, 32).ToUpperInvariant() };
                _acesso[a] = u;
                _renovacao[r] = u;
                _cookies[u.Sessao] = a;
                return (a, r);
            }
        }

        /// <summary>Troca o token de renovação (uso único) por um par novo; null se não existe.</summary>
        public (string acesso, string renovacao)? Renovar(string renovacao)
        {
            Usuario u;
            lock (this)
            {
                if (renovacao == null || !_renovacao.TryGetValue(renovacao, out u)) return null;
                _renovacao.Remove(renovacao);
            }
            return Emitir(u.Nome, u.Superusuario);
        }

        public Usuario PorToken(string token)
        {
            lock (this)
                return _acesso.TryGetValue(token, out var u) && u.Expira > DateTime.UtcNow ? u : null;
        }

        public Usuario PorCookie(string sessao)
        {
            lock (this)
                return _cookies.TryGetValue(sessao, out var t) ? PorToken(t) : null;
        }

        private static string Aleatorio()
        {
            var b = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b).Replace('+', 'A').Replace('/', 'B').TrimEnd('=');
        }
    }

    public class GeoNode
    {
        private readonly Dados _dados;
        private readonly Sessoes _sessoes;

        public GeoNode(Dados dados, Sessoes sessoes) { _dados = dados; _sessoes = sessoes; }

        /// <summary>POST /o/token/ — grant_type password (usuário e senha não vazios) ou refresh_token.</summary>
        public Resposta Token(Pedido p)
        {
            var f = p.Formulario();
            f.TryGetValue("grant_type", out string tipo);
            (string acesso, string renovacao)? par = null;
            if (tipo == "password")
            {
                f.TryGetValue("username", out string u);
                f.TryGetValue("password", out string s);
                if (string.IsNullOrWhiteSpace(u) || string.IsNullOrEmpty(s))
                    return Resposta.Json(new JObject { ["error"] = "invalid_grant", ["error_description"] = "Invalid credentials given." }, 400);
                par = _sessoes.Emitir(u.Trim(), _dados.Administradores.Contains(u.Trim()));
            }
            else if (tipo == "refresh_token")
            {
                f.TryGetValue("refresh_token", out string r);
                par = _sessoes.Renovar(r);
                if (par == null)
                    return Resposta.Json(new JObject { ["error"] = "invalid_grant" }, 400);
            }
            else
                return Resposta.Json(new JObject { ["error"] = "unsupported_grant_type" }, 400);

            return Resposta.Json(new JObject
            {
                ["access_token"] = par.Value.acesso,
                ["token_type"] = "Bearer",
                ["expires_in"] = (int)Sessoes.Validade.TotalSeconds,
                ["refresh_token"] = par.Value.renovacao,
                ["scope"] = "openid write read",
            });
        }

        public Resposta Rotear(Pedido p)
        {
            string c = p.Caminho.TrimEnd('/');
            if (p.Metodo != "GET" && p.Metodo != "HEAD") return Resposta.Detalhe(405, "Método não permitido.");
            if (c == "/api/o/v4/userinfo")
                return Resposta.Json(new JObject
                {
                    ["sub"] = p.Usuario.Nome,
                    ["preferred_username"] = p.Usuario.Nome,
                    ["name"] = p.Usuario.Nome,
                    ["is_superuser"] = p.Usuario.Superusuario,
                    ["is_staff"] = p.Usuario.Superusuario,
                });
            if (c == "/api/v2/users")
                return Resposta.Json(new JObject
                {
                    ["total"] = 1,
                    ["users"] = new JArray(new JObject
                    {
                        ["pk"] = 1000 + Math.Abs(p.Usuario.Nome.GetHashCode() % 1000),
                        ["username"] = p.Usuario.Nome,
                        ["is_superuser"] = p.Usuario.Superusuario,
                        ["is_staff"] = p.Usuario.Superusuario,
                    }),
                });
            if (c == "/api/v2/datasets")
                return Pagina(p, "datasets", Recursos(p).Where(r => (string)r["resource_type"] == "dataset"), true);
            if (c == "/api/v2/resources")
            {
                string sub = p.Q("filter{subtype}");
                var itens = Recursos(p).Where(r => sub == null || (string)r["subtype"] == sub);
                return Pagina(p, "resources", itens, false);
            }
            if (c.StartsWith("/api/v2/resources/") || c.StartsWith("/api/v2/datasets/"))
            {
                string resto = c.Substring(c.IndexOf('/', "/api/v2/".Length) + 1);
                if (int.TryParse(resto, out int pk))
                {
                    var r = Recursos(p).FirstOrDefault(x => (int)x["pk"] == pk);
                    if (r == null) return Resposta.Detalhe(404, "Não encontrado.");
                    return Resposta.Json(new JObject { [c.StartsWith("/api/v2/datasets/") ? "dataset" : "resource"] = r });
                }
            }
            return null;
        }

        private Resposta Pagina(Pedido p, string chave, IEnumerable<JObject> itens, bool comTotal)
        {
            var lista = itens.ToList();
            int tam = int.TryParse(p.Q("page_size"), out int t) && t > 0 ? t : 10;
            int pag = int.TryParse(p.Q("page"), out int n) && n > 0 ? n : 1;
            if ((pag - 1) * tam >= Math.Max(1, lista.Count) && pag > 1)
                return Resposta.Detalhe(404, "Página inválida.");
            var o = new JObject
            {
                ["page"] = pag,
                ["page_size"] = tam,
                [chave] = new JArray(lista.Skip((pag - 1) * tam).Take(tam)),
            };
            if (comTotal) o["total"] = lista.Count;
            return Resposta.Json(o);
        }

        /// <summary>Camadas e nuvens publicadas, no formato dos recursos do GeoNode.</summary>
        private IEnumerable<JObject> Recursos(Pedido p)
        {
            foreach (var c in _dados.Camadas)
            {
                var e = Geo.ConverterEnvelope(c.Extensao(), c.Epsg, 4326);
                var perms = new JArray("view_resourcebase", "download_resourcebase");
                if (c.Editavel || p.Usuario.Superusuario) perms.Add("change_dataset_data");
                var alt = _dados.Alternate(c);
                yield return new JObject
                {
                    ["pk"] = c.Pk,
                    ["resource_type"] = "dataset",
                    ["alternate"] = alt,
                    ["title"] = c.Titulo,
                    ["subtype"] = c.Subtipo,
                    ["abstract"] = c.Resumo,
                    ["thumbnail_url"] = "/uploaded/thumbs/" + c.Nome + "-thumb.png",
                    ["srid"] = "EPSG:" + c.Epsg,
                    ["extent"] = new JObject { ["coords"] = e == null ? new JArray() : new JArray(e), ["srid"] = "EPSG:4326" },
                    ["perms"] = perms,
                    ["links"] = new JArray(new JObject
                    {
                        ["link_type"] = "OGC:WMS",
                        ["url"] = p.Base + "/geoserver/ows?service=WMS&layers=" + Uri.EscapeDataString(alt),
                    }),
                };
            }
            foreach (var n in _dados.Nuvens)
            {
                var e = Geo.ConverterEnvelope(n.Extensao(), n.Epsg, 4326);
                yield return new JObject
                {
                    ["pk"] = n.Pk,
                    ["resource_type"] = "document",
                    ["alternate"] = _dados.Workspace + ":" + n.Nome,
                    ["title"] = n.Nome,
                    ["subtype"] = "pointcloud",
                    ["abstract"] = n.Pontos.Count + " pontos",
                    ["extent"] = new JObject { ["coords"] = e == null ? new JArray() : new JArray(e), ["srid"] = "EPSG:4326" },
                    ["perms"] = new JArray("view_resourcebase", "download_resourcebase"),
                    ["links"] = new JArray(new JObject
                    {
                        ["link_type"] = "data",
                        ["url"] = p.Base + "/nuvem/" + Uri.EscapeDataString(n.Nome) + "/" + Uri.EscapeDataString(n.Nome) + ".xyz",
                    }),
                };
            }
        }

        /// <summary>GET /uploaded/thumbs/{camada}-thumb.png — a camada desenhada na sua extensão.</summary>
        public Resposta Miniatura(Pedido p, string arquivo, GeoServer gs)
        {
            const string sufixo = "-thumb.png";
            if (!arquivo.EndsWith(sufixo)) return null;
            var c = _dados.Camada(arquivo.Substring(0, arquivo.Length - sufixo.Length));
            var e = c?.Extensao();
            if (e == null) return null;
            double w = e[2] - e[0], h = e[3] - e[1];
            int larg = 240, alt = Math.Max(1, (int)Math.Round(240 * (h / Math.Max(w, 1e-9))));
            if (alt > 240) { alt = 240; larg = Math.Max(1, (int)Math.Round(240 * w / Math.Max(h, 1e-9))); }
            return Resposta.Binario(gs.Desenhar(new[] { c }, c.Epsg, e, larg, alt, true, "image/png"), "image/png");
        }
    }
}
