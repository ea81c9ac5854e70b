/*
 * Builds a photorealistic 3D model of the area of interest in the active drawing, one grid block
 * at a time. PlanoFoto supplies the block plan, and a BlocosFoto instance downloads each block's
 * parts. PrepararBlocoFoto turns those parts into pieces on a worker thread, and InserirPecaFoto
 * inserts each piece through NoComando3d. Downloads are pipelined: the next block's task starts
 * before the current block is prepared, so network time overlaps with preparation and insertion.
 * All insertions sit inside one UNDO group, opened before the loop and closed in finally, and the
 * progress task reports three stages and accepts cancellation between blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.EditorInput;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

using BlocoGrade   = GalmeRen.VelbeLia.Core.Malha.PlanoBlocos.Bloco;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        // Modelo 3D fotorrealista da AOI, bloco a bloco: o proximo bloco e baixado enquanto o
        // atual e preparado e inserido no desenho; cancelar mantem o que ja entrou.
        private static async Task<bool> Modelo3DFotoAsync(GeorefTransform georef, DatasetGeoNode ds, double alvoM, AoiHelper.Aoi aoi)
        {
            var ns3d = CacheNs(ds);
            var parametros = ParametrosFoto(alvoM);
            Cronometro.Zerar();
            var plano = PlanoFoto(ds, aoi.Bbox, alvoM);
            // Blocks flagged Novo still have to come from the server, so the header notes any
            // others as already downloaded; for example, 10 blocks with 7 new adds "(3 já
            // baixado(s))".
            int novos = plano.Count(b => b.Novo);
            var pt = ProgressoTarefa.Iniciar(
                "Modelo 3D Fotorrealista",
                $"área de {aoi.Bbox.AreaHa:F2} ha  ·  {plano.Count} bloco(s) de até 1 ha"
                    + (novos >= plano.Count ? "" : $" ({plano.Count - novos} já baixado(s))"),
                Ed.WriteMessage,
                new[]
                {
                    ("Preparando a área e a vista", 2),
                    ("Blocos: servidor, fotos e inserção no AutoCAD", 94),
                    ("Agrupando o modelo", 4)
                });
            pt.PermitirCancelar("termina o bloco atual e mantém o que já entrou");
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Records whether UNDO _BE was sent, so finally sends the matching _E only in that
            // case.
            bool undoAberto = false;
            int feitos = 0;
            int faces = 0;
            int atlas = 0;
            string pastaAtlas = Path.Combine(OrtofotoFixa.PastaDestino(doc), "modelo3d");
            try
            {
                pt.Etapa(0, null);
                // An empty plan fails here, before any system variable, visual style or undo state
                // is touched.
                if (plano.Count == 0)
                {
                    pt.Falhar("A área não tem blocos");
                    return false;
                }
                string chave = "r" + ds.Pk.ToString() + "_" + ChaveAoi(aoi);
                // Rectangular areas pass null, and any other shape passes its world vertices to
                // PrepararBlocoFoto.
                var poligono = AoiRetangular(aoi.VerticesMundo, aoi.Bbox) ? null : aoi.VerticesMundo;
                MalhaTexturizada.AplicarSysvarsMalha();
                EntrarNoRealista(false);
                doc.SendStringToExecute("._VSMATERIALMODE 2 ", true, false, false);
                doc.SendStringToExecute("._UNDO _BE ", true, false, false);
                undoAberto = true;
                pt.Etapa(1, $"bloco 1 de {plano.Count}");

                // Bound once to a BlocosFoto that carries the shared state, so each call needs
                // only the block and its index.
                Func<BlocoGrade, int, Task<List<(string, Bbox)>>> baixar =
                    new BlocosFoto { georef = georef, ds = ds, alvoM = alvoM, pt = pt, plano = plano, ns3d = ns3d, parametros = parametros }.BaixarPartesAsync;

                var total = Stopwatch.StartNew();
                double msNovos = 0d;
                double msCache = 0d;
                int nNovos = 0;
                int nCache = 0;
                Exception falha = null;
                // Starts the first download before the loop; each iteration awaits the pending
                // task and then starts the following one.
                Task<List<(string, Bbox)>> proximo = baixar(plano[0], 0);
                for (int i = 0; i < plano.Count; i++)
                {
                    var sw = Stopwatch.StartNew();
                    List<(string, Bbox)> partes;
                    try
                    {
                        // A download error is kept in falha and ends the loop instead of reaching
                        // the outer catch, so inserted blocks stay and the partial summary below
                        // reports it.
                        partes = await proximo;
                    }
                    catch (Exception ex)
                    {
                        falha = ex;
                        break;
                    }
                    proximo = null;
                    // Cancellation is checked after the block arrives but before the next download
                    // starts, so no further requests go out and this block is not inserted.
                    if (pt.Cancelado)
                        break;
                    if (i + 1 < plano.Count)
                        proximo = baixar(plano[i + 1], i + 1);

                    var bloco = plano[i];
                    // Preparation runs on the thread pool while the next download proceeds, and
                    // insertion then goes through NoComando3d with a fresh pos for each piece.
                    var preparadas = await Task.Run(() => PrepararBlocoFoto(georef, partes, bloco, chave, poligono, pastaAtlas));
                    foreach (var prep in preparadas)
                    {
                        int pos = 0;
                        await NoComando3d(() => InserirPecaFoto(doc, prep, ref pos), false);
                        faces += prep.Faces;
                        atlas += prep.Atlas.Count;
                    }

                    feitos++;
                    if (bloco.Novo)
                    {
                        msNovos += sw.Elapsed.TotalMilliseconds;
                        nNovos++;
                    }
                    else
                    {
                        msCache += sw.Elapsed.TotalMilliseconds;
                        nCache++;
                    }
                    // Remaining time uses separate averages for new and cached blocks, defaulting
                    // to 35 s and 5 s until one of each kind is timed; for example, 3 new blocks
                    // at a 30000 ms average plus 4 cached blocks with none timed gives 3×30000 +
                    // 4×5000 = 110000 ms.
                    int restNovos = plano.Skip(i + 1).Count(b => b.Novo);
                    int restCache = plano.Count - i - 1 - restNovos;
                    double restamMs = restNovos * (nNovos > 0 ? msNovos / nNovos : 35000d)
                                    + restCache * (nCache > 0 ? msCache / nCache : 5000d);
                    // Integer division: 3 of 8 blocks shows 37.
                    pt.Pct(100 * feitos / plano.Count);
                    pt.Detalhe(i + 1 >= plano.Count
                        ? $"{plano.Count} bloco(s)  ·  {faces:N0} faces"
                        : $"bloco {i + 2} de {plano.Count}  ·  {faces:N0} faces no desenho  ·  restam ≈ {ProgressoTarefa.Fmt(restamMs)}");
                    Diag.M($"Modelo3DFoto: bloco {i + 1}/{plano.Count} ({bloco.I},{bloco.J}) {(bloco.Novo ? "servidor" : "cache")} {sw.ElapsedMilliseconds} ms, {faces} faces ate aqui");
                    // A positive TesteCancelarAposBlocos cancels after that many blocks, which
                    // drives the same cancel path as the user.
                    if (TesteCancelarAposBlocos > 0 && feitos >= TesteCancelarAposBlocos)
                        pt.Cancelar();
                    if (pt.Cancelado)
                        break;
                }

                pt.Etapa(2, null);
                if (feitos > 0)
                {
                    try
                    {
                        // Sets bit 1 of PICKSTYLE while keeping the other bits, and only after at
                        // least one block was inserted; any failure is ignored.
                        Application.SetSystemVariable("PICKSTYLE", (short)(Convert.ToInt16(Application.GetSystemVariable("PICKSTYLE")) | 1));
                    }
                    catch
                    {
                    }
                }
                string resumo = $"{faces:N0} faces com a foto do modelo em {feitos} de {plano.Count} bloco(s) ({atlas} atlas em {pastaAtlas})";
                Ed.WriteMessage(Cronometro.Resumo());
                if (falha != null)
                {
                    // feitos equals the index of the failing block, and Math.Min keeps that index
                    // inside the plan.
                    var s = plano[Math.Min(feitos, plano.Count - 1)];
                    Diag.M($"Modelo3DFoto ERRO no bloco {feitos + 1}/{plano.Count} ({s.I},{s.J}) {(s.Novo ? "servidor" : "cache")}, {OrigemFalhaFoto(falha)}, {total.ElapsedMilliseconds} ms desde o inicio, {feitos} bloco(s) e {faces} faces no desenho: {falha}");
                    Ed.WriteMessage($"\n  ⚠ Modelo 3D FOTORREALISTA parcial: {resumo}. O bloco {feitos + 1} falhou: {falha.Message}");
                    pt.Falhar($"Parou no bloco {feitos + 1} de {plano.Count}: {falha.Message} (o que entrou ficou no desenho)");
                    // A failed or cancelled run still reports success when at least one block
                    // reached the drawing.
                    return feitos > 0;
                }
                if (pt.Cancelado)
                {
                    Diag.M($"Modelo3DFoto: CANCELADO pelo usuario depois do bloco {feitos}/{plano.Count}, {total.ElapsedMilliseconds} ms desde o inicio, {faces} faces no desenho");
                    Ed.WriteMessage("\n  ✖ Modelo 3D FOTORREALISTA cancelado: ficou " + resumo + ".");
                    pt.Concluir($"Cancelado: {feitos} de {plano.Count} bloco(s) no desenho");
                    return feitos > 0;
                }
                Ed.WriteMessage($"\n  ✔ Modelo 3D FOTORREALISTA: {resumo}, em {ProgressoTarefa.Fmt(total.Elapsed.TotalMilliseconds)}.");
                pt.Concluir(null);
                return true;
            }
            catch (AoiForaDoLimiteException ex)
            {
                pt.Falhar("Área acima do limite do servidor");
                Diag.M("Modelo3DFoto ERRO " + ex?.ToString());
                if (!SemJanelas)
                    AoiGrande(ex);
            }
            catch (Exception ex)
            {
                pt.Falhar(ex.Message);
                Diag.M($"Modelo3DFoto ERRO no bloco {feitos + 1}, {OrigemFalhaFoto(ex)}, {feitos} bloco(s) e {faces} faces no desenho: {ex}");
                if (!SemJanelas)
                    Erro(ex);
            }
            finally
            {
                // Runs on every exit path, so the undo group is always closed once opened, and the
                // progress task is always disposed.
                if (undoAberto)
                    doc.SendStringToExecute("._UNDO _E ", true, false, false);
                pt.Dispose();
            }
            // Reached only after a caught exception; returns true if any block was inserted before
            // it.
            return feitos > 0;
        }
    }
}
