/*
 * Lets the user mark an area of interest in the drawing and converts it to world coordinates. The
 * area can be a two-corner rectangle, a centre-and-edge circle, a clicked polygon, an existing
 * polyline, or the current view. Pedir asks for a keyword and dispatches to one of the builders.
 * Each builder collects drawing points, and every builder except the polyline selection draws them
 * as a closed outline on a fixed layer through DesenharAoi. All builders hand the points to
 * Montar, which converts them with the georef transform and computes the bounding box. PoligonoWkt
 * then renders the result as WKT, and every database write runs under a document lock in its own
 * transaction.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades {
    /// <summary>AOI interativa: retângulo (2 cliques), círculo (centro+raio), polígono
    /// livre (n cliques com "Fechar"), a partir de uma polilinha já desenhada ou a vista atual.</summary>
    public static class AoiHelper {
        /// <summary>
        /// Layer shared by the finished outline and by the provisional segments drawn during
        /// polygon capture. It is passed to EntityFactory.GarantirCamada in the same transaction
        /// before any entity is put on it.
        /// </summary>
        private const string CamadaPoligonalCorte = "Poligonal de Corte - OrtoImagem Georreferenciada";

        /// <summary>
        /// Result returned by every builder: the world vertices in capture order, plus the
        /// axis-aligned box around them.
        /// </summary>
        public class Aoi {
            /// <summary>Vértices em coordenadas de MUNDO (para consulta WFS/WMS).</summary>
            public List<Point2d> VerticesMundo { get; set; } = new List<Point2d>();
            /// <summary>
            /// Filled by Montar from the minimum and maximum of the world vertices, not of the
            /// drawing points.
            /// </summary>
            public Bbox Bbox { get; set; }
            /// <summary>
            /// Every builder in this class yields at least three vertices (circle 48, rectangle and
            /// view 4, polygon and polyline 3 or more). PoligonoWkt returns null unless this holds.
            /// </summary>
            public bool EhPoligono => VerticesMundo.Count > 2;
        }

        /// <param name="preferirPoligonal">Se true, a opção padrão oferecida passa a ser Poligonal.</param>
        public static Aoi Pedir(Editor ed, GeorefTransform georef, bool preferirPoligonal = false) {
            var pko = new PromptKeywordOptions("\nÁrea de interesse [Retângulo/Poligonal/Selecionar/Vista]: ",
                                               "Retângulo Poligonal Selecionar Vista");
            // Pre-selects the keyword the user gets by just confirming the prompt.
            pko.Keywords.Default = preferirPoligonal ? "Poligonal" : "Retângulo";
            pko.AllowNone = true;
            var kw = ed.GetKeywords(pko);
            // Cancel, or any other non-OK status, ends the request with no Aoi.
            if (kw.Status != PromptStatus.OK) return null;
            switch (kw.StringResult) {
                case "Poligonal": return Poligonal(ed, georef);
                case "Selecionar": return DePolilinha(ed, georef);
                case "Vista": return DaVista(ed, georef);
                // Covers "Retângulo" and any result not matched above.
                default: return Retangulo(ed, georef);
            }
        }

        public static Aoi Circulo(Editor ed, GeorefTransform georef) {
            var c = ed.GetPoint("\nCentro do círculo: ");
            if (c.Status != PromptStatus.OK) return null;
            var pko = new PromptPointOptions("\nPonto na borda (define o raio): ") { UseBasePoint = true };
            pko.BasePoint = c.Value;
            var r = ed.GetPoint(pko);
            if (r.Status != PromptStatus.OK) return null;
            // The radius is the plain distance from the centre to the edge click. For example,
            // centre (0,0) and edge (3,4) give 5.
            double dx = r.Value.X - c.Value.X, dy = r.Value.Y - c.Value.Y;
            double raio = Math.Sqrt(dx * dx + dy * dy);
            // A zero radius only happens when the edge click lands exactly on the centre.
            if (raio <= 0) { ed.WriteMessage("\nRaio zero.\n"); return null; }

            var pts = new List<Point3d>();
            // The 48 vertices are spaced 7.5° apart on the circle, so the outline is an inscribed
            // polygon whose area is slightly smaller than the true circle's.
            int n = 48;
            for (int i = 0; i < n; i++) {
                double a = 2 * Math.PI * i / n;
                // Z is forced to 0 so the outline and Montar work in the XY plane only.
                pts.Add(new Point3d(c.Value.X + raio * Math.Cos(a), c.Value.Y + raio * Math.Sin(a), 0));
            }
            DesenharAoi(pts);
            return Montar(pts, georef);
        }

        public static Aoi Poligonal(Editor ed, GeorefTransform georef) {
            // A null result means the user cancelled or gave fewer than three vertices; the helper
            // has already cleaned up its provisional lines.
            var pontos = PoligonalInterativa(ed, "\nPrimeiro vértice da poligonal: ", "vértice");
            if (pontos == null) return null;
            DesenharAoi(pontos);
            return Montar(pontos, georef);
        }

        /// <summary>Captura interativa de uma poligonal: o 1º ponto é pedido com `promptPrimeiro`,
        /// os demais arrastam a partir do último com "Fechar" como keyword; Enter ou "Fechar"
        /// encerram, e clicar perto do 1º ponto (1% da altura da vista atual) também fecha a
        /// poligonal; Esc cancela. Linhas provisórias desenhadas durante a captura são apagadas
        /// antes do retorno. Retorna `null` se o usuário cancelar ou se a poligonal tiver menos
        /// de 3 vértices.</summary>
        public static List<Point3d> PoligonalInterativa(Editor ed, string promptPrimeiro, string nomeVertice = "vértice") {
            var pontos = new List<Point3d>();
            var ultimo = ed.GetPoint(promptPrimeiro);
            if (ultimo.Status != PromptStatus.OK) return null;
            pontos.Add(ultimo.Value);

            // raio de fechamento manual = 1% da altura da vista atual.
            double raioFecho = 0.5;
            try {
                using (var view = ed.GetCurrentView()) {
                    // The floor keeps the tolerance positive for a zero-height view. For example,
                    // a view 250 units tall gives a closing radius of 2.5.
                    raioFecho = Math.Max(0.000001, view.Height / 100.0);
                }
            } catch { }

            // Collects the ids of the provisional segments so they can be erased on every exit
            // from the loop.
            var provisorios = new List<ObjectId>();
            ed.WriteMessage($"\n  (clique no primeiro {nomeVertice} para fechar, ou Enter / F)");
            while (true) {
                var ppo = new PromptPointOptions($"\nPróximo {nomeVertice} ({pontos.Count} definidos) [Fechar]: ")
                {
                    AllowNone = true,
                    UseBasePoint = true,
                    BasePoint = pontos[pontos.Count - 1]
                };
                ppo.Keywords.Add("Fechar");
                // The keyword still works, but it is not appended to the prompt because the
                // message text already shows [Fechar].
                ppo.AppendKeywordsToMessage = false;
                var prox = ed.GetPoint(ppo);

                // Enter (None) and the Fechar keyword both end capture and keep the vertices
                // gathered so far.
                if (prox.Status == PromptStatus.None || prox.Status == PromptStatus.Keyword) break;
                // Esc or any other failure erases the drawn segments and abandons the polygon.
                if (prox.Status != PromptStatus.OK) { ApagarProvisorios(provisorios); return null; }

                // Fechou clicando manualmente perto do 1º ponto.
                if (pontos.Count >= 3) {
                    double fdx = prox.Value.X - pontos[0].X;
                    double fdy = prox.Value.Y - pontos[0].Y;
                    if (Math.Sqrt(fdx * fdx + fdy * fdy) <= raioFecho) break;
                }

                // The segment is drawn before the new point is appended, so it runs from the
                // previous last vertex to the click.
                var provisorio = DesenharSegmento(pontos[pontos.Count - 1], prox.Value);
                if (!provisorio.IsNull) provisorios.Add(provisorio);
                pontos.Add(prox.Value);
            }
            ApagarProvisorios(provisorios);

            // This check runs after cleanup, so a too-short polygon leaves no provisional lines
            // behind.
            if (pontos.Count < 3) {
                ed.WriteMessage("\nO polígono precisa de pelo menos 3 " + nomeVertice + "s.\n");
                return null;
            }
            return pontos;
        }

        /// <summary>
        /// Each segment is written and committed in its own locked transaction, and the screen is
        /// then refreshed. This makes the segment visible while the next point is being picked. The
        /// returned id is what ApagarProvisorios later erases.
        /// </summary>
        private static ObjectId DesenharSegmento(Point3d a, Point3d b) {
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            ObjectId id = ObjectId.Null;
            using (doc.LockDocument()) {
                using (var tr = db.TransactionManager.StartTransaction()) {
                    EntityFactory.GarantirCamada(tr, db, CamadaPoligonalCorte);
                    var ln = new Line(a, b);
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    ms.AppendEntity(ln);
                    tr.AddNewlyCreatedDBObject(ln, true);
                    // If setting the layer fails, the line keeps whatever layer it already had
                    // instead of aborting the commit.
                    try { ln.Layer = CamadaPoligonalCorte; } catch { }
                    id = ln.ObjectId;
                    tr.Commit();
                }
            }
            doc.Editor.UpdateScreen();
            return id;
        }

        /// <summary>Apaga as linhas provisórias usadas na definição da poligonal — chamado no
        /// encerramento da captura e no cancelamento, para não deixar sobras de entidades.</summary>
        private static void ApagarProvisorios(List<ObjectId> ids) {
            // A null or empty list means there is nothing to erase, so no lock or transaction is
            // opened.
            if (ids == null || ids.Count == 0) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument()) {
                using (var tr = doc.Database.TransactionManager.StartTransaction()) {
                    foreach (var id in ids) {
                        try {
                            // Ids that are null or already erased are skipped. A failure on one
                            // entity is swallowed so the rest are still erased in the single
                            // commit.
                            if (id.IsNull || id.IsErased) continue;
                            var ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                            ent.Erase();
                        } catch { }
                    }
                    tr.Commit();
                }
            }
        }

        public static Aoi Retangulo(Editor ed, GeorefTransform georef) {
            var p1 = ed.GetPoint("\nPrimeiro canto: ");
            if (p1.Status != PromptStatus.OK) return null;
            // GetCorner draws a rubber-band rectangle from the first corner while the second is
            // picked.
            var p2 = ed.GetCorner("\nCanto oposto: ", p1.Value);
            if (p2.Status != PromptStatus.OK) return null;
            // The corners are ordered around the perimeter (p1, then along X, then p2, then back
            // along Y), so the closed outline does not cross itself.
            var ptsDraw = new List<Point3d> { p1.Value, new Point3d(p2.Value.X, p1.Value.Y, 0), p2.Value, new Point3d(p1.Value.X, p2.Value.Y, 0) };
            DesenharAoi(ptsDraw);
            return Montar(ptsDraw, georef);
        }

        public static Aoi DePolilinha(Editor ed, GeorefTransform georef) {
            var pe = new PromptEntityOptions("\nSelecione a polilinha que delimita a área: ");
            pe.SetRejectMessage("\nSelecione uma POLILINHA.");
            // Any pick that is not a Polyline is rejected with the message above and re-prompted
            // by the editor.
            pe.AddAllowedClass(typeof(Polyline), false);
            var per = ed.GetEntity(pe);
            if (per.Status != PromptStatus.OK) return null;
            var pontos = new List<Point3d>();
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            using (var tr = doc.Database.TransactionManager.StartTransaction()) {
                var pl = (Polyline)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                // Only vertex positions are read; segment bulges and the polyline's elevation are
                // not carried into the AOI.
                for (int i = 0; i < pl.NumberOfVertices; i++) {
                    var v = pl.GetPoint2dAt(i);
                    pontos.Add(new Point3d(v.X, v.Y, 0));
                }
                tr.Commit();
            }
            // Fewer than three vertices returns null with no message. No outline is drawn in this
            // case because the selected polyline already marks the area.
            if (pontos.Count < 3) return null;
            return Montar(pontos, georef);
        }

        /// <summary>Área de interesse = a própria vista atual (retângulo montado a partir do
        /// centro, largura e altura da vista, em coordenadas de desenho).</summary>
        public static Aoi DaVista(Editor ed, GeorefTransform georef) {
            var vista = VistaLida.De(ed);
            // The half-extents come from the view size. For example, centre (50,30), width 100 and
            // height 60 give corners (0,0), (100,0), (100,60) and (0,60).
            double w = vista.Width / 2.0, h = vista.Height / 2.0;
            var c = vista.CenterPoint;
            var ptsDraw = new List<Point3d> {
                new Point3d(c.X - w, c.Y - h, 0), new Point3d(c.X + w, c.Y - h, 0),
                new Point3d(c.X + w, c.Y + h, 0), new Point3d(c.X - w, c.Y + h, 0)
            };
            DesenharAoi(ptsDraw);
            return Montar(ptsDraw, georef);
        }

        private static Aoi Montar(List<Point3d> ptsDesenho, GeorefTransform georef) {
            var aoi = new Aoi();
            // Starting from the opposite extremes lets the first converted point set all four
            // bounds.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in ptsDesenho) {
                // Each drawing point goes through the georef transform's DesenhoParaMundo, and the
                // returned Z is discarded. For example, world points (10,20) and (30,5) give a box
                // from (10,5) to (30,20).
                var (wx, wy, _) = georef.DesenhoParaMundo(p.X, p.Y, 0);
                aoi.VerticesMundo.Add(new Point2d(wx, wy));
                minX = Math.Min(minX, wx); minY = Math.Min(minY, wy);
                maxX = Math.Max(maxX, wx); maxY = Math.Max(maxY, wy);
            }
            aoi.Bbox = new Bbox { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
            return aoi;
        }

        private static void DesenharAoi(List<Point3d> pts) {
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            using (doc.LockDocument()) {
                using (var tr = db.TransactionManager.StartTransaction()) {
                    EntityFactory.GarantirCamada(tr, db, CamadaPoligonalCorte);
                    // The outline is closed, and every vertex is added with zero bulge and width,
                    // giving straight segments.
                    var pl = new Polyline { Closed = true };
                    for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    // A failed layer assignment still lets the outline be committed.
                    try { pl.Layer = CamadaPoligonalCorte; } catch { }
                    tr.Commit();
                }
            }
        }

        /// <summary>WKT POLYGON em MUNDO a partir da AOI, para o bbox do WFS.</summary>
        public static string PoligonoWkt(Aoi aoi) {
            if (!aoi.EhPoligono) return null;
            var sb = new System.Text.StringBuilder("POLYGON((");
            // Numbers are formatted with the invariant culture so the decimal separator is always
            // a dot, whatever the machine's locale.
            foreach (var v in aoi.VerticesMundo) sb.Append($"{v.X.ToString(System.Globalization.CultureInfo.InvariantCulture)} {v.Y.ToString(System.Globalization.CultureInfo.InvariantCulture)},");
            // fecha o anel
            sb.Append($"{aoi.VerticesMundo[0].X.ToString(System.Globalization.CultureInfo.InvariantCulture)} {aoi.VerticesMundo[0].Y.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            sb.Append("))");
            return sb.ToString();
        }
    }
}
