using System;
using System.Collections.Generic;
using System.Linq;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Malhas como unidades: agrupar e cortar.
    ///
    /// Agrupar liga todas as malhas da camada num grupo do desenho, movidas
    /// juntas como uma peca. Cortar separa fisicamente por um poligono: as
    /// faces de dentro vao pra camada de recorte (Extrair), so as de dentro
    /// ficam (ManterDentro) ou as de dentro sao apagadas (Buraco). O corte
    /// olha o centroide da face.
    /// </summary>
    public static class MalhaEdicao
    {
        /// <summary>Camada onde vao as malhas cortadas (espelho do GalmeRen).</summary>
        public const string CamadaRecorte = "Modelo 3D Recorte";

        /// <summary>
        /// Liga todas as malhas da camada num grupo do modelo 3D ("MODELO3D",
        /// via GroupDictionary), p/ elas se moverem juntas como um elemento
        /// so. Grupos "MODELO3D*" antigos sao apagados p/ sempre haver um so
        /// grupo por desenho.
        /// </summary>
        public static Resultado Agrupar(Document doc, string camada)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The time is recorded in finally, so it counts even when the call throws.
            try { return Agrupar_Medido(doc, camada); }
            finally { GalmeRen.VelbeLia.Core.Cronometro.Add("ZWCAD: agrupar malhas (grupo MODELO3D)", sw.Elapsed.TotalMilliseconds); }
        }

        private static Resultado Agrupar_Medido(Document doc, string camada)
        {
            Database db = doc.Database;
            var r = new Resultado();
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                var ids = new ObjectIdCollection();
                foreach (ObjectId id in bt)
                {
                    var sm = tr.GetObject(id, OpenMode.ForRead) as SubDMesh;
                    // The layer name must match exactly, including case. ForcarCamadaDoGrupo
                    // compares ignoring case.
                    if (sm != null && sm.Layer == camada) ids.Add(id);
                }
                // Commits even when empty, so the transaction closes with nothing written. No
                // group is touched in that case.
                if (ids.Count == 0) { r.Mensagem = "Nenhuma malha na camada."; tr.Commit(); return r; }
                var dict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                var antigos = new System.Collections.Generic.List<string>();
                // Keys are gathered first and erased afterwards, so the dictionary isn't changed
                // while it is being iterated. Any key starting with MODELO3D, in any case, is
                // removed.
                foreach (DBDictionaryEntry e in dict)
                    if (e.Key.StartsWith("MODELO3D", StringComparison.OrdinalIgnoreCase)) antigos.Add(e.Key);
                foreach (string k in antigos)
                { try { ((Group)tr.GetObject(dict.GetAt(k), OpenMode.ForWrite)).Erase(); } catch { } }
                var g = new Group("Modelo 3D unificado", true);
                dict.SetAt("MODELO3D", g);
                tr.AddNewlyCreatedDBObject(g, true);
                g.Append(ids);
                tr.Commit();
                r.MalhasEntrada = ids.Count;
                // There is always one output group, whatever the number of meshes.
                r.MalhasSaida = 1;
                r.Mensagem = "grupo \"MODELO3D\" (" + ids.Count + " malhas)";
            }

            return r;
        }

        /// <summary>
        /// Move pra camada declarada tudo do grupo MODELO3D que esta em
        /// outra camada. Camada inexistente e criada; a camada fica
        /// descongelada, ligada e destravada. Devolve quantas entidades
        /// foram movidas.
        /// </summary>
        public static int ForcarCamadaDoGrupo(Document doc, string camada)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { return ForcarCamadaDoGrupo_Medido(doc, camada); }
            finally { GalmeRen.VelbeLia.Core.Cronometro.Add("ZWCAD: mover o grupo p/ a camada final", sw.Elapsed.TotalMilliseconds); }
        }

        private static int ForcarCamadaDoGrupo_Medido(Document doc, string camada)
        {
            Database db = doc.Database;
            int corrigidos = 0;
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The layer is created or unlocked and committed in its own transaction before
                    // any entity is moved, so the later transactions find it ready.
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                    LayerTableRecord l;
                    if (lt.Has(camada)) l = (LayerTableRecord)tr.GetObject(lt[camada], OpenMode.ForWrite);
                    else
                    {
                        var ltr = new LayerTableRecord();
                        ltr.Name = camada;
                        l = ltr;
                        ((SymbolTable)lt).Add(ltr);
                        tr.AddNewlyCreatedDBObject(ltr, true);
                    }
                    // Each flag is set alone, so a refusal on one doesn't stop the others.
                    try { if (l.IsFrozen) l.IsFrozen = false; } catch { }
                    try { l.IsOff = false; } catch { }
                    try { l.IsLocked = false; } catch { }
                    tr.Commit();
                }

                // Planeja QUAIS entidades saem da camada errada e a cor efetiva
                // que cada uma herdava ANTES (ByLayer resolve na layer atual;
                // trocar de camada mudaria essa cor herdada — cores fixas
                // sao absolutas, essas ficam como estao).
                var plano = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ObjectId, Color>>();
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var dict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
                    // Without the MODELO3D group nothing is moved and the result is 0.
                    if (!dict.Contains("MODELO3D")) { tr.Commit(); return 0; }
                    var g = (Group)tr.GetObject(dict.GetAt("MODELO3D"), OpenMode.ForRead);
                    var lt2 = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId id in g.GetAllEntityIds())
                    {
                        var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        // Entities already on the target layer, in any case, are left out of the
                        // plan and out of the count.
                        if (e == null || e.IsErased || string.Equals(e.Layer, camada, StringComparison.OrdinalIgnoreCase)) continue;
                        Color fixa = null;
                        // ByLayer: guarda a cor que vinha da camada atual
                        if (e.Color.ColorMethod == ColorMethod.ByLayer)
                        {
                            // The ByLayer colour is taken from the current layer while the entity
                            // still sits there. If that layer can't be read, it stays null and the
                            // entity moves as ByLayer.
                            try { fixa = ((LayerTableRecord)tr.GetObject(lt2[e.Layer], OpenMode.ForRead)).Color; }
                            catch { fixa = null; }
                        }
                        plano.Add(new System.Collections.Generic.KeyValuePair<ObjectId, Color>(id, fixa));
                    }
                    tr.Commit();
                }

                if (plano.Count == 0) return 0;

                // Move um a um; UM que recuse (camada bloqueada/xref) NAO
                // derruba os vizinhos.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var par in plano)
                    {
                        try
                        {
                            // Opened even on a locked layer. An entity that still fails is skipped
                            // by the catch and isn't counted.
                            var e = tr.GetObject(par.Key, OpenMode.ForWrite, false, true) as Entity; // forceOpenOnLockedLayer
                            if (e == null) continue; // apagado meio do caminho
                            // The saved colour is set as a fixed colour before the layer changes,
                            // so the entity looks the same on the new layer.
                            if (par.Value != null) e.Color = par.Value;
                            e.Layer = camada;
                            corrigidos++;
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }

            return corrigidos;
        }

        public class Resultado
        {
            public int MalhasEntrada;
            public int MalhasSaida;
            /// <summary>
            /// FacesFora also counts the faces of meshes rejected by the box test.
            /// </summary>
            public int FacesDentro;
            public int FacesFora;
            public string Mensagem = "";
            /// <summary>Todas as malhas lidas tem material de foto (GeoMun_Foto_*).</summary>
            public bool SoFoto = true;
        }

        public enum ModoCorte
        {
            /// <summary>O que caiu de fora fica; o de dentro vai pra camada de recorte.</summary>
            Extrair,

            /// <summary>So o que caiu dentro fica; o de fora e apagado.</summary>
            ManterDentro,

            /// <summary>Tudo que caiu dentro e apagado; o resto fica inteiro.</summary>
            Buraco
        }

        private class Malha
        {
            // vestimenta por vertice (alinhada a V)
            public EntityColor[] Cores;
            public List<double[]> Uv;
            public string Material;
            public Color Cor;
            public string Camada;
            public List<double[]> V = new List<double[]>();
            public List<int[]> F = new List<int[]>();
        }

        /// <summary>
        /// Separa fisicamente a(s) malha(s) da camada pelo poligono, pelo
        /// centroide de cada face. Extrair: as faces de dentro vao pra camada
        /// de recorte, as de fora ficam na camada original; a malha original
        /// e apagada. ManterDentro: as de fora somem. Buraco: as de dentro
        /// somem, o resto fica inteiro.
        /// </summary>
        public static Resultado Cortar(Document doc, string camada,
            IList<Point2d> pol, ModoCorte modo)
        {
            Database db = doc.Database;
            var r = new Resultado();
            // A contour needs at least 3 points. Otherwise nothing is read or changed.
            if (pol == null || pol.Count < 3) { r.Mensagem = "Contorno inválido."; return r; }
            var malhas = new List<Malha>();
            var paraErase = new List<ObjectId>();

            double mnXp = pol.Min(p => p.X), mnYp = pol.Min(p => p.Y);
            double mxXp = pol.Max(p => p.X), mxYp = pol.Max(p => p.Y);
            var foraBox = new List<ObjectId>(); // caixa AABB so descarta sem inspecionar

            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in bt)
                    {
                        var sm = tr.GetObject(id, OpenMode.ForRead) as SubDMesh;
                        if (sm == null || sm.Layer != camada) continue;
                        Extents3d ex;
                        try { ex = sm.GeometricExtents; }
                        catch { ex = new Extents3d(new Point3d(mnXp, mnYp, 0), new Point3d(mxXp, mxYp, 0)); }
                        // Axis-aligned box test only. A mesh whose box doesn't touch the polygon's
                        // box can't have a face centroid inside it, so its faces are counted as
                        // outside without being read.
                        if (ex.MaxPoint.X < mnXp || ex.MinPoint.X > mxXp || ex.MaxPoint.Y < mnYp || ex.MinPoint.Y > mxYp)
                        {
                            foraBox.Add(id);
                            try { r.FacesFora += sm.NumberOfFaces; } catch { }
                            continue;
                        }
                        var m = Ler(sm);
                        if (!(m.Material ?? "").StartsWith("GeoMun_Foto_", StringComparison.Ordinal))
                            r.SoFoto = false;
                        malhas.Add(m);
                        // malhas and paraErase are filled together, so index k in the rebuild loop
                        // points to the same source entity in both.
                        paraErase.Add(id);
                    }
                    tr.Commit();
                }

                if (malhas.Count == 0 && foraBox.Count == 0)
                {
                    r.Mensagem = "Nenhuma malha na camada.";
                    return r;
                }

                // Toda a reconstrucao numa transacao so.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    if (modo == ModoCorte.ManterDentro)
                    {
                        // Meshes wholly outside the box are erased only in ManterDentro. In the
                        // other modes they stay as they are.
                        foreach (ObjectId id in foraBox)
                            ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();
                    }
                    for (int k = 0; k < malhas.Count; k++)
                    {
                        var m = malhas[k];
                        var dentro = new List<int[]>();
                        var fora = new List<int[]>();
                        foreach (int[] face in m.F)
                        {
                            double cx = 0, cy = 0;
                            // A face goes by the XY average of its vertices. Triangle
                            // (0,0),(3,0),(0,3) gives (1,1). Z is ignored, and a face that crosses
                            // the edge goes wholly to one side.
                            for (int j = 0; j < face.Length; j++) { cx += m.V[face[j]][0]; cy += m.V[face[j]][1]; }
                            cx /= face.Length; cy /= face.Length;
                            if (DentroPol(pol, cx, cy)) dentro.Add(face); else fora.Add(face);
                        }
                        r.FacesDentro += dentro.Count;
                        r.FacesFora += fora.Count;
                        // nada dentro: a malha fica inteira (salvo em ManterDentro)
                        if (dentro.Count == 0 && modo != ModoCorte.ManterDentro) continue;
                        List<int[]> manter, separar = null;
                        switch (modo)
                        {
                            case ModoCorte.Extrair: manter = fora; separar = dentro; break;
                            case ModoCorte.ManterDentro: manter = dentro; break;
                            default: manter = fora; break; // Buraco
                        }
                        // In ManterDentro with every face inside, the loop skips before the erase,
                        // so the original entity is left untouched. If no face is inside, manter
                        // is empty, Construir returns null and the mesh is only erased.
                        if (fora.Count == 0 && modo == ModoCorte.ManterDentro) continue; // tudo dentro: fica como esta

                        // 1) original fora
                        ((Entity)tr.GetObject(paraErase[k], OpenMode.ForWrite)).Erase();

                        // 2) as que ficam: vestidas antes de ir pra camada original
                        var forasc = new ObjectIdCollection();
                        var bdFora = Construir(manter, m);
                        if (bdFora != null)
                        {
                            ms.AppendEntity(bdFora);
                            tr.AddNewlyCreatedDBObject(bdFora, true);
                            Vestir(bdFora, m);        // vertice+material ANTES do layer
                            PorNaCamada(tr, db, bdFora, m.Camada); // camada original
                            forasc.Add(bdFora.ObjectId); r.MalhasSaida++;
                        }
                        // 3) as de dentro (Extrair), vestidas igual, em OUTRA
                        //    camada — espelho do "Modelo 3D Recorte" do GalmeRen.
                        var bdDentro = Construir(separar, m);
                        if (bdDentro != null)
                        {
                            ms.AppendEntity(bdDentro);
                            tr.AddNewlyCreatedDBObject(bdDentro, true);
                            Vestir(bdDentro, m);
                            PorNaCamada(tr, db, bdDentro, CamadaRecorte);
                            forasc.Add(bdDentro.ObjectId); r.MalhasSaida++;
                        }
                        // VOLTA p/ o grupo MODELO3D (o original sai dele ao ser
                        // apagado).
                        if (bdFora != null) ManterNoGrupo(tr, db, bdFora.ObjectId);
                    }
                    tr.Commit();
                }
                // The input count includes the meshes rejected by the box test, not only the ones
                // that were cut.
                r.MalhasEntrada = malhas.Count + foraBox.Count;
            }

            return r;
        }

        private static Malha Ler(SubDMesh sm)
        {
            var m = new Malha { Cor = sm.Color, Camada = sm.Layer };
            // cor+material+vertices+faces: a vestimenta
            // entra INTEIRA nas partes salvas.
            try { m.Material = sm.Material; } catch { }

            Point3dCollection vs = sm.Vertices;
            for (int i = 0; i < vs.Count; i++) m.V.Add(new[] { vs[i].X, vs[i].Y, vs[i].Z });

            Int32Collection fa = sm.FaceArray;
            // FaceArray is a flat run of a count followed by that many vertex indices. For example
            // 3,0,1,2,4,2,3,5,6 holds one triangle and one quad.
            for (int i = 0; i < fa.Count;)
            {
                int n3 = fa[i++];
                // A face with fewer than 3 vertices is dropped, and its indices are skipped so the
                // reading stays aligned.
                if (n3 < 3) { i += n3; continue; } // face invalida: pula
                var f = new int[n3];
                for (int j = 0; j < n3; j++) f[j] = fa[i++];
                m.F.Add(f);
            }

            // por vertice, so se a quantidade bate com os vertices
            try
            {
                EntityColor[] cs = sm.VertexColorArray;
                // Colours are kept only when there is one per vertex, because Construir reads them
                // with the same vertex index as V.
                if (cs != null && cs.Length == m.V.Count) m.Cores = cs;
            }
            catch { }
            try
            {
                Point3dCollection tx = sm.VertexTextureArray;
                // Same rule for texture coordinates: one per vertex or none.
                if (tx != null && tx.Count == m.V.Count)
                {
                    m.Uv = new List<double[]>(tx.Count);
                    for (int i = 0; i < tx.Count; i++) m.Uv.Add(new[] { tx[i].X, tx[i].Y, tx[i].Z });
                }
            }
            catch { }
            return m;
        }

        [ThreadStatic]
        private static EntityColor[] _pendCores;
        [ThreadStatic]
        private static Point3dCollection _pendUv;

        /// <summary>
        /// Cria o SubDMesh (faces reindexadas pelos vertices realmente usados)
        /// e guarda, por thread, as cores e uv por vertice que Vestir aplica
        /// ANTES de trocar a camada. Null se vazio.
        /// </summary>
        private static SubDMesh Construir(List<int[]> faces, Malha origem)
        {
            if (faces == null || faces.Count == 0) return null;
            var map = new Dictionary<int, int>();
            var vs = new Point3dCollection();
            var cs = new List<EntityColor>();
            var uvs = new Point3dCollection();
            var fa = new Int32Collection();
            // Vertex order is rebuilt, so colours and UVs are copied in the new order alongside
            // each kept vertex.
            bool temCor = origem.Cores != null, temUv = origem.Uv != null;
            foreach (int[] face in faces)
            {
                fa.Add(face.Length);
                foreach (int vi in face)
                {
                    int nv;
                    // Only vertices used by the chosen faces are copied, renumbered in order of
                    // first use. Faces [5,7,9] and [7,9,11] give 4 vertices and the face array
                    // 3,0,1,2,3,1,2,3.
                    if (!map.TryGetValue(vi, out nv))
                    {
                        nv = vs.Count;
                        var c = origem.V[vi];
                        vs.Add(new Point3d(c[0], c[1], c[2]));
                        if (temCor) cs.Add(origem.Cores[vi]);
                        if (temUv) { var u = origem.Uv[vi]; uvs.Add(new Point3d(u[0], u[1], u[2])); }
                        map[vi] = nv;
                    }
                    fa.Add(nv);
                }
            }

            // SetSubDMesh with level 0 builds the mesh without subdivision smoothing, so the faces
            // stay exactly as cut.
            var bd = new SubDMesh();
            bd.SetSubDMesh(vs, fa, 0);
            // The colours and UVs are parked in thread-static fields, not put on the mesh. Vestir
            // must be called on this mesh before the next Construir, or the second call overwrites
            // the first one's arrays. Cortar keeps that order: it builds and dresses the kept
            // part, then builds the separated part.
            _pendCores = temCor ? cs.ToArray() : null;
            _pendUv = temUv ? uvs : null;
            return bd;
        }

        private static void Vestir(SubDMesh sm, Malha origem)
        {
            try { sm.Color = origem.Cor; } catch { }
            if (!string.IsNullOrEmpty(origem.Material))
            {
                try { sm.Material = origem.Material; } catch { }
            }
            if (_pendCores != null) { try { sm.VertexColorArray = _pendCores; } catch { } }
            if (_pendUv != null) { try { sm.VertexTextureArray = _pendUv; } catch { } }
            // Cleared after use so a later mesh without per-vertex data never picks up stale
            // colours or UVs.
            _pendCores = null; _pendUv = null;
        }

        /// <summary>Ponto dentro do poligono (regra par-impar).</summary>
        private static bool DentroPol(IList<Point2d> pol, double x, double y)
        {
            bool dentro = false;
            int n = pol.Count;
            // j starts at the last vertex, so the closing edge from the last point back to the
            // first is tested too. For the square (0,0)-(10,10), the point (5,5) crosses one edge
            // and counts as inside.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = pol[i].X, yi = pol[i].Y;
                double xj = pol[j].X, yj = pol[j].Y;
                // The test needs yi and yj on opposite sides of y, so horizontal edges never reach
                // the division and yj - yi is never zero there. The crossing is counted only to
                // the right of x.
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                    dentro = !dentro;
            }
            return dentro;
        }

        /// <summary>Liga a malha nova ao grupo MODELO3D (quieto se nao existe).</summary>
        private static void ManterNoGrupo(Transaction tr, Database db, ObjectId id)
        {
            try
            {
                var dict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
                // With no MODELO3D group, the mesh is simply left out of any group.
                if (!dict.Contains("MODELO3D")) return;
                ((Group)tr.GetObject(dict.GetAt("MODELO3D"), OpenMode.ForWrite)).Append(id);
            }
            catch { }
        }

        /// <summary>Poe a entidade recem-criada na camada, criando a camada
        /// se nao existir.</summary>
        private static void PorNaCamada(Transaction tr, Database db, Entity e, string camada)
        {
            // With no layer name, the entity keeps the layer it was given when appended.
            if (string.IsNullOrEmpty(camada)) return;
            // The layer is set even when creating it fails. If the layer doesn't exist, the catch
            // below leaves the entity where it was.
            try { EntityFactory.GarantirCamada(tr, db, camada, null); } catch { }
            try { e.Layer = camada; } catch { }
        }
    }
}
