/*
 * Edits the city 3D mesh layer of the active drawing in three ways: it gathers its SubDMesh
 * entities into one named group, moves that group onto a final layer, and cuts meshes by a 2D
 * contour. Cutting copies each candidate mesh into a plain Malha (vertices, faces, per-vertex
 * colors and UV). It then splits the faces by whether each face's centroid lies inside the
 * contour, and rebuilds new meshes from the chosen face subsets. Construir and Vestir share
 * thread-static pending color and UV arrays, so each Construir must be followed by its own Vestir
 * before the next Construir runs. All database work runs under a document lock inside
 * transactions, and many per-entity failures are swallowed so the batch continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bricscad.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Colors;
using Teigha.Runtime;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Edição da malha 3D de cidade: agrupar em um objeto só e cortar por um contorno.
    /// Reconstitui SubDMesh preservando, vértice a vértice, a cor e as coordenadas UV
    /// da textura.
    /// </summary>
    public static class MalhaEdicao
    {
        /// <summary>
        /// Layer that receives the inside piece cut out in Extrair mode, kept apart from the
        /// remaining mesh.
        /// </summary>
        public const string CamadaRecorte = "Modelo 3D Recorte";

        /// <summary>
        /// Colors prepared by Construir and consumed and cleared by Vestir; ThreadStatic gives each
        /// thread its own hand-off slot.
        /// </summary>
        [ThreadStatic]
        private static EntityColor[] _pendCores;
        [ThreadStatic]
        private static Point3dCollection _pendUv;

        /// <summary>
        /// Counters and message returned to the caller; Agrupar fills the mesh counts, and Cortar
        /// fills these plus the face counts and SoFoto.
        /// </summary>
        public class Resultado
        {
            /// <summary>
            /// MalhasSaida counts only meshes created by a cut; meshes left untouched are not
            /// included.
            /// </summary>
            public int MalhasEntrada, MalhasSaida;
            public int FacesDentro, FacesFora;
            public string Mensagem = "";
            public bool SoFoto = true;   // todas as malhas lidas têm material de foto
        }

        // ----------- AGRUPAR -----------
        public static Resultado Agrupar(Document doc, string camada)
        {
            // The elapsed time is reported to Cronometro.Add in the finally block, so it is
            // recorded even when the work throws.
            var __cron = System.Diagnostics.Stopwatch.StartNew();
            try { return Agrupar_Medido(doc, camada); }
            finally { GalmeRen.VelbeLia.Core.Cronometro.Add("ZWCAD: agrupar malhas (grupo MODELO3D)", __cron.Elapsed.TotalMilliseconds); }
        }

        /// <summary>
        /// Collects model-space SubDMesh entities whose layer matches camada exactly
        /// (case-sensitive), then replaces any MODELO3D* groups with a single new MODELO3D group
        /// holding them.
        /// </summary>
        private static Resultado Agrupar_Medido(Document doc, string camada)
        {
            Database db = doc.Database;
            var rel = new Resultado();
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                var ids = new ObjectIdCollection();
                foreach (ObjectId id in ms)
                    if (tr.GetObject(id, OpenMode.ForRead) is SubDMesh sm && sm.Layer == camada) ids.Add(id);
                // The transaction is committed before returning, so it is not left open; no group
                // is touched in this case.
                if (ids.Count == 0) { rel.Mensagem = "Nenhuma malha na camada."; tr.Commit(); return rel; }

                // remove os grupos anteriores MODELO3D*
                var dict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                // Keys are gathered first and erased afterwards, because the dictionary cannot be
                // modified while it is being enumerated.
                var velhos = new List<string>();
                foreach (DBDictionaryEntry en in dict)
                    if (en.Key.StartsWith("MODELO3D", StringComparison.OrdinalIgnoreCase)) velhos.Add(en.Key);
                foreach (var k in velhos)
                {
                    // A group that cannot be opened or erased is skipped silently, and the new
                    // group is still created.
                    try { ((DBObject)tr.GetObject(dict.GetAt(k), OpenMode.ForWrite)).Erase(); } catch { }
                }
                var grp = new Group("Modelo 3D unificado", true);
                // The dictionary key MODELO3D is what ForcarCamadaDoGrupo, Cortar and
                // ManterNoGrupo look up; the string passed to the constructor is only the group's
                // description.
                dict.SetAt("MODELO3D", grp);
                tr.AddNewlyCreatedDBObject(grp, true);
                grp.Append(ids);

                tr.Commit();
                rel.MalhasEntrada = ids.Count; rel.MalhasSaida = 1;
                rel.Mensagem = $"grupo \"MODELO3D\" ({ids.Count} malhas)";
            }
            return rel;
        }

        /// <summary>
        /// Move todas as entidades do grupo MODELO3D para a camada final. A camada é
        /// criada se ausente e fica descongelada, ligada e desbloqueada. Entidades com
        /// cor ByLayer recebem a cor da camada de origem antes da troca.
        /// </summary>
        public static int ForcarCamadaDoGrupo(Document doc, string camada)
        {
            var __cron = System.Diagnostics.Stopwatch.StartNew();
            try { return ForcarCamadaDoGrupo_Medido(doc, camada); }
            finally { GalmeRen.VelbeLia.Core.Cronometro.Add("ZWCAD: mover o grupo p/ a camada final", __cron.Elapsed.TotalMilliseconds); }
        }

        /// <summary>
        /// Works in three transactions: first make the target layer usable, then plan each member's
        /// move and color while reading, then apply the plan with write access.
        /// </summary>
        private static int ForcarCamadaDoGrupo_Medido(Document doc, string camada)
        {
            Database db = doc.Database;
            int n = 0;
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                    LayerTableRecord ltr;
                    if (lt.Has(camada))
                        ltr = (LayerTableRecord)tr.GetObject(lt[camada], OpenMode.ForWrite);
                    else
                    {
                        ltr = new LayerTableRecord { Name = camada };
                        lt.Add(ltr);
                        tr.AddNewlyCreatedDBObject(ltr, true);
                    }
                    // Each state change is tried separately, so one failing setting does not stop
                    // the others or the commit.
                    try { if (ltr.IsFrozen) ltr.IsFrozen = false; } catch { }
                    try { ltr.IsOff = false; } catch { }
                    try { ltr.IsLocked = false; } catch { }
                    tr.Commit();
                }

                var planos = new List<KeyValuePair<ObjectId, Color>>();   // (id, cor ByLayer resolvida)
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var dict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
                    // Without the group nothing moves and 0 is returned.
                    if (!dict.Contains("MODELO3D")) { tr.Commit(); return 0; }
                    var g = (Group)tr.GetObject(dict.GetAt("MODELO3D"), OpenMode.ForRead);
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId id in g.GetAllEntityIds())
                    {
                        var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        // Erased members and entities already on the target layer (compared
                        // case-insensitively) are left out of the plan.
                        if (e == null || e.IsErased || string.Equals(e.Layer, camada, StringComparison.OrdinalIgnoreCase)) continue;
                        Color cor = null;
                        // A ByLayer entity would take on the target layer's color after the move;
                        // storing the source layer's color keeps its look. For example, a ByLayer
                        // mesh on a red layer moved to a white layer stays red.
                        if ((uint)e.Color.ColorMethod == (uint)ColorMethod.ByLayer)
                        {   // cor ByLayer → cor efetiva = a da camada de origem
                            try { cor = ((LayerTableRecord)tr.GetObject(lt[e.Layer], OpenMode.ForRead)).Color; }
                            catch { cor = null; }
                        }
                        planos.Add(new KeyValuePair<ObjectId, Color>(id, cor));
                    }
                    tr.Commit();
                }
                if (planos.Count == 0) return 0;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var p in planos)
                        try
                        {
                            // The last argument opens the entity even when its current layer is
                            // locked; erased objects are not opened.
                            var e = tr.GetObject(p.Key, OpenMode.ForWrite, false, true) as Entity;
                            if (e == null) continue;
                            if (p.Value != null) e.Color = p.Value;   // antes da troca de camada
                            e.Layer = camada;
                            // n counts only entities whose layer change succeeded; failures are
                            // skipped by the catch.
                            n++;
                        } catch { }
                    tr.Commit();
                }
            }
            return n;
        }

        // ----------- CORTAR pelo contorno -----------
        public enum ModoCorte { Extrair, ManterDentro, Buraco }

        /// <summary>
        /// Extrair leaves the outside faces in place and moves the inside faces to CamadaRecorte.
        /// ManterDentro keeps only the inside faces. Buraco keeps the outside faces and discards
        /// the inside ones.
        /// </summary>
        public static Resultado Cortar(Document doc, string camada, IList<Point2d> pol, ModoCorte modo)
        {
            Database db = doc.Database;
            var rel = new Resultado();
            // A contour needs at least three vertices to enclose an area.
            if (pol == null || pol.Count < 3) { rel.Mensagem = "Contorno inválido."; return rel; }

            var malhas = new List<Malha>();
            var deletar = new List<ObjectId>();
            // The contour's bounding rectangle is used as a cheap pre-filter before any per-face
            // test.
            double minx = pol.Min(p => p.X), miny = pol.Min(p => p.Y);
            double maxx = pol.Max(p => p.X), maxy = pol.Max(p => p.Y);

            // malhas fora do retângulo do contorno ficam intactas
            var mantidos = new List<ObjectId>();

            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        var sm = tr.GetObject(id, OpenMode.ForRead) as SubDMesh;
                        if (sm == null || sm.Layer != camada) continue;
                        Extents3d ex;
                        // If extents cannot be computed, the contour rectangle is used instead, so
                        // the mesh counts as overlapping and is read in full.
                        try { ex = sm.GeometricExtents; } catch { ex = new Extents3d(new Point3d(minx, miny, 0), new Point3d(maxx, maxy, 0)); }
                        // For example, a mesh with X from 20 to 30 against a contour with X from 0
                        // to 10 fails because 20 > 10, so it is kept as is and all its faces count
                        // as outside.
                        if (ex.MaxPoint.X < minx || ex.MinPoint.X > maxx || ex.MaxPoint.Y < miny || ex.MinPoint.Y > maxy)
                        { mantidos.Add(id); try { rel.FacesFora += sm.NumberOfFaces; } catch { } continue; }

                        var malha = Ler(sm);
                        // Only meshes that are read are checked; meshes skipped by the rectangle
                        // test never clear SoFoto.
                        if (!(malha.Material ?? "").StartsWith("GeoMun_Foto_", StringComparison.Ordinal)) rel.SoFoto = false;
                        malhas.Add(malha);
                        // deletar is filled in step with malhas, so deletar[mi] is the source
                        // entity of malhas[mi].
                        deletar.Add(id);
                    }
                    tr.Commit();
                }
                if (malhas.Count == 0 && mantidos.Count == 0) { rel.Mensagem = "Nenhuma malha na camada."; return rel; }

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    // In ManterDentro, meshes entirely outside the rectangle contain nothing to
                    // keep, so they are erased.
                    if (modo == ModoCorte.ManterDentro)
                        foreach (var id in mantidos)
                            ((DBObject)tr.GetObject(id, OpenMode.ForWrite)).Erase();
                    for (int mi = 0; mi < malhas.Count; mi++)
                    {
                        var m = malhas[mi];
                        var dentro = new List<int[]>(); var fora = new List<int[]>();
                        foreach (var f in m.F)
                        {
                            double cx = 0, cy = 0;
                            // The centroid is the plain average of the face's vertex X and Y. For
                            // example, vertices (0,0), (2,0) and (2,2) give (1.333, 0.667). Z is
                            // ignored.
                            for (int i = 0; i < f.Length; i++) { cx += m.V[f[i]][0]; cy += m.V[f[i]][1]; }
                            cx /= f.Length; cy /= f.Length;
                            if (DentroPol(pol, cx, cy)) dentro.Add(f); else fora.Add(f);
                        }
                        rel.FacesDentro += dentro.Count; rel.FacesFora += fora.Count;
                        // If no centroid is inside, the original mesh stays and nothing is erased.
                        if (dentro.Count == 0 && modo != ModoCorte.ManterDentro) continue;      // nada cortado: fica intacta
                        // In ManterDentro, a mesh with no inside faces is not skipped: sobra is
                        // empty, Construir returns null, and the original is erased with no
                        // replacement.
                        if (fora.Count == 0 && modo == ModoCorte.ManterDentro) continue;        // tudo dentro: fica intacta

                        var sobra = modo switch
                        {
                            ModoCorte.Extrair => fora,
                            ModoCorte.ManterDentro => dentro,
                            _ => fora
                        };
                        List<int[]> buraco = null;
                        if (modo == ModoCorte.Extrair) buraco = dentro;

                        ((DBObject)tr.GetObject(deletar[mi], OpenMode.ForWrite)).Erase();

                        var novos = new ObjectIdCollection();
                        // Each Construir is followed by its Vestir before the next Construir,
                        // because both use the same pending color/UV slots.
                        var sm2 = Construir(sobra, m);
                        if (sm2 != null) { ms.AppendEntity(sm2); tr.AddNewlyCreatedDBObject(sm2, true); Vestir(sm2, m); PorNaCamada(tr, db, sm2, m.Camada); novos.Add(sm2.ObjectId); rel.MalhasSaida++; }
                        if (buraco != null)
                        {
                            var sm3 = Construir(buraco, m);
                            if (sm3 != null) { ms.AppendEntity(sm3); tr.AddNewlyCreatedDBObject(sm3, true); Vestir(sm3, m); PorNaCamada(tr, db, sm3, CamadaRecorte); novos.Add(sm3.ObjectId); rel.MalhasSaida++; }
                        }
                        // se há grupo MODELO3D, a malha restante entra nele
                        if (sm2 != null) ManterNoGrupo(tr, db, sm2.ObjectId);
                    }
                    tr.Commit();
                }
                // This counts both the meshes that were read and the meshes skipped by the
                // rectangle test.
                rel.MalhasEntrada = malhas.Count + mantidos.Count;
            }
            return rel;
        }

        // ---- ler / reconstituir ----
        private class Malha
        {
            /// <summary>
            /// Each vertex is stored as {x, y, z}; F holds, per face, indexes into V.
            /// </summary>
            public List<double[]> V = new List<double[]>();
            public List<int[]> F = new List<int[]>();
            public EntityColor[] Cores;   // 1 por vértice (mesma ordem de V)
            public List<double[]> Uv;  // UV do sombreado, 1 por vértice (null se ausente)
            public string Material; public Color Cor; public string Camada;
        }

        /// <summary>
        /// Copies a mesh into plain lists. FaceArray is parsed as a count followed by that many
        /// indexes. For example, [3,0,1,2,4,2,3,4,5] gives faces {0,1,2} and {2,3,4,5}.
        /// </summary>
        private static Malha Ler(SubDMesh sm)
        {
            var m = new Malha { Cor = sm.Color, Camada = sm.Layer };
            try { m.Material = sm.Material; } catch { }
            var pts = sm.Vertices;
            for (int i = 0; i < pts.Count; i++) m.V.Add(new[] { pts[i].X, pts[i].Y, pts[i].Z });
            var fa = sm.FaceArray; int c = 0;
            while (c < fa.Count)
            {
                int n = fa[c++];
                // Entries with fewer than three vertices are skipped by advancing past their
                // indexes, so the parse stays aligned.
                if (n < 3) { c += n; continue; }
                var f = new int[n]; for (int k = 0; k < n; k++) f[k] = fa[c++];
                m.F.Add(f);
            }
            try
            {
                var cs = sm.VertexColorArray;
                // Colors are kept only when there is exactly one per vertex; otherwise Cores stays
                // null and rebuilt meshes get no vertex colors.
                if (cs != null && cs.Length == m.V.Count) m.Cores = cs;
            }
            catch { }
            try
            {
                var tx = sm.VertexTextureArray;
                // UV follows the same one-per-vertex rule as the colors.
                if (tx != null && tx.Count == m.V.Count)
                {
                    m.Uv = new List<double[]>(tx.Count);
                    for (int i = 0; i < tx.Count; i++) m.Uv.Add(new[] { tx[i].X, tx[i].Y, tx[i].Z });
                }
            }
            catch { }
            return m;
        }

        /// <summary>
        /// Adds an entity to the MODELO3D group when that group exists; any failure leaves the
        /// group unchanged.
        /// </summary>
        private static void ManterNoGrupo(Transaction tr, Database db, ObjectId id)
        {
            try
            {
                var dict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
                if (!dict.Contains("MODELO3D")) return;
                var g = (Group)tr.GetObject(dict.GetAt("MODELO3D"), OpenMode.ForWrite);
                g.Append(id);
            }
            catch { }
        }

        private static void PorNaCamada(Transaction tr, Database db, Entity e, string camada)
        {
            // A null or empty layer name leaves the entity on whatever layer it already has.
            if (string.IsNullOrEmpty(camada)) return;
            // GarantirCamada is called with the same transaction before the layer is assigned;
            // failures in either step are ignored.
            try { EntityFactory.GarantirCamada(tr, db, camada); } catch { }
            try { e.Layer = camada; } catch { }
        }

        // Constrói a SubDMesh a partir de faces simples (índices) + vértice/cor/UV.
        private static SubDMesh Construir(List<int[]> faces, Malha origem)
        {
            // An empty face list yields null, and callers then skip adding any entity.
            if (faces == null || faces.Count == 0) return null;
            // remapeia só os vértices usados, preservando cor/UV de cada um
            var map = new Dictionary<int, int>();
            var pts = new Point3dCollection();
            var cores = new List<EntityColor>(); var uv = new Point3dCollection();
            bool temCor = origem.Cores != null, temUv = origem.Uv != null;
            var face = new Int32Collection();
            foreach (var f in faces)
            {
                face.Add(f.Length);
                foreach (int vi in f)
                {
                    // Vertices are renumbered in the order of first use. For example, faces
                    // {5,7,9} and {7,9,12} map 5,7,9,12 to 0,1,2,3, and the face data becomes
                    // [3,0,1,2,3,1,2,3].
                    if (!map.TryGetValue(vi, out int ni))
                    {
                        ni = pts.Count;
                        var v = origem.V[vi]; pts.Add(new Point3d(v[0], v[1], v[2]));
                        // Colors and UV are appended at the same moment as the point, so their
                        // order matches the new numbering.
                        if (temCor) cores.Add(origem.Cores[vi]);
                        if (temUv) { var u = origem.Uv[vi]; uv.Add(new Point3d(u[0], u[1], u[2])); }
                        map[vi] = ni;
                    }
                    face.Add(ni);
                }
            }
            var sm = new SubDMesh();
            // The last argument is the subdivision level; 0 keeps the faces unsmoothed, as read.
            sm.SetSubDMesh(pts, face, 0);
            // The new mesh is not in the database yet, so colors and UV are parked here for Vestir
            // to apply once the caller has appended it.
            _pendCores = temCor ? cores.ToArray() : null;
            _pendUv = temUv ? uv : null;
            return sm;
        }

        /// <summary>
        /// Restores the original color and material, then applies the pending per-vertex data from
        /// the latest Construir.
        /// </summary>
        private static void Vestir(SubDMesh sm, Malha origem)
        {
            try { sm.Color = origem.Cor; } catch { }
            if (!string.IsNullOrEmpty(origem.Material)) { try { sm.Material = origem.Material; } catch { } }   // sombreado
            // Depois de Material: ele pode (re)aplicar a cor/UV do sombreado
            if (_pendCores != null) { try { sm.VertexColorArray = _pendCores; } catch { } }
            if (_pendUv != null) { try { sm.VertexTextureArray = _pendUv; } catch { } }
            // The slots are cleared so stale arrays cannot reach a later mesh built without colors
            // or UV.
            _pendCores = null; _pendUv = null;
        }

        /// <summary>
        /// Ray-casting test: it toggles for each contour edge that crosses the horizontal line at y
        /// to the right of x. For example, square (0,0),(10,0),(10,10),(0,10) with point (5,5)
        /// toggles once, on the edge at x=10, so the point is inside.
        /// </summary>
        private static bool DentroPol(IList<Point2d> pol, double x, double y)
        {
            bool dentro = false; int n = pol.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = pol[i].X, yi = pol[i].Y, xj = pol[j].X, yj = pol[j].Y;
                // The division runs only when the edge straddles y, so yi differs from yj and
                // there is no division by zero. Results for points exactly on an edge depend on
                // the edge's direction.
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) dentro = !dentro;
            }
            return dentro;
        }
    }
}
