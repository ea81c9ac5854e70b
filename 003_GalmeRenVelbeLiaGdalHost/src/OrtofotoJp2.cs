/*
 * Builds an orthophoto raster for a rectangular area from the finest level of a tile package, in
 * two passes. Gerar parses positional arguments and creates a tiled RGBA GeoTIFF beside the output
 * at the level's native resolution. It then copies every non-empty tile overlapping the area into
 * that file through Escrever, which decodes the tile, optionally clips it to a polygon and writes
 * only the overlapping window. A second GDAL translate turns the temporary file into a COG or
 * JPEG2000, resampling if the requested resolution differs, then deletes it and writes a world
 * file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using GalmeRen.VelbeLia.Core.Api;
using OSGeo.GDAL;
using OSGeo.OSR;

namespace GalmeRen.VelbeLia.GdalHost
{
    internal static class OrtofotoJp2
    {
        /// <summary>
        /// Parses with the invariant culture, so arguments and polygon files must use a decimal
        /// point whatever the machine locale.
        /// </summary>
        private static double P(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Round-trip format keeps every significant digit, so world-file and -tr values reproduce
        /// the double exactly.
        /// </summary>
        private static string S(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// gerar &lt;pacote.gmp&gt; &lt;jp2|tif&gt; &lt;minx&gt; &lt;miny&gt; &lt;maxx&gt; &lt;maxy&gt; &lt;resPedida&gt; &lt;arqPoligono|-&gt; &lt;qualidade&gt;
        /// <para>Monta a área a partir do nível mais detalhado do pacote; se a resolução pedida for outra, o GDAL reamostra na gravação.</para>
        /// Tile vazio no contentor = transparente. Com polígono, cada tile é recortado por ele.
        /// <para>Se o destino for GeoTIFF, usa COG com DEFLATE (o quality é ignorado). Se for JP2, grava em JPEG2000 com a qualidade pedida.</para>
        /// </summary>
        public static int Gerar(string[] a)
        {
            // a[0] is the command word already consumed by Program, so the package path starts at
            // index 1.
            string pacote = a[1], saida = a[2];
            double minx = P(a[3]), miny = P(a[4]), maxx = P(a[5]), maxy = P(a[6]);
            double resPedida = P(a[7]);
            // A missing argument or a literal "-" means no clip file, and the package's own
            // polygon is used instead.
            string arqPoligono = a.Length > 8 && a[8] != "-" ? a[8] : null;
            int qualidade = a.Length > 9 ? int.Parse(a[9], CultureInfo.InvariantCulture) : 25;
            // Only a .tif or .tiff extension selects COG; any other extension goes the JPEG2000
            // route.
            bool viaTif = saida.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) || saida.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase);
            string tmp = saida + ".tmp.tif";

            using (var pk = PacoteGm.Abrir(pacote))
            {
                // The last level is taken as the finest; its resolution fixes the pixel size of
                // the temporary mosaic.
                var nivel = pk.Niveis[pk.Niveis.Count - 1]; // mais detalhado
                double res = nivel.Resolucao;

                // Example: an area 1000 wide at res 0.25 gives 4000 columns; rounding absorbs
                // floating-point noise in the division.
                int largura = (int)Math.Round((maxx - minx) / res);
                int altura = (int)Math.Round((maxy - miny) / res);
                if (largura <= 0 || altura <= 0) { Console.Error.WriteLine("área vazia"); return 4; }

                var poligono = new List<PointF>();
                IEnumerable<PacoteGm.PontoGm> fonte = null;
                if (arqPoligono == null) fonte = pk.Poligono;
                else fonte = System.IO.File.ReadAllLines(arqPoligono)
                        .Select(l => l.Trim().Split(' '))
                        .Where(p => p.Length >= 2)
                        .Select(p => new PacoteGm.PontoGm { X = P(p[0]), Y = P(p[1]) });
                // Converts each vertex from map units to mosaic pixels, with x from minx and y
                // growing downward from maxy; e.g. minx 500, maxy 800, res 0.5 turns (510, 790)
                // into (20, 20).
                foreach (var pt in fonte)
                    poligono.Add(new PointF((float)((pt.X - minx) / res), (float)((maxy - pt.Y) / res)));
                // Fewer than three vertices cannot enclose an area, so the clip is dropped and
                // tiles are written unclipped.
                if (poligono.Count < 3) poligono.Clear();

                double tw = res * pk.TileLargura, th = res * pk.TileAltura;
                // Tile columns count from the package origin; the 1e-6 nudge stops a maxx lying
                // exactly on a tile edge from pulling in the next column, e.g. origin 0, tw 256,
                // minx 0, maxx 512 gives columns 0 and 1 only.
                int tcx0 = (int)Math.Floor((minx - pk.OrigemX) / tw), tcx1 = (int)Math.Floor((maxx - 1e-6 - pk.OrigemX) / tw);
                // Rows count downward from OrigemY, so the top row comes from maxy and the bottom
                // row from miny, with the same edge nudge.
                int tcy0 = (int)Math.Floor((pk.OrigemY - maxy) / th), tcy1 = (int)Math.Floor((pk.OrigemY - miny - 1e-6) / th);
                int total = (tcx1 - tcx0 + 1) * (tcy1 - tcy0 + 1), feitos = 0;
                int ultimo = -1;

                // Removes any leftover temporary file; a failed delete is ignored and Create then
                // decides the outcome.
                try { File.Delete(tmp); } catch { }
                // GeoTIFF RGBA temporário em tiles
                using (var ds = Gdal.GetDriverByName("GTiff").Create(tmp, largura, altura, 4, DataType.GDT_Byte, new[]
                {
                    "TILED=YES", "BLOCKXSIZE=256", "BLOCKYSIZE=256", "SPARSE_OK=TRUE", "BIGTIFF=IF_SAFER",
                    "INTERLEAVE=PIXEL"
                }))
                {
                    // North-up geotransform: origin at the area's top-left corner, pixel height
                    // negative.
                    ds.SetGeoTransform(new[] { minx, res, 0, maxy, 0, -res });
                    try
                    {
                        // Projection comes from the package EPSG; if the import fails or throws,
                        // the mosaic is simply left without a projection.
                        var sr = new SpatialReference("");
                        if (sr.ImportFromEPSG(pk.Epsg) == 0)
                        {
                            sr.ExportToWkt(out string wkt, null);
                            ds.SetProjection(wkt);
                        }
                    }
                    catch { }
                    ds.GetRasterBand(1).SetColorInterpretation(ColorInterp.GCI_RedBand);
                    ds.GetRasterBand(2).SetColorInterpretation(ColorInterp.GCI_GreenBand);
                    ds.GetRasterBand(3).SetColorInterpretation(ColorInterp.GCI_BlueBand);
                    // Band 4 is alpha; blocks never written stay zero under SPARSE_OK, so
                    // uncovered areas read as transparent.
                    ds.GetRasterBand(4).SetColorInterpretation(ColorInterp.GCI_AlphaBand);

                    for (int r = tcy0; r <= tcy1; r++)
                        for (int c0 = tcx0; c0 <= tcx1; c0++)
                        {
                            feitos++;
                            // The long cast keeps feitos * 100 from overflowing, and a PROG line
                            // is printed only when the whole percentage changes.
                            int pct = (int)((long)feitos * 100 / total);
                            if (pct != ultimo) { ultimo = pct; Console.WriteLine("PROG montar " + pct); }

                            byte[] bytes = pk.LerTile(PacoteGm.ChaveTile(nivel.Id, r, c0));
                            // Missing or empty tiles are skipped, leaving their area at alpha 0.
                            if (bytes == null || bytes.Length == 0) continue; // transparente

                            // Tile top-left in mosaic pixels; it is negative when the tile starts
                            // left of minx or above maxy.
                            int dx = (int)Math.Round((pk.OrigemX + c0 * tw - minx) / res);
                            int dy = (int)Math.Round((maxy - (pk.OrigemY - r * th)) / res);
                            // Clamps the tile rectangle to the mosaic, giving the window actually
                            // written; an empty intersection is skipped below.
                            int x0 = Math.Max(0, dx), y0 = Math.Max(0, dy);
                            int x1 = Math.Min(largura, dx + pk.TileLargura), y1 = Math.Min(altura, dy + pk.TileAltura);
                            if (x1 <= x0 || y1 <= y0) continue;

                            Escrever(ds, bytes, pk.TileLargura, pk.TileAltura, dx, dy, x0, y0, x1 - x0, y1 - y0, poligono);
                        }
                    // Flushes pending blocks so the reopened file below sees all written tiles.
                    ds.FlushCache();
                }

                // 1ª passagem montou o tif temporário; 2ª passagem gera o destino (COG ou JP2)
                var args2 = viaTif ? new List<string> { "-of", "COG", "-co", "COMPRESS=DEFLATE", "-co", "PREDICTOR=YES", "-co", "BIGTIFF=IF_SAFER",
                        "-co", "NUM_THREADS=ALL_CPUS"}
                    : new List<string> { "-of", "JP2OpenJPEG", "-co", "QUALITY=" + qualidade, "-co", "REVERSIBLE=NO", "-co", "YCC=YES",
                        "-co", "NUM_THREADS=ALL_CPUS", "-co", "GMLJP2=NO" };
                // Resamples only when the requested resolution differs by more than 1%: e.g. res
                // 0.25 and resPedida 0.5 add -tr 0.5 0.5 -r average, while 0.252 keeps native
                // pixels; refining uses bilinear.
                if (Math.Abs(resPedida - res) > res * 0.01)
                    args2.AddRange(new[] { "-tr", S(resPedida), S(resPedida), "-r", resPedida > res ? "average" : "bilinear" });

                int ultimoJp2 = -1;
                // Prints "PROG jp2" for both output formats; returning 1 lets GDAL continue.
                var prog = new Gdal.GDALProgressFuncDelegate((c, msg, ud) => { int p = (int)(c * 100); if (p != ultimoJp2) { ultimoJp2 = p; Console.WriteLine("PROG jp2 " + p); } return 1; });
                try { File.Delete(saida); } catch { }
                using (var src = Gdal.Open(tmp, Access.GA_ReadOnly))
                using (var dst = Gdal.wrapper_GDALTranslate(saida, src, new GDALTranslateOptions(args2.ToArray()), prog, null))
                {
                    if (dst == null)
                    {
                        Console.Error.WriteLine("falha ao gravar o JP2: " + Gdal.GetLastErrorMsg());
                        return 5;
                    }
                    // Takes the real output size, which differs from the mosaic size when -tr was
                    // applied.
                    largura = dst.RasterXSize;
                    altura = dst.RasterYSize;
                }
                try { File.Delete(tmp); } catch { }

                // Pixel size is recomputed from the final dimensions so the world file matches the
                // resampled raster, e.g. 1000 over 2000 columns gives 0.5.
                double reale = (maxx - minx) / largura, realn = (maxy - miny) / altura;
                // World-file lines are x size, two rotation terms, negative y size, then the
                // centre of the top-left pixel, hence the half-pixel offsets.
                File.WriteAllLines(Path.ChangeExtension(saida, viaTif ? ".tfw" : ".j2w"),
                    new[] { S(reale), "0", "0", S(-realn), S(minx + reale / 2), S(maxy - realn / 2) });

                // Final line reports width, height and output file size in bytes.
                Console.WriteLine("OK " + largura + " " + altura + " " + new FileInfo(saida).Length);
                return 0;
            }
        }

        /// <summary>
        /// Decodes one stored tile, draws it scaled to the nominal tile size onto a transparent
        /// canvas, optionally clipped by the polygon, and writes into the mosaic only the window
        /// (x0, y0, w, h); dx and dy place the tile in mosaic pixels, so x0 - dx, y0 - dy is the
        /// window's offset inside the tile.
        /// </summary>
        private static void Escrever(Dataset ds, byte[] bytes, int tw, int th, int dx, int dy, int x0, int y0, int w, int h, List<PointF> pol)
        {
            using (var ms = new MemoryStream(bytes))
            using (var img = Image.FromStream(ms))
            using (var bmp = new Bitmap(tw, th, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    // Starting transparent gives alpha 0 wherever the clip excludes the image.
                    g.Clear(Color.Transparent);
                    if (pol.Count > 0)
                        using (var path = new GraphicsPath())
                        {
                            // Shifts the polygon from mosaic pixels into this tile's own pixel
                            // space.
                            path.AddPolygon(pol.Select(p => new PointF(p.X - dx, p.Y - dy)).ToArray());
                            g.SetClip(path);
                        }
                    g.DrawImage(img, 0, 0, tw, th);
                }
                // Locks only the window that lies inside the mosaic.
                var data = bmp.LockBits(new Rectangle(x0 - dx, y0 - dy, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    byte[] px = new byte[w * h * 4];
                    // Copies row by row because the bitmap stride may include padding beyond w * 4
                    // bytes.
                    for (int row = 0; row < h; row++)
                        Marshal.Copy(IntPtr.Add(data.Scan0, row * data.Stride), px, row * w * 4, w * 4);
                    // Format32bppArgb stores pixels as B, G, R, A bytes, so band map 3, 2, 1, 4
                    // sends the first byte to band 3 (blue) and the last to alpha; pixel spacing
                    // 4, line spacing w * 4 and band spacing 1 describe that interleaved buffer.
                    ds.WriteRaster(x0, y0, w, h, px, w, h, 4, new[] { 3, 2, 1, 4 }, 4, w * 4, 1);
                }
                finally { bmp.UnlockBits(data); }
            }
        }
    }
}
