/*
 * Builds a ground surface (TIN) from the point clouds attached to the drawing, and draws contour
 * lines from the current surface. SuperficieDaNuvemSolo first measures the cloud extent,
 * preferring clouds on the ground layer. It then tries three sources for ground points in order: a
 * ground grid held in a cached classification zip, a cached server ground LAS, and finally a
 * server job whose download it registers in the cache. It crops the points to the extent,
 * triangulates them with SuperficieTin and draws the result with SuperficieBuilder on
 * GEOM_SUPERFICIE. CurvasSuperficie reads triangles from SuperficieBuilder.Atual when that holds
 * any, otherwise from that layer, and draws labelled intermediate and master contours. The smaller
 * helpers gather DBPoint coordinates, report which clouds, meshes and implied selection the
 * drawing has, and turn the source choice into text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Bricscad.Windows;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Las;
using GalmeRen.VelbeLia.Core.Metodos;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

using BricscadColors = Teigha.Colors.Color;
using BricscadLineWeight = Teigha.DatabaseServices.LineWeight;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Stops with a message when no cloud is attached, and otherwise raises the grid spacing to
        /// at least 0.25 m. Every later step works on the bbox returned by ExtensaoNuvensAnexadas.
        /// </summary>
        private async Task SuperficieDaNuvemSolo(
            Bricscad.ApplicationServices.Document doc, string nome, double grade, double arestaMax)
        {
            var db = doc.Database;
            // The georeference is used only to decide whether a published cloud is searched before
            // the drawing's own cloud folder.
            var gt = LerGeoref();
            // Yields the union of the ground-layer clouds when at least one exists, otherwise the
            // union of all clouds. nSolo and nTotal only feed the message below.
            var area = ExtensaoNuvensAnexadas(db, out var nSolo, out var nTotal);
            if (area == null)
            {
                Ed.WriteMessage("\n⚠ Nenhuma nuvem de pontos anexada no desenho. " +
                                "Use \"Nuvem de Pontos\" (anexar ou classificar) antes de gerar a superfície.\n");
                return;
            }

            // Piso da grade, para não virar uma rede mais fina que o levantamento: abaixo do
            // espaçamento típico de LiDAR não acrescenta detalhe e apenas infla os pontos e os
            // triângulos.
            if (grade < 0.25)
                grade = 0.25;
            // When no cloud sits on the ground layer, the extent covers unclassified clouds and
            // the server is relied on to pick out the ground.
            Ed.WriteMessage(nSolo > 0
                ? $"\n[Superfície] área da nuvem de SOLO classificada ({nSolo} recorte(s)): {area.AreaHa:F2} ha"
                : $"\n[Superfície] área das nuvens anexadas ({nTotal}): {area.AreaHa:F2} ha — o servidor separa o solo.");
            Ed.WriteMessage($"\n  grade {grade:F2} m (cota mais baixa por célula) · aresta máx. {arestaMax:F1} m");
            // Stays null on the local and cached paths, so the Falhar and Dispose calls through ?.
            // only act once a server task has been created.
            ProgressoTarefa esc = null;
            try
            {
                // Parâmetros do cache: "v1" muda se a geração do produto mudar; "g" é a grade.
                var par = "solo=v1;g=" + grade.ToString("0.00", CultureInfo.InvariantCulture);
                // Caminho rápido, sem rede: a classificação já traz o solo em GRADE — rasteriza-se
                // local, para grades a partir de 0,5 m.
                if (grade >= 0.5)
                {
                    // Tried only when grid ≥ 0.5 m. Returns null when no matching classification
                    // is cached, and control then falls through to the cache lookup.
                    var soloLoc = SoloGradeDaClassificacao(area);
                    if (soloLoc != null)
                    {
                        var brutoS = RecorteLocal.LerLasXyz(soloLoc);
                        // Points outside the cloud extent are discarded, so the surface never goes
                        // past the bbox measured above.
                        brutoS.RemoveAll(p => p[0] < area.MinX || p[0] > area.MaxX
                                           || p[1] < area.MinY || p[1] > area.MaxY);
                        // Thins the points to one per grid cell. The earlier message names the
                        // lowest elevation in each cell as the one kept.
                        var gS = SuperficieTin.GradeMinima(brutoS, grade);
                        // A TIN needs at least three points. With fewer, this branch is skipped
                        // silently and the cache or server path is used instead.
                        if (gS.Count >= 3)
                        {
                            Ed.WriteMessage($"\n  ♻ solo da classificação já em disco: {brutoS.Count} pontos → {gS.Count} na grade de {grade:F2} m — sem servidor.");
                            Ed.WriteMessage("\n  triangulando...");
                            var tinLoc = SuperficieTin.Construir(gS, arestaMax);
                            // Both paths draw on GEOM_SUPERFICIE, the layer CurvasSuperficie reads
                            // back when no in-memory surface is active.
                            var rLoc = SuperficieBuilder.Desenhar(doc, tinLoc, "GEOM_SUPERFICIE");
                            MaterialCores.ForcarRenderizacao();
                            Ed.WriteMessage($"\n✔ Superfície \"{nome}\" (nuvem de solo, local): {rLoc.Pontos} pontos, " +
                                            $"{rLoc.Triangulos} triângulos — na camada GEOM_SUPERFICIE.\n" +
                                            "  Edite com \"Apagar Triângulo\"/\"Limpar Borda\" e gere \"Curvas de Nível\".\n");
                            return;
                        }
                    }
                }
                // The lookup key is the kind "solo", the area and par. Because par holds the grid
                // formatted as e.g. "0.50", a different spacing misses the cache.
                var caminho = PluginApp.Cache.BuscarContidaEmTodos("solo", area, par);
                if (caminho == null)
                {
                    // The network path is gated by Conferir. On refusal the method returns without
                    // a message of its own.
                    if (!Conferir()) return;
                    // Nuvem publicada que cobre a área (procurada só em EPSG 31982); senão a do
                    // desenho ou o município atual.
                    string local = gt.Epsg == 31982 ? await MunicipioNuvemNoLocal(area, true, false) : null;
                    // Folder precedence: the published cloud covering the area, then the folder of
                    // the drawing's cloud, then the current municipality.
                    string pasta = local ?? NuvemDoDesenho(doc)?.Pasta ?? PluginApp.MunicipioAtual;
                    if (string.IsNullOrEmpty(pasta))
                    {
                        Ed.WriteMessage("\n⚠ Nenhuma nuvem publicada cobre esta área.\n");
                        return;
                    }
                    Ed.WriteMessage("\n  pedindo ao servidor os pontos de solo em grade...");
                    // Stage weights 60 + 10 + 25 + 5 add up to 100. The Passo indices 0 to 3 below
                    // follow this same order.
                    esc = Tarefa("Superfície (TIN)", "pontos de solo no servidor → triangulação",
                        ("Servidor: pontos de solo", 60), ("Baixando pontos", 10),
                        ("Triangulando", 25), ("Desenhando superfície", 5));
                    Passo(0, "classificando e gradeando o solo");
                    // The server grids the ground points at the requested spacing.
                    // AguardarJobAsync then polls the job every 1500 ms, reports to the "Pontos de
                    // solo" progress, and cannot be cancelled.
                    var jd = await PluginApp.Api.DerivadoMdtAsync(pasta, area, grade, 1.0, "las_solo");
                    jd = await PluginApp.Api.AguardarJobAsync(jd.JobId,
                        Progresso("Pontos de solo"), CancellationToken.None,
                        1500, VigiaJobMs);
                    // The file is stored and registered under PluginApp.MunicipioAtual, whichever
                    // folder served the request.
                    caminho = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "solo", area, ".las");
                    Passo(1, null);
                    await PluginApp.Api.BaixarAsync(jd, caminho, CancellationToken.None);
                    // Registered only after the download has finished, so a later call with the
                    // same par finds it at the lookup above.
                    PluginApp.Cache.Registrar(PluginApp.MunicipioAtual, caminho, area, "solo", par);
                }
                else
                    Ed.WriteMessage("\n  ♻ pontos de solo reaproveitados do cache.");
                // The fresh and cached paths meet here. The server file is already gridded, so
                // GradeMinima is not applied again.
                var bruto = RecorteLocal.LerLasXyz(caminho);
                bruto.RemoveAll(p => p[0] < area.MinX || p[0] > area.MaxX
                                  || p[1] < area.MinY || p[1] > area.MaxY);
                // Fewer than three points cannot form a triangle.
                if (bruto.Count < 3)
                {
                    Ed.WriteMessage("\n⚠ O servidor não devolveu pontos de solo suficientes nesta área.\n");
                    return;
                }

                Ed.WriteMessage($"\n  {bruto.Count} pontos de solo — triangulando...");
                Passo(2, bruto.Count + " pontos de solo");
                var tin = SuperficieTin.Construir(bruto, arestaMax);
                Passo(3, null);
                var r = SuperficieBuilder.Desenhar(doc, tin, "GEOM_SUPERFICIE");
                MaterialCores.ForcarRenderizacao();
                Ed.WriteMessage($"\n✔ Superfície \"{nome}\" (nuvem de solo): {r.Pontos} pontos, " +
                                $"{r.Triangulos} triângulos — na camada GEOM_SUPERFICIE.\n" +
                                $"  Rede de arestas: {r.Arestas} triângulos desenhados.  SubDMesh criada: " +
                                $"{r.MeshVertices} vértices, {r.MeshFaces} faces.\n" +
                                "  Edite com \"Apagar Triângulo\"/\"Limpar Borda\" e gere \"Curvas de Nível\".\n");
            }
            catch (AoiForaDoLimiteException e)
            {
                // An area above the server limit gets its own message through AoiGrande instead of
                // the generic failure text.
                esc?.Falhar("Área acima do limite do servidor");
                AoiGrande(e);
            }
            catch (System.Exception e)
            {
                // Any other failure is reduced to a short summary by Resumo1, both for the task
                // and for the command line.
                esc?.Falhar(Resumo1(e.Message));
                Ed.WriteMessage("\n⚠ Falha ao construir a superfície: " + Resumo1(e.Message) + "\n");
            }
            finally { esc?.Dispose(); }
        }

        /// <summary>Caminho, em cache, do LAS de pontos de solo já em GRADE ("solo_grade.las" do
        /// zip da classificação, extraído para "nome_classes\") desta área — o que uma
        /// classificação traz sem rede. Null se não há classificação compatível.</summary>
        private static string SoloGradeDaClassificacao(Bbox area)
        {
            // Every exception, from the cache lookup or from zip and file I/O, ends in null so the
            // caller moves on to the server path.
            try
            {
                var a = area;
                // When both sides exceed 6 m, 2 m is trimmed from each edge. For example, 0..100 ×
                // 0..50 becomes 2..98 × 2..48, which lets a classification whose extent falls up
                // to 2 m short still match the containment search.
                if (area.MaxX - area.MinX > 6 && area.MaxY - area.MinY > 6)
                    a = new Bbox { MinX = area.MinX + 2, MinY = area.MinY + 2,
                                   MaxX = area.MaxX - 2, MaxY = area.MaxY - 2 };
                // Matched with the parameter pattern "classif=v1*" against every cached
                // classification zip.
                string zip = PluginApp.Cache.BuscarContidaEmTodos("classif", a, "classif=v1*");
                if (zip == null) return null;
                // The extraction folder sits next to the zip. For example, "x.zip" gives
                // "x_classes\solo_grade.las".
                string dir = Path.Combine(Path.GetDirectoryName(zip), Path.GetFileNameWithoutExtension(zip) + "_classes");
                string las = Path.Combine(dir, "solo_grade.las");
                // A copy extracted earlier is reused without opening the zip.
                if (File.Exists(las)) return las;
                if (File.Exists(zip))
                {
                    using (var z = ZipFile.OpenRead(zip))
                    {
                        var e = z.GetEntry("solo_grade.las");
                        // A classification zip without the ground grid entry yields null, with no
                        // folder created.
                        if (e == null) return null;
                        Directory.CreateDirectory(dir);
                        // FileMode.Create truncates any leftover file before the entry is copied
                        // in.
                        using (var s = e.Open()) using (var f = new FileStream(las, FileMode.Create, FileAccess.Write))
                            s.CopyTo(f);
                    }
                    // Checked again, so null is returned when the copy did not leave a file.
                    return File.Exists(las) ? las : null;
                }
            }
            catch { }
            return null;
        }

        // ---------- superfície (TIN ao vivo) -------------------------------------------------

        /// <summary>Extensão das nuvens anexadas. PRIORIZA as de SOLO classificado
        /// (camada pontos_solo). Só cai no total das nuvens se não houver nenhuma de solo
        /// no desenho.</summary>
        private static Bbox ExtensaoNuvensAnexadas(Database db, out int nSolo, out int nTotal)
        {
            // The outs are assigned before the try, so they hold counts even when the scan aborts.
            nSolo = 0; nTotal = 0;
            Bbox bSolo = null, bTodas = null;
            // Ground clouds are recognised only by this layer name, which is compared without
            // regard to case below.
            string camSolo = _camadasClasse["solo"];
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        // Anything EhEntidadeNuvem rejects is skipped, including null from the
                        // cast.
                        if (!EhEntidadeNuvem(ent, id)) continue;
                        Extents3d e;
                        // Entities whose extents throw are skipped and left out of the counts.
                        try { e = ent.GeometricExtents; } catch { continue; }
                        var b = new Bbox { MinX = e.MinPoint.X, MinY = e.MinPoint.Y,
                                           MaxX = e.MaxPoint.X, MaxY = e.MaxPoint.Y };
                        // Clouds that span 0.5 m or less in X or in Y are neither counted nor
                        // merged.
                        if (b.MaxX - b.MinX <= 0.5 || b.MaxY - b.MinY <= 0.5) continue;
                        nTotal++;
                        bTodas = UnirBbox(bTodas, b);
                        if (string.Equals(ent.Layer, camSolo, StringComparison.OrdinalIgnoreCase))
                        {
                            nSolo++;
                            bSolo = UnirBbox(bSolo, b);
                        }
                    }
                    tr.Commit();
                }
            }
            catch { }
            // A failure partway through still returns whatever was merged before it. When nothing
            // was found, the result is null.
            return bSolo ?? bTodas;
        }

        /// <summary>
        /// A null input acts as empty. For example, (0,0)-(10,5) joined with (8,-2)-(12,3) gives
        /// (0,-2)-(12,5).
        /// </summary>
        private static Bbox UnirBbox(Bbox a, Bbox b)
        {
            if (a == null) return b;
            if (b == null) return a;
            return new Bbox { MinX = Math.Min(a.MinX, b.MinX), MinY = Math.Min(a.MinY, b.MinY),
                              MaxX = Math.Max(a.MaxX, b.MaxX), MaxY = Math.Max(a.MaxY, b.MaxY) };
        }

        /// <summary>Pontos (X,Y,Z) para a superfície — todos os POINTs, ou os selecionados.</summary>
        private static List<double[]> ColetarPontos(Bricscad.ApplicationServices.Document doc,
            SuperficieForm.ModoPontos modo)
        {
            var pts = new List<double[]>();
            var db = doc.Database;

            ObjectId[] ids;
            if (modo == SuperficieForm.ModoPontos.Todos)
            {
                var lista = new List<ObjectId>();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                        if (tr.GetObject(id, OpenMode.ForRead) is DBPoint) lista.Add(id);
                    tr.Commit();
                }
                ids = lista.ToArray();
            }
            else
            {
                // DXF group code 0 filters by entity type, so only POINT entities can be picked.
                var filtro = new SelectionFilter(new[] { new TypedValue(0, "POINT") });
                var opts = new PromptSelectionOptions { MessageForAdding = "\nSelecione os pontos para a superfície: " };
                var r = Ed.GetSelection(opts, filtro);
                if (r.Status != PromptStatus.OK || r.Value == null) return pts;
                ids = r.Value.GetObjectIds();
            }

            // The positions are read in a second transaction over the collected ids, and the
            // DBPoint test is repeated.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                    if (tr.GetObject(id, OpenMode.ForRead) is DBPoint p)
                        pts.Add(new[] { p.Position.X, p.Position.Y, p.Position.Z });
                tr.Commit();
            }
            return pts;
        }

        /// <summary>
        /// Lista o que existe no desenho para indicar ao usuário, na hora, o que dá para
        /// gerar e o que falta: nuvem, malha e o que está selecionado.
        /// </summary>
        private static SuperficieForm.Recursos DetectarRecursosSuperficie(Bricscad.ApplicationServices.Document doc)
        {
            var r = new SuperficieForm.Recursos();
            var db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    string classe = "";
                    // Reading ObjectClass can throw. The class name then stays "" and only the
                    // managed type name is tested.
                    try { classe = id.ObjectClass != null ? id.ObjectClass.Name : ""; } catch { }
                    string tipo = ent.GetType().Name;
                    // A cloud is detected when "PointCloud" appears in either the managed type
                    // name or the runtime class name.
                    if (tipo.IndexOf("PointCloud", StringComparison.OrdinalIgnoreCase) >= 0
                        || classe.IndexOf("PointCloud", StringComparison.OrdinalIgnoreCase) >= 0)
                        r.TemNuvem = true;
                    // Malha de faces que se pode aproveitar como base de uma superfície: SubD,
                    // poliface ou polígono.
                    if (tipo.Contains("SubDMesh") || tipo.Contains("PolyFaceMesh")
                                                  || tipo.Contains("PolygonMesh"))
                    {
                        r.TemMalha = true;
                        // Incremented once per mesh entity, not once per face inside it.
                        r.FacesMalha++;
                        // A malha na camada GEOM_MESH tem preferência; senão, a camada da primeira.
                        if (ent.Layer == "GEOM_MESH") r.CamadaMalha = "GEOM_MESH";
                        else if (string.IsNullOrEmpty(r.CamadaMalha)) r.CamadaMalha = ent.Layer;
                    }
                }
                tr.Commit();
            }
            try
            {
                // Reads the pickfirst selection. Any failure leaves PontosSelecionados at its
                // default.
                var sel = Ed.SelectImplied();
                if (sel.Status == PromptStatus.OK && sel.Value != null)
                    r.PontosSelecionados = sel.Value.Count;
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Any value other than Pontos and NuvemSolo is reported as "modelo 3D".
        /// </summary>
        private static string TraduzFonte(SuperficieForm.Fonte f)
        {
            switch (f)
            {
                case SuperficieForm.Fonte.Pontos: return "pontos no desenho";
                case SuperficieForm.Fonte.NuvemSolo: return "nuvem de pontos (solo)";
                default: return "modelo 3D";
            }
        }

        // ---------- curvas de nível ------------------------------------------------------

        [CommandMethod("GMSUPCURVAS")]
        public void CurvasSuperficie()
        {
            try
            {
                // Nothing runs without a valid licence, and no message is written here.
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // Preferir o triângulo da memória se estiver ativo — é a superfície mais
                // atualizada (Apagar Triângulo / Limpar Borda já alteraram). Senão, pega do
                // desenho na camada GEOM_SUPERFICIE.
                List<double[][]> tris;
                // The in-memory surface is used only when it holds at least one triangle.
                if (SuperficieBuilder.Atual != null && SuperficieBuilder.Atual.Triangulos.Count > 0)
                    tris = SuperficieBuilder.Atual.ComoTriangulos();
                else
                    tris = ExtrairTriangulos(doc, "GEOM_SUPERFICIE");

                // An empty result from both sources ends the command before any prompt is shown.
                if (tris.Count == 0)
                {
                    Ed.WriteMessage("\n⚠ Não achei superfície na camada GEOM_SUPERFICIE. Rode \"Nova Superfície\" primeiro.\n");
                    return;
                }

                // Padrão: 0,20 m intermediárias + 1,00 m mestras.
                double intervalo = PedirDouble("\nIntervalo das curvas intermediárias <0.20>: ", 0.20);
                // Defaults are 0.20 m for intermediate and 1.00 m for master contours. Cancelling
                // either prompt keeps its default.
                double intervaloMestra = PedirDouble("\nIntervalo das curvas mestras <1.00>: ", 1.0);

                // Gerar returns intermediate curves in Menores and master curves in Maiores. Each
                // curve carries its points and its level.
                var res = SuperficieContornos.Gerar(tris, intervalo, intervaloMestra);

                // Escala dos rótulos: ~0,4% da diagonal da superfície (mínimo 0,3 m, máximo 3 m).
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                // The planimetric bbox of all triangle vertices is gathered to size the labels.
                foreach (var t in tris)
                    for (int k = 0; k < 3; k++)
                    {
                        if (t[k][0] < minX) minX = t[k][0];
                        if (t[k][0] > maxX) maxX = t[k][0];
                        if (t[k][1] < minY) minY = t[k][1];
                        if (t[k][1] > maxY) maxY = t[k][1];
                    }
                // Label height is diag/250 clamped to 0.3..3 m. For example, a 500 × 300 m surface
                // has a diagonal of about 583 m, giving 2.33 m, while a 50 m diagonal gives 0.2,
                // which is raised to 0.3.
                double diag = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY));
                double altTxt = Math.Max(0.3, Math.Min(3.0, diag / 250.0));

                int nMenores = 0, nMaiores = 0;
                // Cores DIFERENTES — dá para ver onde a intermediária passa pela mestra.
                var corIntermedia = BricscadColors.FromRgb(0, 255, 0);   // verde
                var corMestra = BricscadColors.FromRgb(255, 0, 255);     // magenta
                // The document is locked because the command writes layers and entities.
                using (doc.LockDocument())
                {
                    // The layers are created before the transaction that adds entities on them.
                    GarantirCamadaSup(doc.Database, "GEOM_MDT_CURVAS");
                    GarantirCamadaSup(doc.Database, "GEOM_MDT_CURVAS_MESTRA");
                    GarantirCamadaSup(doc.Database, "GEOM_MDT_CURVAS_TXT");
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var ms = (BlockTableRecord)tr.GetObject(
                            SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                        // Intermediates are drawn first, and the masters after them, so the
                        // masters land on top.
                        foreach (var c in res.Menores)
                        {
                            DesenharCurva(tr, ms, c, "GEOM_MDT_CURVAS", corIntermedia, BricscadLineWeight.ByLineWeightDefault);
                            RotularCurva(tr, ms, doc.Database, c, "GEOM_MDT_CURVAS_TXT", corIntermedia, altTxt);
                            nMenores++;
                        }
                        // Mestras desenhadas POR CIMA (depois), mais grossas.
                        foreach (var c in res.Maiores)
                        {
                            DesenharCurva(tr, ms, c, "GEOM_MDT_CURVAS_MESTRA", corMestra, BricscadLineWeight.LineWeight050);
                            // Master labels are 15% taller than intermediate ones.
                            RotularCurva(tr, ms, doc.Database, c, "GEOM_MDT_CURVAS_TXT", corMestra, altTxt * 1.15);
                            nMaiores++;
                        }
                        tr.Commit();
                    }
                }

                // A regen failure is ignored, since the entities are already committed.
                try { VistaHelper.Regen(doc.Editor); } catch { }
                Ed.WriteMessage($"\n✔ Curvas de nível: {nMaiores} mestras ({intervaloMestra:0.##} m) + " +
                                $"{nMenores} intermediárias ({intervalo:0.##} m) nas camadas GEOM_MDT_CURVAS_MESTRA e GEOM_MDT_CURVAS.\n");
            }
            catch (System.Exception ex)
            {
                Erro(ex);
            }
        }

        /// <summary>
        /// Tira o valor-padrão entre &lt;…&gt; do fim da pergunta da linha de comando; o
        /// valor-padrão continua valendo se o usuário só der Enter.
        /// </summary>
        private static string PromptPadrao(string msg)
        {
            // Removes the trailing "<...>" only when a colon and optional whitespace follow it at
            // the very end. For example, "\nIntervalo <0.20>: " becomes "\nIntervalo: ". The
            // default itself is passed through DefaultValue.
            return Regex.Replace(msg, @"\s*<[^<>]*>(?=:\s*$)", "");
        }

        private static double PedirDouble(string msg, double def)
        {
            // The prompt rejects negative and zero values, so an interval is always positive.
            var opt = new PromptDoubleOptions(PromptPadrao(msg))
            {
                AllowNegative = false,
                AllowZero = false,
                DefaultValue = def,
                UseDefaultValue = true
            };
            var r = Ed.GetDouble(opt);
            // Any status other than OK, such as a cancel, yields the default.
            return r.Status == PromptStatus.OK ? r.Value : def;
        }

        /// <summary>Desenha uma polyline 3D (curva de nível) no ModelSpace, com a camada, a cor e
        /// a espessura dadas.</summary>
        private static void DesenharCurva(Transaction tr, BlockTableRecord ms, SuperficieContornos.Curva c,
                                          string camada, BricscadColors cor, BricscadLineWeight lw)
        {
            var pts = new Point3dCollection();
            foreach (var p in c.Pontos)
                pts.Add(new Point3d(p[0], p[1], p[2]));

            // An open, simple 3D polyline. Each vertex keeps the Z given by the contour.
            var pl = new Polyline3d(Poly3dType.SimplePoly, pts, false);
            pl.Layer = camada;
            pl.Color = cor;
            pl.LineWeight = lw;
            ms.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }

        /// <summary>Desenha o rótulo (cota) de uma curva de nível, alinhando ao meio e ao longo da
        /// curva, na cor passada.</summary>
        private static void RotularCurva(Transaction tr, BlockTableRecord ms, Database db,
                                          SuperficieContornos.Curva c, string camada, BricscadColors cor,
                                          double h)
        {
            var pts = c.Pontos;
            // Curves with fewer than two points get no label.
            if (pts.Count < 2) return;

            // The length is measured in plan (XY only) along the polyline.
            double len = 0;
            for (int k = 1; k < pts.Count; k++)
            {
                double dx = pts[k][0] - pts[k - 1][0];
                double dy = pts[k][1] - pts[k - 1][1];
                len += Math.Sqrt(dx * dx + dy * dy);
            }
            // Curves shorter than four text heights are left without a label. For example, h = 0.5
            // needs at least 2 m.
            if (len < h * 4) return;

            // The angle comes from the neighbours of the middle vertex. With 5 points, mid = 2 and
            // the chord runs from pts[1] to pts[3]. With 2 points, mid = 1 and the chord runs from
            // pts[0] to pts[1].
            int mid = pts.Count / 2;
            var p1 = pts[Math.Max(0, mid - 1)];
            var p2 = pts[Math.Min(pts.Count - 1, mid + 1)];
            double angulo = Math.Atan2(p2[1] - p1[1], p2[0] - p1[0]);
            // Folding the angle into -90°..90° keeps the text from reading upside down.
            if (angulo > Math.PI / 2) angulo -= Math.PI;
            if (angulo < -Math.PI / 2) angulo += Math.PI;

            var pm = new Point3d(pts[mid][0], pts[mid][1], pts[mid][2]);
            DBText dt = new DBText();
            // Database defaults are applied first, so the settings below override them.
            dt.SetDatabaseDefaults(db);
            dt.TextString = Cota(c.Nivel);
            dt.Height = h;
            dt.Rotation = angulo;
            dt.Layer = camada;
            dt.Color = cor;
            dt.HorizontalMode = TextHorizontalMode.TextCenter;
            dt.VerticalMode = TextVerticalMode.TextVerticalMid;
            // With centred and middle alignment, AlignmentPoint places the text. AdjustAlignment
            // runs after the text is added to the database to recompute the final position.
            dt.AlignmentPoint = pm;
            ms.AppendEntity(dt);
            tr.AddNewlyCreatedDBObject(dt, true);
            dt.AdjustAlignment(db);
        }

        /// <summary>Cota como "843,00 m" — decimal com vírgula, em qualquer cultura.</summary>
        private static string Cota(double z)
        {
            // For example, 843 becomes "843,00 m". Formatting with the invariant culture and then
            // swapping '.' for ',' gives the same output in any culture.
            return z.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + " m";
        }
    }
}
