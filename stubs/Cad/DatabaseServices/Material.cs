// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.DatabaseServices).
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // A render material kept in the drawing's material dictionary; nothing is rendered, its settings are kept.
    public partial class Material : DBObject
    {
        public string Name { internal get; set; } = "";
        public MaterialDiffuseComponent Diffuse { get; set; } =
            new MaterialDiffuseComponent(new MaterialColor(Method.UseDefault, 1.0, new Autodesk.AutoCAD.Colors.EntityColor(255, 255, 255)), new MaterialMap());
        public MaterialSpecularComponent Specular { internal get; set; } = null!;
        public MaterialOpacityComponent Opacity { internal get; set; } = null!;
        public MaterialRefractionComponent Refraction { internal get; set; } = null!;
        public double Luminance { internal get; set; }
        public double Reflectivity { internal get; set; }
        public double SelfIllumination { internal get; set; }
        public double Translucence { internal get; set; }
        public bool TwoSided { internal get; set; } = true;
    }
}
