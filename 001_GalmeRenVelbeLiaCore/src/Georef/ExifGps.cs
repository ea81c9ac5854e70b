using System;
using System.IO;
using System.Text;

namespace GalmeRen.VelbeLia.Core.Georef
{
    /// <summary>
    /// Posição GPS gravada pela câmara no EXIF de uma foto JPEG (bloco APP1 "Exif", IFD do GPS).
    /// </summary>
    public static class ExifGps
    {
        // Etiquetas do IFD do GPS.
        const int LatRef = 1, Lat = 2, LonRef = 3, Lon = 4, AltRef = 5, Alt = 6, DirecaoRef = 16, Direcao = 17;
        const int PonteiroGps = 0x8825;

        /// <summary>
        /// Lê latitude, longitude, altitude e, havendo, o rumo da câmara. False quando o arquivo
        /// não é JPEG com EXIF ou não tem latitude e longitude; então <paramref name="gps"/> fica como veio.
        /// </summary>
        public static bool TentarLer(string arquivo, ref FotoGps gps)
        {
            byte[] b;
            try { b = File.ReadAllBytes(arquivo); }
            catch { return false; }
            int tiff = AcharTiff(b);
            if (tiff < 0) return false;
            try { return LerTiff(b, tiff, ref gps); }
            catch (IndexOutOfRangeException) { return false; }
            catch (ArgumentOutOfRangeException) { return false; }
        }

        /// <summary>Início do cabeçalho TIFF dentro do APP1 "Exif\0\0"; -1 se não há.</summary>
        static int AcharTiff(byte[] b)
        {
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return -1;
            int p = 2;
            while (p + 4 <= b.Length)
            {
                if (b[p] != 0xFF) return -1;
                byte marca = b[p + 1];
                // Início dos dados da imagem: depois daqui não há mais cabeçalhos.
                if (marca == 0xDA || marca == 0xD9) return -1;
                int tam = (b[p + 2] << 8) | b[p + 3];
                if (tam < 2 || p + 2 + tam > b.Length) return -1;
                if (marca == 0xE1 && tam >= 8 && Encoding.ASCII.GetString(b, p + 4, 4) == "Exif" && b[p + 8] == 0 && b[p + 9] == 0)
                    return p + 10;
                p += 2 + tam;
            }
            return -1;
        }

        static bool LerTiff(byte[] b, int t, ref FotoGps gps)
        {
            bool le;
            if (b[t] == 'I' && b[t + 1] == 'I') le = true;
            else if (b[t] == 'M' && b[t + 1] == 'M') le = false;
            else return false;
            if (U16(b, t + 2, le) != 42) return false;
            int ifd0 = t + (int)U32(b, t + 4, le);
            int gpsIfd = -1;
            int n = U16(b, ifd0, le);
            for (int i = 0; i < n; i++)
            {
                int e = ifd0 + 2 + 12 * i;
                if (U16(b, e, le) == PonteiroGps) { gpsIfd = t + (int)U32(b, e + 8, le); break; }
            }
            if (gpsIfd < 0) return false;

            char latRef = 'N', lonRef = 'E', dirRef = 'T';
            double[] lat = null, lon = null;
            double? alt = null, dir = null;
            bool altAbaixo = false;
            n = U16(b, gpsIfd, le);
            for (int i = 0; i < n; i++)
            {
                int e = gpsIfd + 2 + 12 * i;
                int tag = U16(b, e, le), tipo = U16(b, e + 2, le);
                int cont = (int)U32(b, e + 4, le);
                // Valores de até 4 bytes ficam na própria entrada; os maiores, no deslocamento.
                int tamanho = cont * (tipo == 5 || tipo == 10 ? 8 : tipo == 3 ? 2 : tipo == 4 || tipo == 9 ? 4 : 1);
                int v = tamanho <= 4 ? e + 8 : t + (int)U32(b, e + 8, le);
                switch (tag)
                {
                    case LatRef: latRef = (char)b[v]; break;
                    case LonRef: lonRef = (char)b[v]; break;
                    case DirecaoRef: dirRef = (char)b[v]; break;
                    case AltRef: altAbaixo = b[v] == 1; break;
                    case Lat: if (tipo == 5 && cont >= 3) lat = Racionais(b, v, 3, le); break;
                    case Lon: if (tipo == 5 && cont >= 3) lon = Racionais(b, v, 3, le); break;
                    case Alt: if (tipo == 5 && cont >= 1) alt = Racionais(b, v, 1, le)[0]; break;
                    case Direcao: if (tipo == 5 && cont >= 1) dir = Racionais(b, v, 1, le)[0]; break;
                }
            }
            if (lat == null || lon == null) return false;
            double la = lat[0] + lat[1] / 60.0 + lat[2] / 3600.0;
            double lo = lon[0] + lon[1] / 60.0 + lon[2] / 3600.0;
            if (double.IsNaN(la) || double.IsNaN(lo)) return false;
            gps.Lat = latRef == 'S' ? -la : la;
            gps.Lon = lonRef == 'W' ? -lo : lo;
            gps.Alt = alt.HasValue && !double.IsNaN(alt.Value) ? (altAbaixo ? -alt.Value : alt.Value) : 0;
            gps.TemRumo = dir.HasValue && !double.IsNaN(dir.Value);
            // O rumo magnético (M) fica como veio: a câmara não grava a declinação.
            gps.Rumo = gps.TemRumo ? dir.Value % 360.0 : 0;
            return true;
        }

        static double[] Racionais(byte[] b, int p, int n, bool le)
        {
            var r = new double[n];
            for (int i = 0; i < n; i++)
            {
                uint num = U32(b, p + 8 * i, le), den = U32(b, p + 8 * i + 4, le);
                r[i] = den == 0 ? double.NaN : (double)num / den;
            }
            return r;
        }

        static int U16(byte[] b, int p, bool le)
        {
            return le ? b[p] | (b[p + 1] << 8) : (b[p] << 8) | b[p + 1];
        }

        static uint U32(byte[] b, int p, bool le)
        {
            return le ? (uint)(b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24))
                      : (uint)((b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3]);
        }
    }
}
