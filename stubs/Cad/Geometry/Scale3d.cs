// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.Geometry).
namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor) { }

        public Scale3d(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public override string ToString() =>
            "(" + X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                + Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                + Z.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
    }
}
