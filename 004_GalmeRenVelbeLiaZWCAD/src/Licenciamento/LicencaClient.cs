/*
 * Talks to the licence server over HTTPS with a single shared HttpClient. Ativar, Validar and
 * Liberar each post the same JSON body to a different route; only Ativar can set forcar. Enviar
 * maps every outcome to a RespostaLicenca. Transport errors, 5xx statuses and non-JSON bodies are
 * flagged RedeFalhou, while other responses carry the server's own fields.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.ZWCAD.Licenciamento {
    internal class RespostaLicenca {
        public bool Ok;
        /// <summary>
        /// Lets callers tell an unreachable or failing server apart from a refusal the server
        /// actually sent, which leaves this false.
        /// </summary>
        public bool RedeFalhou;     // sem comunicação com o servidor
        public string Codigo = "";
        public string Mensagem = "";
        public string Payload = "";
        public string Assinatura = "";
        public string MaquinaNome = "";
    }

    internal static class LicencaClient {
        private static readonly HttpClient Http = Criar();
        private static HttpClient Criar() {
            // TLS 1.2 is added to the enabled protocols rather than replacing them.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
            // A 20-second timeout bounds each request. A timeout surfaces as an exception and ends
            // up as RedeFalhou.
            HttpClient c = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "VelbeLia-ZWCAD");
            return c;
        }

        public static Task<RespostaLicenca> Ativar(string chave, bool forcar) {
            return Enviar("ativar", chave, forcar);
        }
        public static Task<RespostaLicenca> Validar(string chave) {
            return Enviar("validar", chave, false);
        }
        public static Task<RespostaLicenca> Liberar(string chave) {
            return Enviar("liberar", chave, false);
        }

        private static async Task<RespostaLicenca> Enviar(string rota, string chave, bool forcar) {
            try {
                JObject body = new JObject {
                    ["chave"] = chave,
                    ["maquina_id"] = MaquinaId.Id,
                    ["maquina_nome"] = MaquinaId.Nome,
                    ["versao"] = Atualizacao.VersaoEmUso ?? "",
                    ["forcar"] = forcar
                };
                // The route name is placed between the base path and a trailing slash.
                string url = "https://servidor-licencas.example/api/gm-licenca/" + rota + "/";
                using (StringContent conteudo = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json")) {
                    // ConfigureAwait(false) keeps the continuations from resuming on the caller's
                    // captured context.
                    using (HttpResponseMessage resp = await Http.PostAsync(url, conteudo).ConfigureAwait(false)) {
                        string txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // Any status of 500 or above is reported as a network failure without
                        // reading the body's fields.
                        if ((int)resp.StatusCode >= 500) {
                            return new RespostaLicenca { RedeFalhou = true, Mensagem = "Servidor de licenças indisponível." };
                        }
                        JObject j;
                        try { j = JObject.Parse(txt); }
                        catch { return new RespostaLicenca { RedeFalhou = true, Mensagem = "Resposta inesperada do servidor." }; }
                        // 4xx responses with a JSON body reach this point too, so a refusal keeps
                        // the server's ok, code and message fields.
                        RespostaLicenca r = new RespostaLicenca {
                            Ok = (bool?)j["ok"] ?? false,
                            Codigo = (string)j["codigo"] ?? "",
                            Mensagem = (string)j["mensagem"] ?? "",
                            Payload = (string)j["payload"] ?? "",
                            Assinatura = (string)j["assinatura"] ?? "",
                            MaquinaNome = (string)j["maquina_nome"] ?? ""
                        };
                        // A 429 with no code from the server gets a fixed code so callers can
                        // recognise rate limiting.
                        if (resp.StatusCode == (System.Net.HttpStatusCode)429 && string.IsNullOrEmpty(r.Codigo)) {
                            r.Codigo = "muitas_tentativas";
                        }
                        return r;
                    }
                }
            }
            catch (Exception ex) {
                // The exception type name is put in the message so the cause shows without a stack
                // trace.
                return new RespostaLicenca { RedeFalhou = true,
                    Mensagem = "Sem conexão com o servidor de licenças (" + ex.GetType().Name + ")." };
            }
        }
    }
}
