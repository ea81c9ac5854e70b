using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>Montagem do mosaico WMTS: baixa os tiles do plano (em paralelo) e cola
/// num PNG ou JPG único do mesmo tamanho do plano, logo a georreferência do
/// plano vale para o arquivo.</summary>
public static class MosaicoWmts
{
    private const int Paralelismo = 6;

    // Pasta de tiles por MUNICÍPIO no cache do plugin.
    private static string PastaTiles
    {
        get
        {
            // Tiles are cached per municipality; with none chosen, "geopdg" is used, so those
            // tiles share one folder.
            string p = Path.Combine(PluginApp.Cache.Raiz, PluginApp.MunicipioAtual ?? "geopdg", "tiles");
            Directory.CreateDirectory(p);
            return p;
        }
    }

    /// <summary>Baixa os tiles do plano, cola e salva em destino (PNG ou JPG,
    /// pela extensão). Devolve quantos tiles foram colados.</summary>
    public static async Task<int> MontarAsync(WmtsClient cliente, PlanoMosaico plano, string destino)
    {
        // 1) tiles já baixados antes: lidos DIRETO do cache em disco, fora da fila de rede.
        string pasta = PastaTiles;
        // The index i is the key, so the pasting loop follows plan order whatever order the
        // downloads finish in.
        var imagens = new ConcurrentDictionary<int, byte[]>();
        var pendentes = new List<int>();
        for (int i = 0; i < plano.Tiles.Count; i++)
        {
            string arq = Path.Combine(pasta, Chave(plano.Tiles[i].Url) + ".tile");
            if (File.Exists(arq))
            {
                // An unreadable cache file falls through and is queued to be downloaded again.
                try { imagens[i] = File.ReadAllBytes(arq); continue; } catch { }
            }
            pendentes.Add(i);
        }

        // 2) baixa SÓ os pendentes, num pool de workers.
        if (pendentes.Count > 0)
        {
            var fila = new ConcurrentQueue<int>(pendentes);
            // Never more workers than pending tiles (at most 6); each pulls from the shared queue
            // until it is empty.
            await Task.WhenAll(Enumerable.Range(0, Math.Min(Paralelismo, pendentes.Count))
                .Select(async _ =>
                {
                    while (fila.TryDequeue(out int i))
                    {
                        var tile = plano.Tiles[i];
                        var bytes = await cliente.BaixarTileAsync(tile.Url).ConfigureAwait(false);
                        // Failed or empty downloads are left out and not cached, so the next run
                        // tries them again.
                        if (bytes is null || bytes.Length == 0) continue;
                        imagens[i] = bytes;
                        try { File.WriteAllBytes(Path.Combine(pasta, Chave(tile.Url) + ".tile"), bytes); } catch { }
                    }
                })).ConfigureAwait(false);
        }

        // 3) monta o PNG: JPG quando a extensão pede, senão PNG com transparência
        bool jpg = destino.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase);
        int colados = 0;
        // Always ARGB even for JPG; the encoder drops alpha, which is why the background is black
        // instead of transparent.
        using (var bmp = new Bitmap(plano.Largura, plano.Altura, PixelFormat.Format32bppArgb))
        using (var g = Graphics.FromImage(bmp))
        {
            // JPG não suporta transparência: fundo preto
            g.Clear(jpg ? Color.Black : Color.Transparent);
            for (int i = 0; i < plano.Tiles.Count; i++)
            {
                if (!imagens.TryGetValue(i, out var bytes)) continue;
                try
                {
                    using var ms = new MemoryStream(bytes);
                    using var img = Image.FromStream(ms);
                    g.DrawImage(img, plano.Tiles[i].DestinoX, plano.Tiles[i].DestinoY,
                        plano.TileWidth, plano.TileHeight);
                    colados++;
                }
                catch
                {
                    // tile corrompido: deixa o trecho vazio e sai do cache, para ser baixado de novo
                    try { File.Delete(Path.Combine(pasta, Chave(plano.Tiles[i].Url) + ".tile")); } catch { }
                }
            }

            if (colados > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                if (jpg)
                {
                    // qualidade 90
                    var jpegEnc = ImageCodecInfo.GetImageEncoders()
                        .First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using var prms = new EncoderParameters(1);
                    prms.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                    bmp.Save(destino, jpegEnc, prms);
                }
                else
                    bmp.Save(destino, ImageFormat.Png);
            }
        }

        return colados;
    }

    /// <summary>
    /// The MD5 of the URL gives a fixed-length file name that is safe on disk; it only names the
    /// cache file.
    /// </summary>
    private static string Chave(string url)
    {
        using var md5 = MD5.Create();
        return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(url)))
            .Replace("-", "").ToLowerInvariant();
    }
}
