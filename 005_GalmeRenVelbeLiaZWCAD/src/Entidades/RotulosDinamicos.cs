/*
 * Keeps screen-sized text labels for a ZWCAD drawing, draws a triangulated surface, and traces
 * contour lines from its triangles. RotulosDinamicos holds registered DBText ids in a static list.
 * Registration starts a 350 ms Windows Forms timer. On each tick the timer reads the view, works
 * out a target text height, and hides labels that fall outside the view or overlap one already
 * placed. It then writes only the changes in one locked transaction. SuperficieBuilder erases the
 * previous surface entities on its layer, redraws a TIN as closed 3D polylines plus a grey
 * SubDMesh, and keeps that TIN in a static so it can be repainted. SuperficieContornos cuts
 * triangle edges at each level and chains the resulting segments through shared endpoints.
 */
using System;
using System.Collections.Generic;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Rótulos que se adaptam ao tamanho da tela: o texto é redimensionado conforme o zoom
    /// (altura alvo), e os que se sobrepõem saem de cena.
    /// </summary>
    public static class RotulosDinamicos
    {
        // Altura alvo = alturaVista × Fator.
        private const double Fator = 0.01818181818181818;

        /// <summary>
        /// Returns the height the timer would target for the active view: view height times Fator,
        /// never below 0.05. A view 110 units high gives 110 × 0.0181818… = 2.0. Any exception,
        /// such as no active document, yields 2.5.
        /// </summary>
        public static double AlturaAtual()
        {
            try
            {
                // If MdiActiveDocument is null, reading Editor throws, and the catch below returns
                // the 2.5 fallback.
                var ed = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                var vs = VistaLida.De(ed);
                return Math.Max(0.05, vs.Height * Fator);
            }
            catch { return 2.5; }
        }

        /// <summary>
        /// Registers a text at its own position, with 4 characters and no feature size limit.
        /// </summary>
        public static void Registrar(ObjectId id)
        {
            // The transaction is used only to read the text's position, so nothing is committed.
            using (var tr = id.Database.TransactionManager.StartOpenCloseTransaction())
            {
                // An id that is not a DBText makes the cast null, and the label is registered at
                // the origin.
                var p = (tr.GetObject(id, OpenMode.ForRead) as DBText)?.Position ?? Point3d.Origin;
                Registrar(id, p.X, p.Y, 4, 0);
            }
        }

        /// <summary>
        /// Clamps chars to at least 1. A tamanhoFeicao of zero or less means no cap from feature
        /// size. Setting _ordenar makes the next recomputing pass re-sort once, and Ligar makes
        /// sure the timer is running.
        /// </summary>
        public static void Registrar(ObjectId id, double x, double y, int chars, double tamanhoFeicao)
        {
            _rots.Add(new Rot { Id = id, X = x, Y = y, Chars = Math.Max(1, chars), Tam = tamanhoFeicao });
            _ordenar = true;
            Ligar();
        }

        /// <summary>
        /// Per-label state. Vis and H mirror what was last written to the text, while NovoVis and
        /// NovoH are recomputed on each pass. H starts at -1, so the first visible pass always
        /// writes a height.
        /// </summary>
        private class Rot
        {
            public ObjectId Id;
            public double X, Y;        // posição da etiqueta
            public int Chars;          // nº de caracteres da etiqueta (estimar largura)
            public double Tam;         // tamanho da feição — limita a altura do texto
            public bool Vis = true;    // visibilidade atual
            public bool NovoVis;       // visibilidade alvo (calculada nesta volta)
            public double H = -1;      // altura atual
            public double NovoH;       // altura alvo
        }
        private static readonly List<Rot> _rots = new List<Rot>();
        /// <summary>
        /// Set by registration so that sorting happens once on the next recomputing pass rather
        /// than on every tick.
        /// </summary>
        private static bool _ordenar;
        private static System.Windows.Forms.Timer _relogio;
        /// <summary>
        /// View height and centre from the last committed pass. _ultH starts at 0, which prevents
        /// the first pass from being skipped.
        /// </summary>
        private static double _ultH, _ultCx, _ultCy;
        /// <summary>
        /// True only while changes are being written, so a tick arriving during that phase returns
        /// at once.
        /// </summary>
        private static bool _ocupado;

        /// <summary>Liga o relógio: o texto se redimensiona sozinho conforme o zoom muda.
        /// Só reescreve quando a altura da vista muda mais de 15% ou o centro se desloca
        /// mais de um quarto da vista.</summary>
        private static void Ligar()
        {
            // The timer is created once and reused. Later registrations only call Start on it
            // again.
            if (_relogio == null)
            {
                _relogio = new System.Windows.Forms.Timer { Interval = 350 };
                _relogio.Tick += (s, e) => { Atualizar(); };
            }
            _relogio.Start();
        }

        // grid para detetar colisões em vez de todos os pares
        private static long ColadaKey(long ix, long iy) { return ix * 73856093L ^ iy * 19349663L; }

        /// <summary>Relê a vista, calcula altura e visibilidade de cada rótulo e aplica as
        /// mudanças aos textos numa única transacção.</summary>
        private static void Atualizar()
        {
            // Nothing to do while a write is in progress or when no labels are registered.
            if (_ocupado || _rots.Count == 0) return;
            var doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            VistaLida vs;
            // A view that cannot be read skips this tick. The next tick tries again.
            try { vs = VistaLida.De(doc.Editor); } catch { return; }
            double cx = vs.CenterPoint.X, cy = vs.CenterPoint.Y, vw = vs.Width, vh = vs.Height;
            // With a last height of 100, a new height of 112 (12%) and the centre moved 20 in a
            // 100-wide view, the pass is skipped. A height of 120 (20%) forces a recompute. The
            // horizontal shift is measured against width and the vertical shift against height.
            if (_ultH > 0 && Math.Abs(vh - _ultH) / _ultH <= 0.15 &&
                Math.Abs(cx - _ultCx) <= vw * 0.25 && Math.Abs(cy - _ultCy) <= vh * 0.25) return;
            double alvo = Math.Max(0.05, vh * Fator);
            // Sorts by descending feature size, so labels of larger features claim space first.
            // Labels with Tam 0 come last and are the first to be hidden.
            if (_ordenar) { _rots.Sort((a, b) => b.Tam.CompareTo(a.Tam)); _ordenar = false; }

            // grid uniforme: bucket hash → só colide com células cobertas
            // em vez de todos os pares (n²).
            double x0lim = cx - vw * 0.6, x1lim = cx + vw * 0.6;
            // The placement window is the view enlarged by 20% in each direction. Labels slightly
            // past the edge stay placed, so small pans do not toggle them.
            double y0lim = cy - vh * 0.6, y1lim = cy + vh * 0.6;
            // Cells are four target heights wide with a minimum of 0.1. A box larger than a cell
            // is stored in every cell it covers.
            double celula = Math.Max(alvo * 4, 0.1);
            // A new grid is built on every pass, so placement never depends on the previous
            // layout.
            var grid = new Dictionary<long, List<double[]>>();

            // Tests the box only against boxes stored in the cells it touches. Key clashes between
            // cells just add candidates, since the exact overlap test filters them. The
            // inequalities are strict, so boxes that merely touch do not collide.
            bool Colide(double x0a, double y0a, double x1a, double y1a)
            {
                long cx0 = (long)Math.Floor(x0a / celula), cy0 = (long)Math.Floor(y0a / celula);
                long cx1 = (long)Math.Floor(x1a / celula), cy1 = (long)Math.Floor(y1a / celula);
                for (long ix = cx0; ix <= cx1; ix++)
                    for (long iy = cy0; iy <= cy1; iy++)
                        if (grid.TryGetValue(ColadaKey(ix, iy), out var lst))
                            foreach (var b in lst)
                                if (x0a < b[2] && x1a > b[0] && y0a < b[3] && y1a > b[1])
                                    return true;
                return false;
            }

            // Adds the same bounding-box array to every cell the box covers, so any later box
            // overlapping it will find it.
            void Inserir(double x0a, double y0a, double x1a, double y1a)
            {
                long cx0 = (long)Math.Floor(x0a / celula), cy0 = (long)Math.Floor(y0a / celula);
                long cx1 = (long)Math.Floor(x1a / celula), cy1 = (long)Math.Floor(y1a / celula);
                var bbox = new[] { x0a, y0a, x1a, y1a };
                for (long ix2 = cx0; ix2 <= cx1; ix2++)
                    for (long iy2 = cy0; iy2 <= cy1; iy2++)
                    {
                        long k = ColadaKey(ix2, iy2);
                        if (!grid.TryGetValue(k, out var lst)) { lst = new List<double[]>(); grid[k] = lst; }
                        lst.Add(bbox);
                    }
            }

            // Placement follows the sorted order, so a label placed earlier wins any overlap with
            // a later one.
            foreach (var rot in _rots)
            {
                // Labels outside the window are hidden and do not occupy grid space.
                bool dentro = rot.X >= x0lim && rot.X <= x1lim && rot.Y >= y0lim && rot.Y <= y1lim;
                if (!dentro) { rot.NovoVis = false; continue; }

                double altura = alvo;
                // The feature size caps the height at half its value: with a target of 2 and Tam
                // 3, the label gets 1.5.
                if (rot.Tam > 0) altura = Math.Min(alvo, rot.Tam * 0.5);
                // w and hMeio are half-extents. Four characters at height 2 give a box 5.12 wide
                // (±2.56) and 2.8 tall (±1.4).
                double w = rot.Chars * altura * 0.32;
                double hMeio = altura * 0.7;
                double px0 = rot.X - w, py0 = rot.Y - hMeio;
                double px1 = rot.X + w, py1 = rot.Y + hMeio;

                // A colliding label is hidden. Its NovoH keeps the value from an earlier pass,
                // which does no harm because hidden labels are never resized.
                if (Colide(px0, py0, px1, py1)) { rot.NovoVis = false; continue; }
                rot.NovoVis = true; rot.NovoH = altura;
                Inserir(px0, py0, px1, py1);
            }

            // uma transacção única para todos os rótulos
            _ocupado = true;
            try
            {
                // The document is locked because the write happens from a timer tick rather than
                // inside a command.
                using (doc.LockDocument())
                using (Transaction t = doc.Database.TransactionManager.StartTransaction())
                {
                    // remove os apagados ao mesmo tempo
                    for (int i = _rots.Count - 1; i >= 0; i--)
                    {
                        // The loop runs backward so that RemoveAt does not shift entries that have
                        // not yet been visited.
                        Rot rr = _rots[i];
                        // Null or erased ids are dropped from the registry for good.
                        if (rr.Id.IsNull || rr.Id.IsErased)
                        { _rots.RemoveAt(i); continue; }
                        bool mudaVis = rr.Vis != rr.NovoVis;
                        // A height is rewritten only when it changes by more than 2% of the
                        // target; with a target of 2 the threshold is 0.04. Hidden labels are
                        // never resized.
                        bool mudaAlt = rr.NovoVis && Math.Abs(rr.H - rr.NovoH) > alvo * 0.02;
                        if (!mudaVis && !mudaAlt) continue;
                        try
                        {
                            // The trailing true opens the text even on a locked layer. Erased
                            // objects are not opened.
                            var dbt = t.GetObject(rr.Id, OpenMode.ForWrite, false, true) as DBText;
                            if (dbt != null)
                            {
                                if (mudaVis) dbt.Visible = rr.NovoVis;
                                if (rr.NovoVis && mudaAlt)
                                    dbt.Height = rr.NovoH;
                            }
                            // The cached state is updated even when the id is not a DBText, so
                            // that id stops producing changes. If GetObject throws, the old state
                            // stays and the label is reconsidered on the next recomputing pass.
                            rr.Vis = rr.NovoVis;
                            if (rr.NovoVis) rr.H = rr.NovoH;
                        }
                        catch { }
                    }
                    t.Commit();
                }
                // The view is recorded only after a successful commit. Any failure leaves the old
                // values, so a later tick recomputes.
                _ultH = vh; _ultCx = cx; _ultCy = cy;

                // Redraws the screen so the new heights and visibility show without waiting for
                // another regen.
                doc.Editor.UpdateScreen();
            }
            catch (ZwSoft.ZwCAD.Runtime.Exception) { }  // colisão momentânea — retenta no próximo tick
            catch { }
            finally { _ocupado = false; }
        }
    } // fim de RotulosDinamicos

    /// <summary>Desenha a superfície TIN: cada triângulo como polilinha 3D fechada e uma
    /// SubDMesh com cor cinza por vértice, na camada indicada.</summary>
    public static class SuperficieBuilder
    {
        /// <summary>
        /// Counts returned to the caller. MeshVertices and MeshFaces stay at -1 when the mesh was
        /// not created or its counts could not be read.
        /// </summary>
        public class Resultado
        {
            public int Triangulos, Pontos, Materiais, Arestas;
            /// <summary>Vértices/faces da SubDMesh (diagnóstico).</summary>
            public int MeshVertices = -1, MeshFaces = -1;
        }

        /// <summary>Último TIN desenhado.</summary>
        public static Topografia.SuperficieTin Atual;

        /// <summary>Camada onde a superfície é desenhada.</summary>
        public const string Camada = "GEOM_SUPERFICIE";

        /// <summary>Re-pinta o TIN guardado em Atual.</summary>
        public static Resultado Redesenhar(ZwSoft.ZwCAD.ApplicationServices.Document doc, string camada = Camada)
        {
            // With no stored TIN, all counts are zero and the mesh counts are -1.
            if (Atual == null) return new Resultado();
            int mats = Pintar(doc, Atual, camada);
            // The mesh and edge counts are read from statics that Pintar has just set.
            return new Resultado { Triangulos = Atual.Triangulos.Count, Pontos = Atual.Pontos.Count, Materiais = mats,
                MeshVertices = _mv, MeshFaces = _mf, Arestas = _ar };
        }

        /// <summary>
        /// Stores the TIN before drawing, so Redesenhar can later repaint this same surface.
        /// </summary>
        public static Resultado Desenhar(ZwSoft.ZwCAD.ApplicationServices.Document doc, Topografia.SuperficieTin tin, string camada = Camada)
        {
            Atual = tin;
            int mats = Pintar(doc, tin, camada);
            return new Resultado { Triangulos = tin.Triangulos.Count, Pontos = tin.Pontos.Count, Materiais = mats,
                MeshVertices = _mv, MeshFaces = _mf, Arestas = _ar };
        }

        /// <summary>
        /// Statics through which Pintar passes its counts to Desenhar and Redesenhar. They are
        /// reset at the start of each Pintar call.
        /// </summary>
        private static int _mv = -1, _mf = -1;
        private static int _ar = 0;

        /// <summary>
        /// Ensures the layer exists and is editable, erases old surface geometry on it, and draws
        /// polylines and then the mesh in one transaction. Material colouring is forced afterwards,
        /// and the returned number is the count MaterialCores.ForcarCinza reports.
        /// </summary>
        private static int Pintar(ZwSoft.ZwCAD.ApplicationServices.Document doc, Topografia.SuperficieTin tin, string camada)
        {
            var db = doc.Database;
            var cinza = ZwSoft.ZwCAD.Colors.Color.FromRgb(190, 190, 190);
            var ceCinza = new ZwSoft.ZwCAD.Colors.EntityColor(190, 190, 190);
            _mv = -1; _mf = -1; _ar = 0;
            using (doc.LockDocument())
            {
                // Runs in its own committed transaction before the drawing transaction, so the
                // layer is thawed, on and unlocked first.
                GarantirCamada(db, camada);
                using (var t = db.TransactionManager.StartTransaction())
                {
                    var ms = (ZwSoft.ZwCAD.DatabaseServices.BlockTableRecord)t.GetObject(
                        ZwSoft.ZwCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db),
                        ZwSoft.ZwCAD.DatabaseServices.OpenMode.ForWrite);

                    // Ids are collected first and erased afterwards, so model space is not changed
                    // while it is being enumerated.
                    var apagar = new List<ZwSoft.ZwCAD.DatabaseServices.ObjectId>();
                    foreach (ZwSoft.ZwCAD.DatabaseServices.ObjectId id in ms)
                    {
                        var e = t.GetObject(id, ZwSoft.ZwCAD.DatabaseServices.OpenMode.ForRead) as ZwSoft.ZwCAD.DatabaseServices.Entity;
                        // Only meshes and 3D polylines on the target layer are erased. Other
                        // entities on that layer remain.
                        if (e == null || e.Layer != camada) continue;
                        if (e is ZwSoft.ZwCAD.DatabaseServices.SubDMesh
                            || e is ZwSoft.ZwCAD.DatabaseServices.PolyFaceMesh
                            || e is ZwSoft.ZwCAD.DatabaseServices.Polyline3d) { apagar.Add(id); }
                    }
                    foreach (var id in apagar)
                        ((ZwSoft.ZwCAD.DatabaseServices.Entity)t.GetObject(id,
                            ZwSoft.ZwCAD.DatabaseServices.OpenMode.ForWrite)).Erase();

                    // An empty TIN still erases the old geometry and commits, which leaves the
                    // layer cleared.
                    if (tin.Triangulos.Count > 0)
                    {
                        // cada triângulo é uma polilinha 3D fechada
                        foreach (var tri in tin.Triangulos)
                        {
                            // Each triangle holds three indices into Pontos, and each point is {x,
                            // y, z}.
                            var pa = tin.Pontos[tri[0]]; var pb = tin.Pontos[tri[1]]; var pc = tin.Pontos[tri[2]];
                            var pts = new ZwSoft.ZwCAD.Geometry.Point3dCollection();
                            pts.Add(new ZwSoft.ZwCAD.Geometry.Point3d(pa[0], pa[1], pa[2]));
                            pts.Add(new ZwSoft.ZwCAD.Geometry.Point3d(pb[0], pb[1], pb[2]));
                            pts.Add(new ZwSoft.ZwCAD.Geometry.Point3d(pc[0], pc[1], pc[2]));
                            // The closed flag adds the edge from the third vertex back to the
                            // first. An edge shared by two triangles is drawn twice, so _ar counts
                            // triangles rather than distinct edges.
                            var pl = new ZwSoft.ZwCAD.DatabaseServices.Polyline3d(ZwSoft.ZwCAD.DatabaseServices.Poly3dType.SimplePoly, pts, true);
                            pl.Layer = camada;
                            pl.Color = cinza;
                            ms.AppendEntity(pl);
                            t.AddNewlyCreatedDBObject(pl, true);
                            _ar++;
                        }

                        // SubDMesh: malha de vértices partilhados com cor por vértice
                        var vertices = new ZwSoft.ZwCAD.Geometry.Point3dCollection();
                        foreach (var v in tin.Pontos)
                            vertices.Add(new ZwSoft.ZwCAD.Geometry.Point3d(v[0], v[1], v[2]));
                        var faceList = new ZwSoft.ZwCAD.Geometry.Int32Collection();
                        foreach (var tri in tin.Triangulos)
                        { faceList.Add(3); faceList.Add(tri[0]); faceList.Add(tri[1]); faceList.Add(tri[2]); }
                        var mesh = new ZwSoft.ZwCAD.DatabaseServices.SubDMesh();
                        try
                        {
                            // Smoothing level 0 keeps the mesh on the original triangles. An
                            // invalid face list throws into the catch, which disposes of the mesh.
                            mesh.SetSubDMesh(vertices, faceList, 0);
                            mesh.Layer = camada;
                            mesh.Color = cinza;
                            // diagnóstico: contagens da malha aceite pela SubD
                            try { _mv = mesh.NumberOfVertices; } catch { }
                            try { _mf = mesh.NumberOfFaces; } catch { }

                            // forçar cinzento por vértice
                            var ces = new ZwSoft.ZwCAD.Colors.EntityColor[tin.Pontos.Count];
                            // One grey colour is placed in every vertex slot, one slot per TIN
                            // point.
                            for (int i = 0; i < ces.Length; i++) ces[i] = ceCinza;
                            try { mesh.VertexColorArray = ces; } catch { }

                            ms.AppendEntity(mesh);
                            t.AddNewlyCreatedDBObject(mesh, true);
                        }
                        catch
                        {
                            // se a SubDMesh for inválida, ficam só as polilinhas
                            mesh.Dispose();
                        }
                    }
                    t.Commit();
                }
            }

            int materiais = 0;
            // A failure while forcing materials leaves the reported count at 0 and does not undo
            // the drawing.
            try { materiais = MaterialCores.ForcarCinza(camada, 190); }
            catch { }
            return materiais;
        }

        /// <summary>
        /// Creates the layer when missing. Either way it then clears the frozen, off and locked
        /// flags, each in its own try, so one failing setter does not stop the others or the
        /// commit.
        /// </summary>
        private static void GarantirCamada(ZwSoft.ZwCAD.DatabaseServices.Database db, string nome)
        {
            using (var t = db.TransactionManager.StartTransaction())
            {
                var lt = (ZwSoft.ZwCAD.DatabaseServices.LayerTable)t.GetObject(
                    db.LayerTableId, ZwSoft.ZwCAD.DatabaseServices.OpenMode.ForWrite);
                ZwSoft.ZwCAD.DatabaseServices.LayerTableRecord ltr;
                if (!lt.Has(nome))
                {
                    ltr = new ZwSoft.ZwCAD.DatabaseServices.LayerTableRecord { Name = nome };
                    lt.Add(ltr);
                    t.AddNewlyCreatedDBObject(ltr, true);
                }
                else ltr = (ZwSoft.ZwCAD.DatabaseServices.LayerTableRecord)t.GetObject(
                    lt[nome], ZwSoft.ZwCAD.DatabaseServices.OpenMode.ForWrite);
                // camada descongelada, ligada e desbloqueada
                try { if (ltr.IsFrozen) ltr.IsFrozen = false; } catch { }
                try { ltr.IsOff = false; } catch { }
                try { ltr.IsLocked = false; } catch { }
                t.Commit();
            }
        }
    }

    /// <summary>Curvas de nível obtidas pela interseção dos triângulos com planos horizontais
    /// a cada intervalo (menor e maior). Os segmentos de cada nível são unidos em cadeias
    /// pelos extremos comuns. Cota em Z puro.</summary>
    public static class SuperficieContornos
    {
        public class Curva
        {
            public double Nivel;
            public System.Collections.Generic.List<double[]> Pontos; // {x,y,z}
        }
        public class Resultado
        {
            public System.Collections.Generic.List<Curva> Menores = new System.Collections.Generic.List<Curva>();
            public System.Collections.Generic.List<Curva> Maiores = new System.Collections.Generic.List<Curva>();
        }

        /// <summary>Gera as curvas maiores e menores de tris.
        /// Os níveis menores que coincidem com um nível maior são omitidos.</summary>
        public static Resultado Gerar(System.Collections.Generic.IList<double[][]> tris,
                                      double intMenor, double intMaior)
        {
            // With no triangles, cMin stays above cMax. Both the empty and the completely flat
            // case return an empty result at the next check.
            double cMin = double.MaxValue, cMax = double.MinValue;
            foreach (var tri in tris)
                for (int k = 0; k < 3; k++)
                { double z = tri[k][2]; if (z < cMin) cMin = z; if (z > cMax) cMax = z; }
            if (cMax <= cMin) return new Resultado();
            // Non-positive intervals fall back to 0.2 and 1.0.
            if (intMenor <= 0) intMenor = 0.2;
            if (intMaior <= 0) intMaior = 1.0;

            var r = new Resultado();
            // The first level is the smallest multiple of the interval at or above cMin: cMin 12.3
            // with intMaior 1 starts at 13. Levels run up to cMax inclusive.
            for (double lv = System.Math.Ceiling(cMin / intMaior) * intMaior; lv <= cMax; lv += intMaior)
                foreach (var c in Curvas(tris, lv)) r.Maiores.Add(c);
            for (double lv = System.Math.Ceiling(cMin / intMenor) * intMenor; lv <= cMax; lv += intMenor)
                if (!IsMaior(lv / intMaior)) foreach (var c in Curvas(tris, lv)) r.Menores.Add(c);
            return r;
        }

        /// <summary>
        /// Grid step for merging segment endpoints in Unir. Stored points within twice this
        /// distance are treated as the same point.
        /// </summary>
        static readonly double Tol = 0.002;

        const double Passo = 1e-6;
        /// <summary>
        /// Treats q as whole when it is within 1e-6 of the nearest integer, which absorbs rounding
        /// from accumulating lv.
        /// </summary>
        static bool IsMaior(double q) { return System.Math.Abs(q - System.Math.Round(q)) < Passo; }

        static System.Collections.Generic.List<Curva> Curvas(System.Collections.Generic.IList<double[][]> tris, double lv)
        {
            var segs = new System.Collections.Generic.List<double[][]>();
            foreach (var tri in tris)
            {
                var pts = new System.Collections.Generic.List<double[]>();
                for (int k = 0; k < 3; k++)
                {
                    var a = tri[k]; var b = tri[(k + 1) % 3];
                    double za = a[2], zb = b[2];
                    // Edges whose ends fall on opposite sides of the level are cut. A vertex lying
                    // exactly on the level counts as above it.
                    if ((za >= lv) != (zb >= lv))
                    {
                        // The sides differ, so za differs from zb and t lies in [0, 1). For za 10,
                        // zb 14 and level 11, t is 0.25.
                        double t = (lv - za) / (zb - za);
                        pts.Add(new[] { a[0] + t * (b[0] - a[0]), a[1] + t * (b[1] - a[1]) });
                    }
                }
                // Under the above-or-below rule a triangle has either zero or two cut edges. Only
                // those with two contribute a segment.
                if (pts.Count == 2) segs.Add(new[] { pts[0], pts[1] });
            }
            var cadeias = Unir(segs);
            var outr = new System.Collections.Generic.List<Curva>();
            foreach (var cd in cadeias)
            {
                // cota de nível em Z
                var pl = new System.Collections.Generic.List<double[]>(cd.Count);
                // Every chain point gets the level as its z, whatever the triangle heights were.
                foreach (var p in cd) pl.Add(new[] { p[0], p[1], lv });
                // Chains of fewer than two points are dropped.
                if (pl.Count >= 2) outr.Add(new Curva { Nivel = lv, Pontos = pl });
            }
            return outr;
        }

        static System.Collections.Generic.List<System.Collections.Generic.List<double[]>> Unir(
            System.Collections.Generic.List<double[][]> segs)
        {
            // Gives the same key for (a, b) and (b, a), so an undirected edge is marked used from
            // either end.
            long Ekey(int a, int b) { int lo = a < b ? a : b, hi = a < b ? b : a; return lo * 2000003L + hi; }

            var idDe = new System.Collections.Generic.Dictionary<long, int>();
            var pts = new System.Collections.Generic.List<double[]>();
            var adj = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>>();
            // Rounds the point to the Tol grid and hashes the cell. An existing id is reused only
            // if its stored point lies within 2 × Tol. Otherwise the point gets a new id and
            // replaces the map entry for that key.
            int Id(double[] p)
            {
                long hi = (long)System.Math.Round(p[0] / Tol), hz = (long)System.Math.Round(p[1] / Tol);
                long k = hi * 92821L ^ hz * 68917L;
                int id;
                if (idDe.TryGetValue(k, out id)
                    && System.Math.Abs(pts[id][0] - p[0]) < 2 * Tol
                    && System.Math.Abs(pts[id][1] - p[1]) < 2 * Tol) return id;
                id = pts.Count; idDe[k] = id; pts.Add(p); return id;
            }
            foreach (var e in segs)
            {
                int a = Id(e[0]), b = Id(e[1]);
                // A segment whose ends merge into one point is dropped.
                if (a == b) continue;
                if (!adj.TryGetValue(a, out var la)) { la = new System.Collections.Generic.List<int>(); adj[a] = la; }
                if (!adj.TryGetValue(b, out var lb)) { lb = new System.Collections.Generic.List<int>(); adj[b] = lb; }
                // Each edge is added in both directions, so walks can leave a vertex either way.
                la.Add(b); lb.Add(a);
            }
            var usada = new System.Collections.Generic.HashSet<long>();
            // Follows the first unused edge from each vertex in turn, marking it used. The walk
            // stops at a dead end, or on returning to its start, in which case the start point
            // appears again at the end.
            System.Collections.Generic.List<double[]> Caminhar(int start)
            {
                var cur = new System.Collections.Generic.List<double[]> { pts[start] };
                int prev = start;
                while (true)
                {
                    int nx = -1;
                    foreach (var q in adj[prev])
                        if (!usada.Contains(Ekey(prev, q))) { nx = q; break; }
                    if (nx < 0) break;
                    usada.Add(Ekey(prev, nx));
                    cur.Add(pts[nx]);
                    prev = nx;
                    if (prev == start) break;
                }
                return cur;
            }
            var chains = new System.Collections.Generic.List<System.Collections.Generic.List<double[]>>();
            usada = new System.Collections.Generic.HashSet<long>();
            // Open curves are walked first from their degree-one ends, so each comes out whole
            // rather than split at a middle vertex.
            foreach (var kv in adj)
                if (kv.Value.Count == 1)
                {
                    bool livre = false;
                    foreach (var q in kv.Value) if (!usada.Contains(Ekey(kv.Key, q))) { livre = true; break; }
                    if (livre) chains.Add(Caminhar(kv.Key));
                }
            // A second pass starts from any vertex that still has an unused edge. This picks up
            // closed loops and any edges left after the first pass.
            foreach (var kv in adj)
            {
                bool livre = false;
                foreach (var q in kv.Value) if (!usada.Contains(Ekey(kv.Key, q))) { livre = true; break; }
                if (livre) chains.Add(Caminhar(kv.Key));
            }
            return chains;
        }
    }
}
