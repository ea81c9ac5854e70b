using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>Uma versão que está no ar: onde baixar e o que confere.</summary>
    public class VersaoPublicada
    {
        [JsonProperty("versao")] public string Versao { get; set; }
        [JsonProperty("data")] public string Data { get; set; }
        [JsonProperty("arquivo")] public string Arquivo { get; set; }
        [JsonProperty("url")] public string Url { get; set; }
        /// <summary>Cópia da mesma versão no repositório de releases (se o servidor falhar). Opcional.</summary>
        [JsonProperty("url_espelho")] public string UrlEspelho { get; set; }
        /// <summary>SHA-256 do .zip. Vazio = o manifesto é antigo, não dá pra conferir.</summary>
        [JsonProperty("sha256")] public string Sha256 { get; set; }
        [JsonProperty("tamanho")] public long Tamanho { get; set; }
        /// <summary>Versão de ZWCAD com que a versão foi testada ("2026").</summary>
        [JsonProperty("zwcad")] public string Zwcad { get; set; }
        [JsonProperty("changelog")] public string Changelog { get; set; }

        /// <summary>Número da versão já em <see cref="System.Version"/>; <c>null</c> se o texto for inválido.</summary>
        [JsonIgnore]
        public System.Version Numero { get { return AtualizacaoClient.Parse(Versao); } }

        public override string ToString() { return Versao; }
    }

    /// <summary>O servidor respondeu que ainda não há versão publicada (HTTP 404).</summary>
    public class ManifestoAusenteException : InvalidOperationException
    {
        public ManifestoAusenteException()
            : base("Ainda não há versão publicada para este CAD no canal de atualizações.") { }
    }

    /// <summary>Manifesto = a lista de versões que estão no ar. <code>atual</code> é o ponteiro (cutover manual).</summary>
    public class Manifesto
    {
        /// <summary>"zwcad" | "gcad".</summary>
        [JsonProperty("produto")] public string Produto { get; set; }
        [JsonProperty("atual")] public string Atual { get; set; }
        [JsonProperty("atualizado_em")] public string AtualizadoEm { get; set; }

        [JsonProperty("versoes")] public List<VersaoPublicada> Versoes { get; set; } = new List<VersaoPublicada>();

        [JsonIgnore]
        public VersaoPublicada MaisNova
        {
            get
            {
                // Unparsable versions are ignored, and the order uses Version comparison. The
                // result does not depend on Atual, and it is null when no entry parses.
                return Versoes?.Where(v => v.Numero != null).OrderByDescending(v => v.Numero).FirstOrDefault();
            }
        }

        public VersaoPublicada Buscar(string versao)
        {
            // This is an exact text match ignoring case, so "v1.5.25" does not find "1.5.25".
            return Versoes?.FirstOrDefault(v => string.Equals(v.Versao, versao, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Fala com os dois canais de atualização:
    ///   1. <code>plugin/releases/manifest.json</code> (ou manifest-gcad.json) no servidor — canal principal, controla o corte (cutover)
    ///   2. releases do GitHub — espelho, usado quando o servidor falha.
    /// E sabe extrair na pasta do cliente, guardar várias versões e voltar a uma antiga.
    /// </summary>
    public class AtualizacaoClient
    {
        private readonly HttpClient _http;
        private string _urlManifesto;
        private string _urlEspelho;

        public static string Produto { get; private set; } = "zwcad";
        public static string NomeCad { get; private set; } = "ZWCAD";
        public static string NomeDllPlugin { get; private set; } = "GalmeRen.VelbeLia.ZWCAD.dll";

        /// <summary>Diagnóstico opcional.</summary>
        public static Action<string> Log;

        /// <summary>Define o produto, o nome do CAD e a DLL do plugin. Default = ZWCAD.</summary>
        public static void Configurar(string produto, string nomeCad, string nomeDllPlugin)
        {
            Produto      = produto     ?? "zwcad";
            NomeCad      = nomeCad     ?? "ZWCAD";
            // Unlike the other two, a null here keeps the current DLL name instead of resetting it
            // to the default.
            NomeDllPlugin= nomeDllPlugin ?? NomeDllPlugin;
        }

        /// <summary>
        /// zwcad keeps unsuffixed names. Produto "gcad" gives "manifest-gcad.json" and the folder
        /// "versoes-gcad".
        /// </summary>
        private static string SufixoManifesto => Produto == "zwcad" ? "" : "-" + Produto;

        public static string UrlManifestoPadrao => "https://releases.example/plugin/releases/manifest" + SufixoManifesto + ".json";

        public static string UrlManifestoEspelho =>
            "https://github.com/example-owner/plugin-releases/releases/latest/download/manifest" + SufixoManifesto + ".json";

        /// <summary>Pasta das versões, separada por produto para evitar colisão (%LOCALAPPDATA%\VelbeLia\versoes\ ou \versoes-gcad\).</summary>
        public static string PastaVersoes
        {
            get
            {
                var sub = Produto == "zwcad" ? "versoes" : "versoes-" + Produto;
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "VelbeLia", sub);
            }
        }

        public static string ArquivoPonteiro => System.IO.Path.Combine(PastaVersoes, "versao-atual.json");

        public string UrlManifesto
        {
            get { return _urlManifesto ?? UrlManifestoPadrao; }
            set { _urlManifesto = value; }
        }

        /// <summary>Canal de segurança: lista de versões no GitHub. Vazio = um canal só.</summary>
        public string UrlEspelho
        {
            get { return _urlEspelho ?? UrlManifestoEspelho; }
            set { _urlEspelho = value; }
        }

        /// <summary>Aceita um <see cref="HttpClient"/> de teste; em produção cria o seu.</summary>
        public AtualizacaoClient(HttpClient http = null)
        {
            Rede.GarantirTls();

            _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // A header already set on an injected client is kept. Only a client created here gets
            // the 10-minute timeout.
            if (!_http.DefaultRequestHeaders.Contains("User-Agent"))
                _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "VelbeLia-" + NomeCad);
        }

        /// <summary>O que está no <code>versao.json</code> do pacote, ou a versão do assembly se faltar/estiver ilegível.</summary>
        public static string VersaoEmExecucao(string pastaPlugin)
        {
            try
            {
                var info = System.IO.Path.Combine(pastaPlugin ?? "", "versao.json");
                if (System.IO.File.Exists(info))
                {
                    var v = (string)JObject.Parse(System.IO.File.ReadAllText(info))["versao"];
                    // The versao.json text is returned as written, for example "v1.5.25". The
                    // assembly fallbacks below are normalized to three parts.
                    if (Parse(v) != null) return v;
                }
            }
            catch { }
            try
            {
                var asm = typeof(AtualizacaoClient).Assembly;
                var fileVersion = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                                     .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                                     .FirstOrDefault()?.InformationalVersion;
                // Parse drops suffixes such as "-beta" from the informational version before
                // formatting.
                if (Parse(fileVersion) != null) return Parse(fileVersion).ToString(3);

                var v2 = asm.GetName().Version;
                if (v2 != null) return v2.ToString(3);
            }
            catch { }
            // This is the last resort when neither versao.json nor the assembly yields a number.
            return "0.0.0";
        }

        /// <summary>Lê o manifesto: primeiro do servidor, depois do espelho. Repete uma vez por canal em caso de falha de rede.</summary>
        public async Task<Manifesto> ObterManifestoAsync(CancellationToken ct = default)
        {
            Rede.GarantirTls();

            Exception ultimo = null;
            int ausentes = 0;
            int tentados = 0;
            List<string> motivos = new List<string>();

            foreach (var canal in new[] { new { Nome = "servidor", Url = UrlManifesto },
                                          new { Nome = "espelho (GitHub)", Url = UrlEspelho } })
            {
                // A channel with an empty URL is skipped and not counted in tentados. If both are
                // empty, the generic exception is thrown with no reasons and a null inner
                // exception.
                if (string.IsNullOrEmpty(canal.Url)) continue;
                tentados++;
                for (int tentativa = 1; tentativa <= 2; tentativa++) // uma nova chance antes de desistir do canal
                {
                    try
                    {
                        // Num host com cache de borda (Cloudflare/CDN), uma consulta distinta por
                        // instante fura a cópia cacheada e pega sempre o manifesto da origem.
                        var sep = canal.Url.Contains("?") ? "&" : "?";
                        var href = canal.Url + sep + "_=" + DateTime.UtcNow.Ticks;

                        var json = await _http.GetStringAsync(href).ConfigureAwait(false);
                        var m = JsonConvert.DeserializeObject<Manifesto>(json);
                        // A body of "null" yields m == null. An explicit "versoes": null overrides
                        // the list initializer, and both count as an unusable answer.
                        if (m != null && m.Versoes != null)
                        {
                            Log?.Invoke("Atualizacao: manifesto lido do " + canal.Nome + " (atual=" + m.Atual + ", tentativa " + tentativa + ")");
                            return m;
                        }

                        motivos.Add(canal.Nome + ": resposta sem a lista de versões");
                        break; // responde, mas veio vazio — repetir não ajuda
                    }
                    catch (Exception ex)
                    {
                        ultimo = ex;
                        // 404 no arquivo, não no servidor. Repetir não resolve — é nós publicarmos a próxima versão.
                        if (ex is HttpRequestException && ex.Message.Contains("404"))
                        {
                            ausentes++;
                            motivos.Add(canal.Nome + ": não publicado (404)");
                            break;
                        }

                        if (tentativa == 2)
                        {
                            motivos.Add(canal.Nome + ": " + Rede.Causa(ex));
                            break;
                        }

                        Log?.Invoke("Atualizacao: " + canal.Nome + " falhou (" + Rede.Causa(ex) + "); tentando de novo");
                        // The pause only happens between the two attempts of a channel. Cancelling
                        // during it aborts the whole lookup.
                        try { await Task.Delay(1500, ct).ConfigureAwait(false); }
                        catch (OperationCanceledException) { throw; }
                    }
                }
            }

            // O servidor e o espelho responderam os dois com 404: a versão para este CAD ainda não foi
            // publicada. Não é falha do cliente, e a mensagem própria deixa isso claro ao usuário.
            if (tentados > 0 && ausentes == tentados)
                throw new ManifestoAusenteException();

            var explica = "Não consegui ler o manifesto de versões. " + string.Join("; ", motivos) + ".";
            Log?.Invoke("Atualizacao: " + explica);
            throw new InvalidOperationException(explica, ultimo);
        }

        /// <summary>Baixa o .zip e confere o SHA-256; falhou pelo servidor, tenta pelo espelho.</summary>
        public async Task<string> BaixarAsync(VersaoPublicada v, IProgress<double> progresso, CancellationToken ct)
        {
            if (v == null) throw new ArgumentNullException(nameof(v));

            // The leading "_" keeps this folder out of VersoesInstaladas.
            var pastaTemp = System.IO.Path.Combine(PastaVersoes, "_download");
            System.IO.Directory.CreateDirectory(pastaTemp);
            // Without Arquivo, the name is built from the product and version, for example
            // "VelbeLia-zwcad-1.5.25.zip".
            var arquivo = v.Arquivo ?? "VelbeLia-" + Produto + "-" + v.Versao + ".zip";
            var destino = CaminhoDentro(pastaTemp, arquivo);

            // Baixou em outra tentativa: não baixa de novo, só confere.
            if (System.IO.File.Exists(destino) && ConfereSha256(destino, v.Sha256))
            {
                progresso?.Report(1.0);
                return destino;
            }

            Exception ultimo = null;
            foreach (var url in new[] { v.Url, v.UrlEspelho })
            {
                if (string.IsNullOrEmpty(url)) continue;
                try
                {
                    // ResponseHeadersRead streams the body instead of buffering the whole zip in
                    // memory. This is what allows progress per 64 KB block.
                    using (var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    {
                        resp.EnsureSuccessStatusCode();
                        var total = resp.Content.Headers.ContentLength ?? v.Tamanho;

                        // The download goes to ".parte" and becomes destino only after the hash
                        // check. The reuse check above relies on destino never holding a partial
                        // file.
                        var tmp = destino + ".parte";
                        using (var entrada = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var saida = new System.IO.FileStream(tmp, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 1 << 16))
                        {
                            var buf = new byte[1 << 16];
                            long lido = 0;
                            int n;
                            while ((n = await entrada.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                            {
                                await saida.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                                lido += n;
                                // Progress is capped at 0.999, so 1.0 is reported only after the
                                // check and the move. When neither Content-Length nor Tamanho is
                                // above zero, nothing is reported until the end.
                                if (total > 0) progresso?.Report(Math.Min(0.999, (double)lido / total));
                            }
                        }

                        if (!ConfereSha256(tmp, v.Sha256))
                        {
                            try { System.IO.File.Delete(tmp); } catch { }
                            throw new System.IO.InvalidDataException("O pacote baixado não confere com o SHA-256 publicado (download corrompido).");
                        }

                        // File.Move throws when the target exists, so an old or mismatched file is
                        // removed first.
                        if (System.IO.File.Exists(destino)) System.IO.File.Delete(destino);
                        System.IO.File.Move(tmp, destino);
                        progresso?.Report(1.0);
                        return destino;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { ultimo = ex; }
            }

            throw new InvalidOperationException("Não consegui baixar a versão " + v.Versao + " (servidor e espelho).", ultimo);
        }

        /// <summary>Extrai na pasta de UMA versão (nunca por cima da que está rodando). Confere se veio a DLL do plugin.</summary>
        public static string Extrair(string zip, string versao)
        {
            var destino = PastaVersao(versao);
            // The old folder is wiped because ExtractToDirectory throws on existing files, and
            // leftovers would mix with the new package.
            if (System.IO.Directory.Exists(destino)) System.IO.Directory.Delete(destino, true);
            System.IO.Directory.CreateDirectory(destino);

            System.IO.Compression.ZipFile.ExtractToDirectory(zip, destino);

            // Only the zip root is checked. A package with the DLL inside a subfolder is rejected.
            if (!System.IO.File.Exists(System.IO.Path.Combine(destino, NomeDllPlugin)))
                throw new System.IO.InvalidDataException("O pacote não contém " + NomeDllPlugin + ".");

            return destino;
        }

        public static string PastaVersao(string versao) { return CaminhoDentro(PastaVersoes, versao); }

        /// <summary>Junta <paramref name="nome"/> a <paramref name="pasta"/> e exige que o resultado fique dentro dela.</summary>
        private static string CaminhoDentro(string pasta, string nome)
        {
            var baseCompleta = System.IO.Path.GetFullPath(pasta)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                + System.IO.Path.DirectorySeparatorChar;
            var caminho = System.IO.Path.GetFullPath(System.IO.Path.Combine(pasta, nome));
            // The separator is appended to the base so that a sibling folder sharing the prefix
            // fails the check. With base "…\versoes\", the path "…\versoes-gcad\x" is rejected.
            // Names with ".." or a rooted path resolve outside the base and are rejected too.
            if (!caminho.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("O nome \"" + nome + "\" não é válido dentro de " + pasta + ".");
            return caminho;
        }

        /// <summary>Versões instaladas em disco, da mais nova para a mais velha.</summary>
        public static List<string> VersoesInstaladas()
        {
            var lista = new List<string>();
            try
            {
                if (!System.IO.Directory.Exists(PastaVersoes)) return lista;
                foreach (var d in System.IO.Directory.GetDirectories(PastaVersoes))
                {
                    var nome = System.IO.Path.GetFileName(d);
                    // This skips "_download" and other "_" folders, plus names that are not
                    // versions. The DLL check below also leaves out folders without the plugin,
                    // such as one where extraction failed.
                    if (nome.StartsWith("_") || Parse(nome) == null) continue;
                    if (System.IO.File.Exists(System.IO.Path.Combine(d, NomeDllPlugin))) lista.Add(nome);
                }
            }
            catch { }
            // Folders are sorted by Version, not text, so "1.10.0" comes before "1.9.0".
            return lista.OrderByDescending(x => Parse(x)).ToList();
        }

        public static void Remover(string versao)
        {
            var p = PastaVersao(versao);
            if (System.IO.Directory.Exists(p)) System.IO.Directory.Delete(p, true);
        }

        /// <summary>Qual versão o CAD deve carregar. <code>null</code> se o ponteiro não existe ou está ilegível.</summary>
        public static string LerPonteiro()
        {
            try
            {
                if (!System.IO.File.Exists(ArquivoPonteiro)) return null;
                var v = (string)JObject.Parse(System.IO.File.ReadAllText(ArquivoPonteiro))["versao"];
                // An unparsable value is treated the same as a missing pointer.
                return Parse(v) != null ? v : null;
            }
            catch { return null; }
        }

        public static void GravarPonteiro(string versao)
        {
            System.IO.Directory.CreateDirectory(PastaVersoes);
            var o = new JObject
            {
                ["versao"] = versao,
                ["gravado_em"] = DateTime.UtcNow.ToString("o")
            };
            System.IO.File.WriteAllText(ArquivoPonteiro, o.ToString(Newtonsoft.Json.Formatting.Indented));
        }

        public static void LimparPonteiro()
        {
            try { if (System.IO.File.Exists(ArquivoPonteiro)) System.IO.File.Delete(ArquivoPonteiro); }
            catch { }
        }

        /// <summary>"1.5.25", "v1.5.25", "1.5.25-beta" → 1.5.25. <code>null</code> se não há número.</summary>
        public static Version Parse(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            v = v.Trim().TrimStart('v', 'V');
            var partes = v.Split('.').Take(4).ToList();
            while (partes.Count < 3) partes.Add("0"); // completa até major.minor.patch
            // Each part keeps only its leading digits, so "25-beta" becomes 25 and "05" becomes 5.
            // A part with no leading digit makes int.Parse throw, and the result is null. Padding
            // to three parts means "2" gives 2.0.0, so ToString(3) on the result always works.
            try { return new Version(string.Join(".", partes.Select(p => int.Parse(new string(p.TakeWhile(char.IsDigit).ToArray())).ToString()))); }
            catch { return null; }
        }

        /// <summary>Manifesto sem SHA-256 = aceita o arquivo sem conferir (compat com manifesto antigo).</summary>
        private static bool ConfereSha256(string caminho, string esperado)
        {
            if (string.IsNullOrWhiteSpace(esperado)) return true;
            try
            {
                using (var sha = SHA256.Create())
                using (var f = System.IO.File.OpenRead(caminho))
                {
                    // The hash is lowercase hex without dashes. The expected value is trimmed and
                    // lowercased, so an uppercase manifest still matches.
                    var hash = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
                    return string.Equals(hash, esperado.Trim().ToLowerInvariant(), StringComparison.Ordinal);
                }
            }
            catch { return false; }
        }
    }
}
