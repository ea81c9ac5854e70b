using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.Core.Config
{
    /// <summary>Retângulo de uma área de interesse (coordenadas de mundo), chave das buscas no cache.</summary>
    public sealed class AoiBbox
    {
        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }

        public AoiBbox(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY;
        }

        internal Bbox ParaBbox() => new Bbox { MinX = MinX, MinY = MinY, MaxX = MaxX, MaxY = MaxY };
    }
}
