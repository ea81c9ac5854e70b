using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>
    /// Cliente da Delivery API (serviço remoto).
    /// </summary>
    public class DeliveryApiClient
    {
        private readonly HttpClient _http;
        private readonly GeoNodeAuthClient _auth;

        // Megabytes recebidos nesta sessão na baixada dos resultados — soma
        // acumulada no timer "rede: download do resultado".
        private static double _dlMb;

        public string ApiBaseUrl { get; }
        /// <summary>URL do portal GeoNode ativo — enviada em cada chamada para a
        /// Delivery API saber de qual GeoNode puxar os dados.</summary>
        public string PortalUrl => _auth?.BaseUrl;

        public DeliveryApiClient(string apiBaseUrl, GeoNodeAuthClient auth, HttpClient http = null)
        {
            // The trailing slash is removed because every path is appended starting with '/'. A
            // null apiBaseUrl throws here.
            ApiBaseUrl = apiBaseUrl.TrimEnd('/');
            _auth      = auth;
            // The 5-minute timeout also bounds the downloads, including the whole body of a large
            // RCS or result file.
            _http      = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        }

        public async Task<List<ProdutoCatalogo>> CatalogoAsync(string municipio)
        {
            var json = await GetAsync($"/api/v1/{municipio}/catalogo").ConfigureAwait(false);
            return JsonConvert.DeserializeObject<List<ProdutoCatalogo>>(json);
        }

        /// <summary>Nuvens de pontos publicadas do município.</summary>
        public async Task<List<NuvemPublicada>> NuvensAsync(string municipio)
        {
            var json = await GetAsync($"/api/v1/{municipio}/nuvens").ConfigureAwait(false);
            var obj  = JObject.Parse(json);
            var lista = new List<NuvemPublicada>();
            foreach (var n in obj["nuvens"] as JArray ?? new JArray())
            {
                // Entries the server marks with "erro", or that lack "minx", are dropped. The
                // other three bounds are then cast without checks, so a missing miny, maxx or maxy
                // throws.
                if (n["erro"] != null || n["minx"] == null) continue; // sem extent
                lista.Add(new NuvemPublicada
                {
                    Municipio = (string)n["municipio"],
                    Arquivo   = (string)n["arquivo"],
                    Epsg      = (int?)n["epsg"] ?? 31982,
                    TemRgb    = (bool?)n["tem_rgb"] ?? true,
                    Formato   = (int?)n["formato"] ?? -1,
                    Pontos    = (long?)n["pontos"] ?? 0,
                    Tamanho   = (long?)n["tamanho"] ?? 0,
                    Extent    = new Bbox { MinX = (double)n["minx"], MinY = (double)n["miny"],
                                           MaxX = (double)n["maxx"], MaxY = (double)n["maxy"] },
                });
            }
            return lista;
        }

        /// <summary>Extent da nuvem de pontos do município (coordenadas UTM), lido
        /// pela Delivery API.</summary>
        public async Task<Bbox> NuvemExtentAsync(string municipio)
        {
            var json = await GetAsync(ComPortal($"/api/v1/{municipio}/nuvem/extent")).ConfigureAwait(false);
            var obj  = JObject.Parse(json);
            return new Bbox
            {
                MinX = (double)obj["minx"], MinY = (double)obj["miny"],
                MaxX = (double)obj["maxx"], MaxY = (double)obj["maxy"],
            };
        }

        /// <summary>Dispara o recorte da ortofoto pela Delivery API.</summary>
        public Task<Job> RecorteOrtoAsync(string municipio, Bbox bbox,
            int gsdCm = 5, string formato = "tif_cog")
        {
            var corpo = new
            {
                recorte = bbox.ToString(), crs = "EPSG:31982",
                gsd_cm = gsdCm, formato, portal = PortalUrl,
            };
            return PostJobAsync($"/api/v1/{municipio}/recorte/orto", corpo);
        }

        /// <summary>Dispara o recorte da nuvem de pontos pela Delivery API.
        /// classes e densidadeMax são opcionais.</summary>
        public Task<Job> RecorteNuvemAsync(string municipio, Bbox bbox,
            string formato = "laz", int[] classes = null, double? densidadeMax = null,
            string decimacao = null, bool classificar = false, int? datasetPk = null)
        {
            var corpo = new
            {
                recorte = bbox.ToString(), crs = "EPSG:31982", formato, classes, densidade_max = densidadeMax,
                decimacao, classificar, dataset_pk = datasetPk, portal = PortalUrl,
            };
            return PostJobAsync($"/api/v1/{municipio}/recorte/nuvem", corpo);
        }

        /// <summary>Dispara o recorte da malha (mesh 3D) pela Delivery API.</summary>
        public Task<Job> RecorteMeshAsync(string municipio, Bbox bbox,
            string formato = "dxf", string simplificacao = "media",
            bool textura = false, double? espacamentoM = null, int epsg = 31982,
            string detalhe = "alto", int? datasetPk = null,
            double? detalheM = null, bool cinza = false, bool semCor = false)
        {
            var corpo = new
            {
                recorte = bbox.ToString(), crs = "EPSG:" + epsg, formato, detalhe, detalhe_m = detalheM,
                cinza, sem_cor = semCor, simplificacao, textura, espacamento_m = espacamentoM,
                dataset_pk = datasetPk, portal = PortalUrl,
            };
            return PostJobAsync($"/api/v1/{municipio}/recorte/mesh", corpo);
        }

        /// <summary>Dispara o derivado MDT de terreno pela Delivery API.
        /// resolucaoM = passo da grade em metros.</summary>
        public Task<Job> DerivadoMdtAsync(string municipio, Bbox bbox,
            double resolucaoM = 0.5, double intervaloCurvasM = 1.0, string saida = "dxf_curvas")
        {
            var corpo = new
            {
                recorte = bbox.ToString(), crs = "EPSG:31982",
                resolucao_m = resolucaoM, intervalo_curvas_m = intervaloCurvasM, saida,
                portal = PortalUrl,
            };
            return PostJobAsync($"/api/v1/{municipio}/derivado/mdt", corpo);
        }

        /// <summary>Extent da malha nativa do município (null quando o servidor
        /// não a encontra).</summary>
        public async Task<Bbox> MeshExtentAsync(string municipio, int datasetPk, int epsg = 31982)
        {
            var json = await GetAsync(ComPortal(
                $"/api/v1/{municipio}/mesh/extent?dataset_pk={datasetPk}&epsg={epsg}")).ConfigureAwait(false);
            var obj = JObject.Parse(json);
            // A missing, null or false "ok" all mean the extent was not found, and the method
            // returns null instead of throwing.
            if (obj["ok"] == null || obj["ok"].Type == JTokenType.Null || !(bool)obj["ok"])
            {
                return null;
            }
            return new Bbox
            {
                MinX = (double)obj["minx"], MinY = (double)obj["miny"],
                MaxX = (double)obj["maxx"], MaxY = (double)obj["maxy"],
            };
        }

        /// <summary>
        /// Menor aresta da mesh nativa do dataset, medida pelo servidor.
        /// null quando o servidor não devolve o valor.
        /// </summary>
        public async Task<double?> MeshNativaAsync(string municipio, int datasetPk)
        {
            var caminho = $"/api/v1/{municipio}/mesh/nativa?dataset_pk={datasetPk}";
            var portal = PortalUrl;
            if (!string.IsNullOrEmpty(portal))
            {
                // This builds the same query as ComPortal would, appended with & because the path
                // already has a query string.
                caminho += "&portal=" + Uri.EscapeDataString(portal);
            }
            var json = await GetAsync(caminho).ConfigureAwait(false);
            var tok = JObject.Parse(json)["aresta_min_m"];
            if (tok == null || tok.Type == JTokenType.Null)
            {
                return null;
            }
            return tok.Value<double>();
        }

        public async Task<Job> ConsultarJobAsync(string jobId)
        {
            var json = await GetAsync($"/api/v1/jobs/{jobId}").ConfigureAwait(false);
            return ParseJob(JObject.Parse(json));
        }

        /// <summary>
        /// Espera o job terminar, consultando a cada <paramref name="intervaloMs"/> e avisando o
        /// progresso. Consulta que falha por rede ou erro transitório é repetida; o job é dado
        /// como perdido quando as consultas falham por mais de <paramref name="vigiaInatividadeMs"/>
        /// ou o progresso não anda nesse tempo. Job com erro ou cancelado no servidor lança.
        /// </summary>
        public async Task<Job> AguardarJobAsync(string jobId, IProgress<int> progresso,
            CancellationToken ct = default, int intervaloMs = 1500, int vigiaInatividadeMs = 300000)
        {
            var ultimaMudanca = System.Diagnostics.Stopwatch.StartNew();
            int ultimoPct = -1;
            EstadoJob? ultimoEstado = null;
            Exception ultimaFalha;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                Job job = null;
                try { job = await ConsultarJobAsync(jobId).ConfigureAwait(false); ultimaFalha = null; }
                catch (Exception ex) when (ConsultaTransitoria(ex)) { ultimaFalha = ex; }
                if (job != null)
                {
                    if (job.ProgressoPct != ultimoPct || job.Estado != ultimoEstado)
                    {
                        ultimoPct = job.ProgressoPct; ultimoEstado = job.Estado;
                        ultimaMudanca.Restart();
                        progresso?.Report(Math.Max(0, Math.Min(100, job.ProgressoPct)));
                    }
                    switch (job.Estado)
                    {
                        case EstadoJob.Concluido:
                            progresso?.Report(100);
                            return job;
                        case EstadoJob.Cancelado:
                            throw new OperationCanceledException("o job " + jobId + " foi cancelado no servidor");
                        case EstadoJob.Erro:
                            throw new InvalidOperationException(string.IsNullOrWhiteSpace(job.MensagemErro)
                                ? "o servidor não conseguiu processar o pedido" : job.MensagemErro);
                    }
                }
                if (vigiaInatividadeMs > 0 && ultimaMudanca.ElapsedMilliseconds > vigiaInatividadeMs)
                    throw new TrabalhoPerdidoException(ultimaFalha != null
                        ? "o servidor não responde sobre o job " + jobId + " há " + vigiaInatividadeMs / 1000 + " s (" + ultimaFalha.Message + ")"
                        : "o job " + jobId + " não avança há " + vigiaInatividadeMs / 1000 + " s", ultimaFalha);
                await Task.Delay(Math.Max(100, intervaloMs), ct).ConfigureAwait(false);
            }
        }

        private List<NuvemPublicada> _nuvensPublicadas;

        /// <summary>
        /// As nuvens publicadas do portal (pasta GMNUVENS), guardadas depois da primeira consulta;
        /// <paramref name="forcar"/> consulta de novo.
        /// </summary>
        public async Task<List<NuvemPublicada>> NuvensPublicadasAsync(bool forcar = false)
        {
            var lista = _nuvensPublicadas;
            if (lista != null && !forcar) return lista;
            lista = await NuvensAsync(UrlHelper.NomeMunicipio(PortalUrl)).ConfigureAwait(false);
            _nuvensPublicadas = lista;
            return lista;
        }

        /// <summary>
        /// Malha (DXF) de uma área do dataset: pede o recorte, espera e baixa. <paramref name="aoEnviar"/>
        /// recebe o id do job quando o pedido é aceito; <paramref name="aoReceber"/>, os bytes baixados.
        /// Devolve o DXF (extraído quando vem em .zip), num temporário.
        /// </summary>
        public async Task<string> ObterMalhaAsync(DatasetGeoNode ds, Bbox bbox, string detalhe, double alvoM,
            Action<string> aoEnviar, Action<long, long> aoReceber)
        {
            var job = await RecorteMeshAsync(UrlHelper.NomeMunicipio(PortalUrl), bbox, "dxf", detalhe: detalhe,
                detalheM: alvoM, datasetPk: ds?.Pk).ConfigureAwait(false);
            aoEnviar?.Invoke(job.JobId);
            job = await AguardarJobAsync(job.JobId, null).ConfigureAwait(false);
            string tmp = Path.Combine(Path.GetTempPath(), "velbelia_malha_" + Guid.NewGuid().ToString("N"));
            string baixado = await BaixarAsync(job, tmp + ".dat", CancellationToken.None, aoReceber).ConfigureAwait(false);
            return ExtrairSeZip(baixado, tmp, ".dxf");
        }

        /// <summary>
        /// Pontos coloridos da nuvem do município <paramref name="municipioNuvem"/> na área: pede o
        /// recorte no formato <paramref name="tipo"/>, espera e baixa o .zip, avisando os bytes.
        /// </summary>
        public async Task<string> ObterNuvemCorAsync(DatasetGeoNode ds, Bbox bbox, string tipo, string municipioNuvem,
            Action<long, long> progresso)
        {
            var job = await RecorteNuvemAsync(municipioNuvem ?? UrlHelper.NomeMunicipio(PortalUrl), bbox, tipo,
                datasetPk: ds?.Pk).ConfigureAwait(false);
            job = await AguardarJobAsync(job.JobId, null).ConfigureAwait(false);
            string zip = Path.Combine(Path.GetTempPath(), "velbelia_nuvem_" + Guid.NewGuid().ToString("N") + ".zip");
            return await BaixarAsync(job, zip, CancellationToken.None, progresso).ConfigureAwait(false);
        }

        /// <summary>O arquivo com a extensão dentro do zip baixado, extraído ao lado; sem zip, o próprio arquivo renomeado.</summary>
        private static string ExtrairSeZip(string baixado, string baseTmp, string extensao)
        {
            string destino = baseTmp + extensao;
            bool ehZip;
            using (var fs = File.OpenRead(baixado))
                ehZip = fs.Length >= 4 && fs.ReadByte() == 'P' && fs.ReadByte() == 'K';
            if (!ehZip) { File.Move(baixado, destino); return destino; }
            using (var z = System.IO.Compression.ZipFile.OpenRead(baixado))
            {
                var e = System.Linq.Enumerable.FirstOrDefault(z.Entries, x => x.Name.EndsWith(extensao, StringComparison.OrdinalIgnoreCase));
                if (e == null) throw new InvalidOperationException("o servidor mandou um zip sem " + extensao);
                System.IO.Compression.ZipFileExtensions.ExtractToFile(e, destino, true);
            }
            File.Delete(baixado);
            return destino;
        }

        /// <summary>Consulta falha que vale a pena retentar: queda/latência de
        /// rede, resposta vazia/truncada ou erro transitório do servidor
        /// (404, 408, 429, 5xx).</summary>
        private static bool ConsultaTransitoria(Exception ex)
        {
            // A JsonException counts as transient because a truncated body fails to parse. 404 is
            // also treated as retryable, presumably because a job may not yet be visible right
            // after it is created.
            if (ex is HttpRequestException || ex is TaskCanceledException ||
                ex is IOException || ex is JsonException)
                return true;
            if (ex is ApiHttpException http)
                return http.Status >= 500 || http.Status == 404 || http.Status == 408 || http.Status == 429;
            return false;
        }

        /// <summary>Move um arquivo, retentando enquanto outro processo
        /// segura o destino por um instante.</summary>
        private static async Task MoverComRetentativaAsync(string origem, string destino)
        {
            // Gives up after 21 attempts: the filter stops catching once tentativa reaches 20, so
            // the last IOException or UnauthorizedAccessException propagates. Each retry waits one
            // second, about 20 seconds in total.
            for (var tentativa = 0; ; tentativa++)
            {
                try
                {
                    // The delete comes first because File.Move on .NET Standard 2.0 throws if the
                    // destination exists; there is no overwrite overload.
                    if (File.Exists(destino)) File.Delete(destino);
                    File.Move(origem, destino);
                    return;
                }
                catch (Exception ex) when (
                    (ex is IOException || ex is UnauthorizedAccessException) && tentativa < 20)
                {
                    await Task.Delay(1000).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Baixa o resultado do job para <paramref name="destino"/>. O download
        /// vai para um temporário no mesmo diretório e só substitui o destino
        /// ao final.
        /// </summary>
        public async Task<string> BaixarAsync(Job job, string destino, CancellationToken ct = default,
            Action<long, long> progresso = null)
        {
            var url = job.UrlDownload;
            if (string.IsNullOrEmpty(url))
                throw new InvalidOperationException("O job terminou sem link de download.");
            // Relative links returned by the server are resolved against the API base. Absolute
            // http and https links are used unchanged.
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                url = ApiBaseUrl + "/" + url.TrimStart('/');

            var swDl = System.Diagnostics.Stopwatch.StartNew();
            var req  = new HttpRequestMessage(HttpMethod.Get, url);
            _auth.Autenticar(req);

            using (var resp = await _http
                .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                Directory.CreateDirectory(Path.GetDirectoryName(destino));

                // The random 8-hex suffix gives each download its own temporary file, so two
                // concurrent downloads to the same destination never write into the same .part
                // file.
                var tmp = destino + "." + Guid.NewGuid().ToString("N").Substring(0, 8)
                          + ".part";
                try
                {
                    using (var fs = new FileStream(
                        tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                        bufferSize: 65536, useAsync: true))
                    {
                        // The response was requested with ResponseHeadersRead, so the body streams
                        // straight to disk instead of being buffered in memory first.
                        if (progresso == null) await resp.Content.CopyToAsync(fs).ConfigureAwait(false);
                        else
                        {
                            // Com quem acompanhe: copia em blocos e conta (total -1 sem Content-Length).
                            long total = resp.Content.Headers.ContentLength ?? -1, feito = 0;
                            var buf = new byte[1024 * 1024];
                            int n;
                            using (var origem = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                while ((n = await origem.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                                {
                                    await fs.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                                    feito += n;
                                    progresso(feito, total);
                                }
                        }
                    }
                    await MoverComRetentativaAsync(tmp, destino).ConfigureAwait(false);
                }
                finally
                {
                    try
                    {
                        // Only removes the leftover when the copy or the move failed; after a
                        // successful move the temporary no longer exists. Failures here are
                        // swallowed so they never hide the original exception.
                        if (File.Exists(tmp)) File.Delete(tmp);
                    }
                    catch { }
                }
            }
            // Volume acumulado da sessão e velocidade deste download.
            try
            {
                // The size is read from the file on disk after the move, so the rate covers the
                // bytes actually written. Any failure here is ignored so that the timer never
                // fails a completed download.
                var mb = new FileInfo(destino).Length / (1024.0 * 1024.0);
                // The 0.001 s floor keeps the MB/s division finite when the stopwatch reads zero.
                var segs = Math.Max(0.001, swDl.Elapsed.TotalSeconds);
                Cronometro.Add("rede: download do resultado", swDl.Elapsed.TotalMilliseconds, string.Format(
                    "{0:F1} MB acumulados; último {1:F1} MB a {2:F1} MB/s",
                    _dlMb += mb, mb, mb / segs));
            }
            catch { }
            return destino;
        }

        /// <summary>
        /// Baixa o RCS da nuvem de pontos do município (<c>GET /api/v1/{municipio}/
        /// nuvem/rcs</c>) para <paramref name="destino"/> — ou null quando a Delivery
        /// API não o tem (HTTP 404). Se o arquivo local já tem o tamanho informado
        /// pelo servidor, é reaproveitado.
        /// </summary>
        public async Task<string> BaixarRcsAsync(
            string municipio, string destino, CancellationToken ct,
            IProgress<(long feito, long total)> progresso = null)
        {
            var req = new HttpRequestMessage(HttpMethod.Get,
                ApiBaseUrl + ComPortal($"/api/v1/{municipio}/nuvem/rcs"));
            _auth.Autenticar(req);
            using (var resp = await _http.SendAsync(
                req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (resp.StatusCode == HttpStatusCode.NotFound) return null;
                resp.EnsureSuccessStatusCode();

                // Without a Content-Length the total is -1. The reuse check is then skipped, and
                // progress reports carry total = -1.
                var total = resp.Content.Headers.ContentLength ?? -1;
                // Reuse is decided only by equal byte counts; the content itself is not compared.
                if (total > 0 && File.Exists(destino) && new FileInfo(destino).Length == total)
                {
                    return destino;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                // The temporary name is fixed, unlike in BaixarAsync, so two simultaneous
                // downloads of the same destination share one .baixando file. A cancelled or
                // failed copy leaves it behind, and the next attempt overwrites it with
                // File.Create.
                var tmp = destino + ".baixando";
                using (var origem = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var fs = File.Create(tmp))
                {
                    var buf = new byte[1024 * 1024];
                    long feito = 0;
                    int n;
                    while ((n = await origem.ReadAsync(buf, 0, buf.Length, ct)
                        .ConfigureAwait(false)) > 0)
                    {
                        await fs.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                        feito += n;
                        progresso?.Report((feito, total));
                    }
                }
                // The delete comes first for the same reason as in MoverComRetentativaAsync, but
                // here without retries.
                if (File.Exists(destino)) File.Delete(destino);
                File.Move(tmp, destino);
            }
            return destino;
        }

        /// <summary>Anexa o parâmetro portal quando o GeoNode ativo é conhecido.</summary>
        private string ComPortal(string caminho)
        {
            var portal = PortalUrl;
            if (string.IsNullOrEmpty(portal)) return caminho;
            // The query separator depends on whether the path already has a '?'. For example,
            // "/x?a=1" becomes "/x?a=1&portal=…" and "/x" becomes "/x?portal=…".
            return caminho + (caminho.Contains("?") ? "&" : "?") + "portal=" + Uri.EscapeDataString(portal);
        }

        // ----------------------------------------------------------------------
        private async Task<string> GetAsync(string caminho)
        {
            var req  = new HttpRequestMessage(HttpMethod.Get, ApiBaseUrl + caminho);
            _auth.Autenticar(req);
            // No CancellationToken is passed, so these calls are bounded only by the HttpClient
            // timeout, 5 minutes by default.
            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            // The body is read even on failure, so Falha can include the server's detail in the
            // message.
            var corpo = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) throw Falha(caminho, resp, corpo);
            return corpo;
        }

        private async Task<Job> PostJobAsync(string caminho, object corpo)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, ApiBaseUrl + caminho)
            {
                Content = new StringContent(JsonConvert.SerializeObject(corpo), Encoding.UTF8, "application/json"),
            };
            _auth.Autenticar(req);
            var resp  = await _http.SendAsync(req).ConfigureAwait(false);
            var corpoResp = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

            // 422 and 413 become AoiForaDoLimiteException carrying only the server's detail,
            // before the generic failure path. Callers can therefore tell an oversized or invalid
            // area apart from other HTTP errors.
            if (resp.StatusCode == (HttpStatusCode)422 || resp.StatusCode == HttpStatusCode.RequestEntityTooLarge)
                throw new AoiForaDoLimiteException(Detalhe(corpoResp));
            if (!resp.IsSuccessStatusCode)
                throw Falha(caminho, resp, corpoResp);

            return ParseJob(JObject.Parse(corpoResp));
        }

        private static ApiHttpException Falha(
            string caminho, HttpResponseMessage resp, string corpo)
        {
            var detalhe = Detalhe(corpo);
            var msg = $"A Delivery API respondeu {(int)resp.StatusCode} ({resp.ReasonPhrase}) em {caminho}";
            if (!string.IsNullOrWhiteSpace(detalhe)) msg += ":\n" + detalhe;
            if (resp.StatusCode == HttpStatusCode.Unauthorized ||
                resp.StatusCode == HttpStatusCode.Forbidden)
                msg += "\n\nO GeoNode recusou a credencial para este município.";
            else if (resp.StatusCode == HttpStatusCode.NotFound)
                msg += "\n\nConfira se o serviço está publicado neste endereço.";
            return new ApiHttpException(msg, (int)resp.StatusCode);
        }

        private static string Detalhe(string corpo)
        {
            if (string.IsNullOrWhiteSpace(corpo)) return null;
            try
            {
                // For a JSON body whose top level is not an object, such as an array, the indexer
                // throws. That exception is caught like a parse failure, and the raw text is used
                // instead.
                var det = JToken.Parse(corpo)["detail"];
                if (det != null) return det.ToString();
            }
            catch { /* corpo não é JSON */ }
            // Non-JSON bodies, such as an HTML error page, are cut to 500 characters followed by
            // an ellipsis, to keep exception messages short.
            return corpo.Length > 500 ? corpo.Substring(0, 500) + "…" : corpo;
        }

        private static Job ParseJob(JObject j) => new Job
        {
            JobId        = (string)j["job_id"],
            Estado       = MapEstado((string)j["estado"]),
            ProgressoPct = (int?)j["progresso_pct"] ?? 0,
            UrlDownload  = (string)j["url_download"],
            MensagemErro = (string)j["erro"],
        };

        private static EstadoJob MapEstado(string s)
        {
            switch (s)
            {
                case "na_fila": return EstadoJob.NaFila;
                case "processando": return EstadoJob.Processando;
                case "concluido": return EstadoJob.Concluido;
                case "cancelado": return EstadoJob.Cancelado;
                // Any unknown or null state, including a missing "estado" field, maps to Erro
                // rather than throwing.
                default: return EstadoJob.Erro;
            }
        }
    }

    /// <summary>Recorte recusado pela Delivery API por exceder os limites
    /// (HTTP 422/413).</summary>
    public class AoiForaDoLimiteException : Exception
    {
        public AoiForaDoLimiteException(string msg) : base(msg) { }
    }

    /// <summary>Erro de HTTP com o código numérico da resposta. Subclasse de
    /// InvalidOperationException (quem já captura o tipo base continua pegando
    /// ela) — o código permite tratar Unauthorized/Forbidden à parte.</summary>
    public class ApiHttpException : InvalidOperationException
    {
        public int Status { get; }
        public ApiHttpException(string msg, int status) : base(msg) { Status = status; }
    }

    /// <summary>O job foi perdido no servidor e precisa ser refeito.</summary>
    public class TrabalhoPerdidoException : Exception
    {
        public TrabalhoPerdidoException(string msg, Exception inner = null)
            : base("trabalho perdido: " + msg, inner)
        { }
    }

    /// <summary>A nuvem publicada de um município.</summary>
    public class NuvemPublicada
    {
        public string Municipio   { get; set; }
        public string Arquivo     { get; set; }
        public int    Epsg        { get; set; } = 31982;
        public bool   TemRgb      { get; set; } = true;
        public int    Formato     { get; set; } = -1;
        /// <summary>Extent das coordenadas UTM.</summary>
        public Bbox   Extent      { get; set; }
        public long   Pontos      { get; set; }
        public long   Tamanho     { get; set; }

        /// <summary>Pasta da nuvem no GMNUVENS: a do município.</summary>
        public string Pasta => Municipio;
        /// <summary>Limites da extensão: leste, norte, sul e oeste.</summary>
        public double E => Extent?.MaxX ?? 0;
        public double N => Extent?.MaxY ?? 0;
        public double S => Extent?.MinY ?? 0;
        public double W => Extent?.MinX ?? 0;

        /// <summary>A área inteira cabe na extensão da nuvem.</summary>
        public bool Contem(Bbox area) =>
            Extent != null && area != null && area.MinX >= W && area.MaxX <= E && area.MinY >= S && area.MaxY <= N;

        public override string ToString() => Municipio;
    }

    /// <summary>Um dataset do GeoNode.</summary>
    public class DatasetGeoNode
    {
        public int   Pk          { get; set; }
        public string Alternate  { get; set; }
        public string Titulo     { get; set; }
        public string Subtipo    { get; set; }
        public string Abstract   { get; set; }
        /// <summary>URL do thumbnail no GeoNode (null se não há).</summary>
        public string ThumbnailUrl    { get; set; }
        public Bbox   BboxGeografico  { get; set; }
        public bool   PodeEditar      { get; set; }

        /// <summary>Tipo pelo subtipo do GeoNode: raster é ortofoto.</summary>
        public GeoNodeTipo Tipo => EhRaster ? GeoNodeTipo.Ortofoto : GeoNodeTipo.Outro;

        /// <summary>Dataset vetorial?</summary>
        public bool EhVetor    => string.Equals(Subtipo, "vector", StringComparison.OrdinalIgnoreCase);
        /// <summary>Dataset raster?</summary>
        public bool EhRaster   => string.Equals(Subtipo, "raster", StringComparison.OrdinalIgnoreCase);
        /// <summary>Dataset 3D Tiles?</summary>
        public bool EhTiles3d  => string.Equals(Subtipo, "3dtiles", StringComparison.OrdinalIgnoreCase);
        /// <summary>Nuvem de pontos publicada?</summary>
        public bool EhNuvemPublicada => string.Equals(Subtipo, "pointcloud", StringComparison.OrdinalIgnoreCase);

        public override string ToString() => Titulo ?? Alternate;
    }
}
