// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.Geometry).
namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Vector2d
    {
        public Vector2d(double x, double y)
        {
            X = x; Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public override string ToString() =>
            "(" + X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                + Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
    }
}
