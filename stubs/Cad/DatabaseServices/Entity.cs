// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.DatabaseServices).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Something drawn: layer, colour, linetype, material and its geometry. Nothing is rendered here.
    public abstract partial class Entity : DBObject
    {
        private string _material = "ByLayer";
        private ObjectId _materialId;

        public string Layer
        {
            get => _layer;
            set
            {
                if (string.IsNullOrEmpty(value)) throw CadErro.Status("eInvalidInput", "A layer name cannot be empty.");
                if (_database != null && !(_database.LayerTableId.Resolve() is LayerTable lt && lt.Has(value)))
                    throw CadErro.Status("eKeyNotFound", "No layer named '" + value + "'.");
                _layer = value;
            }
        }
        private string _layer = "0";

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        // 0 by block, 256 by layer, 1..255 palette; a true colour reads as its nearest palette index.
        public int ColorIndex
        {
            get => Color.ColorMethod == ColorMethod.ByColor ? IndiceMaisProximo(Color.ColorValue) : Color.ColorIndex;
            set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value);
        }

        public LineWeight LineWeight { internal get; set; } = LineWeight.ByLayer;

        public string Linetype
        {
            internal get => _linetype;
            set
            {
                if (_database != null && !(_database.LinetypeTableId.Resolve() is LinetypeTable t && t.Has(value)))
                    throw CadErro.Status("eKeyNotFound", "No linetype named '" + value + "'.");
                _linetype = value;
            }
        }
        private string _linetype = "ByLayer";

        public double LinetypeScale { internal get; set; } = 1.0;

        // Material by name; in a drawing the name must be in its material dictionary.
        public string Material
        {
            get => _material;
            set
            {
                if (string.IsNullOrEmpty(value)) throw CadErro.Status("eInvalidInput", "A material name cannot be empty.");
                ObjectId id = ObjectId.Null;
                if (_database != null)
                {
                    var dic = _database.MaterialDictionaryId.Resolve() as DBDictionary;
                    if (dic == null || !dic.Contains(value))
                        throw CadErro.Status("eKeyNotFound", "No material named '" + value + "'.");
                    id = dic.GetAt(value);
                }
                _material = value;
                _materialId = id;
            }
        }

        public ObjectId MaterialId
        {
            internal get => _materialId;
            set
            {
                if (!(value.Resolve() is Material m) || m.IsErased)
                    throw CadErro.Status("eInvalidInput", "MaterialId must name a material.");
                _materialId = value;
                _material = m.Name;
            }
        }

        public Transparency Transparency { internal get; set; } = new Transparency(255);

        public bool Visible { internal get; set; } = true;

        public Extents3d GeometricExtents
        {
            get
            {
                var ext = new Extents3d();
                bool algum = false;
                foreach (Point3d p in ExtentPoints())
                {
                    if (!algum) { ext = new Extents3d(p, p); algum = true; }
                    else ext.AddPoint(p);
                }
                if (!algum) throw CadErro.Status("eInvalidExtents", GetType().Name + " has no geometry.");
                return ext;
            }
        }

        // Points whose box is the entity's extents.
        internal abstract IEnumerable<Point3d> ExtentPoints();

        public void TransformBy(Matrix3d transform)
        {
            _openedBy?.BeforeChange(this);
            TransformGeometry(transform);
        }

        internal abstract void TransformGeometry(Matrix3d transform);

        // Takes the drawing's current layer and the by-layer defaults.
        public void SetDatabaseDefaults() => SetDatabaseDefaults(_database ?? Database.Working!);

        public void SetDatabaseDefaults(Database sourceDatabase)
        {
            // These fixed by-layer values replace whatever the entity had. Only the layer is read
            // from the drawing. AutoCAD instead takes colour, linetype, linetype scale,
            // lineweight, material and others from the drawing's current settings.
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            _linetype = "ByLayer";
            LinetypeScale = 1.0;
            LineWeight = LineWeight.ByLayer;
            _material = "ByLayer";
            _materialId = ObjectId.Null;
            Visible = true;
            _layer = sourceDatabase?.Clayer.Resolve() is LayerTableRecord r ? r.Name : "0";
        }

        // Used where a file or another drawing brings names the tables have just received.
        internal void DefinirCamadaSemVerificar(string camada) => _layer = camada;
        internal void DefinirLinetypeSemVerificar(string linetype) => _linetype = linetype;
        internal void DefinirMaterialSemVerificar(string nome, ObjectId id)
        {
            _material = nome;
            _materialId = id;
        }

        private static int IndiceMaisProximo(System.Drawing.Color c)
        {
            int melhor = 7;
            double dist = double.MaxValue;
            for (short i = 1; i < 256; i++)
            {
                System.Drawing.Color p = Color.FromColorIndex(ColorMethod.ByAci, i).ColorValue;
                double d = Math.Pow(p.R - c.R, 2) + Math.Pow(p.G - c.G, 2) + Math.Pow(p.B - c.B, 2);
                if (d < dist) { dist = d; melhor = i; }
            }
            return melhor;
        }
    }

    public abstract partial class Curve : Entity
    {
    }

    public partial struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = new Point3d(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Min(min.Z, max.Z));
            MaxPoint = new Point3d(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z));
        }

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddExtents(Extents3d src)
        {
            AddPoint(src.MinPoint);
            AddPoint(src.MaxPoint);
        }

        internal void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }
}
