/*
 * Turns a tree OBJ (plus its MTL, if present) into an ASCII DXF that holds one MESH entity per
 * colour group. GerarDxf reads material textures, parses vertices and fan-triangulated faces, and
 * converts the model from Y-up to Z-up. It then recentres and scales the model, colours each face
 * from its material, and groups faces by quantised colour. On any failure it returns null;
 * MediaTextura supplies bark colours and Esc writes the group-code/value pairs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Gera um DXF a partir de um OBJ de árvore: as faces são agrupadas por cor e cada
/// grupo vira uma entidade MESH, centrada em (baseX, baseY) e apoiada em baseZ.
/// </summary>
public static class ArvoreObj
{
    /// <summary>
    /// Returns destino on success and fills info; returns null (info left empty) when the OBJ has
    /// no faces or anything throws, including malformed numbers.
    /// </summary>
    public static string GerarDxf(string objPath, string destino, double escala,
        double baseX, double baseY, double baseZ, out string info)
    {
        info = "";
        try
        {
        string dir = Path.GetDirectoryName(objPath)!;
        string mtl = Path.ChangeExtension(objPath, ".mtl");
        var tex = new Dictionary<string, string>();
        if (File.Exists(mtl))
        {
            string? cur = null;
            foreach (var raw in File.ReadAllLines(mtl))
            {
                var ln = raw.Trim();
                // Keeps only the file name after the last slash of map_Kd, so textures are always
                // looked up under dir/Texture regardless of the path written in the MTL.
                if (ln.StartsWith("newmtl", StringComparison.OrdinalIgnoreCase)) { cur = ln[6..].Trim(); continue; }
                if (ln.StartsWith("map_Kd", StringComparison.OrdinalIgnoreCase) && cur != null)
                {
                    var f = ln[6..].Trim().Replace('\\', '/');
                    int sp = f.LastIndexOf('/');
                    if (sp >= 0) f = f[(sp + 1)..];
                    tex[cur] = f;
                }
            }
        }

        // material → tronco? + cor média (tronco: média da textura; demais: verde fixo)
        var trunk = new Dictionary<string, bool>();
        var mcor = new Dictionary<string, int[]>();
        // Only materials with a map_Kd line get an entry; any other material, and faces with no
        // usemtl, fall back to the fixed green with no variation.
        foreach (var (nome, file) in tex)
        {
            bool isTrunk = nome.StartsWith("Bark", StringComparison.OrdinalIgnoreCase);
            // The flag stored is true for non-Bark materials, and it is the flag that enables
            // per-face colour variation, so bark keeps its exact colour.
            trunk[nome] = !isTrunk;
            // If the texture cannot be read, MediaTextura returns null and the fixed brown is used
            // instead.
            if (isTrunk) mcor[nome] = MediaTextura(Path.Combine(dir, "Texture", file)) ?? new[] { 104, 80, 58 };
            else mcor[nome] = new[] { 70, 120, 55 };    // verde-médio (folhas)
        }

        // ---- parse OBJ: salva todas as faces com seu material, pra separar copa × tronco

        var vx = new List<double>(); var vy = new List<double>(); var vz = new List<double>();
        var FACES = new List<int[]>(); var MAT = new List<string?>();
        string? curMtl = null;
        var sep = new[] { ' ', '\t' };
        foreach (var raw in File.ReadLines(objPath))
        {
            if (raw.Length < 2) continue;
            char h = raw[0];
            // Only lines starting with "v " count; "vt"/"vn" are skipped because the second
            // character is not a space.
            if (h == 'v' && raw[1] == ' ')
            {
                var p = raw.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                vx.Add(double.Parse(p[1], CultureInfo.InvariantCulture));
                vy.Add(double.Parse(p[2], CultureInfo.InvariantCulture));
                vz.Add(double.Parse(p[3], CultureInfo.InvariantCulture));
            }
            else if (h == 'f' && raw[1] == ' ')
            {
                var p = raw.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                int n = p.Length - 1;
                if (n < 3) continue;
                var v = new int[n];
                for (int i = 0; i < n; i++)
                {
                    // A face token such as "12/4/7" keeps only the vertex index before the first
                    // slash, then becomes 0-based.
                    var tok = p[i + 1]; int slash = tok.IndexOf('/');
                    var spE = slash >= 0 ? tok[..slash] : tok;
                    v[i] = int.Parse(spE, CultureInfo.InvariantCulture) - 1;
                }
                // Fan triangulation from the first vertex: a quad 0,1,2,3 becomes (0,1,2) and
                // (0,2,3), each tagged with the current material.
                for (int i = 1; i < n - 1; i++)
                {
                    FACES.Add(new[] { v[0], v[i], v[i + 1] });
                    MAT.Add(curMtl);
                }
            }
            else if (raw.StartsWith("usemtl", StringComparison.OrdinalIgnoreCase))
                curMtl = raw[6..].Trim();
        }
        if (FACES.Count == 0) return null!;

        int nv = vx.Count;
        var vdx = new double[nv]; var vd_y = new double[nv]; var vdz = new double[nv];
        double xmin = double.MaxValue, ymin = double.MaxValue, zmin = double.MaxValue;
        double xmax = double.MinValue, ymax = double.MinValue, zmax = double.MinValue;
        for (int i = 0; i < nv; i++)
        {
            double x = vx[i], y = vy[i], z = vz[i];
            // Maps (x, y, z) to (x, -z, y), so the OBJ's up axis becomes Z and the bounding box is
            // taken in the converted frame.
            double cx = x, cy = -z, cz = y;       // Y-up → Z-up
            vdx[i] = cx; vd_y[i] = cy; vdz[i] = cz;
            if (cx < xmin) xmin = cx; if (cy < ymin) ymin = cy; if (cz < zmin) zmin = cz;
            if (cx > xmax) xmax = cx; if (cy > ymax) ymax = cy; if (cz > zmax) zmax = cz;
        }
        // The XY centre of the box and its lowest Z are the anchor: after scaling, that point
        // lands on (baseX, baseY, baseZ), so the tree stands on the base point.
        double ccx = (xmin + xmax) / 2, ccy = (ymin + ymax) / 2, cbz = zmin;
        for (int i = 0; i < nv; i++)
        {
            vdx[i] = (vdx[i] - ccx) * escala + baseX;
            vd_y[i] = (vd_y[i] - ccy) * escala + baseY;
            vdz[i] = (vdz[i] - cbz) * escala + baseZ;
        }
        // For example zmin 0, zmax 10 and escala 0.5 give altura 5, reported in info.
        double altura = (zmax - zmin) * escala;

        // ---- aplica a cor de cada material + variação de um pouco por face
        //      (pseudo-aleatória, determinística) — só na copa; o tronco mantém a cor
        //      exata do Bark material.

        var rnd = new Random(1);
        int NF = FACES.Count;
        var rgb = new int[NF][];
        for (int fi = 0; fi < NF; fi++)
        {
            string? m = MAT[fi];
            int[] baseRgb = (m != null && mcor.TryGetValue(m, out var c)) ? c : new[] { 70, 120, 55 };
            bool isWood = m != null && trunk.TryGetValue(m, out var w) && w;
            if (isWood)
            {
                // Factor in [0.8, 1.18): 70 × 1.18 = 82.6 clamps to 82; values above 255 clamp to
                // 255.
                double var = 0.8 + rnd.NextDouble() * 0.38;
                rgb[fi] = new[] { Clamp(baseRgb[0] * var), Clamp(baseRgb[1] * var), Clamp(baseRgb[2] * var) };
            }
            else rgb[fi] = baseRgb;   // tronco: cor exata do material
        }

        // ---- agrupa as faces por cor (quantizada em passos de 12); cada grupo vira
        //      uma entidade MESH com a cor média do grupo.

        var byColorK = new Dictionary<int, List<int>>();
        for (int i = 0; i < NF; i++)
        {
            // Each channel is divided by 12 (0–21) and packed in base-100 digits, e.g. (70, 120,
            // 55) gives 5·10000 + 10·100 + 4 = 51004; faces within the same 12-step bucket share
            // one mesh.
            int key = (rgb[i][0] / 12) * 10000 + (rgb[i][1] / 12) * 100 + (rgb[i][2] / 12);
            if (!byColorK.TryGetValue(key, out var lst)) { lst = new List<int>(); byColorK[key] = lst; }
            lst.Add(i);
        }

        var inv = CultureInfo.InvariantCulture;
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        const int SEED = 256;                                  // espaço de handles livre
        // Handles start at SEED+1 and rise once per group, so this value always lies above the
        // last handle written.
        int handseed = SEED + byColorK.Count + 10;

        using (var w = new StreamWriter(destino, false))
        {
            Esc(w, "0", "SECTION", "2", "HEADER");
            // Header declares format AC1024 and the next free handle; only a Continuous linetype
            // and layer 0 are defined, and every mesh goes on layer 0.
            Esc(w, "9", "$ACADVER", "1", "AC1024");
            Esc(w, "9", "$HANDSEED", "5", handseed.ToString("X", inv));
            Esc(w, "0", "ENDSEC");

            Esc(w, "0", "SECTION", "2", "TABLES");
            Esc(w, "0", "TABLE", "2", "LTYPE", "70", "1");
            Esc(w, "0", "LTYPE", "2", "Continuous", "70", "0", "3", "Solid", "72", "65", "73", "0", "40", "0.0");
            Esc(w, "0", "ENDTAB");
            Esc(w, "0", "TABLE", "2", "LAYER", "70", "1");
            Esc(w, "0", "LAYER", "2", "0", "70", "0", "62", "7", "6", "Continuous");
            Esc(w, "0", "ENDTAB");
            Esc(w, "0", "ENDSEC");

            Esc(w, "0", "SECTION", "2", "ENTITIES");
            int handle = SEED;
            foreach (var kv in byColorK)
            {
                var idxs = kv.Value;
                // Maps global vertex indices to a compact per-group list, so each MESH carries
                // only the vertices its faces use, each written once.
                var localIdx = new Dictionary<int, int>();
                var mgc = new List<int>();
                // faces referenciam índices locais; vértices compartilhados entre uma cor
                var local = new List<int[]>();
                long sr = 0, sg = 0, sb = 0;
                foreach (int fi in idxs)
                {
                    var f = FACES[fi];
                    var lf = new int[f.Length];
                    for (int k = 0; k < f.Length; k++)
                    {
                        int v = f[k];
                        if (!localIdx.TryGetValue(v, out int li)) { li = mgc.Count; mgc.Add(v); localIdx[v] = li; }
                        lf[k] = li;
                    }
                    local.Add(lf);
                    sr += rgb[fi][0]; sg += rgb[fi][1]; sb += rgb[fi][2];
                }
                // Mean of the faces' colours in the group; Max guards the division even though
                // every group holds at least one face.
                int n = Math.Max(1, idxs.Count);
                int cR = (int)(sr / n), cG = (int)(sg / n), cB = (int)(sb / n);
                int meanRgb = (cR << 16) | (cG << 8) | cB;

                handle++;
                // 92 gives the vertex count, 62 7 is the index colour, and 420 carries the mean
                // colour packed as 0xRRGGBB; version 2 with subdivision level 0 keeps the mesh
                // unsmoothed.
                Esc(w, "0", "MESH",
                    "5", handle.ToString("X", inv),
                    "330", "0", "100", "AcDbEntity", "8", "0",
                    "62", "7", "420", meanRgb.ToString(inv),
                    "100", "AcDbSubDMesh", "71", "2", "72", "0", "91", "0", "92",
                    mgc.Count.ToString(inv));
                for (int i = 0; i < mgc.Count; i++)
                {
                    int v = mgc[i];
                    w.WriteLine("10"); w.WriteLine(vdx[v].ToString("0.####", inv));
                    w.WriteLine("20"); w.WriteLine(vd_y[v].ToString("0.####", inv));
                    w.WriteLine("30"); w.WriteLine(vdz[v].ToString("0.####", inv));
                }
                int count = 0;
                // Face list size counts one length entry plus its indices per face, i.e. 4 per
                // triangle, matching what the next line writes.
                foreach (var lf in local) count += 1 + lf.Length;
                w.WriteLine("93"); w.WriteLine(count.ToString(inv));
                foreach (var lf in local) { w.WriteLine("90"); w.WriteLine(lf.Length.ToString(inv)); foreach (int v in lf) { w.WriteLine("90"); w.WriteLine(v.ToString(inv)); } }
                // Closes the mesh with zero edges, zero creases and zero overrides.
                Esc(w, "94", "0", "95", "0", "90", "0");
            }
            Esc(w, "0", "ENDSEC", "0", "EOF");
        }

        info = string.Format(inv, "{0} faces, {1} cores, altura ~{2:F1} m", NF, byColorK.Count, altura);
        return destino;
        }
        catch { return null!; }
    }

    /// <summary>
    /// Writes each argument on its own line, so callers pass strict code/value pairs in order.
    /// </summary>
    private static void Esc(StreamWriter w, params string[] pares)
    {
        foreach (var c in pares) w.WriteLine(c);
    }

    /// <summary>
    /// Truncates toward zero after clamping to 0–255.
    /// </summary>
    private static int Clamp(double v) => v < 0 ? 0 : (v > 255 ? 255 : (int)v);

    /// <summary>Cor média da textura (amostra a cada 2px). Null se não conseguir abrir.</summary>
    private static int[] MediaTextura(string path)
    {
        try
        {
            using var bmp = new System.Drawing.Bitmap(path);
            long sr = 0, sg = 0, sb = 0, n = 0;
            // Samples every second pixel in both directions; a zero-size image gives n = 0 and
            // returns null.
            for (int y = 0; y < bmp.Height; y += 2)
                for (int x = 0; x < bmp.Width; x += 2)
                {
                    var c = bmp.GetPixel(x, y);
                    sr += c.R; sg += c.G; sb += c.B; n++;
                }
            if (n == 0) return null!;
            return new[] { (int)(sr / n), (int)(sg / n), (int)(sb / n) };
        }
        catch { return null!; }
    }
}
