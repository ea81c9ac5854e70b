/*
 * Composes tile images from a GM package into one transparent 32-bit PNG. Montar draws tiles at
 * the positions given by a precomputed PlanoMosaico. MontarBloco works out the row and column
 * range itself from the package's grid origin, its tile size and a level resolution, and fetches
 * each tile by a key built from level, row and column. Both can clip drawing to a polygon
 * converted from map units to pixels, with y flipped because image rows grow downward. Both skip
 * missing or undecodable tiles, save only when at least one tile was drawn, and return that count,
 * so 0 means no file was written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using GalmeRen.VelbeLia.Core.Api;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>Montagem dos tiles de um pacote GM em um mosaico que cobre o bloco solicitado.</summary>
    public static class MosaicoGm
    {
        /// <summary>
        /// Positions and sizes come from plano; the package supplies only the bytes, looked up by
        /// each tile's Url.
        /// </summary>
        public static int Montar(PacoteGm pacote, PlanoMosaico plano, string destino)
        {
            int encaixados = 0;
            using (Bitmap bmp = new Bitmap(plano.Largura, plano.Altura, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // A transparent start leaves areas with no tile, or outside the clip, at alpha 0
                // in the PNG.
                g.Clear(Color.Transparent);

                // Recorte dos pixels fora do polígono do pacote. Coordenadas → pixel do mosaico.
                GraphicsPath clip = null;
                // Fewer than three vertices cannot enclose an area, so no clip is set and the
                // whole canvas stays drawable.
                if (pacote.Poligono.Count > 2)
                {
                    // Map units per pixel on each axis. Example: bbox width 1000 and Largura 500
                    // give resX 2, so a vertex at MinX+200 lands at pixel x 100. Pixel y is
                    // measured down from MaxY.
                    double resX = (plano.Bbox.MaxX - plano.Bbox.MinX) / plano.Largura;
                    double resY = (plano.Bbox.MaxY - plano.Bbox.MinY) / plano.Altura;
                    var pts = pacote.Poligono.Select(v => new PointF(
                        (float)((v.X - plano.Bbox.MinX) / resX),
                        (float)((plano.Bbox.MaxY - v.Y) / resY))).ToArray();
                    clip = new GraphicsPath();
                    clip.AddPolygon(pts);
                    // The clip is set before any tile is drawn, so it restricts every DrawImage
                    // below.
                    g.SetClip(clip);
                }

                foreach (TileMosaico tile in plano.Tiles)
                {
                    byte[] dados = pacote.LerTile(tile.Url);
                    if (dados == null || dados.Length == 0)
                    {
                        continue;
                    }

                    try
                    {
                        using (MemoryStream ms = new MemoryStream(dados))
                        using (Image img = Image.FromStream(ms))
                        {
                            // Each tile is scaled to plano's TileWidth by TileHeight, whatever its
                            // own pixel size.
                            g.DrawImage(img, tile.DestinoX, tile.DestinoY, plano.TileWidth, plano.TileHeight);
                            encaixados++;
                        }
                    }
                    catch
                    {
                        // Tile corrompido não derruba o mosaico.
                    }
                }

                clip?.Dispose();

                if (encaixados > 0)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    bmp.Save(destino, System.Drawing.Imaging.ImageFormat.Png);
                }
            }

            return encaixados;
        }

        /// <summary>Monta uma imagem para um bloco, percorrendo APENAS os tiles que intersectam o bloco.
        /// O alinhamento segue a grade de tiles do pacote (origem e resolução do nível).</summary>
        public static int MontarBloco(PacoteGm pacote, string nivelId, double res, Core.Models.Bbox bloco,
                                      string destino, IList<PacoteGm.PontoGm> poligono = null)
        {
            // Recorte: polígono municipal passado, senão o próprio pacote (já municipal).
            IList<PacoteGm.PontoGm> area = poligono != null && poligono.Count > 2 ? poligono
                : (pacote.Poligono.Count > 2 ? pacote.Poligono : null);
            // Example: a block 512 units wide at res 0.5 gives 1024 px. A block under half a pixel
            // on either axis rounds to 0 and returns before anything is drawn.
            int largura = (int)Math.Round((bloco.MaxX - bloco.MinX) / res);
            int altura = (int)Math.Round((bloco.MaxY - bloco.MinY) / res);
            if (largura <= 0 || altura <= 0)
            {
                return 0;
            }

            // A tile's footprint in map units: 256-px tiles at res 0.5 cover 128 units.
            double tileGeoW = res * pacote.TileLargura;
            double tileGeoH = res * pacote.TileAltura;
            // Columns count rightward from OrigemX and rows count downward from OrigemY. The 1e-6
            // taken off the far edge keeps a block that ends exactly on a tile boundary from
            // reaching into the next tile. Example: OrigemX 0, tileGeoW 128 and a block from 0 to
            // 256 give c0=0 and c1=floor(255.999999/128)=1, not 2.
            var c0 = (int)Math.Floor((bloco.MinX - pacote.OrigemX) / tileGeoW);
            var c1 = (int)Math.Floor((bloco.MaxX - 1e-6 - pacote.OrigemX) / tileGeoW);
            // Example: OrigemY 1000, MaxY 1000 and MinY 744 with tileGeoH 128 give rows 0 and 1.
            var l0 = (int)Math.Floor((pacote.OrigemY - bloco.MaxY) / tileGeoH);
            var l1 = (int)Math.Floor((pacote.OrigemY - bloco.MinY - 1e-6) / tileGeoH);

            int encaixados = 0;
            using (Bitmap bmp = new Bitmap(largura, altura, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);

                // Recorte dos pontos fora da área útil (coordenadas do bloco → pixel do recorte).
                GraphicsPath clip = null;
                if (area != null)
                {
                    // Same conversion as in Montar, but the block is the frame and res is the
                    // pixel size on both axes.
                    var pts = area.Select(v => new PointF(
                        (float)((v.X - bloco.MinX) / res),
                        (float)((bloco.MaxY - v.Y) / res))).ToArray();
                    clip = new GraphicsPath();
                    clip.AddPolygon(pts);
                    g.SetClip(clip);
                }

                for (int r = l0; r <= l1; r++)
                {
                    for (int cIdx = c0; cIdx <= c1; cIdx++)
                    {
                        // A missing or empty tile is skipped, leaving that area transparent.
                        byte[] dados = pacote.LerTile(PacoteGm.ChaveTile(nivelId, r, cIdx));
                        if (dados == null || dados.Length == 0)
                        {
                            continue;
                        }

                        // Canto noroeste do tile r,c em coordenadas do bloco (y cresce para baixo na imagem).
                        double tileMinX = pacote.OrigemX + cIdx * tileGeoW;
                        double tileMaxY = pacote.OrigemY - r * tileGeoH;
                        // When the block is not aligned to the grid, the first tile can start at a
                        // negative pixel and is cropped by the canvas. Example: block MinX 64 with
                        // column 0 starting at 0 and res 0.5 gives x=-128.
                        int x = (int)Math.Round((tileMinX - bloco.MinX) / res);
                        int y = (int)Math.Round((bloco.MaxY - tileMaxY) / res);

                        try
                        {
                            using (MemoryStream ms = new MemoryStream(dados))
                            using (Image img = Image.FromStream(ms))
                            {
                                // Drawn at the package's tile size, so each image pixel covers res
                                // map units, matching the canvas scale.
                                g.DrawImage(img, x, y, pacote.TileLargura, pacote.TileAltura);
                                encaixados++;
                            }
                        }
                        catch
                        {
                            // Tile corrompido não derruba o bloco.
                        }
                    }
                }

                clip?.Dispose();

                // Nothing is saved when no tile was drawn.
                if (encaixados > 0)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    bmp.Save(destino, System.Drawing.Imaging.ImageFormat.Png);
                }
            }

            return encaixados;
        }
    }
}
