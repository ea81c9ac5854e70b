// Stands in for MaxRev.Gdal.Core.GdalBase (the MaxRev.Gdal.Core package): ConfigureAll registers
// GDAL's raster and vector drivers in libgdal.so.32, which finds its own data and PROJ database.
using OSGeo.GDAL;

namespace MaxRev.Gdal.Core
{
    public static class GdalBase
    {
        /// <summary>Registra todos os drivers; falha (DllNotFoundException...) se o GDAL não carregar.</summary>
        public static void ConfigureAll()
        {
            Nativo.GDALAllRegister();
            Nativo.OGRRegisterAll();
        }
    }
}
