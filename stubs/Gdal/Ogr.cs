// Stands in for OSGeo.OGR.Ogr, Driver, Layer and wkbGeometryType of GDAL's C# bindings
// (ogr_csharp), with only the members the host calls; each one calls GDAL's C API in libgdal.so.32.
using System;
using OSGeo.GDAL;

namespace OSGeo.OGR
{
    /// <summary>Valores do OGRwkbGeometryType do C.</summary>
    public enum wkbGeometryType { }

    public static class Ogr
    {
        /// <summary>Capacidade de driver: cria fontes de dados (grava).</summary>
        public const string ODrCCreateDataSource = "CreateDataSource";

        /// <summary>Drivers vetoriais registrados.</summary>
        public static int GetDriverCount() => Nativo.OGRGetDriverCount();

        public static Driver GetDriver(int driver_number)
        {
            var h = Nativo.OGRGetDriver(driver_number);
            return h == IntPtr.Zero ? null : new Driver(h);
        }

        public static string GeometryTypeToName(wkbGeometryType eType) => Nativo.Texto(Nativo.OGRGeometryTypeToName((int)eType));
    }

    /// <summary>Driver vetorial (pertence ao registro; Dispose não libera nada).</summary>
    public class Driver : IDisposable
    {
        private readonly IntPtr _h;

        internal Driver(IntPtr h) { _h = h; }

        public string GetName() => Nativo.Texto(Nativo.OGR_Dr_GetName(_h));

        public bool TestCapability(string cap) => Nativo.OGR_Dr_TestCapability(_h, Nativo.Utf8(cap)) != 0;

        public void Dispose() { }
    }

    /// <summary>Camada de um dataset (pertence a ele; Dispose não libera nada).</summary>
    public class Layer : IDisposable
    {
        private readonly IntPtr _h;

        internal Layer(IntPtr h) { _h = h; }

        /// <summary>Com force=0 o driver pode devolver -1 em vez de contar.</summary>
        public long GetFeatureCount(int force) => Nativo.OGR_L_GetFeatureCount(_h, force);

        public wkbGeometryType GetGeomType() => (wkbGeometryType)Nativo.OGR_L_GetGeomType(_h);

        /// <summary>SRC da camada (referência própria, liberada no Dispose); null se não houver.</summary>
        public OSGeo.OSR.SpatialReference GetSpatialRef() => OSGeo.OSR.SpatialReference.Referenciar(Nativo.OGR_L_GetSpatialRef(_h));

        public string GetName() => Nativo.Texto(Nativo.OGR_L_GetName(_h));

        public void Dispose() { }
    }
}
