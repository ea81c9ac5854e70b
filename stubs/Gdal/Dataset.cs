// Stands in for OSGeo.GDAL.Dataset, Band, ColorTable and Driver of GDAL's C# bindings
// (gdal_csharp), with only the members the host calls; each one calls GDAL's C API in libgdal.so.32.
using System;

namespace OSGeo.GDAL
{
    /// <summary>Dataset aberto ou criado (raster e/ou vetor); Dispose fecha e grava.</summary>
    public class Dataset : IDisposable
    {
        internal IntPtr Handle { get; private set; }

        private Dataset(IntPtr h) { Handle = h; }

        internal static Dataset De(IntPtr h) => h == IntPtr.Zero ? null : new Dataset(h);

        public int RasterXSize => Nativo.GDALGetRasterXSize(Handle);
        public int RasterYSize => Nativo.GDALGetRasterYSize(Handle);
        public int RasterCount => Nativo.GDALGetRasterCount(Handle);

        /// <summary>Banda 1..RasterCount; null fora disso.</summary>
        public Band GetRasterBand(int nBand)
        {
            var h = Nativo.GDALGetRasterBand(Handle, nBand);
            return h == IntPtr.Zero ? null : new Band(h);
        }

        /// <summary>Sem georreferência o GDAL devolve a identidade (0,1,0,0,0,1).</summary>
        public void GetGeoTransform(double[] argout) => Nativo.GDALGetGeoTransform(Handle, argout);

        public CPLErr SetGeoTransform(double[] argin) => (CPLErr)Nativo.GDALSetGeoTransform(Handle, argin);

        public string GetProjectionRef() => Nativo.Texto(Nativo.GDALGetProjectionRef(Handle));

        public CPLErr SetProjection(string prj) => (CPLErr)Nativo.GDALSetProjection(Handle, Nativo.Utf8(prj));

        public Driver GetDriver() => Driver.De(Nativo.GDALGetDatasetDriver(Handle));

        public void FlushCache() => Nativo.GDALFlushCache(Handle);

        /// <summary>Grava bytes intercalados: pixelSpace/lineSpace/bandSpace em bytes, bandMap de base 1.</summary>
        public CPLErr WriteRaster(int xOff, int yOff, int xSize, int ySize, byte[] buffer, int buf_xSize, int buf_ySize,
            int bandCount, int[] bandMap, int pixelSpace, int lineSpace, int bandSpace) =>
            (CPLErr)Nativo.GDALDatasetRasterIO(Handle, 1 /* GF_Write */, xOff, yOff, xSize, ySize, buffer, buf_xSize, buf_ySize,
                (int)DataType.GDT_Byte, bandCount, bandMap, pixelSpace, lineSpace, bandSpace);

        public int GetLayerCount() => Nativo.GDALDatasetGetLayerCount(Handle);

        /// <summary>Camada pelo índice; pertence ao dataset.</summary>
        public OSGeo.OGR.Layer GetLayer(int index)
        {
            var h = Nativo.GDALDatasetGetLayer(Handle, index);
            return h == IntPtr.Zero ? null : new OSGeo.OGR.Layer(h);
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero) Nativo.GDALClose(Handle);
            Handle = IntPtr.Zero;
        }
    }

    /// <summary>Banda de um dataset (pertence a ele).</summary>
    public class Band
    {
        private readonly IntPtr _h;

        internal Band(IntPtr h) { _h = h; }

        public DataType DataType => (DataType)Nativo.GDALGetRasterDataType(_h);

        public CPLErr SetColorInterpretation(ColorInterp val) => (CPLErr)Nativo.GDALSetRasterColorInterpretation(_h, (int)val);

        /// <summary>Paleta da banda; null quando não há.</summary>
        public ColorTable GetColorTable()
        {
            var h = Nativo.GDALGetRasterColorTable(_h);
            return h == IntPtr.Zero ? null : new ColorTable();
        }
    }

    /// <summary>Paleta de uma banda.</summary>
    public class ColorTable
    {
    }

    /// <summary>Driver do GDAL (pertence ao registro; Dispose não libera nada).</summary>
    public class Driver : IDisposable
    {
        private readonly IntPtr _h;

        private Driver(IntPtr h) { _h = h; }

        internal static Driver De(IntPtr h) => h == IntPtr.Zero ? null : new Driver(h);

        public string ShortName => Nativo.Texto(Nativo.GDALGetDriverShortName(_h));

        public string GetMetadataItem(string pszName, string pszDomain) =>
            Nativo.Texto(Nativo.GDALGetMetadataItem(_h, Nativo.Utf8(pszName), Nativo.Utf8(pszDomain)));

        public Dataset Create(string utf8_path, int xsize, int ysize, int bands, DataType eType, string[] options)
        {
            using (var opcoes = new ListaC(options))
                return Dataset.De(Nativo.GDALCreate(_h, Nativo.Utf8(utf8_path), xsize, ysize, bands, (int)eType, opcoes.Ponteiro));
        }

        public void Dispose() { }
    }
}
