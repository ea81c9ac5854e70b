/*
 * Reads MESH entities from a DXF file and turns them into SubDMesh panels that carry one color per
 * vertex. Preparar works outside the CAD: it parses the ENTITIES section, drops degenerate faces
 * and splits each mesh into panels of at most MaxFaces faces. For each vertex it takes a color
 * from the grid (or from the MESH's own color) and converts the point with the georeference. The
 * ref-pos Inserir then adds those panels to model space in time-bounded batches, one committed
 * transaction per call, all sharing one material; pos carries progress between calls. The other
 * Inserir overloads chain both steps in a single call.
 */
using System.Globalization;
using GalmeRen.VelbeLia.Core.Georef;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    using Bricscad.ApplicationServices;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using Teigha.Colors;
    using Teigha.DatabaseServices;
    using Teigha.Geometry;
    using Teigha.GraphicsInterface;
    using GalmeRen.VelbeLia.Core.Malha;

    /// <summary>
    /// Malha com uma COR POR VÉRTICE (SubDMesh.VertexColorArray): lê as MESH de um DXF, amostra a cor
    /// de cada vértice na grade da nuvem (ou usa a cor da própria MESH), divide em painéis de até
    /// MaxFaces faces e insere cada painel com um material branco compartilhado.
    /// </summary>
    public static class MalhaVertice
    {
        /// <summary>
        /// Faces per panel, set once in the static constructor from GM_MV_FACES when that parses to
        /// a positive number, otherwise 1000.
        /// </summary>
        static readonly int MaxFaces;

        public const string NomeMaterial = "GeoMun_CorDoVertice";

        /// <summary>Malhas de cor inseridas.</summary>
        public static readonly System.Collections.Generic.HashSet<Teigha.DatabaseServices.ObjectId> Ids = new();

        /// <summary>
        /// V holds flat x,y,z triples; F holds faces as a count followed by that many vertex
        /// indices; Cor stays -1 when the MESH has no 420 group.
        /// </summary>
        class MeshDxf { public List<double> V = new(); public List<int> F = new(); public int Cor = -1; }

        /// <summary>Lê as MESH da seção ENTITIES pelo par código/valor do DXF. Retorna null se houver
        /// outra entidade na seção.</summary>
        static List<MeshDxf> Ler(string dxf)
        {
            var cult = CultureInfo.InvariantCulture;
            var malhas = new List<MeshDxf>();
            MeshDxf atual = null;
            bool noBlocoEntit = false;
            var qtdVert = 0;
            var qtdFaces = 0;
            var qtdIdx = 0;
            double vx = 0, vy = 0;

            using var sr = new StreamReader(dxf);
            string codigo, valor;
            // Lines are consumed in code/value pairs, and the loop ends when either line is
            // missing.
            while ((codigo = sr.ReadLine()) != null && (valor = sr.ReadLine()) != null)
            {
                // A non-numeric code line throws here; the exception reaches the caller, and the
                // bool Inserir logs it.
                int cod = int.Parse(codigo.Trim(), cult);
                if (cod == 0)
                {
                    // Every 0 group ends the current entity, so later groups are ignored until a
                    // new MESH starts.
                    atual = null;
                    if (valor == "SECTION")
                    {
                        sr.ReadLine(); // pula o código do nome da seção.
                        // After SECTION come the code-2 line and the section name; only ENTITIES
                        // switches reading on, so other sections are skipped.
                        noBlocoEntit = sr.ReadLine() == "ENTITIES";
                        continue;
                    }
                    if (!noBlocoEntit) continue;
                    // Anything after the ENTITIES section ends is not read.
                    if (valor == "ENDSEC") break;
                    if (valor == "MESH")
                    {
                        atual = new MeshDxf();
                        malhas.Add(atual);
                        qtdVert = qtdFaces = qtdIdx = 0;
                        continue;
                    }
                    // A single entity of any other type rejects the whole file, not just that
                    // entity.
                    return null; // entidade diferente de MESH — abandonar.
                }
                if (atual == null) continue;
                switch (cod)
                {
                    case 420: atual.Cor = int.Parse(valor.Trim(), cult); break;
                    case 92: qtdVert = int.Parse(valor.Trim(), cult); break;
                    case 10:
                        vx = double.Parse(valor, cult);
                        break;
                    case 20:
                        vy = double.Parse(valor, cult);
                        break;
                    case 30:
                        // A vertex is built when its 30 group arrives, from the latest 10 and 20
                        // values; once the declared vertex count is used up, further coordinates
                        // add nothing.
                        if (qtdVert > 0) { atual.V.Add(vx); atual.V.Add(vy); atual.V.Add(double.Parse(valor, cult)); qtdVert--; }
                        break;
                    case 93: qtdFaces = int.Parse(valor.Trim(), cult); break;
                    // Group 94 gives the edge count, and each edge takes two 90 values, so the
                    // count is doubled to skip them.
                    case 94: qtdIdx = 2 * int.Parse(valor.Trim(), cult); break;
                    case 90:
                        // The first 90 values, as many as group 93 declared, form the face list;
                        // the edge indices after them are read and dropped.
                        if (qtdFaces > 0)
                        {
                            atual.F.Add(int.Parse(valor.Trim(), cult));
                            qtdFaces--;
                        }
                        else if (qtdIdx > 0)
                        {
                            qtdIdx--;
                        }
                        break;
                }
            }
            return malhas;
        }

        /// <summary>Face com menos de 3 vértices, vértice repetido ou triângulo de área ~0.</summary>
        static bool Degenerada(List<int> F, int p, int k, List<double> V)
        {
            // Any repeated index marks the face degenerate; the pairwise check is quadratic in the
            // face size.
            if (k < 3) return true;
            for (int i = 1; i <= k; i++)
                for (int j = i + 1; j <= k; j++)
                    if (F[p + i] == F[p + j]) return true;
            // Only triangles get the area test; polygons with more sides that have distinct
            // indices are kept.
            if (k != 3) return false;
            int a = F[p + 1] * 3, b = F[p + 2] * 3, c = F[p + 3] * 3;
            double abx = V[b] - V[a], aby = V[b + 1] - V[a + 1], abz = V[b + 2] - V[a + 2];
            double acx = V[c] - V[a], acy = V[c + 1] - V[a + 1], acz = V[c + 2] - V[a + 2];
            double cx = aby * acz - abz * acy, cy = abz * acx - abx * acz, cz = abx * acy - aby * acx;
            // The cross product AB×AC has length twice the triangle's area, so the threshold
            // discards areas below 5e-7. Example: (0,0,0),(1,0,0),(0,1,0) gives (0,0,1), squared
            // length 1, so the face is kept.
            return cx * cx + cy * cy + cz * cz < 1e-12;
        }

        /// <summary>Cria o material branco sob a transação do chamador, se ainda não existir.</summary>
        static ObjectId Material(Transaction tr, Database db)
        {
            var dic = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForRead);
            // An existing material with this name is reused unchanged, whatever its settings.
            if (dic.Contains(NomeMaterial)) return dic.GetAt(NomeMaterial);
            var mat = new Material { Name = NomeMaterial };
            dic.UpgradeOpen();
            var id = dic.SetAt(NomeMaterial, mat);
            tr.AddNewlyCreatedDBObject(mat, true);
            mat.Diffuse = new MaterialDiffuseComponent(
                new MaterialColor(Method.UseCurrent, 1.0, new EntityColor(255, 255, 255)),
                new MaterialMap());

            // Sem brilho nem reflexo.
            try { mat.Specular = new MaterialSpecularComponent(new MaterialColor(Method.Override, 0.0, new EntityColor(0, 0, 0)),
                                                           new MaterialMap(), 0.0); } catch { }
            // Each property is set in its own try, so one rejected property does not stop the
            // others.
            try { mat.Reflectivity = 0.0; } catch { }
            try { mat.TwoSided = true; } catch { }
            return id;
        }

        /// <summary>Lê e prepara os painéis, SEM tocar no CAD.</summary>
        public static Preparada Preparar(string dxf, ColoracaoNuvem.Grade grade,
                                         GeorefTransform georef)
        {
            var sw = Stopwatch.StartNew();
            var malhas = Ler(dxf);
            if (malhas == null || malhas.Count == 0)
            {
                Diag.M("MalhaVertice: " + Path.GetFileName(dxf) + " sem MESH (ou com outras entidades)");

                return null;
            }

            // Without a grid, every MESH needs its own 420 color; one without it rejects the file.
            if (grade == null && malhas.Exists(x => x.Cor < 0))
            {
                Diag.M("MalhaVertice: " + Path.GetFileName(dxf) + " sem nuvem e sem cor nas MESH");

                return null; // não insere nada.
            }

            var prep = new Preparada { Dxf = dxf, MsLer = sw.ElapsedMilliseconds };

            grade?.Cor(0, 0, 0);

            foreach (var m in malhas)
            {
                var F = m.F;
                var V = m.V;
                // p walks F face by face, and a face of k vertices takes k+1 entries.
                int p = 0;
                while (p < F.Count)
                {
                    // Vertices shared by faces in the same panel appear once; a vertex used on
                    // both sides of a panel boundary is copied into each panel.
                    var mapa = new Dictionary<int, int>(); // vértice da MESH → índice local do painel.
                    var vIdx = new List<int>();
                    var faceIdx = new List<int>();
                    int nFaces = 0;
                    while (p < F.Count && nFaces < MaxFaces)
                    {
                        int k = F[p];
                        if (Degenerada(F, p, k, V))
                        { p += k + 1; prep.Degeneradas++; continue; }
                        faceIdx.Add(k);
                        for (int i = 1; i <= k; i++)
                        {
                            int sv = F[p + i];
                            if (!mapa.TryGetValue(sv, out int idx)) { idx = vIdx.Count; vIdx.Add(sv); mapa[sv] = idx; }
                            faceIdx.Add(idx);
                        }
                        p += k + 1;
                        nFaces++;
                    }
                    if (nFaces == 0 || vIdx.Count < 3) continue;

                    var cores = new EntityColor[vIdx.Count];
                    var pts = new Point3d[vIdx.Count];
                    for (int i = 0; i < vIdx.Count; i++)
                    {
                        int o = vIdx[i] * 3;
                        double x = V[o], y = V[o + 1], z = V[o + 2];
                        // The grid is sampled at the original world coordinates, before the
                        // georeference; without a grid, the MESH's 420 value is split by shifts,
                        // so 0xFF8000 gives (255,128,0).
                        if (grade != null)
                        {
                            var c = grade.Cor(x, y, z);
                            cores[i] = new EntityColor(c[0], c[1], c[2]);
                        }
                        else
                        {
                            // Fallback: cor do próprio DXF.
                            cores[i] = new EntityColor((byte)(m.Cor >> 16), (byte)(m.Cor >> 8), (byte)m.Cor);
                        }

                        // Only the points go into drawing coordinates.
                        var p1 = georef.MundoParaDesenho(x, y, z);
                        pts[i] = new Point3d(p1.Item1, p1.Item2, p1.Item3);
                    }
                    // Each panel stores drawing-space points, a face list with local indices,
                    // colors matched to the points, and its face count.
                    prep.Pecas.Add((pts, faceIdx.ToArray(), cores, nFaces));
                    prep.Faces += nFaces;
                    prep.Vertices += vIdx.Count;
                }
            }
            // MsCor covers everything after reading: splitting, coloring and transforming.
            prep.MsCor = sw.ElapsedMilliseconds - prep.MsLer;
            if (prep.Pecas.Count <= 0)
            {
                return null;
            }
            return prep;
        }

        /// <summary>Insere painéis começando em pos, com orçamento de tempo por chamada (ao menos um
        /// painel por chamada). Retorna quantos painéis inseriu. Transação própria commitada por
        /// chamada; material compartilhado.</summary>
        public static int Inserir(Preparada prep, string camada, ref int pos, long orcamentoMs)
        {
            var sw = Stopwatch.StartNew();

            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;

            int feitos = 0;

            var sub = new Stopwatch();
            ObjectId matId;
            BlockTableRecord ms;
            (Point3d[] vertices, int[] faceIdx, EntityColor[] cores, int nFaces) p;
            ObjectId id;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                EntityFactory.GarantirCamada(tr, db, camada, null);
                matId = Material(tr, db);
                ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // At least one panel is inserted per call even over budget; after that, insertion
                // stops once elapsed time passes two-thirds of orcamentoMs, leaving room for the
                // commit. For example, a 30 ms budget stops after the first panel that ends past
                // 20 ms.
                while (pos < prep.Pecas.Count && (feitos == 0 || sw.ElapsedMilliseconds < orcamentoMs * 2/3))
                {
                    // pos advances before the panel is built, so the caller's pos already points
                    // to the next panel, and the message at 579 shows a one-based panel number.
                    p = prep.Pecas[pos++];
                    sub.Restart();
                    var faces = new Int32Collection(p.faceIdx.Length);
                    foreach (int v in p.faceIdx) faces.Add(v);
                    var sm = new SubDMesh();

                    sm.SetDatabaseDefaults(db);
                    sm.SetSubDMesh(new Point3dCollection(p.vertices), faces, 0);
                    prep.TSet += sub.ElapsedTicks; sub.Restart();
                    id = ms.AppendEntity(sm);
                    tr.AddNewlyCreatedDBObject(sm, true);
                    // If the layer cannot be set, the mesh keeps its database-default layer.
                    try { sm.Layer = camada; } catch { }
                    sm.MaterialId = matId;
                    prep.TApp += sub.ElapsedTicks; sub.Restart();
                    // If the colors are rejected, the mesh is still kept without them, and SemCor
                    // counts it.
                    try { sm.VertexColorArray = p.cores; }
                    catch (Exception ex)
                    {
                        prep.SemCor++;

                        // Só as primeiras falhas vão para o diagnóstico.
                        if (prep.SemCor <= 3) Diag.M("MalhaVertice: malha " + pos + " sem cor (" + ex.Message + ")");
                    }
                    prep.TVc += sub.ElapsedTicks;
                    // Ids grows across calls and files and is not cleared here.
                    Ids.Add(id);

                    feitos++;
                }
                sub.Restart();
                tr.Commit();
                prep.TCommit += sub.ElapsedTicks;
            }

            // MsCad and Lotes add up over all batches of the same Preparada.
            prep.MsCad += sw.ElapsedMilliseconds;
            prep.Lotes++;
            Core.Cronometro.Add("BricsCAD: inserir malha com cor por vertice", sw.Elapsed.TotalMilliseconds,
                                $"{prep.Faces} faces em {prep.Pecas.Count} malhas, {prep.Lotes} lote(s)");
            // The summary is logged once, when the last panel has been inserted.
            if (pos >= prep.Pecas.Count)
                Diag.M($"MalhaVertice: {Path.GetFileName(prep.Dxf)} -> {prep.Pecas.Count} malha(s) de ate {MaxFaces} faces ({prep.SemCor} sem cor), {prep.Faces} faces ({prep.Degeneradas} degeneradas descartadas), {prep.Vertices} vertices"
                     + $" | fora do CAD: ler {prep.MsLer} ms, cor {prep.MsCor} ms"
                     + $" | no CAD: {prep.MsCad} ms em {prep.Lotes} lote(s) (SetSubDMesh {Ms(prep.TSet)}, anexar {Ms(prep.TApp)}, VertexColorArray {Ms(prep.TVc)}, commit {Ms(prep.TCommit)})");
            return feitos;
        }

        /// <summary>
        /// The budget long.MaxValue/4 lets every panel go in one call, and keeps orcamentoMs * 2
        /// from overflowing.
        /// </summary>
        public static int Inserir(Preparada prep, string camada)
        { int pos = 0; return Inserir(prep, camada, ref pos, long.MaxValue / 4); }

        /// <summary>
        /// Multiplies before dividing to keep precision; at 10,000,000 ticks per second, 25,000,000
        /// ticks give 2500 ms.
        /// </summary>
        static long Ms(long ticks) => ticks * 1000 / Stopwatch.Frequency;

        /// <summary>Prepara e insere de uma vez as MESH do DXF com a cor de cada vértice amostrada em `grade`.
        /// Retorna false quando não dá (caller cai nas outras vias).</summary>
        public static bool Inserir(string dxf, ColoracaoNuvem.Grade grade,
                                   GeorefTransform georef, string camada)
        {
            // Returns false when preparation yields nothing or no panel was inserted; any
            // exception is logged and also gives false.
            try { var prep = Preparar(dxf, grade, georef); return prep != null && Inserir(prep, camada) > 0; }
            catch (Exception ex) { Diag.M("MalhaVertice: falhou em " + Path.GetFileName(dxf) + ": " + ex); return false; }
        }

        static MalhaVertice()
        {
            // Faces por painel: GM_MV_FACES (se > 0) ou 1000.
            MaxFaces = int.TryParse(Environment.GetEnvironmentVariable("GM_MV_FACES"), out var n) && n > 0 ? n : 1000;
        }

        public class Preparada
        {
            public string Dxf;
            public readonly List<(Point3d[] vertices, int[] faceIdx, EntityColor[] cores, int nFaces)> Pecas = new();
            public int Faces, Vertices, Degeneradas; public long MsLer, MsCor, MsCad;
            /// <summary>Ticks gastos dentro do CAD, por etapa.</summary>
            public long TSet, TApp, TVc, TCommit; public int Lotes;
            public int SemCor;
        }
    }
}
