// Stand-in for the portal's file formats: the Delivery API's output writers (GeoTIFF, uncompressed
// RGBA with GeoKeys; LAS 1.2 point clouds; DXF, MESH meshes and contour LINEs from the grid; zip
// packages) and the reader of the LAS point clouds uploaded to GeoNode.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace GalmeRen.VelbeLia.Stubs.Portal
{
    public static class Arquivos
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Cor de um pixel ARGB em 16 bits por canal (LAS); cinza pela luminância.</summary>
        public static void Cor(int argb, bool cinza, out ushort r, out ushort g, out ushort b)
        {
            int R = (argb >> 16) & 255, G = (argb >> 8) & 255, B = argb & 255;
            if (cinza) R = G = B = (int)Math.Round(0.299 * R + 0.587 * G + 0.114 * B);
            r = (ushort)(R * 257); g = (ushort)(G * 257); b = (ushort)(B * 257);
        }

        private static ushort[] ChavesGeo(int epsg) => epsg == 4326
            ? new ushort[] { 1, 1, 0, 3, 1024, 0, 1, 2, 1025, 0, 1, 1, 2048, 0, 1, 4326 }
            : new ushort[] { 1, 1, 0, 3, 1024, 0, 1, 1, 1025, 0, 1, 1, 3072, 0, 1, (ushort)epsg };

        /// <summary>GeoTIFF de uma faixa, RGBA 8 bits, canto superior esquerdo (x0, y0) e pixel quadrado.</summary>
        public static byte[] GeoTiff(int[] px, int w, int h, double x0, double y0, double tamPixel, int epsg)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            long dados = (long)w * h * 4;
            bw.Write((byte)'I'); bw.Write((byte)'I'); bw.Write((ushort)42);
            long ifd = 8 + dados + (dados & 1);
            bw.Write((uint)ifd);
            foreach (int v in px) { bw.Write((byte)(v >> 16)); bw.Write((byte)(v >> 8)); bw.Write((byte)v); bw.Write((byte)(v >> 24)); }
            if ((dados & 1) == 1) bw.Write((byte)0);

            var chaves = ChavesGeo(epsg);
            // (tag, tipo, contagem, valor em bytes)
            var ent = new List<(ushort tag, ushort tipo, uint n, byte[] v)>();
            byte[] Shorts(params ushort[] s) => s.SelectMany(BitConverter.GetBytes).ToArray();
            byte[] Longs(params uint[] s) => s.SelectMany(BitConverter.GetBytes).ToArray();
            byte[] Doubles(params double[] s) => s.SelectMany(BitConverter.GetBytes).ToArray();
            ent.Add((256, 4, 1, Longs((uint)w)));
            ent.Add((257, 4, 1, Longs((uint)h)));
            ent.Add((258, 3, 4, Shorts(8, 8, 8, 8)));
            ent.Add((259, 3, 1, Shorts(1)));
            ent.Add((262, 3, 1, Shorts(2)));
            ent.Add((273, 4, 1, Longs(8)));
            ent.Add((277, 3, 1, Shorts(4)));
            ent.Add((278, 4, 1, Longs((uint)h)));
            ent.Add((279, 4, 1, Longs((uint)dados)));
            ent.Add((284, 3, 1, Shorts(1)));
            ent.Add((338, 3, 1, Shorts(2)));
            ent.Add((33550, 12, 3, Doubles(tamPixel, tamPixel, 0)));
            ent.Add((33922, 12, 6, Doubles(0, 0, 0, x0, y0, 0)));
            ent.Add((34735, 3, (uint)chaves.Length, Shorts(chaves)));

            long extra = ifd + 2 + ent.Count * 12 + 4;
            var extras = new MemoryStream();
            bw.Write((ushort)ent.Count);
            foreach (var e in ent)
            {
                bw.Write(e.tag); bw.Write(e.tipo); bw.Write(e.n);
                if (e.v.Length <= 4) { bw.Write(e.v); for (int i = e.v.Length; i < 4; i++) bw.Write((byte)0); }
                else
                {
                    bw.Write((uint)(extra + extras.Length));
                    extras.Write(e.v, 0, e.v.Length);
                }
            }
            bw.Write((uint)0);
            extras.WriteTo(ms);
            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>LAS 1.2, formato de ponto 2 (com RGB) ou 0, com o EPSG numa VLR GeoKeyDirectory.</summary>
        public static byte[] Las(List<PontoNuvem> pts, bool rgb, int epsg)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            void Texto(string s, int n) { var b = new byte[n]; Encoding.ASCII.GetBytes(s, 0, Math.Min(s.Length, n), b, 0); bw.Write(b); }
            var chaves = ChavesGeo(epsg);
            int tamVlr = 54 + chaves.Length * 2;
            double esc = epsg == 4326 ? 1e-7 : 0.001;
            double minX = pts.Min(q => q.X), minY = pts.Min(q => q.Y), minZ = pts.Min(q => q.Z);
            double ox = Math.Floor(minX), oy = Math.Floor(minY), oz = Math.Floor(minZ);
            var agora = DateTime.UtcNow;

            Texto("LASF", 4);
            bw.Write((ushort)0); bw.Write((ushort)0);
            bw.Write(new byte[16]);
            bw.Write((byte)1); bw.Write((byte)2);
            Texto("PORTAL", 32);
            Texto("Delivery API", 32);
            bw.Write((ushort)agora.DayOfYear); bw.Write((ushort)agora.Year);
            bw.Write((ushort)227);
            bw.Write((uint)(227 + tamVlr));
            bw.Write((uint)1);
            bw.Write((byte)(rgb ? 2 : 0));
            bw.Write((ushort)(rgb ? 26 : 20));
            bw.Write((uint)pts.Count);
            bw.Write((uint)pts.Count); for (int i = 0; i < 4; i++) bw.Write((uint)0);
            bw.Write(esc); bw.Write(esc); bw.Write(0.001);
            bw.Write(ox); bw.Write(oy); bw.Write(oz);
            bw.Write(pts.Max(q => q.X)); bw.Write(minX);
            bw.Write(pts.Max(q => q.Y)); bw.Write(minY);
            bw.Write(pts.Max(q => q.Z)); bw.Write(minZ);

            bw.Write((ushort)0);
            Texto("LASF_Projection", 16);
            bw.Write((ushort)34735);
            bw.Write((ushort)(chaves.Length * 2));
            Texto("GeoKeyDirectoryTag", 32);
            foreach (var c in chaves) bw.Write(c);

            foreach (var q in pts)
            {
                bw.Write((int)Math.Round((q.X - ox) / esc));
                bw.Write((int)Math.Round((q.Y - oy) / esc));
                bw.Write((int)Math.Round((q.Z - oz) / 0.001));
                bw.Write((ushort)0);
                bw.Write((byte)0x09);
                bw.Write(q.Classe);
                bw.Write((sbyte)0);
                bw.Write((byte)0);
                bw.Write((ushort)0);
                if (rgb) { bw.Write(q.R); bw.Write(q.G); bw.Write(q.B); }
            }
            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Nuvem de um LAS (1.0–1.4, formatos de ponto 0–3 e 6–8): pontos, cor e o EPSG da VLR
        /// GeoKeyDirectory (sem ela, <paramref name="epsgPadrao"/>). LAZ (comprimido) é recusado.
        /// </summary>
        public static Nuvem LerLas(byte[] b, int epsgPadrao)
        {
            if (b.Length < 227 || Encoding.ASCII.GetString(b, 0, 4) != "LASF") throw new InvalidDataException("não é um arquivo LAS");
            if ((b[104] & 0x80) != 0)
                throw new InvalidDataException("a nuvem veio comprimida (LAZ) e este portal não tem o descompactador: envie o .las");
            int formato = b[104] & 0x3F, tamPonto = BitConverter.ToUInt16(b, 105);
            if (formato > 8 || formato == 4 || formato == 5) throw new InvalidDataException("formato de ponto LAS " + formato + " não suportado");
            long inicio = BitConverter.ToUInt32(b, 96);
            long total = BitConverter.ToUInt32(b, 107);
            if (total == 0 && BitConverter.ToUInt16(b, 94) >= 375) total = (long)BitConverter.ToUInt64(b, 247);
            double[] esc = { BitConverter.ToDouble(b, 131), BitConverter.ToDouble(b, 139), BitConverter.ToDouble(b, 147) };
            double[] org = { BitConverter.ToDouble(b, 155), BitConverter.ToDouble(b, 163), BitConverter.ToDouble(b, 171) };
            var n = new Nuvem { Epsg = epsgPadrao, Tamanho = b.Length, TemRgb = formato == 2 || formato == 3 || formato >= 7 };
            // VLRs: a GeoKeyDirectory (registro 34735) traz o EPSG projetado (3072) ou geográfico (2048).
            long pos = BitConverter.ToUInt16(b, 94);
            for (uint i = 0, nv = BitConverter.ToUInt32(b, 100); i < nv && pos + 54 <= b.Length; i++)
            {
                int reg = BitConverter.ToUInt16(b, (int)pos + 18), tam = BitConverter.ToUInt16(b, (int)pos + 20);
                if (reg == 34735)
                    for (int k = (int)pos + 54 + 8; k + 8 <= pos + 54 + tam; k += 8)
                    {
                        int chave = BitConverter.ToUInt16(b, k), valor = BitConverter.ToUInt16(b, k + 6);
                        if ((chave == 3072 || chave == 2048) && BitConverter.ToUInt16(b, k + 2) == 0 && valor > 0 && valor != 32767) n.Epsg = valor;
                    }
                pos += 54 + tam;
            }
            int classe = formato >= 6 ? 16 : 15, cor = formato == 2 ? 20 : formato == 3 ? 28 : 30;
            for (long i = 0; i < total && inicio + (i + 1) * tamPonto <= b.Length; i++)
            {
                int o = (int)(inicio + i * tamPonto);
                var q = new PontoNuvem
                {
                    X = org[0] + esc[0] * BitConverter.ToInt32(b, o), Y = org[1] + esc[1] * BitConverter.ToInt32(b, o + 4),
                    Z = org[2] + esc[2] * BitConverter.ToInt32(b, o + 8), Classe = (byte)(formato >= 6 ? b[o + classe] : b[o + classe] & 31),
                };
                if (n.TemRgb) { q.R = BitConverter.ToUInt16(b, o + cor); q.G = BitConverter.ToUInt16(b, o + cor + 2); q.B = BitConverter.ToUInt16(b, o + cor + 4); }
                n.Pontos.Add(q);
            }
            return n;
        }

        public static byte[] Zip(Dictionary<string, byte[]> arquivos)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var a in arquivos)
                    using (var s = zip.CreateEntry(a.Key).Open()) s.Write(a.Value, 0, a.Value.Length);
            return ms.ToArray();
        }

        private static string N(double v) => v.ToString("0.####", Inv);

        /// <summary>DXF só com ENTITIES: uma MESH com os triângulos (vértices em comum uma vez só), como o plug-in lê a malha.</summary>
        public static byte[] DxfMesh(List<double[][]> triangulos, string camada)
        {
            var indice = new Dictionary<string, int>();
            var vertices = new StringBuilder();
            var faces = new List<int>();
            foreach (var t in triangulos)
            {
                faces.Add(3);
                foreach (var v in t)
                {
                    string chave = N(v[0]) + "\n20\n" + N(v[1]) + "\n30\n" + N(v[2]);
                    if (!indice.TryGetValue(chave, out int k))
                    {
                        indice[chave] = k = indice.Count;
                        vertices.Append("10\n").Append(chave).Append('\n');
                    }
                    faces.Add(k);
                }
            }
            var sb = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
            sb.Append("0\nMESH\n8\n").Append(camada).Append("\n71\n2\n72\n0\n91\n0\n92\n").Append(indice.Count).Append('\n').Append(vertices);
            sb.Append("93\n").Append(faces.Count).Append('\n');
            foreach (int f in faces) sb.Append("90\n").Append(f).Append('\n');
            sb.Append("94\n0\n95\n0\n0\nENDSEC\n0\nEOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        /// <summary>Curvas de nível em LINEs na cota de cada uma; a cada 5 intervalos, camada das mestras.</summary>
        public static byte[] DxfLinhas(List<double[]> segmentos, double intervalo)
        {
            var sb = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
            foreach (var s in segmentos)
            {
                long n = (long)Math.Round(s[4] / intervalo);
                sb.Append("0\nLINE\n8\n").Append(n % 5 == 0 ? "CURVAS_MESTRAS" : "CURVAS").Append('\n')
                  .Append("10\n").Append(N(s[0])).Append("\n20\n").Append(N(s[1])).Append("\n30\n").Append(N(s[4]))
                  .Append("\n11\n").Append(N(s[2])).Append("\n21\n").Append(N(s[3])).Append("\n31\n").Append(N(s[4])).Append('\n');
            }
            sb.Append("0\nENDSEC\n0\nEOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Marching squares sobre a grade (nós com NaN ficam de fora): segmentos {x1,y1,x2,y2,cota}
        /// para cada múltiplo do intervalo entre a menor e a maior altura.
        /// </summary>
        public static List<double[]> Curvas(double[,] z, int nx, int ny, double x0, double y0, double passo, double intervalo)
        {
            var seg = new List<double[]>();
            double min = double.MaxValue, max = double.MinValue;
            foreach (var v in z) if (!double.IsNaN(v)) { min = Math.Min(min, v); max = Math.Max(max, v); }
            if (min > max) return seg;
            for (double nivel = Math.Ceiling(min / intervalo) * intervalo; nivel <= max; nivel += intervalo)
                for (int i = 0; i + 1 < nx; i++)
                    for (int j = 0; j + 1 < ny; j++)
                    {
                        // cantos em volta da célula: (i,j) (i+1,j) (i+1,j+1) (i,j+1)
                        var ci = new[] { i, i + 1, i + 1, i };
                        var cj = new[] { j, j, j + 1, j + 1 };
                        if (Enumerable.Range(0, 4).Any(k => double.IsNaN(z[ci[k], cj[k]]))) continue;
                        var pts = new List<double[]>();
                        for (int k = 0; k < 4; k++)
                        {
                            int a = k, b = (k + 1) % 4;
                            double za = z[ci[a], cj[a]], zb = z[ci[b], cj[b]];
                            if ((za >= nivel) == (zb >= nivel)) continue;
                            double t = (nivel - za) / (zb - za);
                            pts.Add(new[] { x0 + (ci[a] + t * (ci[b] - ci[a])) * passo, y0 + (cj[a] + t * (cj[b] - cj[a])) * passo });
                        }
                        for (int k = 0; k + 1 < pts.Count; k += 2)
                            seg.Add(new[] { pts[k][0], pts[k][1], pts[k + 1][0], pts[k + 1][1], nivel });
                    }
            return seg;
        }
    }
}
