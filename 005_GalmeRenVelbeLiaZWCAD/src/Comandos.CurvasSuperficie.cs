/*
 * Inspects a ZWCAD drawing's model space for point clouds and meshes, collects DBPoint
 * coordinates, and draws contour lines with elevation labels from a triangulated surface. The
 * GMSUPCURVAS command takes triangles from SuperficieBuilder.Atual when it holds any, otherwise
 * from the GEOM_SUPERFICIE layer. It then asks for two intervals and passes everything to
 * SuperficieContornos.Gerar. Each minor and master curve comes back as a Polyline3d plus a DBText
 * label, all added in one transaction under a document lock. Label height is derived from the XY
 * extent of the triangles, and GarantirCamadaSup is called for the three target layers before the
 * write transaction opens.
 */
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
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>Comandos do plugin: superfícies e curvas de nível.</summary>
    public partial class Comandos
    {
        // ---------- Nova Superfície do Município ----------

        /// <summary>Detecta as entidades que já existem no modelo atual e devolve um resumo.</summary>
        private static SuperficieForm.Recursos DetectarRecursosSuperficie(Document doc)
        {
            var rec = new SuperficieForm.Recursos();
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Only model space is scanned, so entities inside block definitions or in paper
                // space are not counted.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    // A failing ObjectClass lookup leaves cls empty, and the entity is still
                    // tested by its .NET type name.
                    string cls = ""; try { cls = id.ObjectClass != null ? id.ObjectClass.Name : ""; } catch { }
                    string tipo = ent.GetType().Name;
                    // A point cloud is recognised by a case-insensitive substring in either the
                    // managed type name or the runtime class name.
                    if (tipo.IndexOf("PointCloud", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        cls.IndexOf("PointCloud", StringComparison.OrdinalIgnoreCase) >= 0) rec.TemNuvem = true;
                    // These Contains checks are case-sensitive, and FacesMalha grows by one per
                    // matching entity, not by the faces inside it.
                    if (tipo.Contains("SubDMesh") || tipo.Contains("PolyFaceMesh") || tipo.Contains("PolygonMesh"))
                    {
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
                // SelectImplied reads the current pickfirst set without prompting; on failure or
                // an empty set the count keeps its initial value.
                if (sel.Status == PromptStatus.OK && sel.Value != null) rec.PontosSelecionados = sel.Value.Count; }
            catch { }
            return rec;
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
                // DxfCode.Start is the entity type code, so only POINT entities can be picked.
                var filtro = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT") });
                var opts = new PromptSelectionOptions { MessageForAdding = "\nSelecione os pontos para a superfície: " };
                PromptSelectionResult r = Ed.GetSelection(opts, filtro);
                // Cancelling or picking nothing returns an empty list rather than throwing.
                if (r.Status != PromptStatus.OK || r.Value == null) return pts;
                ids = r.Value.GetObjectIds();
            }
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    // Anything that does not open as a DBPoint is skipped.
                    var dp = tr.GetObject(id, OpenMode.ForRead) as DBPoint; if (dp == null) continue;
                    // Coordinates are stored unchanged as three-element arrays {X, Y, Z}.
                    pts.Add(new[] { dp.Position.X, dp.Position.Y, dp.Position.Z });
                }
                tr.Commit();
            }
            return pts;
        }

        /// <summary>
        /// Any value other than Pontos and NuvemSolo falls to the default text.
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

        // ---------- Curvas de Nível (ZWCAD: Polyline3d + DBText) ----------

        [CommandMethod("GMSUPCURVAS")]
        public void CurvasSuperficie()
        {
            try
            {
                // The license check runs before anything else and returns silently here if it
                // fails.
                if (!LicencaGuarda.Ok()) return;
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // Usa a malha viva, se houver; senão lê os triângulos da camada da superfície.
                List<double[][]> tris;
                // The live mesh is preferred only when it actually has triangles.
                if (SuperficieBuilder.Atual != null && SuperficieBuilder.Atual.Triangulos.Count > 0)
                    tris = SuperficieBuilder.Atual.ComoTriangulos();
                else
                    tris = ExtrairTriangulos(doc, "GEOM_SUPERFICIE");
                // An empty surface stops the command before any interval is asked.
                if (tris.Count == 0) { Ed.WriteMessage("\n⚠ Não achei superfície na camada GEOM_SUPERFICIE. Rode \"Nova Superfície\" primeiro.\n"); return; }

                // PedirDouble rejects zero and negatives and falls back to the positive default on
                // cancel, so Gerar gets positive intervals here.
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
                // Height is the diagonal divided by 250, clamped to 0.3–3.0; e.g. 500 gives 2.0,
                // 50 gives 0.2 which becomes 0.3, and 1000 gives 4.0 which becomes 3.0.
                double hTxt = Math.Max(0.3, Math.Min(3.0, swDiag / 250.0));

                int nM = 0, nMes = 0;
                var verde = Color.FromRgb(0, 255, 0);
                var magenta = Color.FromRgb(255, 0, 255);
                using (doc.LockDocument())
                {
                    GarantirCamadaSup(doc.Database, "GEOM_MDT_CURVAS");
                    GarantirCamadaSup(doc.Database, "GEOM_MDT_CURVAS_MESTRA");
                    GarantirCamadaSup(doc.Database, "GEOM_MDT_CURVAS_TXT");
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                        // Minor curves are green with default lineweight; master curves are
                        // magenta at 0.50 mm with labels 15% taller, and both label sets share one
                        // text layer.
                        foreach (var c in res.Menores) { DesenharCurva(tr, ms, c, "GEOM_MDT_CURVAS", verde, LineWeight.ByLineWeightDefault); RotularCurva(tr, ms, doc.Database, c, "GEOM_MDT_CURVAS_TXT", verde, hTxt); nM++; }
                        foreach (var c in res.Maiores) { DesenharCurva(tr, ms, c, "GEOM_MDT_CURVAS_MESTRA", magenta, LineWeight.LineWeight050); RotularCurva(tr, ms, doc.Database, c, "GEOM_MDT_CURVAS_TXT", magenta, hTxt * 1.15); nMes++; }
                        tr.Commit();
                    }
                }
                // A failed regen is ignored because the entities are already committed.
                try { doc.Editor.Regen(); } catch { }
                Ed.WriteMessage(string.Format("\n✔ Curvas de nível: {0} mestras ({1:0.##} m) + {2} intermediárias ({3:0.##} m) nas camadas GEOM_MDT_CURVAS_MESTRA e GEOM_MDT_CURVAS.\n",
                    nMes, dm, nM, eqmin));
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>
        /// Returns the message unchanged.
        /// </summary>
        private static string PromptPadrao(string msg) { return msg; }
        private static double PedirDouble(string msg, double def)
        {
            // UseDefaultValue lets a bare Enter accept def.
            var po = new PromptDoubleOptions(PromptPadrao(msg)) { AllowNegative = false, AllowZero = false, DefaultValue = def, UseDefaultValue = true };
            PromptDoubleResult r = Ed.GetDouble(po);
            // Any non-OK status, including Esc, yields the default instead of aborting, so the
            // command goes on.
            if (r.Status != PromptStatus.OK) return def;
            return r.Value;
        }

        /// <summary>Curva de nível como Polyline3d (segue os pontos resample do TIN).</summary>
        private static void DesenharCurva(Transaction tr, BlockTableRecord ms, SuperficieContornos.Curva c, string camada, Color cor, LineWeight lw)
        {
            var coll = new Point3dCollection();
            foreach (double[] p in c.Pontos) coll.Add(new Point3d(p[0], p[1], p[2]));
            // The polyline is created open, so a ring contour looks closed only if its point list
            // ends where it starts.
            var pl = new Polyline3d(Poly3dType.SimplePoly, coll, false) { Layer = camada, Color = cor, LineWeight = lw };
            ms.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
        }

        /// <summary>Rótulo da cota (DBText rotacionado no meio da curva, legível de baixo ou de cima).</summary>
        private static void RotularCurva(Transaction tr, BlockTableRecord ms, Database db, SuperficieContornos.Curva c, string camada, Color cor, double h)
        {
            List<double[]> pts = c.Pontos;
            // Fewer than two points give no direction, so no label is drawn.
            if (pts.Count < 2) return;
            double lim = 0;
            // Planar XY length of the curve, summed segment by segment.
            for (int k = 1; k < pts.Count; k++) { double dx = pts[k][0] - pts[k - 1][0], dy = pts[k][1] - pts[k - 1][1]; lim += Math.Sqrt(dx * dx + dy * dy); }
            // Curves shorter than four text heights get no label; e.g. with h = 1 a curve needs at
            // least 4 units.
            if (lim < h * 4) return;
            // Direction comes from the neighbours of the middle vertex; e.g. with 5 points meio =
            // 2, pa = pts[1] and pb = pts[3], and with 2 points meio = 1, pa = pts[0] and pb =
            // pts[1].
            int meio = pts.Count / 2;
            double[] pa = pts[Math.Max(0, meio - 1)], pb = pts[Math.Min(pts.Count - 1, meio + 1)];
            double ang = Math.Atan2(pb[1] - pa[1], pb[0] - pa[0]);
            // Folding the angle into −90°…90° keeps text from being upside down; e.g. 150° becomes
            // −30°.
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
            // With centre/middle alignment the text is placed by AlignmentPoint, and
            // AdjustAlignment after appending recomputes its position.
            txt.AlignmentPoint = pos;
            ms.AppendEntity(txt); tr.AddNewlyCreatedDBObject(txt, true);
            txt.AdjustAlignment(db);
        }

        /// <summary>
        /// Two decimals with a comma separator; e.g. 12.3 becomes "12,30 m".
        /// </summary>
        private static string Cota(double z) { return z.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + " m"; }
    }
}
