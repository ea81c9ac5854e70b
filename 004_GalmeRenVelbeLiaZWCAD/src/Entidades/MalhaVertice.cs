using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Georef;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

// Malha 3D com cor por VÉRTICE: SubDMesh + VertexColorArray.
// A cor de cada vértice é amostrada da grade de cores ou, sem grade, vem da cor da MESH.
// A malha é quebrada em pedaços de até MaxFaces polígonos.
// GM_MV_FACES muda o tamanho do pedaço para o estudo de limites.
public static class MalhaVertice
{
    private static readonly int MaxFaces = int.TryParse(Environment.GetEnvironmentVariable("GM_MV_FACES"), out int faces) && faces > 0 ? faces : 1000;

    public const string NomeMaterial = "GeoMun_CorDoVertice";

    public static readonly HashSet<ObjectId> Ids = new HashSet<ObjectId>();

    // MESH lida do DXF: vértices em coordenada do mundo, faces e cor da MESH (-1 sem cor).
    private class MeshDxf
    {
        public List<double> V = new List<double>();
        public List<int> F = new List<int>();
        public int Cor = -1;
    }

    private static List<MeshDxf> Ler(string dxf)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        List<MeshDxf> meshes = new List<MeshDxf>();
        MeshDxf atual = null;
        bool entities = false;
        // Contadores de vértices, de índices de face e de dados de aresta ainda a ler da MESH atual.
        int v = 0, f = 0, fl = 0;
        double x = 0, y = 0;
        using StreamReader sr = new StreamReader(dxf);
        string cod, val;
        while ((cod = sr.ReadLine()) != null && (val = sr.ReadLine()) != null)
        {
            // DXF is read as pairs of lines, a group code then its value; a non-numeric code line
            // throws, which the outer Inserir catches and reports.
            int c = int.Parse(cod.Trim(), inv);
            if (c == 0)
            {
                atual = null;
                // The line after SECTION is skipped as the "2" group code, and the one after it
                // names the section; only ENTITIES turns on mesh collection.
                if (val == "SECTION") { sr.ReadLine(); entities = sr.ReadLine() == "ENTITIES"; continue; }
                if (!entities) continue;
                if (val == "ENDSEC") break;
                // Any entity other than MESH inside ENTITIES makes the whole file unusable, so
                // null is returned rather than a partial list.
                if (val != "MESH") return null; // outra entidade
                atual = new MeshDxf();
                meshes.Add(atual);
                // Pending counts from the previous MESH are cleared so its leftover values are
                // never attributed to the new one.
                f = fl = v = 0;
                continue;
            }
            if (atual == null) continue;
            switch (c)
            {
                case 420: atual.Cor = int.Parse(val.Trim(), inv); break;
                case 92: v = int.Parse(val.Trim(), inv); break;
                case 10: x = double.Parse(val, inv); break;
                case 20: y = double.Parse(val, inv); break;
                case 30:
                    // A 30 code only yields a vertex while the count from code 92 is still
                    // positive, so coordinates after the declared vertex list are ignored.
                    if (v > 0)
                    {
                        atual.V.Add(x); atual.V.Add(y); atual.V.Add(double.Parse(val, inv));
                        v--;
                    }
                    break;
                case 93: f = int.Parse(val.Trim(), inv); break;
                // Code 94 gives the number of edges, and each edge is two 90 values, so twice that
                // many 90 codes are consumed and discarded.
                case 94: fl = 2 * int.Parse(val.Trim(), inv); break;
                case 90:
                    // Face data comes first as a flat list: each face is its vertex count followed
                    // by that many indices, e.g. 3,0,1,2 for one triangle.
                    if (f > 0) { atual.F.Add(int.Parse(val.Trim(), inv)); f--; }
                    else if (fl > 0) fl--;
                    break;
            }
        }
        return meshes;
    }

    // Face com menos de 3 vértices, vértice repetido ou, se triângulo, área nula.
    private static bool Degenerada(List<int> F, int p, int k, List<double> V)
    {
        if (k < 3) return true;
        for (int a = 1; a <= k; a++)
            for (int b = a + 1; b <= k; b++)
                if (F[p + a] == F[p + b]) return true;
        if (k != 3) return false;
        // Vertex indices are scaled by 3 because V stores x, y and z one after another.
        int i1 = F[p + 1] * 3, i2 = F[p + 2] * 3, i3 = F[p + 3] * 3;
        double ex = V[i2] - V[i1], ey = V[i2 + 1] - V[i1 + 1], ez = V[i2 + 2] - V[i1 + 2];
        double fx = V[i3] - V[i1], fy = V[i3 + 1] - V[i1 + 1], fz = V[i3 + 2] - V[i1 + 2];
        double nx = ey * fz - ez * fy, ny = ez * fx - ex * fz, nz = ex * fy - ey * fx;
        // The squared length of the cross product equals four times the squared area, so a
        // triangle with an area under 5e-7 counts as degenerate.
        return nx * nx + ny * ny + nz * nz < 1e-12;
    }

    // Material difuso branco, sem brilho nem reflexo, para a cor dos vértices aparecer como está.
    private static ObjectId Material(Transaction tr, Database db)
    {
        DBDictionary mats = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForRead);
        if (mats.Contains(NomeMaterial)) return mats.GetAt(NomeMaterial);
        Autodesk.AutoCAD.DatabaseServices.Material m = new Autodesk.AutoCAD.DatabaseServices.Material { Name = NomeMaterial };
        mats.UpgradeOpen();
        ObjectId idMat = mats.SetAt(NomeMaterial, m);
        tr.AddNewlyCreatedDBObject(m, true);
        m.Diffuse = new MaterialDiffuseComponent(new MaterialColor(Method.UseDefault, 1.0, new EntityColor(255, 255, 255)), new MaterialMap());
        try { m.Specular = new MaterialSpecularComponent(new MaterialColor(Method.Override, 0.0, new EntityColor(0, 0, 0)), new MaterialMap(), 0.0); } catch { }
        try { m.Reflectivity = 0.0; } catch { }
        try { m.TwoSided = true; } catch { }
        return idMat;
    }

    public class Preparada
    {
        public string Dxf;
        public int Faces, Vertices, Degeneradas;
        // (P3d, índices em P3d, cores por vértice, polígonos) por pedaço de até MaxFaces
        public readonly List<(Point3d[] P3d, int[] Idx, EntityColor[] Cor, int Faces)> Pecas = new List<(Point3d[], int[], EntityColor[], int)>();
        // Tempos: leitura e cor fora do CAD, inserção no CAD (ticks por etapa).
        public long MsLer, MsCor, MsCad, TSet, TApp, TVc, TCommit;
        public int Lotes, SemCor;
    }

    // Lê o DXF e amostra a cor por vértice, tudo fora do CAD.
    public static Preparada Preparar(string dxf, ColoracaoNuvem.Grade grade, GeorefTransform georef)
    {
        Stopwatch sw = Stopwatch.StartNew();
        List<MeshDxf> lidas = Ler(dxf);
        if (lidas == null || lidas.Count == 0)
        { Diag.M($"MalhaVertice: {Path.GetFileName(dxf)} sem MESH (ou com outras entidades)"); return null; }
        else if (grade == null && lidas.Exists(m => m.Cor < 0))
        { Diag.M($"MalhaVertice: {Path.GetFileName(dxf)} sem nuvem e sem cor nas MESH"); return null; }
        Preparada prep = new Preparada { Dxf = dxf, MsLer = sw.ElapsedMilliseconds };
        // This samples the grid once before the loop, at the origin.
        grade?.Cor(0, 0, 0);
        foreach (MeshDxf m in lidas)
        {
            List<int> F = m.F;
            List<double> V = m.V;
            int i = 0;
            while (i < F.Count)
            {
                // Índices re-numerados desde 0 por pedaço, vértices compartilhados entre faces.
                Dictionary<int, int> mapa = new Dictionary<int, int>();
                List<int> pontos = new List<int>();
                List<int> idx = new List<int>();
                int n = 0;
                while (i < F.Count && n < MaxFaces)
                {
                    int k = F[i];
                    // A degenerate face is skipped without counting toward n, so a piece still
                    // reaches up to MaxFaces real polygons.
                    if (Degenerada(F, i, k, V)) { i += k + 1; prep.Degeneradas++; continue; }
                    idx.Add(k);
                    for (int j = 1; j <= k; j++)
                    {
                        int v = F[i + j];
                        if (!mapa.TryGetValue(v, out int novo)) { novo = pontos.Count; pontos.Add(v); mapa[v] = novo; }
                        idx.Add(novo);
                    }
                    i += k + 1;
                    n++;
                }
                // If every face in the range was degenerate the piece is dropped, but i has
                // already moved past them, so the outer loop keeps advancing.
                if (n == 0 || pontos.Count < 3) continue;
                EntityColor[] cor = new EntityColor[pontos.Count];
                Point3d[] P3d = new Point3d[pontos.Count];
                for (int j = 0; j < pontos.Count; j++)
                {
                    int vp = pontos[j] * 3;
                    double x = V[vp], y = V[vp + 1], z = V[vp + 2];
                    if (grade != null)
                    { byte[] c = grade.Cor(x, y, z); cor[j] = new EntityColor(c[0], c[1], c[2]); }
                    else cor[j] = new EntityColor((byte)(m.Cor >> 16), (byte)(m.Cor >> 8), (byte)m.Cor);
                    var p = georef.MundoParaDesenho(x, y, z);
                    P3d[j] = new Point3d(p.Item1, p.Item2, p.Item3);
                }
                prep.Pecas.Add((P3d, idx.ToArray(), cor, n));
                prep.Faces += n;
                prep.Vertices += pontos.Count;
            }
        }
        prep.MsCor = sw.ElapsedMilliseconds - prep.MsLer;
        // When every face was degenerate there are no pieces, and null tells the caller that
        // nothing can be drawn.
        return prep.Pecas.Count > 0 ? prep : null;
    }

    // Insere as peças a partir de "pos" numa transação, até acabar o orçamento de tempo:
    // devolve quantas fez e, ao chegar ao fim de "prep.Pecas", registra o resumo.
    public static int Inserir(Preparada prep, string camada, ref int pos, long orcamentoMs)
    {
        Stopwatch sw = Stopwatch.StartNew();
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;
        int inseridos = 0;
        Stopwatch t = new Stopwatch();
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            EntityFactory.GarantirCamada(tr, db, camada);
            ObjectId material = Material(tr, db);
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // At least one piece is always inserted per call, so progress is made even with a tiny
            // budget; after that it stops at two thirds of the budget, leaving the rest for the
            // commit.
            while (pos < prep.Pecas.Count && (inseridos == 0 || sw.ElapsedMilliseconds < orcamentoMs * 2 / 3))
            {
                // pos is advanced before the piece is built, so a failure in a later call resumes
                // after this piece instead of retrying it.
                var (P3d, Idx, Cor, _) = prep.Pecas[pos++];
                t.Restart();
                Int32Collection idl = new Int32Collection(Idx.Length);
                foreach (int v in Idx) idl.Add(v);
                var mesh = new SubDMesh();
                mesh.SetDatabaseDefaults(db);
                // Idx uses the same layout as the DXF faces, a count followed by the indices,
                // which is what SetSubDMesh expects; 0 applies no smoothing.
                mesh.SetSubDMesh(new Point3dCollection(P3d), idl, 0);
                prep.TSet += t.ElapsedTicks;
                t.Restart();
                ObjectId mid = ms.AppendEntity(mesh);
                tr.AddNewlyCreatedDBObject(mesh, true);
                try { mesh.Layer = camada; } catch { }
                mesh.MaterialId = material;
                prep.TApp += t.ElapsedTicks;
                t.Restart();
                // The colour array follows the order of P3d, because both were filled from
                // "pontos" in the same loop.
                try { mesh.VertexColorArray = Cor; } // uma por vértice, na ordem em que foram incluídos
                catch (Exception ex) { prep.SemCor++; if (prep.SemCor <= 3) Diag.M($"MalhaVertice: malha {pos} sem cor ({ex.Message})"); }
                prep.TVc += t.ElapsedTicks;
                Ids.Add(mid);
                inseridos++;
            }
            t.Restart();
            tr.Commit();
            prep.TCommit += t.ElapsedTicks;
        }
        prep.MsCad += sw.ElapsedMilliseconds;
        prep.Lotes++;
        GalmeRen.VelbeLia.Core.Cronometro.Add("AutoCAD: inserir malha com cor por vertice", sw.Elapsed.TotalMilliseconds,
            prep.Faces + " faces em " + prep.Pecas.Count + " malhas, " + prep.Lotes + " lote(s)");
        if (pos >= prep.Pecas.Count)
            Diag.M($"MalhaVertice: {Path.GetFileName(prep.Dxf)} -> {prep.Pecas.Count} malha(s) de ate {MaxFaces} faces ({prep.SemCor} sem cor), " +
                $"{prep.Faces} faces ({prep.Degeneradas} degeneradas descartadas), {prep.Vertices} vertices | fora do CAD: ler {prep.MsLer} ms, " +
                $"cor {prep.MsCor} ms | no CAD: {prep.MsCad} ms em {prep.Lotes} lote(s) (SetSubDMesh {Ms(prep.TSet)}, anexar {Ms(prep.TApp)}, " +
                $"VertexColorArray {Ms(prep.TVc)}, commit {Ms(prep.TCommit)})");
        return inseridos;
    }

    // Todas as peças numa chamada só.
    public static int Inserir(Preparada prep, string camada)
    { int pos = 0; return Inserir(prep, camada, ref pos, long.MaxValue / 4); }

    // Ticks do Stopwatch em milésimos.
    private static long Ms(long ticks)
    { return ticks * 1000 / Stopwatch.Frequency; }

    // Lê o DXF, amostra a cor por vértice e constrói as malhas.
    // True só se alguma chegou a ser desenhada.
    public static bool Inserir(string dxf, ColoracaoNuvem.Grade grade, GeorefTransform georef, string camada)
    {
        try
        {
            Preparada prep = Preparar(dxf, grade, georef);
            return prep != null && Inserir(prep, camada) > 0;
        }
        catch (Exception ex)
        { Diag.M($"MalhaVertice: falhou em {Path.GetFileName(dxf)}: {ex}"); return false; }
    }
}
