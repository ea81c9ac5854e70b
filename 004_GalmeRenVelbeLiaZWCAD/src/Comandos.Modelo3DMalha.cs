using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Config;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Malha;
using GalmeRen.VelbeLia.Core.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Arc = Autodesk.AutoCAD.DatabaseServices.Arc;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;
using DBPoint = Autodesk.AutoCAD.DatabaseServices.DBPoint;
using Matrix3d = Autodesk.AutoCAD.Geometry.Matrix3d;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    // ─────────────────── Modelo 3D (malha) — encomendar (assíncrono) ────────────────────────────

    private async Task<bool> Modelo3DCore(GeorefTransform georef, string detalhe, DatasetGeoNode ds, double alvoM,
        string? munNuvem, AoiHelper.Aoi aoi)
    {
        // In photo detail mode with tileset texture enabled, the model comes from the photo path
        // and none of the cache or colour steps below run.
        if (detalhe == "foto" && CadInfo.TexturaDoTileset)
            return await Modelo3DFotoAsync(georef, ds, alvoM, aoi);

        var ns3d = CacheNs(ds);
        Cronometro.Zerar();
        // The weights of the five stages add up to 98; the server stage takes the largest share
        // because it includes both the mesh and the colour cloud.
        using var pt = ProgressoTarefa.Iniciar("Modelo 3D",
            $"área de {aoi.Bbox.AreaHa:F2} ha  ·  malha colorida pela nuvem",
            msg => Ed.WriteMessage(msg),
            ("Preparando a área e o cache", 2),
            ("Servidor: malha 3D + nuvem de cor (em paralelo)", 66),
            ("Colorindo a malha e inserindo no AutoCAD", 22),
            ("Materiais, agrupamento e camada", 6),
            ("Ajustando a vista (Realista)", 2));
        try
        {
            pt.Etapa(0);

            int nHitM = 0; bool parcialM = false;
            var fonteCor = "servidor";

            // ── parâmetros da malha (fixos) ──
            var parametros = $"det=r{alvoM.ToString("0.00", CultureInfo.InvariantCulture)}{(munNuvem == null ? "-cor" : "")}";

            // ── reaproveitamento + "híbrido" ──
            int nTrM = 0, nTrN = 0;
            Func<Bbox, Task<string>> baixarBloco = async b =>
            {
                // ObterMalha only reads the cache: a block it lacks is cut on the server and kept there.
                if (PluginApp.Cache.BuscarContida(ns3d, "mesh", b, parametros) == null)
                    return PluginApp.Cache.GuardarMesh(ns3d, b, await PluginApp.Api.ObterMalhaAsync(ds, b, detalhe, alvoM, null, null), parametros);
                var (bc, _) = await PluginApp.Cache.ObterMalha(ns3d, new AoiBbox(b.MinX, b.MinY, b.MaxX, b.MaxY), alvoM, parametros);
                return bc;
            };

            var tilesMesmaQ = PluginApp.Cache.TilesSobrepostos(ns3d, "mesh", aoi.Bbox, parametros);
            // Fallback set: tiles of any "det=r" quality, used only when no tile matches the exact
            // parameter string.
            var tilesQualquer = PluginApp.Cache.TilesSobrepostos(ns3d, "mesh", aoi.Bbox, null, s => s.StartsWith("det=r", StringComparison.Ordinal));
            Ed.WriteMessage($"\n  [cache] ns=\"{ns3d}\" · param=\"{parametros}\" · tiles de malha que tocam a AOI: {tilesMesmaQ.Count} (mesma qualidade) / {tilesQualquer.Count} (qualquer qualidade).");
            var tilesReuso = tilesMesmaQ.Count > 0 ? tilesMesmaQ : tilesQualquer;
            var tmpReuso = Path.Combine(PluginApp.Cache.Raiz, "_recorte");
            // If the clip folder cannot be created, later clips fail, and the affected areas are
            // requested from the server.
            try { Directory.CreateDirectory(tmpReuso); } catch { }
            var chaveAoi = ChaveAoi(aoi);
            var baixar3d = new Baixar3D { contexto = new ContextoBaixar3D { comandos = this, aoi = aoi, ns3d = ns3d }, baixarBloco = baixarBloco, tmpReuso = tmpReuso, chaveAoi = chaveAoi };
            // "Híbrido" cobertura-exata: começa a pedir a AOI INTEIRA ao servidor e vai RETIRANDO os tiles do disco
            // (no grid da malha) — o servidor recorta exatamente e todo byte baixado é da AOI. Só baixa de fora o que faltar.
            var faltam = new List<Bbox> { aoi.Bbox };
            var reaproveitados = new List<KeyValuePair<string, Bbox>>();
            // Each cached tile that overlaps what is still missing is cut out of the missing list;
            // what remains are the pieces the disk does not cover. A tile that touches nothing
            // already subtracted is skipped, so it is never clipped below.
            foreach (var kv in tilesReuso)
            {
                var novos = new List<Bbox>();
                bool tocou = false;
                foreach (var f0 in faltam)
                {
                    if (BoxsSobrepoem(f0, kv.Value)) { tocou = true; novos.AddRange(SubtrairRetangulo(f0, kv.Value)); }
                    else novos.Add(f0);
                }
                // faltam is replaced only when the tile overlapped, which keeps tiles that add no
                // coverage out of reaproveitados.
                if (tocou) { reaproveitados.Add(kv); faltam = novos; }
                if (faltam.Count == 0) break;
            }
            var dxfs = new List<string>();
            int ri = 0;
            int nReuso = 0;
            for (int qeI = 0; qeI < reaproveitados.Count; qeI++)
            {
                var kvE = reaproveitados[qeI];
                string? qeE = null;
                try
                {
                    long szE = 0; try { szE = new FileInfo(kvE.Key).Length; } catch { }
                    // Only files between 1 byte and 120 MB are clipped locally; an empty,
                    // unreadable or larger file falls through to the server request below.
                    if (szE > 0 && szE <= 120L << 20)
                        qeE = await RecortarDxfMeshFora(kvE.Key, aoi.VerticesMundo, Path.Combine(tmpReuso, $"mesh_{chaveAoi}_L{ri++}.dxf"));
                }
                catch { qeE = null; }
                // A successful local clip counts as reuse; otherwise the part of the AOI this tile
                // would have supplied goes back into faltam so the server covers it instead.
                if (qeE != null) { dxfs.Add(qeE); nReuso++; continue; }
                // ✂ recorte exato da AOI: o pedaço DENTRO da área escolhida — não o mosaico inteiro do servidor
                var qiW = InterBbox(aoi.Bbox, kvE.Value);
                if (qiW != null) faltam.Add(qiW);
            }
            if (nReuso > 0) Ed.WriteMessage($"\n  [reuso] {nReuso} recorte(s) local(is) aproveitado(s) do disco (sem servidor).");

            // ── o que falta: servidor (só os pedaços que o disco não cobriu) ──
            pt.Etapa(1, "pedindo a malha e a nuvem de cor ao servidor");
            // Starts as an already-completed empty list so the await further down works whether or
            // not anything had to be downloaded.
            var tilesCor = System.Threading.Tasks.Task.FromResult(new List<string>());
            if (faltam.Count > 0)
            {
                if (nReuso > 0) Ed.WriteMessage($"\n  [híbrido] baixando {faltam.Count} pedaço(s) que faltam...");
                // The download is started here but awaited only after the colour step, so the mesh
                // request and the colour work run concurrently. A copy of faltam is passed because
                // later code may add to the list.
                tilesCor = baixar3d.BaixarMalhaEmPedacos(new List<Bbox>(faltam));
            }
            // parcialM tells the summary whether anything beyond the disk reuse was requested.
            nHitM = nReuso; parcialM = faltam.Count > 0;

            // Catálogo de cor do plugin ao lado da nuvem; nas próximas vezes a cor é local (sem baixar/ler nuvem); faltando, baixa SÓ do que falta.
            var paramNuvem = ParamNuvem(munNuvem);
            Func<Bbox, Task<string>> baixarNuvemCor = async b =>
            {
                // Same for the colour cloud: a block the cache lacks is cut on the server and kept there.
                if (PluginApp.Cache.BuscarContida(ns3d, "nuvem", b, paramNuvem) == null)
                {
                    Job j = await PluginApp.Api.RecorteNuvemAsync(munNuvem, b, "laz");
                    j = await PluginApp.Api.AguardarJobAsync(j.JobId, null, System.Threading.CancellationToken.None, 1500, VigiaJobMs);
                    string dest = ComNuvem(PluginApp.Cache.CaminhoPara(ns3d, "nuvem", b, ".las"), munNuvem);
                    await BaixarNuvemAsync(j, dest);
                    PluginApp.Cache.Registrar(ns3d, dest, b, "nuvem", paramNuvem);
                }
                var (bc, _) = await PluginApp.Cache.ObterNuvem(ns3d, new AoiBbox(b.MinX, b.MinY, b.MaxX, b.MaxY), paramNuvem);
                return bc;
            };
            int corSeq = 0;
            baixar3d.paramNuvem = paramNuvem; baixar3d.baixarNuvemCor = baixarNuvemCor;
            var dirCor = Path.Combine(PluginApp.Cache.Raiz, ns3d, "cor");
            var pathCat = Path.Combine(dirCor, "catalogo.colcat");
            var pathCob = pathCat + ".cov";     // cobertura: o que o catálogo já cobre
            ColoracaoNuvem.Grade? gradeCor = null;
            try
            {
                // Catálogo local ÚNICO: 1) ler o que já temos (sem rede); 2) o que NÃO cobre, baixar/ler nuvem e juntar;
                // 3) salvar de volta ATUALIZADO. Na 2ª vez a cor vem 100% local (rapidez + sem recarregar o servidor);
                // só baixa a nuvem do que falta (ex.: estendeu a área).
                var gradeLocal = ColoracaoNuvem.CarregarCatalogo(pathCat);
                // Same subtraction as for the mesh: the coverage file lists the boxes the
                // catalogue already holds, and faltamCor ends up with what it does not.
                var cobertoTiles = LerCobertura(pathCob);
                var faltamCor = new List<Bbox> { aoi.Bbox };
                foreach (var tile in cobertoTiles)
                {
                    var novos = new List<Bbox>();
                    foreach (var f0 in faltamCor) { if (BoxsSobrepoem(f0, tile)) novos.AddRange(SubtrairRetangulo(f0, tile)); else novos.Add(f0); }
                    faltamCor = novos; if (faltamCor.Count == 0) break;
                }
                // The local catalogue is used alone only when it exists and covers the whole AOI;
                // partial coverage goes to the cloud branch when a coloured cloud is known.
                if (faltamCor.Count == 0 && gradeLocal != null)
                {
                    gradeCor = gradeLocal;
                    fonteCor = "catálogo local (sem nuvem)";
                    Ed.WriteMessage("\n  [cor] catálogo de cor local — sem baixar/ler nuvem.");
                }
                else if (munNuvem == null)
                {
                    // não há nuvem com cor para a área pedida: cor vem da textura.
                    fonteCor = "sem nuvem com cor no local";
                    gradeCor = null;
                    Ed.WriteMessage($"\n  ⚠ [cor] não há nuvem de pontos COM COR cobrindo esta área: a malha vem SEM a coloração pela nuvem (textura/realista). Veja GMNUVENS.");
                }
                else
                {
                    // With an existing catalogue only the uncovered pieces are read from the cloud
                    // and merged in; without one, a new grid is built from scratch.
                    fonteCor = gradeLocal != null ? "catálogo + nuvem do que faltava" : "nuvem (catálogo novo)";
                    Ed.WriteMessage(gradeLocal != null
                        ? $"\n  [cor] catálogo cobre parte; completando {faltamCor.Count} pedaço(s) pela nuvem..."
                        : "\n  [cor] montando o catálogo de cor a partir da nuvem...");
                    var dxfsCor = new List<string>();
                    var tarefasCor = new List<Task<List<string>>>();
                    foreach (var b in faltamCor) tarefasCor.Add(baixar3d.BaixarNuvemCorEmPedacos(b));
                    // All missing colour pieces are downloaded in parallel; Result below is read
                    // only after WhenAll, so it does not block.
                    await System.Threading.Tasks.Task.WhenAll(tarefasCor);
                    foreach (var tarefa in tarefasCor) dxfsCor.AddRange(tarefa.Result);
                    Ed.WriteMessage($"\n  [cor] {dxfsCor.Count} arquivo(s) de nuvem para a cor.");
                    if (dxfsCor.Count == 0) Ed.WriteMessage("\n  ⚠ [cor] a nuvem não veio (nenhum recorte): a malha fica com a cor da textura.");
                    var novaGrade = dxfsCor.Count > 0 ? ColoracaoNuvem.MontarGrade(dxfsCor, 0.75) : null;
                    if (novaGrade == null && dxfsCor.Count > 0) Ed.WriteMessage("\n  ⚠ [cor] a nuvem veio mas não rendeu grade de cor (sem RGB nos pontos?).");
                    // Mesclar updates gradeLocal itself, which then becomes the colour grid even
                    // when novaGrade is null.
                    if (gradeLocal == null) gradeCor = novaGrade;
                    else { ColoracaoNuvem.Mesclar(gradeLocal, novaGrade); gradeCor = gradeLocal; }
                    // SALVA O QUE JÁ TEMOS (antes da inserção).
                    if (novaGrade != null && gradeCor != null)
                        try { ColoracaoNuvem.SalvarCatalogo(gradeCor, pathCat); foreach (var b in faltamCor) cobertoTiles.Add(b); GravarCobertura(pathCob, cobertoTiles); Ed.WriteMessage($"\n  [cor] catálogo de cor atualizado no cache."); } catch { }
                    // The lists are dropped here, but the cloud clips stay on disk for the next
                    // run.
                    dxfsCor = null; tarefasCor = null; // libera o que sobrou; os recortes ficam no disco para a próxima vez
                }
            }
            catch (Exception ex) { gradeCor = null; fonteCor = "FALHOU: " + Resumo1(ex.Message); Ed.WriteMessage($"\n  ⚠ [cor] falha ao montar a cor pela nuvem: {ex.Message}"); Ed.WriteMessage("\n  ⚠ [cor] a malha vem com a cor da textura (sem a coloração pela nuvem)."); }
            // Waits for the mesh download started above and appends the server pieces after
            // the locally clipped ones.
            dxfs.AddRange(await tilesCor);
            // Returns false with nothing inserted when neither disk nor server produced a mesh
            // file.
            if (dxfs == null || dxfs.Count == 0)
            {
                Ed.WriteMessage("\n⚠ Nenhuma malha veio para esta área (nem do disco nem do servidor). Verifique se a AOI está dentro do limite do recurso e a qualidade escolhida.\n");
                pt.Falhar("Nenhuma malha veio para esta área");
                return false;
            }

            var tmp3d = Path.Combine(PluginApp.Cache.Raiz, "_recorte"); var chave3d = ChaveAoi(aoi);   // pasta dos recortes no disco (mesma do reuso acima)
            pt.Etapa(2); pt.Detalhe($"{dxfs.Count} peça(s)  ·  colorindo pela nuvem");
            // ✏️ A LEITURA E A PREPARAÇÃO DAS PEÇAS NÃO TOCAM NA INTERFACE (só a escrita abaixo toca) → roda fora do thread do
            //    AutoCAD. Quando termina, volta ao thread do AutoCAD para a inserção.
            var pecas3d = await System.Threading.Tasks.Task.Run(() => PrepararPecas3d(dxfs, gradeCor, georef, tmp3d, chave3d));
            foreach (var pc in pecas3d) foreach (var aviso in pc.Avisos) Ed.WriteMessage(aviso);

            // ── ajusta a vista ──
            var avisoV = MalhaTexturizada.AplicarSysvarsMalha(); Ed.WriteMessage($"\n  viewport ajustado: {avisoV}");

            EntrarNoRealista(false);

            var ins = new Insercao3d(pecas3d, georef, pt);
            var fase3d = 0;
            // ok is true only when the cloud colouring was actually applied; in either case the
            // model counts as built and the method returns true.
            var ok = await NoComando3d(new EtapasModelo3D { contexto = new ContextoModelo3D { pt = pt }, ins = ins }.AvancarInsercao, true);
            // Resumo: BAIXADA DO SERVIDOR, ou QUANTO veio do disco e se baixou o resto.
            string fonteLink = nHitM > 0
                ? (parcialM ? $"{nHitM} recorte(s) do disco + baixou o restante" : $"{nHitM} recorte(s) do disco (sem servidor)")
                : "baixada do servidor";
            Ed.WriteMessage($"\n════════════════════════════════════════\n  MALHA: {fonteLink}\n  COR  : {fonteCor}\n════════════════════════════════════════\n");
            Ed.WriteMessage(Cronometro.Resumo());
            Ed.WriteMessage(ok
                ? "\n✔ Modelo 3D pronto — COLORIDO PELA NUVEM. Para a cor densa com snap, use \"Modelo 3D + Nuvem\".\n"
                : "\n✔ Modelo 3D pronto — cor da TEXTURA (a coloração pela nuvem NÃO foi aplicada; veja as linhas [cor] acima).\n");
            pt.Concluir();
            return true;
        }
        catch (AoiForaDoLimiteException ex) { pt.Falhar("Área acima do limite do servidor"); if (SemJanelas) Diag.M("Modelo3D ERRO " + ex); else AoiGrande(ex); }
        catch (Exception ex) { pt.Falhar(ex.Message); if (SemJanelas) Diag.M("Modelo3D ERRO " + ex); else Erro(ex); }
        return false;
    }
}
