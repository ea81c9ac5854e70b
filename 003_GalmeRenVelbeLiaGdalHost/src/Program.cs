/*
 * Command-line host that initialises the bundled GDAL, dispatches on the first argument and
 * reports results as short text lines on standard output, with failures on standard error. Vector
 * commands open their input through AbrirVetor, which adds coordinate-column hints for CSV and
 * TXT. They then summarise the input (info), convert it to GeoJSON in a target EPSG (import,
 * merging multi-layer sources through ImportarCamadas) or convert GeoJSON to another OGR format
 * (export). Raster commands go to OrtofotoJp2 and RasterGeoTiff, and transform reprojects a plain
 * list of coordinate pairs. Exit code 0 means success, 1 usage, 2 GDAL initialisation, 3 any
 * uncaught exception, and 4 and 5 unreadable input and failed writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OSGeo.GDAL;
using MaxRev.Gdal.Core;
using OSGeo.OGR;
using OSGeo.OSR;

namespace GalmeRen.VelbeLia.GdalHost
{
    /// <summary>
    /// Ponte com o GDAL/OGR por linha de comando.
    /// <para>Saída reduzida de propósito (FEATURES/EPSG/LAYERS/GEOM) — é do que a importação decide.</para>
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // GDAL must be configured before any GDAL or OGR call; if that throws, nothing is
            // dispatched and the exit code is 2.
            try { GdalBase.ConfigureAll(); }
            catch (Exception ex) { Console.Error.WriteLine("GDAL_INIT_FAIL: " + ex.Message); return 2; }

            if (args.Length == 0) { Console.WriteLine("uso: drivers | formats | info | import | export"); return 1; }

            // Any exception from a command, including a missing argument index or an unparsable
            // number, ends here as exit code 3 with its message.
            try
            {
                // Commands are matched case-insensitively.
                switch (args[0].ToLowerInvariant())
                {
                    case "drivers":
                        // Prints the driver count first, then one driver name per line.
                        Console.WriteLine(Ogr.GetDriverCount());
                        for (int i = 0; i < Ogr.GetDriverCount(); i++)
                        {
                            using (var dr = Ogr.GetDriver(i))
                                Console.WriteLine(dr.GetName());
                        }
                        return 0;

                    case "formats":
                        // nome|RW (cria) ou nome|R (só leitura)
                        for (int i = 0; i < Ogr.GetDriverCount(); i++)
                        {
                            using (var dr = Ogr.GetDriver(i))
                                Console.WriteLine(dr.GetName() + "|" + (dr.TestCapability(Ogr.ODrCCreateDataSource) ? "RW" : "R"));
                        }
                        return 0;

                    case "rasterdrivers":
                        // drivers raster do GDAL: nome|C (Create) e/ou CC (CreateCopy)
                        for (int i = 0; i < Gdal.GetDriverCount(); i++)
                            using (var drM = Gdal.GetDriver(i))
                                Console.WriteLine(drM.ShortName + "|" + (drM.GetMetadataItem("DCAP_CREATE", "") == "YES" ? "C" : "") +
                                    (drM.GetMetadataItem("DCAP_CREATECOPY", "") == "YES" ? "CC" : ""));
                        return 0;

                    case "jp2":
                        // Receives the whole args array and reads its own positions from index 1.
                        return OrtofotoJp2.Gerar(args);

                    case "info":
                        return Info(args[1]);

                    case "rinfo":
                        return RasterGeoTiff.Info(args[1]);

                    case "geotiff":
                        return RasterGeoTiff.Converter(args);

                    case "transform":
                        // Order is source EPSG, target EPSG, input file, output file.
                        return Transformar(int.Parse(args[1], CultureInfo.InvariantCulture), int.Parse(args[2], CultureInfo.InvariantCulture),
                            args[3], args[4]);

                    case "import":
                        // The optional fifth argument forces a source EPSG; 0 or absent keeps the
                        // SRS declared by the file.
                        return Importar(args[1], int.Parse(args[2], CultureInfo.InvariantCulture), args[3],
                            args.Length > 4 ? int.Parse(args[4], CultureInfo.InvariantCulture) : 0);

                    case "export":  // export <geojson> <driver> <saida> <epsgOrigem> <epsgDestino>
                        return Exportar(args[1], args[2], args[3],
                            int.Parse(args[4], CultureInfo.InvariantCulture), int.Parse(args[5], CultureInfo.InvariantCulture));

                    default:
                        Console.Error.WriteLine("comando desconhecido: " + args[0]);
                        return 1;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ERRO: " + ex.Message);
                return 3;
            }
        }

        /// <summary>Abre exigindo vetor.</summary>
        private static Dataset AbrirVetor(string entrada)
        {
            string ext = Path.GetExtension(entrada).ToLowerInvariant();
            // CSV/TXT: o GDAL reconhece as colunas de coordenada pelo nome
            // (X/Y/lat/lon/ESTE/NORTE...) e cria a geometria
            var opcoesAbertura = (ext == ".csv" || ext == ".txt")
                ? new[] { "X_POSSIBLE_NAMES=x,e,este,leste,easting,coord_x,lon*,long*", "Y_POSSIBLE_NAMES=y,n,norte,northing,coord_y,lat*",
                          "Z_POSSIBLE_NAMES=z,h,cota,altitude,alt,elev*", "KEEP_GEOM_COLUMNS=YES", "AUTODETECT_TYPE=YES" }
                : null;
            // Opening with the vector flag only means a raster-only file yields null, which
            // callers report as exit code 4.
            return Gdal.OpenEx(entrada, (uint)GDALOpenFlags.GDAL_OF_VECTOR, null, opcoesAbertura, null);
        }

        /// <summary>info: EPSG + camadas + FEATURES + geometria.</summary>
        private static int Info(string entrada)
        {
            using (var ds = AbrirVetor(entrada))
            {
                if (ds == null) { Console.Error.WriteLine("não consegui abrir: " + entrada); return 4; }

                // Features are summed over all layers, but geometry type and EPSG come from the
                // first layer only.
                int camadas = ds.GetLayerCount();
                long features = 0;
                int epsg = 0;
                string geom = "";
                for (int i = 0; i < camadas; i++)
                {
                    using (var layer = ds.GetLayer(i))
                    {
                        if (layer == null) continue;

                        features += layer.GetFeatureCount(1);   // 1 = força a contagem
                        if (i == 0)
                        {
                            try { geom = Ogr.GeometryTypeToName(layer.GetGeomType()); } catch { }
                            using (var srs = layer.GetSpatialRef())
                            {
                                if (srs != null)
                                {
                                    // WKT sem o nó EPSG: tenta identificar
                                    try { srs.AutoIdentifyEPSG(); } catch { }
                                    string cod = null;
                                    try { cod = srs.GetAuthorityCode(null); } catch { }                     // raiz do WKT...
                                    // When the root carries no code, falls back to the authority
                                    // code on the PROJCS or GEOGCS node, depending on whether the
                                    // SRS is projected.
                                    if (string.IsNullOrEmpty(cod)) try { cod = srs.GetAuthorityCode(srs.IsProjected() == 1 ? "PROJCS" : "GEOGCS"); } catch { }
                                    // A null or non-numeric code makes TryParse leave epsg at 0,
                                    // printed as EPSG=0.
                                    int.TryParse(cod, NumberStyles.Integer, CultureInfo.InvariantCulture, out epsg);
                                }
                            }
                        }
                    }
                }

                // Key names and order are the fixed contract read by the caller.
                Console.WriteLine("EPSG=" + epsg);
                Console.WriteLine("LAYERS=" + camadas);
                Console.WriteLine("FEATURES=" + features);
                Console.WriteLine("GEOM=" + geom);
                return 0;
            }
        }

        /// <summary>Reprojeta um arquivo de pares "X Y" entre EPSGs.
        /// Saída na ordem de eixos do GDAL.</summary>
        private static int Transformar(int epsgSrc, int epsgDst, string arqEntrada, string arqSaida)
        {
            var src = new SpatialReference("");
            var dst = new SpatialReference("");
            if (src.ImportFromEPSG(epsgSrc) != 0) { Console.Error.WriteLine("EPSG origem invalido: " + epsgSrc); return 4; }
            if (dst.ImportFromEPSG(epsgDst) != 0) { Console.Error.WriteLine("EPSG destino invalido: " + epsgDst); return 4; }

            using (var ct = new CoordinateTransformation(src, dst))
            using (var saida = new StreamWriter(arqSaida))
            {
                foreach (string linha in File.ReadAllLines(arqEntrada))
                {
                    if (linha.Trim().Length == 0) continue;

                    // Splits on spaces, tabs, semicolons or commas; only the first two tokens are
                    // used as X and Y, and Z is passed as 0.
                    var partes = linha.Trim().Split(new[] { ' ', '\t', ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    double[] ponto = { double.Parse(partes[0], CultureInfo.InvariantCulture), double.Parse(partes[1], CultureInfo.InvariantCulture), 0 };
                    // Transforms the array in place, so ponto holds the target coordinates
                    // afterwards.
                    ct.TransformPoint(ponto);
                    saida.WriteLine(ponto[0].ToString("R", CultureInfo.InvariantCulture) + " " + ponto[1].ToString("R", CultureInfo.InvariantCulture));
                }
            }
            Console.WriteLine("OK");
            return 0;
        }

        private static int Importar(string entrada, int epsgDst, string saidaGeoJson, int epsgSrc)
        {
            using (var src = AbrirVetor(entrada))
            {
                if (src == null) { Console.Error.WriteLine("não consegui abrir: " + entrada); return 4; }

                var argumentos = new List<string>
                {
                    "-f", "GeoJSON", "-t_srs", "EPSG:" + epsgDst, "-skipfailures"
                };
                // Two inserts at index 0 put -s_srs ahead of its value, giving -s_srs EPSG:n -f
                // GeoJSON ...; this overrides the file's own SRS.
                if (epsgSrc > 0) { argumentos.Insert(0, "EPSG:" + epsgSrc); argumentos.Insert(0, "-s_srs"); }
                // For DXF, only features with a null or empty Text field are kept.
                if (Path.GetExtension(entrada).Equals(".dxf", StringComparison.OrdinalIgnoreCase))
                    argumentos.AddRange(new[] { "-where", "Text IS NULL OR Text = ''" });

                // Sources with several layers are converted one layer at a time so each feature
                // can record its origin.
                if (src.GetLayerCount() > 1)
                    return ImportarCamadas(src, argumentos, saidaGeoJson);

                // With a single layer the source goes straight to the GeoJSON output.
                var ops = new GDALVectorTranslateOptions(argumentos.ToArray());
                using (var dst = Gdal.wrapper_GDALVectorTranslateDestName(saidaGeoJson, src, ops, null, null))
                {
                    if (dst == null) { Console.Error.WriteLine("falha na conversão"); return 5; }
                    dst.FlushCache();
                }
                Console.WriteLine("OK");
                return 0;
            }
        }

        /// <summary>DXF/GPKG... com várias camadas: converte cada uma, marca a camada de origem e junta num GeoJSON único.</summary>
        private static int ImportarCamadas(Dataset src, List<string> argumentos, string saidaGeoJson)
        {
            JArray featuresTodas = new JArray();
            for (int i = 0; i < src.GetLayerCount(); i++)
            {
                string nome = src.GetLayer(i).GetName();
                // Temporary per-layer file beside the output, e.g. out.geojson.0.geojson for the
                // first layer.
                string temp = saidaGeoJson + "." + i + ".geojson";

                // Appending the layer name as a positional argument restricts the translation to
                // that layer while keeping the same SRS and filter options.
                var ops = new GDALVectorTranslateOptions((argumentos.Concat(new[] { nome })).ToArray());
                using (var dstCamada = Gdal.wrapper_GDALVectorTranslateDestName(temp, src, ops, null, null))
                {
                    if (dstCamada == null) { Console.Error.WriteLine("falha na conversão da camada " + nome); return 5; }
                    dstCamada.FlushCache();
                }

                // The per-layer file is read back whole and deleted before its features are
                // merged.
                var dsCamada = JObject.Parse(File.ReadAllText(temp));
                File.Delete(temp);
                // A layer file whose features member is missing or not an array adds nothing.
                if (dsCamada["features"] is JArray fs)
                    foreach (JObject f in fs.OfType<JObject>())
                    {
                        var props = f["properties"] as JObject;
                        // Features without a properties object get an empty one so the layer tag
                        // can be added.
                        if (props == null) f["properties"] = props = new JObject();
                        // Overwrites any existing _camada property with the source layer name.
                        props["_camada"] = nome;
                        featuresTodas.Add(f);
                    }
            }

            // The merged output has only type and features, so other top-level members of the
            // per-layer files are not carried over.
            var saida = new JObject { ["type"] = "FeatureCollection", ["features"] = featuresTodas };
            File.WriteAllText(saidaGeoJson, saida.ToString(Formatting.None));
            Console.WriteLine("OK");
            return 0;
        }

        /// <summary>
        /// The driver name goes to -f unchanged; -s_srs and -t_srs are added only for EPSG values
        /// above 0, otherwise GDAL uses the input SRS.
        /// </summary>
        private static int Exportar(string geojson, string driver, string saida, int epsgSrc, int epsgDst)
        {
            using (var src = Gdal.OpenEx(geojson, (uint)GDALOpenFlags.GDAL_OF_VECTOR, null, null, null))
            {
                if (src == null) { Console.Error.WriteLine("não consegui abrir: " + geojson); return 4; }

                var argumentos = new List<string> { "-f", driver };
                if (epsgSrc > 0) { argumentos.Add("-s_srs"); argumentos.Add("EPSG:" + epsgSrc); }
                if (epsgDst > 0) { argumentos.Add("-t_srs"); argumentos.Add("EPSG:" + epsgDst); }

                var ops = new GDALVectorTranslateOptions(argumentos.ToArray());
                using (var dst = Gdal.wrapper_GDALVectorTranslateDestName(saida, src, ops, null, null))
                {
                    if (dst == null) { Console.Error.WriteLine("falha no export"); return 5; }
                    dst.FlushCache();
                }
                Console.WriteLine("OK");
                return 0;
            }
        }
    }
}
