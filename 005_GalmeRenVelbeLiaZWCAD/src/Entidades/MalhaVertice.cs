// MalhaVertice.cs — malhas de face "nativas" para o ZWCAD.
//
// Le as entidades MESH de um DXF, divide-as em pecas de ate MaxFaces faces,
// colore cada vertice (grade da nuvem ou cor da propria MESH) e insere cada
// peca como SubDMesh com cor por vertice, em lotes.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Georef;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.ApplicationServices;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades {
    public static class MalhaVertice {
        private class MeshDxf {
            public List<double> V = new List<double>();   // x,y,z
            public List<int> F = new List<int>();         // n v0 v1 ...
            public int Cor = -1;                          // cor do desenho (RGB)
        }

        // Le as MESH da secao ENTITIES. Qualquer outra entidade na secao devolve null.
        // 420 = cor RGB, 92 = numero de vertices, 93 = tamanho da lista de faces,
        // 94 = numero de arestas (os pares de 90 que as seguem sao ignorados).
        private static List<MeshDxf> Ler(string dxf) {
            var inv = CultureInfo.InvariantCulture;
            var meshes = new List<MeshDxf>();
            MeshDxf m = null;
            bool secEnts = false;
            int buraco = 0, nf = 0, nv = 0;
            double x = 0, y = 0;
            using (var rd = new StreamReader(dxf)) {
                string cod;
                while ((cod = rd.ReadLine()) != null) {
                    string val = rd.ReadLine();
                    if (val == null) break;
                    int g = int.Parse(cod.Trim(), inv);
                    if (g == 0) {
                        m = null;
                        // The name after SECTION is read as the pair of lines "2" then the name.
                        // secEnts is reset at every section start, so only ENTITIES content is
                        // parsed.
                        if (val == "SECTION") { rd.ReadLine(); secEnts = rd.ReadLine() == "ENTITIES"; }
                        else if (secEnts) {
                            if (val == "ENDSEC") break;
                            // A single entity of any other type rejects the whole file, and
                            // Preparar then reports it and returns null.
                            if (val != "MESH") return null;
                            m = new MeshDxf(); meshes.Add(m);
                            nv = nf = buraco = 0;
                        }
                        continue;
                    }
                    if (m == null) continue;
                    switch (g) {
                        case 420: m.Cor = int.Parse(val.Trim(), inv); break;
                        case 92: nv = int.Parse(val.Trim(), inv); break;
                        case 10: x = double.Parse(val, inv); break;
                        case 20: y = double.Parse(val, inv); break;
                        case 30:
                            // A vertex is stored only when its group 30 arrives, so x and y hold
                            // the last 10 and 20 seen. Once nv reaches zero, any further 10/20/30
                            // triplets in the same MESH are ignored.
                            if (nv > 0) { m.V.Add(x); m.V.Add(y); m.V.Add(double.Parse(val, inv)); nv--; }
                            break;
                        case 93: nf = int.Parse(val.Trim(), inv); break;
                        // Each edge is listed as two group 90 values, so 94 = 5 means the next 10
                        // group 90 values are discarded. This only works because 93 comes first
                        // and its face list is drained by nf.
                        case 94: buraco = 2 * int.Parse(val.Trim(), inv); break;
                        case 90:
                            if (nf > 0) { m.F.Add(int.Parse(val.Trim(), inv)); nf--; }
                            else if (buraco > 0) buraco--;
                            break;
                    }
                }
            }
            return meshes;
        }

        // Face degenerada: menos de 3 vertices, vertice repetido ou triangulo sem area.
        private static bool Degenerada(List<int> F, int p, int k, List<double> V) {
            if (k < 3) return true;
            for (int a = 1; a <= k; a++)
                for (int b = a + 1; b <= k; b++) if (F[p + a] == F[p + b]) return true;
            // Quads and larger faces are checked only for repeated indices, not for collinear
            // vertices.
            if (k != 3) return false;                       // quad: vertices distintos basta
            // Each vertex takes three slots in V, so vertex index i starts at V[3*i]. The doubles
            // are only turned back into ints for indexing.
            double ax = F[p + 1] * 3, bx = F[p + 2] * 3, cx = F[p + 3] * 3;
            double e1x = V[(int)bx] - V[(int)ax], e1y = V[(int)bx + 1] - V[(int)ax + 1], e1z = V[(int)bx + 2] - V[(int)ax + 2];
            double e2x = V[(int)cx] - V[(int)ax], e2y = V[(int)cx + 1] - V[(int)ax + 1], e2z = V[(int)cx + 2] - V[(int)ax + 2];
            double nx = e1y * e2z - e1z * e2y, ny = e1z * e2x - e1x * e2z, nz = e1x * e2y - e1y * e2x;
            // The squared length of the cross product is 4 times the squared area. The threshold
            // therefore rejects triangles whose area is below 5e-7 drawing-file units squared.
            return nx * nx + ny * ny + nz * nz < 1e-12;     // area do triangulo
        }

        public static readonly HashSet<ObjectId> Ids = new HashSet<ObjectId>();
        // Faces por peca (SubDMesh); ajustavel por GM_MV_FACES.
        private static readonly int MaxFaces;
        static MalhaVertice() {
            int v;
            // A missing, non-numeric, zero or negative value falls back to 1000.
            MaxFaces = int.TryParse(Environment.GetEnvironmentVariable("GM_MV_FACES"), out v) && v > 0 ? v : 1000;
        }
        public const string NomeMaterial = "GeoMun_CorDoVertice";
        private static ObjectId Material(Transaction tr, Database db) {
            var mats = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForRead);
            // The material is reused by name, so it is created once per drawing and shared by
            // every piece.
            if (mats.Contains(NomeMaterial)) return mats.GetAt(NomeMaterial);
            var m = new Material { Name = NomeMaterial };
            mats.UpgradeOpen();
            var id = mats.SetAt(NomeMaterial, m);
            tr.AddNewlyCreatedDBObject(m, true);
            // The diffuse colour is white so that the vertex colours are not tinted.
            m.Diffuse = new ZwSoft.ZwCAD.GraphicsInterface.MaterialDiffuseComponent(new ZwSoft.ZwCAD.GraphicsInterface.MaterialColor(
                ZwSoft.ZwCAD.GraphicsInterface.Method.UseDefault, 1.0, new EntityColor(255, 255, 255)), new ZwSoft.ZwCAD.GraphicsInterface.MaterialMap());
            // Cor limpa = dado: sem especular branco e reflexo que lavem o mapa.
            // Em Override, brilho 0 zera o calculo.
            try {
                m.Specular = new ZwSoft.ZwCAD.GraphicsInterface.MaterialSpecularComponent(new ZwSoft.ZwCAD.GraphicsInterface.MaterialColor(
                    ZwSoft.ZwCAD.GraphicsInterface.Method.Override, 0.0, new EntityColor(0, 0, 0)), new ZwSoft.ZwCAD.GraphicsInterface.MaterialMap(), 0.0);
            } catch { }
            try { m.Reflectivity = 0.0; } catch { }
            // Dupla face: as faces nao tem orientacao garantida.
            try { m.TwoSided = true; } catch { }
            return id;
        }

        // Prepara FORA do CAD: le o DXF, monta as pecas e colore os vertices.
        public class Preparada {
            public string Dxf;
            public int Faces, Vertices, Degeneradas;
            public long MsLer, MsCor, MsCad;      // custo: ler DXF | colorir | inserir
            public long TSet, TApp, TVc, TCommit; // custo somado de cada passo da insercao,
                                                  // em ticks do Stopwatch.
            public int Lotes;                     // transacoes abertas no desenho
            public int SemCor;                    // pecas que nao receberam cor de vertice
            // As pecas (MaxFaces cada) ficam prontas para Inserir, que pode
            // parar entre elas quando estoura o orcamento.
            public readonly List<(Point3d[] V, int[] F, EntityColor[] C, int Faces)> Pecas
                = new List<(Point3d[], int[], EntityColor[], int)>();
        }

        public static Preparada Preparar(string dxf, ColoracaoNuvem.Grade grade, GeorefTransform georef) {
            var sw = Stopwatch.StartNew();
            var meshes = Ler(dxf);
            if (meshes == null || meshes.Count == 0) { Diag.M("MalhaVertice: " + Path.GetFileName(dxf) + " sem MESH (ou com outras entidades)"); return null; }
            // Cor vem da grade (Z mundo); sem ela, a cor do DXF.
            // Sem nenhum dos dois nao se prepara nada.
            if (grade == null && meshes.Exists(x => x.Cor < 0)) { Diag.M("MalhaVertice: " + Path.GetFileName(dxf) + " sem nuvem e sem cor nas MESH"); return null; }
            var prep = new Preparada { Dxf = dxf, MsLer = sw.ElapsedMilliseconds };
            // The call's result is discarded; it only warms up the grid so that its first-use cost
            // falls outside MsCor's per-vertex loop.
            grade?.Cor(0, 0, 0);                          // aquece a classe (JIT) fora do reparto
            foreach (var m in meshes) {
            var F = m.F;
            var V = m.V;
            int p = 0;
            while (p < F.Count) {
                var map = new Dictionary<int, int>();
                var uso = new List<int>();                // indices do DXF usados na peca
                var grp = new List<int>();                // n v0 v1 ...
                int nf = 0;
                // Faces are consumed whole, so a piece can end with fewer than MaxFaces faces but
                // never splits a face; p always advances by k+1, which assumes each count in F is
                // followed by exactly k indices.
                while (p < F.Count && nf < MaxFaces) {
                    int k = F[p];
                    if (Degenerada(F, p, k, V)) { p += k + 1; prep.Degeneradas++; continue; }
                    grp.Add(k);
                    for (int a = 1; a <= k; a++) {
                        int iv = F[p + a];
                        // Indices are renumbered per piece in order of first use, so each SubDMesh
                        // gets only its own vertices. For example, DXF faces 3 7 2 9 and 3 9 2 4
                        // become 3 0 1 2 and 3 2 1 3, with uso = 7,2,9,4.
                        if (!map.TryGetValue(iv, out int ni)) { ni = uso.Count; uso.Add(iv); map[iv] = ni; }
                        grp.Add(ni);
                    }
                    p += k + 1;
                    nf++;
                }
                // Skipping here is safe because p has already moved past the faces read (all
                // degenerate, or fewer than 3 distinct vertices in total); the outer loop then
                // goes on with the next run of faces.
                if (nf == 0 || uso.Count < 3) continue;   // sem face nova / 1-2 vertices
                // Cor por vertice, lida com a coordenada de mundo.
                var cor = new EntityColor[uso.Count];
                var v3 = new Point3d[uso.Count];
                for (int a = 0; a < uso.Count; a++) {
                    int o = uso[a] * 3;
                    double mx = V[o], my = V[o + 1], mz = V[o + 2];   // mundo
                    if (grade != null) {
                        byte[] rgb = grade.Cor(mx, my, mz);
                        cor[a] = new EntityColor(rgb[0], rgb[1], rgb[2]);
                    } else {
                        // A cor que o DXF ja traz.
                        cor[a] = new EntityColor((byte)(m.Cor >> 16), (byte)(m.Cor >> 8), (byte)m.Cor);
                    }
                    // Do mundo para o desenho; a cor saiu antes, com a coordenada original.
                    var dt = georef.MundoParaDesenho(mx, my, mz);
                    v3[a] = new Point3d(dt.Item1, dt.Item2, dt.Item3);
                }
                prep.Pecas.Add((v3, grp.ToArray(), cor, nf));
                prep.Faces += nf;
                prep.Vertices += uso.Count;
            }
            }
            prep.MsCor = sw.ElapsedMilliseconds - prep.MsLer;
            // Returns null when every face was degenerate, so callers never receive an empty
            // Preparada.
            return prep.Pecas.Count > 0 ? prep : null;
        }

        // Insere as pecas a partir de pos em uma transacao, ate 2/3 do orcamento
        // (sempre ao menos uma peca, para garantir progresso). Retorna o numero de
        // pecas inseridas nesta chamada (0 = nada a inserir).
        public static int Inserir(Preparada prep, string camada, ref int pos, long orcamentoMs) {
            var sw = Stopwatch.StartNew();
            var doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            int novas = 0;
            var sub = new Stopwatch();
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction()) {
                EntityFactory.GarantirCamada(tr, db, camada, null);
                ObjectId mat = Material(tr, db);
                // SubDMesh no espaco modelo
                var os = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // The budget is checked only before each piece, so one slow piece can still
                // overrun it. Because novas == 0 always lets the first piece through, every call
                // makes progress even with a tiny budget.
                for (; pos < prep.Pecas.Count && (novas == 0 || sw.ElapsedMilliseconds < orcamentoMs * 2 / 3); novas++) {
                    // pos is advanced before the piece is built, so if anything below throws, the
                    // caller resumes after this piece and does not retry it.
                    var v = prep.Pecas[pos++];
                    sub.Restart();
                    // The face list is passed in the same "n v0 v1 ..." form that SetSubDMesh
                    // takes, with subdivision level 0.
                    var dxfFaces = new Int32Collection(v.F.Length);
                    foreach (int face in v.F) dxfFaces.Add(face);
                    var m = new SubDMesh();
                    m.SetDatabaseDefaults(db);
                    m.SetSubDMesh(new Point3dCollection(v.V), dxfFaces, 0);
                    prep.TSet += sub.ElapsedTicks;
                    sub.Restart();
                    ObjectId id = os.AppendEntity(m);
                    tr.AddNewlyCreatedDBObject(m, true);
                    // If setting the layer fails, the mesh stays on the default layer that
                    // SetDatabaseDefaults gave it.
                    try { m.Layer = camada; } catch { }
                    m.MaterialId = mat;
                    prep.TApp += sub.ElapsedTicks;
                    sub.Restart();
                    try {
                        m.VertexColorArray = v.C;
                    } catch (Exception ex) {
                        // Sem cor por vertice a malha fica com a cor da camada.
                        prep.SemCor++;
                        // Only the first three failures are logged, but SemCor counts all of them.
                        if (prep.SemCor <= 3) Diag.M("MalhaVertice: malha " + pos + " sem cor (" + ex.Message + ")");
                    }
                    prep.TVc += sub.ElapsedTicks;
                    Ids.Add(id);
                }
                sub.Restart();
                tr.Commit();
                prep.TCommit += sub.ElapsedTicks;
            }
            prep.MsCad += sw.ElapsedMilliseconds;
            prep.Lotes++;
            // Faces and piece counts are totals for the whole file, not for this batch.
            Cronometro.Add("ZWCAD: inserir malha com cor por vertice", sw.Elapsed.TotalMilliseconds, prep.Faces + " faces em " + prep.Pecas.Count + " malhas, " + prep.Lotes + " lote(s)");
            // O resumo com os custos separados so sai no fim (pos alcancado)
            if (pos >= prep.Pecas.Count)
                Diag.M("MalhaVertice: " + Path.GetFileName(prep.Dxf) + " -> " + prep.Pecas.Count
                    + " malha(s) de ate " + MaxFaces + " faces (" + prep.SemCor + " sem cor), "
                    + prep.Faces + " faces (" + prep.Degeneradas + " degeneradas descartadas), "
                    + prep.Vertices + " vertices | fora do CAD: ler " + prep.MsLer + " ms, cor " + prep.MsCor
                    + " ms | no CAD: " + prep.MsCad + " ms em " + prep.Lotes + " lote(s)"
                    + " (SetSubDMesh " + Ms(prep.TSet) + ", anexar " + Ms(prep.TApp)
                    + ", VertexColorArray " + Ms(prep.TVc) + ", commit " + Ms(prep.TCommit) + ")");
            return novas;
        }
        // Um lote so
        public static int Inserir(Preparada prep, string camada) {
            int pos = 0;
            // long.MaxValue / 4 keeps orcamentoMs * 2 from overflowing in the budget check, so the
            // loop runs through every piece in one transaction.
            return Inserir(prep, camada, ref pos, long.MaxValue / 4);
        }
        /// <summary>
        /// Stopwatch.Frequency is ticks per second. For example, 5,000,000 ticks at 10,000,000 Hz
        /// gives 500 ms.
        /// </summary>
        static long Ms(long ticks) { return ticks * 1000 / Stopwatch.Frequency; }

        public static bool Inserir(string dxf, ColoracaoNuvem.Grade grade, GeorefTransform georef, string camada) {
            try {
                var prep = Preparar(dxf, grade, georef);
                // Exceptions from both reading and insertion are logged here and reported as
                // false.
                return prep != null && Inserir(prep, camada) > 0;
            } catch (Exception ex) {
                Diag.M("MalhaVertice: falhou em " + Path.GetFileName(dxf) + ": " + ex);
                return false;
            }
        }
    }
}
