using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>Baixa os tiles WMTS do mosaico em paralelo (limitado) e os encaixa numa imagem única,
    /// posicionada na grade de pixels do plano.</summary>
    public static class MosaicoWmts
    {
        /// <summary>
        /// At most this many downloads are in flight at once.
        /// </summary>
        private const int Paralelismo = 6;

        /// <summary>Os tiles de um município ficam no cache do plugin, indexados pelo hash MD5 da
        /// URL — assim cortar um polígono novo dentro do mesmo município sai sem baixar nada de novo.</summary>
        private static string PastaTiles
        {
            get
            {
                // Each municipality gets its own folder. When none is set, everything goes under
                // one shared folder.
                string pasta = Path.Combine(PluginApp.Cache.Raiz,
                                            PluginApp.MunicipioAtual ?? "geopdg",
                                            "tiles");
                Directory.CreateDirectory(pasta);
                return pasta;
            }
        }

        /// <summary>
        /// Cached tiles are read first, the rest are downloaded, and the tiles are joined in plan
        /// order. Returns the number drawn; the file is written only if that is greater than zero.
        /// </summary>
        public static async Task<int> MontarAsync(WmtsClient cliente, PlanoMosaico plano, string destino)
        {
            string pasta = PastaTiles;
            // A concurrent dictionary is needed because the download workers write to it in
            // parallel, keyed by the tile's index in the plan.
            var imagens = new ConcurrentDictionary<int, byte[]>();
            var faltantes = new List<int>();

            for (int i = 0; i < plano.Tiles.Count; i++)
            {
                string caminho = Path.Combine(pasta, Chave(plano.Tiles[i].Url) + ".tile");
                if (File.Exists(caminho))
                {
                    // An unreadable cache file is treated as missing and queued for download.
                    try
                    {
                        imagens[i] = File.ReadAllBytes(caminho);
                        continue;
                    }
                    catch
                    {
                    }
                }
                faltantes.Add(i);
            }

            if (faltantes.Count > 0)
            {
                var fila = new ConcurrentQueue<int>(faltantes);
                // Starts min(6, missing) workers draining one shared queue, so each tile is
                // fetched exactly once. Example: 3 missing tiles start 3 workers.
                await Task.WhenAll(Enumerable.Range(0, Math.Min(Paralelismo, faltantes.Count)).Select(async _ =>
                {
                    while (fila.TryDequeue(out int indice))
                    {
                        TileMosaico tile = plano.Tiles[indice];
                        byte[] dados = await cliente.BaixarTileAsync(tile.Url).ConfigureAwait(false);
                        // Falha de rede NÃO é guardada (null = tile em branco só no momento); assim uma
                        // execução depois, com rede, consegue baixar este tile de novo e a imagem fica
                        // completa.
                        if (dados != null && dados.Length > 0)
                        {
                            imagens[indice] = dados;
                            try
                            {
                                File.WriteAllBytes(Path.Combine(pasta, Chave(tile.Url) + ".tile"), dados);
                            }
                            catch
                            {
                                // Cache é otimização; o mosaico continua válido.
                            }
                        }
                    }
                })).ConfigureAwait(false);
            }

            // JPEG has no alpha channel, so a JPEG output gets a black background, while PNG stays
            // transparent.
            bool jpeg = destino.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase);
            int encaixados = 0;
            using (Bitmap bmp = new Bitmap(plano.Largura, plano.Altura, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(jpeg ? Color.Black : Color.Transparent);
                // Drawing happens after every download has finished and on a single thread,
                // because GDI+ Graphics must not be shared between threads.
                for (int i = 0; i < plano.Tiles.Count; i++)
                {
                    if (!imagens.TryGetValue(i, out byte[] dados))
                    {
                        continue; // tile indisponível: fica em branco, o resto do mosaico é montado normalmente
                    }

                    try
                    {
                        using (MemoryStream ms = new MemoryStream(dados))
                        using (Image img = Image.FromStream(ms))
                        {
                            g.DrawImage(img, plano.Tiles[i].DestinoX, plano.Tiles[i].DestinoY,
                                        plano.TileWidth, plano.TileHeight);
                            encaixados++;
                        }
                    }
                    catch
                    {
                        // Bytes que não formam uma imagem válida são tratados como indisponíveis
                        // e saem do cache, para que uma execução posterior baixe o tile de novo.
                        try
                        {
                            File.Delete(Path.Combine(pasta, Chave(plano.Tiles[i].Url) + ".tile"));
                        }
                        catch
                        {
                        }
                    }
                }

                if (encaixados > 0)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    if (jpeg)
                    {
                        // First throws if no JPEG encoder is installed.
                        System.Drawing.Imaging.ImageCodecInfo codec = System.Drawing.Imaging.ImageCodecInfo
                            .GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                        using (var ep = new System.Drawing.Imaging.EncoderParameters(1))
                        {
                            ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                                System.Drawing.Imaging.Encoder.Quality, 90L);
                            bmp.Save(destino, codec, ep);
                        }
                    }
                    else
                    {
                        bmp.Save(destino, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
            }

            return encaixados;
        }

        /// <summary>
        /// Lowercase hex MD5 of the UTF-8 URL: 32 characters, safe as a file name, and stable
        /// between runs.
        /// </summary>
        private static string Chave(string url)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
