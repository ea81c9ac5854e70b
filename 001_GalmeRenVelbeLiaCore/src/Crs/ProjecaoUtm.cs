/*
 * Converts longitude and latitude in degrees to and from UTM easting and northing on the WGS84
 * ellipsoid, using truncated series. The zone and hemisphere come from an EPSG code via
 * FusoEHemisferio. For codes it does not recognize, the forward projection falls back to a zone
 * derived from longitude, while the inverse, AreaValida and MeridianoCentral fail because they
 * pass NaN longitude. Each Tentar method reports failure through its bool result, with its outputs
 * left at zero.
 */
using System;
namespace GalmeRen.VelbeLia.Core.Crs {
    public static class ProjecaoUtm {
        /// <summary>
        /// WGS84 semi-major axis in metres and flattening.
        /// </summary>
        private const double A = 6378137.0, F = 1.0 / 298.257223563;
        /// <summary>
        /// UTM scale factor on the central meridian, and false easting in metres.
        /// </summary>
        private const double K0 = 0.9996, FE = 500000.0;
        public static bool TentarProjetar(int epsg, double lonGraus, double latGraus, out double leste, out double norte) {
            leste = norte = 0;
            if (double.IsNaN(lonGraus) || double.IsNaN(latGraus)) {
                return false;
            }

            int fuso;
            bool sul;
            if (!FusoEHemisferio(epsg, lonGraus, latGraus, out fuso, out sul)) {
                return false;
            }

            // Central meridian of the zone; for example, zone 23 gives 6·23 − 183 = −45 degrees.
            var lon0 = (6 * fuso - 183.0);
            var e2 = 2 * F - F * F;
            var eL = e2 / (1 - e2);
            double la = latGraus * Math.PI / 180.0, dl = (lonGraus - lon0) * Math.PI / 180.0;
            var s = Math.Sin(la);
            var c = Math.Cos(la);
            var t = Math.Tan(la);
            var n = A / Math.Sqrt(1 - e2 * s * s);
            var t2 = t * t;
            var c2 = eL * c * c;
            var aa = c * dl;
            // Meridian arc length from the equator to latitude la.
            var m = A * ((1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256) * la
                - (3 * e2 / 8 + 3 * e2 * e2 / 32 + 45 * e2 * e2 * e2 / 1024) * Math.Sin(2 * la)
                + (15 * e2 * e2 / 256 + 45 * e2 * e2 * e2 / 1024) * Math.Sin(4 * la)
                - (35 * e2 * e2 * e2 / 3072) * Math.Sin(6 * la));
            leste = FE + K0 * n * (aa + (1 - t2 + c2) * aa * aa * aa / 6.0
                + (5 - 18 * t2 + t2 * t2 + 72 * c2 - 58 * eL) * Math.Pow(aa, 5) / 120.0);
            norte = K0 * (m + n * t * (aa * aa / 2.0
                + (5 - t2 + 9 * c2 + 4 * c2 * c2) * Math.Pow(aa, 4) / 24.0
                + (61 - 58 * t2 + t2 * t2 + 600 * c2 - 330 * eL) * Math.Pow(aa, 6) / 720.0));
            // Adds the 10,000,000 m false northing for southern zones; the hemisphere is set by
            // the code or, for unrecognized codes, by latitude below zero.
            if (sul) {
                norte += 10000000.0;
            }

            return true;
        }
        public static bool TentarInverter(int epsg, double leste, double norte,
            out double lonGraus, out double latGraus) {
            lonGraus = latGraus = 0;
            if (double.IsNaN(leste) || double.IsNaN(norte)) {
                return false;
            }

            int fuso;
            bool sul;
            // Needs a recognized code, because NaN longitude fails the longitude fallback in
            // FusoEHemisferio.
            if (!FusoEHemisferio(epsg, double.NaN, 0, out fuso, out sul) || fuso <= 0) {
                return false;
            }

            var lon0 = (6 * fuso - 183.0);
            var e2 = 2 * F - F * F;
            var eL = e2 / (1 - e2);
            var x = leste - FE;
            var y = sul ? norte - 10000000.0 : norte;
            // Turns northing into the meridian-arc parameter; c1 is then the footpoint latitude
            // from its series.
            var mi = y / K0 / (A * (1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256));
            var esub = Math.Sqrt(1 - e2);
            var bm = (1 - esub) / (1 + esub);
            var c1 = mi + (3 * bm / 2 - 27 * Math.Pow(bm, 3) / 32) * Math.Sin(2 * mi)
                + (21 * bm * bm / 16 - 55 * Math.Pow(bm, 4) / 32) * Math.Sin(4 * mi)
                + (151 * Math.Pow(bm, 3) / 96) * Math.Sin(6 * mi)
                + (1097 * Math.Pow(bm, 4) / 512) * Math.Sin(8 * mi);
            var s = Math.Sin(c1);
            var c = Math.Cos(c1);
            var t = Math.Tan(c1);
            var c2 = eL * c * c;
            var t2 = t * t;
            var d = 1 - e2 * s * s;
            var n = A / Math.Sqrt(d);
            var r = A * (1 - e2) / (d * Math.Sqrt(d));
            var dn = x / (n * K0);
            var lat = c1 - (n * t / r) * (dn * dn / 2
                - (5 + 3 * t2 + 10 * c2 - 4 * c2 * c2 - 9 * eL) * Math.Pow(dn, 4) / 24.0
                + (61 + 90 * t2 + 298 * c2 + 45 * t2 * t2 - 252 * eL - 3 * c2 * c2) * Math.Pow(dn, 6) / 720.0);
            var lon = (dn - (1 + 2 * t2 + c2) * Math.Pow(dn, 3) / 6.0
                + (5 - 2 * c2 + 28 * t2 - 3 * c2 * c2 + 8 * eL + 24 * t2 * t2) * Math.Pow(dn, 5) / 120.0) / c;
            latGraus = lat * 180.0 / Math.PI;
            lonGraus = lon0 + lon * 180.0 / Math.PI;
            return true;
        }
        /// <summary>
        /// The limits are fixed constants that do not depend on the zone: easting 100,000–900,000
        /// m; northing 1,100,000–10,000,000 m in the south and 0–9,400,000 m in the north.
        /// </summary>
        public static bool AreaValida(int epsg, out double minE, out double minN, out double maxE, out double maxN, out int fuso, out bool sul) {
            minE = minN = maxE = maxN = 0;
            if (!FusoEHemisferio(epsg, double.NaN, 0, out fuso, out sul) || fuso <= 0) {
                return false;
            }

            minE = 100000.0;
            maxE = 900000.0;
            if (sul) {
                minN = 1100000.0;
                maxN = 10000000.0;
            }
            else {
                minN = 0.0;
                maxN = 9400000.0;
            }

            return true;
        }
        /// <summary>
        /// For example, code 31983 gives zone 23 and so −45 degrees; unrecognized codes give NaN.
        /// </summary>
        public static double MeridianoCentral(int epsg) {
            int fuso;
            if (!FusoEHemisferio(epsg, double.NaN, 0, out fuso, out _) || fuso <= 0) {
                return double.NaN;
            }

            return 6 * fuso - 183.0;
        }
        /// <summary>
        /// Code ranges are checked in order: 32601–32660 map to zones 1–60 north, 32701–32760 to
        /// 1–60 south, 31978–31985 to 18–25 south, and 31965–31974 to 11–20 north. Otherwise the
        /// zone is floor((lon + 180) / 6) + 1, clamped to 1..60; lon −47 gives 23, and lon 180
        /// gives 61, clamped to 60. NaN longitude fails both comparisons, so the result is false.
        /// </summary>
        private static bool FusoEHemisferio(int epsg, double lon, double lat, out int fuso, out bool sul) {
            fuso = 0;
            sul = lat < 0;
            if (epsg >= 32601 && epsg <= 32660) {
                fuso = epsg - 32600;
                sul = false;
                return true;
            }

            if (epsg >= 32701 && epsg <= 32760) {
                fuso = epsg - 32700;
                sul = true;
                return true;
            }

            if (epsg >= 31978 && epsg <= 31985) {
                fuso = epsg - 31960;
                sul = true;
                return true;
            }

            if (epsg >= 31965 && epsg <= 31974) {
                fuso = epsg - 31954;
                sul = false;
                return true;
            }

            if (lon >= -180 && lon <= 180) {
                fuso = (int)Math.Floor((lon + 180.0) / 6.0) + 1;
                if (fuso < 1) {
                    fuso = 1;
                }

                if (fuso > 60) {
                    fuso = 60;
                }

                return true;
            }

            return false;
        }
    }
}
