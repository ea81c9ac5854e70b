/*
 * Clips LAS point clouds and the MESH entities of DXF text files to a plan polygon, working on the
 * files directly. The two clip methods pick a free output path with DestinoLivre, time their work
 * into Cronometro and hand off to a _Medido worker. Both keep an item when its plan XY (a point,
 * or the mean of a face's vertices) passes the ray-casting test in Dentro. The LAS worker copies
 * the source header and each point record that falls inside, then patches counts, bounds and
 * trailing-data offsets in place. The DXF worker copies pairs verbatim and rebuilds each MESH with
 * only its kept faces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using ZwGeom = ZwSoft.ZwCAD.Geometry;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Recorta os enxertos (nuvem .las e malha .dxf) à poligonal da área de planejamento.
/// Leitura/gravação binária e texto, sem API de CAD no caminho: basta a poligonal em
/// planta (WCS).
/// </summary>
public static class RecorteLocal
{
    /// <summary>Ponto-na-polígono (ray casting), vértices na ordem da planta.</summary>
    private static bool Dentro(IReadOnlyList<ZwGeom.Point2d> pol, double x, double y)
    {
        // Each edge (j,i) that straddles the horizontal line through y and crosses it to the right
        // of x flips the result, so an odd number of crossings means inside. The straddle test
        // ensures yj ≠ yi, so the division never divides by zero; j starts at n-1 so the closing
        // edge is included, and an empty polygon gives false.
        bool dentro = false;
        int n = pol.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double xi = pol[i].X, yi = pol[i].Y;
            double xj = pol[j].X, yj = pol[j].Y;
            if (((yi > y) != (yj > y))
                && (x < (xj - xi) * (y - yi) / (yj - yi) + xi))
                dentro = !dentro;
        }
        return dentro;
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so reading repeats until n bytes arrive; a
    /// zero read before then raises EndOfStreamException, which LerLasXyz treats as the end of the
    /// data and the clip lets through.
    /// </summary>
    private static void LerTudo(Stream s, byte[] buf, int n)
    {
        int lidos = 0;
        while (lidos < n)
        {
            int k = s.Read(buf, lidos, n - lidos);
            if (k <= 0) throw new EndOfStreamException();
            lidos += k;
        }
    }

    /// <summary>X,Y,Z de cada ponto do .las (sem o recorte) — só leitura; para em arquivo
    /// truncado.</summary>
    public static List<double[]> LerLasXyz(string caminho)
    {
        var pontos = new List<double[]>();
        using (var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read))
        {
            // 375 bytes covers every header field read here; shorter files are accepted as long as
            // at least 227 bytes and the LASF signature are present.
            byte[] cab = new byte[375];
            int lido = fs.Read(cab, 0, cab.Length);
            if (lido < 227 || cab[0] != (byte)'L' || cab[1] != (byte)'A' || cab[2] != (byte)'S' || cab[3] != (byte)'F')
                throw new System.InvalidOperationException("Arquivo LAS inválido: " + caminho);

            byte verMin = cab[25];
            uint offpd = BitConverter.ToUInt32(cab, 96);
            // The high bit of the point format byte marks a compressed file, which is rejected.
            if ((cab[104] & 0x80) != 0)
                throw new System.InvalidOperationException("Arquivo comprimido (.laz) — esperava .las: " + caminho);
            // Record length in bytes; only its first 12 bytes, the integer X, Y and Z, are used
            // here, hence the lower limit.
            ushort fmt = BitConverter.ToUInt16(cab, 105);
            // Legacy 32-bit count, replaced by the 64-bit count of minor version 4 headers when
            // that one is nonzero.
            long n = BitConverter.ToUInt32(cab, 107);
            double sx = BitConverter.ToDouble(cab, 131), sy = BitConverter.ToDouble(cab, 139), sz = BitConverter.ToDouble(cab, 147);
            double ox = BitConverter.ToDouble(cab, 155), oy = BitConverter.ToDouble(cab, 163), oz = BitConverter.ToDouble(cab, 171);
            if (verMin >= 4 && lido >= 255)
            {
                ulong n64 = BitConverter.ToUInt64(cab, 247);
                if (n64 > 0) n = (long)n64;
            }
            if (fmt < 12 || offpd < 227)
                throw new System.InvalidOperationException("Cabeçalho LAS inesperado: " + caminho);

            // Points start at the offset stored at byte 96, after the header and any
            // variable-length records.
            fs.Seek(offpd, SeekOrigin.Begin);
            using (var input = new BufferedStream(fs, 1 << 20))
            {
                byte[] buf = new byte[fmt];
                for (long i = 0; i < n; i++)
                {
                    try { LerTudo(input, buf, fmt); }
                    catch (EndOfStreamException) { break; }

                    int ix = BitConverter.ToInt32(buf, 0);
                    int iy = BitConverter.ToInt32(buf, 4);
                    int iz = BitConverter.ToInt32(buf, 8);
                    // Stored integers are scaled and offset: ix = 123456 with scale 0.01 and
                    // offset 500000 gives x = 501234.56.
                    pontos.Add(new double[] { ix * sx + ox, iy * sy + oy, iz * sz + oz });
                }
            }
        }
        return pontos;
    }

    /// <summary>Recorta um .las para a polígono (planta, WCS), gravando em
    /// <paramref name="destino"/> com o MESMO cabeçalho da origem + contagens/limites
    /// ajustados. Retorna o caminho gravado; null se nada cair dentro.</summary>
    public static string RecortarLas(string origem, IReadOnlyList<ZwGeom.Point2d> pol, string destino)
    {
        var sw = Stopwatch.StartNew();
        // The timing is recorded in finally, so failed runs are timed too; the path returned may
        // differ from destino when DestinoLivre adds a time suffix.
        try { return RecortarLas_Medido(origem, pol, DestinoLivre(destino)); }
        finally { GalmeRen.VelbeLia.Core.Cronometro.Add("plugin: recortar nuvem .las à área", sw.Elapsed.TotalMilliseconds); }
    }

    private static string RecortarLas_Medido(string origem, IReadOnlyList<ZwGeom.Point2d> pol, string destino)
    {
        using (var fs = new FileStream(origem, FileMode.Open, FileAccess.Read))
        {
            byte[] cab = new byte[375];
            int lidoCab = fs.Read(cab, 0, cab.Length);
            if (lidoCab < 227 || cab[0] != (byte)'L' || cab[1] != (byte)'A' || cab[2] != (byte)'S' || cab[3] != (byte)'F')
                throw new System.InvalidOperationException("Arquivo LAS inválido: " + origem);

            byte verMin = cab[25];
            uint offpd = BitConverter.ToUInt32(cab, 96);
            byte flags = cab[104];
            ushort fmt = BitConverter.ToUInt16(cab, 105);
            long n = BitConverter.ToUInt32(cab, 107);
            double sx = BitConverter.ToDouble(cab, 131), sy = BitConverter.ToDouble(cab, 139), sz = BitConverter.ToDouble(cab, 147);
            double ox = BitConverter.ToDouble(cab, 155), oy = BitConverter.ToDouble(cab, 163), oz = BitConverter.ToDouble(cab, 171);
            // LAS 1.4 guarda o total de registros em 64 bits no offset 247.
            if (verMin >= 4 && lidoCab >= 255)
            {
                ulong n64 = BitConverter.ToUInt64(cab, 247);
                if (n64 > 0) n = (long)n64;
            }

            // Records shorter than 20 bytes are rejected here, a stricter limit than the 12 of
            // LerLasXyz.
            if (fmt < 20 || offpd < 227)
                throw new System.InvalidOperationException("Cabeçalho LAS inesperado: " + origem);
            // The whole block before the points, header plus variable-length records, is copied
            // verbatim, so the output keeps every field that is not patched below.
            byte[] header = new byte[offpd];
            fs.Seek(0, SeekOrigin.Begin);
            LerTudo(fs, header, header.Length);
            fs.Seek(offpd, SeekOrigin.Begin);

            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            long manter = 0;
            double mnx = double.MaxValue, mny = double.MaxValue, mnz = double.MaxValue;
            // The bounds start at opposite extremes, so the first kept point sets all six.
            double mxx = double.MinValue, mxy = double.MinValue, mxz = double.MinValue;

            // Opened read-write because header fields are patched by seeking back after the points
            // are written.
            using (var output = new FileStream(destino, FileMode.Create, FileAccess.ReadWrite))
            {
                output.Write(header, 0, header.Length);
                using (var input = new BufferedStream(fs, 1 << 20))
                {
                    byte[] buf = new byte[fmt];
                    for (long i = 0; i < n; i++)
                    {
                        // Unlike LerLasXyz, a truncated point block throws here and aborts the
                        // clip.
                        LerTudo(input, buf, fmt);
                        int ix = BitConverter.ToInt32(buf, 0);
                        int iy = BitConverter.ToInt32(buf, 4);
                        int iz = BitConverter.ToInt32(buf, 8);
                        double x = ix * sx + ox, y = iy * sy + oy;
                        // Only plan X and Y are tested; Z is decoded only for kept points, to
                        // update the bounds.
                        if (!Dentro(pol, x, y)) continue;

                        // Kept records are written byte for byte, so every attribute beyond XYZ is
                        // unchanged.
                        output.Write(buf, 0, fmt);
                        manter++;
                        double z = iz * sz + oz;
                        if (x < mnx) mnx = x; if (y < mny) mny = y; if (z < mnz) mnz = z;
                        if (x > mxx) mxx = x; if (y > mxy) mxy = y; if (z > mxz) mxz = z;
                    }
                    // What follows the points (the 1.3 waveform data, the 1.4 extended records)
                    // follows the kept points, and the header offsets to it (227, 235) move with it.
                    long fimPontos = offpd + n * fmt, novoFim = output.Position;
                    input.CopyTo(output);
                    foreach (int campo in new[] { 227, 235 })
                    {
                        // Field 227 is patched only from minor version 3 and field 235 only from
                        // version 4, and each must lie inside the copied header.
                        if (verMin < (campo == 227 ? 3 : 4) || campo + 8 > header.Length) continue;
                        ulong antigo = BitConverter.ToUInt64(header, campo);
                        // Offsets pointing before the end of the points, such as 0 for absent
                        // data, are left as they are.
                        if (antigo < (ulong)fimPontos) continue;
                        output.Seek(campo, SeekOrigin.Begin);
                        output.Write(BitConverter.GetBytes(antigo - (ulong)fimPontos + (ulong)novoFim), 0, 8);
                    }
                }

                // With no point inside, the output is closed and deleted and null is returned,
                // whatever was appended after the points.
                if (manter == 0)
                {
                    output.Close();
                    TryDelete(destino);
                    return null;
                }

                // Atualiza as contagens: regs de pontos (107) + regs por retorno (111..130)
                output.Seek(107, SeekOrigin.Begin);
                // The 32-bit counts are filled only when the byte at 104 (flags) is 5 or less and
                // are written as 0 otherwise; a count above uint.MaxValue is capped.
                output.Write(BitConverter.GetBytes((uint)(flags <= 5 ? (uint)Math.Min(manter, uint.MaxValue) : 0)), 0, 4);
                output.Seek(111, SeekOrigin.Begin);
                output.Write(BitConverter.GetBytes((uint)(flags <= 5 ? (uint)Math.Min(manter, uint.MaxValue) : 0)), 0, 4);
                // All kept points are counted as first returns; the other four per-return slots
                // are zeroed.
                for (int r = 1; r < 5; r++) output.Write(BitConverter.GetBytes(0u), 0, 4);
                // LAS 1.4: contagem em 64 bits (247) e por retorno (255..374).
                if (verMin >= 4 && header.Length >= 255)
                {
                    output.Seek(247, SeekOrigin.Begin);
                    // The 64-bit total and the first-return count both get the kept count, and the
                    // other return slots are zeroed as far as the copied header reaches.
                    output.Write(BitConverter.GetBytes(manter), 0, 8);
                    output.Seek(255, SeekOrigin.Begin);
                    output.Write(BitConverter.GetBytes(manter), 0, 8);
                    for (int r = 1; r < 15 && header.Length >= 255 + (r + 1) * 8; r++)
                        output.Write(BitConverter.GetBytes(0UL), 0, 8);
                }
                // Bounds dos registros mantidos (179: max x, min x, max y, min y, max z, min z)
                output.Seek(179, SeekOrigin.Begin);
                // This is reached only when at least one point was kept, so the initial extremes
                // are never written.
                output.Write(BitConverter.GetBytes(mxx), 0, 8);
                output.Write(BitConverter.GetBytes(mnx), 0, 8);
                output.Write(BitConverter.GetBytes(mxy), 0, 8);
                output.Write(BitConverter.GetBytes(mny), 0, 8);
                output.Write(BitConverter.GetBytes(mxz), 0, 8);
                output.Write(BitConverter.GetBytes(mnz), 0, 8);
            }
            return destino;
        }
    }

    /// <summary>
    /// Delete failures are swallowed so that the null result is still returned.
    /// </summary>
    private static void TryDelete(string p) { try { File.Delete(p); } catch { } }

    /// <summary>
    /// O próprio destino se não existir ou puder ser aberto com acesso exclusivo; senão,
    /// o mesmo nome com sufixo de hora.
    /// </summary>
    public static string DestinoLivre(string destino)
    {
        // A missing file is used as is; an existing one is used only if it can be opened with
        // exclusive read-write access.
        if (!File.Exists(destino)) return destino;
        try
        {
            using (File.Open(destino, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            return destino;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // A locked or denied file gets a time suffix in the same folder, for example nuvem.las
            // at 14:30:05.123 becomes nuvem_143005123.las.
            return Path.Combine(Path.GetDirectoryName(destino),
                Path.GetFileNameWithoutExtension(destino) + "_" + DateTime.Now.ToString("HHmmssfff") + Path.GetExtension(destino));
        }
    }

    /// <summary>Recorta as entidades MESH de um .dxf: cada MESH fica só com as faces cujo
    /// baricentro cai dentro da polígono; o resto do arquivo é copiado. null se nenhuma
    /// MESH restar.</summary>
    public static string RecortarDxfMesh(string origem, IReadOnlyList<ZwGeom.Point2d> pol, string destino)
    {
        var sw = Stopwatch.StartNew();
        // Same timing and free-path handling as RecortarLas; the returned path is the one actually
        // written.
        try { return RecortarDxfMesh_Medido(origem, pol, DestinoLivre(destino)); }
        finally { GalmeRen.VelbeLia.Core.Cronometro.Add("plugin: recortar malha .dxf à área", sw.Elapsed.TotalMilliseconds); }
    }

    private static string RecortarDxfMesh_Medido(string origem, IReadOnlyList<ZwGeom.Point2d> pol, string destino)
    {
        // The DXF is read as alternating group-code and value lines; each pair outside a MESH is
        // copied through unchanged.
        Directory.CreateDirectory(Path.GetDirectoryName(destino));
        int manter = 0;
        using (var input = new StreamReader(origem))
        using (var output = new StreamWriter(destino, false))
        {
            string cod = input.ReadLine();
            while (cod != null)
            {
                string val = input.ReadLine();
                // A code line with no value at the end of the file is written alone and ends the
                // copy.
                if (val == null) { output.WriteLine(cod); break; }

                // Only the code is trimmed; the value must be exactly MESH.
                if (cod.Trim() == "0" && val == "MESH")
                {
                    var ent = new List<string> { cod, val };
                    string c2 = input.ReadLine();
                    // The entity's pairs are gathered up to the next group code 0, which starts
                    // the following entity.
                    while (c2 != null && c2.Trim() != "0")
                    {
                        string v2 = input.ReadLine();
                        if (v2 == null) break;
                        ent.Add(c2); ent.Add(v2);
                        c2 = input.ReadLine();
                    }

                    var recorte = RecortarMeshEnt(ent, pol);
                    // A null result drops the MESH from the output; a returned list, clipped or
                    // the original, is written and counted.
                    if (recorte != null)
                    {
                        foreach (string par in recorte) output.WriteLine(par);
                        manter++;
                    }
                    // c2 is already the next entity's 0 code, or null at the end of the file, so
                    // no line is read here.
                    cod = c2;
                }
                else
                {
                    output.WriteLine(cod); output.WriteLine(val);
                    cod = input.ReadLine();
                }
            }
        }
        // manter counts written MESH entities, so a file whose meshes all fell outside returns
        // null.
        return manter > 0 ? destino : null;
    }

    /// <summary>Mantém as faces de uma MESH cujo baricentro em planta cai na polígono, com
    /// só os vértices que elas usam e índices de face remapeados. null se nenhuma face
    /// ficar; a entidade inteira se não der para interpretá-la.</summary>
    private static List<string> RecortarMeshEnt(List<string> ent, IReadOnlyList<ZwGeom.Point2d> pol)
    {
        try
        {
            var ci = CultureInfo.InvariantCulture;
            // ent alternates code and value strings, so pair i sits at positions 2i and 2i+1, and
            // k is the pair count.
            int k = ent.Count / 2;   // 0: "0", 1: "MESH"
            int idxV = -1;
            // The first code 92 is taken as the vertex count; without one the entity is returned
            // unchanged.
            for (int i = 0; i < k; i++)
                if (ent[2 * i].Trim() == "92") { idxV = i; break; }
            if (idxV < 0) return ent;

            int nV = int.Parse(ent[2 * idxV + 1].Trim(), ci);
            // A count outside 1 to 20,000,000 leaves the entity whole.
            if (nV <= 0 || nV > 20_000_000) return ent;
            double[] X = new double[nV], Y = new double[nV], Z = new double[nV];
            for (int i = 0; i < nV; i++)
            {
                // Vertices are read as three consecutive pairs after the count, taking values at
                // fixed positions without checking their codes: vertex 0 uses pairs idxV+1 to
                // idxV+3.
                int o = 2 * (idxV + 1 + 3 * i);
                X[i] = double.Parse(ent[o + 1].Trim(), ci);
                Y[i] = double.Parse(ent[o + 3].Trim(), ci);
                Z[i] = double.Parse(ent[o + 5].Trim(), ci);
            }

            int idxF = idxV + 1 + 3 * nV;
            // The pair right after the last vertex must be code 93, the length of the face list;
            // otherwise the entity is kept whole.
            if (2 * idxF + 1 >= ent.Count || ent[2 * idxF].Trim() != "93") return ent;
            int nF = int.Parse(ent[2 * idxF + 1].Trim(), ci);
            if (nF <= 0 || nF > 80_000_000) return ent;
            var conn = new int[nF];
            for (int i = 0; i < nF; i++)
                conn[i] = int.Parse(ent[2 * (idxF + 1 + i) + 1].Trim(), ci);

            // First pair after the face list; what follows is copied unchanged, but for the edge
            // and crease lists.
            int restoInicial = idxF + 1 + nF;

            var novoIdx = new Dictionary<int, int>();
            var novoX = new List<double>(); var novoY = new List<double>(); var novoZ = new List<double>();
            var facesNovas = new List<int[]>();

            // The face list is a run of counts, each followed by that many vertex indices:
            // 3,0,1,2,3,2,1,4 holds two triangles.
            int p = 0;
            while (p < nF)
            {
                int num = conn[p++];
                // A nonpositive count, or one that runs past the list, ends the scan; faces
                // already read are kept.
                if (num <= 0 || p + num > nF) break;
                var face = new int[num];
                double sx = 0, sy = 0;
                bool valida = true;
                for (int j = 0; j < num; j++)
                {
                    int iv = conn[p + j];
                    // A face with an index out of range is skipped, but its span is still
                    // consumed.
                    if (iv < 0 || iv >= nV) { valida = false; break; }
                    face[j] = iv;
                    sx += X[iv]; sy += Y[iv];
                }
                p += num;
                if (!valida) continue;
                // The face is kept when the plan mean of its vertices lies inside; for the
                // triangle (0,0),(3,0),(0,3) that mean is (1,1).
                if (!Dentro(pol, sx / num, sy / num)) continue;

                var faceMap = new int[num];
                for (int j = 0; j < num; j++)
                {
                    int iv = face[j];
                    // Kept vertices are renumbered in first-use order: keeping only the face 2,1,4
                    // maps 2→0, 1→1, 4→2, so it becomes 0,1,2.
                    if (!novoIdx.TryGetValue(iv, out int niv))
                    {
                        niv = novoX.Count;
                        novoX.Add(X[iv]); novoY.Add(Y[iv]); novoZ.Add(Z[iv]);
                        novoIdx[iv] = niv;
                    }
                    faceMap[j] = niv;
                }
                facesNovas.Add(faceMap);
            }

            if (facesNovas.Count == 0) return null;   // nenhuma face ficou na área

            var r = new List<string>(ent.Count);
            // Tudo até o 92 ("0","MESH","5",…) passa inalterado
            for (int i = 0; i < idxV; i++) { r.Add(ent[2 * i]); r.Add(ent[2 * i + 1]); }

            // Coordinates are written with three decimals, so finer precision in the source is
            // rounded.
            r.Add("92"); r.Add(novoX.Count.ToString(ci));
            for (int i = 0; i < novoX.Count; i++)
            {
                r.Add("10"); r.Add(novoX[i].ToString("F3", ci));
                r.Add("20"); r.Add(novoY[i].ToString("F3", ci));
                r.Add("30"); r.Add(novoZ[i].ToString("F3", ci));
            }

            int totalConn = 0;
            // The 93 value counts every entry of the new face list, one count plus its indices per
            // face: two triangles give 8.
            foreach (var f in facesNovas) totalConn += 1 + f.Length;
            r.Add("93"); r.Add(totalConn.ToString(ci));
            foreach (var f in facesNovas)
            {
                // Each entry is written as its own 90 pair, count first.
                r.Add("90"); r.Add(f.Length.ToString(ci));
                foreach (int iv in f) { r.Add("90"); r.Add(iv.ToString(ci)); }
            }

            // The edge (94) and crease (95) lists use the old vertex numbering, so they are
            // written empty and their entries are left out.
            for (int i = restoInicial, pular = 0; i < k; i++)
            {
                if (pular > 0) { pular--; continue; }
                bool arestas = ent[2 * i].Trim() == "94" || ent[2 * i].Trim() == "95";
                // A 94 count of q is followed by 2q pairs (two vertices per edge) and a 95 count
                // by q pairs, and pular skips that many; other pairs after the face list are
                // copied as they are.
                if (arestas && int.TryParse(ent[2 * i + 1].Trim(), NumberStyles.Integer, ci, out int qtd))
                    pular = ent[2 * i].Trim() == "94" ? 2 * qtd : qtd;
                // The 94 or 95 code itself is kept, with a count of 0.
                r.Add(ent[2 * i]); r.Add(arestas ? "0" : ent[2 * i + 1]);
            }
            return r;
        }
        catch
        {
            // Any parse or index error, such as a value that is not a number or a list shorter
            // than its count, returns the original entity.
            return ent;   // parser frágil — na dúvida, copia a malha por inteiro
        }
    }
}
