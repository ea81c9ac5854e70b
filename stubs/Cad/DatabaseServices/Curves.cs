// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.DatabaseServices).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Line : Curve
    {
        public Line(Point3d pointer1, Point3d pointer2)
        {
            StartPoint = pointer1;
            EndPoint = pointer2;
        }

        /// <summary>
        /// AutoCAD lets callers set StartPoint and EndPoint; here both setters are private, so
        /// after construction only TransformGeometry changes them.
        /// </summary>
        public Point3d StartPoint { get; private set; }
        public Point3d EndPoint { get; private set; }

        internal override IEnumerable<Point3d> ExtentPoints() => new[] { StartPoint, EndPoint };

        internal override void TransformGeometry(Matrix3d m)
        {
            StartPoint = StartPoint.TransformBy(m);
            EndPoint = EndPoint.TransformBy(m);
        }
    }

    public partial class Circle : Curve
    {
        public Circle(Point3d center, Vector3d normal, double radius)
        {
            if (radius <= 0) throw CadErro.Status("eInvalidInput", "A circle needs a positive radius.");
            Center = center;
            Normal = normal.GetNormal();
            Radius = radius;
        }

        /// <summary>
        /// In AutoCAD, a Circle's Center, Radius and Normal are public and settable; this stub
        /// makes the first two read-only to callers and Normal internal.
        /// </summary>
        public Point3d Center { get; private set; }
        public double Radius { get; private set; }
        internal Vector3d Normal { get; private set; }

        internal override IEnumerable<Point3d> ExtentPoints() => Geo.ArcPoints(Center, Normal, Radius, 0, 2 * Math.PI);

        internal override void TransformGeometry(Matrix3d m)
        {
            Center = Center.TransformBy(m);
            Radius *= m.UniformScale;
            Normal = m.Transform(Normal).GetNormal();
        }
    }

    // Arc in the plane of its normal, counter-clockwise from StartAngle to EndAngle.
    public partial class Arc : Curve
    {
        /// <summary>
        /// AutoCAD makes this constructor public, and EndAngle and Normal public settable
        /// properties; here they are internal, so outside code can only read Center, Radius,
        /// StartAngle and TotalAngle.
        /// </summary>
        internal Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        {
            Center = center;
            Normal = normal.GetNormal();
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        public Point3d Center { get; private set; }
        public double Radius { get; private set; }
        public double StartAngle { get; private set; }
        internal double EndAngle { get; private set; }
        internal Vector3d Normal { get; private set; }

        public double TotalAngle
        {
            get
            {
                double t = (EndAngle - StartAngle) % (2 * Math.PI);
                return t <= 0 ? t + 2 * Math.PI : t;
            }
        }

        internal override IEnumerable<Point3d> ExtentPoints() => Geo.ArcPoints(Center, Normal, Radius, StartAngle, TotalAngle);

        internal override void TransformGeometry(Matrix3d m)
        {
            Vector3d x0 = Geo.OcsX(Normal);
            Point3d inicio = Center + (x0 * Math.Cos(StartAngle) + Normal.CrossProduct(x0) * Math.Sin(StartAngle)) * Radius;
            double total = TotalAngle;
            Center = Center.TransformBy(m);
            Radius *= m.UniformScale;
            Normal = m.Transform(Normal).GetNormal();
            Vector3d x1 = Geo.OcsX(Normal), y1 = Normal.CrossProduct(x1);
            Vector3d d = inicio.TransformBy(m) - Center;
            StartAngle = Math.Atan2(d.DotProduct(y1), d.DotProduct(x1));
            EndAngle = StartAngle + total;
        }
    }

    // Lightweight polyline: 2D vertices (with bulges and widths) in the plane of Normal at Elevation.
    public partial class Polyline : Curve
    {
        private List<Vertice> _vertices = new List<Vertice>();

        private struct Vertice
        {
            internal Point2d Ponto;
            internal double Bulge, LarguraInicio, LarguraFim;
        }

        public Polyline() { }

        public bool Closed { get; set; }
        public double Elevation { get; set; }

        public Vector3d Normal
        {
            // Any caller can read AutoCAD's Polyline.Normal; here only the setter is public.
            internal get => _normal;
            set
            {
                if (value.Length == 0) throw CadErro.Status("eInvalidInput", "The normal cannot be a zero vector.");
                _normal = value.GetNormal();
            }
        }
        private Vector3d _normal = Vector3d.ZAxis;

        public int NumberOfVertices => _vertices.Count;

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > _vertices.Count)
                throw CadErro.Status("eInvalidIndex", "Vertex index " + index + " is outside 0.." + _vertices.Count + ".");
            _vertices.Insert(index, new Vertice { Ponto = pt, Bulge = bulge, LarguraInicio = startWidth, LarguraFim = endWidth });
        }

        public Point2d GetPoint2dAt(int value)
        {
            if (value < 0 || value >= _vertices.Count)
                throw CadErro.Status("eInvalidIndex", "Vertex index " + value + " is outside 0.." + (_vertices.Count - 1) + ".");
            return _vertices[value].Ponto;
        }

        /// <summary>
        /// AutoCAD offers GetBulgeAt, GetPoint3dAt and the per-vertex bulge and width getters and
        /// setters as public methods; in this stub they are internal.
        /// </summary>
        internal double GetBulgeAt(int index) => _vertices[index].Bulge;

        internal void Larguras(int index, out double inicio, out double fim)
        {
            inicio = _vertices[index].LarguraInicio;
            fim = _vertices[index].LarguraFim;
        }

        internal void DefinirLargura(int index, double? inicio, double? fim)
        {
            Vertice v = _vertices[index];
            if (inicio.HasValue) v.LarguraInicio = inicio.Value;
            if (fim.HasValue) v.LarguraFim = fim.Value;
            _vertices[index] = v;
        }

        internal void DefinirBulge(int index, double bulge)
        {
            Vertice v = _vertices[index];
            v.Bulge = bulge;
            _vertices[index] = v;
        }

        internal Point3d GetPoint3dAt(int index) => Geo.OcsToWorld(_normal, new Point3d(_vertices[index].Ponto.X, _vertices[index].Ponto.Y, Elevation));

        // The outline in world points: vertices, with arc segments sampled (their extreme points included).
        internal List<Point3d> Contorno()
        {
            var pts = new List<Point3d>();
            int n = _vertices.Count;
            int segs = Closed ? n : n - 1;
            if (n == 1) pts.Add(GetPoint3dAt(0));
            for (int i = 0; i < segs; i++)
            {
                Vertice a = _vertices[i], b = _vertices[(i + 1) % n];
                pts.Add(GetPoint3dAt(i));
                if (a.Bulge != 0)
                {
                    double ang = 4 * Math.Atan(a.Bulge);
                    double corda = a.Ponto.GetDistanceTo(b.Ponto);
                    if (corda == 0) continue;
                    double raio = corda / (2 * Math.Sin(Math.Abs(ang) / 2));
                    double mx = (a.Ponto.X + b.Ponto.X) / 2, my = (a.Ponto.Y + b.Ponto.Y) / 2;
                    double dx = (b.Ponto.X - a.Ponto.X) / corda, dy = (b.Ponto.Y - a.Ponto.Y) / corda;
                    double h = raio * Math.Cos(ang / 2) * Math.Sign(a.Bulge);
                    var c = new Point3d(mx - dy * h, my + dx * h, Elevation);
                    double inicio = Math.Atan2(a.Ponto.Y - c.Y, a.Ponto.X - c.X);
                    foreach (Point3d p in Geo.ArcPoints(c, Vector3d.ZAxis, raio, ang > 0 ? inicio : inicio + ang, Math.Abs(ang)))
                        pts.Add(Geo.OcsToWorld(_normal, p));
                }
            }
            if (!Closed && n > 1) pts.Add(GetPoint3dAt(n - 1));
            return pts;
        }

        internal override IEnumerable<Point3d> ExtentPoints() => Contorno();

        internal override void TransformGeometry(Matrix3d m)
        {
            var mundo = new List<Point3d>();
            for (int i = 0; i < _vertices.Count; i++) mundo.Add(GetPoint3dAt(i).TransformBy(m));
            Vector3d novaNormal = m.Transform(_normal);
            bool espelhada = novaNormal.DotProduct(m.Transform(Geo.OcsX(_normal)).CrossProduct(m.Transform(_normal.CrossProduct(Geo.OcsX(_normal))))) < 0;
            _normal = novaNormal.GetNormal();
            double escala = m.UniformScale;
            for (int i = 0; i < _vertices.Count; i++)
            {
                Point3d o = Geo.WorldToOcs(_normal, mundo[i]);
                Vertice v = _vertices[i];
                v.Ponto = new Point2d(o.X, o.Y);
                v.LarguraInicio *= escala;
                v.LarguraFim *= escala;
                if (espelhada) v.Bulge = -v.Bulge;
                _vertices[i] = v;
                if (i == 0) Elevation = o.Z;
            }
        }

        internal override void CopyMutableState()
        {
            base.CopyMutableState();
            _vertices = new List<Vertice>(_vertices);
        }
    }

    public partial class Polyline3d : Curve
    {
        private List<Point3d> _vertices;

        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            PolyType = type;
            _vertices = new List<Point3d>(vertices ?? new Point3dCollection());
            Closed = closed;
        }

        /// <summary>
        /// AutoCAD's Polyline3d exposes PolyType and Closed publicly and keeps its points as
        /// PolylineVertex3d sub-objects; here both are internal and the points are a plain list.
        /// </summary>
        internal Poly3dType PolyType { get; }
        internal bool Closed { get; private set; }
        internal IReadOnlyList<Point3d> Vertices => _vertices;

        internal override IEnumerable<Point3d> ExtentPoints() => _vertices;

        internal override void TransformGeometry(Matrix3d m)
        {
            for (int i = 0; i < _vertices.Count; i++) _vertices[i] = _vertices[i].TransformBy(m);
        }

        internal override void CopyMutableState()
        {
            base.CopyMutableState();
            _vertices = new List<Point3d>(_vertices);
        }
    }

    // Plane helpers: object coordinate systems (arbitrary-axis rule) and arc sampling.
    internal static class Geo
    {
        internal static Vector3d OcsX(Vector3d n)
        {
            n = n.GetNormal();
            Vector3d ax = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n);
            return ax.GetNormal();
        }

        internal static Point3d OcsToWorld(Vector3d n, Point3d p)
        {
            if (n == Vector3d.ZAxis) return p;
            Vector3d ax = OcsX(n), ay = n.GetNormal().CrossProduct(ax);
            return Point3d.Origin + ax * p.X + ay * p.Y + n.GetNormal() * p.Z;
        }

        internal static Point3d WorldToOcs(Vector3d n, Point3d p)
        {
            if (n == Vector3d.ZAxis) return p;
            Vector3d ax = OcsX(n), ay = n.GetNormal().CrossProduct(ax), v = p - Point3d.Origin;
            return new Point3d(v.DotProduct(ax), v.DotProduct(ay), v.DotProduct(n.GetNormal()));
        }

        // Points of an arc: its ends, every quarter-turn point inside it, and samples between.
        internal static IEnumerable<Point3d> ArcPoints(Point3d centro, Vector3d normal, double raio, double inicio, double total)
        {
            Vector3d ax = OcsX(normal), ay = normal.GetNormal().CrossProduct(ax);
            var angulos = new List<double>();
            int n = Math.Max(2, (int)Math.Ceiling(total / (Math.PI / 32)));
            for (int i = 0; i <= n; i++) angulos.Add(inicio + total * i / n);
            for (int k = (int)Math.Ceiling(inicio / (Math.PI / 2)); k * Math.PI / 2 <= inicio + total; k++) angulos.Add(k * Math.PI / 2);
            angulos.Sort();
            foreach (double a in angulos)
                yield return centro + (ax * Math.Cos(a) + ay * Math.Sin(a)) * raio;
        }
    }
}
