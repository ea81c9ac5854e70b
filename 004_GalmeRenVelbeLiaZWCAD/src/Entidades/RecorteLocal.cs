/*
 * Clips point clouds and meshes to a 2D polygon, and shows or hides map labels depending on the
 * current view. RecortarLas and RecortarDxfMesh time their work, resolve a writable destination
 * with DestinoLivre, and then stream the source file to the destination. Only points, or mesh
 * faces whose centre falls inside the polygon, are kept, and the counts, bounds and offsets that
 * depend on them are rewritten. RotulosDinamicos keeps a static list of registered texts that a
 * timer re-lays out whenever the view has moved enough. Larger features get space first, and
 * overlapping labels are hidden.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Stateless helpers that read LAS point data and clip LAS and DXF files, all sharing the
    /// Dentro polygon test.
    /// </summary>
    public static class RecorteLocal
    {
        /// <summary>
        /// Even-odd ray casting: each polygon edge that straddles the horizontal line through y,
        /// with its crossing to the right of x, flips the result. With an empty polygon the loop
        /// never runs and the result is false. Points exactly on an edge may land on either side.
        /// </summary>
        private static bool Dentro(IReadOnlyList<Point2d> pol, double x, double y)
        {
            bool ins = false;
            int n = pol.Count, j = n - 1;
            // j trails i by one and starts at the last vertex, so the closing edge from the last
            // point back to the first is tested too.
            for (int i = 0; i < n; j = i++)
            {
                double xi = pol[i].X, yi = pol[i].Y, xj = pol[j].X, yj = pol[j].Y;
                // The division only runs when the two y tests differ, so yi and yj cannot be equal
                // and yj - yi is never zero.
                if (((yi > y) != (yj > y)) && (x < (xj - xi) * (y - yi) / (yj - yi) + xi))
                    ins = !ins;
            }
            return ins;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so this loops until exactly n bytes
        /// are in buf. A read of zero or less means the stream ended early and raises
        /// EndOfStreamException.
        /// </summary>
        private static void LerTudo(Stream s, byte[] buf, int n)
        {
            int t = 0;
            while (t < n)
            {
                int r = s.Read(buf, t, n - t);
                if (r <= 0) throw new EndOfStreamException();
                t += r;
            }
        }

        /// <summary>Lê apenas as coordenadas (X,Y,Z) de um LAS, descompressão LAZ não suportada.</summary>
        public static List<double[]> LerLasXyz(string caminho)
        {
            // Returns one {X, Y, Z} array per point, using the scaled integers of the LAS point
            // record. A truncated point block ends the list quietly instead of failing.
            var pts = new List<double[]>();
            using (var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read))
            {
                byte[] h = new byte[375];
                int lidos = fs.Read(h, 0, h.Length);
                // 227 bytes covers every header field read below for versions before 1.3. "LASF"
                // is the signature the LAS format requires at the start of the file.
                if (lidos < 227 || h[0] != (byte)'L' || h[1] != (byte)'A' || h[2] != (byte)'S' || h[3] != (byte)'F')
                    throw new InvalidOperationException("Arquivo LAS inválido: " + caminho);
                byte versao = h[25];
                uint offs = BitConverter.ToUInt32(h, 96);
                // The code treats a set high bit in the point format byte as a compressed LAZ
                // file, which it cannot read.
                if ((h[104] & 0x80) != 0)
                    throw new InvalidOperationException("Arquivo comprimido (.laz) — esperava .las: " + caminho);
                ushort pdr = BitConverter.ToUInt16(h, 105);
                // The legacy 32-bit point count. For minor version 4 and up, the 64-bit count at
                // byte 247 replaces it when that count is nonzero.
                long count = BitConverter.ToUInt32(h, 107);
                double xs = BitConverter.ToDouble(h, 131), ys = BitConverter.ToDouble(h, 139), zs = BitConverter.ToDouble(h, 147);
                double xo = BitConverter.ToDouble(h, 155), yo = BitConverter.ToDouble(h, 163), zo = BitConverter.ToDouble(h, 171);
                if (versao >= 4 && lidos >= 255)
                {
                    ulong c64 = BitConverter.ToUInt64(h, 247);
                    if (c64 > 0UL) count = (long)c64;
                }
                // Each point must hold at least the three 4-byte X, Y and Z integers, and the
                // point data cannot start inside the basic header.
                if (pdr < 12 || offs < 227) throw new InvalidOperationException("Cabeçalho LAS inesperado: " + caminho);
                fs.Seek(offs, SeekOrigin.Begin);
                using (var br = new BufferedStream(fs, 1 << 20))
                {
                    byte[] buf = new byte[pdr];
                    for (long i = 0; i < count; i++)
                    {
                        // A short final record stops reading, so the points read so far are still
                        // returned.
                        try { LerTudo(br, buf, pdr); } catch (EndOfStreamException) { break; }
                        // Real coordinate = raw int × scale + offset. For example, a raw X of
                        // 123456 with scale 0.01 and offset 500000 gives 501234.56.
                        pts.Add(new[]
                        {
                            BitConverter.ToInt32(buf, 0) * xs + xo,
                            BitConverter.ToInt32(buf, 4) * ys + yo,
                            BitConverter.ToInt32(buf, 8) * zs + zo,
                        });
                    }
                }
            }
            return pts;
        }

        /// <summary>Recorta um LAS mantendo os pontos dentro do polígono.</summary>
        public static string RecortarLas(string origem, IReadOnlyList<Point2d> pol, string destino)
        {
            // The finally block records the elapsed time in Cronometro even when clipping throws.
            // Returns the path actually written, or null when no point falls inside.
            var cro = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                return RecortarLas_Medido(origem, pol, DestinoLivre(destino));
            }
            finally
            {
                GalmeRen.VelbeLia.Core.Cronometro.Add(
                    "plugin: recortar nuvem .las à área", cro.Elapsed.TotalMilliseconds, null);
            }
        }

        /// <summary>
        /// Rewrites only the header fields it knows and copies every other byte around the point
        /// data unchanged, so variable-length records carry over as they are.
        /// </summary>
        private static string RecortarLas_Medido(string origem, IReadOnlyList<Point2d> pol, string destino)
        {
            // The file is streamed once. The header and everything before the points are copied,
            // kept points are appended, and any trailing data is copied after them. The header
            // fields are then patched in place, which is why the output is opened ReadWrite.
            using (var fs = new FileStream(origem, FileMode.Open, FileAccess.Read))
            {
                byte[] hdr = new byte[375];
                int lidos = fs.Read(hdr, 0, hdr.Length);
                if (lidos < 227 || hdr[0] != (byte)'L' || hdr[1] != (byte)'A' || hdr[2] != (byte)'S' || hdr[3] != (byte)'F')
                    throw new InvalidOperationException("Arquivo LAS inválido: " + origem);
                byte versao = hdr[25];
                uint offs = BitConverter.ToUInt32(hdr, 96);
                // Kept as the raw byte. It decides below whether the legacy 32-bit counts are
                // filled in or zeroed.
                byte pref = hdr[104];
                ushort pdr = BitConverter.ToUInt16(hdr, 105);
                long count = BitConverter.ToUInt32(hdr, 107);
                double xs = BitConverter.ToDouble(hdr, 131), ys = BitConverter.ToDouble(hdr, 139), zs = BitConverter.ToDouble(hdr, 147);
                double xo = BitConverter.ToDouble(hdr, 155), yo = BitConverter.ToDouble(hdr, 163), zo = BitConverter.ToDouble(hdr, 171);

                if (versao >= 4 && lidos >= 255)
                {
                    ulong c64 = BitConverter.ToUInt64(hdr, 247);
                    if (c64 > 0UL) count = (long)c64;
                }
                // Record lengths below 20 bytes are rejected before anything is written.
                if (pdr < 20 || offs < 227) throw new InvalidOperationException("Cabeçalho LAS inesperado: " + origem);

                // Everything from byte 0 up to the point data offset: the public header plus the
                // variable-length records. It is written out unchanged and then patched.
                byte[] vlrs = new byte[offs];
                fs.Seek(0, SeekOrigin.Begin);
                LerTudo(fs, vlrs, vlrs.Length);

                fs.Seek(offs, SeekOrigin.Begin);
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                long manter = 0;
                // Bounds start inverted so the first kept point sets all six. They are only
                // written when at least one point is kept.
                double mnx = double.MaxValue, mny = double.MaxValue, mnz = double.MaxValue;
                double mxx = double.MinValue, mxy = double.MinValue, mxz = double.MinValue;
                using (var outFs = new FileStream(destino, FileMode.Create, FileAccess.ReadWrite))
                {
                    outFs.Write(vlrs, 0, vlrs.Length);
                    using (var br = new BufferedStream(fs, 1 << 20))
                    {
                        byte[] buf = new byte[pdr];
                        for (long i = 0; i < count; i++)
                        {
                            // No EndOfStreamException handler here, so a file with fewer records
                            // than its header count stops the method with that exception.
                            LerTudo(br, buf, pdr);
                            int ix = BitConverter.ToInt32(buf, 0);
                            int iy = BitConverter.ToInt32(buf, 4);
                            int iz = BitConverter.ToInt32(buf, 8);
                            double x = ix * xs + xo, y = iy * ys + yo;
                            // Only X and Y are tested. Z is computed only for kept points, for the
                            // bounds.
                            if (Dentro(pol, x, y))
                            {
                                outFs.Write(buf, 0, pdr);
                                manter++;
                                double z = iz * zs + zo;
                                if (x < mnx) mnx = x;
                                if (y < mny) mny = y;
                                if (z < mnz) mnz = z;
                                if (x > mxx) mxx = x;
                                if (y > mxy) mxy = y;
                                if (z > mxz) mxz = z;
                            }
                        }
                        // What follows the points (the 1.3 waveform data, the 1.4 extended records)
                        // follows the kept points, and the header offsets to it (227, 235) move with it.
                        long fimPontos = offs + count * pdr, novoFim = outFs.Position;
                        // Copies whatever the buffered reader has left after the declared points,
                        // so bytes past offs + count × pdr follow the kept points directly.
                        br.CopyTo(outFs);
                        foreach (int campo in new[] { 227, 235 })
                        {
                            // Byte 227 is read as an offset only for minor version 3 and up, and
                            // byte 235 only for version 4 and up. Both must lie inside the copied
                            // prefix.
                            if (versao < (campo == 227 ? 3 : 4) || campo + 8 > vlrs.Length) continue;
                            ulong antigo = BitConverter.ToUInt64(vlrs, campo);
                            // Offsets that point before the end of the old point block are left
                            // alone. Later ones shift by the space the removed points took. For
                            // example, offs 375, 1000 records of 30 bytes and 200 kept: an EVLR
                            // start of 30375 becomes 6375.
                            if (antigo < (ulong)fimPontos) continue;
                            outFs.Seek(campo, SeekOrigin.Begin); outFs.Write(BitConverter.GetBytes(antigo - (ulong)fimPontos + (ulong)novoFim), 0, 8);
                        }
                    }

                    // With nothing kept, the half-written output is deleted and null tells the
                    // caller there is no clip.
                    if (manter == 0) { outFs.Close(); TryDelete(destino); return null; }

                    outFs.Seek(107, SeekOrigin.Begin);
                    // For point formats up to 5 the legacy count is the kept count, capped at
                    // uint.MaxValue. For higher formats it is written as 0.
                    outFs.Write(BitConverter.GetBytes(pref <= 5 ? (uint)Math.Min(manter, uint.MaxValue) : 0u), 0, 4);
                    outFs.Seek(111, SeekOrigin.Begin); outFs.Write(BitConverter.GetBytes(pref <= 5 ? (uint)Math.Min(manter, uint.MaxValue) : 0u), 0, 4);
                    // The first legacy return count holds every kept point, and the other four
                    // uint32 slots up to byte 131 are zeroed, since return numbers are not
                    // recounted.
                    for (int r = 1; r < 5; r++) outFs.Write(BitConverter.GetBytes(0u), 0, 4);
                    // Version 1.4 also holds 64-bit copies: the total at 247 and the first of
                    // fifteen return counts at 255, with the other fourteen zeroed while they fit
                    // inside the copied header.
                    if (versao >= 4 && vlrs.Length >= 255)
                    {
                        outFs.Seek(247, SeekOrigin.Begin); outFs.Write(BitConverter.GetBytes((ulong)manter), 0, 8);
                        outFs.Seek(255, SeekOrigin.Begin); outFs.Write(BitConverter.GetBytes((ulong)manter), 0, 8);
                        for (int r = 1; r < 15 && vlrs.Length >= 255 + (r + 1) * 8; r++) outFs.Write(BitConverter.GetBytes(0UL), 0, 8);
                    }
                    // LAS stores bounds as max X, min X, max Y, min Y, max Z, min Z. They are
                    // recomputed from the kept points only.
                    outFs.Seek(179, SeekOrigin.Begin);
                    outFs.Write(BitConverter.GetBytes(mxx), 0, 8); outFs.Write(BitConverter.GetBytes(mnx), 0, 8);
                    outFs.Write(BitConverter.GetBytes(mxy), 0, 8); outFs.Write(BitConverter.GetBytes(mny), 0, 8);
                    outFs.Write(BitConverter.GetBytes(mxz), 0, 8); outFs.Write(BitConverter.GetBytes(mnz), 0, 8);
                }
                return destino;
            }
        }

        /// <summary>
        /// Deletion failures are ignored, so a leftover file does not hide the null result.
        /// </summary>
        private static void TryDelete(string p)
        { try { File.Delete(p); } catch { } }

        /// <summary>
        /// Returns the requested path if it does not exist or can be opened exclusively for read
        /// and write. Otherwise it returns a sibling name with a time suffix.
        /// </summary>
        public static string DestinoLivre(string destino)
        {
            if (!File.Exists(destino)) return destino;
            try
            {
                // Opening with FileShare.None fails while another process holds the file, which is
                // the signal to pick another name.
                using (new FileStream(destino, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                { }
                return destino;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Suffix format HHmmssfff is hours, minutes, seconds and milliseconds, inserted
                // before the extension. The new name is not checked for existence.
                return Path.Combine(Path.GetDirectoryName(destino),
                    Path.GetFileNameWithoutExtension(destino) + "_" + DateTime.Now.ToString("HHmmssfff") + Path.GetExtension(destino));
            }
        }

        /// <summary>
        /// Recorta as entidades MESH de um DXF, mantendo apenas as faces cujo centro cai dentro do
        /// polígono. As demais entidades, o cabeçalho e as tabelas são copiados intactos.
        /// </summary>
        public static string RecortarDxfMesh(string origem, IReadOnlyList<Point2d> pol, string destino)
        {
            // Same timing and destination handling as RecortarLas. Returns the written path, or
            // null when no mesh face is kept.
            var cro = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                return RecortarDxfMesh_Medido(origem, pol, DestinoLivre(destino));
            }
            finally
            {
                GalmeRen.VelbeLia.Core.Cronometro.Add(
                    "plugin: recortar malha .dxf à área", cro.Elapsed.TotalMilliseconds, null);
            }
        }

        /// <summary>
        /// Reads the DXF as group-code and value line pairs. MESH entities are gathered up to the
        /// next code-0 line and rebuilt, and every other pair is copied in order. The output file
        /// is left in place even when the result is null.
        /// </summary>
        private static string RecortarDxfMesh_Medido(string origem, IReadOnlyList<Point2d> pol, string destino)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            int dentro = 0;
            using (var rd = new StreamReader(origem))
            using (var wr = new StreamWriter(destino, false))
            {
                // c always holds the code line of the pair about to be handled.
                string c = rd.ReadLine();
                while (c != null)
                {
                    string v = rd.ReadLine();
                    // A trailing line with no value is copied as is, and reading stops.
                    if (v == null) { wr.WriteLine(c); break; }
                    // The code line is trimmed to allow padded codes such as "  0", but the entity
                    // name must match "MESH" exactly.
                    if (c.Trim() == "0" && v == "MESH")
                    {
                        var ent = new List<string> { c, v };
                        string c2 = rd.ReadLine();
                        // Collects the entity's pairs until the next code-0 line. That line
                        // becomes c, so the following entity is handled normally.
                        while (c2 != null && c2.Trim() != "0")
                        {
                            string v2 = rd.ReadLine();
                            if (v2 == null) break;
                            ent.Add(c2); ent.Add(v2);
                            c2 = rd.ReadLine();
                        }
                        var novo = RecortarMeshEnt(ent, pol);
                        // A null result drops the whole entity. Only meshes written out count
                        // toward the result.
                        if (novo != null) { foreach (var l in novo) wr.WriteLine(l); dentro++; }
                        c = c2;
                    }
                    else
                    {
                        wr.WriteLine(c); wr.WriteLine(v);
                        c = rd.ReadLine();
                    }
                }
            }
            // Null only when no MESH was written, including files with no MESH at all.
            return dentro > 0 ? destino : null;
        }

        /// <summary>
        /// Remonta uma entidade MESH mantendo só as faces cujo centro cai dentro do polígono e os
        /// vértices que elas usam. Retorna null se nenhuma face ficar; em caso de erro, a entidade original.
        /// </summary>
        private static List<string> RecortarMeshEnt(List<string> ent, IReadOnlyList<Point2d> pol)
        {
            // ent alternates group code and value, so pair t sits at indexes 2t and 2t+1. Any
            // parse or index failure falls through to the catch, which returns the entity
            // unchanged.
            try
            {
                var ci = CultureInfo.InvariantCulture;
                int pares = ent.Count / 2, c92 = -1;
                // The first code 92 gives the vertex count. Without it the mesh is left as it was.
                for (int t = 0; t < pares; t++) if (ent[2 * t].Trim() == "92") { c92 = t; break; }
                if (c92 < 0) return ent;
                int nVert = int.Parse(ent[2 * c92 + 1].Trim(), ci);
                // Counts of zero or below, or above the cap, leave the entity unchanged instead of
                // allocating huge arrays.
                if (nVert <= 0 || nVert > 20000000) return ent;

                var vx = new double[nVert]; var vy = new double[nVert]; var vz = new double[nVert];
                for (int i = 0; i < nVert; i++)
                {
                    // Vertices are assumed to be consecutive 10/20/30 pairs after the 92 pair.
                    // Vertex i's X value is at ent index p+1, Y at p+3 and Z at p+5. The group
                    // codes are not checked.
                    int p = 2 * (c92 + 1 + 3 * i);
                    vx[i] = double.Parse(ent[p + 1].Trim(), ci);
                    vy[i] = double.Parse(ent[p + 3].Trim(), ci);
                    vz[i] = double.Parse(ent[p + 5].Trim(), ci);
                }
                // The pair right after the last vertex must be code 93, the length of the flat
                // face list.
                int i93 = c92 + 1 + 3 * nVert;
                if (2 * i93 + 1 >= ent.Count || ent[2 * i93].Trim() != "93") return ent;
                int nIdx = int.Parse(ent[2 * i93 + 1].Trim(), ci);
                if (nIdx <= 0 || nIdx > 80000000) return ent;
                var lista = new int[nIdx];
                // Each face-list entry sits in its own pair, and only the values are read.
                for (int i = 0; i < nIdx; i++) lista[i] = int.Parse(ent[2 * (i93 + 1 + i) + 1].Trim(), ci);
                int iFim = i93 + 1 + nIdx;

                var mapa = new Dictionary<int, int>();
                var nov = new List<double>();
                var novy = new List<double>();
                var novz = new List<double>();
                var faces = new List<int[]>();
                int k = 0;
                // The face list is a run of [size, index…] groups. For example, 3,0,1,2,4,2,3,4,5
                // holds a triangle and a quad, so nIdx is 9.
                while (k < nIdx)
                {
                    int tam = lista[k++];
                    // A bad size or a face running past the list ends the scan, which drops that
                    // face and any after it.
                    if (tam <= 0 || k + tam > nIdx) break;
                    var loc = new int[tam];
                    double sx = 0, sy = 0;
                    bool valido = true;
                    for (int t = 0; t < tam; t++)
                    {
                        int vi = lista[k + t];
                        // Faces that refer to a nonexistent vertex are skipped whole.
                        if (vi < 0 || vi >= nVert) { valido = false; break; }
                        loc[t] = vi; sx += vx[vi]; sy += vy[vi];
                    }
                    k += tam;
                    // The test point is the plain average of the face's vertex X and Y. For
                    // example, (0,0), (3,0), (0,3) give (1,1).
                    if (!valido || !Dentro(pol, sx / tam, sy / tam)) continue;
                    var nif = new int[tam];
                    for (int t = 0; t < tam; t++)
                    {
                        int vi = loc[t];
                        // mapa renumbers the original vertices in order of first use by a kept
                        // face, so each shared vertex is stored once and unused vertices
                        // disappear.
                        if (!mapa.TryGetValue(vi, out int ni))
                        { ni = nov.Count; nov.Add(vx[vi]); novy.Add(vy[vi]); novz.Add(vz[vi]); mapa[vi] = ni; }
                        nif[t] = ni;
                    }
                    faces.Add(nif);
                }
                // Null tells the caller to drop the entity, because no face is inside.
                if (faces.Count == 0) return null;

                var resp = new List<string>(ent.Count);
                // Pairs before the 92 count are copied unchanged.
                for (int t = 0; t < c92; t++) { resp.Add(ent[2 * t]); resp.Add(ent[2 * t + 1]); }
                resp.Add("92"); resp.Add(nov.Count.ToString(ci));
                for (int i = 0; i < nov.Count; i++)
                {
                    // Coordinates are written with three decimals in invariant culture, so finer
                    // precision from the source is rounded.
                    resp.Add("10"); resp.Add(nov[i].ToString("F3", ci));
                    resp.Add("20"); resp.Add(novy[i].ToString("F3", ci));
                    resp.Add("30"); resp.Add(novz[i].ToString("F3", ci));
                }
                int totAbs = 0;
                // The list length counts a size entry plus the indices for each face. For example,
                // two triangles give 2 × (1 + 3) = 8.
                foreach (var f in faces) totAbs += 1 + f.Length;
                resp.Add("93"); resp.Add(totAbs.ToString(ci));
                foreach (var f in faces)
                {
                    resp.Add("90"); resp.Add(f.Length.ToString(ci));
                    foreach (var i in f) { resp.Add("90"); resp.Add(i.ToString(ci)); }
                }
                // Pairs after the face list are copied unchanged, except the edge (94) and crease
                // (95) lists: they use the old vertex numbering, so they are written empty and
                // their entries are left out.
                for (int t = iFim, pular = 0; t < pares; t++)
                {
                    // pular counts the pairs of a 94 or 95 list still to be dropped.
                    if (pular > 0) { pular--; continue; }
                    bool arestas = ent[2 * t].Trim() == "94" || ent[2 * t].Trim() == "95";
                    // A 94 count is followed by two index pairs per edge, so 2 × qtd pairs are
                    // skipped. A 95 count is followed by one pair per entry. An unparsable count
                    // skips nothing.
                    if (arestas && int.TryParse(ent[2 * t + 1].Trim(), NumberStyles.Integer, ci, out int qtd))
                        pular = ent[2 * t].Trim() == "94" ? 2 * qtd : qtd;
                    resp.Add(ent[2 * t]); resp.Add(arestas ? "0" : ent[2 * t + 1]);
                }
                return resp;
            }
            catch { return ent; }
        }
    }

    /// <summary>
    /// Rótulos de feições que só aparecem se couberem: estima o tamanho de cada texto, ordena
    /// do maior para o menor e mostra na ordem; o que não cabe fica invisível.
    /// </summary>
    public static class RotulosDinamicos
    {
        /// <summary>
        /// Text height is 1/55 of the view height, both here and in Atualizar.
        /// </summary>
        private const double Fator = 1.0 / 55.0;
        /// <summary>
        /// One registered label. X, Y, Chars and Tam come from Registrar. Vis and H hold what was
        /// last applied to the drawing, and NovoVis and NovoH hold the layout just computed.
        /// </summary>
        private class Rot
        {
            public Autodesk.AutoCAD.DatabaseServices.ObjectId Id;
            public double X, Y;
            public int Chars;
            public double Tam;
            /// <summary>
            /// Texts are assumed visible when registered, so the first layout that hides one writes
            /// the change.
            /// </summary>
            public bool Vis = true;
            /// <summary>
            /// -1 can never match a computed height, so the first visible layout always writes the
            /// height.
            /// </summary>
            public double H = -1;
            public bool NovoVis;
            public double NovoH;
        }
        /// <summary>
        /// Shared by all documents and only touched from Registrar and the timer tick.
        /// </summary>
        private static readonly System.Collections.Generic.List<Rot> _rots = new System.Collections.Generic.List<Rot>();
        /// <summary>
        /// Set on each registration, so sorting happens once in the next tick rather than on every
        /// add.
        /// </summary>
        private static bool _ordenar;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, where the drawing can be changed.
        /// </summary>
        private static System.Windows.Forms.Timer _relogio;
        /// <summary>
        /// View height and centre at the last applied update. Height 0 means nothing has been
        /// applied yet, so the first tick always lays out.
        /// </summary>
        private static double _ultH, _ultCx, _ultCy;
        /// <summary>
        /// Set while the drawing is being written, so a tick arriving during an update returns at
        /// once.
        /// </summary>
        private static bool _ocupado;

        /// <summary>Altura atual do texto de anotação, proporcional ao zoom.</summary>
        public static double AlturaAtual()
        {
            // Any failure while reading the active view, such as having no document, falls back to
            // a height of 2.5.
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var v = VistaLida.De(doc.Editor);
                // For example, a view 550 units tall gives 10. Very small views never drop below
                // 0.05.
                return System.Math.Max(0.05, v.Height * Fator);
            }
            catch { return 2.5; }
        }

        /// <summary>Registers a text at its own position, with 4 characters and no feature size limit.</summary>
        public static void Registrar(Autodesk.AutoCAD.DatabaseServices.ObjectId id)
        {
            // Objects that are not DBText fall back to the origin as their position.
            using (var tr = id.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var p = (tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.DBText)?.Position ?? Point3d.Origin;
                Registrar(id, p.X, p.Y, 4, 0);
            }
        }

        public static void Registrar(Autodesk.AutoCAD.DatabaseServices.ObjectId id, double x, double y, int chars, double tamanhoFeicao)
        {
            // Fewer than one character is raised to one, so every label gets a box with width. A
            // size of 0 means the text is never shrunk below the view height.
            _rots.Add(new Rot { Id = id, X = x, Y = y, Chars = System.Math.Max(1, chars), Tam = tamanhoFeicao });
            _ordenar = true;
            Ligar();
        }

        private static void Ligar()
        {
            if (_relogio == null)
            {
                // Every 350 ms. Later registrations only restart the existing timer.
                _relogio = new System.Windows.Forms.Timer { Interval = 350 };
                _relogio.Tick += (_, __) => Atualizar();
            }
            _relogio.Start();
        }

        /// <summary>
        /// Each tick lays out all labels against the current view, then writes only the visibility
        /// and height changes inside one transaction.
        /// </summary>
        private static void Atualizar()
        {
            // Nothing to do without labels. Also stops re-entry while a previous tick is still
            // writing.
            if (_ocupado || _rots.Count == 0) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            VistaLida vista;
            try { vista = VistaLida.De(doc.Editor); } catch { return; }

            // The view is read fresh each tick. Note that _ultH, _ultCx and _ultCy are only saved
            // after a successful commit, so a failed update is retried on the next tick.
            double cx = vista.CenterPoint.X, cy = vista.CenterPoint.Y, vw = vista.Width, vh = vista.Height;
            // Pula retrabalhos se a vista mudou pouco (zoom/pan pequenos).
            if (_ultH > 0
                && Math.Abs(vh - _ultH) / _ultH <= 0.15
                && Math.Abs(cx - _ultCx) <= vw * 0.25
                && Math.Abs(cy - _ultCy) <= vh * 0.25)
                return;

            // For example, a view 110 units tall gives h = 2. Against a previous height of 100
            // that is a 10% change, within the 15% tolerance, so a tick with little pan would not
            // get this far.
            double h = System.Math.Max(0.05, vh * Fator);   // altura de texto proporcional ao zoom
            // Descending feature size, so larger features claim space first in the greedy pass
            // below.
            if (_ordenar) { _rots.Sort((a, b) => b.Tam.CompareTo(a.Tam)); _ordenar = false; }

            // Grade espacial: chave = (ix * P1 ^ iy * P2) de inteiros ix,iy = floor(x/cell).
            long Key(long ix, long iy) => ix * 73856093L ^ iy * 19349663L;

            // Grade de células para detecção de colisões em O(n).
            double cell = System.Math.Max(h * 4, 0.1);
            // Maps a cell key to the boxes that touch that cell. Two cells sharing a hash key only
            // cost extra comparisons, because Colide still tests the real box overlap.
            var grid = new System.Collections.Generic.Dictionary<long,
                System.Collections.Generic.List<double[]>>();

            // AABB (x0,y0,x1,y1) colide com algo na grade?
            bool Colide(double x0, double y0, double x1, double y1)
            {
                // Covers every cell the box touches. Overlap is strict, so boxes that only share
                // an edge do not collide.
                long ix0 = (long)System.Math.Floor(x0 / cell), iy0 = (long)System.Math.Floor(y0 / cell);
                long ix1 = (long)System.Math.Floor(x1 / cell), iy1 = (long)System.Math.Floor(y1 / cell);
                for (long ix = ix0; ix <= ix1; ix++)
                    for (long iy = iy0; iy <= iy1; iy++)
                        if (grid.TryGetValue(Key(ix, iy), out var lst))
                            foreach (var o in lst)
                                if (x0 < o[2] && x1 > o[0] && y0 < o[3] && y1 > o[1]) return true;
                return false;
            }

            // Adds the same box array to every cell it spans, so later tests find it from any of
            // them.
            void Inserir(double x0, double y0, double x1, double y1)
            {
                long gx0 = (long)System.Math.Floor(x0 / cell), gy0 = (long)System.Math.Floor(y0 / cell);
                long gx1 = (long)System.Math.Floor(x1 / cell), gy1 = (long)System.Math.Floor(y1 / cell);
                var b = new[] { x0, y0, x1, y1 };
                for (long ix = gx0; ix <= gx1; ix++)
                    for (long iy = gy0; iy <= gy1; iy++)
                    {
                        long k = Key(ix, iy);
                        if (!grid.TryGetValue(k, out var lst)) { lst = new System.Collections.Generic.List<double[]>(); grid[k] = lst; }
                        lst.Add(b);
                    }
            }

            // Maiores primeiro; pula os fora da vista e os que colidem com algum já mantido.
            foreach (var r in _rots)
            {
                // Labels outside a window 1.2 times the view size, centred on the view, are hidden
                // without being placed.
                if (r.X < cx - vw * 0.6 || r.X > cx + vw * 0.6 || r.Y < cy - vh * 0.6 || r.Y > cy + vh * 0.6)
                { r.NovoVis = false; continue; }
                double th = h;
                // A feature size caps the text at half that size, so small features get small
                // labels.
                if (r.Tam > 0) th = System.Math.Min(h, r.Tam * 0.5);
                // The box half-width is 0.32 × height per character, and the half-height is 0.7 ×
                // height. For example, 4 characters at height 10 give a 25.6 by 14 box centred on
                // the label.
                double w = r.Chars * th * 0.32, ht = th * 0.7;
                double bx0 = r.X - w, by0 = r.Y - ht, bx1 = r.X + w, by1 = r.Y + ht;
                // The first label to claim space keeps it. Later overlapping labels are hidden for
                // this view.
                if (Colide(bx0, by0, bx1, by1)) { r.NovoVis = false; continue; }
                r.NovoVis = true;
                r.NovoH = th;
                Inserir(bx0, by0, bx1, by1);
            }

            _ocupado = true;
            try
            {
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // Iterating backwards lets RemoveAt drop erased labels without skipping the
                    // next one.
                    for (int i = _rots.Count - 1; i >= 0; i--)
                    {
                        var r = _rots[i];
                        // Labels whose text has been erased are forgotten for good.
                        if (r.Id.IsNull || r.Id.IsErased) { _rots.RemoveAt(i); continue; }
                        bool mudVis = r.Vis != r.NovoVis;
                        // Height changes under 2% of h are ignored to avoid rewriting text on
                        // every small zoom.
                        bool mudH = r.NovoVis && Math.Abs(r.H - r.NovoH) > h * 0.02;
                        if (!mudVis && !mudH) continue;
                        try
                        {
                            // The last argument opens the text even on a locked layer, so labels
                            // there are updated as well.
                            var ent = tr.GetObject(r.Id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite, false, true) as Autodesk.AutoCAD.DatabaseServices.DBText;
                            if (ent != null)
                            {
                                if (mudVis) ent.Visible = r.NovoVis;
                                if (r.NovoVis && mudH) ent.Height = r.NovoH;
                            }
                            // The applied state is recorded even when the object is not a DBText,
                            // so the change is not retried every tick. After a failure, the state
                            // is left as it was and the label is retried on the next tick.
                            r.Vis = r.NovoVis;
                            if (r.NovoVis) r.H = r.NovoH;
                        }
                        catch { }
                    }
                    // All changes of this pass are committed together.
                    tr.Commit();
                }
                // Saving the view here makes the small-change test in the next tick compare
                // against the view that was actually applied.
                _ultH = vh; _ultCx = cx; _ultCy = cy;
                doc.Editor.UpdateScreen();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
            catch { }
            finally { _ocupado = false; }
        }
    }
}
