// Stands in for the native glue of GDAL's C# bindings (the gdal/ogr/osr wrap libraries that the
// OSGeo.GDAL, OSGeo.OGR and OSGeo.OSR classes call): here the classes call GDAL's C API in
// libgdal.so.32 directly.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace OSGeo.GDAL
{
    /// <summary>Funções do C API do GDAL/OGR/OSR usadas pelas classes das ligações.</summary>
    internal static class Nativo
    {
        private const string Lib = "libgdal.so.32";

        // --- registro e erros
        [DllImport(Lib)] internal static extern void GDALAllRegister();
        [DllImport(Lib)] internal static extern void OGRRegisterAll();
        [DllImport(Lib)] internal static extern IntPtr CPLGetLastErrorMsg();
        [DllImport(Lib)] internal static extern void VSIFree(IntPtr p);

        // --- drivers GDAL
        [DllImport(Lib)] internal static extern int GDALGetDriverCount();
        [DllImport(Lib)] internal static extern IntPtr GDALGetDriver(int i);
        [DllImport(Lib)] internal static extern IntPtr GDALGetDriverByName(byte[] nome);
        [DllImport(Lib)] internal static extern IntPtr GDALGetDriverShortName(IntPtr drv);
        [DllImport(Lib)] internal static extern IntPtr GDALGetMetadataItem(IntPtr obj, byte[] nome, byte[] dominio);
        [DllImport(Lib)] internal static extern IntPtr GDALCreate(IntPtr drv, byte[] arquivo, int x, int y, int bandas, int tipo, IntPtr opcoes);
        [DllImport(Lib)] internal static extern IntPtr GDALGetDataTypeName(int tipo);

        // --- datasets
        [DllImport(Lib)] internal static extern IntPtr GDALOpen(byte[] arquivo, int acesso);
        [DllImport(Lib)] internal static extern IntPtr GDALOpenEx(byte[] arquivo, uint flags, IntPtr drivers, IntPtr opcoes, IntPtr irmaos);
        [DllImport(Lib)] internal static extern void GDALClose(IntPtr ds);
        [DllImport(Lib)] internal static extern void GDALFlushCache(IntPtr ds);
        [DllImport(Lib)] internal static extern int GDALGetRasterXSize(IntPtr ds);
        [DllImport(Lib)] internal static extern int GDALGetRasterYSize(IntPtr ds);
        [DllImport(Lib)] internal static extern int GDALGetRasterCount(IntPtr ds);
        [DllImport(Lib)] internal static extern IntPtr GDALGetRasterBand(IntPtr ds, int i);
        [DllImport(Lib)] internal static extern int GDALGetGeoTransform(IntPtr ds, [Out] double[] gt);
        [DllImport(Lib)] internal static extern int GDALSetGeoTransform(IntPtr ds, double[] gt);
        [DllImport(Lib)] internal static extern IntPtr GDALGetProjectionRef(IntPtr ds);
        [DllImport(Lib)] internal static extern int GDALSetProjection(IntPtr ds, byte[] wkt);
        [DllImport(Lib)] internal static extern IntPtr GDALGetDatasetDriver(IntPtr ds);
        [DllImport(Lib)] internal static extern int GDALDatasetRasterIO(IntPtr ds, int rw, int xOff, int yOff, int xSize, int ySize,
            byte[] buf, int bufX, int bufY, int tipoBuf, int nBandas, int[] bandas, int pixelSpace, int lineSpace, int bandSpace);
        [DllImport(Lib)] internal static extern int GDALDatasetGetLayerCount(IntPtr ds);
        [DllImport(Lib)] internal static extern IntPtr GDALDatasetGetLayer(IntPtr ds, int i);

        // --- bandas
        [DllImport(Lib)] internal static extern int GDALSetRasterColorInterpretation(IntPtr banda, int ci);
        [DllImport(Lib)] internal static extern int GDALGetRasterDataType(IntPtr banda);
        [DllImport(Lib)] internal static extern IntPtr GDALGetRasterColorTable(IntPtr banda);

        // --- utilitários (gdal_translate / ogr2ogr como biblioteca)
        [DllImport(Lib)] internal static extern IntPtr GDALTranslateOptionsNew(IntPtr argv, IntPtr opcoesBinario);
        [DllImport(Lib)] internal static extern void GDALTranslateOptionsFree(IntPtr opcoes);
        [DllImport(Lib)] internal static extern void GDALTranslateOptionsSetProgress(IntPtr opcoes, Gdal.GDALProgressFuncDelegate prog, IntPtr dados);
        [DllImport(Lib)] internal static extern IntPtr GDALTranslate(byte[] destino, IntPtr src, IntPtr opcoes, out int erroUso);
        [DllImport(Lib)] internal static extern IntPtr GDALVectorTranslateOptionsNew(IntPtr argv, IntPtr opcoesBinario);
        [DllImport(Lib)] internal static extern void GDALVectorTranslateOptionsFree(IntPtr opcoes);
        [DllImport(Lib)] internal static extern void GDALVectorTranslateOptionsSetProgress(IntPtr opcoes, Gdal.GDALProgressFuncDelegate prog, IntPtr dados);
        [DllImport(Lib)] internal static extern IntPtr GDALVectorTranslate(byte[] destino, IntPtr dstDs, int nSrc, IntPtr[] srcs, IntPtr opcoes, out int erroUso);

        // --- OGR
        [DllImport(Lib)] internal static extern int OGRGetDriverCount();
        [DllImport(Lib)] internal static extern IntPtr OGRGetDriver(int i);
        [DllImport(Lib)] internal static extern IntPtr OGR_Dr_GetName(IntPtr drv);
        [DllImport(Lib)] internal static extern int OGR_Dr_TestCapability(IntPtr drv, byte[] cap);
        [DllImport(Lib)] internal static extern IntPtr OGRGeometryTypeToName(int tipo);
        [DllImport(Lib)] internal static extern long OGR_L_GetFeatureCount(IntPtr layer, int forcar);
        [DllImport(Lib)] internal static extern int OGR_L_GetGeomType(IntPtr layer);
        [DllImport(Lib)] internal static extern IntPtr OGR_L_GetSpatialRef(IntPtr layer);
        [DllImport(Lib)] internal static extern IntPtr OGR_L_GetName(IntPtr layer);

        // --- OSR
        [DllImport(Lib)] internal static extern IntPtr OSRNewSpatialReference(byte[] wkt);
        [DllImport(Lib)] internal static extern int OSRReference(IntPtr srs);
        [DllImport(Lib)] internal static extern void OSRRelease(IntPtr srs);
        [DllImport(Lib)] internal static extern int OSRImportFromEPSG(IntPtr srs, int epsg);
        [DllImport(Lib)] internal static extern int OSRExportToWktEx(IntPtr srs, out IntPtr wkt, IntPtr opcoes);
        [DllImport(Lib)] internal static extern int OSRAutoIdentifyEPSG(IntPtr srs);
        [DllImport(Lib)] internal static extern IntPtr OSRGetAuthorityCode(IntPtr srs, byte[] chave);
        [DllImport(Lib)] internal static extern int OSRIsProjected(IntPtr srs);
        [DllImport(Lib)] internal static extern IntPtr OCTNewCoordinateTransformation(IntPtr src, IntPtr dst);
        [DllImport(Lib)] internal static extern void OCTDestroyCoordinateTransformation(IntPtr ct);
        [DllImport(Lib)] internal static extern int OCTTransform(IntPtr ct, int n, double[] x, double[] y, double[] z);

        /// <summary>Texto em UTF-8 terminado em zero (null fica null), como o GDAL espera.</summary>
        internal static byte[] Utf8(string s)
        {
            if (s == null) return null;
            var b = Encoding.UTF8.GetBytes(s);
            Array.Resize(ref b, b.Length + 1);
            return b;
        }

        /// <summary>Lê um const char* do GDAL (UTF-8); ponteiro nulo dá null.</summary>
        internal static string Texto(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            var b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return Encoding.UTF8.GetString(b);
        }

        internal static string UltimoErro() => Texto(CPLGetLastErrorMsg());
    }

    /// <summary>Lista char** terminada em nulo, na memória não gerenciada, enquanto durar o using.</summary>
    internal sealed class ListaC : IDisposable
    {
        private readonly List<IntPtr> _blocos = new List<IntPtr>();
        public IntPtr Ponteiro { get; }

        public ListaC(string[] itens)
        {
            if (itens == null) return;
            Ponteiro = Marshal.AllocHGlobal(IntPtr.Size * (itens.Length + 1));
            _blocos.Add(Ponteiro);
            for (int i = 0; i < itens.Length; i++)
            {
                var b = Nativo.Utf8(itens[i]);
                var p = Marshal.AllocHGlobal(b.Length);
                Marshal.Copy(b, 0, p, b.Length);
                _blocos.Add(p);
                Marshal.WriteIntPtr(Ponteiro, i * IntPtr.Size, p);
            }
            Marshal.WriteIntPtr(Ponteiro, itens.Length * IntPtr.Size, IntPtr.Zero);
        }

        public void Dispose()
        {
            foreach (var p in _blocos) Marshal.FreeHGlobal(p);
            _blocos.Clear();
        }
    }
}
