/*
 * Helpers for the Comandos commands, working on an area of interest (AOI). The Baixar3D methods
 * download mesh and coloured point-cloud pieces, reuse point-cloud tiles already in the cache, and
 * clip results to the AOI polygon into tmpReuso using chaveAoi and the ri and corSeq counters. The
 * Envio* classes hold the state of a portal upload: a prepare step builds the files as "base_file"
 * entries, EnvioPortal wraps the client, and EnvioArquivos throttles progress and then writes
 * metadata and visibility for the created resource. BlocosFoto downloads each part of a photo-mesh
 * block, retrying a lost job once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using Formatos2d = GalmeRen.VelbeLia.Core.Formatos.OgrExterno;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Bloco = GalmeRen.VelbeLia.Core.Malha.PlanoBlocos.Bloco;
#pragma warning disable IDE0060


namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        private sealed partial class Baixar3D
        {
            /// <summary>
            /// Returns one file per downloaded block: the block clipped to the AOI polygon, or the
            /// whole block when the AOI is a rectangle or clipping gives nothing.
            /// </summary>
            internal async Task<List<string>> BaixarMalhaEmPedacos(List<Bbox> pedacos)
            {
                var lista = new List<string>();
                var tarefas = new List<Task<List<string>>>();
                foreach (var pedaco in pedacos)
                    tarefas.Add(contexto.comandos.BaixarEmBlocos("modelo 3D", pedaco, 4.5, baixarBloco));
                // All pieces download concurrently. If any one fails, WhenAll throws and nothing
                // is clipped, so t.Result below never blocks.
                await Task.WhenAll(tarefas);
                foreach (var t in tarefas)
                    foreach (var bloco in t.Result)
                    {
                        string aBase;
                        try
                        {
                            // A rectangular AOI matches its bbox, so the blocks already fit it.
                            // Only polygonal AOIs need the DXF clip, each written to a new file
                            // numbered by ri.
                            if (AoiRetangular(contexto.aoi.VerticesMundo, contexto.aoi.Bbox))
                                aBase = bloco;                                  // área retangular: sem recorte
                            else
                                aBase = await RecortarDxfMeshFora(bloco, contexto.aoi.VerticesMundo,
                                    Path.Combine(tmpReuso, $"mesh_{chaveAoi}_R{ri++}.dxf"));
                        }
                        catch (Exception ex) { Ed.WriteMessage("\n  ⚠ [malha] não recortei o bloco à AOI (" + Resumo1(ex.Message) + "); usando o bloco inteiro."); aBase = null; }
                        // A clip that returns null or throws keeps the unclipped block, so every
                        // block yields exactly one entry.
                        lista.Add(aBase ?? bloco);
                    }
                return lista;
            }

            /// <summary>
            /// Builds the coloured cloud for an area from cached tiles first and downloads only
            /// what they don't cover. Every resulting LAS is clipped to the AOI polygon.
            /// </summary>
            internal async Task<List<string>> BaixarNuvemCorEmPedacos(Bbox area)
            {
                var lista = new List<string>();
                // Cached "nuvem" tiles under this namespace and paramNuvem whose bbox crosses the
                // area.
                var sobrepostos = PluginApp.Cache.TilesSobrepostos(contexto.ns3d, "nuvem", area, paramNuvem, null);
                var pedacos = new List<Bbox> { area };
                var gravadas = new List<KeyValuePair<string, Bbox>>();
                // tiles já gravados da nuvem que atravessam a área: o que eles cobrem não é baixado de novo
                foreach (var kvp in sobrepostos)
                {
                    var fila = new List<Bbox>();
                    bool recortou = false;
                    // Each piece a tile overlaps is replaced by what SubtrairRetangulo returns for
                    // it; other pieces pass through untouched.
                    foreach (var p in pedacos)
                        if (BoxsSobrepoem(p, kvp.Value)) { recortou = true; fila.AddRange(SubtrairRetangulo(p, kvp.Value)); }
                        else fila.Add(p);
                    // Only tiles that actually cut some piece are kept for reuse. A tile fully
                    // hidden by earlier ones adds nothing.
                    if (recortou) { gravadas.Add(kvp); pedacos = fila; }
                    // Once the cache covers the whole area, the remaining tiles are not examined.
                    if (pedacos.Count == 0) break;
                }
                foreach (var kvp in gravadas)
                {
                    string recCor = null;
                    try
                    {
                        long tamanho = 0;
                        // If the size can't be read it stays 0, which skips the clip and sends
                        // this tile's area to download.
                        try { tamanho = new FileInfo(kvp.Key).Length; } catch { }
                        // arquivo vazio ou acima de 400 MiB: a parte dele é baixada de novo
                        if (tamanho > 0 && tamanho <= 419430400L)
                            recCor = await RecortarLasFora(kvp.Key, contexto.aoi.VerticesMundo, Path.Combine(tmpReuso, $"cornu_{chaveAoi}_{Interlocked.Increment(ref corSeq)}.las"));
                    }
                    catch { recCor = null; }
                    if (recCor != null)
                        lista.Add(recCor);
                    else
                    {
                        // A cached tile that couldn't be reused gives its overlap with the area
                        // back as a piece to download.
                        Bbox resto = InterBbox(area, kvp.Value);
                        if (resto != null)
                            pedacos.Add(resto);
                    }
                }
                foreach (var pedaco in pedacos)
                {
                    // Pieces are downloaded one after another here, unlike the mesh, where all
                    // start at once.
                    var blocos = await contexto.comandos.BaixarEmBlocos("nuvem (cor)", pedaco, 5.0, baixarNuvemCor);
                    foreach (var caminho in blocos)
                    {
                        // Interlocked.Increment on corSeq keeps every clipped file name distinct.
                        // A null clip keeps the downloaded block as is.
                        string recCor = await RecortarLasFora(caminho, contexto.aoi.VerticesMundo, Path.Combine(tmpReuso, $"cornu_{chaveAoi}_{Interlocked.Increment(ref corSeq)}.las"));
                        lista.Add(recCor ?? caminho);
                    }
                }
                return lista;
            }
        }

        private sealed class IndiceE57
        {
            public string e57; public string data;

            internal void Indexar(CancellationToken ct) => Core.Formatos.E57Externo.Index(this.e57, this.data, ct, 1200000);
        }

        private sealed class FiltroCientifico
        {
            public Dictionary<string, JToken> porCient; public Func<string, bool> filtro;

            /// <summary>
            /// An empty key is never found, even if the dictionary has an empty-string entry.
            /// </summary>
            internal bool Contem(string k) => k.Length > 0 && this.porCient.ContainsKey(k);
        }

        /// <summary>
        /// Keeps only tree-registry layers whose Municipio equals the chosen municipality's Slug.
        /// </summary>
        private sealed class FiltroMunicipio { public MunicipioVeg mun; internal bool DoMunicipio(CamadaCadastroArvores c) => c.Municipio == this.mun.Slug; }

        private sealed class EnvioGpkg
        {
            public string geojson; public string gpkg; public int epsg;
            internal async Task<List<ArquivoEnvio>> PrepararAsync(ProgressoTarefa pt, CancellationToken ct)
            {
                // The same EPSG is passed as both source and target, so the GeoJSON is converted
                // to GeoPackage without reprojecting. The pt argument is not used.
                await Formatos2d.ExportarAsync(this.geojson, "GPKG", this.gpkg, this.epsg, this.epsg, ct);
                return new List<ArquivoEnvio> { new ArquivoEnvio("base_file", this.gpkg) };
            }
        }

        private sealed class EnvioRaster
        {
            public string arquivo; public bool jaPronto; public string pasta; public string nome;
            public int epsg; public double[] lim;
            internal Task<Core.Formatos.InfoRaster> LerInfoAsync(CancellationToken c)
            {
                return Core.Formatos.OgrExterno.InfoRasterAsync(this.arquivo, c);
            }

            internal async Task<List<ArquivoEnvio>> PrepararAsync(ProgressoTarefa pt, CancellationToken ct)
            {
                // A file already in the right form is sent as it is, with no conversion and no
                // progress.
                if (this.jaPronto) return new List<ArquivoEnvio> { new ArquivoEnvio("base_file", this.arquivo) };
                // The .tif goes into pasta under the name made by ArquivoSeguro from nome, so an
                // earlier file of the same name there is the target of the conversion.
                string tif = Path.Combine(this.pasta, ArquivoSeguro(this.nome) + ".tif");
                // Conversion progress, as a percentage, goes straight to the task's bar.
                await Formatos2d.GeoTiffAsync(this.arquivo, tif, this.epsg, this.lim, new Progress<int>(p => pt.Pct(p)), ct);
                return new List<ArquivoEnvio> { new ArquivoEnvio("base_file", tif) };
            }
        }

        private sealed class EnvioNuvem
        {
            public List<ArquivoEnvio> arquivos; public string laz;
            /// <summary>
            /// The files were assembled before, so preparing just hands back the same list.
            /// </summary>
            internal Task<List<ArquivoEnvio>> PrepararAsync(ProgressoTarefa pt, CancellationToken ct) => Task.FromResult(this.arquivos);
            internal async Task<string> ConferirAsync(GeoNodeEnvioClient cli, CancellationToken ct)
            {
                // Null from the portal means no cloud with this file name is in that folder, so
                // the upload may go ahead with no message.
                string existing = await cli.NuvemNaMesmaPastaAsync(laz, ct);
                if (existing == null) return null;
                string folder = GeoNodeEnvioClient.PastaDaNuvem(laz);
                // The returned text is the reason to stop. It suggests the folder name with "_2"
                // plus the original extension as a new file name.
                return $"Já existe no portal uma nuvem com o nome de arquivo \"{Path.GetFileNameWithoutExtension(laz)}\" " +
                       $"(\"{existing}\", pasta {folder}).\n\nEnviar esta substituiria os arquivos daquela nuvem. " +
                       $"Renomeie o arquivo (e o .rcs junto), por exemplo para {folder}_2{Path.GetExtension(laz)}, e envie de novo.";
            }
        }

        private sealed class EnvioPortal
        {
            /// <summary>
            /// Any check run before sending, such as EnvioNuvem.ConferirAsync. It returns a message
            /// to show, or null to continue.
            /// </summary>
            public Func<GeoNodeEnvioClient, CancellationToken, Task<string>> conferirAntes;
            public GeoNodeEnvioClient cliente; public ProgressoTarefa pt; public CancellationToken ct;
            public string execucao; public EnviarForm form; public UsuarioPortal usuario;
            internal Task<UsuarioPortal> ObterUsuarioAsync(CancellationToken c) => this.cliente.UsuarioAsync(c);
            internal Task<string> ConferirAntesAsync(CancellationToken c) => this.conferirAntes(this.cliente, c);
            /// <summary>
            /// Follows the portal execution by its id, sends each status text to the progress
            /// detail, and gets the created resource. It uses the stored ct, not a parameter.
            /// </summary>
            internal Task<RecursoCriado> AcompanharAsync() => this.cliente.AcompanharAsync(this.execucao, new Progress<string>(s => this.pt.Detalhe(s)), this.ct);
        }

        private sealed class EnvioArquivos
        {
            public long ultimoMostrado; public System.Diagnostics.Stopwatch sw;
            public List<ArquivoEnvio> arquivos; public Progress<(long bytes, long total)> prog;
            public RecursoCriado recurso; public List<string> palavras; public Comandos.EnvioPortal envio;
            /// <summary>
            /// Example: last shown at 0 and 500000 bytes sent gives no repaint; at 1048576 of
            /// 4194304 it shows 25%. Reaching the total always repaints.
            /// </summary>
            internal void MostrarProgresso((long bytes, long total) p)
            {
                // só repinta a cada 1 MiB ou no fim
                if (p.bytes - this.ultimoMostrado < 1048576 && p.bytes < p.total) return;
                this.ultimoMostrado = p.bytes;
                // Math.Max keeps the divisor at least 1 when the total is reported as 0.
                this.envio.pt.Pct((int)(100.0 * p.bytes / Math.Max(1, p.total)));
                this.envio.pt.Detalhe(DetalheEnvio(p.bytes, p.total, this.sw.Elapsed));
            }
            internal Task<string> EnviarAsync() => this.envio.cliente.EnviarAsync(this.arquivos, this.prog, this.envio.ct);
            /// <summary>
            /// Needs recurso to be set by the follow-up of the upload, since its Pk identifies the
            /// resource.
            /// </summary>
            internal Task GravarMetadadosAsync() => this.envio.cliente.MetadadosAsync(this.recurso.Pk, this.envio.form.Titulo, this.envio.form.Resumo, this.palavras, this.envio.ct);
            /// <summary>
            /// Passes group id 0 when no group was chosen in the form.
            /// </summary>
            internal Task<AcessoPortal> AjustarVisibilidadeAsync() => this.envio.cliente.VisibilidadeAsync(this.recurso.Pk, this.envio.form.Quem, this.envio.usuario.Pk, this.envio.form.GrupoEscolhido?.GrupoId ?? 0, this.envio.ct);
        }

        private sealed class BlocosFoto
        {
            public GeorefTransform georef; public Core.Api.DatasetGeoNode ds; public double alvoM;
            public ProgressoTarefa pt; public List<Bloco> plano; public string ns3d;
            public string parametros; public Entidades.AoiHelper.Aoi aoi; public string pastaAtlas;
            public Document doc; public Func<string, string> converterCaminho;
            /// <summary>
            /// Returns the zip and bbox of each part of block b that has a model. Parts the server
            /// reports as empty are left out, so the list can be empty. k is the block's zero-based
            /// index, shown as k+1.
            /// </summary>
            internal async Task<List<(string zip, Bbox recorte)>> BaixarPartesAsync(Bloco b, int k)
            {
                var r = new List<(string, Bbox)>();
                foreach (var p in b.Partes)
                {
                    string zip = p.Arquivo;
                    // A part with no Arquivo is not available locally and must be requested from
                    // the server.
                    if (zip == null)
                    {
                        // 2 tentativas por parte: o job pode se perder no meio do caminho;
                        // aí a parte é pedida de novo uma única vez.
                        int tentativa = 1;
                        while (true)
                        {
                            var swParte = Stopwatch.StartNew();
                            try
                            {
                                // Test hook: while TestePerderJob is above zero, each attempt uses
                                // up one and fails as a lost job, exercising the retry path.
                                if (TestePerderJob > 0)
                                {
                                    TestePerderJob--;
                                    throw new TrabalhoPerdidoException("simulado pelo teste (GM_TESTE_PERDER_JOB)");
                                }
                                var job = await PluginApp.Api.RecorteMeshAsync(PluginApp.MunicipioAtual, p.Recorte, "obj", "media", true,
                                    null, this.georef.Epsg, "maximo", this.ds.Pk, this.alvoM);
                                // Waits with CancellationToken.None, so this wait can't be
                                // cancelled by a token.
                                job = await PluginApp.Api.AguardarJobAsync(job.JobId,
                                    pt.Trilha($"bloco {k + 1} de {this.plano.Count}: servidor" + (tentativa > 1 ? " (2ª tentativa)" : "")),
                                    CancellationToken.None, 1500, VigiaJobMs);
                                // The zip is stored in the cache and registered with the
                                // parameters, so later runs can find it for the same cut.
                                zip = PluginApp.Cache.CaminhoPara(this.ns3d, "meshfoto", p.Recorte, ".zip");
                                await PluginApp.Api.BaixarAsync(job, zip);
                                PluginApp.Cache.Registrar(this.ns3d, zip, p.Recorte, "meshfoto", this.parametros);
                                break;
                            }
                            catch (InvalidOperationException ex)
                            when (ex.Message.IndexOf("nenhum tile", StringComparison.OrdinalIgnoreCase) >= 0 || ex.Message.IndexOf("nenhuma geometria", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // Errors saying there is no tile or no geometry mean the part has
                                // no model. It is logged and skipped instead of failing the block.
                                Diag.M($"Modelo3DFoto: bloco {k + 1} sem modelo em {p.Recorte}: {ex.Message}");
                                zip = null;
                                break;
                            }
                            catch (Exception ex) when (tentativa == 1 && Comandos.FalhaFotoRepetivel(ex))
                            {
                                Diag.M($"Modelo3DFoto: bloco {k + 1}/{this.plano.Count} ({b.I},{b.J}) parte {p.Recorte}: {OrigemFalhaFoto(ex)} falhou em {swParte.ElapsedMilliseconds} ms" +
                                       $" ({ex.GetType().Name}: {ex.Message}) -> pedindo o bloco de novo (2a tentativa)" + (FalhaFotoMemoria(ex) ? " daqui a 30 s (falta de memoria)" : ""));
                                // falta de memória: espera o servidor se recuperar antes de repetir
                                if (FalhaFotoMemoria(ex)) { pt.Detalhe($"bloco {k + 1} de {this.plano.Count}  ·  o servidor ficou sem memória, tentando de novo em 30 s"); await Task.Delay(30000); }
                                else pt.Detalhe($"bloco {k + 1} de {this.plano.Count}  ·  o servidor perdeu o trabalho, tentando de novo");
                            }
                            catch (Exception ex)
                            {
                                // A second failure, or one that can't be repeated, is logged with
                                // its source and elapsed time and then rethrown to the caller.
                                Diag.M($"Modelo3DFoto: bloco {k + 1}/{this.plano.Count} ({b.I},{b.J}) parte {p.Recorte}: {OrigemFalhaFoto(ex)} falhou na tentativa {tentativa} em {swParte.ElapsedMilliseconds} ms ({ex.GetType().Name}: {ex.Message})"); throw;
                            }
                            tentativa++;
                        }
                        if (zip == null) continue;
                    }
                    r.Add((zip, p.Recorte));
                }
                return r;
            }
        }

        private sealed class PoligonoBloco
        {
            public List<Point2d> poligono; public string chave; public Comandos.BlocosFoto blocos;
        }

        private sealed partial class PartesBlocoFoto
        {
            /// <summary>
            /// partes holds the output of BaixarPartesAsync for bloco, together with the polygon
            /// data of that block.
            /// </summary>
            public List<(string zip, Bbox recorte)> partes; public Bloco bloco; public Comandos.PoligonoBloco poligonoBloco;
        }
    }
}
