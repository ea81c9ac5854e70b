namespace GalmeRen.VelbeLia.Core.Georef
{
    /// <summary>
    /// Posição GPS de uma foto, com o rumo da câmara quando houver.
    /// </summary>
    public struct FotoGps
    {
        public double Lat, Lon, Alt;
        /// <summary>
        /// Rumo is meaningful only when TemRumo is true; otherwise 0 does not mean north.
        /// </summary>
        public double Rumo;       // GPSImgDirection 0..360, proa da câmara
        public bool TemRumo;
    }
}
