/*
 * Downloads and prepares the pieces of a georeferenced 3D model. Mesh and colour point-cloud tiles
 * are first looked up in the plugin cache by namespace, kind, bbox and parameters; only misses
 * become server cut jobs, which are polled, downloaded into the cache and registered there.
 * Downloaded tiles are then clipped to the AOI polygon, and any tile that cannot be clipped is
 * used whole or fetched again. AvancarInsercao advances the insertion in two calls through the
 * shared fase3d field. The nested classes hold shared state for E57 indexing and for photo-mesh
 * block downloads, which get at most one retry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Malha;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        private sealed partial class EtapasModelo3D
        {
            /// <summary>
            /// Returns the cached DXF when the cache reports coverage for this bbox and parameters.
            /// Otherwise it asks the server for a DXF mesh cut, waits for the job (polling every
            /// 1500 and watched by VigiaJobMs), downloads it to the cache path and registers it
            /// under the same parameters so the next lookup finds it.
            /// </summary>
            internal async Task<string> BaixarBlocoMalha(Bbox b)
            {
                string c = PluginApp.Cache.BuscarCobertura(contexto.ns3d, "mesh", b, parametros);
                if (c != null)
                    return c;
                Job job = await PluginApp.Api.RecorteMeshAsync(PluginApp.MunicipioAtual, b, "dxf", "media", false, null,
                    contexto.georef.Epsg, contexto.detalhe, contexto.ds.Pk, contexto.alvoM, false, contexto.munNuvem != null);
                // Interlocked.Increment numbers parts across concurrent calls, so each progress
                // label gets a distinct part number even when blocks download in parallel.
                job = await PluginApp.Api.AguardarJobAsync(job.JobId,
                    Progresso("Malha 3D · parte " + Interlocked.Increment(ref nTrM)),
                    CancellationToken.None, 1500, VigiaJobMs);
                string dest = PluginApp.Cache.CaminhoPara(contexto.ns3d, "mesh", b, ".dxf");
                await PluginApp.Api.BaixarAsync(job, dest, CancellationToken.None);
                PluginApp.Cache.Registrar(contexto.ns3d, dest, b, "mesh", parametros);
                return dest;
            }

            /// <summary>
            /// Each piece is split and downloaded concurrently through BaixarEmBlocos. Clipping
            /// starts only after every download finishes, so output order follows the piece order
            /// and then each piece's block order.
            /// </summary>
            internal async Task<List<string>> BaixarMalhaRecortada(List<Bbox> pedacos)
            {
                var saida = new List<string>();
                var tarefas = new List<Task<List<string>>>();
                foreach (Bbox pedaco in pedacos)
                    tarefas.Add(contexto.comandos.BaixarEmBlocos("modelo 3D", pedaco, 4.5, baixarBloco));
                await Task.WhenAll(tarefas);
                foreach (Task<List<string>> tarefa in tarefas)
                {
                    // Result is safe to read here because WhenAll has already completed. A failed
                    // download makes WhenAll throw before this point, so no partial list is
                    // returned.
                    foreach (string dxf in tarefa.Result)
                    {
                        string recortado = null;
                        try
                        {
                            // AOI não retangular: recorta o bloco ao polígono
                            if (!AoiRetangular(contexto.aoi.VerticesMundo, contexto.aoi.Bbox))
                                recortado = await RecortarDxfMeshFora(dxf, contexto.aoi.VerticesMundo,
                                    Path.Combine(tmpReuso, string.Format("mesh_{0}_R{1}.dxf", chaveAoi, ri++)));
                        }
                        catch (Exception ex)
                        {
                            // A clipping failure only warns; the unclipped block is kept, so the
                            // output always has one file per downloaded block.
                            Ed.WriteMessage("\n  ⚠ [malha] não recortei o bloco à AOI (" + Resumo1(ex.Message) + "); usando o bloco inteiro.");
                        }
                        saida.Add(recortado ?? dxf);
                    }
                }
                return saida;
            }

            /// <summary>
            /// Same cache-then-job flow as the mesh block, but it requests LAZ from the colour
            /// cloud source and saves a .las path that ComNuvem derives from the cache path and
            /// munNuvem. Cache entries use paramNuvem, so mesh and cloud parameters never mix.
            /// </summary>
            internal async Task<string> BaixarBlocoNuvemCor(Bbox b)
            {
                string c = PluginApp.Cache.BuscarCobertura(contexto.ns3d, "nuvem", b, paramNuvem);
                if (c != null)
                    return c;
                Job job = await PluginApp.Api.RecorteNuvemAsync(contexto.munNuvem, b, "laz", null, null, null, false, null);
                job = await PluginApp.Api.AguardarJobAsync(job.JobId,
                    Progresso("Nuvem de cor · parte " + Interlocked.Increment(ref nTrN)),
                    CancellationToken.None, 1500, VigiaJobMs);
                string dest = ComNuvem(PluginApp.Cache.CaminhoPara(contexto.ns3d, "nuvem", b, ".las"), contexto.munNuvem);
                await BaixarNuvemAsync(job, dest);
                PluginApp.Cache.Registrar(contexto.ns3d, dest, b, "nuvem", paramNuvem);
                return dest;
            }

            /// <summary>
            /// Builds the colour cloud for the area from cached tiles where possible and downloads
            /// only the uncovered rectangles.
            /// </summary>
            internal async Task<List<string>> BaixarNuvemCor(Bbox area)
            {
                var saida = new List<string>();
                List<KeyValuePair<string, Bbox>> emCache = PluginApp.Cache.TilesSobrepostos(contexto.ns3d, "nuvem", area, paramNuvem, null);
                // faltando holds the still-uncovered rectangles and starts as the whole area. For
                // example, a cached tile covering the left half of the area leaves whatever
                // SubtrairRetangulo returns for the right half.
                var faltando = new List<Bbox> { area };
                var usados = new List<KeyValuePair<string, Bbox>>();
                // Aproveita os tiles em cache que cobrem a área e guarda só o que ainda falta
                foreach (KeyValuePair<string, Bbox> tile in emCache)
                {
                    var resto = new List<Bbox>();
                    bool cobre = false;
                    foreach (Bbox f in faltando)
                    {
                        if (BoxsSobrepoem(f, tile.Value))
                        {
                            cobre = true;
                            resto.AddRange(SubtrairRetangulo(f, tile.Value));
                        }
                        else
                        {
                            resto.Add(f);
                        }
                    }
                    // A tile counts as used only if it overlapped at least one missing rectangle.
                    // Tiles that add nothing are skipped and never clipped.
                    if (cobre)
                    {
                        usados.Add(tile);
                        faltando = resto;
                    }
                    // Stops scanning cache tiles once the area is fully covered.
                    if (faltando.Count == 0)
                        break;
                }

                foreach (KeyValuePair<string, Bbox> tile in usados)
                {
                    string recortado = null;
                    try
                    {
                        long tamanho = 0L;
                        try
                        {
                            // An unreadable file leaves the size at 0, which skips clipping and
                            // sends the tile's region back to download.
                            tamanho = new FileInfo(tile.Key).Length;
                        }
                        catch
                        {
                        }
                        // Only tiles from 1 byte up to 400 MiB are clipped. An empty or larger
                        // tile is not read and is treated like a failed clip.
                        if (tamanho > 0L && tamanho <= 400L * 1024 * 1024)
                            recortado = await RecortarLasFora(tile.Key, contexto.aoi.VerticesMundo,
                                Path.Combine(tmpReuso, string.Format("cornu_{0}_{1}.las", chaveAoi, Interlocked.Increment(ref corSeq))));
                    }
                    catch
                    {
                        recortado = null;
                    }
                    if (recortado != null)
                    {
                        saida.Add(recortado);
                    }
                    else
                    {
                        // When a cached tile cannot be clipped, its overlap with the area is
                        // queued for a fresh download instead of using the uncut tile. This new
                        // rectangle may overlap other used tiles.
                        Bbox inter = InterBbox(area, tile.Value);
                        if (!ReferenceEquals(inter, null))
                            faltando.Add(inter);
                    }
                }

                foreach (Bbox f in faltando)
                {
                    // Each missing rectangle is downloaded in blocks of size 5 and every block is
                    // clipped to the AOI polygon. If clipping returns null, the unclipped file is
                    // kept.
                    List<string> baixados = await contexto.comandos.BaixarEmBlocos("nuvem (cor)", f, 5d, baixarNuvemCor);
                    foreach (string las in baixados)
                    {
                        string r = await RecortarLasFora(las, contexto.aoi.VerticesMundo,
                            Path.Combine(tmpReuso, string.Format("cornu_{0}_{1}.las", chaveAoi, Interlocked.Increment(ref corSeq))));
                        saida.Add(r ?? las);
                    }
                }
                return saida;
            }

            internal List<Peca3d> PrepararPecas()
            {
                return PrepararPecas3d(dxfs, gradeCor, contexto.georef, tmp3d, chave3d);
            }

            /// <summary>
            /// Two-phase step driven by fase3d. Null means keep calling: either the batch insertion
            /// is still running or phase 0 has just finished. The non-null value, returned on the
            /// call after phase 0 completes, is whether the mesh was coloured.
            /// </summary>
            internal bool? AvancarInsercao()
            {
                if (fase3d == 1)
                {
                    FinalizarModelo3D(1);
                    contexto.pt.Etapa(4, null);
                    return ins.Colorida;
                }
                // While ins.Lote() returns false, the batch is not done and nothing else happens.
                if (!ins.Lote())
                    return null;
                // fase3d is set before material work, so the next call goes straight to the final
                // phase. Colorida is read here for the message.
                fase3d = 1;
                bool colorida = ins.Colorida;
                contexto.pt.Etapa(3, null);
                var (objetos, cores) = MaterialCores.Aplicar("Modelo 3D Georreferenciado");
                Ed.WriteMessage(colorida
                    ? "\n  ✔ malha COLORIDA pela nuvem (" + (cores > 0 ? cores + " cor(es) em " + objetos + " objeto(s)" : "cor por vértice") + ")"
                    : cores > 0
                        ? string.Format("\n  ✔ cores da imagem aérea como materiais: {0} cores em {1} objetos", cores, objetos)
                        : "\n  ✔ cores da imagem aérea (cor por vértice)");
                // Phase 0 ends here; FinalizarModelo3D(1) and stage 4 run only on the following
                // call.
                FinalizarModelo3D(0);
                return null;
            }
        }

        /// <summary>
        /// Holds the e57 and data strings and passes them, together with the caller's token and a
        /// fixed numeric limit, to E57Externo.Index.
        /// </summary>
        private sealed class E57Indexacao
        {
            public string e57;
            public string data;

            internal void Indexar(CancellationToken ct)
            {
                E57Externo.Index(e57, data, ct, 1200000);
            }
        }

        /// <summary>
        /// Shared settings for downloading photo-textured mesh blocks: coordinate system, dataset,
        /// target resolution, progress tracker, block plan (its count appears in messages), cache
        /// namespace and parameters.
        /// </summary>
        private sealed class Modelo3dFoto
        {
            public GeorefTransform georef;
            public DatasetGeoNode ds;
            public double alvoM;
            public ProgressoTarefa pt;
            public List<PlanoBlocos.Bloco> plano;
            public string ns3d;
            public string parametros;
            public AoiHelper.Aoi aoi;
            public string pastaAtlas;
            public Document doc;

            /// <summary>
            /// Returns (zip path, cut bbox) for each part of block k (zero-based) that has a model.
            /// Parts that already have Arquivo are reused without a request. Parts the server
            /// reports as empty are left out, so the list can be shorter than b.Partes.
            /// </summary>
            internal async Task<List<(string, Bbox)>> BaixarBloco(PlanoBlocos.Bloco b, int k)
            {
                var r = new List<(string, Bbox)>();
                foreach (PlanoBlocos.Parte p in b.Partes)
                {
                    string zip = p.Arquivo;
                    if (zip == null)
                    {
                        int tentativa = 1;
                        // Each part gets at most two attempts. The loop exits through a break on
                        // success or on an empty result, or through a rethrow.
                        while (true)
                        {
                            Stopwatch swParte = Stopwatch.StartNew();
                            try
                            {
                                // Test hook: while TestePerderJob is positive, each attempt
                                // consumes one unit and fails as a lost job, which exercises the
                                // retry path.
                                if (TestePerderJob > 0)
                                {
                                    TestePerderJob--;
                                    throw new TrabalhoPerdidoException("simulado pelo teste (GM_TESTE_PERDER_JOB)", null);
                                }
                                Job job = await PluginApp.Api.RecorteMeshAsync(PluginApp.MunicipioAtual, p.Recorte, "obj", "media", true, null,
                                    georef.Epsg, "maximo", ds.Pk, alvoM, false, false);
                                job = await PluginApp.Api.AguardarJobAsync(job.JobId,
                                    pt.Trilha(string.Format("bloco {0} de {1}: servidor", k + 1, plano.Count) + (tentativa > 1 ? " (2ª tentativa)" : "")),
                                    CancellationToken.None, 1500, VigiaJobMs);
                                zip = PluginApp.Cache.CaminhoPara(ns3d, "meshfoto", p.Recorte, ".zip");
                                await PluginApp.Api.BaixarAsync(job, zip, CancellationToken.None);
                                PluginApp.Cache.Registrar(ns3d, zip, p.Recorte, "meshfoto", parametros);
                                break;
                            }
                            catch (InvalidOperationException ex) when (ex.Message.IndexOf("nenhum tile", StringComparison.OrdinalIgnoreCase) >= 0
                                                                       || ex.Message.IndexOf("nenhuma geometria", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                Diag.M(string.Format("Modelo3DFoto: bloco {0} sem modelo em {1}: {2}", k + 1, p.Recorte, ex.Message));
                                zip = null;
                                break;
                            }
                            catch (Exception ex) when (tentativa == 1 && FalhaFotoRepetivel(ex))
                            {
                                Diag.M(string.Format("Modelo3DFoto: bloco {0}/{1} ({2},{3}) parte {4}: {5} falhou em {6} ms",
                                           k + 1, plano.Count, b.I, b.J, p.Recorte, OrigemFalhaFoto(ex), swParte.ElapsedMilliseconds)
                                       + " (" + ex.GetType().Name + ": " + ex.Message + ") -> pedindo o bloco de novo (2a tentativa)"
                                       + (FalhaFotoMemoria(ex) ? " daqui a 30 s (falta de memoria)" : ""));
                                if (FalhaFotoMemoria(ex))
                                {
                                    pt.Detalhe(string.Format("bloco {0} de {1}  ·  o servidor ficou sem memória, tentando de novo em 30 s", k + 1, plano.Count));
                                    await Task.Delay(30000);
                                }
                                else
                                {
                                    pt.Detalhe(string.Format("bloco {0} de {1}  ·  o servidor perdeu o trabalho, tentando de novo", k + 1, plano.Count));
                                }
                            }
                            catch (Exception ex)
                            {
                                // Non-repeatable failures, and any failure on the second attempt,
                                // are logged with timing and rethrown, which aborts the whole
                                // block.
                                Diag.M(string.Format("Modelo3DFoto: bloco {0}/{1} ({2},{3}) parte {4}: {5} falhou na tentativa {6}",
                                           k + 1, plano.Count, b.I, b.J, p.Recorte, OrigemFalhaFoto(ex), tentativa)
                                       + string.Format(" em {0} ms ({1}: {2})", swParte.ElapsedMilliseconds, ex.GetType().Name, ex.Message));
                                throw;
                            }
                            tentativa++;
                        }
                        if (zip == null)
                            continue;
                    }
                    r.Add((zip, p.Recorte));
                }
                return r;
            }
        }

        /// <summary>
        /// Ties a polygon and its key to the shared photo-mesh settings.
        /// </summary>
        private sealed class Modelo3dFotoPoligono
        {
            public List<Point2d> poligono;
            public string chave;
            public Modelo3dFoto foto;
        }

        private sealed partial class PartesBlocoFoto
        {
            public Modelo3dFotoPoligono contexto;
        }
    }
}
