// Stands in for OSGeo.OSR.SpatialReference and CoordinateTransformation of GDAL's C# bindings
// (osr_csharp), with only the members the host calls; each one calls GDAL's C API in libgdal.so.32.
using System;
using OSGeo.GDAL;

namespace OSGeo.OSR
{
    /// <summary>Sistema de referência (OGRSpatialReference com contagem de referências).</summary>
    public class SpatialReference : IDisposable
    {
        internal IntPtr Handle { get; private set; }

        private SpatialReference(IntPtr h) { Handle = h; }

        /// <summary>A partir de um WKT; "" cria um SRC vazio, para importar depois.</summary>
        public SpatialReference(string wkt)
        {
            Handle = Nativo.OSRNewSpatialReference(string.IsNullOrEmpty(wkt) ? null : Nativo.Utf8(wkt));
            if (Handle == IntPtr.Zero) throw new ApplicationException(Nativo.UltimoErro() ?? "WKT inválido");
        }

        /// <summary>Embrulha um SRC de outro dono, somando uma referência.</summary>
        internal static SpatialReference Referenciar(IntPtr h)
        {
            if (h == IntPtr.Zero) return null;
            Nativo.OSRReference(h);
            return new SpatialReference(h);
        }

        /// <summary>0 = OK; outro valor = código de erro do OGR (EPSG desconhecido...).</summary>
        public int ImportFromEPSG(int arg) => Nativo.OSRImportFromEPSG(Handle, arg);

        public int ExportToWkt(out string argout, string[] options)
        {
            using (var opcoes = new ListaC(options))
            {
                int err = Nativo.OSRExportToWktEx(Handle, out IntPtr p, opcoes.Ponteiro);
                argout = Nativo.Texto(p);
                if (p != IntPtr.Zero) Nativo.VSIFree(p);
                return err;
            }
        }

        /// <summary>Completa o código EPSG quando o WKT o omite; 0 se identificou.</summary>
        public int AutoIdentifyEPSG() => Nativo.OSRAutoIdentifyEPSG(Handle);

        /// <summary>Código da autoridade do nó pedido (null = raiz).</summary>
        public string GetAuthorityCode(string target_key) => Nativo.Texto(Nativo.OSRGetAuthorityCode(Handle, Nativo.Utf8(target_key)));

        public int IsProjected() => Nativo.OSRIsProjected(Handle);

        public void Dispose()
        {
            if (Handle != IntPtr.Zero) Nativo.OSRRelease(Handle);
            Handle = IntPtr.Zero;
        }
    }

    /// <summary>Transformação entre dois SRC, na ordem de eixos de cada um.</summary>
    public class CoordinateTransformation : IDisposable
    {
        private IntPtr _h;

        public CoordinateTransformation(SpatialReference src, SpatialReference dst)
        {
            _h = Nativo.OCTNewCoordinateTransformation(src.Handle, dst.Handle);
            if (_h == IntPtr.Zero) throw new ApplicationException(Nativo.UltimoErro() ?? "transformação impossível");
        }

        /// <summary>Transforma {x, y, z} no próprio vetor.</summary>
        public void TransformPoint(double[] inout)
        {
            double[] x = { inout[0] }, y = { inout[1] }, z = { inout.Length > 2 ? inout[2] : 0 };
            if (Nativo.OCTTransform(_h, 1, x, y, z) == 0)
                throw new ApplicationException(Nativo.UltimoErro() ?? "ponto fora do domínio da transformação");
            inout[0] = x[0]; inout[1] = y[0];
            if (inout.Length > 2) inout[2] = z[0];
        }

        public void Dispose()
        {
            if (_h != IntPtr.Zero) Nativo.OCTDestroyCoordinateTransformation(_h);
            _h = IntPtr.Zero;
        }
    }
}
