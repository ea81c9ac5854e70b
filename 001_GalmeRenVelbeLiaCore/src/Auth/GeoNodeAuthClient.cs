using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.Core.Auth
{
    /// <summary>
    /// Sessão no portal GeoNode: entra pelo token OAuth2 (/o/token/, senha do usuário), põe o
    /// Bearer em cada requisição dos clientes e renova o token pelo refresh_token quando vence.
    /// </summary>
    public class GeoNodeAuthClient
    {
        /// <summary>Diagnóstico do login e das renovações (o plug-in liga no seu log).</summary>
        public static Action<string> Log { get; set; }

        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly object _trava = new object();
        private string _clientId;
        private string _token;
        private string _renovacao;
        private DateTime _venceUtc;

        /// <summary>Endereço do portal, sem a barra final (os clientes somam "/api/v2/…").</summary>
        public string BaseUrl { get; }

        /// <summary>Nome de quem entrou: o do login até o portal confirmar a identidade.</summary>
        public string Usuario { get; private set; }

        /// <summary>O portal confirmou quem entrou (endpoint de identidade respondeu).</summary>
        internal bool IdentidadeConfirmada { get; private set; }

        /// <summary>O portal disse que o usuário é superusuário.</summary>
        internal bool EhSuperusuario { get; private set; }

        public GeoNodeAuthClient(string urlBase)
        {
            if (string.IsNullOrWhiteSpace(urlBase)) throw new ArgumentException("endereço do portal vazio", nameof(urlBase));
            BaseUrl = urlBase.Trim().TrimEnd('/');
        }

        /// <summary>Há token válido, ou vencido mas com renovação possível.</summary>
        public bool EstaConectado
        {
            get
            {
                lock (_trava)
                    return _token != null && (DateTime.UtcNow < _venceUtc || _renovacao != null);
            }
        }

        /// <summary>Entra com usuário e senha; lança com a mensagem do portal quando recusa.</summary>
        public async Task LoginAsync(string clientId, string usuario, string senha)
        {
            _clientId = clientId;
            var campos = new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = usuario ?? "",
                ["password"] = senha ?? "",
                ["client_id"] = clientId ?? ""
            };
            JObject r = await PedirTokenAsync(campos).ConfigureAwait(false);
            lock (_trava)
            {
                Guardar(r);
                Usuario = usuario;
                IdentidadeConfirmada = false;
                EhSuperusuario = false;
            }
            Log?.Invoke("auth: login de " + usuario + " em " + BaseUrl);
        }

        /// <summary>
        /// Confere a sessão no endpoint de identidade e devolve o nome do usuário. Sem o endpoint
        /// (404), fica o nome informado no login; sem token ou com resposta sem nome, lança.
        /// </summary>
        public async Task<string> TestarConexaoAsync()
        {
            if (!EstaConectado) throw new InvalidOperationException("não conectado: faça o login no portal");
            var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/o/v4/userinfo");
            Autenticar(req);
            using (HttpResponseMessage resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                // Portal sem o endpoint de identidade: vale o nome do login, sem confirmação.
                if (resp.StatusCode == HttpStatusCode.NotFound) return Usuario;
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                    throw new InvalidOperationException("o portal não aceitou a sessão (" + (int)resp.StatusCode + ")");
                resp.EnsureSuccessStatusCode();
                string txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject j;
                try { j = JObject.Parse(txt); }
                catch { throw new InvalidOperationException("o portal respondeu ao login sem dizer quem entrou"); }
                string nome = (string)j["preferred_username"] ?? (string)j["username"] ?? (string)j["name"];
                if (string.IsNullOrWhiteSpace(nome))
                    throw new InvalidOperationException("o portal respondeu ao login sem dizer quem entrou");
                lock (_trava)
                {
                    Usuario = nome;
                    IdentidadeConfirmada = true;
                    EhSuperusuario = (bool?)j["is_superuser"] == true;
                }
                return nome;
            }
        }

        /// <summary>
        /// Põe o Bearer na requisição. Token vencido é renovado aqui mesmo (síncrono); sem
        /// renovação possível a requisição segue sem o cabeçalho e o servidor responde 401.
        /// </summary>
        public void Autenticar(HttpRequestMessage req)
        {
            string token;
            bool renovar;
            lock (_trava)
            {
                token = _token;
                // Renova um pouco antes do fim, para o token não vencer no caminho.
                renovar = token != null && DateTime.UtcNow.AddSeconds(30) >= _venceUtc;
            }
            if (renovar) token = Renovar();
            if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>Vence a sessão agora; a renovação segue possível (teste de recuperação).</summary>
        public void SimularSessaoVencida()
        {
            lock (_trava) _venceUtc = DateTime.MinValue;
        }

        /// <summary>Vence a sessão e estraga a renovação: o próximo pedido fica sem sessão.</summary>
        public void SimularRenovacaoImpossivel()
        {
            lock (_trava)
            {
                _venceUtc = DateTime.MinValue;
                _renovacao = null;
            }
        }

        private string Renovar()
        {
            string renovacao;
            lock (_trava) renovacao = _renovacao;
            if (renovacao == null) { Descartar(); return null; }
            try
            {
                var campos = new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = renovacao,
                    ["client_id"] = _clientId ?? ""
                };
                // Fora do contexto de quem chamou: Autenticar é síncrono e pode vir da thread da tela.
                JObject r = Task.Run(() => PedirTokenAsync(campos)).GetAwaiter().GetResult();
                lock (_trava) { Guardar(r); return _token; }
            }
            catch (Exception e)
            {
                Log?.Invoke("auth: renovação recusada: " + e.Message);
                Descartar();
                return null;
            }
        }

        private void Descartar()
        {
            lock (_trava) { _token = null; _renovacao = null; }
        }

        /// <summary>Chamado sob a trava.</summary>
        private void Guardar(JObject r)
        {
            _token = (string)r["access_token"];
            // Sem refresh_token a renovação só é possível com novo login.
            _renovacao = (string)r["refresh_token"];
            int segundos = (int?)r["expires_in"] ?? 3600;
            _venceUtc = DateTime.UtcNow.AddSeconds(segundos);
        }

        private async Task<JObject> PedirTokenAsync(Dictionary<string, string> campos)
        {
            HttpResponseMessage resp;
            try
            {
                resp = await _http.PostAsync(BaseUrl + "/o/token/", new FormUrlEncodedContent(campos)).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw new InvalidOperationException("não foi possível falar com o portal " + BaseUrl + ": " + (e.InnerException?.Message ?? e.Message), e);
            }
            catch (TaskCanceledException e)
            {
                throw new InvalidOperationException("o portal " + BaseUrl + " não respondeu a tempo", e);
            }
            using (resp)
            {
                string txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject j = null;
                try { j = JObject.Parse(txt); } catch { /* não é JSON */ }
                if (!resp.IsSuccessStatusCode)
                {
                    string erro = (string)j?["error"];
                    // invalid_grant é o jeito do OAuth dizer usuário ou senha errados.
                    if (erro == "invalid_grant" || resp.StatusCode == HttpStatusCode.Unauthorized)
                        throw new InvalidOperationException("usuário ou senha inválidos");
                    throw new InvalidOperationException((string)j?["error_description"] ?? erro
                        ?? ("o portal respondeu " + (int)resp.StatusCode + " ao login"));
                }
                if (j == null || string.IsNullOrEmpty((string)j["access_token"]))
                    throw new InvalidOperationException("o portal respondeu ao login sem o token de acesso");
                return j;
            }
        }
    }
}
