using System;

namespace GalmeRen.VelbeLia.Core.Malha
{
    /// <summary>
    /// Geodésia do modelo 3D: conversão de coordenadas geodésicas para ECEF e
    /// de ECEF para um sistema local ENU.
    /// </summary>
    public static class Geodesia
    {
        private const double A = 6378137.0;                 // m
        private const double F = 0.0033528106647474805;     // WGS84
        /// <summary>
        /// First eccentricity squared, e² = f(2 − f), which is about 0.00669438 for WGS84.
        /// </summary>
        private static readonly double E2 = F * (2 - F);

        /// <summary>
        /// Converte longitude e latitude (graus) e altura elipsoidal (m) para ECEF (m).
        /// </summary>
        public static void GeodesicoParaEcef(
            double lonGraus, double latGraus, double h,
            out double x, out double y, out double z)
        {
            double lon = lonGraus * Math.PI / 180.0;
            double lat = latGraus * Math.PI / 180.0;
            double slat = Math.Sin(lat), clat = Math.Cos(lat);
            // Prime-vertical radius of curvature. It equals A on the equator and grows toward the
            // poles.
            double N = A / Math.Sqrt(1.0 - E2 * slat * slat);   // grande normal

            x = (N + h) * clat * Math.Cos(lon);
            y = (N + h) * clat * Math.Sin(lon);
            // The z term uses N(1 − e²) because the ellipsoid is flattened. At lat 0, z is 0.
            z = (N * (1.0 - E2) + h) * slat;
        }

        /// <summary>Sistema local leste-norte-cima, tangente ao elipsoide na origem.</summary>
        public sealed class Enu
        {
            /// <summary>
            /// The origin is the ECEF position of the lon/lat/h passed to the constructor.
            /// </summary>
            public readonly double Ox, Oy, Oz;
            private readonly double[] _e, _n, _u;

            public Enu(double lonGraus, double latGraus, double h)
            {
                GeodesicoParaEcef(lonGraus, latGraus, h, out Ox, out Oy, out Oz);
                double lon = lonGraus * Math.PI / 180.0;
                double lat = latGraus * Math.PI / 180.0;
                double sl = Math.Sin(lat), cl = Math.Cos(lat);
                double so = Math.Sin(lon), co = Math.Cos(lon);
                // The rows are the unit east, north and up vectors at the origin, so ParaLocal is
                // a pure rotation after the translation.
                _e = new double[] { -so, co, 0 };
                _n = new double[] { -sl * co, -sl * so, cl };
                _u = new double[] { cl * co, cl * so, sl };
            }

            public void ParaLocal(double x, double y, double z,
                out double e, out double n, out double u)
            {
                double dx = x - Ox, dy = y - Oy, dz = z - Oz;
                e = _e[0] * dx + _e[1] * dy + _e[2] * dz;
                n = _n[0] * dx + _n[1] * dy + _n[2] * dz;
                u = _u[0] * dx + _u[1] * dy + _u[2] * dz;
            }

            /// <summary>
            /// Column-major 4×4 matrix with the rotation rows plus the origin translation. It maps
            /// ENU to ECEF for the rotation part; it is not the inverse of ParaLocal.
            /// </summary>
            public double[] Matriz() => new double[]
            {
                _e[0], _e[1], _e[2], 0,
                _n[0], _n[1], _n[2], 0,
                _u[0], _u[1], _u[2], 0,
                Ox,    Oy,    Oz,    1 };
        }
    }
}
