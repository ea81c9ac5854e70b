/*
 * Builds a 3D model of a drawn area from a support mesh and a dense point cloud, reusing cached
 * files before asking the server for anything. Cache lookups pick one of three paths: reuse a
 * cached pair that covers the whole area (cropped to the user's vertices), combine a partial
 * cached overlap with downloads of the missing rectangles, or download the whole box with mesh and
 * cloud in parallel. A colour grid built from the clouds colours the mesh pieces on a worker
 * thread, and batch insertion then runs on the main thread. The cloud blocks are attached next,
 * followed by zoom and the Realistic style. A single undo group spans insertion through the visual
 * style, and the finally block closes it if an exception cuts the run short.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        // Modelo 3D com nuvem: baixa malha de apoio e nuvem densa da área (reaproveitando o
        // cache), colore a malha pela nuvem e insere tudo no desenho.
        internal async Task<bool> Modelo3DNuvemExecutar(
            DatasetGeoNode ds, GalmeRen.VelbeLia.ZWCAD.Entidades.AoiHelper.Aoi aoi,
            string munNuvem, GeorefTransform georef)
        {
            // Malha de apoio e nuvem densa partem da MESMA área e da MESMA referência: as duas
            // camadas baixam em paralelo e são inseridas pelo mesmo georef.
            string ns3d = CacheNs(ds);
            // Projeto em 31982: o município da nuvem vem do local desenhado.
            if (georef.Epsg == 31982)
            {
                // Only EPSG 31982 projects look up the municipality at the drawn box; a null
                // result keeps the municipality passed in.
                string? munCorreto = await MunicipioNuvemNoLocal(aoi.Bbox, true, true);
                munNuvem = munCorreto ?? munNuvem;
            }

            Cronometro.Zerar();
            // Stage weights are 2+58+22+14+4 = 100, and the indices 0 to 4 match the pt.Etapa
            // calls below.
            var pt = ProgressoTarefa.Iniciar(
                "Modelo 3D + Nuvem",
                $"área de {aoi.Bbox.AreaHa:F2} ha  ·  malha de apoio + nuvem densa",
                Ed.WriteMessage,
                ("Preparando a área e o cache", 2), ("Servidor: malha de apoio + nuvem densa (em paralelo)", 58),
                ("Cor pela nuvem e inserção da malha", 22), ("Anexando a nuvem de pontos", 14),
                ("Ajustando a vista (Realista)", 4));
            // Interlocked.Increment gives each part its own number in the progress label even if
            // block callbacks overlap.
            int nTrM = 0, nTrN = 0; // partes pedidas por camada (rótulo do andamento)
            // The finally block reads this flag, so it must be true only between sending the undo
            // begin and the undo end.
            bool undoNpAberto = false; // qualquer saída depois da abertura fecha o Undo
            try
            {
            pt.Etapa(0);
            Ed.WriteMessage("\nMalha (superficie, sem cor)...");
            int epsg = georef.Epsg;
            // The invariant culture turns 1.0 into "1", so the mesh cache key is always
            // "det=g1-cinza" whatever the locale; the cloud key comes from munNuvem, so clouds
            // cached for another municipality do not match.
            string paramMalha = $"det=g{1.0.ToString(CultureInfo.InvariantCulture)}-cinza", paramNuvem = ParamNuvem(munNuvem);
            // Cropped and partial files go to a scratch folder under the cache root and are named
            // with the area key, keeping different areas apart.
            string tmp = Path.Combine(PluginApp.Cache.Raiz, "_recorte");
            string chave = ChaveAoi(aoi);

            // For each block, a cache hit returns the stored path with no request. Otherwise the
            // code submits a grey mesh job, waits for it, downloads it to its cache path and only
            // then registers it, so a later run finds the file under the same namespace, kind and
            // key.
            Func<Bbox, Task<List<string>>> baixarMalha = area0 =>
                BaixarEmBlocos("malha", area0, 4.5, async b =>
                {
                    string? hit = PluginApp.Cache.BuscarCobertura(ns3d, "mesh", b, paramMalha);
                    if (hit != null) return hit; // já em disco: zero rede
                    Job j = await PluginApp.Api.RecorteMeshAsync(PluginApp.MunicipioAtual, b, "dxf", "media",
                        /*comCor*/ false, null, epsg, "padrao", ds.Pk, 1.0, true, false);
                    j = await PluginApp.Api.AguardarJobAsync(j.JobId,
                        Progresso("Malha de apoio · parte " + Interlocked.Increment(ref nTrM).ToString()), CancellationToken.None, 1500, VigiaJobMs);
                    string dest = PluginApp.Cache.CaminhoPara(ns3d, "mesh", b, ".dxf");
                    await PluginApp.Api.BaixarAsync(j, dest);
                    PluginApp.Cache.Registrar(ns3d, dest, b, "mesh", paramMalha);
                    return dest;
                });
            // This mirrors the mesh downloader, but the job, the file name (through ComNuvem) and
            // the registered key all depend on the cloud municipality.
            Func<Bbox, Task<List<string>>> baixarNuvem = area0 =>
                BaixarEmBlocos("nuvem densa", area0, 5.0, async b =>
                {
                    string? hit = PluginApp.Cache.BuscarCobertura(ns3d, "nuvem", b, paramNuvem);
                    if (hit != null) return hit;
                    Job j = await PluginApp.Api.RecorteNuvemAsync(munNuvem, b, "laz", null, null, null, false, null);
                    j = await PluginApp.Api.AguardarJobAsync(j.JobId,
                        Progresso("Nuvem densa · parte " + Interlocked.Increment(ref nTrN).ToString()), CancellationToken.None, 1500, VigiaJobMs);
                    string dest = ComNuvem(PluginApp.Cache.CaminhoPara(ns3d, "nuvem", b, ".las"), munNuvem);
                    await BaixarNuvemAsync(j, dest);
                    PluginApp.Cache.Registrar(ns3d, dest, b, "nuvem", paramNuvem);
                    return dest;
                });

            // 1) Cobertura em disco que contém a caixa: recortada aos VÉRTICES do usuário.
                var par = PluginApp.Cache.BuscarParContida(ns3d, aoi.Bbox, "mesh", paramMalha, "nuvem", paramNuvem);
                // Antes do download de qualquer pedaço, reaproveita o que já está em disco.
                (string? mSob, string? nSob, Bbox? cob) = (null, null, null);
                List<Bbox>? resto = null;
                double cobFr = 0;
                // The overlap search runs only when no cached pair contains the whole box. resto
                // receives the parts of the box outside the cached coverage. For example, a
                // 100×100 box with 60×100 covered gives cobFr = 0.6, and Math.Max(1, …) prevents
                // division by zero for a degenerate box.
                if (par.malha == null)
                {
                    (mSob, nSob, cob) = PluginApp.Cache.BuscarMelhorParSobreposto(ns3d, aoi.Bbox, "mesh", paramMalha, "nuvem", paramNuvem);
                    if (cob != null) { resto = SubtrairRetangulo(aoi.Bbox, cob); cobFr = AreaSobreposta(cob, aoi.Bbox) / Math.Max(1, AreaBbox(aoi.Bbox)); }
                }

                List<string> dxfs, lass;
                // Full reuse needs both files; if a crop returns null, the uncropped cached file
                // is used instead.
                if (par.malha != null && par.nuvem != null)
                {
                    Ed.WriteMessage("\n  [reuso] recorte maior já baixado cobre a área — recortando os arquivos à sua geometria...");
                    string? mCrop = await RecortarDxfMeshFora(par.malha, aoi.VerticesMundo,
                        Path.Combine(tmp, $"mesh_{chave}.dxf"));
                    string? nCrop = await RecortarLasFora(par.nuvem, aoi.VerticesMundo,
                        ComNuvem(Path.Combine(tmp, $"nuvem_{chave}.las"), munNuvem));
                    dxfs = new List<string> { mCrop ?? par.malha };
                    lass = new List<string> { nCrop ?? par.nuvem };
                    Ed.WriteMessage($"\n  [reuso] malha {new FileInfo(dxfs[0]).Length / 1048576.0:F1} MB, nuvem {new FileInfo(lass[0]).Length / 1048576.0:F1} MB (já recortadas)");
                }
                else if (mSob != null && cob != null && cobFr >= 0.15 && resto!.Count <= 6)
                {
                    // Cobertura parcial em disco: reaproveita o que já existe e baixa só os pedaços
                    // que faltam. Sobras demais (>6) ou cobertura pequena (<15%) seguem no caminho comum.
                    Ed.WriteMessage($"\n  [híbrido] reaproveitando {cobFr * 100:F0}% do disco e baixando {resto!.Count} pedaço(s) faltante(s)...");
                    // The local overlap is cropped first, then each missing rectangle downloads
                    // mesh and cloud together and waits for both before cropping. A null crop
                    // simply leaves that piece out.
                    dxfs = new List<string>(); lass = new List<string>();
                    string? mCrop = await RecortarDxfMeshFora(mSob, aoi.VerticesMundo, Path.Combine(tmp, $"mesh_{chave}_loc.dxf"));
                    string? nCrop = await RecortarLasFora(nSob!, aoi.VerticesMundo, ComNuvem(Path.Combine(tmp, $"nuvem_{chave}_loc.las"), munNuvem));
                    if (mCrop != null) dxfs.Add(mCrop);
                    if (nCrop != null) lass.Add(nCrop);
                    // A single counter numbers both mesh and cloud crop files, so no two outputs
                    // for this area share a name.
                    int nr = 0;
                    foreach (Bbox parcial in resto)
                    {
                        pt.Etapa(1, "pedindo os pedaços que faltam ao servidor");
                        var trM = baixarMalha(parcial);
                        var trN = baixarNuvem(parcial);
                        await Task.WhenAll(trM, trN);
                        foreach (string pm in trM.Result)
                        {
                            // When the area is a plain rectangle, downloaded mesh pieces already
                            // fit it and skip cropping; cloud pieces are always cropped to the
                            // vertices.
                            string? mC = AoiRetangular(aoi.VerticesMundo, aoi.Bbox) ? pm
                                : await RecortarDxfMeshFora(pm, aoi.VerticesMundo,
                                    Path.Combine(tmp, $"mesh_{chave}_r{nr++}.dxf"));
                            if (mC != null) dxfs.Add(mC);
                        }
                        foreach (string pn in trN.Result)
                        {
                            string? nC = await RecortarLasFora(pn, aoi.VerticesMundo,
                                ComNuvem(Path.Combine(tmp, $"nuvem_{chave}_r{nr++}.las"), munNuvem));
                            if (nC != null) lass.Add(nC);
                        }
                    }
                    Ed.WriteMessage($"\n  [híbrido] montado: {dxfs.Count} malha(s) + {lass.Count} nuvem(ns)");
                }
                else
                {
                    // This path covers no cache reuse, too little coverage, or too many missing
                    // pieces; the whole box is downloaded.
                    pt.Etapa(1, "pedindo a malha e a nuvem ao servidor");
                    Ed.WriteMessage("\n  [etapa] baixando malha (cinza) e nuvem em paralelo...");
                    var tMesh = baixarMalha(aoi.Bbox);
                    var tNuv = baixarNuvem(aoi.Bbox);
                    await Task.WhenAll(tMesh, tNuv);
                    // Both tasks have completed after WhenAll, so reading Result here does not
                    // block.
                    dxfs = tMesh.Result; lass = tNuv.Result;
                }

            // Grade da cor da nuvem, montada fora do main thread.
            pt.Etapa(2, "montando a cor a partir da nuvem");
            Ed.WriteMessage("\n  [cor] montando a cor a partir da nuvem...");
            // The grid is built from every cloud file on the thread pool and then passed to
            // PrepararPecas3d to colour the mesh pieces.
            Entidades.ColoracaoNuvem.Grade gradeCor = await Task.Run(() =>
                GalmeRen.VelbeLia.ZWCAD.Entidades.ColoracaoNuvem.MontarGrade(lass, 0.75));

            // A malha colorida pela nuvem é o modelo principal: primeiro vai para o desenho.
            // A nuvem completa vem depois.
            Ed.WriteMessage($"\n  [etapa] inserindo {dxfs.Count} DXF(s) da malha...");
            // The size in MB (1048576 bytes) is used only in the report message.
            double mb = 0; foreach (var d in dxfs) mb += new FileInfo(d).Length / 1048576.0;
            // PRD: o parse dos DXFs vai para thread de trabalho; só o insert em lote segue no main thread.
            List<Peca3d> pecas = await Task.Run(() => PrepararPecas3d(dxfs, gradeCor, georef, tmp, chave));
            foreach (var p in pecas) foreach (string av in p.Avisos) Ed.WriteMessage(av);
            // Undo atômico: inserção, camadas e materiais formam um único undo.
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("._UNDO _BE ", true, false, false);
            // The flag is set immediately after the undo begin is sent, so any later exception
            // makes finally send the matching end.
            undoNpAberto = true;
            // A inserção em lote é re-agendada até terminar.
            var ins = new Insercao3d(pecas, georef, pt);
            // Each callback call either inserts another batch or advances the phase.
            // FinalizarModelo3D(0) runs on the call where the last batch finishes,
            // FinalizarModelo3D(1) runs on a later call, and only that later call returns a
            // non-null value.
            int faseNp = 0;
            await NoComando3d(() =>
            {
                if (faseNp == 1)
                {
                    FinalizarModelo3D(1);
                    return ins.Colorida;
                }
                if (!ins.Lote()) return null;
                faseNp = 1;
                // Coloured pieces get one material per cloud colour; when no colour materials are
                // created, the message reports per-vertex colour instead.
                if (ins.Colorida)
                {
                    // Cada objeto recebe o material da sua cor na nuvem.
                    var (nMat, nCor) = MaterialCores.Aplicar("Modelo 3D Georreferenciado");
                    Ed.WriteMessage($"\n  ✔ malha COLORIDA pela nuvem em \"Modelo 3D Georreferenciado\" ({mb:F0} MB, {(nCor > 0 ? $"{nCor} cor(es) em {nMat} objeto(s)" : "cor por vértice")}).");
                }
                else
                {
                    // A grey mesh is gathered from GEOM_MESH into the model layer and forced to
                    // grey 190.
                    int n = MalhaCamada.Consolidar("GEOM_MESH", "Modelo 3D Georreferenciado");
                    int cz = MaterialCores.ForcarCinza("Modelo 3D Georreferenciado", 190);
                    Ed.WriteMessage($"\n  malha cinza reunida em \"Modelo 3D Georreferenciado\" ({mb:F0} MB, {n} objeto(s), cinza em {cz})");
                }
                FinalizarModelo3D(0);
                return null;
            }, false);

            // A barra da anexação anda pela proporção de blocos convertidos.
            pt.Etapa(3, $"{lass.Count} bloco(s) de nuvem");
            Ed.WriteMessage($"\n  [etapa] anexando {lass.Count} bloco(s) de nuvem (.las)...");
            double mbLas = 0;
            // Progress uses integer division, so with 3 blocks it shows 0, 33 and 66. A true
            // return from AnexarNuvemAutoAsync stops the loop, which leaves the remaining blocks
            // unattached and uncounted in mbLas.
            for (int k = 0; k < lass.Count; k++)
            {
                mbLas += new FileInfo(lass[k]).Length / 1048576.0;
                pt.Pct(100 * k / Math.Max(1, lass.Count));
                pt.Detalhe($"bloco {k + 1} de {lass.Count}  ·  convertendo/anexando");
                if (await AnexarNuvemAutoAsync(lass[k], munNuvem, aoi.Bbox, false)) break;
            }
            // Zoom por último, na caixa da área.
            (double zx1, double zy1, _) = georef.MundoParaDesenho(aoi.Bbox.MinX, aoi.Bbox.MinY, 0);
            (double zx2, double zy2, _) = georef.MundoParaDesenho(aoi.Bbox.MaxX, aoi.Bbox.MaxY, 0);
            // The window corners are the box corners converted from world to drawing coordinates,
            // and the zoom is queued as a command string.
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(
                $"._ZOOM _W {XyTexto(zx1, zy1)} {XyTexto(zx2, zy2)} ", true, false, false);
            Ed.WriteMessage($"\n  nuvem densa ({mbLas:F0} MB em {lass.Count} bloco(s))");
            pt.Etapa(4);
            // O Realista entra DEPOIS dos blocos de nuvem.
            // VSMATERIALMODE=2: materiais visíveis no Realista.
            try { Application.SetSystemVariable("VSMATERIALMODE", (short)2); } catch { }
            EntrarNoRealista(true);
            // O undo só FECHA depois do Realista.
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("._UNDO _E ", true, false, false);
            // The flag is cleared so finally does not send a second undo end.
            undoNpAberto = false;
            Ed.WriteMessage(Cronometro.Resumo());

            // Mesh and cloud download in parallel, so the summed stage times can exceed 100%.
            Ed.WriteMessage("\n  (malha e nuvem baixam em paralelo: a soma das etapas pode passar de 100%)");
            Ed.WriteMessage("\nPronto. Malha para cortar e apoiar, nuvem para ler e desenhar.");
            Ed.WriteMessage("\n  ative o OSNAP de nuvem de pontos para desenhar sobre ela.\n");
            // Concluir runs only on the success path; the catch blocks call Falhar instead.
            pt.Concluir();
            return true;
            }
            catch (AoiForaDoLimiteException exB)
            {
                // An area over the server limit gets its own message; without windows, the error
                // is only logged.
                pt.Falhar("Área acima do limite do servidor");
                if (SemJanelas) Diag.M($"Modelo3DNuvem ERRO {exB}");
                else { AoiGrande(exB); }
            }
            catch (Exception ex)
            {
                // Other failures also point the user to the chosen model's pk, because both layers
                // are fetched from it.
                pt.Falhar(ex.Message);
                if (SemJanelas) Diag.M($"Modelo3DNuvem ERRO {ex}"); else Erro(ex);
                Ed.WriteMessage($"\n  A malha e a nuvem saem do modelo 3D escolhido (pk {ds.Pk}): " +
                    "confira se ele está publicado e visível para você no portal.\n");
            }
            finally
            {
                // The progress object is always disposed, and the null-conditional skips closing
                // the undo group when no document is active.
                pt.Dispose();
                if (undoNpAberto) Application.DocumentManager.MdiActiveDocument
                    ?.SendStringToExecute("._UNDO _E ", true, false, false);
            }
            // This line is reached only after one of the exceptions above has been caught.
            return false;
        }
    }
}
