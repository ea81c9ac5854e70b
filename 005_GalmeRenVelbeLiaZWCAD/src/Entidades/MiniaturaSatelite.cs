using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>Miniatura de SATÉLITE da área do corte: busca tiles do Google Satélite (URL pública, sem chave),
    /// recorta o mosaico EXATAMENTE no bbox do corte e devolve a imagem. Falhando em qualquer ponto (rede,
    /// serviço fora do ar, bbox com valores sujos), devolve <c>null</c>.</summary>
    public static class MiniaturaSatelite
    {
        /// <summary>
        /// One HttpClient is shared for all requests, which avoids exhausting sockets with per-call
        /// instances.
        /// </summary>
        private static readonly HttpClient _http = Criar();

        private static HttpClient Criar()
        {
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "VelbeLia/0.2 (GalmeRen; ZWCAD plugin)");
            return c;
        }

        /// <summary>Baixa os tiles e recorta o mosaico exatamente no <paramref name="geo"/>, redimensionando para
        /// <paramref name="largura"/>×<paramref name="altura"/>. O resultado fica em cache na pasta temporária.
        /// Devolve <c>null</c> em qualquer falha (rede, sem bbox utilizável).</summary>
        public static async Task<Image> GerarAsync(Bbox geo, int largura = 320, int altura = 240)
        {
            try
            {
                // An empty or inverted bbox returns null.
                if (geo == null || geo.MaxX <= geo.MinX || geo.MaxY <= geo.MinY) return null;
                // Web Mercator is limited to about ±85° latitude; values outside longitude and
                // latitude ranges are treated as bad data.
                if (geo.MinX < -180 || geo.MaxX > 180 || geo.MinY < -85 || geo.MaxY > 85) return null; // valor sujo

                // Cache em disco: o mesmo bbox e tamanho reaproveitam a miniatura já gerada.
                string dirCache = Path.Combine(Path.GetTempPath(), "velbelia_thumbs");
                Directory.CreateDirectory(dirCache);
                // Invariant culture with five decimals (about 1 m) keeps the file name stable
                // across locales. Nearby bboxes that round the same share one cached file.
                string chave = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                             "{0:F5}_{1:F5}_{2:F5}_{3:F5}_{4}x{5}.png",
                                             geo.MinX, geo.MinY, geo.MaxX, geo.MaxY, largura, altura);
                string arqCache = Path.Combine(dirCache, chave);
                if (File.Exists(arqCache))
                {
                    using (var fs = File.OpenRead(arqCache))
                    using (Image cacheada = Image.FromStream(fs))
                    {
                        // Copies the image so the file stream can close without leaving the cache
                        // file locked.
                        return new Bitmap(cacheada);
                    }
                }

                double largGeo = geo.MaxX - geo.MinX;
                // Zoom at which the bbox width spans about `largura` pixels. Example: 0.01° width
                // and 320 px gives log2(360/0.01·320/256) = log2(45000) ≈ 15.46, so z = 15. The
                // result is clamped to 3..19.
                int z = (int)Math.Floor(Math.Log((360.0 / largGeo) * largura / 256.0, 2));
                z = Math.Max(3, Math.Min(19, z));

                var (px0, py0) = ParaPixel(geo.MinX, geo.MaxY, z); // canto NW (em lon/lat: minX=W, maxY=N)
                var (px1, py1) = ParaPixel(geo.MaxX, geo.MinY, z); // canto SE
                int tx0 = (int)Math.Floor(px0 / 256.0), tx1 = (int)Math.Floor(px1 / 256.0);
                int ty0 = (int)Math.Floor(py0 / 256.0), ty1 = (int)Math.Floor(py1 / 256.0);

                // Trava de segurança: nunca mais que 16 tiles por miniatura.
                if ((tx1 - tx0 + 1) * (ty1 - ty0 + 1) > 16) return null;

                var tarefas = new System.Collections.Generic.List<Task<(int xt, int yt, byte[] data)>>();
                for (int ty = ty0; ty <= ty1; ty++)
                    for (int tx = tx0; tx <= tx1; tx++)
                        tarefas.Add(Baixar(z, tx, ty));

                var baixados = await Task.WhenAll(tarefas).ConfigureAwait(false);

                int telaW = (tx1 - tx0 + 1) * 256, telaH = (ty1 - ty0 + 1) * 256;
                // The canvas covers whole tiles, so the bbox is cropped out of it afterwards.
                using (var mosaico = new Bitmap(telaW, telaH))
                {
                    using (Graphics gp = Graphics.FromImage(mosaico))
                    {
                        gp.Clear(Color.FromArgb(40, 40, 40));
                        int ok = 0;
                        foreach (var b in baixados)
                        {
                            // Tiles that failed to download leave the dark-grey fill.
                            if (b.data == null) continue;
                            try
                            {
                                using (var ms = new MemoryStream(b.data))
                                using (Image t = Image.FromStream(ms))
                                {
                                    gp.DrawImage(t, (b.xt - tx0) * 256, (b.yt - ty0) * 256, 256, 256);
                                    ok++;
                                }
                            }
                            catch { }
                        }
                        if (ok == 0) return null; // serviço fora do ar
                    }

                    // Recorte exato do bbox dentro do mosaico de tiles.
                    Rectangle src = new Rectangle((int)Math.Round(px0 - tx0 * 256), (int)Math.Round(py0 - ty0 * 256),
                                                  Math.Max(1, (int)Math.Round(px1 - px0)),
                                                  Math.Max(1, (int)Math.Round(py1 - py0)));
                    // Keeps the source rectangle inside the canvas after rounding.
                    src.Intersect(new Rectangle(0, 0, telaW, telaH));
                    var resultado = new Bitmap(largura, altura);
                    using (Graphics g = Graphics.FromImage(resultado))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        // The crop is stretched to largura×altura, so the aspect ratio is not
                        // preserved.
                        g.DrawImage(mosaico, new Rectangle(0, 0, largura, altura), src, GraphicsUnit.Pixel);
                    }
                    try { resultado.Save(arqCache, System.Drawing.Imaging.ImageFormat.Png); } catch { /* cache é bônus */ }
                    return resultado;
                }
            }
            catch
            {
                return null;
            }
        }

        private static async Task<(int xt, int yt, byte[] data)> Baixar(int z, int x, int y)
        {
            // (x+y)%4 spreads requests across the mt0..mt3 hosts.
            string url = $"https://mt{(x + y) % 4}.google.com/vt/lyrs=s&x={x}&y={y}&z={z}";
            try
            {
                return (x, y, await _http.GetByteArrayAsync(url).ConfigureAwait(false));
            }
            catch
            {
                return (x, y, null);
            }
        }

        // Projeção de Mercator Web (EPSG:3857) em pixels do nível z.
        private static (double px, double py) ParaPixel(double lon, double lat, int z)
        {
            double world = Math.Pow(2, z) * 256.0;
            double px = (lon + 180.0) / 360.0 * world;
            double latRad = lat * Math.PI / 180.0;
            // Standard Web Mercator y: 0 at the top of the world (north) and `world` at the
            // bottom.
            double py = (1.0 - Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad)) / Math.PI) / 2.0 * world;
            return (px, py);
        }
    }
}
