/*
 * Raster side of the host: Info prints a fixed set of KEY=value lines about a raster's
 * georeferencing, size and bands, and Converter rewrites any GDAL-readable raster as a Cloud
 * Optimized GeoTIFF. Converter picks compression from the band layout, expands palettes to RGB and
 * can impose caller-supplied bounds and an EPSG before translating. Both report failures on
 * standard error with exit code 4 for unreadable input and 5 for a failed write.
 */
using System;
using System.Globalization;
using OSGeo.GDAL;
using OSGeo.OSR;

namespace GalmeRen.VelbeLia.GdalHost
{
    /// <summary>Raster do host: leitura de metadados e conversão para GeoTIFF COG.</summary>
    internal static class RasterGeoTiff
    {
        /// <summary>
        /// Round-trip format so coordinates print with full precision and a decimal point.
        /// </summary>
        private static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>rinfo: EPSG/GEO/dimensões/bandas/tipo/driver/limites do raster.</summary>
        public static int Info(string entrada)
        {
            using (var ds = Gdal.Open(entrada, Access.GA_ReadOnly))
            {
                if (ds == null) { Console.Error.WriteLine("não é um raster legível: " + Gdal.GetLastErrorMsg()); return 4; }

                var gt = new double[6];
                ds.GetGeoTransform(gt);
                // GDAL sem geometria devolve a identidade: assim "sem geo" é inconfundível com um raster na origem 0,0
                bool geo = !(gt[0] == 0 && gt[1] == 1 && gt[2] == 0 && gt[3] == 0 && gt[4] == 0 && gt[5] == 1);

                int epsg = 0;
                string wkt = ds.GetProjectionRef();
                if (!string.IsNullOrEmpty(wkt))
                    using (var sr = new SpatialReference(wkt))
                    {
                        sr.AutoIdentifyEPSG();
                        // A missing or non-numeric authority code leaves epsg at 0.
                        int.TryParse(sr.GetAuthorityCode(null), out epsg);
                    }

                // Corners use only origin and pixel size, ignoring rotation terms; e.g. origin
                // (1000, 2000), pixels 0.5 by -0.5 and size 200x100 give x 1000 to 1100 and y 1950
                // to 2000 after the min/max below.
                double x1 = gt[0], y1 = gt[3], x2 = gt[0] + gt[1] * ds.RasterXSize, y2 = gt[3] + gt[5] * ds.RasterYSize;
                Console.WriteLine("EPSG=" + epsg);
                Console.WriteLine("GEO=" + (geo ? 1 : 0));
                Console.WriteLine("LARGURA=" + ds.RasterXSize);
                Console.WriteLine("ALTURA=" + ds.RasterYSize);
                Console.WriteLine("BANDAS=" + ds.RasterCount);
                // TIPO is empty when the raster has no bands.
                Console.WriteLine("TIPO=" + (ds.RasterCount > 0 ? Gdal.GetDataTypeName(ds.GetRasterBand(1).DataType) : ""));
                Console.WriteLine("DRIVER=" + ds.GetDriver().ShortName);
                Console.WriteLine("MINX=" + N(Math.Min(x1, x2)) + ";MINY=" + N(Math.Min(y1, y2)) + ";MAXX=" + N(Math.Max(x1, x2)) + ";MAXY=" + N(Math.Max(y1, y2)));
                return 0;
            }
        }

        /// <summary>geotiff: converte para COG. args: entrada, saída, epsgFallback|0, [minx miny maxx maxy] do WLD</summary>
        public static int Converter(string[] args)
        {
            string entrada = args[1], saida = args[2];
            int epsgFallback = int.Parse(args[3], CultureInfo.InvariantCulture);
            // Eight arguments mean the four bounds are present.
            bool wld = args.Length >= 8;

            using (var src = Gdal.Open(entrada, Access.GA_ReadOnly))
            {
                if (src == null) { Console.Error.WriteLine("não é um raster legível: " + Gdal.GetLastErrorMsg()); return 4; }

                var opcoes = new System.Collections.Generic.List<string>
                {
                    "-of", "COG",
                    "-co", "BIGTIFF=IF_SAFER", "-co", "NUM_THREADS=ALL_CPUS"
                };
                var banda = src.RasterCount > 0 ? src.GetRasterBand(1) : null;
                // Three byte bands without a palette are treated as imagery and get lossy JPEG at
                // quality 90; anything else gets lossless DEFLATE with horizontal predictor.
                bool dinamico = src.RasterCount == 3 && banda != null && banda.DataType == DataType.GDT_Byte && banda.GetColorTable() == null;
                if (dinamico) opcoes.AddRange(new[] { "-co", "COMPRESS=JPEG", "-co", "QUALITY=90" });
                else opcoes.AddRange(new[] { "-co", "COMPRESS=DEFLATE", "-co", "PREDICTOR=2" });
                // Paleta vira RGB no COG
                if (banda != null && banda.GetColorTable() != null) opcoes.AddRange(new[] { "-expand", "rgb" });

                if (wld)
                {
                    double minx = double.Parse(args[4], CultureInfo.InvariantCulture), miny = double.Parse(args[5], CultureInfo.InvariantCulture);
                    double maxx = double.Parse(args[6], CultureInfo.InvariantCulture), maxy = double.Parse(args[7], CultureInfo.InvariantCulture);
                    // -a_ullr takes upper-left x, upper-left y, lower-right x, lower-right y,
                    // hence minx, maxy, maxx, miny.
                    opcoes.AddRange(new[] { "-a_ullr", N(minx), N(maxy), N(maxx), N(miny) });
                    // With bounds the fallback EPSG is always assigned; without them it is
                    // assigned only when the source has no projection.
                    if (epsgFallback > 0) opcoes.AddRange(new[] { "-a_srs", "EPSG:" + epsgFallback });
                }
                else if (epsgFallback > 0 && string.IsNullOrEmpty(src.GetProjectionRef()))
                    opcoes.AddRange(new[] { "-a_srs", "EPSG:" + epsgFallback });

                int ultimo = -1;
                // Flushing after each PCT line lets the reading process see progress as it
                // happens.
                var progresso = new Gdal.GDALProgressFuncDelegate((c, msg, ud) => { int p = (int)(c * 100); if (p != ultimo) { ultimo = p; Console.WriteLine("PCT " + p); Console.Out.Flush(); } return 1; });
                using (var dst = Gdal.wrapper_GDALTranslate(saida, src, new GDALTranslateOptions(opcoes.ToArray()), progresso, null))
                {
                    if (dst == null) { Console.Error.WriteLine("falha ao gravar o GeoTIFF: " + Gdal.GetLastErrorMsg()); return 5; }
                }
                return 0;
            }
        }
    }
}
