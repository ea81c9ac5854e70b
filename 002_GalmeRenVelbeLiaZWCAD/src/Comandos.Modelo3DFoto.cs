/*
 * Builds a photorealistic 3D model of a picked area and holds the helpers that 3D insertion
 * shares. Modelo3DFotoExecutar splits the area into blocks and gets each block's mesh pieces, from
 * the cache or from the server with limited retries. While one block is being drawn, the fetch for
 * the next block is already running. Drawing goes through a handshake: NoComando3d places a step
 * in the shared fields _pendente3d and _lote3d, and the GM3DINSERIR command runs that step and
 * completes the task. Other helpers extract zips, clip meshes and clouds off the calling thread,
 * match cached quality parameters, prepare per-piece colouring, and ask for the area for the cloud
 * variant.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Teigha.Geometry;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Malha;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using static GalmeRen.VelbeLia.Core.Malha.PlanoBlocos;
using CommandMethodAttribute = Teigha.Runtime.CommandMethodAttribute;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    /// <summary>
    /// Decides whether a failed block fetch may be retried: lost server jobs never qualify;
    /// transport errors, timeouts and IO always qualify; any other exception qualifies only under
    /// the HTTP or job-message rules below.
    /// </summary>
    private static bool FalhaFotoRepetivel(Exception ex)
    {
        if (ex is TrabalhoPerdidoException)
        {
            return false;
        }
        if (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return true;
        }
        if (ex is ApiHttpException http)
        {
            // Any 5xx status is retried, and so are 404, 408, 410 and 429; every other HTTP
            // status, such as 400 or 403, fails at once.
            return http.Status >= 500 || http.Status is 404 or 408 or 410 or 429;
        }
        // Only messages that start with this prefix are scanned, and the marker search ignores
        // case.
        if (ex is InvalidOperationException && ex.Message.StartsWith("Job falhou", StringComparison.Ordinal))
        {
            foreach (var m in new[] { "redis", "misconf", "workerlost", "connectionerror", "no space left", "memoryerror", "killed", "sigkill", "signal 9", "terminated", "operationalerror", "brokenpipe", "timelimit" })
            {
                if (ex.Message.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Reports a memory or kill failure found in the message, ignoring case. Because "killed",
    /// "sigkill" and "signal 9" also appear in the retry list, the retry filter below stops on them
    /// instead of retrying.
    /// </summary>
    private static bool FalhaFotoMemoria(Exception ex)
    {
        foreach (var m in new[] { "memoryerror", "out of memory", "oom", "killed", "sigkill", "signal 9" })
        {
            if (ex.Message.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Gives the cache parameter string with two decimals in the invariant culture, so alvoM 0.5
    /// becomes "foto=a0.50" and each target size has its own cache entries.
    /// </summary>
    internal static string ParametrosFoto(double alvoM)
        => "foto=a" + alvoM.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Gives the area already cached under "meshfoto" with the same parameters to the planner,
    /// which marks each block as Novo or not.
    /// </summary>
    internal static List<Bloco> PlanoFoto(DatasetGeoNode ds, Bbox aoi, double alvoM)
        => PlanoBlocos.Planejar(aoi, PluginApp.Cache.ListarAreas(
            CacheNs(ds), "meshfoto", aoi, ParametrosFoto(alvoM)));
    internal async Task<bool> Modelo3DFotoExecutar(
        DatasetGeoNode ds, AoiHelper.Aoi aoi, double alvoM, GeorefTransform georef)
    {
        string ns3d = CacheNs(ds);
        string parametros = ParametrosFoto(alvoM);
        Cronometro.Zerar();
        var plano = PlanoFoto(ds, aoi.Bbox, alvoM);
        // Counts the blocks marked Novo; the header shows the remaining count as already
        // downloaded, and only when there is at least one.
        int daCache = plano.Count(b => b.Novo);
        // Sets the three progress stages with weights 2, 94 and 4, matching pt.Etapa(0), (1) and
        // (2) below.
        var pt = ProgressoTarefa.Iniciar("Modelo 3D Fotorrealista",
            $"área de {aoi.Bbox.AreaHa:F2} ha  ·  {plano.Count} bloco(s) de até 1 ha" +
            (daCache >= plano.Count ? "" : $" ({plano.Count - daCache} já baixado(s))"),
            Ed.WriteMessage,
            ("Preparando a área e a vista", 2),
            ("Blocos: servidor, fotos e inserção no BricsCAD", 94),
            ("Agrupando o modelo", 4));
        // Cancellation is only checked between blocks, so the block being inserted always
        // finishes.
        pt.PermitirCancelar("termina o bloco atual e mantém o que já entrou");
        var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        bool undoAberto = false;
        int feitos = 0, faces = 0, atlas = 0;
        // Used only to name the atlas folder in the final message.
        string pastaAtlas = Path.Combine(
            GalmeRen.VelbeLia.ZWCAD.Entidades.OrtofotoFixa.PastaDestino(doc), "modelo3d");
        try
        {
            pt.Etapa(0);
            if (plano.Count == 0)
            {
                pt.Falhar("A área não tem blocos");
                return false;
            }
            var chave = "r" + ds.Pk + "_" + ChaveAoi(aoi);
            List<Point2d>? poligono = AoiRetangular(aoi.VerticesMundo, aoi.Bbox) ? null : aoi.VerticesMundo;
            GalmeRen.VelbeLia.ZWCAD.Entidades.MalhaTexturizada.AplicarSysvarsMalha();
            EntrarNoRealista(false);
            // A single undo group covers every block; undoAberto makes sure the finally block
            // closes it only if it was opened.
            doc.SendStringToExecute("._UNDO _BE ", true, false, false);
            undoAberto = true;
            pt.Etapa(1, $"bloco 1 de {plano.Count}");
            // a rede de um bloco anda enquanto o de trás ainda insere no BricsCAD.
            Func<Bloco, int, Task<List<(string Url, Bbox Bbox)>>> obter = (b, pos) => Task.Run(() =>
            {
                // Blocks not marked Novo come from the cache only; a null load becomes an empty
                // list, so the block adds no faces instead of failing.
                if (!b.Novo)
                {
                    var sw = Stopwatch.StartNew();
                    var partes0 = PluginApp.Cache.Carregar(ns3d, b.AoiKey, parametros) ?? [];
                    Cronometro.Achar(partes0.Count > 0 ? "foto cache quente" : "foto cache frio", sw.Elapsed.TotalMilliseconds);
                    Diag.M("foto bloco " + (pos + 1) + "/" + plano.Count + " do cache " + sw.ElapsedMilliseconds + " ms");
                    return partes0;
                }
                int tent = 0;
                while (true)
                {
                    string nomeChave = PluginApp.Cache.ArquivoCache(ns3d, b.AoiKey, parametros);
                    try
                    {
                        var sw = Stopwatch.StartNew();
                        var partes = PluginApp.Api.MeshCenaAsync(b.Bbox, alvoM).GetAwaiter().GetResult();
                        Cronometro.Achar("foto servidor ponta a ponta", sw.Elapsed.TotalMilliseconds);
                        Diag.M("foto bloco " + (pos + 1) + "/" + plano.Count + " do servidor " + sw.ElapsedMilliseconds + " ms, " + partes.Count + " pecas");
                        try
                        {
                            // A failed cache write is logged and counted in BlocosComFalha, but
                            // the pieces are still returned and drawn.
                            PluginApp.Cache.Gravar(ns3d, b.AoiKey, parametros, partes);
                        }
                        catch (Exception er)
                        {
                            try
                            {
                                PluginApp.Cache.Logar("Modelo3DFoto.cache", er);
                            }
                            catch { }
                            BlocosComFalha++;
                        }
                        return partes;
                    }
                    // trabalho perdido no servidor (fila reiniciada/limpa/cheia…) nunca retenta ·
                    // memória/OOM no servidor NEM re-enfileira: o MESMO bloco+alvoM dado de novo dá o MESMO
                    // OOM → o cliente martelava o servidor indefinidamente (loop dos logs) · para de primeira.
                    catch (Exception ex) when (FalhaFotoRepetivel(ex) && !FalhaFotoMemoria(ex) && ++tent < 3)
                    {
                        Diag.M("foto bloco " + (pos + 1) + "/" + plano.Count + " falhou (tentativa " + tent + "): " + ex.Message);
                        System.Threading.Thread.Sleep(1000 * tent * tent);
                    }
                }
            });
            var swTotal = Stopwatch.StartNew();
            double msNovos = 0, msCache = 0;
            int nFeitosNovos = 0, nFeitosCache = 0;
            Exception? falha = null;
            // Starts fetching block 0 before the loop; each iteration then awaits the current
            // fetch and starts the next one.
            var proxima = obter(plano[0], 0);
            for (int i = 0; i < plano.Count; i++)
            {
                var swBloco = Stopwatch.StartNew();
                List<(string Url, Bbox Bbox)> partes;
                // A fetch error ends the loop with the blocks drawn so far left in place; it is
                // reported further down as a partial result.
                try { partes = await proxima; }
                catch (Exception ex)
                {
                    falha = ex;
                    break;
                }
                proxima = null;
                // After a cancel, the block just fetched is not drawn and no further fetch is
                // started.
                if (pt.Cancelado)
                {
                    break;
                }
                // Starts fetching block i+1 before block i is prepared and drawn, so the two
                // overlap.
                if (i + 1 < plano.Count)
                {
                    int pos = i + 1;
                    proxima = obter(plano[pos], pos);
                }
                var bloco = plano[i];
                // Downloading and preparing each piece runs on the thread pool; only Desenhar runs
                // inside the command, without its own undo group, because the outer group already
                // covers it.
                var preps = await Task.Run(() => partes
                    .Select(p => MalhaFoto.Preparar(PluginApp.Api.BaixarBytes(p.Url), p.Bbox, georef))
                    .ToList());
                foreach (var prep in preps)
                {
                    await NoComando3d(() => prep.Desenhar(), false);
                    faces += prep.Faces;
                    atlas += prep.Atlas.Count;
                }
                feitos++;
                if (bloco.Novo) { msNovos += swBloco.Elapsed.TotalMilliseconds; nFeitosNovos++; }
                else { msCache += swBloco.Elapsed.TotalMilliseconds; nFeitosCache++; }
                // Estimates the time left from the mean time per block for each source, using
                // 35000 ms for server blocks and 5000 ms for cached blocks until a sample exists.
                // For example, with one server block done in 30000 ms, one cached block in 4000
                // ms, and 5 server and 3 cached blocks left: 5·30000 + 3·4000 = 162000 ms.
                int novosFalta = plano.Skip(i + 1).Count(b => b.Novo);
                int cacheFalta = plano.Count - i - 1 - novosFalta;
                double msEst = novosFalta * (nFeitosNovos > 0 ? msNovos / nFeitosNovos : 35000) +
                    cacheFalta * (nFeitosCache > 0 ? msCache / nFeitosCache : 5000);
                // Integer division, so 3 of 7 blocks shows 42.
                pt.Pct(100 * feitos / plano.Count);
                pt.Detalhe(i + 1 >= plano.Count
                    ? $"{plano.Count} bloco(s)  ·  {faces:N0} faces"
                    : $"bloco {i + 2} de {plano.Count}  ·  {faces:N0} faces no desenho  ·  restam ≈ {ProgressoTarefa.Fmt(msEst)}");
                Diag.M($"Modelo3DFoto: bloco {i + 1}/{plano.Count} ({bloco.I},{bloco.J}) {(bloco.Novo ? "servidor" : "cache")} {swBloco.ElapsedMilliseconds} ms, {faces} faces ate aqui");
                // A test hook that cancels after a set number of blocks; when it is 0 or less,
                // nothing happens.
                if (TesteCancelarAposBlocos > 0 && feitos >= TesteCancelarAposBlocos)
                {
                    pt.Cancelar(); // teste automático do cancelamento entre blocos
                }
                if (pt.Cancelado)
                {
                    break;
                }
            }
            pt.Etapa(2);
            if (feitos > 0)
            {
                try
                {
                    // Sets the lowest PICKSTYLE bit, which turns on group selection, and keeps the
                    // other bits; this runs only if something was drawn, and any failure is
                    // ignored.
                    Bricscad.ApplicationServices.Application.SetSystemVariable("PICKSTYLE", (short)(Convert.ToInt16(Bricscad.ApplicationServices.Application.GetSystemVariable("PICKSTYLE")) | 1));
                }
                catch { }
            }
            string msg = $"{faces:N0} faces com a foto do modelo em {feitos} de {plano.Count} bloco(s) ({atlas} atlas em {pastaAtlas})";
            Ed.WriteMessage(Cronometro.Resumo());
            if (falha is not null)
            {
                // Blocks are handled in order and feitos counts only the blocks that succeeded, so
                // index feitos is the block that failed; the clamp keeps the index in range.
                var faltou = plano[Math.Min(feitos, plano.Count - 1)];
                Diag.M($"Modelo3DFoto ERRO no bloco {feitos + 1}/{plano.Count} ({faltou.I},{faltou.J}) {(faltou.Novo ? "servidor" : "cache")}, {OrigemFalhaFoto(falha)}, {swTotal.ElapsedMilliseconds} ms desde o inicio, {feitos} bloco(s) e {faces} faces no desenho: {falha}");
                Ed.WriteMessage($"\n  ⚠ Modelo 3D FOTORREALISTA parcial: {msg}. O bloco {feitos + 1} falhou: {falha.Message}");
                pt.Falhar($"Parou no bloco {feitos + 1} de {plano.Count}: {falha.Message} (o que entrou ficou no desenho)");
                // A partial run still counts as success if at least one block was inserted.
                return feitos > 0;
            }
            if (pt.Cancelado)
            {
                Diag.M($"Modelo3DFoto: CANCELADO pelo usuario depois do bloco {feitos}/{plano.Count}, {swTotal.ElapsedMilliseconds} ms desde o inicio, {faces} faces no desenho");
                Ed.WriteMessage("\n  ✖ Modelo 3D FOTORREALISTA cancelado: ficou " + msg + ".");
                pt.Concluir("Cancelado: " + feitos + " de " + plano.Count + " bloco(s) no desenho");
                return feitos > 0;
            }
            Ed.WriteMessage($"\n  ✔ Modelo 3D FOTORREALISTA: {msg}, em {ProgressoTarefa.Fmt(swTotal.Elapsed.TotalMilliseconds)}.");
            pt.Concluir(null);
            return true;
        }
        catch (AoiForaDoLimiteException afl)
        {
            pt.Falhar("Área acima do limite do servidor");
            Diag.M("Modelo3DFoto ERRO " + afl);
            // SemJanelas suppresses the dialog; the failure is still logged and shown on the
            // progress.
            if (!SemJanelas)
            {
                AoiGrande(afl);
            }
        }
        catch (Exception ex)
        {
            pt.Falhar(ex.Message);
            Diag.M($"Modelo3DFoto ERRO no bloco {feitos + 1}, {OrigemFalhaFoto(ex)}, {feitos} bloco(s) e {faces} faces no desenho: {ex}");
            if (!SemJanelas)
            {
                Erro(ex);
            }
        }
        finally
        {
            // Ending the undo group and disposing the progress happen on every exit path: success,
            // cancel, partial or exception.
            if (undoAberto)
            {
                doc.SendStringToExecute("._UNDO _E ", true, false, false);
            }
            pt.Dispose();
        }
        // Reached only after one of the catch blocks.
        return feitos > 0;
    }
    // a extração sai do zip e fica em <zip>.d ao lado
    private static string? ExtrairZipFoto(string? zip)
    {
        // Extracts again when the folder is missing or older than the zip. A stale folder is
        // deleted first, and a failed delete is ignored. The first .obj found in any subfolder is
        // returned, or null if there is none.
        string dir = zip + ".d";
        if (!Directory.Exists(dir) || Directory.GetLastWriteTimeUtc(dir) < File.GetLastWriteTimeUtc(zip!))
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
            catch { }
            System.IO.Compression.ZipFile.ExtractToDirectory(zip!, dir);
        }
        return Directory.GetFiles(dir, "*.obj", SearchOption.AllDirectories).FirstOrDefault();
    }
    /// <summary>
    /// Runs the local mesh clipping on the thread pool so the caller is not blocked.
    /// </summary>
    private static Task<string> RecortarDxfMeshFora(string origem, IReadOnlyList<Point2d> pol, string destino)
        => Task.Run(() => RecorteLocal.RecortarDxfMesh(origem, pol, destino));
    private static async Task BaixarNuvemAsync(GalmeRen.VelbeLia.Core.Models.Job job, string destinoLas)
    {
        // Downloads to destinoLas and keeps the downloaded size so it can be logged next to the
        // converted size.
        await PluginApp.Api.BaixarAsync(job, destinoLas, System.Threading.CancellationToken.None);
        var baixado = new FileInfo(destinoLas).Length;
        var sw = Stopwatch.StartNew();
        // The conversion runs off the calling thread and writes to the same path; a log line is
        // written only when ParaLas reports a conversion, with sizes in MiB (1048576 bytes).
        if (await Task.Run(() => NuvemLaz.ParaLas(destinoLas)))
        {
            Diag.M($"NUVEM LAZ {baixado / 1048576.0:F0} MB -> LAS {new FileInfo(destinoLas).Length / 1048576.0:F0} MB em {sw.Elapsed.TotalSeconds:F1} s");
        }
    }
    private static Task<string> RecortarLasFora(string origem, IReadOnlyList<Point2d> pol, string destino)
        => Task.Run(() => RecorteLocal.RecortarLas(origem, pol, destino));
    /// <summary>
    /// Accepts cached parameters of the form "det=r&lt;size&gt;" with an optional "-cor" suffix.
    /// The suffix must match comCorDoServidor, and the size must not exceed alvoM. For example,
    /// "det=r0.25-cor" (13 characters) gives Substring(5, 4) = "0.25"; with colour requested and
    /// alvoM 0.5, it qualifies.
    /// </summary>
    private static bool ServeQualidade3d(string? parametros, double alvoM, bool comCorDoServidor)
    {
        if (parametros is null || !parametros.StartsWith("det=r"))
        {
            return false;
        }
        bool quer = parametros.EndsWith("-cor");
        if (quer != comCorDoServidor)
        {
            return false;
        }
        return double.TryParse(parametros.Substring(5, parametros.Length - 5 - (quer ? 4 : 0)),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double cota) &&
            cota <= alvoM + 1e-6;
    }
    // Base e decisão de cor de cada malha recortada.
    private static List<Peca3d> PrepararPecas3d(List<string> dxfs,
        GalmeRen.VelbeLia.ZWCAD.Entidades.ColoracaoNuvem.Grade? grade,
        GalmeRen.VelbeLia.Core.Georef.GeorefTransform georef, string tmp, string chave)
    {
        // One Peca3d per input, in the same order; warnings are collected on the piece for the
        // caller to print.
        var pecas = new List<Peca3d>();
        for (int i = 0; i < dxfs.Count; i++)
        {
            var peca = new Peca3d { Dxf = dxfs[i] };
            pecas.Add(peca);
            // In per-vertex colour mode, a successful vertex preparation skips face colouring; if
            // it throws or returns null, the piece falls through to face colouring.
            if (CadInfo.CorDaMalha == CadInfo.CorMalha.CorPorVertice)
            {
                try
                {
                    peca.Vertice = GalmeRen.VelbeLia.ZWCAD.Entidades.MalhaVertice.Preparar(dxfs[i], grade, georef);
                }
                catch (Exception ex)
                {
                    Diag.M("MalhaVertice: preparar falhou em " + dxfs[i] + ": " + ex);
                }
                if (peca.Vertice is not null)
                {
                    // A vertex-prepared piece counts as coloured only when a colour grid exists.
                    peca.Colorida = grade is not null;
                    continue;
                }
            }
            if (grade is not null)
            {
                try
                {
                    // Writes each piece to its own temp file, named with chave and the index, so
                    // pieces do not overwrite each other; on success the coloured DXF replaces the
                    // original path.
                    string? coloridop = GalmeRen.VelbeLia.ZWCAD.Entidades.ColoracaoNuvem.Colorir(
                        dxfs[i], grade, Path.Combine(tmp, "cor3d_" + chave + "_m" + i + ".dxf"), 256);
                    if (coloridop != null)
                    {
                        peca.Dxf = coloridop;
                        peca.Colorida = true;
                    }
                    else
                    {
                        peca.Avisos.Add("\n  ⚠ [cor] a malha " + i + " não foi colorida (nenhuma face com cor na grade?).");
                    }
                }
                catch (Exception ex)
                {
                    peca.Avisos.Add("\n  ⚠ [cor] falha ao colorir a malha " + i + ": " + ex.Message);
                }
            }
        }
        return pecas;
    }
    // Só entra no sombreado realístico se a viewport já não está nele.
    private static async Task DesenharNoRealista(Action desenhar)
    {
        var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        // If the view is already realistic, the drawing runs at once in the current context,
        // without the GM3DINSERIR round trip.
        if (GalmeRen.VelbeLia.ZWCAD.Entidades.MaterialCores.NoRealista(doc))
        {
            desenhar();
            return;
        }
        // The shade-mode change is queued before GM3DINSERIR, so the drawing runs after the view
        // switches.
        doc.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
        await NoComando3d(() =>
        {
            desenhar();
            return true;
        }, grupoProprio: false);
    }
    // Roda o passo dentro do comando GM3DINSERIR e repete enquanto ele devolver null.
    // grupoProprio=true → o passo fica num grupo de UNDO próprio.
    private static async Task<bool> NoComando3d(Func<bool?> passo, bool grupoProprio = true)
    {
        var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        if (grupoProprio)
        {
            doc.SendStringToExecute("._UNDO _BE ", true, false, false);
        }
        try
        {
            while (true)
            {
                // The two fields hold one step at a time; they are read and cleared by
                // Modelo3DInserir when the queued command runs.
                _pendente3d = passo;
                // Continuations run asynchronously, so the code after the await does not run
                // inline inside the command handler that sets the result.
                _lote3d = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
                var lote = _lote3d.Task;
                doc.SendStringToExecute("_GM3DINSERIR ", true, false, false);
                // An exception in the step reaches this point through SetException. A null result
                // means the step has more to do, so it is queued again after 40 ms with a new
                // task.
                bool? r = await lote;
                if (r.HasValue)
                {
                    return r.Value;
                }
                await Task.Delay(40);
            }
        }
        finally
        {
            // Clears the handshake even after an exception, so a stray GM3DINSERIR finds nothing
            // to run.
            _pendente3d = null;
            _lote3d = null;
            if (grupoProprio)
            {
                doc.SendStringToExecute("._UNDO _E ", true, false, false);
            }
        }
    }
    [CommandMethod("GM3DINSERIR")]
    public void Modelo3DInserir()
    {
        // Takes and clears the pending step before running it, so a second invocation without a
        // new request returns without doing anything.
        var vez = _pendente3d;
        var lote = _lote3d;
        _pendente3d = null;
        _lote3d = null;
        if (vez is null || lote is null)
        {
            return;
        }
        var swp = Stopwatch.StartNew();
        try
        {
            var r = vez();
            // The "(último)" note is logged when the step returns a non-null result, which ends
            // the NoComando3d loop.
            Diag.M("GM3DINSERIR lote " + swp.ElapsedMilliseconds + " ms" + (r is null ? "" : " (último)"));
            lote.SetResult(r);
        }
        catch (Exception ex)
        {
            Diag.M("GM3DINSERIR falhou: " + ex);
            lote.SetException(ex);
        }
    }
    [CommandMethod("GM3DNPAREA")]
    public async void Modelo3DComNuvemArea()
    {
        try
        {
            if (!LicencaGuarda.Ok())
            {
                return;
            }
            if (!Conferir())
            {
                return;
            }
            // The dataset and cloud value are read from fields filled before this command runs; if
            // either is missing, the command stops.
            var ds = _g3dnpDs;
            if (ds is null)
            {
                return;
            }
            var mun = _g3dnpMunNuvem;
            if (string.IsNullOrWhiteSpace(mun))
            {
                Ed.WriteMessage("\n⚠ Nenhuma nuvem de pontos cobre este modelo — rode \"Modelo 3D + Nuvem\" de novo.");
                return;
            }
            // Called for its side effect; the result is discarded.
            CacheNs(ds);
            var georef = LerGeoref();
            Ed.WriteMessage("\nVelbeLia - Modelo 3D + nuvem densa - delimite a area.");
            // Only a rectangular area is accepted here, and a cancelled pick ends the command
            // quietly.
            var aoi = AoiHelper.Pedir(Ed, georef, retangular: true);
            if (aoi is null)
            {
                return;
            }
            Ed.WriteMessage($"\nÁrea: {aoi.Bbox.AreaHa:F2} ha  ({aoi.Bbox.MaxX - aoi.Bbox.MinX:F0} × {aoi.Bbox.MaxY - aoi.Bbox.MinY:F0} m · " +
                $"E {aoi.Bbox.MinX:F0}–{aoi.Bbox.MaxX:F0}  N {aoi.Bbox.MinY:F0}–{aoi.Bbox.MaxY:F0})");
            await Modelo3DNuvemExecutar(ds, aoi, mun, georef);
        }
        catch (Exception ex)
        {
            Erro(ex);
        }
    }
}
