/*
 * Builds a grid of average point-cloud colours from LAS files, can save, load and merge that grid
 * as a binary catalogue, and uses it to recolour a DXF MESH. Grade.Add accumulates per-cell sums,
 * and Grade.Cor averages the nearest non-empty shell of cells through a packed-key index that is
 * rebuilt whenever the cell count changes. Colorir reads the mesh with a byte reader and falls
 * back to a line-array parser if that fails. It colours each face from its centroid in parallel,
 * reduces the colours with MedianCut and writes one MESH per palette entry, using a byte writer
 * with a StreamWriter fallback. Celulas is a plain Dictionary and Add takes no lock, so the grid
 * must be complete before Colorir's parallel queries start.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Colore a malha pela nuvem de pontos: cada face recebe a cor média dos pontos da nuvem ao redor dela.
    /// A grade de cor se monta uma vez a partir dos LAS (<see cref="MontarGrade"/>) e pode ser gravada num
    /// catálogo (<see cref="SalvarCatalogo"/>). A malha do DXF é lida como bytes, as faces são agrupadas por
    /// cor (median-cut) e o DXF é regravado com um MESH por cor.
    /// O formato de cada codificação de ponto (PDRF) e o offset das cores vêm do header do LAS — inclusive
    /// o campo estendido de 64 bits do LAS 1.4.
    /// </summary>
    public static class ColoracaoNuvem
    {
        /// <summary>Cobertura da quadra lida direto da nuvem, célula por célula.</summary>
        public class Grade
        {
            /// <summary>Tamanho da célula (m).</summary>
            public double Cel = 0.75;
            /// <summary>célula → +R, +G, +B, +n (somatórios; a média sai na consulta).</summary>
            public readonly Dictionary<(int cx, int cy, int cz), long[]> Celulas = new Dictionary<(int, int, int), long[]>();

            /// <summary>
            /// Floors each coordinate divided by Cel, so negative coordinates fall into the right
            /// cell: with Cel 0.75, x = -0.1 gives cell -1 and x = 0.74 gives cell 0. Sums keep
            /// growing per point and are only averaged in Cor or SalvarCatalogo.
            /// </summary>
            public void Add(double x, double y, double z, int r, int g, int b)
            {
                var k = ((int)Math.Floor(x / Cel), (int)Math.Floor(y / Cel), (int)Math.Floor(z / Cel));
                // The first point in a cell creates the four-slot accumulator. The array is stored
                // by reference, so later points and Mesclar update it in place, and an already
                // built index sees the new sums without a rebuild.
                if (!Celulas.TryGetValue(k, out var acum))
                {
                    acum = new long[4];
                    Celulas[k] = acum;
                }

                acum[0] += r;
                acum[1] += g;
                acum[2] += b;
                acum[3]++;
            }

            /// <summary>
            /// _idx is the packed-key copy of Celulas that Cor reads, and _idxN is the cell count
            /// it was built from; -1 forces a build on first use.
            /// </summary>
            private Dictionary<long, long[]>? _idx;
            private int _idxN = -1;

            /// <summary>Índice numa chave de 64 bits, calculado uma vez por grade.</summary>
            private static long Chave(int ix, int iy, int iz) =>
                (((ix + (1 << 21)) & ((1L << 22) - 1)) << 42) | (((iy + (1 << 25)) & ((1L << 26) - 1)) << 16)
                | ((iz + (1 << 15)) & ((1L << 16) - 1));

            /// <summary>
            /// Returns the packed-key dictionary and rebuilds it when Celulas.Count differs from
            /// the count it was built from. Chave offsets and masks each index into its own bit
            /// field: x gets 22 bits (cells -2^21 to 2^21-1), y gets 26 bits and z gets 16 bits
            /// (cells -32768 to 32767, about ±24.5 km at 0.75 m). The values are the same arrays
            /// held in Celulas.
            /// </summary>
            private Dictionary<long, long[]> Indice()
            {
                var idx = _idx;
                if (idx != null && _idxN == Celulas.Count)
                    return idx;
                lock (Celulas)
                {
                    // Re-checked inside the lock, because another thread may have finished the
                    // build while this one waited.
                    if (_idx != null && _idxN == Celulas.Count)
                        return _idx;
                    // Filled in a fresh dictionary and published only when complete, so a thread
                    // still holding the old reference never reads a half-built index.
                    var novo = new Dictionary<long, long[]>(Celulas.Count);
                    foreach (var kv in Celulas)
                        novo[Chave(kv.Key.cx, kv.Key.cy, kv.Key.cz)] = kv.Value;
                    _idx = novo;
                    _idxN = Celulas.Count;
                    return novo;
                }
            }

            /// <summary>
            /// Cor média ao redor do ponto: aumenta o anel de células até achar pontos. Sem pontos em nenhum
            /// raio, cinza neutro.
            /// </summary>
            public byte[] Cor(double x, double y, double z)
            {
                // Searches growing cubes around the point's cell. Ring ext stands for the
                // (2·ext+1)^3 block, and because every inner ring was empty, summing only its
                // shell gives the whole block's total. The search stops at ext 6, which with Cel
                // 0.75 reaches about 4.5 m beyond the point's own cell.
                var idx = Indice();
                int bx = (int)Math.Floor(x / Cel), by = (int)Math.Floor(y / Cel), bz = (int)Math.Floor(z / Cel);
                for (int ext = 0; ext <= 6; ext++)
                {
                    long r = 0, g = 0, b = 0, n = 0;
                    for (int ix = -ext; ix <= ext; ix++)
                        for (int iy = -ext; iy <= ext; iy++)
                        {
                            // A column is interior when neither its x nor its y lies on the shell;
                            // only its two z ends then belong to the shell.
                            bool interior = ext > 0 && Math.Abs(ix) != ext && Math.Abs(iy) != ext;
                            for (int iz = -ext; iz <= ext; iz++)
                            {
                                // Jumps from the first inner z to ext - 1 so that the loop's
                                // increment lands on z = ext; for ext 2, an interior column visits
                                // only z = -2 and z = 2.
                                if (interior && Math.Abs(iz) != ext) { iz = ext - 1; continue; }
                                if (idx.TryGetValue(Chave(bx + ix, by + iy, bz + iz), out var c))
                                {
                                    r += c[0];
                                    g += c[1];
                                    b += c[2];
                                    n += c[3];
                                }
                            }
                        }
                    // Returns the mean over all points in the shell, weighted by point count
                    // rather than by cell: a cell with 90 points at red 200 and one with 10 points
                    // at red 0 give 180.
                    if (n > 0)
                        return new byte[] { (byte)(r / n), (byte)(g / n), (byte)(b / n) };
                }
                // Neutral grey is returned only after all seven rings, ext 0 to 6, came up empty.
                return new byte[] { 150, 150, 150 };
            }
        }

        /// <summary>
        /// CarregarCatalogo checks this signature before reading anything else.
        /// </summary>
        private const int CatMagic = 0x434F4C31;   // "COL1"

        /// <summary>
        /// Monta a cobertura de cor a partir das nuvens (LAS) da quadra.
        /// </summary>
        public static Grade? MontarGrade(IEnumerable<string> arquivosLas, double cel = 0.75)
        {
            // Times the build whether it returns or throws, and records the time with
            // Cronometro.Add under a fixed label.
            var sw = Stopwatch.StartNew();
            try { return MontarGrade_Medido(arquivosLas, cel); }
            finally { Cronometro.Add("plugin: montar grade de cor (ler a nuvem)", sw.Elapsed.TotalMilliseconds); }
        }

        private static Grade? MontarGrade_Medido(IEnumerable<string> arquivosLas, double cel = 0.75)
        {
            var grade = new Grade { Cel = cel };
            foreach (var las in arquivosLas)
            {
                // A file that throws (missing, unreadable or truncated) is skipped, but the points
                // it added before the failure stay in the grid.
                try
                {
                    AcumularLas(las, grade);
                }
                catch
                {
                    // retoma do que já entrou
                }
            }
            // Null when no file added a point, including when the list is empty; callers never get
            // an empty grid from here.
            return grade.Celulas.Count > 0 ? grade : null;
        }

        /// <summary>
        /// Grava a grade num formato escalado (média 0..255 + contagem por célula).
        /// </summary>
        public static void SalvarCatalogo(Grade g, string path)
        {
            // A null grid writes nothing and creates no file.
            if (g == null)
                return;
            // Creates the target folder first; File.Create then overwrites any existing catalogue.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var bw = new BinaryWriter(File.Create(path));
            // Layout as written by BinaryWriter (little-endian): int signature, double cell size,
            // int cell count, then 19 bytes per cell made of three int indices, three byte
            // averages and an int point count.
            bw.Write(CatMagic);
            bw.Write(g.Cel);
            bw.Write(g.Celulas.Count);
            foreach (var kv in g.Celulas)
            {
                var c = kv.Value;
                // Averages are stored rather than sums, and n is kept at least 1 to avoid dividing
                // by zero. Reloading rebuilds sums as average × count, so remainders are lost: a
                // red sum of 301 over 2 points is saved as 150 and reloaded as 300.
                long n = c[3] < 1 ? 1 : c[3];
                bw.Write(kv.Key.cx);
                bw.Write(kv.Key.cy);
                bw.Write(kv.Key.cz);
                bw.Write((byte)(c[0] / n));
                bw.Write((byte)(c[1] / n));
                bw.Write((byte)(c[2] / n));
                // The count is clamped to int.MaxValue so it fits the 4-byte field.
                bw.Write((int)Math.Min(n, int.MaxValue));
            }
        }

        /// <summary>
        /// Returns null for a missing file, a wrong signature, any read error such as a truncated
        /// file, or a catalogue with no cells; no exception leaves this method.
        /// </summary>
        public static Grade? CarregarCatalogo(string path)
        {
            if (!File.Exists(path))
                return null;
            try
            {
                using var br = new BinaryReader(File.OpenRead(path));
                if (br.ReadInt32() != CatMagic)
                    return null;
                var g = new Grade { Cel = br.ReadDouble() };
                int n = br.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    int cx = br.ReadInt32(), cy = br.ReadInt32(), cz = br.ReadInt32();
                    byte r = br.ReadByte(), gr = br.ReadByte(), b = br.ReadByte();
                    int cnt = br.ReadInt32();
                    // A zero or negative count is read as 1, so the cell still carries its stored
                    // colour.
                    if (cnt < 1)
                        cnt = 1;
                    // Sums are rebuilt as average × count, so Cor, Add and Mesclar treat loaded
                    // cells the same as freshly accumulated ones.
                    g.Celulas[(cx, cy, cz)] = new long[] { (long)r * cnt, (long)gr * cnt, (long)b * cnt, cnt };
                }
                return g.Celulas.Count > 0 ? g : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Soma uma grade (somatória+n) noutra — consolidar as quadras de uma mesma cidade.</summary>
        public static void Mesclar(Grade? dest, Grade? src)
        {
            // If either grid is null or the source is empty, dest is left unchanged.
            if (dest == null || src == null || src.Celulas.Count == 0)
                return;
            foreach (var kv in src.Celulas)
            {
                // Existing cells add all four sums, so the merged mean is weighted by point count:
                // 100 points averaging 200 and 300 points averaging 100 merge to 125.
                if (dest.Celulas.TryGetValue(kv.Key, out var acum))
                {
                    acum[0] += kv.Value[0];
                    acum[1] += kv.Value[1];
                    acum[2] += kv.Value[2];
                    acum[3] += kv.Value[3];
                }
                else
                {
                    // New cells get a copied array, so later Adds to dest never change src.
                    dest.Celulas[kv.Key] = new long[] { kv.Value[0], kv.Value[1], kv.Value[2], kv.Value[3] };
                }
            }
        }

        /// <summary>Offset das cores num registro de ponto, de acordo com o PDRF do header do LAS.</summary>
        private static int RgbOffset(byte pdrf)
        {
            // Returns the byte offset of the red word inside a point record; green and blue follow
            // as the next two 16-bit words. Formats not listed return -1, and AcumularLas then
            // skips the whole file.
            switch (pdrf)
            {
                case 2:  return 20;
                case 3:  return 28;
                case 5:  return 28;
                case 7:  return 30;
                case 8:  return 30;
                case 10: return 30;
                default: return -1;
            }
        }

        /// <summary>Lê exatamente <paramref name="n"/> bytes (fluxo pode devolver aos pedaços).</summary>
        private static void LerTudo(Stream s, byte[] buf, int n)
        {
            // A Read that returns zero bytes before n are filled throws EndOfStreamException. That
            // ends the current LAS file in MontarGrade_Medido, keeping the points already read.
            int lido = 0;
            while (lido < n)
            {
                int k = s.Read(buf, lido, n - lido);
                if (k <= 0)
                    throw new EndOfStreamException();
                lido += k;
            }
        }

        private static void AcumularLas(string las, Grade g)
        {
            // Reads one LAS file record by record into the grid. Header fields are read at fixed
            // byte offsets with BitConverter, which uses the machine's byte order.
            using var fs = new FileStream(las, FileMode.Open, FileAccess.Read);
            var head = new byte[375];
            // Up to 375 bytes are read. Fewer than 227 bytes, or a signature other than LASF,
            // makes the file be skipped silently.
            int leu = fs.Read(head, 0, head.Length);
            if (leu < 227 || head[0] != 'L' || head[1] != 'A' || head[2] != 'S' || head[3] != 'F')
                return;

            // versao is the minor version byte; the 32-bit fields below are read from every
            // header.
            byte versao = head[25];
            uint offsetData = BitConverter.ToUInt32(head, 96);
            byte pdrf = head[104];
            ushort regBytes = BitConverter.ToUInt16(head, 105);
            // This is the 32-bit point count, replaced below when a version 4 header carries a
            // non-zero 64-bit count.
            long total = BitConverter.ToUInt32(head, 107);
            double esc = BitConverter.ToDouble(head, 131);
            double escY = BitConverter.ToDouble(head, 139);
            double escZ = BitConverter.ToDouble(head, 147);
            double offX = BitConverter.ToDouble(head, 155);
            double offY = BitConverter.ToDouble(head, 163);
            double offZ = BitConverter.ToDouble(head, 171);

            // LAS 1.4 guarda a contagem de 64 bits aqui (offset 247):
            if (versao >= 4 && leu >= 255)
            {
                ulong total64 = BitConverter.ToUInt64(head, 247);
                if (total64 > 0)
                    total = (long)total64;
            }

            var rgbOff = RgbOffset(pdrf);
            // Skips files whose format has no entry in RgbOffset, and files whose record is too
            // short to hold three 16-bit colour words at that offset.
            if (rgbOff < 0 || regBytes < rgbOff + 6)
                return;

            // Points start at the header's data offset, past any records placed before them. The 1
            // MB BufferedStream keeps the small per-record reads cheap.
            fs.Seek(offsetData, SeekOrigin.Begin);
            using var bs = new BufferedStream(fs, 1 << 20);
            var reg = new byte[regBytes];
            // Exactly total records are read. A file shorter than its header claims throws from
            // LerTudo, after the earlier points are already in the grid.
            for (long i = 0; i < total; i++)
            {
                LerTudo(bs, reg, regBytes);
                // Each stored integer is scaled and offset per axis: raw 12345 with scale 0.01 and
                // offset 500000 gives 500123.45.
                double x = BitConverter.ToInt32(reg, 0) * esc + offX;
                double y = BitConverter.ToInt32(reg, 4) * escY + offY;
                double z = BitConverter.ToInt32(reg, 8) * escZ + offZ;

                // LAS guarda RGB em 16 bits: usa o byte alto.
                int r = BitConverter.ToUInt16(reg, rgbOff) >> 8;
                // Shifting right by 8 keeps the high byte of each colour word: 0xFFFF gives 255
                // and 0x8000 gives 128.
                int gg = BitConverter.ToUInt16(reg, rgbOff + 2) >> 8;
                int b = BitConverter.ToUInt16(reg, rgbOff + 4) >> 8;
                g.Add(x, y, z, r, gg, b);
            }
        }

        // ---------------------------------------------------------------
        // DXF da malha
        // ---------------------------------------------------------------
        private sealed class Malha
        {
            /// <summary>
            /// Vertex coordinates are kept in three parallel lists. Each face is an array of
            /// indices into them, offset so that faces from several MESH entities share one
            /// numbering.
            /// </summary>
            public readonly List<double> VX = new List<double>();
            public readonly List<double> VY = new List<double>();
            public readonly List<double> VZ = new List<double>();
            public readonly List<int[]> Faces = new List<int[]>();
            /// <summary>
            /// Holds the lines before the first MESH as code, value pairs, and the writers copy
            /// them pair by pair.
            /// </summary>
            public readonly List<string> Cabecalho = new List<string>();
            /// <summary>
            /// Holds the raw lines after the meshes, copied line by line at the end of the output.
            /// </summary>
            public readonly List<string> Rodape = new List<string>();
            /// <summary>
            /// The group 330 value read from the first mesh, written as the owner of every new
            /// MESH.
            /// </summary>
            public string Owner = "0";
            /// <summary>
            /// Stores trimmed codes and raw values, and the writers repeat the same tail after each
            /// colour's face list.
            /// </summary>
            public readonly List<string> Cauda = new List<string>(); // após o cabeçalho do MESH (propriedades)
            /// <summary>
            /// Stays at 256 when the header has no readable $HANDSEED; new handles are numbered
            /// upward from it.
            /// </summary>
            public int HandSeed = 256;
        }

        /// <summary>
        /// Leitor posicional do DXF: o arquivo é lido numa vez, como bytes, e cada linha é devolvida
        /// como o corte (offset/tamanho) — sem <c>File.ReadAllLines</c>.
        /// </summary>
        private sealed class LeitorDxf
        {
            /// <summary>
            /// S and E mark the current line as the range [S, E) of b, and pos is where the next
            /// line starts.
            /// </summary>
            private readonly byte[] b;
            private int pos;
            public int S, E;   // corte da linha corrente, sem CR/LF

            public LeitorDxf(byte[] bytes) { b = bytes; }

            /// <summary>Avança uma linha; <c>false</c> no fim do arquivo.</summary>
            public bool Linha()
            {
                // Splits at LF and drops one CR before it, so CRLF and LF files read alike. A last
                // line without LF is still returned, and a file ending in LF gives no extra empty
                // line: for "0", LF, "EOF", LF the calls return "0", then "EOF", then false.
                int n = b.Length;
                if (pos >= n)
                    return false;
                int s = pos, t = s;
                while (t < n && b[t] != 10) t++;
                int e = t;
                if (e > s && b[e - 1] == 13) e--;
                pos = t + 1;
                S = s;
                E = e;
                return true;
            }

            /// <summary>Texto da linha corrente, como está no arquivo (sem o fim de linha).</summary>
            public string Str()
            {
                // Decodes the slice as UTF-8 with spaces kept, so header and footer lines are
                // copied exactly.
                return System.Text.Encoding.UTF8.GetString(b, S, E - S);
            }

            /// <summary>Código do grupo como inteiro decimal; <c>int.MinValue</c> sinaliza linha malformada.</summary>
            public int Int()
            {
                // Trims spaces only, then accepts an optional sign and decimal digits. An empty
                // field, any other character, or a value above int.MaxValue gives int.MinValue,
                // which matches none of the codes the callers test.
                int s = S, e = E;
                while (s < e && b[s] == ' ') s++;
                while (e > s && b[e - 1] == ' ') e--;
                if (s >= e)
                    return int.MinValue;
                bool neg = false;
                if (b[s] == '-') { neg = true; s++; }
                else if (b[s] == '+') { s++; }
                long v = 0;
                for (; s < e; s++)
                {
                    int d = b[s] - '0';
                    if (d < 0 || d > 9) return int.MinValue;
                    v = v * 10 + d;
                    if (v > int.MaxValue) return int.MinValue;
                }
                return neg ? (int)-v : (int)v;
            }

            // Potências de 10 exatas (até 10^18) para o decimal rápido.
            private static readonly double[] P10 = new double[]
            {
                1d, 1e1, 1e2, 1e3, 1e4, 1e5, 1e6, 1e7, 1e8, 1e9,
                1e10, 1e11, 1e12, 1e13, 1e14, 1e15, 1e16, 1e17, 1e18,
            };

            /// <summary>Coordenada como double rápido: <c>[-]dígitos[.dígitos]</c> com até 15 dígitos.
            /// Qualquer outro formato (expoente, NaN escrito) cai no parser invariante.</summary>
            public double Dbl()
            {
                // The fast path accepts an optional sign, digits and at most one point, with 15
                // digits in total. The mantissa then stays below 2^53 and is exact, and dividing
                // it by an exact power of ten rounds once: 12.345 gives mantissa 12345 and three
                // fraction digits, so 12345 / 1e3. Anything else, including a lone point, goes to
                // double.Parse, which may throw; the readers catch that.
                int s = S, e = E;
                while (s < e && b[s] == ' ') s++;
                while (e > s && b[e - 1] == ' ') e--;
                int comeco = s;
                bool neg = false;
                if (s < e && b[s] == '-') { neg = true; s++; }
                else if (s < e && b[s] == '+') { s++; }

                long mant = 0;
                int digs = 0;
                int fracDigs = 0;
                bool ponto = false;
                // rapido starts false when nothing is left after trimming and the sign, so such a
                // field goes to double.Parse.
                bool rapido = s < e;
                for (; s < e; s++)
                {
                    byte c = b[s];
                    if (c is >= (byte)'0' and <= (byte)'9')
                    {
                        mant = mant * 10 + (c - '0');
                        digs++;
                        if (ponto) fracDigs++;
                        if (digs > 15) { rapido = false; break; }   // mantissa estoura o 2^53: volta pro parser
                        continue;
                    }

                    if (c == '.' && !ponto) { ponto = true; continue; }

                    rapido = false;   // 'E', outro '.', '-' no meio: coordenada estranha
                    break;
                }
                if (rapido && digs > 0)
                {
                    // Only fracDigs up to 15 can reach this point, which keeps the index inside
                    // the P10 table.
                    double v = fracDigs == 0 ? mant : mant / P10[fracDigs];
                    return neg ? -v : v;
                }

                // Qualquer outro formato: parser invariante.
                return double.Parse(System.Text.Encoding.ASCII.GetString(b, comeco, e - comeco), CultureInfo.InvariantCulture);
            }

            /// <summary>Compara o conteúdo do campo com um rótulo (<c>"MESH"</c>) sem alocar string.</summary>
            public bool Igual(string txt)
            {
                // Trims spaces and compares each byte with the label's chars, so it suits ASCII
                // labels; a different trimmed length fails at once.
                int s = S, e = E;
                while (s < e && b[s] == ' ') s++;
                while (e > s && b[e - 1] == ' ') e--;
                if (e - s != txt.Length)
                    return false;
                for (int i = 0; i < txt.Length; i++)
                    if (b[s + i] != txt[i]) return false;
                return true;
            }
        }

        /// <summary>
        /// Saída do DXF em bytes: cada campo vai para um buffer de 1 MB, gravado no disco com
        /// <c>FileStream.Write</c>.
        /// </summary>
        private sealed class SaidaDxf : IDisposable
        {
            /// <summary>
            /// Bytes collect in b until the next write would not fit, and then the whole buffer
            /// goes to the file; n counts the pending bytes. The last partial buffer is written
            /// only by Dispose.
            /// </summary>
            private readonly FileStream fs;
            private readonly byte[] b = new byte[1 << 20];
            private int n;

            public SaidaDxf(string caminho)
            {
                fs = new FileStream(caminho, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
            }

            private void Flush()
            {
                if (n > 0)
                {
                    fs.Write(b, 0, n);
                    n = 0;
                }
            }

            /// <summary>
            /// Flushes when k more bytes would overflow the buffer. Every caller reserves an upper
            /// bound and then writes without further checks, so each request is expected to be no
            /// larger than the 1 MB buffer.
            /// </summary>
            private void Garantir(int k)
            {
                if (n + k > b.Length)
                    Flush();
            }

            /// <summary>Fim de linha em CR LF.</summary>
            public void NL()
            {
                Garantir(2);
                b[n++] = 13;
                b[n++] = 10;
            }

            /// <summary>Texto: ramo de um byte por caractere ASCII, UTF-8 para o resto.</summary>
            public void Txt(string s)
            {
                // Reserves three bytes per char, the most one UTF-16 char takes in UTF-8, plus
                // four spare bytes.
                Garantir((s.Length * 3) + 4);
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c < 128)
                        b[n++] = (byte)c;
                    else
                        n += System.Text.Encoding.UTF8.GetBytes(s, i, 1, b, n);
                }
            }

            public void Linha(string s) { Txt(s); NL(); }

            public void Int(int v)
            {
                // Fourteen bytes cover a sign and the ten digits of any int. Digits come out
                // lowest first and are reversed in place: 407 is written as 7, 0, 4 and then
                // reversed to 407.
                Garantir(14);
                if (v < 0) { b[n++] = (byte)'-'; v = -v; }
                if (v == 0) { b[n++] = (byte)'0'; return; }
                int ini = n;
                while (v > 0) { b[n++] = (byte)('0' + (v % 10)); v /= 10; }
                Array.Reverse(b, ini, n - ini);
            }

            public void IntL(int v) { Int(v); NL(); }

            /// <summary>Coordenada com 3 casas, escrita à mão a partir do valor inteiro x1000. Valores fora
            /// da faixa do long escalado saem por <c>F3</c>.</summary>
            public void F3L(double v)
            {
                // Works on the magnitude times 1000, rounded away from zero: -12.3456 gives 12346,
                // an integer part of 12 and a fraction of 346, written as -12.346 followed by
                // CRLF. NaN, infinity and scaled magnitudes above 9e15 use ToString("F3") instead,
                // which keeps the long conversion in range.
                double m = Math.Abs(v) * 1000.0;
                if (double.IsNaN(m) || m > 9.0e15)
                {
                    Linha(v.ToString("F3", CultureInfo.InvariantCulture));
                    return;
                }
                long r = (long)Math.Round(m, MidpointRounding.AwayFromZero);
                Garantir(30);
                // The sign is dropped when the value rounds to zero, so -0.0004 is written as
                // 0.000.
                if (v < 0 && r != 0)
                    b[n++] = (byte)'-';
                long ip = r / 1000;
                // fr lies between 0 and 999 and is always written as three digits, so 5.007 keeps
                // its zeros.
                int fr = (int)(r % 1000);
                if (ip == 0)
                { b[n++] = (byte)'0'; }
                else
                {
                    int ini = n;
                    while (ip > 0) { b[n++] = (byte)('0' + (ip % 10)); ip /= 10; }
                    Array.Reverse(b, ini, n - ini);
                }
                b[n++] = (byte)'.';
                b[n++] = (byte)('0' + fr / 100);
                b[n++] = (byte)('0' + ((fr / 10) % 10));
                b[n++] = (byte)('0' + (fr % 10));
                b[n++] = 13;
                b[n++] = 10;
            }

            /// <summary>
            /// Writes the pending bytes before closing the stream.
            /// </summary>
            public void Dispose()
            {
                Flush();
                fs.Dispose();
            }
        }

        /// <summary>
        /// Returns null only when both readers return null.
        /// </summary>
        private static Malha? LerMalha(string dxf) =>
            // Leitor por bytes; se ele não encaixar, o parser de texto.
            LerMalhaRapido(dxf) ?? LerMalhaLenta(dxf);

        /// <summary>
        /// Direções do céu para a oclusão: 3 elevações x 8 azimutes, mais o zênite.
        /// </summary>
        private static double[][] DirecoesCeu()
        {
            // Builds unit vectors from elevation and azimuth in degrees: three elevations times
            // eight azimuths 45 degrees apart give 24 vectors, plus straight up for 25.
            var l = new List<double[]>();
            int[] els = { 25, 50, 75 };
            foreach (int el in els)
            {
                for (int a = 0; a < 360; a += 45)
                {
                    double az = a * System.Math.PI / 180.0, e = el * System.Math.PI / 180.0;
                    l.Add(new[] { Math.Cos(e) * Math.Cos(az), Math.Cos(e) * Math.Sin(az), Math.Sin(e) });
                }
            }
            l.Add(new[] { 0.0, 0.0, 1.0 });
            return l.ToArray();
        }

        /// <summary>
        /// Darkens each face colour by how much sky the face sees. Mesh vertices are marked in a
        /// 0.5 m occupancy grid. From a point 0.5 m above each face centroid, rays along the 25 sky
        /// directions march in 0.5 m steps up to 12 m, and a ray counts as open if it hits no
        /// marked voxel. With piso 0.5 and 20 open rays the factor is 0.9, so a channel of 200
        /// becomes 180.
        /// </summary>
        private static void AplicarAO(Malha m, byte[][] cores, double piso)
        {
            try
            {
                int nF = m.Faces.Count;
                if (nF == 0 || m.VX.Count == 0)
                    return;
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                for (int i = 0; i < m.VX.Count; i++)
                {
                    double x = m.VX[i], y = m.VY[i], z = m.VZ[i];
                    if (x < minX) minX = x; if (y < minY) minY = y; if (z < minZ) minZ = z;
                    if (x > maxX) maxX = x; if (y > maxY) maxY = y; if (z > maxZ) maxZ = z;
                }
                const double res = 2.0;                       // voxel 0,5 m
                // A 1 m margin on every side keeps each vertex inside the grid.
                minX -= 1; minY -= 1; minZ -= 1; maxX += 1; maxY += 1; maxZ += 1;
                int nx = (int)((maxX - minX) * res) + 1;
                int ny = (int)((maxY - minY) * res) + 1;
                int nz = (int)((maxZ - minZ) * res) + 1;
                if (nx <= 0 || ny <= 0 || nz <= 0)
                    return;
                // Grids above 80 million voxels are skipped and the colours stay unchanged; the
                // product is computed in long so this test cannot overflow.
                if ((long)nx * ny * nz > 80_000_000L)
                    return;
                var vox = new bool[nx * ny * nz];
                for (int i = 0; i < m.VX.Count; i++)
                {
                    int ix = (int)((m.VX[i] - minX) * res), iy = (int)((m.VY[i] - minY) * res), iz = (int)((m.VZ[i] - minZ) * res);
                    // Flat index with z varying fastest: (ix·ny + iy)·nz + iz. Only vertices are
                    // marked, not the interiors of faces.
                    vox[(ix * ny + iy) * nz + iz] = true;
                }
                var dirs = DirecoesCeu();
                int nD = dirs.Length;
                for (int f = 0; f < nF; f++)
                {
                    var face = m.Faces[f];
                    double cx = 0, cy = 0, cz = 0;
                    foreach (var vi in face)
                    { cx += m.VX[vi]; cy += m.VY[vi]; cz += m.VZ[vi]; }
                    int nV = face.Length;
                    cx /= nV; cy /= nV; cz /= nV;
                    double px = cx, py = cy, pz = cz + 0.5;   // sai da face
                    int aberto = 0;
                    for (int d = 0; d < nD; d++)
                    {
                        double dx = dirs[d][0], dy = dirs[d][1], dz = dirs[d][2];
                        bool bloq = false;
                        for (double t = 0.5; t <= 12.0; t += 0.5)
                        {
                            int ix = (int)((px + dx * t - minX) * res), iy = (int)((py + dy * t - minY) * res), iz = (int)((pz + dz * t - minZ) * res);
                            // A sample outside the grid is passed over rather than ending the ray,
                            // so a ray that leaves the box counts as open.
                            if (ix < 0 || ix >= nx || iy < 0 || iy >= ny || iz < 0 || iz >= nz)
                                continue;
                            if (vox[(ix * ny + iy) * nz + iz]) { bloq = true; break; }
                        }
                        if (!bloq)
                            aberto++;
                    }
                    // For piso between 0 and 1 the factor runs from piso (no open ray) to 1 (every
                    // ray open); Math.Min caps each channel at 255.
                    double fator = piso + (1.0 - piso) * ((double)aberto / nD);
                    var c = cores[f];
                    cores[f] = new byte[] { (byte)Math.Min(255, c[0] * fator), (byte)Math.Min(255, c[1] * fator), (byte)Math.Min(255, c[2] * fator) };
                }
            }
            catch
            {
                // AO e decoracao — em caso de falha a malha sai colorida reta.
            }
        }

        /// <summary>
        /// Loads the whole file into memory and walks it as pairs of a code line and a value line.
        /// It returns null, which sends LerMalha to the text parser, for a file over 1.9e9 bytes, a
        /// short read, no MESH, a field cut in half, a negative count, no faces, or any exception.
        /// </summary>
        private static Malha? LerMalhaRapido(string dxf)
        {
            try
            {
                // Arquivo inteiro num único array de bytes; acima de ~1,9 GB fica para o parser de texto.
                var fi = new FileInfo(dxf);
                // Keeps the length within what one int-indexed byte array can hold.
                if (fi.Length > 1_900_000_000L)
                    return null;

                byte[] dados;
                // The share flags let other processes keep the file open for writing or deleting
                // while it is read.
                using (var fs = new FileStream(dxf, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 16))
                {
                    dados = new byte[(int)fs.Length];
                    int dadosLidos = 0;
                    while (dadosLidos < dados.Length)
                    {
                        // Reads in chunks of at most 16 MB until the array is full or the stream
                        // ends.
                        int k = fs.Read(dados, dadosLidos, Math.Min(1 << 24, dados.Length - dadosLidos));
                        if (k <= 0) break;
                        dadosLidos += k;
                    }
                    if (dadosLidos != dados.Length)
                        return null;
                }

                var leitor = new LeitorDxf(dados);
                var m = new Malha();

                // --- cabeçalho: tudo até o primeiro "0 / MESH" ---
                bool achouMesh = false;
                while (leitor.Linha())
                {
                    // The code is kept as raw text for copying the header, while codNum is parsed
                    // from the same line for the MESH test.
                    string cod = leitor.Str();
                    int codNum = leitor.Int();
                    if (!leitor.Linha())
                        return null;   // arquivo cortado no meio do campo
                    if (codNum == 0 && leitor.Igual("MESH"))
                    { achouMesh = true; break; }   // não guardado: o rótulo é reimposto na escrita
                    // Pairs are stored untrimmed so the header is written back exactly as read.
                    m.Cabecalho.Add(cod);
                    m.Cabecalho.Add(leitor.Str());
                }
                if (!achouMesh)
                    return null;

                // HANDSEED do cabeçalho (o valor vem no par seguinte ao "9 / $HANDSEED").
                for (int i = 0; i + 3 < m.Cabecalho.Count; i += 2)
                {
                    // Index i+3 is the value of the pair after the $HANDSEED name pair, read as
                    // hexadecimal; a bad value leaves the default 256. Example: 2A0 gives HandSeed
                    // 672.
                    if (m.Cabecalho[i].Trim() == "9" && m.Cabecalho[i + 1] == "$HANDSEED")
                    {
                        try { m.HandSeed = Convert.ToInt32(m.Cabecalho[i + 3].Trim(), 16); }
                        catch { }
                        break;
                    }
                }

                // --- faces do MESH + cauda/rodapé copiados tal qual ---
                bool cauda = false;
                // Each pass reads a code line, and the branch that handles the pair reads its
                // value line.
                while (leitor.Linha())
                {
                    int codNum = leitor.Int();
                    // Group 92 starts the vertex list. This path expects the layout the writers
                    // produce: nV coordinate triples whose code lines are skipped unread, then a
                    // face-list count pair, then nL face-list pairs.
                    if (codNum == 92 && leitor.Linha())
                    {
                        int nV = leitor.Int();
                        if (nV < 0) return null;
                        // ofs is the number of vertices already read from earlier meshes, and this
                        // mesh's face indices are shifted by it.
                        int ofs = m.VX.Count;
                        if (m.VX.Capacity < ofs + nV)
                        {
                            // Grows the three lists together, at least doubling, so a run of
                            // meshes does not reallocate for every vertex.
                            int cap = Math.Max(ofs + nV, m.VX.Capacity * 2);
                            m.VX.Capacity = cap;
                            m.VY.Capacity = cap;
                            m.VZ.Capacity = cap;
                        }
                        for (int i = 0; i < nV; i++)
                        {
                            // Each coordinate skips its code line and parses the value line with
                            // Dbl; the codes are taken to come in x, y, z order.
                            if (!leitor.Linha() || !leitor.Linha()) return null;
                            m.VX.Add(leitor.Dbl());
                            if (!leitor.Linha() || !leitor.Linha()) return null;
                            m.VY.Add(leitor.Dbl());
                            if (!leitor.Linha() || !leitor.Linha()) return null;
                            m.VZ.Add(leitor.Dbl());
                        }
                        // The pair after the vertices is read as the face-list count, whatever its
                        // code.
                        if (!leitor.Linha() || !leitor.Linha()) return null;
                        int nL = leitor.Int();
                        if (nL < 0) return null;
                        var lista = new int[nL];
                        for (int i = 0; i < nL; i++)
                        {
                            if (!leitor.Linha() || !leitor.Linha()) return null;
                            lista[i] = leitor.Int();
                        }

                        // resto da entidade (propriedades) vai para a cauda, só na primeira malha; o par
                        // "0 / ..." que interrompe a leitura fica pendente.
                        string? pendCod = null, pendVal = null;
                        // acabou stays true only when the file ends inside this tail.
                        bool acabou = true;
                        while (leitor.Linha())
                        {
                            int c = leitor.Int();
                            string v = leitor.Str();
                            if (!leitor.Linha())
                                return null;
                            // A code 0 pair ends the entity. It is held back to decide between
                            // reading another MESH and starting the footer.
                            if (c == 0)
                            { pendCod = v; pendVal = leitor.Str(); acabou = false; break; }
                            // Only the first mesh fills Cauda; the tails of later meshes are read
                            // and dropped.
                            if (!cauda)
                            { m.Cauda.Add(v.Trim()); m.Cauda.Add(leitor.Str()); }
                        }

                        cauda = true;
                        // faces: [contagem][índices...]
                        int idx = 0;
                        // The face list is count-prefixed: [3, 0, 1, 2, 4, 2, 3, 5, 6] holds a
                        // triangle and a quad. A count of zero or less, or one that runs past the
                        // list, ends the parse, and the faces already taken are kept.
                        while (idx < nL)
                        {
                            int fn = lista[idx++];
                            if (fn <= 0 || idx + fn > nL) break;
                            var face = new int[fn];
                            for (int i = 0; i < fn; i++) face[i] = ofs + lista[idx + i];
                            idx += fn;
                            m.Faces.Add(face);
                        }
                        // outro MESH: segue lendo. Qualquer outra entidade abre o rodapé, copiado até o fim.
                        if (!acabou)
                        {
                            // continue goes back to the outer loop, whose next line is the first
                            // code of the new MESH.
                            if (pendVal!.Trim() == "MESH") continue;
                            // Any other entity starts the footer: its held pair and every
                            // remaining line are copied as they are.
                            m.Rodape.Add(pendCod!);
                            m.Rodape.Add(pendVal!);
                            while (leitor.Linha()) m.Rodape.Add(leitor.Str());
                        }
                        // Also reached when the file ends right after a mesh's tail.
                        return m.Faces.Count > 0 ? m : null;
                    }
                    else if (leitor.Linha() && codNum == 330 && !cauda)
                    {
                        // The else-if condition always reads the value line first, so codes and
                        // values stay paired even for codes other than 330. Once the first mesh is
                        // read, cauda is true and Owner no longer changes.
                        m.Owner = leitor.Str();
                    }
                }
                // Null when the file ends before any group 92.
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parser de texto, usado quando o leitor por bytes não encaixa na formatação do DXF.
        /// </summary>
        private static Malha? LerMalhaLenta(string dxf)
        {
            try
            {
                string[] L = File.ReadAllLines(dxf);
                string C(int k) => L[2 * k].Trim();
                string V(int k) => L[2 * k + 1];
                int total = L.Length;
                int n = total / 2;

                // --- cabeçalho: tudo até o primeiro "0 / MESH" ---
                var inicios = new List<int>();
                for (int i = 0; i < n; i++)
                    if (C(i) == "0" && V(i) == "MESH") inicios.Add(i);
                if (inicios.Count == 0)
                    return null;

                var m = new Malha();
                // The header copies the raw pairs that come before the first MESH.
                for (int i = 0; i < inicios[0]; i++)
                {
                    m.Cabecalho.Add(L[2 * i]);
                    m.Cabecalho.Add(L[2 * i + 1]);
                }

                // rodapé: a partir do próximo grupo "0" após o último bloco
                int fimMalhas = inicios[inicios.Count - 1] + 1;
                while (fimMalhas < n && C(fimMalhas) != "0") fimMalhas++;
                // The footer starts at the first code 0 pair after the last MESH start. Between
                // the first and last MESH only mesh data is read.
                for (int i = fimMalhas; i < n; i++)
                {
                    m.Rodape.Add(L[2 * i]);
                    m.Rodape.Add(L[2 * i + 1]);
                }
                // With an odd line count, the last line has no partner and goes to the footer on
                // its own.
                if (2 * n < total)
                    m.Rodape.Add(L[2 * n]);

                // HANDSEED do cabeçalho (o par "5 / ..." logo após o "9 $HANDSEED")
                for (int i = 0; i + 3 < m.Cabecalho.Count; i += 2)
                {
                    if (m.Cabecalho[i].Trim() == "9" && m.Cabecalho[i + 1] == "$HANDSEED")
                    {
                        try { m.HandSeed = Convert.ToInt32(m.Cabecalho[i + 3].Trim(), 16); }
                        catch { }
                        break;
                    }
                }

                // owner turns true after the first mesh, so Owner and Cauda both come from the
                // first mesh only.
                bool owner = false;
                foreach (int ini in inicios)
                {
                    int i = ini + 1;
                    // Walks pairs up to group 92. A mesh without one runs past the end of the
                    // array and throws, which returns null.
                    while (C(i) != "92") // "VERTEX_COUNT"
                    {
                        if (C(i) == "330" && !owner) m.Owner = V(i);
                        i++;
                    }
                    // int.Parse with its default style accepts spaces around the number.
                    int nV = int.Parse(V(i), CultureInfo.InvariantCulture);
                    i++;
                    int ofs = m.VX.Count;
                    for (int k = 0; k < nV; k++)
                    {
                        // Vertex values are read at the fixed offsets i, i+1 and i+2, taking the
                        // codes to be 10, 20 and 30 in that order.
                        m.VX.Add(double.Parse(V(i).Trim(), CultureInfo.InvariantCulture));
                        m.VY.Add(double.Parse(V(i + 1).Trim(), CultureInfo.InvariantCulture));
                        m.VZ.Add(double.Parse(V(i + 2).Trim(), CultureInfo.InvariantCulture));
                        i += 3;
                    }
                    int nL = int.Parse(V(i), CultureInfo.InvariantCulture);
                    i++;
                    var lista = new int[nL];
                    for (int k = 0; k < nL; k++)
                        lista[k] = int.Parse(V(i + k), CultureInfo.InvariantCulture);
                    i += nL;

                    if (!owner)
                    {
                        // cauda: resto da entidade (propriedades)
                        for (int j = i; j < n && C(j) != "0"; j++)
                        {
                            // Codes are stored trimmed, as in the fast reader, so the writers' 94
                            // and 95 tests match whichever reader ran.
                            m.Cauda.Add(C(j));
                            m.Cauda.Add(V(j));
                        }
                        owner = true;
                    }

                    // Uses the same count-prefixed face list as the fast reader, shifted by ofs.
                    int q = 0;
                    while (q < nL)
                    {
                        int fn = lista[q++];
                        if (fn <= 0 || q + fn > nL) break;
                        var face = new int[fn];
                        for (int k = 0; k < fn; k++) face[k] = ofs + lista[q + k];
                        q += fn;
                        m.Faces.Add(face);
                    }
                }
                return m.Faces.Count > 0 ? m : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reduz as cores das faces a no máximo <paramref name="maxCores"/> (median-cut): devolve o rótulo
        /// de cada face e a paleta com a média de cada caixa.
        /// </summary>
        private static void MedianCut(byte[][] cores, int maxCores, out int[] rotulos, out byte[][] paleta)
        {
            // Channels are copied into three byte arrays for tight scans. Boxes are ranges [ini,
            // fim) of one shared permutation idx, and canal and amp hold each box's widest channel
            // and its spread.
            int nCores = cores.Length;
            rotulos = new int[nCores];
            var ch = new byte[3][];
            for (int c = 0; c < 3; c++)
                ch[c] = new byte[nCores];
            for (int k = 0; k < nCores; k++)
            {
                var col = cores[k];
                ch[0][k] = col[0];
                ch[1][k] = col[1];
                ch[2][k] = col[2];
            }

            // caixas sobre um único índice permutado
            var idx = new int[nCores];
            for (int i = 0; i < nCores; i++) idx[i] = i;
            var tmp = new int[nCores];

            var ini = new List<int> { 0 };
            var fim = new List<int> { nCores };
            var canal = new List<int> { 0 };
            var amp = new List<int> { -1 };

            // Finds the channel with the largest max − min in box b. Ties keep the lower channel
            // (red before green before blue), and a one-element box gets a spread of 0.
            void Analisar(int b)
            {
                int s = ini[b], e = fim[b];
                int melhor = -1, canalMelhor = 0;
                for (int c = 0; c < 3; c++)
                {
                    var vals = ch[c];
                    int mn = 255, mx = 0;
                    for (int t = s; t < e; t++)
                    {
                        int v = vals[idx[t]];
                        if (v < mn) mn = v;
                        if (v > mx) mx = v;
                    }
                    int amp_c = mx - mn;
                    if (amp_c > melhor) { melhor = amp_c; canalMelhor = c; }
                }
                canal[b] = canalMelhor;
                amp[b] = melhor;
            }

            // With fewer than two colours the single box keeps amp -1 and is never split.
            if (nCores >= 2)
                Analisar(0);
            var cont = new int[257];
            // Each pass splits one box, so the loop ends with at most maxCores boxes. It stops
            // early when no box with two or more colours has a spread above zero.
            while (ini.Count < maxCores)
            {
                // escolhe a caixa de maior amplitude (com ao menos 2 cores)
                int escolhida = -1, melhorAmp = -1;
                for (int b = 0; b < ini.Count; b++)
                    if (fim[b] - ini[b] >= 2 && amp[b] > melhorAmp)
                    {
                        melhorAmp = amp[b];
                        escolhida = b;
                    }
                if (escolhida < 0 || melhorAmp <= 0)
                    break;

                int s = ini[escolhida], e = fim[escolhida];
                int canalCorte = canal[escolhida];
                var vals = ch[canalCorte];

                // counting sort por esse canal (256 níveis)
                Array.Clear(cont, 0, cont.Length);
                // Stable counting sort: cont[v + 1] counts value v, the prefix sums turn cont[v]
                // into the first slot for value v, and each face goes to s + cont[v]++.
                for (int t = s; t < e; t++)
                    cont[vals[idx[t]] + 1]++;
                for (int v = 0; v < 256; v++)
                    cont[v + 1] += cont[v];
                for (int t = s; t < e; t++)
                {
                    int q = idx[t];
                    tmp[s + cont[vals[q]]++] = q;
                }
                Array.Copy(tmp, s, idx, s, e - s);

                // Splits by count at the middle position, not by value: a box of 5 becomes 2 and
                // 3, and equal values may land on both sides.
                int meio = s + ((e - s) / 2);
                // The box keeps its index for the lower half, and the upper half is appended; both
                // halves are analysed again.
                fim[escolhida] = meio;
                ini.Add(meio);
                fim.Add(e);
                canal.Add(0);  // recalculado em Analisar
                amp.Add(-1);
                Analisar(escolhida);
                Analisar(ini.Count - 1);
            }

            // paleta = média de cada caixa; rótulo por índice (as caixas partem os nCores cobrindo 0..nCores)
            paleta = new byte[ini.Count][];
            // Each face index lies in exactly one box, so every rotulos entry gets set, and the
            // palette colour is the integer mean of its box.
            for (int b = 0; b < ini.Count; b++)
            {
                long sr = 0, sg = 0, sb = 0;
                for (int t = ini[b]; t < fim[b]; t++)
                {
                    int q = idx[t];
                    sr += ch[0][q];
                    sg += ch[1][q];
                    sb += ch[2][q];
                    rotulos[q] = b;
                }
                // Max(1, …) covers the empty box left when there are no faces, which yields black.
                int n = Math.Max(1, fim[b] - ini[b]);
                paleta[b] = new byte[] { (byte)(sr / n), (byte)(sg / n), (byte)(sb / n) };
            }
        }

        /// <summary>
        /// Recolore a malha a partir da grade e grava o DXF final: cada face recebe a cor da grade no seu
        /// centro, a paleta é reduzida e sai um MESH por cor.
        /// </summary>
        public static string? Colorir(string dxfEntrada, Grade grade, string destino, int maxCores = 256)
        {
            // Times the whole recolouring and records it under a fixed label, even when an
            // exception escapes.
            var sw = Stopwatch.StartNew();
            try { return Colorir_Medido(dxfEntrada, grade, destino, maxCores); }
            finally { Cronometro.Add("plugin: colorir a malha pela nuvem", sw.Elapsed.TotalMilliseconds); }
        }

        private static string? Colorir_Medido(string dxfEntrada, Grade grade, string destino, int maxCores = 256)
        {
            try
            {
                // Returns null for a null grid, an unreadable mesh, or any exception below; on
                // success it returns the destination path.
                if (grade == null)
                    return null;
                var etapa = Stopwatch.StartNew();
                var m = LerMalha(dxfEntrada);
                // The time is recorded before the null check, with face and vertex counts only
                // when a mesh was read.
                Cronometro.Add("  cor ▸ ler o DXF (parse de texto)", etapa.Elapsed.TotalMilliseconds, m == null ? null : $"{m.Faces.Count} faces, {m.VX.Count} vértices");
                etapa.Restart();
                if (m == null)
                    return null;

                int nF = m.Faces.Count;
                var cores = new byte[nF][];
                // Aquece o índice da grade ANTES das threads (a primeira consulta o constrói, uma vez só).
                grade.Cor(0, 0, 0);
                var pVX = m.VX;
                var pVY = m.VY;
                var pVZ = m.VZ;
                var pFaces = m.Faces;
                // Each iteration writes only its own slot of cores, so no lock is needed. The
                // colour is taken at the face centroid, the plain mean of its vertices.
                Parallel.For(0, nF, pi =>
                {
                    var fi = pFaces[pi];
                    double cx = 0, cy = 0, cz = 0;
                    foreach (var vi in fi)
                    {
                        cx += pVX[vi];
                        cy += pVY[vi];
                        cz += pVZ[vi];
                    }
                    int nV = fi.Length;
                    cores[pi] = grade.Cor(cx / nV, cy / nV, cz / nV);
                });
                Cronometro.Add("  cor ▸ cor de cada face (consulta à grade)", etapa.Elapsed.TotalMilliseconds);
                etapa.Restart();

                MedianCut(cores, maxCores, out int[] rotulos, out byte[][] paleta);
                Cronometro.Add("  cor ▸ paleta (median-cut)", etapa.Elapsed.TotalMilliseconds);
                etapa.Restart();

                int nGrupos = paleta.Length;
                var porGrupo = new List<int>[nGrupos];
                for (int g = 0; g < nGrupos; g++)
                    porGrupo[g] = new List<int>();
                // Each group lists its faces in ascending face order, and the writers keep that
                // order.
                for (int f = 0; f < nF; f++)
                    porGrupo[rotulos[f]].Add(f);

                // ativos counts the non-empty colour groups, and each one becomes one MESH.
                int ativos = 0;
                for (int g = 0; g < nGrupos; g++)
                    if (porGrupo[g].Count > 0) ativos++;

                var inv = CultureInfo.InvariantCulture;
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

                int seed = m.HandSeed;
                // Handles run from HandSeed + 1 to HandSeed + ativos, and the header's $HANDSEED
                // is set one past that. HandSeed 0x100 with 3 groups gives handles 101, 102 and
                // 103 and a seed of 104, all in hex.
                int seedFinal = m.HandSeed + ativos + 1;
                // Escrita direta; se ela falhar, o StreamWriter.
                bool escrito = false;
                // Exceptions from the byte writer are caught here and lead to the StreamWriter
                // path. That path opens the file in overwrite mode, so a partly written output is
                // replaced.
                try { escrito = EscreverColoridoRapido(destino, m, porGrupo, paleta, seed, seedFinal); }
                catch { escrito = false; }
                if (!escrito)
                using (var w = new StreamWriter(destino, false))
                {
                    // cabeçalho copiado, com o HANDSEED avançado para os handles das entidades novas.
                    for (int i = 0; i + 1 < m.Cabecalho.Count; i += 2)
                    {
                        w.WriteLine(m.Cabecalho[i]);
                        // The pair whose previous value is $HANDSEED and whose code is 5 gets the
                        // new seed in place of its old value.
                        if (i >= 2 && m.Cabecalho[i - 1] == "$HANDSEED" && m.Cabecalho[i].Trim() == "5")
                            w.WriteLine(seedFinal.ToString("X", inv));
                        else
                            w.WriteLine(m.Cabecalho[i + 1]);
                    }

                    for (int g = 0; g < nGrupos; g++)
                    {
                        var grupo = porGrupo[g];
                        if (grupo.Count == 0)
                            continue;
                        // recose: reindexa só os vértices que a cor usa (cada face conta o dela)
                        var mapa = new Dictionary<int, int>();
                        // A dictionary maps original vertex numbers to group-local ones in order
                        // of first use, so a vertex shared by faces of the group is written once.
                        var vx = new List<double>();
                        var vy = new List<double>();
                        var vz = new List<double>();
                        var faces = new List<int[]>();
                        int nLista = 0;
                        foreach (int f in grupo)
                        {
                            var orig = m.Faces[f];
                            // nLista counts the face-list entries, one count plus the indices of
                            // each face; two triangles give 8.
                            nLista += 1 + orig.Length;
                            var nova = new int[orig.Length];
                            for (int k = 0; k < orig.Length; k++)
                            {
                                int ov = orig[k];
                                if (!mapa.TryGetValue(ov, out int novo))
                                {
                                    novo = vx.Count;
                                    vx.Add(m.VX[ov]);
                                    vy.Add(m.VY[ov]);
                                    vz.Add(m.VZ[ov]);
                                    mapa[ov] = novo;
                                }
                                nova[k] = novo;
                            }
                            faces.Add(nova);
                        }

                        var c = paleta[g];
                        // Packs the palette entry as 0xRRGGBB for the true-colour group 420: (200,
                        // 100, 50) gives 13132850.
                        int faceColor = (c[0] << 16) | (c[1] << 8) | c[2];

                        // Incremented before use, so the first MESH gets HandSeed + 1.
                        seed++;                 // handle em HEX
                        w.WriteLine("0");
                        w.WriteLine("MESH");
                        w.WriteLine("5");
                        w.WriteLine(seed.ToString("X", inv));
                        w.WriteLine("330");     // dono = o do MESH original
                        w.WriteLine(m.Owner);
                        w.WriteLine("100");
                        w.WriteLine("AcDbEntity");
                        w.WriteLine("8");
                        w.WriteLine("0");
                        w.WriteLine("62");
                        w.WriteLine("7");
                        w.WriteLine("420");
                        w.WriteLine(faceColor.ToString(inv));
                        w.WriteLine("100");
                        w.WriteLine("AcDbSubDMesh");
                        w.WriteLine("71");
                        w.WriteLine("2");
                        w.WriteLine("72");
                        w.WriteLine("0");
                        w.WriteLine("91");
                        w.WriteLine("0");
                        w.WriteLine("92");  // vertex count
                        w.WriteLine(vx.Count.ToString(inv));
                        for (int q = 0; q < vx.Count; q++)
                        {
                            w.WriteLine("10");
                            w.WriteLine(vx[q].ToString("F3", inv));
                            w.WriteLine("20");
                            w.WriteLine(vy[q].ToString("F3", inv));
                            w.WriteLine("30");
                            w.WriteLine(vz[q].ToString("F3", inv));
                        }
                        w.WriteLine("93");  // face-list count
                        w.WriteLine(nLista.ToString(inv));
                        foreach (var face in faces)
                        {
                            w.WriteLine("90");
                            w.WriteLine(face.Length.ToString(inv));
                            foreach (int v in face)
                            {
                                w.WriteLine("90");
                                w.WriteLine(v.ToString(inv));
                            }
                        }

                        // Copies the first mesh's tail. The 94 and 95 lists refer to the original
                        // vertex numbers, so their counts are written as 0 and their entries
                        // skipped: 94 with 3 skips 6 pairs, and 95 with 3 skips 3.
                        for (int i = 0, pular = 0; i + 1 < m.Cauda.Count; i += 2)
                        {
                            if (pular > 0) { pular--; continue; }
                            bool lista = m.Cauda[i] == "94" || m.Cauda[i] == "95";
                            // A count that does not parse leaves pular at 0, so the pairs after it
                            // are copied.
                            if (lista && int.TryParse(m.Cauda[i + 1].Trim(), NumberStyles.Integer, inv, out int qtd))
                                pular = m.Cauda[i] == "94" ? 2 * qtd : qtd;
                            w.WriteLine(m.Cauda[i]);
                            w.WriteLine(lista ? "0" : m.Cauda[i + 1]);
                        }
                    }

                    foreach (string linha in m.Rodape)
                        w.WriteLine(linha);   // tabelas, EOF
                }

                Cronometro.Add("  cor ▸ reescrever o DXF (1 MESH por cor)", etapa.Elapsed.TotalMilliseconds);
                return destino;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Escrita direta do DXF colorido em bytes: cabeçalho copiado (HANDSEED avançado), um MESH por cor
        /// com coordenadas de 3 casas pela invariante, e o rodapé. Em falha, o chamador volta ao
        /// StreamWriter.
        /// </summary>
        private static bool EscreverColoridoRapido(string destino, Malha m,
            List<int>[] porGrupo, byte[][] paleta, int seed, int seedFinal)
        {
            // Writes the same entities as the StreamWriter path in Colorir_Medido, with CRLF line
            // ends and hand-formatted numbers. It returns true or throws, and the caller treats a
            // throw as failure.
            var inv = CultureInfo.InvariantCulture;
            int nV = m.VX.Count;
            // mapa is indexed by original vertex, with -1 meaning not yet used in the current
            // group. It is allocated once and reset after each group, touching only the entries
            // that group used.
            var mapa = new int[nV];
            for (int i = 0; i < nV; i++) mapa[i] = -1;
            var vUsados = new List<int>();

            using var saida = new SaidaDxf(destino);
            // Cabeçalho igual ao do original, HANDSEED avançado.
            for (int i = 0; i + 1 < m.Cabecalho.Count; i += 2)
            {
                saida.Linha(m.Cabecalho[i]);
                if (i >= 2 && m.Cabecalho[i - 1] == "$HANDSEED" && m.Cabecalho[i].Trim() == "5")
                    saida.Linha(seedFinal.ToString("X", inv));
                else
                    saida.Linha(m.Cabecalho[i + 1]);
            }

            for (int g = 0; g < porGrupo.Length; g++)
            {
                var grupo = porGrupo[g];
                if (grupo.Count == 0)
                    continue;
                // Recose: vértices renumerados na ordem em que as faces do grupo os citam.
                vUsados.Clear();
                int nLista = 0;
                foreach (int f in grupo)
                {
                    var fo = m.Faces[f];
                    nLista += 1 + fo.Length;
                    for (int k = 0; k < fo.Length; k++)
                    {
                        int ov = fo[k];
                        // The first reference assigns the next local number, so vUsados lists the
                        // original vertices in output order.
                        if (mapa[ov] < 0)
                        {
                            mapa[ov] = vUsados.Count;
                            vUsados.Add(ov);
                        }
                    }
                }

                var c = paleta[g];
                int faceColor = (c[0] << 16) | (c[1] << 8) | c[2];

                seed++;
                saida.Linha("0");
                saida.Linha("MESH");
                saida.Linha("5");
                saida.Linha(seed.ToString("X", inv));
                saida.Linha("330");
                saida.Linha(m.Owner);
                saida.Linha("100");
                saida.Linha("AcDbEntity");
                saida.Linha("8");
                saida.Linha("0");
                saida.Linha("62");
                saida.Linha("7");
                saida.Linha("420");
                saida.Linha(faceColor.ToString(inv));
                saida.Linha("100");
                saida.Linha("AcDbSubDMesh");
                saida.Linha("71");
                saida.Linha("2");
                saida.Linha("72");
                saida.Linha("0");
                saida.Linha("91");
                saida.Linha("0");
                saida.Linha("92");
                saida.IntL(vUsados.Count);
                for (int q = 0; q < vUsados.Count; q++)
                {
                    int v = vUsados[q];
                    // Each of the codes 10, 20 and 30 is written with its CRLF in one call, and
                    // F3L adds the CRLF after the value.
                    saida.Txt("10\r\n");
                    saida.F3L(m.VX[v]);
                    saida.Txt("20\r\n");
                    saida.F3L(m.VY[v]);
                    saida.Txt("30\r\n");
                    saida.F3L(m.VZ[v]);
                }
                saida.Linha("93");
                saida.IntL(nLista);
                foreach (int f in grupo)
                {
                    var fo = m.Faces[f];
                    saida.Txt("90\r\n");
                    saida.IntL(fo.Length);
                    for (int k = 0; k < fo.Length; k++)
                    {
                        saida.Txt("90\r\n");
                        // Indices go through mapa while it still holds this group's numbering; the
                        // reset runs only after the tail is written.
                        saida.IntL(mapa[fo[k]]);
                    }
                }
                // Edge (94) and crease (95) lists use the original vertex numbering, so they are
                // written empty and their entries are left out.
                int pular = 0;
                for (int i = 0; i + 1 < m.Cauda.Count; i += 2)
                {
                    if (pular > 0) { pular--; continue; }
                    if (m.Cauda[i] == "94" || m.Cauda[i] == "95")
                    {
                        // If the count does not parse, qtd is 0 and no entries are skipped.
                        int.TryParse(m.Cauda[i + 1].Trim(), NumberStyles.Integer, inv, out int qtd);
                        pular = m.Cauda[i] == "94" ? 2 * qtd : qtd;
                        saida.Linha(m.Cauda[i]);
                        saida.Linha("0");
                        continue;
                    }
                    saida.Linha(m.Cauda[i]);
                    saida.Linha(m.Cauda[i + 1]);
                }

                // Reseta o mapa para o próximo grupo sem alocar mapa novo.
                for (int q = 0; q < vUsados.Count; q++)
                    mapa[vUsados[q]] = -1;
            }

            // The footer is copied line by line, and disposing saida then flushes whatever is
            // still buffered.
            for (int i = 0; i < m.Rodape.Count; i++)
                saida.Linha(m.Rodape[i]);
            return true;
        }
    }
}
