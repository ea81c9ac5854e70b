using System;

namespace GalmeRen.VelbeLia.Core.Models
{
    public class Bbox
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        /// <summary>
        /// Assumes the coordinates are in metres. For example, 100 × 200 m gives 20000 m², which is
        /// 2 ha.
        /// </summary>
        public double AreaHa => (MaxX - MinX) * (MaxY - MinY) / 10000.0;
        /// <summary>
        /// Invariant culture keeps the decimal point as '.', so the commas only separate the four
        /// values.
        /// </summary>
        public override string ToString()
            => FormattableString.Invariant($"{MinX},{MinY},{MaxX},{MaxY}");
    }
}
