/*
 * Plain data holder with public fields Arquivo, Lat, Lon, Alt, Rumo, E, N, X, Y and Sequencia, and
 * no logic.
 */
namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    internal sealed class FotoTour
    {
        public string Arquivo;
        public double Lat;
        public double Lon;
        public double Alt;
        public double Rumo;
        public double E;
        public double N;
        public double X;
        public double Y;
        public string Sequencia;
    }
}
