/*
 * Builds a 3D view of an area by combining a support mesh (DXF) with a dense point cloud (LAS). It
 * picks one of three ways to get the files: reuse a cached pair that fully contains the area, mix
 * a partly overlapping cached pair with downloads of the missing rectangles, or download
 * everything. It then builds a colour grid from the cloud, prepares and inserts the mesh pieces
 * inside an undo group, attaches the cloud blocks, zooms to the area and switches to a realistic
 * visual style. The EtapasModelo3DNuvem context holds the shared state, and its methods are passed
 * as delegates that run in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    /// <summary>
    /// Returns true only when every stage finishes. Any exception is reported and the method
    /// returns false.
    /// </summary>
    private async Task<bool> Modelo3DNuvemAsync(DatasetGeoNode ds, string munNuvem, GeorefTransform georef, AoiHelper.Aoi aoi)
    {
        // The later download, colour, piece and insertion steps are methods bound to this context
        // object, so its fields are filled in before those delegates run.
        EtapasModelo3DNuvem ctx = new EtapasModelo3DNuvem();
        ctx.comandos = this;
        ctx.ds = ds;
        ctx.munNuvem = munNuvem;
        ctx.georef = georef;
        ctx.ns3d = CacheNs(ctx.ds);
        // Only for EPSG 31982 is the cloud municipality looked up from the area's bbox. A null
        // lookup keeps the value that was passed in.
        if (ctx.georef.Epsg == 31982)
        {
            ctx.munNuvem = await MunicipioNuvemNoLocal(aoi.Bbox, true, true) ?? ctx.munNuvem;
        }

        Cronometro.Zerar();
        // The stage weights 2+58+22+14+4 add up to 100, and Etapa(0..4) below refers to these
        // entries by index.
        ProgressoTarefa progresso = ProgressoTarefa.Iniciar("Modelo 3D + Nuvem", $"área de {aoi.Bbox.AreaHa:F2} ha  ·  malha de apoio + nuvem densa", Ed.WriteMessage, new (string, int)[] { ("Preparando a área e o cache", 2), ("Servidor: malha de apoio + nuvem densa (em paralelo)", 58), ("Cor pela nuvem e inserção da malha", 22), ("Anexando a nuvem de pontos", 14), ("Ajustando a vista (Realista)", 4) });
        ctx.nTrM = 0;
        ctx.nTrN = 0;
        // Records that "UNDO BE" was sent without a matching "UNDO E", so the finally block can
        // close the group if an exception occurs in between.
        bool undoAberto = false;
        try
        {
            try
            {
                progresso.Etapa(0, null);
                Ed.WriteMessage("\nMalha (superficie, sem cor)...");
                ctx.epsg = ctx.georef.Epsg;
                double detalhe = 1.0;
                // With detalhe 1.0, invariant formatting gives "det=g1-cinza". This string and
                // paramNuvem form part of the cache lookup key.
                ctx.paramMalha = "det=g" + detalhe.ToString(CultureInfo.InvariantCulture) + "-cinza";
                ctx.paramNuvem = ParamNuvem(ctx.munNuvem);
                // Clipped files are written here, and their names are built from the area key.
                ctx.tmp = System.IO.Path.Combine(PluginApp.Cache.Raiz, "_recorte");
                ctx.chave = ChaveAoi(aoi);
                Func<Bbox, Task<List<string>>> baixarMalha = ctx.BaixarMalhaApoio;
                Func<Bbox, Task<List<string>>> baixarNuvem = ctx.BaixarNuvemDensa;
                // First looks for one cached mesh/cloud pair whose extent contains the whole bbox.
                var (meshContida, nuvemContida) = PluginApp.Cache.BuscarParContida(ctx.ns3d, aoi.Bbox, "mesh", ctx.paramMalha, "nuvem", ctx.paramNuvem);
                (string meshP, string nuvemP, Bbox cobertura) sobreposto = (null, null, null);
                List<Bbox> faltantes = null;
                double fracao = 0.0;
                // Overlap is searched only when no containing mesh exists. faltantes holds the
                // parts of the bbox outside the cached coverage. fracao is the overlapped area
                // divided by the bbox area, with a floor of 1.0 on the divisor. Example: a 100x100
                // bbox (10000) that overlaps 4000 gives 0.4.
                if (meshContida == null)
                {
                    sobreposto = PluginApp.Cache.BuscarMelhorParSobreposto(ctx.ns3d, aoi.Bbox, "mesh", ctx.paramMalha, "nuvem", ctx.paramNuvem);
                    if (sobreposto.cobertura != null)
                    {
                        faltantes = SubtrairRetangulo(aoi.Bbox, sobreposto.cobertura);
                        fracao = AreaSobreposta(sobreposto.cobertura, aoi.Bbox) / Math.Max(1.0, AreaBbox(aoi.Bbox));
                    }
                }

                // Both files must be contained. If only the mesh is contained, no overlap search
                // ran, so sobreposto.meshP stays null and the full download branch is taken.
                if (meshContida != null && nuvemContida != null)
                {
                    Ed.WriteMessage("\n  [reuso] recorte maior já baixado cobre a área — recortando os arquivos à sua geometria...");
                    string meshRecortada = await RecortarDxfMeshFora(meshContida, aoi.VerticesMundo, System.IO.Path.Combine(ctx.tmp, "mesh_" + ctx.chave + ".dxf"));
                    string nuvemRecortada = await RecortarLasFora(nuvemContida, aoi.VerticesMundo, ComNuvem(System.IO.Path.Combine(ctx.tmp, "nuvem_" + ctx.chave + ".las"), ctx.munNuvem));
                    // When a clip returns null, the containing cached file is used as it is.
                    ctx.dxfs = new List<string> { meshRecortada ?? meshContida };
                    ctx.lass = new List<string> { nuvemRecortada ?? nuvemContida };
                    Ed.WriteMessage($"\n  [reuso] malha {new System.IO.FileInfo(ctx.dxfs[0]).Length / 1048576.0:F1} MB, nuvem {new System.IO.FileInfo(ctx.lass[0]).Length / 1048576.0:F1} MB (já recortadas)");
                }
                else if (sobreposto.meshP != null && fracao >= 0.15 && faltantes != null && faltantes.Count <= 6)
                {
                    Ed.WriteMessage($"\n  [híbrido] reaproveitando {fracao * 100.0:F0}% do disco e baixando {faltantes.Count} pedaço(s) faltante(s)...");
                    ctx.dxfs = new List<string>();
                    ctx.lass = new List<string>();
                    string meshLocal = await RecortarDxfMeshFora(sobreposto.meshP, aoi.VerticesMundo, System.IO.Path.Combine(ctx.tmp, "mesh_" + ctx.chave + "_loc.dxf"));
                    string nuvemLocal = await RecortarLasFora(sobreposto.nuvemP, aoi.VerticesMundo, ComNuvem(System.IO.Path.Combine(ctx.tmp, "nuvem_" + ctx.chave + "_loc.las"), ctx.munNuvem));
                    if (meshLocal != null)
                    {
                        ctx.dxfs.Add(meshLocal);
                    }
                    if (nuvemLocal != null)
                    {
                        ctx.lass.Add(nuvemLocal);
                    }

                    // One counter is shared by mesh and cloud names, so every clipped piece gets a
                    // distinct file name.
                    int seq = 0;
                    foreach (Bbox pedaco in faltantes)
                    {
                        progresso.Etapa(1, "pedindo os pedaços que faltam ao servidor");
                        Task<List<string>> tarefaMalha = baixarMalha(pedaco);
                        Task<List<string>> tarefaNuvem = baixarNuvem(pedaco);
                        // The mesh and cloud for a piece download in parallel, but the pieces
                        // themselves are handled one after another.
                        await Task.WhenAll(tarefaMalha, tarefaNuvem);
                        foreach (string mesh in tarefaMalha.Result)
                        {
                            // For a rectangular area the downloaded mesh is kept without clipping,
                            // while clouds are always clipped. Null results are dropped.
                            string recortada = AoiRetangular(aoi.VerticesMundo, aoi.Bbox)
                                ? mesh
                                : await RecortarDxfMeshFora(mesh, aoi.VerticesMundo, System.IO.Path.Combine(ctx.tmp, $"mesh_{ctx.chave}_r{seq++}.dxf"));
                            if (recortada != null)
                            {
                                ctx.dxfs.Add(recortada);
                            }
                        }
                        foreach (string nuvem in tarefaNuvem.Result)
                        {
                            string recortada = await RecortarLasFora(nuvem, aoi.VerticesMundo, ComNuvem(System.IO.Path.Combine(ctx.tmp, $"nuvem_{ctx.chave}_r{seq++}.las"), ctx.munNuvem));
                            if (recortada != null)
                            {
                                ctx.lass.Add(recortada);
                            }
                        }
                    }

                    Ed.WriteMessage($"\n  [híbrido] montado: {ctx.dxfs.Count} malha(s) + {ctx.lass.Count} nuvem(ns)");
                }
                else
                {
                    // Fallback: the whole bbox is requested from the server, mesh and cloud in
                    // parallel.
                    progresso.Etapa(1, "pedindo a malha e a nuvem ao servidor");
                    Ed.WriteMessage("\n  [etapa] baixando malha (cinza) e nuvem em paralelo...");
                    Task<List<string>> tarefaMalha = baixarMalha(aoi.Bbox);
                    Task<List<string>> tarefaNuvem = baixarNuvem(aoi.Bbox);
                    await Task.WhenAll(tarefaMalha, tarefaNuvem);
                    ctx.dxfs = tarefaMalha.Result;
                    ctx.lass = tarefaNuvem.Result;
                }

                progresso.Etapa(2, "montando a cor a partir da nuvem");
                Ed.WriteMessage("\n  [cor] montando a cor a partir da nuvem...");
                // The colour grid is built on the thread pool, after all mesh and cloud lists are
                // final.
                ctx.gradeCor = await Task.Run<ColoracaoNuvem.Grade>(ctx.MontarGradeCor);
                Ed.WriteMessage($"\n  [etapa] inserindo {ctx.dxfs.Count} DXF(s) da malha...");
                ctx.mbMalha = 0.0;
                // Totals the mesh size in MB, at 1048576 bytes per MB.
                foreach (string dxf in ctx.dxfs)
                {
                    ctx.mbMalha += new System.IO.FileInfo(dxf).Length / 1048576.0;
                }

                // Pieces are prepared off the calling thread, and their warnings are printed
                // afterwards.
                List<Peca3d> pecas = await Task.Run<List<Peca3d>>(ctx.PrepararPecas);
                foreach (Peca3d peca in pecas)
                {
                    foreach (string aviso in peca.Avisos)
                    {
                        Ed.WriteMessage(aviso);
                    }
                }

                // The undo group opens just before insertion, so the inserted geometry can be
                // undone as one step.
                Application.DocumentManager.MdiActiveDocument.SendStringToExecute("._UNDO _BE ", true, false, false);
                undoAberto = true;
                ctx.ins = new Insercao3d(pecas, ctx.georef, progresso);
                ctx.faseNp = 0;
                // faseNp is reset to 0 before the insertion step runs inside the 3D command.
                await NoComando3d(ctx.AvancarInsercao, false);
                progresso.Etapa(3, ctx.lass.Count + " bloco(s) de nuvem");
                Ed.WriteMessage($"\n  [etapa] anexando {ctx.lass.Count} bloco(s) de nuvem (.las)...");
                double totalMb = 0.0;
                // Progress for block i is 100*i/count, so 4 blocks report 0, 25, 50, 75. The loop
                // stops once AnexarNuvemAutoAsync returns true, so totalMb counts only the blocks
                // reached, while the message still shows the full block count.
                for (int bloco = 0; bloco < ctx.lass.Count; bloco++)
                {
                    totalMb += new System.IO.FileInfo(ctx.lass[bloco]).Length / 1048576.0;
                    progresso.Pct(100 * bloco / Math.Max(1, ctx.lass.Count));
                    progresso.Detalhe($"bloco {bloco + 1} de {ctx.lass.Count}  ·  convertendo/anexando");
                    if (await AnexarNuvemAutoAsync(ctx.lass[bloco], ctx.munNuvem, aoi.Bbox, false))
                    {
                        break;
                    }
                }

                // The bbox corners are converted to drawing coordinates and Z is discarded, giving
                // the window for ZOOM.
                var (x1, y1, _) = ctx.georef.MundoParaDesenho(aoi.Bbox.MinX, aoi.Bbox.MinY, 0.0);
                var (x2, y2, _) = ctx.georef.MundoParaDesenho(aoi.Bbox.MaxX, aoi.Bbox.MaxY, 0.0);
                Application.DocumentManager.MdiActiveDocument.SendStringToExecute("._ZOOM _W " + XyTexto(x1, y1) + " " + XyTexto(x2, y2) + " ", true, false, false);
                Ed.WriteMessage($"\n  nuvem densa ({totalMb:F0} MB em {ctx.lass.Count} bloco(s))");
                progresso.Etapa(4, null);
                // A failure to set VSMATERIALMODE is ignored and does not abort the command.
                try
                {
                    Application.SetSystemVariable("VSMATERIALMODE", (short)2);
                }
                catch
                {
                }

                EntrarNoRealista(true);
                // Closes the undo group and clears the flag, so the finally block does not close
                // it a second time.
                Application.DocumentManager.MdiActiveDocument.SendStringToExecute("._UNDO _E ", true, false, false);
                undoAberto = false;
                Ed.WriteMessage(Cronometro.Resumo());
                Ed.WriteMessage("\n  (malha e nuvem baixam em paralelo: a soma das etapas pode passar de 100%)");
                Ed.WriteMessage("\nPronto. Malha para cortar e apoiar, nuvem para ler e desenhar.");
                Ed.WriteMessage("\n  ative o OSNAP de nuvem de pontos para desenhar sobre ela.\n");
                progresso.Concluir(null);
                return true;
            }
            catch (AoiForaDoLimiteException ex)
            {
                progresso.Falhar("Área acima do limite do servidor");
                if (SemJanelas)
                {
                    Diag.M("Modelo3DNuvem ERRO " + ex);
                }
                else
                {
                    AoiGrande(ex);
                }
            }
            catch (Exception ex)
            {
                progresso.Falhar(ex.Message);
                if (SemJanelas)
                {
                    Diag.M("Modelo3DNuvem ERRO " + ex);
                }
                else
                {
                    Erro(ex);
                }

                // Printed for every other failure, with the dataset pk so the user can check it on
                // the portal.
                Ed.WriteMessage("\n  A malha e a nuvem saem do modelo 3D escolhido (pk " + ctx.ds.Pk + "): confira se ele está publicado e visível para você no portal.\n");
            }
        }
        finally
        {
            // The progress display is disposed on every path, including success.
            progresso.Dispose();
            if (undoAberto)
            {
                // The null-conditional guards against there being no active document when the undo
                // group is closed after a failure.
                Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("._UNDO _E ", true, false, false);
            }
        }

        // Reached only after one of the catch blocks has handled an exception.
        return false;
    }
}
