using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>Comandos do plugin: superfícies e curvas de nível.</summary>
    public partial class Comandos
    {
        // ---------- Nova Superfície do Município ----------

        /// <summary>Superfície construída a partir do solo da nuvem de pontos anexada: grade mínima
        /// (cota mais baixa por célula) e triangulação. Usa o solo já classificado em disco quando
        /// houver; senão, pede ao servidor os pontos de solo em grade.</summary>
        private async Task SuperficieDaNuvemSolo(Document doc, string nome, double grade, double arestaMax)
        {
            Database db = doc.Database;
            GalmeRen.VelbeLia.Core.Georef.GeorefTransform gr = LerGeoref();

            int nSolo, nTotal;
            Bbox area = ExtensaoNuvensAnexadas(db, out nSolo, out nTotal);
            if (area == null)
            { Ed.WriteMessage("\n⚠ Nenhuma nuvem de pontos anexada no desenho. " +
                "Use \"Nuvem de Pontos\" (anexar ou classificar) antes de gerar a superfície.\n"); return; }
            // Cell sizes below 0.25 m are raised to 0.25 m before anything, so the reported grid,
            // the cache key and the server request all use the clamped value.
            if (grade < 0.25) grade = 0.25;
            Ed.WriteMessage(nSolo > 0
                ? string.Format("\n[Superfície] área da nuvem de SOLO classificada ({0} recorte(s)): {1:F2} ha", nSolo, area.AreaHa)
                : string.Format("\n[Superfície] área das nuvens anexadas ({0}): {1:F2} ha — o servidor separa o solo.", nTotal, area.AreaHa));
            Ed.WriteMessage(string.Format("\n  grade {0:F2} m (cota mais baixa por célula) · aresta máx. {1:F1} m", grade, arestaMax));

            ProgressoTarefa esc = null;
            try
            {
                // The parameter string keys the cache entry; the grid is formatted with the
                // invariant culture so "0.50" matches across machine locales, e.g. grade 0.5 gives
                // "solo=v1;g=0.50".
                string par = "solo=v1;g=" + grade.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

                // (1) solo da classificação já em disco: a grade é feita localmente, sem servidor.
                if (grade >= 0.5)
                {
                    string soloLocal = SoloGradeDaClassificacao(area);
                    if (soloLocal != null)
                    {
                        List<double[]> pts = RecorteLocal.LerLasXyz(soloLocal);
                        // Points outside the cloud box are dropped before gridding because the
                        // classified file may cover a larger extent than the attached clouds.
                        pts.RemoveAll(p => p[0] < area.MinX || p[0] > area.MaxX || p[1] < area.MinY || p[1] > area.MaxY);
                        List<double[]> gradeL = SuperficieTin.GradeMinima(pts, grade);
                        // Fewer than three grid cells cannot form a triangle, so the local path is
                        // abandoned and the server path runs instead of reporting failure.
                        if (gradeL.Count >= 3)
                        {
                            Ed.WriteMessage(string.Format("\n  ♻ solo da classificação já em disco: {0} pontos → {1} na grade de {2:F2} m — sem servidor.", pts.Count, gradeL.Count, grade));
                            Ed.WriteMessage("\n  triangulando...");
                            SuperficieTin malhaL = SuperficieTin.Construir(gradeL, arestaMax);
                            SuperficieBuilder.Resultado rL = SuperficieBuilder.Desenhar(doc, malhaL, "GEOM_SUPERFICIE");
                            MaterialCores.ForcarRenderizacao();
                            Ed.WriteMessage(string.Format("\n✔ Superfície \"{0}\" (nuvem de solo, local): {1} pontos, {2} triângulos — na camada {3}.\n  Edite com \"Apagar Triângulo\"/\"Limpar Borda\" e gere \"Curvas de Nível\".\n",
                                nome, rL.Pontos, rL.Triangulos, "GEOM_SUPERFICIE"));
                            return;
                        }
                    }
                }

                // (2) sem grade local: reaproveita do cache ou pede ao servidor.
                string las = PluginApp.Cache.BuscarContidaEmTodos("solo", area, par);
                if (las == null)
                {
                    if (!Conferir()) return;
                    // The municipality lookup by location is only attempted when the drawing's
                    // georeference is EPSG 31982; any other code falls back to the drawing's cloud
                    // folder and then to the current municipality.
                    string mSolo = gr.Epsg == 31982 ? await MunicipioNuvemNoLocal(area, true, false) : null;
                    string municipioSolo = mSolo ?? NuvemDoDesenho(doc)?.Pasta ?? PluginApp.MunicipioAtual;
                    if (string.IsNullOrEmpty(municipioSolo)) { Ed.WriteMessage("\n⚠ Nenhuma nuvem publicada cobre esta área.\n"); return; }
                    Ed.WriteMessage("\n  pedindo ao servidor os pontos de solo em grade...");
                    // The step weights (60, 10, 25, 5) add to 100, and the Passo indexes 0 to 3
                    // below refer to these steps in this order.
                    esc = Tarefa("Superfície (TIN)", "pontos de solo no servidor → triangulação",
                        ("Servidor: pontos de solo", 60), ("Baixando pontos", 10),
                        ("Triangulando", 25), ("Desenhando superfície", 5));
                    Passo(0, "classificando e gradeando o solo");
                    Job job = await PluginApp.Api.DerivadoMdtAsync(municipioSolo, area, grade, 1.0, "las_solo");
                    job = await PluginApp.Api.AguardarJobAsync(job.JobId, Progresso("Pontos de solo"), CancellationToken.None, 1500, VigiaJobMs);
                    // The cache path and registration use the current municipality rather than
                    // municipioSolo, so a file fetched for another municipality is stored under
                    // the current one.
                    las = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "solo", area, ".las");
                    Passo(1);
                    await PluginApp.Api.BaixarAsync(job, las);
                    PluginApp.Cache.Registrar(PluginApp.MunicipioAtual, las, area, "solo", par);
                }
                else { Ed.WriteMessage("\n  ♻ pontos de solo reaproveitados do cache."); }

                List<double[]> pontos = RecorteLocal.LerLasXyz(las);
                pontos.RemoveAll(p => p[0] < area.MinX || p[0] > area.MaxX || p[1] < area.MinY || p[1] > area.MaxY);
                // On the server path fewer than three points ends the command with a message,
                // because a surface needs at least one triangle.
                if (pontos.Count < 3) { Ed.WriteMessage("\n⚠ O servidor não devolveu pontos de solo suficientes nesta área.\n"); return; }
                Ed.WriteMessage(string.Format("\n  {0} pontos de solo — triangulando...", pontos.Count));
                Passo(2, pontos.Count + " pontos de solo");
                SuperficieTin malha = SuperficieTin.Construir(pontos, arestaMax);
                Passo(3);
                SuperficieBuilder.Resultado r = SuperficieBuilder.Desenhar(doc, malha, "GEOM_SUPERFICIE");
                MaterialCores.ForcarRenderizacao();
                Ed.WriteMessage(string.Format("\n✔ Superfície \"{0}\" (nuvem de solo): {1} pontos, {2} triângulos — na camada {3}.\n  " +
                    "Rede de arestas: {4} triângulos desenhados.  SubDMesh criada: {5} vértices, {6} faces.\n" +
                    "  Edite com \"Apagar Triângulo\"/\"Limpar Borda\" e gere \"Curvas de Nível\".\n",
                    nome, r.Pontos, r.Triangulos, "GEOM_SUPERFICIE", r.Arestas, r.MeshVertices, r.MeshFaces));
            }
            catch (AoiForaDoLimiteException e) { esc?.Falhar("Área acima do limite do servidor"); AoiGrande(e); }
            catch (System.Exception e) { esc?.Falhar(Resumo1(e.Message)); Ed.WriteMessage("\n⚠ Falha ao construir a superfície: " + Resumo1(e.Message) + "\n"); }
            finally { esc?.Dispose(); }
        }

        /// <summary>Grade de solo já em disco: o membro solo_grade.las do derivado classificado
        /// em cache (extraído para a pasta "_classes" ao lado do zip).</summary>
        private static string SoloGradeDaClassificacao(Bbox area)
        {
            try
            {
                // Busca com folga de 2 m nas bordas quando a área é grande o bastante.
                Bbox folga = area;
                // The 2 m inset is only applied when both sides exceed 6 m, so the shrunk box
                // always keeps at least 2 m per side; e.g. a 10 × 8 m area is searched as 6 × 4 m,
                // which lets a classification zip whose extent stops slightly short of the cloud
                // edge still count as containing it.
                if (area.MaxX - area.MinX > 6.0 && area.MaxY - area.MinY > 6.0)
                    folga = new Bbox { MinX = area.MinX + 2.0, MinY = area.MinY + 2.0,
                                       MaxX = area.MaxX - 2.0, MaxY = area.MaxY - 2.0 };
                string zip = PluginApp.Cache.BuscarContidaEmTodos("classif", folga, "classif=v1*");
                if (zip == null) return null;
                string pasta = Path.Combine(Path.GetDirectoryName(zip),
                                            Path.GetFileNameWithoutExtension(zip) + "_classes");
                string destino = Path.Combine(pasta, "solo_grade.las");
                // An already extracted member is reused without reopening the zip, so a stale
                // solo_grade.las in the "_classes" folder wins over a newer zip with the same
                // name.
                if (File.Exists(destino)) return destino;
                if (!File.Exists(zip)) return null;
                using (System.IO.Compression.ZipArchive za = System.IO.Compression.ZipFile.OpenRead(zip))
                {
                    var entry = za.GetEntry("solo_grade.las");
                    if (entry == null) return null;
                    Directory.CreateDirectory(pasta);
                    using (Stream inp = entry.Open())
                    using (var outp = new FileStream(destino, FileMode.Create, FileAccess.Write))
                        inp.CopyTo(outp);
                }
                return File.Exists(destino) ? destino : null;
            }
            catch { return null; }
        }

        /// <summary>Detecta as entidades que já existem no modelo atual e devolve um resumo.</summary>
        private static SuperficieForm.Recursos DetectarRecursosSuperficie(Document doc)
        {
            var rec = new SuperficieForm.Recursos();
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    // ObjectClass access is wrapped because some entity classes can throw; the
                    // class name then stays empty and only the .NET type name is checked.
                    string cls = ""; try { cls = id.ObjectClass != null ? id.ObjectClass.Name : ""; } catch { }
                    string tipo = ent.GetType().Name;
                    if (tipo.IndexOf("PointCloud", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        cls.IndexOf("PointCloud", StringComparison.OrdinalIgnoreCase) >= 0) rec.TemNuvem = true;
                    if (tipo.Contains("SubDMesh") || tipo.Contains("PolyFaceMesh") || tipo.Contains("PolygonMesh"))
                    {
                        // FacesMalha counts mesh entities, not faces inside each mesh.
                        rec.TemMalha = true; rec.FacesMalha++;
                        // GEOM_MESH takes priority once seen; otherwise the layer of the first
                        // mesh found is kept.
                        if (ent.Layer == "GEOM_MESH") rec.CamadaMalha = "GEOM_MESH";
                        else if (string.IsNullOrEmpty(rec.CamadaMalha)) rec.CamadaMalha = ent.Layer;
                    }
                }
                tr.Commit();
            }
            // Pontos na seleção atual (não altera a seleção)
            try { PromptSelectionResult sel = Ed.SelectImplied();
                if (sel.Status == PromptStatus.OK && sel.Value != null) rec.PontosSelecionados = sel.Value.Count; }
            catch { }
            return rec;
        }

        /// <summary>BBox das nuvens de pontos anexadas no desenho: a camada de solo classificada
        /// com prioridade; senão, a união das extensões de todas. Só inspeciona — nunca altera o desenho.</summary>
        private static Bbox ExtensaoNuvensAnexadas(Database db, out int nSolo, out int nTotal)
        {
            nSolo = 0; nTotal = 0; Bbox bbSolo = null; Bbox bbTodas = null;
            string camadaSolo = _camadasClasse["solo"];
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (!EhEntidadeNuvem(ent, id)) continue;
                        Extents3d ex;
                        // Entities whose extents cannot be computed are skipped rather than
                        // aborting the scan.
                        try { ex = ent.GeometricExtents; } catch { continue; }
                        var bb = new Bbox { MinX = ex.MinPoint.X, MinY = ex.MinPoint.Y, MaxX = ex.MaxPoint.X, MaxY = ex.MaxPoint.Y };
                        // Clouds whose extent is 0.5 m or less on either axis are skipped, so they
                        // neither count toward nTotal nor widen the union box.
                        if (bb.MaxX - bb.MinX <= 0.5 || bb.MaxY - bb.MinY <= 0.5) continue;        // ignora ponto isolado
                        nTotal++;
                        bbTodas = UnirBbox(bbTodas, bb);
                        if (string.Equals(ent.Layer, camadaSolo, StringComparison.OrdinalIgnoreCase)) { nSolo++; bbSolo = UnirBbox(bbSolo, bb); }
                    }
                    tr.Commit();
                }
            }
            catch { }
            // The classified ground layer wins when any cloud sits on it; null means no usable
            // cloud, and any exception during the scan also ends in the partial or null result.
            return bbSolo ?? bbTodas;
        }

        private static Bbox UnirBbox(Bbox a, Bbox b)
        {
            // A null side returns the other box unchanged, so a null seed accumulates the first
            // box without allocation.
            if (a == null) return b; if (b == null) return a;
            return new Bbox { MinX = Math.Min(a.MinX, b.MinX), MinY = Math.Min(a.MinY, b.MinY),
                              MaxX = Math.Max(a.MaxX, b.MaxX), MaxY = Math.Max(a.MaxY, b.MaxY) };
        }

        /// <summary>Pontos (X,Y,Z no sistema do desenho): todos os DBPOINT do desenho ou os selecionados.</summary>
        private static List<double[]> ColetarPontos(Document doc, SuperficieForm.ModoPontos modo)
        {
            var pts = new List<double[]>();
            Database db = doc.Database;
            ObjectId[] ids;
            if (modo == SuperficieForm.ModoPontos.Todos)
            {
                var lista = new List<ObjectId>();
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in ms) if (tr.GetObject(id, OpenMode.ForRead) is DBPoint) lista.Add(id);
                    tr.Commit();
                }
                ids = lista.ToArray();
            }
            else
            {
                var filtro = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT") });
                var opts = new PromptSelectionOptions { MessageForAdding = "\nSelecione os pontos para a superfície: " };
                PromptSelectionResult r = Ed.GetSelection(opts, filtro);
                // A cancelled or empty selection returns an empty list rather than null.
                if (r.Status != PromptStatus.OK || r.Value == null) return pts;
                ids = r.Value.GetObjectIds();
            }
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    var dp = tr.GetObject(id, OpenMode.ForRead) as DBPoint; if (dp == null) continue;
                    pts.Add(new[] { dp.Position.X, dp.Position.Y, dp.Position.Z });
                }
                tr.Commit();
            }
            return pts;
        }

        private static string TraduzFonte(SuperficieForm.Fonte f)
        {
            switch (f)
            {
                case SuperficieForm.Fonte.Pontos: return "pontos no desenho";
                case SuperficieForm.Fonte.NuvemSolo: return "nuvem de pontos (solo)";
                default: return "modelo 3D";
            }
        }

        // ---------- Curvas de Nível (ZWCAD: Polyline3d + DBText) ----------

        [CommandMethod("GMSUPCURVAS")]
        public void CurvasSuperficie()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                Document doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // Usa a malha viva, se houver; senão lê os triângulos da camada da superfície.
                List<double[][]> tris;
                // The live mesh from the last build is preferred because it holds the current
                // triangles without reading entities back from the layer.
                if (SuperficieBuilder.Atual != null && SuperficieBuilder.Atual.Triangulos.Count > 0)
                    tris = SuperficieBuilder.Atual.ComoTriangulos();
                else
                    tris = ExtrairTriangulos(doc, "GEOM_SUPERFICIE");
                if (tris.Count == 0) { Ed.WriteMessage("\n⚠ Não achei superfície na camada GEOM_SUPERFICIE. Rode \"Nova Superfície\" primeiro.\n"); return; }

                double eqmin = PedirDouble("\nIntervalo das curvas intermediárias <0.20>: ", 0.2);
                double dm = PedirDouble("\nIntervalo das curvas mestras <1.00>: ", 1.0);
                var res = SuperficieContornos.Gerar(tris, eqmin, dm);

                // Altura do texto proporcional à diagonal da área dos triângulos
                double bxMinX = double.MaxValue, bxMinY = double.MaxValue, bxMaxX = double.MinValue, bxMaxY = double.MinValue;
                foreach (double[][] t in tris)
                    for (int q = 0; q < 3; q++)
                    {
                        if (t[q][0] < bxMinX) bxMinX = t[q][0]; if (t[q][0] > bxMaxX) bxMaxX = t[q][0];
                        if (t[q][1] < bxMinY) bxMinY = t[q][1]; if (t[q][1] > bxMaxY) bxMaxY = t[q][1];
                    }
                double swDiag = Math.Sqrt((bxMaxX - bxMinX) * (bxMaxX - bxMinX) + (bxMaxY - bxMinY) * (bxMaxY - bxMinY));
                // Text height is the area diagonal divided by 250, clamped to 0.3–3.0 m; e.g. a
                // 400 × 300 m area has a 500 m diagonal and gives 2.0 m text.
                double hTxt = Math.Max(0.3, Math.Min(3.0, swDiag / 250.0));

                int nM = 0, nMes = 0;
                var verde = Color.FromRgb(0, 255, 0);
                var magenta = Color.FromRgb(255, 0, 255);
                // The document is locked because the command writes layers and entities from a
                // command context that may not hold the lock.
                using (doc.LockDocument())
                {
                    GarantirCamadaSup(doc.Database, "GEOM_MDT_CURVAS");
                    GarantirCamadaSup(doc.Database, "GEOM_MDT_CURVAS_MESTRA");
                    GarantirCamadaSup(doc.Database, "GEOM_MDT_CURVAS_TXT");
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                        foreach (var c in res.Menores) { DesenharCurva(tr, ms, c, "GEOM_MDT_CURVAS", verde, LineWeight.ByLineWeightDefault); RotularCurva(tr, ms, doc.Database, c, "GEOM_MDT_CURVAS_TXT", verde, hTxt); nM++; }
                        // Master contours get text 15 % taller than the intermediate ones, e.g.
                        // 2.0 m becomes 2.3 m.
                        foreach (var c in res.Maiores) { DesenharCurva(tr, ms, c, "GEOM_MDT_CURVAS_MESTRA", magenta, LineWeight.LineWeight050); RotularCurva(tr, ms, doc.Database, c, "GEOM_MDT_CURVAS_TXT", magenta, hTxt * 1.15); nMes++; }
                        tr.Commit();
                    }
                }
                // A regen failure is ignored; the entities are already committed.
                try { doc.Editor.Regen(); } catch { }
                Ed.WriteMessage(string.Format("\n✔ Curvas de nível: {0} mestras ({1:0.##} m) + {2} intermediárias ({3:0.##} m) nas camadas GEOM_MDT_CURVAS_MESTRA e GEOM_MDT_CURVAS.\n",
                    nMes, dm, nM, eqmin));
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        private static string PromptPadrao(string msg) { return msg; }
        private static double PedirDouble(string msg, double def)
        {
            // Zero and negative values are refused at the prompt, keeping the contour intervals
            // strictly positive.
            var po = new PromptDoubleOptions(PromptPadrao(msg)) { AllowNegative = false, AllowZero = false, DefaultValue = def, UseDefaultValue = true };
            PromptDoubleResult r = Ed.GetDouble(po);
            // Any non-OK result, including cancel, returns the default, so the command continues
            // with 0.20 m or 1.00 m instead of stopping.
            if (r.Status != PromptStatus.OK) return def;
            return r.Value;
        }

        /// <summary>Curva de nível como Polyline3d (segue os pontos resample do TIN).</summary>
        private static void DesenharCurva(Transaction tr, BlockTableRecord ms, SuperficieContornos.Curva c, string camada, Color cor, LineWeight lw)
        {
            var coll = new Point3dCollection();
            foreach (double[] p in c.Pontos) coll.Add(new Point3d(p[0], p[1], p[2]));
            var pl = new Polyline3d(Poly3dType.SimplePoly, coll, false) { Layer = camada, Color = cor, LineWeight = lw };
            ms.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
        }

        /// <summary>Rótulo da cota (DBText rotacionado no meio da curva, legível de baixo ou de cima).</summary>
        private static void RotularCurva(Transaction tr, BlockTableRecord ms, Database db, SuperficieContornos.Curva c, string camada, Color cor, double h)
        {
            List<double[]> pts = c.Pontos;
            if (pts.Count < 2) return;
            double lim = 0;
            for (int k = 1; k < pts.Count; k++) { double dx = pts[k][0] - pts[k - 1][0], dy = pts[k][1] - pts[k - 1][1]; lim += Math.Sqrt(dx * dx + dy * dy); }
            // Curves shorter in plan than four text heights get no label, so a 2 m text needs at
            // least 8 m of curve.
            if (lim < h * 4) return;
            int meio = pts.Count / 2;
            // The direction is taken from the points either side of the middle, clamped to the
            // list ends, so a two-point curve uses its only segment.
            double[] pa = pts[Math.Max(0, meio - 1)], pb = pts[Math.Min(pts.Count - 1, meio + 1)];
            double ang = Math.Atan2(pb[1] - pa[1], pb[0] - pa[0]);
            // Angles are folded into −90°…+90° so the label never reads upside down; e.g. 135°
            // becomes −45°.
            if (ang > Math.PI / 2) ang -= Math.PI;
            if (ang < -Math.PI / 2) ang += Math.PI;
            var pos = new Point3d(pts[meio][0], pts[meio][1], pts[meio][2]);
            var txt = new DBText();
            txt.SetDatabaseDefaults(db);
            txt.TextString = Cota(c.Nivel);
            txt.Height = h;
            txt.Rotation = ang;
            txt.Layer = camada;
            txt.Color = cor;
            txt.HorizontalMode = TextHorizontalMode.TextCenter;
            txt.VerticalMode = TextVerticalMode.TextVerticalMid;
            txt.AlignmentPoint = pos;
            ms.AppendEntity(txt); tr.AddNewlyCreatedDBObject(txt, true);
            // AdjustAlignment is needed after appending so the centred alignment point actually
            // positions the text.
            txt.AdjustAlignment(db);
        }

        /// <summary>
        /// Elevations use a comma as decimal separator regardless of machine culture, e.g. 12.5
        /// becomes "12,50 m".
        /// </summary>
        private static string Cota(double z) { return z.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + " m"; }
    }
}
