/*
 * Edits the drawing's mesh entities on one layer, either cutting them with a 2D contour or
 * bundling them into a single persistent group named MODELO3D. Cutting reads each mesh into a
 * plain Malha copy, sorts its faces by whether each face's XY centroid lies inside the polygon,
 * erases the original, and rebuilds new meshes from the chosen face sets. Colors and texture
 * coordinates are re-applied to each new mesh through two thread-static fields that Construir
 * fills and Vestir consumes, so each Construir must be followed by its Vestir before the next
 * Construir. Meshes produced by a cut rejoin the MODELO3D group when that group exists, and a
 * separate pass can move every group member onto one target layer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core;
using Color = Autodesk.AutoCAD.Colors.Color;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Edição de malhas (faces únicas com cor e material).
    ///   • Cortar(contorno): extrai/recorta/buraco aproveitando vértices, cores e textura p/ a textura seguir.
    ///   • Agrupar(camada): funde malhas em um grupo (persistente no DWG).
    /// </summary>
    public static class MalhaEdicao
    {
        /// <summary>
        /// Layer that receives the inside part of each mesh in Extrair mode; PorNaCamada creates it
        /// if the drawing lacks it.
        /// </summary>
        public const string CamadaRecorte = "Modelo 3D Recorte";

        /// <summary>
        /// Chooses which face set of each mesh survives a cut and where it goes; Cortar's switch
        /// maps the modes to face lists.
        /// </summary>
        public enum ModoCorte
        {
            /// <summary>Corta: a parte de fora fica na camada de origem e a
            /// parte interna vai para a camada de recorte (padrão).</summary>
            Extrair,

            /// <summary>Fica só a parte de dentro do contorno; as malhas
            /// totalmente fora do contorno são apagadas.</summary>
            ManterDentro,

            /// <summary>Faz um buraco dentro do contorno, mantendo só a parte de fora.</summary>
            Buraco
        }

        /// <summary>
        /// Counters and message returned by Agrupar and Cortar; callers read Mensagem for the empty
        /// or invalid cases.
        /// </summary>
        public class Resultado
        {
            public int MalhasEntrada;
            /// <summary>
            /// Counts the meshes created by a cut (kept part plus cut-out part); Agrupar sets it to
            /// 1 for the single group.
            /// </summary>
            public int MalhasSaida;
            /// <summary>
            /// Face counts are summed over all processed meshes; FacesFora also includes every face
            /// of meshes whose extents miss the contour's box.
            /// </summary>
            public int FacesDentro;
            public int FacesFora;
            public string Mensagem = "";
            /// <summary>
            /// Starts true and is cleared by any mesh inside the box whose material name lacks the
            /// GeoMun_Foto_ prefix, so it stays true when no mesh was read.
            /// </summary>
            public bool SoFoto = true;
        }

        public static Resultado Agrupar(Document doc, string camada)
        {
            // The finally block hands the elapsed milliseconds to Cronometro.Add even when the
            // grouping throws.
            Stopwatch t0 = Stopwatch.StartNew();
            try { return Agrupar_Medido(doc, camada); }
            finally { Cronometro.Add("ZWCAD: agrupar malhas (grupo MODELO3D)", t0.Elapsed.TotalMilliseconds); }
        }

        private static Resultado Agrupar_Medido(Document doc, string camada)
        {
            Database db = doc.Database;
            Resultado r = new Resultado();
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                ObjectIdCollection ids = new ObjectIdCollection();
                // Only SubDMesh entities whose layer matches exactly (case-sensitive) are
                // collected.
                foreach (ObjectId id in ms)
                {
                    SubDMesh sm = tr.GetObject(id, OpenMode.ForRead) as SubDMesh;
                    if (sm != null && sm.Layer == camada) ids.Add(id);
                }
                // Commits the read-only transaction and returns with MalhasEntrada still 0 when
                // the layer holds no mesh.
                if (ids.Count == 0) { r.Mensagem = "Nenhuma malha na camada."; tr.Commit(); return r; }
                // apaga os grupos MODELO3D antigos antes de criar o novo
                DBDictionary gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                List<string> velhos = new List<string>();
                // Keys are copied to a list first because the dictionary is enumerated here and
                // its entries are erased afterwards; any key starting with MODELO3D, in any case,
                // is removed.
                foreach (DBDictionaryEntry de in gd)
                    if (de.Key.StartsWith("MODELO3D", StringComparison.OrdinalIgnoreCase)) velhos.Add(de.Key);
                foreach (string k in velhos)
                {
                    // Errors while erasing an old group are swallowed so one unreadable entry does
                    // not stop the new group from being built.
                    try { tr.GetObject(gd.GetAt(k), OpenMode.ForWrite).Erase(); } catch { }
                }
                // The second argument makes the group selectable; registering it under the fixed
                // key MODELO3D is what ForcarCamadaDoGrupo and ManterNoGrupo look up later.
                Group g = new Group("Modelo 3D unificado", true);
                gd.SetAt("MODELO3D", g);
                tr.AddNewlyCreatedDBObject(g, true);
                g.Append(ids);
                tr.Commit();
                r.MalhasEntrada = ids.Count;
                r.MalhasSaida = 1;
                r.Mensagem = "grupo \"MODELO3D\" (" + ids.Count + " malhas)";
            }
            return r;
        }

        /// <summary>
        /// Depois do flatten, o ZWCAD pode deixar o grupo MODELO3D e algumas malhas
        /// fora da camada destino.  Esta passada final garante que TODAS as malhas do
        /// grupo final fiquem na camada escolhida, preservando a cor por fonte.
        /// </summary>
        public static int ForcarCamadaDoGrupo(Document doc, string camada)
        {
            Stopwatch t0 = Stopwatch.StartNew();
            try { return ForcarCamadaDoGrupo_Medido(doc, camada); }
            finally { Cronometro.Add("ZWCAD: mover o grupo p/ a camada final", t0.Elapsed.TotalMilliseconds); }
        }

        /// <summary>
        /// Works in three transactions: prepare the layer, collect the members to move, then
        /// rewrite them, so the target layer is committed before any entity is pointed at it.
        /// </summary>
        private static int ForcarCamadaDoGrupo_Medido(Document doc, string camada)
        {
            Database db = doc.Database;
            int moved = 0;
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                    LayerTableRecord ltr;
                    if (!lt.Has(camada))
                    {
                        ltr = new LayerTableRecord { Name = camada };
                        lt.Add(ltr);
                        tr.AddNewlyCreatedDBObject(ltr, true);
                    }
                    else ltr = (LayerTableRecord)tr.GetObject(lt[camada], OpenMode.ForWrite);
                    // Each flag is cleared in its own try so a failure on one does not skip the
                    // others; the layer ends up thawed, on and unlocked.
                    try { if (ltr.IsFrozen) ltr.IsFrozen = false; } catch { }
                    try { ltr.IsOff = false; } catch { }
                    try { ltr.IsLocked = false; } catch { }
                    tr.Commit();
                }

                List<KeyValuePair<ObjectId, Color>> itens = new List<KeyValuePair<ObjectId, Color>>();
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
                    // Without a MODELO3D group nothing is moved and 0 is returned.
                    if (!gd.Contains("MODELO3D")) { tr.Commit(); return 0; }
                    Group g = (Group)tr.GetObject(gd.GetAt("MODELO3D"), OpenMode.ForRead);
                    LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId id in g.GetAllEntityIds())
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e == null || e.IsErased) continue;
                        // Members already on the target layer (compared case-insensitively) are
                        // skipped and not counted.
                        if (string.Equals(e.Layer, camada, StringComparison.OrdinalIgnoreCase)) continue;
                        Color c = null;
                        // For a ByLayer entity the current layer's color is captured, so that
                        // after the move it keeps the color it showed before instead of taking the
                        // target layer's color; explicit colors are left as null and untouched.
                        if (e.Color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByLayer)
                        {
                            try { LayerTableRecord atual = (LayerTableRecord)tr.GetObject(lt[e.Layer], OpenMode.ForRead); c = atual.Color; }
                            catch { c = null; }
                        }
                        itens.Add(new KeyValuePair<ObjectId, Color>(id, c));
                    }
                    tr.Commit();
                }
                // Returns 0 before opening the write transaction when every member already sits on
                // the target layer.
                if (itens.Count == 0) return 0;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (KeyValuePair<ObjectId, Color> kv in itens)
                    {
                        try
                        {
                            // The last argument forces the open even when the entity sits on a
                            // locked layer, and erased entities are not opened.
                            Entity e = tr.GetObject(kv.Key, OpenMode.ForWrite, false, true) as Entity;
                            if (e == null) continue;
                            if (kv.Value != null) e.Color = kv.Value;
                            e.Layer = camada;
                            moved++;
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            return moved;
        }

        // ------------------------------------------------------------ cortar
        public static Resultado Cortar(Document doc, string camada, IList<Point2d> pol, ModoCorte modo)
        {
            Database db = doc.Database;
            Resultado r = new Resultado();
            // A contour needs at least three points to enclose an area; nothing is read or changed
            // otherwise.
            if (pol == null || pol.Count < 3) { r.Mensagem = "Contorno inválido."; return r; }

            List<Malha> malhas = new List<Malha>();
            List<ObjectId> ids = new List<ObjectId>();
            // caixa do contorno p/ nem considerar malhas que não se tocam
            double minX = pol.Min(p => p.X), minY = pol.Min(p => p.Y);
            double maxX = pol.Max(p => p.X), maxY = pol.Max(p => p.Y);
            List<ObjectId> foraCaixa = new List<ObjectId>();
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        SubDMesh sm = tr.GetObject(id, OpenMode.ForRead) as SubDMesh;
                        if (sm == null || sm.Layer != camada) continue;
                        Extents3d ex;
                        try { ex = sm.GeometricExtents; }
                        catch { ex = new Extents3d(new Point3d(minX, minY, 0), new Point3d(maxX, maxY, 0)); }
                        if (ex.MaxPoint.X < minX || ex.MinPoint.X > maxX || ex.MaxPoint.Y < minY || ex.MinPoint.Y > maxY)
                        {
                            // These meshes are untouched in Extrair and Buraco modes and erased
                            // only in ManterDentro mode.
                            foraCaixa.Add(id);
                            try { r.FacesFora += sm.NumberOfFaces; } catch { }
                            continue;
                        }
                        Malha m = Ler(sm);
                        if (!((m.Material ?? "").StartsWith("GeoMun_Foto_", StringComparison.Ordinal))) r.SoFoto = false;
                        malhas.Add(m);
                        ids.Add(id);
                    }
                    tr.Commit();
                }
                // When meshes exist on the layer but all lie outside the box, the second
                // transaction still runs so ManterDentro can erase them.
                if (malhas.Count == 0 && foraCaixa.Count == 0) { r.Mensagem = "Nenhuma malha na camada."; return r; }

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    if (modo == ModoCorte.ManterDentro)
                        foreach (ObjectId id in foraCaixa)
                            ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();
                    for (int i = 0; i < malhas.Count; i++)
                    {
                        Malha m = malhas[i];
                        List<int[]> dentro = new List<int[]>(), fora = new List<int[]>();
                        foreach (int[] f in m.F)
                        {
                            // The face is classified by the average XY of its vertices; Z is
                            // ignored, so the contour acts as a vertical prism. Example: a
                            // triangle at (0,0),(3,0),(0,3) is tested at (1,1).
                            double cx = 0, cy = 0;
                            for (int k = 0; k < f.Length; k++) { cx += m.V[f[k]][0]; cy += m.V[f[k]][1]; }
                            cx /= f.Length; cy /= f.Length;
                            if (DentroPol(pol, cx, cy)) dentro.Add(f); else fora.Add(f);
                        }
                        r.FacesDentro += dentro.Count;
                        r.FacesFora += fora.Count;
                        // A mesh with no inside faces is left as it was in Extrair and Buraco
                        // modes, and a mesh wholly inside is left as it was in ManterDentro mode;
                        // neither is erased or counted in MalhasSaida.
                        if (dentro.Count == 0 && modo != ModoCorte.ManterDentro) continue;
                        if (fora.Count == 0 && modo == ModoCorte.ManterDentro) continue;

                        List<int[]> manter;
                        List<int[]> extParte = null;
                        switch (modo)
                        {
                            // In ManterDentro mode a mesh inside the box but with no face inside
                            // the contour gets an empty kept list, so Construir returns null and
                            // the mesh is only erased.
                            case ModoCorte.ManterDentro: manter = dentro; break;
                            case ModoCorte.Extrair: manter = fora; extParte = dentro; break;
                            default: manter = fora; break; // Buraco
                        }

                        // apaga o original visível
                        ((Entity)tr.GetObject(ids[i], OpenMode.ForWrite)).Erase();

                        // 1) a parte que fica na camada de origem
                        var novosIds = new ObjectIdCollection();
                        // Construir leaves the colors and texture coordinates pending; the Vestir
                        // call after appending must happen before the next Construir, which
                        // overwrites them.
                        SubDMesh nova = Construir(manter, m);
                        if (nova != null)
                        {
                            ms.AppendEntity(nova);
                            tr.AddNewlyCreatedDBObject(nova, true);
                            Vestir(nova, m);
                            // The kept part goes back to the layer read from the original mesh.
                            PorNaCamada(tr, db, nova, m.Camada);
                            novosIds.Add(nova.ObjectId);
                            r.MalhasSaida++;
                        }
                        // 2) a parte cortada vai pra camada "recorte" (p/ render em lote)
                        if (extParte != null)
                        {
                            SubDMesh recorte = Construir(extParte, m);
                            if (recorte != null)
                            {
                                ms.AppendEntity(recorte);
                                tr.AddNewlyCreatedDBObject(recorte, true);
                                Vestir(recorte, m);
                                PorNaCamada(tr, db, recorte, CamadaRecorte);
                                novosIds.Add(recorte.ObjectId);
                                r.MalhasSaida++;
                            }
                        }
                        // Only the kept part is appended to MODELO3D; the cut-out piece on the
                        // recorte layer is not added.
                        if (nova != null) ManterNoGrupo(tr, db, nova.ObjectId);
                    }
                    tr.Commit();
                }
                // Counts both meshes read for splitting and meshes skipped by the box test.
                r.MalhasEntrada = malhas.Count + foraCaixa.Count;
            }
            return r;
        }

        // ---------------------------------------------------------- leitura
        private class Malha
        {
            public System.Collections.Generic.List<double[]> V = new System.Collections.Generic.List<double[]>();
            public System.Collections.Generic.List<int[]> F = new System.Collections.Generic.List<int[]>();
            public Autodesk.AutoCAD.Colors.EntityColor[] Cores;
            public System.Collections.Generic.List<double[]> Uv;
            public string Material;
            public Autodesk.AutoCAD.Colors.Color Cor;
            public string Camada;
        }

        private static Malha Ler(SubDMesh sm)
        {
            // Color and layer are kept so Vestir and PorNaCamada can give the rebuilt pieces the
            // same look and layer.
            Malha m = new Malha { Cor = sm.Color, Camada = sm.Layer };
            try { m.Material = sm.Material; } catch { }
            Point3dCollection vs = sm.Vertices;
            for (int i = 0; i < vs.Count; i++) m.V.Add(new double[] { vs[i].X, vs[i].Y, vs[i].Z });
            Int32Collection fa = sm.FaceArray;
            // FaceArray is a flat list where each face is its vertex count followed by that many
            // indices; e.g. [3,0,1,2,4,2,3,4,5] gives faces [0,1,2] and [2,3,4,5].
            for (int i = 0; i < fa.Count;)
            {
                int n = fa[i++];
                // Entries with fewer than three vertices are skipped by advancing past their
                // indices.
                if (n < 3) { i += n; continue; }
                int[] f = new int[n];
                for (int k = 0; k < n; k++) f[k] = fa[i++];
                m.F.Add(f);
            }
            try
            {
                EntityColor[] vc = sm.VertexColorArray;
                // Vertex colors are kept only when there is exactly one per vertex, since
                // Construir indexes them by the original vertex number.
                if (vc != null && vc.Length == m.V.Count) m.Cores = vc;
            }
            catch { }
            try
            {
                Point3dCollection uv = sm.VertexTextureArray;
                // Texture coordinates follow the same one-per-vertex rule; when absent, Uv stays
                // null and the new meshes get none.
                if (uv != null && uv.Count == m.V.Count)
                {
                    m.Uv = new List<double[]>(uv.Count);
                    for (int i = 0; i < uv.Count; i++) m.Uv.Add(new double[] { uv[i].X, uv[i].Y, uv[i].Z });
                }
            }
            catch { }
            return m;
        }

        private static SubDMesh Construir(List<int[]> faces, Malha origem)
        {
            // An empty face set yields null, which Cortar uses to skip creating that piece.
            if (faces == null || faces.Count == 0) return null;
            // remapeia só os vértices usados
            Dictionary<int, int> mapa = new Dictionary<int, int>();
            Point3dCollection pts = new Point3dCollection();
            List<EntityColor> cores = new List<EntityColor>();
            Point3dCollection uvs = new Point3dCollection();
            Int32Collection idx = new Int32Collection();
            bool temCor = origem.Cores != null;
            bool temUv = origem.Uv != null;
            // Each face is written as its count then its remapped indices; a vertex seen for the
            // first time gets the next free index and carries its color and UV with it. Example:
            // faces [[4,7,9],[7,9,12]] give points for 4,7,9,12 as 0,1,2,3 and idx
            // [3,0,1,2,3,1,2,3].
            foreach (int[] face in faces)
            {
                idx.Add(face.Length);
                foreach (int vi in face)
                {
                    int novo;
                    if (!mapa.TryGetValue(vi, out novo))
                    {
                        novo = pts.Count;
                        double[] v = origem.V[vi];
                        pts.Add(new Autodesk.AutoCAD.Geometry.Point3d(v[0], v[1], v[2]));
                        if (temCor) cores.Add(origem.Cores[vi]);
                        if (temUv) { double[] t = origem.Uv[vi]; uvs.Add(new Autodesk.AutoCAD.Geometry.Point3d(t[0], t[1], t[2])); }
                        mapa[vi] = novo;
                    }
                    idx.Add(novo);
                }
            }
            SubDMesh sm = new SubDMesh();
            // The final argument sets the smoothing level to 0, so the new mesh keeps the original
            // flat faces.
            sm.SetSubDMesh(pts, idx, 0);
            // Colors and UVs are not set here; they are parked for the following Vestir call.
            _pendCores = temCor ? cores.ToArray() : null;
            _pendUv = temUv ? uvs : null;
            return sm;
        }

        // cores e uv precisam entrar DEPOIS do SubDMesh ser adicionado ao espaço
        [ThreadStatic] private static EntityColor[] _pendCores;
        /// <summary>
        /// ThreadStatic keeps the parked data separate per thread, so only the Construir and Vestir
        /// pair on the same thread share it.
        /// </summary>
        [ThreadStatic] private static Point3dCollection _pendUv;

        private static void Vestir(SubDMesh sm, Malha origem)
        {
            // Every property is set in its own try so a rejected color, material, color array or
            // UV array does not block the rest.
            try { sm.Color = origem.Cor; } catch { }
            if (!string.IsNullOrEmpty(origem.Material)) { try { sm.Material = origem.Material; } catch { } }
            if (_pendCores != null) { try { sm.VertexColorArray = _pendCores; } catch { } }
            if (_pendUv != null) { try { sm.VertexTextureArray = _pendUv; } catch { } }
            // Clearing the parked data stops it from being applied to a later mesh whose Construir
            // had none.
            _pendCores = null; _pendUv = null;
        }

        /// <summary>Põe a entidade na camada indicada; cria a camada se faltar.</summary>
        private static void PorNaCamada(Transaction tr, Database db, Entity e, string camada)
        {
            // A null or empty layer name leaves the entity on the layer it was created with.
            if (string.IsNullOrEmpty(camada)) return;
            try { EntityFactory.GarantirCamada(tr, db, camada); } catch { }
            try { e.Layer = camada; } catch { /* sem camada válida: fica onde ficaria */ }
        }

        /// <summary>Acrescenta a malha ao grupo MODELO3D, se ele existir.</summary>
        private static void ManterNoGrupo(Transaction tr, Database db, ObjectId id)
        {
            try
            {
                DBDictionary gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
                // Cut pieces join the group only when Agrupar has created it earlier; no group is
                // created here.
                if (!gd.Contains("MODELO3D")) return; // nunca foi agrupada → continua assim
                ((Group)tr.GetObject(gd.GetAt("MODELO3D"), OpenMode.ForWrite)).Append(id);
            }
            catch { /* grupo sumiu: a malha continua avulsa */ }
        }

        // ---------------------------------------------------- ponto no polígono
        private static bool DentroPol(IList<Point2d> pol, double x, double y)
        {
            bool dentro = false;
            int n = pol.Count;
            // Even-odd ray test: a horizontal ray from (x,y) toward +X toggles the state at each
            // edge it crosses. The (yi > y) != (yj > y) check makes the division safe, because it
            // only passes when yi and yj differ. Example: square (0,0),(10,0),(10,10),(0,10) with
            // (5,5) crosses only the right edge at x=10, so it is inside.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = pol[i].X, yi = pol[i].Y, xj = pol[j].X, yj = pol[j].Y;
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) dentro = !dentro;
            }
            return dentro;
        }
    }
}
