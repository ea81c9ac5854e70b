namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Foto de um tour: arquivo, posição geográfica, rumo, coordenadas na projeção do
    /// recorte e a sequência a que pertence.
    /// </summary>
    internal sealed class FotoTour
    {
        public string Arquivo;
        public double Lat, Lon, Alt, Rumo;
        /// <summary>
        /// Projected E/N and X/Y sit alongside Lat/Lon; the code shown does not convert between
        /// them.
        /// </summary>
        public double E, N, X, Y;                 // coordenada na projeção do recorte
        public string Sequencia;                  // agrupa fotos da mesma sequência

        public FotoTour()
        {
        }
    }
}
