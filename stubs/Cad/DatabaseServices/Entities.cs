// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.DatabaseServices).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class DBPoint : Entity
    {
        public DBPoint(Point3d position)
        {
            Position = position;
        }

        public Point3d Position { get; private set; }

        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Position };

        internal override void TransformGeometry(Matrix3d m) => Position = Position.TransformBy(m);
    }

    // Single-line text. No font is loaded: a character is taken as 0.6 of the height wide.
    public partial class DBText : Entity
    {
        private const double LarguraCaractere = 0.6;

        public DBText() { }

        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { internal get; set; }
        public double Height { internal get; set; } = 2.5;
        public TextHorizontalMode HorizontalMode { internal get; set; } = TextHorizontalMode.TextLeft;
        public TextVerticalMode VerticalMode { internal get; set; } = TextVerticalMode.TextBase;
        public double Rotation { get; set; }
        public string TextString { get; set; } = "";

        internal double Largura => (TextString ?? "").Length * Height * LarguraCaractere;

        // Places Position from AlignmentPoint for the horizontal and vertical modes.
        public void AdjustAlignment(Database alignmentDb)
        {
            if (HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase) return;
            // Only TextCenter and TextVerticalMid move the text here; every other mode leaves the
            // offset at zero, so Position lands on AlignmentPoint. The alignmentDb argument is
            // also unused. AutoCAD instead places right, middle, top, bottom, aligned and fit text
            // from the text style's font.
            double dx = HorizontalMode == TextHorizontalMode.TextCenter ? -Largura / 2 : 0;
            double dy = VerticalMode == TextVerticalMode.TextVerticalMid ? -Height / 2 : 0;
            double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            Position = new Point3d(AlignmentPoint.X + dx * c - dy * s, AlignmentPoint.Y + dx * s + dy * c, AlignmentPoint.Z);
        }

        // A text in a drawing is placed from its alignment point when it is closed.
        internal override void AoFechar()
        {
            if (_database != null) AdjustAlignment(_database);
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            double c = Math.Cos(Rotation), s = Math.Sin(Rotation), w = Largura, h = Height;
            foreach (var (x, y) in new[] { (0.0, 0.0), (w, 0.0), (w, h), (0.0, h) })
                yield return new Point3d(Position.X + x * c - y * s, Position.Y + x * s + y * c, Position.Z);
        }

        internal override void TransformGeometry(Matrix3d m)
        {
            Vector3d dir = m.Transform(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0));
            double escala = m.UniformScale;
            Position = Position.TransformBy(m);
            AlignmentPoint = AlignmentPoint.TransformBy(m);
            Height *= escala;
            Rotation = Math.Atan2(dir.Y, dir.X);
        }
    }

    // Paragraph text (read from files; the code only reads it).
    public partial class MText : Entity
    {
        internal MText(Point3d location, string text, double height)
        {
            Location = location;
            Text = text ?? "";
            Altura = height;
        }

        public Point3d Location { get; private set; }
        public string Text { get; }
        internal double Altura { get; private set; }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            yield return Location;
            // The box treats the whole string as a single line. It is 0.6 of the height wide per
            // character and one height deep below Location, with no font, wrapping or line breaks,
            // whereas AutoCAD measures the formatted text.
            yield return new Point3d(Location.X + Text.Length * Altura * 0.6, Location.Y - Altura, Location.Z);
        }

        internal override void TransformGeometry(Matrix3d m)
        {
            Location = Location.TransformBy(m);
            Altura *= m.UniformScale;
        }
    }

    // An insert of a block: its entities placed by position, rotation (about Z) and scale.
    public partial class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public ObjectId BlockTableRecord { get; private set; }

        internal void TrocarBloco(ObjectId bloco) => BlockTableRecord = bloco;
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);

        public Matrix3d BlockTransform
        {
            get
            {
                var escala = new Matrix3d(new double[]
                {
                    ScaleFactors.X, 0, 0, 0,
                    0, ScaleFactors.Y, 0, 0,
                    0, 0, ScaleFactors.Z, 0,
                    0, 0, 0, 1
                });
                return Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * escala;
            }
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            Matrix3d m = BlockTransform;
            bool algum = false;
            if (BlockTableRecord.Resolve() is BlockTableRecord btr)
                foreach (ObjectId id in btr)
                    if (id.Resolve() is Entity e)
                        foreach (Point3d p in e.ExtentPoints()) { algum = true; yield return p.TransformBy(m); }
            if (!algum) yield return Position;
        }

        internal override void TransformGeometry(Matrix3d m)
        {
            Vector3d x = m.Transform(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0));
            double k = m.UniformScale;
            Position = Position.TransformBy(m);
            Rotation = Math.Atan2(x.Y, x.X);
            ScaleFactors = new Scale3d(ScaleFactors.X * k, ScaleFactors.Y * k, ScaleFactors.Z * k);
        }
    }

    // Four-cornered 3D face (a triangle repeats its last corner).
    public partial class Face : Entity
    {
        private Point3d[] _vertices;
        private readonly bool[] _arestas;

        public Face(Point3d pt0, Point3d pt1, Point3d pt2, Point3d pt3,
            bool edge0visible, bool edge1visible, bool edge2visible, bool edge3visible)
        {
            _vertices = new[] { pt0, pt1, pt2, pt3 };
            _arestas = new[] { edge0visible, edge1visible, edge2visible, edge3visible };
        }

        // Bit k set: edge k hidden.
        internal int ArestasInvisiveis =>
            (_arestas[0] ? 0 : 1) | (_arestas[1] ? 0 : 2) | (_arestas[2] ? 0 : 4) | (_arestas[3] ? 0 : 8);

        public Point3d GetVertexAt(short vertexIndex)
        {
            if (vertexIndex < 0 || vertexIndex > 3)
                throw CadErro.Status("eInvalidIndex", "A face has vertices 0..3.");
            return _vertices[vertexIndex];
        }

        internal override IEnumerable<Point3d> ExtentPoints() => _vertices;

        internal override void TransformGeometry(Matrix3d m)
        {
            for (int i = 0; i < 4; i++) _vertices[i] = _vertices[i].TransformBy(m);
        }

        internal override void CopyMutableState()
        {
            base.CopyMutableState();
            _vertices = (Point3d[])_vertices.Clone();
        }
    }

    // Filled 2D quadrilateral.
    public partial class Solid : Entity
    {
        private Point3d[] _pontos;

        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4)
        {
            _pontos = new[] { pointer1, pointer2, pointer3, pointer4 };
        }

        internal override IEnumerable<Point3d> ExtentPoints() => _pontos;

        internal override void TransformGeometry(Matrix3d m)
        {
            for (int i = 0; i < 4; i++) _pontos[i] = _pontos[i].TransformBy(m);
        }

        internal override void CopyMutableState()
        {
            base.CopyMutableState();
            _pontos = (Point3d[])_pontos.Clone();
        }
    }

    // A planar area bounded by one closed loop (kept as its outline points).
    public partial class Region : Entity
    {
        private List<Point3d> _contorno;

        private Region(List<Point3d> contorno, Vector3d normal)
        {
            _contorno = contorno;
            Normal = normal;
        }

        internal Vector3d Normal { get; private set; }
        internal IReadOnlyList<Point3d> Contorno => _contorno;

        // One region per closed curve (closed polylines, circles, closed 3D polylines); open curves make none.
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            if (curveSegments == null) throw new ArgumentNullException(nameof(curveSegments));
            var regioes = new DBObjectCollection();
            foreach (DBObject o in curveSegments)
            {
                // Each curve here must close on its own to give a region, and lines, arcs or other
                // open pieces give nothing. AutoCAD instead joins segments that meet end to end
                // into loops, so several lines can bound one region.
                switch (o)
                {
                    case Polyline pl when pl.Closed && pl.NumberOfVertices >= 3:
                        regioes.Add(new Region(pl.Contorno(), pl.Normal));
                        break;
                    case Circle c:
                        // The circle becomes a ring of sampled points, so its extents and any
                        // extrusion follow that polygon rather than an exact circle as in AutoCAD.
                        regioes.Add(new Region(new List<Point3d>(Geo.ArcPoints(c.Center, c.Normal, c.Radius, 0, 2 * Math.PI)), c.Normal));
                        break;
                    case Polyline3d p3 when p3.Closed && p3.Vertices.Count >= 3:
                        var pts = new List<Point3d>(p3.Vertices);
                        Vector3d n = (pts[1] - pts[0]).CrossProduct(pts[2] - pts[0]);
                        regioes.Add(new Region(pts, n.Length == 0 ? Vector3d.ZAxis : n.GetNormal()));
                        break;
                }
            }
            if (regioes.Count == 0)
                throw CadErro.Status("eNotApplicable", "No closed loop among the curves.");
            return regioes;
        }

        internal override IEnumerable<Point3d> ExtentPoints() => _contorno;

        internal override void TransformGeometry(Matrix3d m)
        {
            for (int i = 0; i < _contorno.Count; i++) _contorno[i] = _contorno[i].TransformBy(m);
            Normal = m.Transform(Normal).GetNormal();
        }

        internal override void CopyMutableState()
        {
            base.CopyMutableState();
            _contorno = new List<Point3d>(_contorno);
        }
    }

    // A 3D solid: a sphere or an extruded region, kept as the points that bound it.
    public partial class Solid3d : Entity
    {
        private List<Point3d> _pontos = new List<Point3d>();
        private Point3d _centroEsfera;
        private double _raioEsfera;

        public Solid3d() { }

        public void CreateSphere(double radius)
        {
            if (radius <= 0) throw CadErro.Status("eInvalidInput", "A sphere needs a positive radius.");
            _pontos.Clear();
            _centroEsfera = Point3d.Origin;
            _raioEsfera = radius;
        }

        // Extrudes along the region's normal; a taper angle narrows the top towards the centre.
        public void Extrude(Region region, double height, double taperAngle)
        {
            if (region == null) throw new ArgumentNullException(nameof(region));
            if (height == 0) throw CadErro.Status("eInvalidInput", "The extrusion height cannot be zero.");
            _raioEsfera = 0;
            _pontos.Clear();
            IReadOnlyList<Point3d> base_ = region.Contorno;
            double cx = 0, cy = 0, cz = 0;
            foreach (Point3d p in base_) { cx += p.X; cy += p.Y; cz += p.Z; }
            var centro = new Point3d(cx / base_.Count, cy / base_.Count, cz / base_.Count);
            Vector3d desloc = region.Normal * height;
            double recuo = Math.Abs(height) * Math.Tan(taperAngle);
            foreach (Point3d p in base_)
            {
                _pontos.Add(p);
                Vector3d r = p - centro;
                double l = r.Length;
                double k = l == 0 ? 1 : Math.Max(0, (l - recuo) / l);
                _pontos.Add(centro + r * k + desloc);
            }
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            if (_raioEsfera > 0)
            {
                yield return _centroEsfera - new Vector3d(_raioEsfera, _raioEsfera, _raioEsfera);
                yield return _centroEsfera + new Vector3d(_raioEsfera, _raioEsfera, _raioEsfera);
            }
            foreach (Point3d p in _pontos) yield return p;
        }

        internal override void TransformGeometry(Matrix3d m)
        {
            _centroEsfera = _centroEsfera.TransformBy(m);
            _raioEsfera *= m.UniformScale;
            for (int i = 0; i < _pontos.Count; i++) _pontos[i] = _pontos[i].TransformBy(m);
        }

        internal override void CopyMutableState()
        {
            base.CopyMutableState();
            _pontos = new List<Point3d>(_pontos);
        }
    }
}
