using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Mosaico de tiles aéreos (Google tiles públicos, XYZ) para a caixa de diálogo de
/// orientação de ortofotos. Sem chave; se falhar, devolve null e o diálogo segue sem
/// miniatura.
/// </summary>
public static class MiniaturaSatelite
{
    /// <summary>
    /// One shared HttpClient for every thumbnail, so sockets are reused instead of opening a new
    /// client per call.
    /// </summary>
    private static readonly HttpClient _http = Criar();

    private static HttpClient Criar()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "VelbeLia/0.2 (GalmeRen; ZWCAD plugin)");
        return h;
    }

    /// <summary>Gera um mosaico largura×altura cobrindo o bbox (lon/lat).</summary>
    public static async Task<Image?> GerarAsync(Bbox geo, int largura = 320, int altura = 240)
    {
        try
        {
            // An empty or inverted bbox has no area to show, so there is no thumbnail.
            if (geo is null || geo.MaxX <= geo.MinX || geo.MaxY <= geo.MinY) return null;
            // Bbox fora de lat/lon não tem tile (ex.: coordenadas de desenho quando a
            // georreferência está errada): sem miniatura.
            if (geo.MinX < -180 || geo.MaxX > 180 || geo.MinY < -85 || geo.MaxY > 85) return null;

            // Cache em disco: refazer o diálogo ou reabrir o desenho não rebaixa
            // tiles — a orientação da ortofoto deixa de depender de rede a cada uso.
            string pasta = Path.Combine(Path.GetTempPath(), "velbelia_thumbs");
            Directory.CreateDirectory(pasta);
            // The key uses the invariant culture so a comma decimal separator never appears in the
            // file name; 5 decimals is about 1 m, so nearly equal boxes share one file.
            string chave = string.Format(CultureInfo.InvariantCulture,
                "{0:F5}_{1:F5}_{2:F5}_{3:F5}_{4}x{5}.png",
                geo.MinX, geo.MinY, geo.MaxX, geo.MaxY, largura, altura);
            string arqCache = Path.Combine(pasta, chave);
            if (File.Exists(arqCache))
            {
                using var fs = File.OpenRead(arqCache);
                using var cached = Image.FromStream(fs);
                // Copied into a new Bitmap because an Image loaded from a stream needs that stream
                // open; the copy outlives the disposed FileStream.
                return new Bitmap(cached);
            }

            // Zoom escolhido para caber a mancha no mosaico sem exagero de tiles.
            double spanLon = geo.MaxX - geo.MinX;
            // Picks the zoom where the lon span just fills the output width. E.g. span 0.01°,
            // width 320: 360/0.01*320/256 = 45000, log2 ≈ 15.46, so z = 15.
            int z = (int)Math.Floor(Math.Log(360.0 / spanLon * largura / 256.0, 2));
            z = Math.Max(3, Math.Min(19, z));

            void Projetar(double lon, double lat, out double px, out double py)
            {
                double n = Math.Pow(2, z) * 256.0;
                px = (lon + 180.0) / 360.0 * n;
                double latR = lat * Math.PI / 180.0;
                // Web Mercator y: 0 at the north edge and 1 at the south, so the NW corner (MinX,
                // MaxY) gives the smaller py.
                double merc = (1.0 - Math.Log(Math.Tan(latR) + 1.0 / Math.Cos(latR)) / Math.PI) / 2.0;
                py = merc * n;
            }
            Projetar(geo.MinX, geo.MaxY, out double px0, out double py0);
            Projetar(geo.MaxX, geo.MinY, out double px1, out double py1);

            int tx0 = (int)Math.Floor(px0 / 256.0);
            int tx1 = (int)Math.Floor(px1 / 256.0);
            int ty0 = (int)Math.Floor(py0 / 256.0);
            int ty1 = (int)Math.Floor(py1 / 256.0);
            // More than 16 tiles (e.g. 5×4) means the zoom was clamped at 3 for a very wide box;
            // it is dropped instead of downloading many tiles.
            if ((tx1 - tx0 + 1) * (ty1 - ty0 + 1) > 16) return null;

            // Tiles baixados em paralelo: a espera vira a do tile mais lento.
            var tarefas = new List<Task<(int x, int y, byte[]? bytes)>>();
            for (int ty = ty0; ty <= ty1; ty++)
                for (int tx = tx0; tx <= tx1; tx++)
                    tarefas.Add(Baixar(z, tx, ty));
            var resultados = await Task.WhenAll(tarefas).ConfigureAwait(false);

            int mw = (tx1 - tx0 + 1) * 256, mh = (ty1 - ty0 + 1) * 256;
            using var mosaico = new Bitmap(mw, mh);
            using (var g = Graphics.FromImage(mosaico))
            {
                g.Clear(Color.FromArgb(40, 40, 40));
                int ok = 0;
                foreach (var (x, y, bytes) in resultados)
                {
                    if (bytes is null) continue;
                    try
                    {
                        using var ms = new MemoryStream(bytes);
                        using var img = Image.FromStream(ms);
                        g.DrawImage(img, (x - tx0) * 256, (y - ty0) * 256, 256, 256);
                        ok++;
                    }
                    catch { /* tile corrompido */ }
                }
                // If no tile was drawn the mosaic is just grey, so null is returned and nothing is
                // cached.
                if (ok == 0) return null;
            }

            // Recorta o pedaço correspondente ao bbox e redimensiona.
            var src = new Rectangle(
                (int)Math.Round(px0 - tx0 * 256.0),
                (int)Math.Round(py0 - ty0 * 256.0),
                Math.Max(1, (int)Math.Round(px1 - px0)),
                Math.Max(1, (int)Math.Round(py1 - py0)));
            // Rounding can push the source rectangle past the mosaic edge by a pixel; the
            // intersection keeps it inside.
            src.Intersect(new Rectangle(0, 0, mw, mh));

            var saida = new Bitmap(largura, altura);
            using (var g2 = Graphics.FromImage(saida))
            {
                g2.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g2.DrawImage(mosaico,
                    new Rectangle(0, 0, largura, altura),
                    src, GraphicsUnit.Pixel);
            }
            // A failed cache write only costs a download next time; the image is still returned.
            try { saida.Save(arqCache, ImageFormat.Png); } catch { }
            return saida;
        }
        catch { return null; }
    }

    /// <summary>Baixa UM tile aéreo com o servidor escolhido por (tx+ty) mod 4;
    /// falha de tile não aborta o mosaico (devolve bytes nulos e segue).</summary>
    private static async Task<(int x, int y, byte[]? bytes)> Baixar(int z, int x, int y)
    {
        // (x+y) mod 4 spreads requests over the mt0 to mt3 hosts.
        string url = $"https://mt{(x + y) % 4}.google.com/vt/lyrs=s&x={x}&y={y}&z={z}";
        try
        {
            var bytes = await _http.GetByteArrayAsync(url).ConfigureAwait(false);
            return (x, y, bytes);
        }
        catch { return (x, y, null); }
    }
}
