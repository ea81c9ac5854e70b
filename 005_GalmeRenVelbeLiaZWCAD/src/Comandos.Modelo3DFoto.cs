/*
 * Downloads a photorealistic 3D model of an area block by block and inserts each block's texture
 * atlases into the drawing. The next block's fetch starts as soon as the current one arrives, so
 * it overlaps with preparing that block on the thread pool and drawing it. Drawing runs inside the
 * GM3DINSERIR command: NoComando3d puts a step delegate and a TaskCompletionSource in the shared
 * fields _pendente3d and _lote3d and queues the command; the handler runs the step once and
 * completes the task, and a null result makes NoComando3d queue it again. Helpers extract cached
 * photo zips, check whether a cached result meets the requested resolution and colour, prepare
 * coloured mesh pieces, and clip DXF or LAS files on worker threads. GM3DNPAREA asks for an area
 * and passes it to the point-cloud variant.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Malha.PlanoBlocos;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Application = ZwSoft.ZwCAD.ApplicationServices.Core.Application;
using PluginApp = GalmeRen.VelbeLia.ZWCAD.Api;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// Baixa o modelo 3D fotorrealista da área em blocos (o bloco seguinte já é
        /// pedido enquanto o atual é preparado e inserido) e insere os atlas de cada
        /// bloco no desenho.
        internal async Task<bool> Modelo3DFotoExecutar(
            DatasetGeoNode ds, AoiHelper.Aoi aoi, double alvoM, GalmeRen.VelbeLia.Core.Georef.GeorefTransform georef)
        {
            var ns3d = CacheNs(ds);
            string parametros = ParametrosFoto(alvoM);
            Cronometro.Zerar();
            List<Bloco> plano = PlanoFoto(ds, aoi.Bbox, alvoM);
            // Blocks flagged Novo are those that are not cached yet. Their count feeds the start
            // message here and the ETA split later on.
            int novos = plano.Count(b => b.Novo);
            // The three stage weights add up to 100, and almost all of the progress bar belongs to
            // the block loop.
            var pt = ProgressoTarefa.Iniciar("Modelo 3D Fotorrealista",
                $"área de {aoi.Bbox.AreaHa:F2} ha  ·  {plano.Count} bloco(s) de até 1 ha"
                + (novos < plano.Count ? $" ({plano.Count - novos} já baixado(s))" : ""),
                Ed.WriteMessage,
                ("Preparando a área e a vista",      2),
                ("Blocos: servidor, fotos e inserção no ZWCAD", 94),
                ("Agrupando o modelo",               4));
            // Cancellation is only checked between blocks, so a cancel lets the block in progress
            // finish drawing.
            pt.PermitirCancelar("termina o bloco atual e mantém o que já entrou");
            var doc = Application.DocumentManager.MdiActiveDocument;
            bool undoAberto = false;
            int feitos = 0, faces = 0, atlas = 0;
            // This folder is only used in the final summary message.
            string pastaAtlas = Path.Combine(OrtofotoFixa.PastaDestino(doc), "modelo3d");
            try
            {
                pt.Etapa(0);
                // An empty plan fails right away; undoAberto is still false, so the finally block
                // sends no undo end.
                if (plano.Count == 0) { pt.Falhar("A área não tem blocos"); return false; }
                string chave = "r" + ds.Pk + "_" + ChaveAoi(aoi);
                // This is null when the area is its own bounding rectangle; otherwise the world
                // vertices go to Montar.
                var poligono = AoiRetangular(aoi.VerticesMundo, aoi.Bbox) ? null
                    : aoi.VerticesMundo;
                MalhaTexturizada.AplicarSysvarsMalha();
                EntrarNoRealista(false);
                // A single undo group covers the whole run. undoAberto makes the finally block
                // close it even after an exception, and the batches below pass false so they do
                // not open groups of their own.
                doc.SendStringToExecute("._UNDO _BE ", true, false, false);
                undoAberto = true;
                pt.Etapa(1, $"bloco 1 de {plano.Count}");
                var obter = new Func<Bloco, int, Task<List<(string caminho, Bbox bloco)>>>(Partes3d);
                var sw = Stopwatch.StartNew();
                double msNovos = 0, msCache = 0; int nFeitosNovos = 0, nFeitosCache = 0;
                Exception? falha = null;
                // The first fetch starts before the loop. Each pass then awaits the pending fetch
                // and immediately starts block i+1.
                Task<List<(string caminho, Bbox bloco)>>? proxima = obter(plano[0], 0);
                for (int i = 0; i < plano.Count; i++)
                {
                    var swBloco = Stopwatch.StartNew();
                    Bloco bloco;
                    List<(string caminho, Bbox bloco)> partes;
                    try
                    {
                        partes = await proxima!;                 // o i é pago aqui; o i+1 já rodava
                    }
                    catch (Exception ex)
                    {
                        // A failed fetch ends the loop, but drawn blocks stay. At this point
                        // feitos equals the index of the failed block, which the report after the
                        // loop relies on.
                        falha = ex;
                        break;
                    }
                    proxima = null;
                    // Checking here, after the await and before the next fetch, means a cancel
                    // starts no further server request.
                    if (pt.Cancelado) break;
                    if (i + 1 < plano.Count)
                    {
                        int prox = i + 1;
                        proxima = obter(plano[prox], prox);
                    }
                    bloco = plano[i];
                    // Montar runs off the UI thread; only the drawing inside NoComando3d touches
                    // the document.
                    var preps = await Task.Run(() =>
                        Montar(partes, ds, aoi, bloco, chave, poligono, ns3d, parametros, georef));
                    foreach (var prep in preps)
                    {
                        // pos lives per prep, so each GM3DINSERIR run draws one atlas. With 3
                        // atlases the step returns null, null, then true, and NoComando3d stops
                        // after the third run.
                        int pos = 0;
                        await NoComando3d(() =>
                        {
                            var a = prep.Atlas[pos];
                            MalhaTexturizada.DesenharAtlas(a.png, a.bmp,
                                PlanoGeo.DuasMalhas(a.poligono, a.aoiXY, a.origemMundo, geoGrupo: a.geoGrupo, geoOrigem: a.geoOrigem),
                                a.plano, parametros, a.refixV, a.refixU, a.refixL, throttle: MalhaTexturizada.TtNaoEncomprido(a.fonte));
                            return ++pos < prep.Atlas.Count ? (bool?)null : true;
                        }, false);
                        // Faces and atlases are counted only after every atlas of the prep has
                        // been drawn.
                        faces += prep.Faces;
                        atlas += prep.Atlas.Count;
                    }
                    feitos++;
                    // Elapsed time is averaged separately for server blocks and cached blocks,
                    // because their costs differ widely.
                    if (bloco.Novo) { msNovos += swBloco.Elapsed.TotalMilliseconds; nFeitosNovos++; }
                    else { msCache += swBloco.Elapsed.TotalMilliseconds; nFeitosCache++; }
                    int novosRestantes = plano.Skip(i + 1).Count(b => b.Novo);
                    int cachedsRestantes = plano.Count - i - 1 - novosRestantes;
                    // Before any block of a kind is done, fixed guesses apply: with 3 new and 2
                    // cached blocks left, the ETA is 3×35000 + 2×5000 = 115000 ms. After that, the
                    // measured averages replace them.
                    double eta = novosRestantes
                        * (nFeitosNovos > 0 ? msNovos / nFeitosNovos : 35000)
                        + cachedsRestantes * (nFeitosCache > 0 ? msCache / nFeitosCache : 5000);
                    // This is integer percent; after 2 of 3 blocks it shows 66.
                    pt.Pct(100 * feitos / plano.Count);
                    pt.Detalhe(i + 1 < plano.Count
                        ? $"bloco {i + 2} de {plano.Count}  ·  {faces:N0} faces no desenho  ·  restam ≈ {ProgressoTarefa.Fmt(eta)}"
                        : $"{plano.Count} bloco(s)  ·  {faces:N0} faces");
                    Diag.M($"Modelo3DFoto: bloco {i + 1}/{plano.Count} ({bloco.I},{bloco.J}) "
                        + $"{(bloco.Novo ? "servidor" : "cache")} {swBloco.ElapsedMilliseconds} ms, {faces} faces ate aqui");
                    // When TesteCancelarAposBlocos is positive, it acts as a user cancel once that
                    // many blocks are done.
                    if (TesteCancelarAposBlocos > 0 && feitos >= TesteCancelarAposBlocos) pt.Cancelar();
                    if (pt.Cancelado) break;
                }

                pt.Etapa(2);
                // The group-selection bit of PICKSTYLE is ORed in while its other bits are kept; a
                // failure to read or write it is ignored.
                if (feitos > 0)
                {
                    try { Application.SetSystemVariable("PICKSTYLE",
                        (short)(Convert.ToInt16(Application.GetSystemVariable("PICKSTYLE")) | 1)); }
                    catch { }
                }
                string fim = $"{faces:N0} faces com a foto do modelo em {feitos} de {plano.Count} bloco(s) ({atlas} atlas em {pastaAtlas})";
                Ed.WriteMessage(Cronometro.Resumo());
                if (falha != null)
                {
                    // The failed block is plan[feitos], clamped to the last index.
                    var blocoQueFalhou = plano[Math.Min(feitos, plano.Count - 1)];
                    Diag.M($"Modelo3DFoto ERRO no bloco {feitos + 1}/{plano.Count} ({blocoQueFalhou.I},{blocoQueFalhou.J}) "
                        + $"{(blocoQueFalhou.Novo ? "servidor" : "cache")}, {OrigemFalhaFoto(falha)}, "
                        + $"{sw.ElapsedMilliseconds} ms desde o inicio, {feitos} bloco(s) e {faces} faces no desenho: {falha}");
                    Ed.WriteMessage($"\n  ⚠ Modelo 3D FOTORREALISTA parcial: {fim}. "
                        + $"O bloco {feitos + 1} falhou: {falha.Message}");
                    pt.Falhar($"Parou no bloco {feitos + 1} de {plano.Count}: {falha.Message} (o que entrou ficou no desenho)");
                    // A partial result still counts as success when at least one block was drawn.
                    return feitos > 0;
                }
                if (pt.Cancelado)
                {
                    Diag.M($"Modelo3DFoto: CANCELADO pelo usuario depois do bloco {feitos}/{plano.Count}, "
                        + $"{sw.ElapsedMilliseconds} ms desde o inicio, {faces} faces no desenho");
                    Ed.WriteMessage($"\n  ✖ Modelo 3D FOTORREALISTA cancelado: ficou " + fim + ".");
                    pt.Concluir($"Cancelado: {feitos} de {plano.Count} bloco(s) no desenho");
                    return feitos > 0;
                }
                Ed.WriteMessage($"\n  ✔ Modelo 3D FOTORREALISTA: " + fim + ", em "
                    + ProgressoTarefa.Fmt(sw.Elapsed.TotalMilliseconds) + ".");
                pt.Concluir();
                return true;
            }
            catch (AoiForaDoLimiteException ex)
            {
                // An area over the server limit gets its own dialog, unless SemJanelas suppresses
                // windows; control then falls through to the final return.
                pt.Falhar("Área acima do limite do servidor");
                Diag.M("Modelo3DFoto ERRO " + ex);
                if (!SemJanelas) AoiGrande(ex);
            }
            catch (Exception ex)
            {
                pt.Falhar(ex.Message);
                Diag.M($"Modelo3DFoto ERRO no bloco {feitos + 1}, {OrigemFalhaFoto(ex)}, {feitos} bloco(s) e {faces} faces no desenho: {ex}");
                if (!SemJanelas) Erro(ex);
            }
            finally
            {
                // This closes the undo group opened before the loop, whatever way the method
                // exits.
                if (undoAberto) doc.SendStringToExecute("._UNDO _E ", true, false, false);
                pt.Dispose();
            }
            return feitos > 0;
        }

        /// Extrai o zip das fotos ao lado dele (pasta "<zip>.d"), só quando a pasta
        /// falta ou é mais velha que o zip, e devolve o primeiro .obj encontrado.
        static string? ExtrairZipFoto(string zip)
        {
            // The zip is extracted beside itself into "<zip>.d". It is extracted again when that
            // folder is missing or was last written before the zip was.
            string pasta = zip + ".d";
            if (!Directory.Exists(pasta) || Directory.GetLastWriteTimeUtc(pasta) < File.GetLastWriteTimeUtc(zip))
            {
                try
                {
                    // A stale folder is deleted first; errors from the delete are swallowed.
                    if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
                }
                catch { }
                ZipFile.ExtractToDirectory(zip, pasta);
            }
            // Returns the first .obj found at any depth, or null if there is none.
            return Directory.GetFiles(pasta, "*.obj", SearchOption.AllDirectories).FirstOrDefault();
        }

        /// <summary>
        /// The DXF mesh clipping runs on the thread pool, so the caller's thread is not blocked.
        /// </summary>
        static Task<string?> RecortarDxfMeshFora(string origem,
            IReadOnlyList<Point2d> pol, string destino)
            => Task.Run(() => RecorteLocal.RecortarDxfMesh(origem, pol, destino));

        /// <summary>
        /// The download cannot be cancelled (CancellationToken.None).
        /// </summary>
        static async Task BaixarNuvemAsync(Job job, string destinoLaz)
        {
            await PluginApp.Api.BaixarAsync(job, destinoLaz, CancellationToken.None);
            // The size is taken before conversion, so the log line below can compare the LAZ size
            // with the LAS size written to the same path.
            long baixado = new FileInfo(destinoLaz).Length;
            var swLaz = Stopwatch.StartNew();
            // The timing is logged only when the LAZ to LAS conversion reports true.
            if (await Task.Run(() => Formatos.NuvemLaz.ParaLas(destinoLaz)))
                Diag.M($"NUVEM LAZ {baixado / 1048576.0:F0} MB -> LAS {new FileInfo(destinoLaz).Length / 1048576.0:F0} MB em {swLaz.Elapsed.TotalSeconds:F1} s");
        }
        static Task<string?> RecortarLasFora(string origem,
            IReadOnlyList<Point2d> pol, string destino)
            => Task.Run(() => RecorteLocal.RecortarLas(origem, pol, destino));

        /// O cacheado serve se tem a mesma cor do servidor e resolução igual ou
        /// melhor que a pedida ("det=r<ponta>", com "-cor" no fim quando colorido).
        static bool ServeQualidade3d(string parametros, double alvoM, bool comCorDoServidor)
        {
            // Parses strings of the form "det=r<ponta>[-cor]". For example, "det=r0.5-cor" with
            // alvoM 1.0 and colour from the server yields "0.5", and 0.5 <= 1.0 is true. Without
            // "-cor" in that case the result is false, because colour must match.
            if (parametros == null || !parametros.StartsWith("det=r")) return false;
            bool cor = parametros.EndsWith("-cor");
            if (cor != comCorDoServidor) return false;     // cor é insumo do pedido
            double ponta;
            // The invariant culture makes the decimal separator a dot, and the 1e-6 slack accepts
            // a value equal to the target.
            return double.TryParse(parametros.Substring(5, parametros.Length - 5 - (cor ? 4 : 0)),
                       System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out ponta)
                && ponta <= alvoM + 1e-6;
        }

        /// Prepara cada malha (DXF) do bloco como uma <see cref="Peca3d"/>: com cor por
        /// vértice quando o CAD usa esse modo; senão, se há grade de cores, pinta o DXF
        /// por face num arquivo novo.
        static List<Peca3d> PrepararPecas3d(List<string> dxfs, ColoracaoNuvem.Grade grade,
            GalmeRen.VelbeLia.Core.Georef.GeorefTransform georef, string tmp, string chave)
        {
            var pecas = new List<Peca3d>();
            for (int m = 0; m < dxfs.Count; m++)
            {
                // Each DXF yields exactly one piece, in input order, even when preparing or
                // colouring it fails.
                var peca = new Peca3d { Dxf = dxfs[m] };
                pecas.Add(peca);
                if (CadInfo.CorDaMalha == CadInfo.CorMalha.CorPorVertice)
                {
                    try
                    {
                        // In per-vertex mode, a failed preparation is only logged; the piece then
                        // falls through to per-face colouring below.
                        peca.Vertice = MalhaVertice.Preparar(dxfs[m], grade, georef);
                    }
                    catch (Exception ex)
                    {
                        Diag.M("MalhaVertice: preparar falhou em " + dxfs[m] + ": " + ex);
                    }
                    if (peca.Vertice != null)
                    {
                        // A vertex-prepared piece counts as coloured only when a colour grid
                        // exists; either way it skips per-face colouring.
                        peca.Colorida = grade != null;
                        continue;
                    }
                }
                if (grade != null)
                {
                    try
                    {
                        // The output name is unique per key and mesh index. Failures become
                        // warnings on the piece rather than exceptions.
                        string? colorido = ColoracaoNuvem.Colorir(dxfs[m], grade,
                            Path.Combine(tmp, "cor3d_" + chave + "_m" + m + ".dxf"), 256);
                        if (colorido != null)
                        {
                            peca.Dxf = colorido;
                            peca.Colorida = true;
                        }
                        else
                            peca.Avisos.Add("\n  ⚠ [cor] a malha " + m + " não foi colorida (nenhuma face com cor na grade?).");
                    }
                    catch (Exception ex)
                    {
                        peca.Avisos.Add("\n  ⚠ [cor] falha ao colorir a malha " + m + ": " + ex.Message);
                    }
                }
            }
            return pecas;
        }

        /// Desenha já, se a vista está no estilo Realista; senão passa a vista para
        /// Realista e desenha dentro de um comando do ZWCAD.
        static async Task DesenharNoRealista(Action desenhar)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (MaterialCores.NoRealista(doc))
            {
                desenhar();
                return;
            }
            // The shade mode is switched to Realistic first; the drawing then runs in a single
            // GM3DINSERIR pass without an undo group of its own.
            doc.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
            await NoComando3d(() =>
            {
                desenhar();
                return true;
            }, false);
        }

        // Desenho: inserção em lotes, cada lote num comando GM3DINSERIR

        /// Roda <paramref name="passo"/> dentro do comando GM3DINSERIR, de novo a cada
        /// lote, até ele devolver um valor (null = ainda há lotes).
        static async Task<bool> NoComando3d(Func<bool?> passo, bool grupoProprio = true)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // The undo group wraps every batch, and the finally block closes it.
            if (grupoProprio) doc.SendStringToExecute("._UNDO _BE ", true, false, false);
            try
            {
                while (true)
                {
                    // The shared fields hold one pending step at a time; the command handler reads
                    // and clears them.
                    _pendente3d = passo;
                    // RunContinuationsAsynchronously stops this loop from resuming inline inside
                    // the handler's SetResult call.
                    _lote3d = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var lote = _lote3d.Task;
                    doc.SendStringToExecute("_GM3DINSERIR ", true, false, false);
                    bool? resultado = await lote;
                    if (resultado.HasValue) return resultado.Value;
                    // A short pause comes between batches before the next command is queued.
                    await Task.Delay(40);
                }
            }
            finally
            {
                _pendente3d = null;
                _lote3d = null;
                if (grupoProprio) doc.SendStringToExecute("._UNDO _E ", true, false, false);
            }
        }

        [CommandMethod("GM3DINSERIR")]
        public void Modelo3DInserir()
        {
            // The fields are taken and cleared first, so running the command with nothing pending
            // simply returns.
            var passo = _pendente3d;
            var lote = _lote3d;
            _pendente3d = null;
            _lote3d = null;
            if (passo == null || lote == null) return;
            var sw = Stopwatch.StartNew();
            try
            {
                bool? resultado = passo();
                Diag.M("GM3DINSERIR lote " + sw.ElapsedMilliseconds + " ms" + (!resultado.HasValue ? "" : " (último)"));
                // The step's result or exception reaches the awaiting NoComando3d loop through the
                // task.
                lote.SetResult(resultado);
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
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                if (!Conferir()) return;
                // The dataset and cloud name come from fields set by an earlier "Modelo 3D +
                // Nuvem" run.
                var ds = _g3dnpDs;
                if (ds is null) return;
                string munNuvem = _g3dnpMunNuvem;
                if (string.IsNullOrWhiteSpace(munNuvem))
                {
                    Ed.WriteMessage("\n⚠ Nenhuma nuvem de pontos cobre este modelo — rode \"Modelo 3D + Nuvem\" de novo.");
                    return;
                }
                CacheNs(ds);
                var georef = LerGeoref();
                Ed.WriteMessage("\nVelbeLia - Modelo 3D + nuvem densa - delimite a area.");
                var aoi = AoiHelper.Pedir(Ed, georef, true);
                // A null area ends the command without a message.
                if (aoi == null) return;
                Ed.WriteMessage($"\nÁrea: {aoi.Bbox.AreaHa:F2} ha  ({aoi.Bbox.MaxX - aoi.Bbox.MinX:F0} × {aoi.Bbox.MaxY - aoi.Bbox.MinY:F0} m · "
                    + $"E {aoi.Bbox.MinX:F0}–{aoi.Bbox.MaxX:F0}  N {aoi.Bbox.MinY:F0}–{aoi.Bbox.MaxY:F0})");
                await Modelo3DNuvemExecutar(ds, aoi, munNuvem, georef);
            }
            catch (Exception ex)
            {
                Erro(ex);
            }
        }
    }
}
