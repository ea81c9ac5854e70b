/*
 * Builds a colored 3D mesh of an area of interest in the CAD drawing, except for the photo detail
 * with tileset texture, which is handed to Modelo3DFotoAsync. Cached mesh tiles are clipped to the
 * area on disk, and only the rectangles they leave uncovered are requested from the server, in
 * parallel. While those downloads run, a color grid is taken from a cached catalog or built from
 * downloaded colored point clouds, and the catalog and its coverage list are extended. The mesh
 * files are then clipped again, colored with the grid, turned into named pieces and inserted
 * through Insercao3d, with progress reported in weighted stages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Executa o fluxo do modelo 3d.
        /// </summary>
        internal async Task<bool> Modelo3DExecutar(DatasetGeoNode ds, AoiHelper.Aoi aoi, string detalhe, double alvoM,
                                         string munNuvem, GeorefTransform georef)
        {
            // The photo path returns before the timer is reset or a progress task exists, so none
            // of the steps below apply to it.
            if (detalhe == "foto" && CadInfo.TexturaDoTileset)
                return await Modelo3DFotoAsync(georef, ds, alvoM, aoi);
            string ns3d = CacheNs(ds);
            Cronometro.Zerar();                                  // cronômetro desta execução
            // Stages are entered by index through pt.Etapa (0 here, 1 before the server requests,
            // 2 before coloring); pt is disposed in the finally block on every outcome, including
            // the early returns.
            var pt = ProgressoTarefa.Iniciar("Modelo 3D", $"área de {aoi.Bbox.AreaHa:F2} ha  ·  malha colorida pela nuvem", s => Ed.WriteMessage(s),
                ("Preparando a área e o cache", 2),
                ("Servidor: malha 3D + nuvem de cor (em paralelo)", 66),
                ("Colorindo a malha e inserindo no ZWCAD", 22),
                ("Materiais, agrupamento e camada", 6),
                ("Ajustando a vista (Realista)", 2));
            try
            {
                pt.Etapa(0);

                // Malha: cache primeiro, depois servidor só nos furos.
                int _malhaReuso = 0; bool _malhaBaixou = false;
                string _origemCor = "servidor";       // de onde vem a cor da nuvem

                // Cache quality key: alvoM 0.5 with no colored cloud (munNuvem null) gives
                // "det=r0.50-cor", and with a cloud gives "det=r0.50"; the invariant culture keeps
                // the decimal point whatever the locale.
                string parametros = "det=r" + alvoM.ToString("0.00", CultureInfo.InvariantCulture)
                                  + (munNuvem == null ? "-cor" : "");
                // nTrM goes up when a mesh upload starts and down when its file arrives, so a
                // positive count means a request is in flight and the next block first reports
                // that it waits in the server queue.
                int nTrM = 0, nTrN = 0;
                // Downloads one rectangle's mesh and stores it in the cache under parametros;
                // whatever GuardarMesh returns is the result, and null results are dropped later.
                Func<Bbox, Task<string>> baixarBloco = async bbx =>
                {
                    if (nTrM + nTrN > 0) pt.Aguardar("aguardando a vez na fila do servidor");   // 1+ no ar: começa mas enfileira
                    string dxfFolha = await PluginApp.Api.ObterMalhaAsync(ds, bbx, detalhe, alvoM,
                        zip => { pt.Detalhe("malha: enviando a área e aguardando o servidor montar (fase mais demorada)"); nTrM++; },
                        (corpo, _) => { pt.Detalhe("malha: recebendo o arquivo"); nTrM--; });
                    return PluginApp.Cache.GuardarMesh(ns3d, bbx, dxfFolha, parametros);
                };

                // Restos baixam em paralelo; cada área baixada vai ao cache.
                async Task<List<string>> ObterMalhas3dParalelo(List<Bbox> blocos)
                {
                    var tarefas = new List<Task<string>>();
                    // All blocks start before any is awaited, so the requests overlap; if one
                    // fails, Task.WhenAll fails and the error reaches the outer catch when
                    // tarefaMalha is awaited.
                    foreach (var bloco in blocos) tarefas.Add(baixarBloco(bloco));
                    var baixados = await Task.WhenAll(tarefas);
                    return baixados.Where(x => x != null).ToList();
                }

                // Tiles do cache que tocam a AOI com a mesma qualidade; sem nenhum, os de qualquer qualidade.
                var tilesQaoi = PluginApp.Cache.TilesSobrepostos(ns3d, "mesh", aoi.Bbox, parametros);
                // Fallback set of any quality: tiles whose parameter string starts with "det="; it
                // is used only when no tile of the exact quality touches the AOI.
                var tilesAoiQualquer = PluginApp.Cache.TilesSobrepostos(ns3d, "mesh", aoi.Bbox, null,
                    p => p != null && p.StartsWith("det=", StringComparison.Ordinal));
                Ed.WriteMessage($"\n  [cache] ns=\"{ns3d}\" · param=\"{parametros}\" · tiles de malha que tocam a AOI: " +
                                $"{tilesQaoi.Count} (mesma qualidade) / {tilesAoiQualquer.Count} (qualquer qualidade).");
                var tilesAoi = tilesQaoi.Count > 0 ? tilesQaoi : tilesAoiQualquer;

                // Pedaço local recortado do tileset cacheado: vira dxf do disco como se tivesse vindo do servidor.
                string tmpReuso = Path.Combine(PluginApp.Cache.Raiz, "_recorte");
                try { Directory.CreateDirectory(tmpReuso); } catch { }
                string chaveAoi = ChaveAoi(aoi);
                // Restos sem sobreposição com nenhum tile, calculados sem servidor.
                var resto = new List<Bbox> { aoi.Bbox };
                var usados = new List<KeyValuePair<string, Bbox>>();
                foreach (var t in tilesAoi)
                {
                    var prox = new List<Bbox>();
                    bool usa = false;
                    foreach (var r in resto)
                    {
                        if (BoxsSobrepoem(r, t.Value))
                        {
                            usa = true;
                            prox.AddRange(SubtrairRetangulo(r, t.Value));
                        }
                        else prox.Add(r);
                    }
                    if (usa)
                    {
                        usados.Add(t);
                        resto = prox;
                    }
                    if (resto.Count == 0) break;
                }
                // Tiles acima de ~120 MB não são recortados no disco: o trecho deles vai ao servidor.
                long maxTileBytesTrim = 125829120;
                // Reuso por tile: recorta o trecho de cada tile do disco; o que não recortar vai ao servidor.
                var dxfs = new List<string>();
                // ri numbers the temporary clip files and keeps counting in the coloring step, so
                // file names made there do not collide with these.
                int ri = 0, reusadas = 0;
                foreach (var t in usados)
                {
                    string recortado = null;
                    try
                    {
                        long tamT = 0; try { tamT = new FileInfo(t.Key).Length; } catch { }
                        // When a tile is too large, its size is unknown, or clipping throws or
                        // returns null, the overlap of its box with the AOI box goes back into
                        // resto and is downloaded instead.
                        if (tamT > 0 && tamT <= maxTileBytesTrim)
                            recortado = await RecortarDxfMeshFora(t.Key, aoi.VerticesMundo,
                                Path.Combine(tmpReuso, $"mesh_{chaveAoi}_L{ri++}.dxf"));
                    }
                    catch { recortado = null; }
                    if (recortado != null) { dxfs.Add(recortado); reusadas++; }
                    else { var inter = InterBbox(aoi.Bbox, t.Value); if (inter != null) resto.Add(inter); }
                }
                if (reusadas > 0) Ed.WriteMessage($"\n  [reuso] {reusadas} recorte(s) local(is) aproveitado(s) do disco (sem servidor).");

                pt.Etapa(1, "pedindo a malha e a nuvem de cor ao servidor");
                // An already finished empty list lets the later await work when nothing is
                // missing; otherwise the download starts unawaited and runs while the color grid
                // is prepared.
                var tarefaMalha = Task.FromResult(new List<string>());
                if (resto.Count > 0)
                {
                    if (reusadas > 0) Ed.WriteMessage($"\n  [híbrido] baixando {resto.Count} pedaço(s) que faltam...");
                    tarefaMalha = ObterMalhas3dParalelo(new List<Bbox>(resto));
                }
                // _malhaBaixou records only that a download was started; the final summary text is
                // chosen from both values.
                _malhaReuso = reusadas; _malhaBaixou = resto.Count > 0;

                // Cor pela nuvem enquanto a malha baixa; o catálogo de cor reaproveita o que já foi colorido.
                string paramNuvem = ParamNuvem(munNuvem);
                // Each color request reports that it waits for a server slot, then shows
                // downloaded bytes as MB (bytes / 1048576) through pt.Fatia.
                Func<Bbox, Task<string>> baixarNuvemCor = async bbx =>
                {
                    pt.Aguardar("aguardando a vez na fila do servidor");
                    return await PluginApp.Api.ObterNuvemCorAsync(ds, bbx, "cor", munNuvem,
                        (c, t) => pt.Fatia(c,
                            () => pt.Detalhe($"cor pela nuvem: {c / 1048576.0:0.#} MB de {t / 1048576.0:0.#} MB"),
                            () => pt.Detalhe("cor pela nuvem: baixando o arquivo")));
                };

                async Task<List<string>> NuvensCorDaArea(Bbox bbx)
                {
                    string zip = await baixarNuvemCor(bbx);
                    var caminhosNuvem = new List<string>();
                    using (var z = ZipFile.OpenRead(zip))
                    {
                        foreach (var entrada in z.Entries.Where(e => e.Name.EndsWith(".xyz", StringComparison.OrdinalIgnoreCase)))
                        {
                            string dest = PluginApp.Cache.NomeArea(ns3d, "cor", bbx, entrada.Name, paramNuvem);
                            // A cached file whose length equals the zip entry's length is taken as
                            // already extracted and reused without writing.
                            if (File.Exists(dest) && new FileInfo(dest).Length == entrada.Length) caminhosNuvem.Add(dest);
                            else
                            {
                                // Writing to a .part file and then moving it means a half-written
                                // file never has the final name; if the move fails because another
                                // task already placed the file, the temp copy is deleted, and any
                                // other failure is rethrown.
                                var tmp = dest + ".part"; entrada.ExtractToFile(tmp, true);
                                try { File.Move(tmp, dest); } catch { if (File.Exists(dest)) File.Delete(tmp); else throw; }
                                caminhosNuvem.Add(dest);
                            }
                        }
                    }
                    return caminhosNuvem;
                }

                int corSeq = 0;
                // Catálogo de cor coberto: o que o catálogo tem não se baixa; a nuvem traz só o restante.
                string dirCor = Path.Combine(PluginApp.Cache.Raiz, ns3d, "cor");
                string catPath = Path.Combine(dirCor, "catalogo.colcat");
                string covPath = catPath + ".cov";
                Entidades.ColoracaoNuvem.Grade gradeCor = null;
                try
                {
                    var catGrade = Entidades.ColoracaoNuvem.CarregarCatalogo(catPath);
                    var cobertura = LerCobertura(covPath);
                    // falta is the AOI box minus every rectangle in the coverage file, using the
                    // same subtraction as the mesh cover; only those pieces are fetched as cloud.
                    var falta = new List<Bbox> { aoi.Bbox };
                    foreach (var c in cobertura)
                    {
                        var prox = new List<Bbox>();
                        foreach (var f in falta)
                        {
                            if (BoxsSobrepoem(f, c)) prox.AddRange(SubtrairRetangulo(f, c));
                            else prox.Add(f);
                        }
                        falta = prox;
                        if (falta.Count == 0) break;
                    }
                    // Full reuse needs both an empty falta and a loaded catalog. If coverage spans
                    // the whole AOI but the catalog does not load, falta is empty, so no cloud is
                    // requested and gradeCor ends null.
                    if (falta.Count == 0 && catGrade != null)
                    {
                        // Catálogo cobre toda a área: reusa sem baixar nem ler nuvem.
                        gradeCor = catGrade;
                        _origemCor = "catálogo local (sem nuvem)";
                        Ed.WriteMessage("\n  [cor] catálogo de cor local — sem baixar/ler nuvem.");
                    }
                    else if (munNuvem == null)
                    {
                        // Sem cor no catálogo E sem nuvem com cor: não baixa nada e avisa.
                        _origemCor = "sem nuvem com cor no local";
                        gradeCor = null;
                        Ed.WriteMessage("\n  ⚠ [cor] não há nuvem de pontos COM COR cobrindo esta área: a malha vem SEM a coloração pela nuvem (textura/realista). Veja GMNUVENS.");
                    }
                    else
                    {
                    _origemCor = catGrade != null ? "catálogo + nuvem do que faltava" : "nuvem (catálogo novo)";
                    Ed.WriteMessage(catGrade != null
                        ? $"\n  [cor] catálogo cobre parte; completando {falta.Count} pedaço(s) pela nuvem..."
                        : "\n  [cor] montando o catálogo de cor a partir da nuvem...");
                    var nuvens = new List<string>();
                    var tNuv = new List<Task<List<string>>>();
                    foreach (var f in falta) tNuv.Add(NuvensCorDaArea(f));   // em paralelo
                    await Task.WhenAll(tNuv);
                    foreach (var t in tNuv) nuvens.AddRange(t.Result);
                    Ed.WriteMessage($"\n  [cor] {nuvens.Count} arquivo(s) de nuvem para a cor.");
                    if (nuvens.Count == 0)
                        Ed.WriteMessage("\n  ⚠ [cor] a nuvem não veio (nenhum recorte): a malha fica com a cor da textura.");
                    // A grid is built only when at least one file arrived; a null grid despite
                    // files present is reported separately.
                    var novaGrade = nuvens.Count > 0 ? ColoracaoNuvem.MontarGrade(nuvens, 0.75) : null;
                    if (novaGrade == null && nuvens.Count > 0) Ed.WriteMessage("\n  ⚠ [cor] a nuvem veio mas não rendeu grade de cor (sem RGB nos pontos?).");
                    // With an existing catalog the new grid is merged into it and the catalog
                    // object itself becomes gradeCor, even when novaGrade is null.
                    if (catGrade == null) gradeCor = novaGrade;
                    else { Entidades.ColoracaoNuvem.Mesclar(catGrade, novaGrade); gradeCor = catGrade; }
                    // Catalog and coverage are written only when new color was produced, and
                    // pieces join the coverage only after the catalog save; write errors are
                    // swallowed, so the run continues with the in-memory grid.
                    if (novaGrade != null && gradeCor != null) try
                    {
                        Entidades.ColoracaoNuvem.SalvarCatalogo(gradeCor, catPath);
                        foreach (var f in falta) cobertura.Add(f);
                        GravarCobertura(covPath, cobertura);
                        Ed.WriteMessage("\n  [cor] catálogo de cor atualizado no cache.");
                    }
                    catch { }
                    }
                }
                catch (Exception ex)
                {
                    // Falha não pode ser silenciosa: avisa e segue com a cor da textura.
                    gradeCor = null;
                    // Any failure in the color step, a failed cloud download included, leaves
                    // gradeCor null so the mesh keeps its texture color, and the shortened reason
                    // appears in the final summary.
                    _origemCor = "FALHOU: " + Resumo1(ex.Message);
                    Ed.WriteMessage($"\n  ⚠ [cor] falha ao montar a cor pela nuvem: {ex.Message}");
                    Ed.WriteMessage("\n  ⚠ [cor] a malha vem com a cor da textura (sem a coloração pela nuvem).");
                }

                // nuvensAgora is the same list object as dxfs, so the downloaded files are
                // appended to dxfs after the reused clips.
                var nuvensAgora = dxfs;   // reuso já entrou na lista acima
                var dxfsNovos = await tarefaMalha;
                nuvensAgora.AddRange(dxfsNovos);
                // An empty list means neither reuse nor download produced a file; the progress is
                // failed and false is returned, with the finally block still disposing pt.
                if (dxfs == null || dxfs.Count == 0)
                {
                    Ed.WriteMessage("\n⚠ Nenhuma malha veio para esta área (nem do disco nem do servidor). Verifique se a AOI está dentro do limite do recurso e a qualidade escolhida.\n");
                    pt.Falhar("Nenhuma malha veio para esta área");
                    return false;
                }

                string tmp3d = Path.Combine(PluginApp.Cache.Raiz, "_recorte");
                string chave3d = ChaveAoi(aoi);
                pt.Etapa(2); pt.Detalhe($"{dxfs.Count} peça(s)  ·  colorindo pela nuvem");
                var pecas = await Task.Run(() =>
                {
                    var lista = new List<Peca3d>();
                    foreach (var dxfMalha in dxfs)
                    {
                        try
                        {
                            string dxfEnt = dxfMalha;
                            long tam = 0; try { tam = new FileInfo(dxfMalha).Length; } catch { }
                            // 183500800 bytes is 175 × 1048576 (175 MiB). Files within it, reused
                            // clips included, are clipped again to the AOI polygon into a new temp
                            // file; larger or unreadable ones are used as they are.
                            long limiteTrim = 183500800;
                            if (tam > 0 && tam <= limiteTrim)
                            {
                                string tmp = Path.Combine(tmp3d, $"mesh_{chave3d}_L{ri++}.dxf");
                                dxfEnt = RecorteLocal.RecortarDxfMesh(dxfMalha, aoi.VerticesMundo, tmp);
                            }

                            // gradeCor is null here whenever the color step produced no grid.
                            var bt = new MalhaTexturizada(dxfEnt);
                            bt.DefinirCorNuvem(gradeCor);    // cor pela nuvem entra no material da peça
                            bt.ExtrairTexturaInline();       // textura entra na própria peça
                            // The name joins the source file name and a four-digit count of pieces
                            // accepted so far, upper-cased, e.g. GM_3DMALHA_TILE_A_0000 for the
                            // first piece from tile_a.dxf; an exception skips only that file.
                            lista.Add(new Peca3d(bt, null, ($"GM_3DMALHA_{Path.GetFileNameWithoutExtension(dxfMalha)}_{lista.Count:0000}").ToUpperInvariant()));
                        }
                        catch (Exception ex) { pt.Aviso($"Malha ignorada ({Path.GetFileName(dxfMalha)}): {ex.Message}"); }
                    }
                    return lista;
                });
                foreach (var p in pecas)
                    foreach (var av in p.Avisos)
                        Ed.WriteMessage(av);

                // Variáveis de sistema da malha ajustadas antes da inserção.
                string snapJa = GalmeRen.VelbeLia.ZWCAD.Entidades.MalhaTexturizada.AplicarSysvarsMalha();
                Ed.WriteMessage($"\n  viewport ajustado: {snapJa}");
                EntrarNoRealista(false);
                var ins = new Insercao3d(pecas, georef, pt);
                int fase3d = 0;
                // fase3d++ == 1 passes false on the first invocation of the lambda and true only
                // on the second, should NoComando3d run it more than once; rodou3d picks the
                // closing message.
                bool rodou3d = await NoComando3d(() => ins.Executar(fase3d++ == 1), true);
                // Resumo do que foi recortado/baixado + tempo total.
                string malhaDesc = _malhaReuso > 0 ? (_malhaBaixou ? $"{_malhaReuso} recorte(s) do disco + baixou o restante" : $"{_malhaReuso} recorte(s) do disco (sem servidor)") : "baixada do servidor";
                Ed.WriteMessage($"\n════════════════════════════════════════\n  MALHA: {malhaDesc}\n  COR  : {_origemCor}\n════════════════════════════════════════\n");
                Ed.WriteMessage(GalmeRen.VelbeLia.Core.Cronometro.Resumo());
                Ed.WriteMessage(rodou3d
                    ? "\n✔ Modelo 3D pronto — COLORIDO PELA NUVEM. Para a cor densa com snap, use \"Modelo 3D + Nuvem\".\n"
                    : "\n✔ Modelo 3D pronto — cor da TEXTURA (a coloração pela nuvem NÃO foi aplicada; veja as linhas [cor] acima).\n");
                pt.Concluir();
                return true;
            }
            catch (AoiForaDoLimiteException ex)
            {
                // An area above the server limit gets its own dialog through AoiGrande; in
                // windowless mode both error kinds are only written to the Diag log.
                pt.Falhar("Área acima do limite do servidor");
                if (SemJanelas) Diag.M("Modelo3D ERRO " + ex);
                else AoiGrande(ex);
            }
            catch (Exception ex)
            {
                pt.Falhar(ex.Message);
                if (SemJanelas) Diag.M("Modelo3D ERRO " + ex);
                else Erro(ex);
            }
            finally { pt.Dispose(); }
            // Reached only after one of the catch blocks, since the successful path returns true
            // inside the try.
            return false;
        }
    }
}
