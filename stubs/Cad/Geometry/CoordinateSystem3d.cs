// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.Geometry).
namespace Autodesk.AutoCAD.Geometry
{
    public partial struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin;
            Xaxis = xAxis;
            Yaxis = yAxis;
        }

        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        internal Vector3d Zaxis => Xaxis.CrossProduct(Yaxis).GetNormal();

        public override string ToString() => "(" + Origin + "," + Xaxis + "," + Yaxis + ")";
    }
}
