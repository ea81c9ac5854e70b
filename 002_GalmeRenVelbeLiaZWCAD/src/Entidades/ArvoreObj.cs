/*
 * Reads a tree's OBJ geometry and its MTL file, turns the model Z-up, places and scales it, and
 * writes an ASCII DXF whose only entities are MESH objects. The MTL pass maps each material to its
 * diffuse texture file name, and per-material colors are derived from that map. The OBJ pass
 * collects vertices and fan-triangulated faces tagged with the current material. Faces are then
 * colored and bucketed by quantized color, and each bucket is written as one mesh with its own
 * compact vertex list. Any exception discards the result, and GerarDxf returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>Converte o OBJ de uma árvore (com MTL e pasta Texture ao lado) num DXF AC1024
    /// só com entidades MESH, uma por grupo de faces de cor parecida.</summary>
    public static class ArvoreObj
    {
        /// <summary>Gera o DXF em <paramref name="destino"/>: os vértices passam de Y para cima a
        /// Z para cima, são centrados em X/Y com a base no chão, escalados e deslocados para a
        /// base dada. Materiais "Bark*" recebem a cor média da textura; os demais, verde. Devolve
        /// o caminho gerado ou null se falhar.</summary>
        public static string GerarDxf(string objPath, string destino, double escala, double baseX, double baseY, double baseZ, out string info)
        {
            info = "";
            try
            {
                var pasta = Path.GetDirectoryName(objPath);
                var mtl = Path.ChangeExtension(objPath, ".mtl");
                var materiais = new Dictionary<string, string>(); // nome -> textura base
                if (File.Exists(mtl))
                {
                    string atual = null;
                    foreach (var raw in File.ReadAllLines(mtl))
                    {
                        var l = raw.Trim();
                        // Only the file name after the last slash is kept from map_Kd, so "map_Kd
                        // textures\bark.jpg" gives bark.jpg, which is later looked up in the
                        // Texture folder next to the OBJ. Materials with no map_Kd never enter the
                        // dictionary.
                        if (l.StartsWith("newmtl", StringComparison.OrdinalIgnoreCase)) atual = l.Substring(6).Trim();
                        else if (l.StartsWith("map_Kd", StringComparison.OrdinalIgnoreCase) && atual != null)
                        {
                            var t = l.Substring(6).Trim().Replace('\\', '/');
                            int barra = t.LastIndexOf('/'); if (barra >= 0) t = t.Substring(barra + 1);
                            materiais[atual] = t;
                        }
                    }
                }
                var eintroTronco = new Dictionary<string, bool>();
                var corMedia = new Dictionary<string, int[]>();
                foreach (var kv in materiais)
                {
                    // The stored flag is true for names not starting with Bark. Bark materials
                    // take their texture's average color, or a fixed fallback triple when it
                    // cannot be read; all others take a fixed green.
                    bool tronco = kv.Key.StartsWith("Bark", StringComparison.OrdinalIgnoreCase);
                    eintroTronco[kv.Key] = !tronco;
                    corMedia[kv.Key] = tronco ? MediaTextura(Path.Combine(pasta, "Texture", kv.Value)) ?? new[] { 104, 80, 58 }
                                              : new[] { 70, 120, 55 };            // copa: verde genérico fallback
                }
                var vx = new List<double>(); var vy = new List<double>(); var vz = new List<double>();
                var faces = new List<int[]>(); var matFace = new List<string>(); string matAtual = null;
                var sep = new[] { ' ', '\t' };
                // Lines shorter than two characters are skipped, and the check on the second
                // character keeps vt and vn lines out of the vertex list. Numbers are parsed with
                // the invariant culture, and a malformed one throws into the outer catch.
                foreach (var l in File.ReadLines(objPath))
                {
                    if (l.Length < 2) continue;
                    char tok = l[0];
                    if (tok == 'v' && l[1] == ' ')
                    {
                        var p = l.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                        vx.Add(double.Parse(p[1], CultureInfo.InvariantCulture));
                        vy.Add(double.Parse(p[2], CultureInfo.InvariantCulture));
                        vz.Add(double.Parse(p[3], CultureInfo.InvariantCulture));
                    }
                    else if (tok == 'f' && l[1] == ' ')
                    {
                        // Each token keeps only the part before its first slash and is shifted
                        // from 1-based to 0-based, so "5/2/3" becomes 4. Faces with fewer than
                        // three indices are dropped.
                        var p = l.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                        int n = p.Length - 1;
                        if (n < 3) continue;
                        var idx = new int[n];
                        for (int k = 0; k < n; k++)
                        {
                            var t = p[k + 1]; int i = t.IndexOf('/');
                            var v = i < 0 ? t : t.Substring(0, i);
                            idx[k] = int.Parse(v, CultureInfo.InvariantCulture) - 1;
                        }
                        // triangula em leque (n-2 triângulos) e marca o material corrente
                        for (int k = 1; k < n - 1; k++)
                        {
                            // A quad a b c d yields (a,b,c) and (a,c,d). Faces read before any
                            // usemtl are tagged null.
                            faces.Add(new[] { idx[0], idx[k], idx[k + 1] });
                            matFace.Add(matAtual);
                        }
                    }
                    else if (l.StartsWith("usemtl", StringComparison.OrdinalIgnoreCase)) matAtual = l.Substring(6).Trim();
                }
                // A file with vertices but no faces gives null, not an empty DXF.
                if (faces.Count == 0) return null;
                int nv = vx.Count;
                var X = new double[nv]; var Y = new double[nv]; var Z = new double[nv];
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                // The bounding box is taken over every vertex after the swap (x, y, z) -> (x, -z,
                // y), including vertices that no face references.
                for (int i = 0; i < nv; i++)
                {
                    double wx = vx[i], wy = vy[i], wz = vz[i];
                    double ax = wx, ay = -wz, az = wy; // Y para cima (OBJ) -> Z para cima (DXF)
                    X[i] = ax; Y[i] = ay; Z[i] = az;
                    if (ax < minX) minX = ax; if (ay < minY) minY = ay; if (az < minZ) minZ = az;
                    if (ax > maxX) maxX = ax; if (ay > maxY) maxY = ay; if (az > maxZ) maxZ = az;
                }
                // X and Y are centered on the box midpoint and Z is offset from its minimum, so
                // the lowest point lands at baseZ. Example: X spanning 2 to 6 gives cx 4, and a
                // vertex at x 6 with escala 0.5 and baseX 100 ends at 101.
                double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2, cz = minZ;
                for (int i = 0; i < nv; i++)
                {
                    X[i] = (X[i] - cx) * escala + baseX;
                    Y[i] = (Y[i] - cy) * escala + baseY;
                    Z[i] = (Z[i] - cz) * escala + baseZ;
                }
                double alturaModelo = (maxZ - minZ) * escala;

                // Cor por face: a cor do material; nas faces marcadas, com uma variação
                // aleatória (semente fixa) de tom.
                var rnd = new Random(1);
                int nf = faces.Count;
                var cor = new int[nf][];
                // The fixed seed makes the same OBJ produce the same colors on every run. The
                // shade factor ranges from 0.80 to 1.18.
                for (int f = 0; f < nf; f++)
                {
                    var mm = matFace[f];
                    var baseCor = (mm != null && corMedia.TryGetValue(mm, out var mc)) ? mc : new[] { 70, 120, 55 };
                    // Only faces whose material is in the dictionary with a true flag are shaded,
                    // and Clamp caps the result: 70 * 1.18 = 82.6 becomes 82. Faces with a null or
                    // unlisted material keep the default green unshaded.
                    bool ehTronco = mm != null && eintroTronco.TryGetValue(mm, out var et) && et;
                    if (ehTronco)
                    {
                        double sh = 0.80 + rnd.NextDouble() * 0.38;
                        cor[f] = new[] { Clamp(baseCor[0] * sh), Clamp(baseCor[1] * sh), Clamp(baseCor[2] * sh) };
                    }
                    else cor[f] = baseCor;
                }

                // Agrupa as faces por cor quantizada: uma MESH por grupo.
                var grupos = new Dictionary<int, List<int>>();
                for (int i = 0; i < nf; i++)
                {
                    // Each channel divided by 12 lies in 0 to 21, so packing the channels at
                    // 10000, 100 and 1 never mixes them. For example, (70,120,55) gives 5, 10, 4
                    // and the key 51004. Colors in the same 12-wide band on all three channels
                    // share one mesh.
                    int chave = (cor[i][0] / 12) * 10000 + (cor[i][1] / 12) * 100 + (cor[i][2] / 12);
                    if (!grupos.TryGetValue(chave, out var lf)) { lf = new List<int>(); grupos[chave] = lf; }
                    lf.Add(i);
                }

                var inv = CultureInfo.InvariantCulture;
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                int baseH = 0x100; // $HANDSEED fica além dos handles usados

                int nGrupos = grupos.Count;
                // Mesh handles run from baseH+1 to baseH+nGrupos, and the seed sits above them:
                // with 3 groups the meshes get 101, 102 and 103, and $HANDSEED is 10D, all in hex.
                int hs = baseH + nGrupos + 10;
                using (var w = new StreamWriter(destino, false))
                {
                    // The header and tables carry only the version, the handle seed, the
                    // Continuous line type and layer 0, which every mesh references.
                    Esc(w,
                        "0", "SECTION", "2", "HEADER",
                        "9", "$ACADVER", "1", "AC1024",
                        "9", "$HANDSEED", "5", hs.ToString("X", inv),
                        "0", "ENDSEC",
                        "0", "SECTION", "2", "TABLES",
                        "0", "TABLE", "2", "LTYPE", "70", "1",
                        "0", "LTYPE", "2", "Continuous", "70", "0", "3", "Solid", "72", "65", "73", "0", "40", "0.0",
                        "0", "ENDTAB",
                        "0", "TABLE", "2", "LAYER", "70", "1",
                        "0", "LAYER", "2", "0", "70", "0", "62", "7", "6", "Continuous",
                        "0", "ENDTAB",
                        "0", "ENDSEC");

                    Esc(w, "0", "SECTION", "2", "ENTITIES");
                    int hSub = baseH;
                    foreach (var grupo in grupos)
                    {
                        var lf = grupo.Value;
                        // Global vertex indices are remapped to a per-mesh list in first-use
                        // order: faces (7,3,9) and (3,9,12) become (0,1,2) and (1,2,3), with lstU
                        // = [7,3,9,12]. Face colors are summed along the way for the group
                        // average.
                        var map = new Dictionary<int, int>();
                        var lstU = new List<int>(); var listaFacesArvore = new List<int[]>();
                        long sr = 0, sg = 0, sb = 0;
                        foreach (var faceIdx in lf)
                        {
                            var face = faces[faceIdx];
                            var fu = new int[face.Length];
                            for (int k = 0; k < face.Length; k++)
                            {
                                int vi = face[k];
                                if (!map.TryGetValue(vi, out int ui)) { ui = lstU.Count; lstU.Add(vi); map[vi] = ui; }
                                fu[k] = ui;
                            }
                            listaFacesArvore.Add(fu);
                            sr += cor[faceIdx][0]; sg += cor[faceIdx][1]; sb += cor[faceIdx][2];
                        }
                        // g2 is at least 1, so the average never divides by zero. The three
                        // channel averages are packed into one integer for group code 420.
                        int g2 = Math.Max(1, lf.Count);
                        int cBgr = ((int)(sr / g2) << 16) | ((int)(sg / g2) << 8) | (int)(sb / g2); // cor média do grupo, 0xRRGGBB
                        hSub++;
                        Esc(w,
                            "0", "MESH", "5", hSub.ToString("X", inv), "330", "0", "100", "AcDbEntity", "8", "0", "62", "7",
                            "420", cBgr.ToString(inv),
                            "100", "AcDbSubDMesh", "71", "2", "72", "0", "91", "0", "92", lstU.Count.ToString(inv));
                        for (int q = 0; q < lstU.Count; q++)
                        {
                            int vi = lstU[q];
                            // Coordinates are written with at most four decimals and a dot
                            // separator.
                            w.WriteLine("10"); w.WriteLine(X[vi].ToString("0.####", inv));
                            w.WriteLine("20"); w.WriteLine(Y[vi].ToString("0.####", inv));
                            w.WriteLine("30"); w.WriteLine(Z[vi].ToString("0.####", inv));
                        }
                        int nLista = 0;
                        // The face-list size counts one entry for each face's vertex count plus
                        // one per index, so two triangles give 8.
                        foreach (var ff in listaFacesArvore) nLista += 1 + ff.Length;
                        w.WriteLine("93"); w.WriteLine(nLista.ToString(inv));
                        foreach (var ff in listaFacesArvore)
                        {
                            w.WriteLine("90"); w.WriteLine(ff.Length.ToString(inv));
                            foreach (var vi in ff) { w.WriteLine("90"); w.WriteLine(vi.ToString(inv)); }
                        }
                        // Each mesh ends with zero edges (94) and zero creases (95).
                        Esc(w, "94", "0", "95", "0", "90", "0");
                    }
                    Esc(w, "0", "ENDSEC", "0", "EOF");
                }
                // The face count is of triangles after fan triangulation, not of the original OBJ
                // faces.
                info = string.Format(CultureInfo.InvariantCulture, "{0} faces, {1} cores, altura ~{2:F1} m", nf, grupos.Count, alturaModelo);
                return destino;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes each argument on its own line, so callers pass DXF group codes and values in
        /// alternating order.
        /// </summary>
        private static void Esc(StreamWriter w, params string[] pares)
        {
            foreach (var l in pares) w.WriteLine(l);
        }

        /// <summary>
        /// Values are clipped to 0..255, then truncated toward zero.
        /// </summary>
        private static int Clamp(double v) { return v < 0 ? 0 : (v > 255 ? 255 : (int)v); }

        /// <summary>Média de cor da imagem (de 2 em 2 pixels para ser rápido); null se não dá pra ler.</summary>
        private static int[] MediaTextura(string path)
        {
            // Samples every second pixel in both directions, about a quarter of the image; n stays
            // zero only for an empty image. A load or read failure returns null, which the caller
            // replaces with its fallback color.
            try
            {
                using (var bmp = new System.Drawing.Bitmap(path))
                {
                    long r = 0, g = 0, b = 0, n = 0;
                    for (int y = 0; y < bmp.Height; y += 2)
                        for (int x = 0; x < bmp.Width; x += 2)
                        {
                            var pix = bmp.GetPixel(x, y);
                            r += pix.R; g += pix.G; b += pix.B; n++;
                        }
                    if (n == 0) return null;
                    return new[] { (int)(r / n), (int)(g / n), (int)(b / n) };
                }
            }
            catch { return null; }
        }
    }
}
