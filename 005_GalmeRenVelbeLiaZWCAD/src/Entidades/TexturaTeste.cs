/*
 * Builds planar texture mappers from three corner points and a mode, then creates a named
 * two-sided material in the drawing's material dictionary whose diffuse map, and optionally
 * opacity map, read image files through that mapper. MapperPorModo's result is meant to be passed
 * to CriarMaterialTexturado, which must run inside the caller's open transaction, and the caller
 * commits. MaterialMap objects are built by reflection in ConstruirMap, which fills constructor
 * arguments by parameter type. EnumVal resolves enum members by name, falling back to the first
 * value when no name matches.
 */
using System;
using System.Linq;
using System.Reflection;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.GraphicsInterface;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    public static class TexturaTeste
    {
        /// <summary>
        /// Monta o mapper planar conforme o modo:
        ///   modo 0 = IDENTIDADE
        ///   modo 1 = TOPO: sistema do mundo alinhado ao plano (p0, p1-p0, p3-p0)
        ///   modo 2 = TOPO INVERTIDO: plano (p0, p1-p0, p3-p0) alinhado ao sistema do mundo
        ///   modo 3 = MUNDO: identidade com auto-transform "Model"
        /// </summary>
        public static Mapper MapperPorModo(Point3d p0, Point3d p1, Point3d p3, int modo)
        {
            // U and V are the plane's edges from p0, and the normal is their cross product; for
            // p0=(0,0,0), p1=(10,0,0), p3=(0,5,0) that gives (0,0,50), normalized to (0,0,1).
            Vector3d eixoU = p1 - p0;
            Vector3d eixoV = p3 - p0;
            Vector3d normal = eixoU.CrossProduct(eixoV);
            // Parallel or zero-length edges give a near-zero cross product, so Z is used instead
            // of normalizing a zero vector.
            normal = normal.Length < 1e-9 ? Vector3d.ZAxis : normal.GetNormal();

            // Clamp is tried first, then Crop, then Tile, and V uses the same tiling as U.
            Tiling tileU = (Tiling)EnumVal(typeof(Tiling), "Clamp", "Crop", "Tile");
            Tiling tileV = tileU;
            AutoTransform auto = (AutoTransform)EnumVal(typeof(AutoTransform), "None");
            Matrix3d transf = Matrix3d.Identity;

            switch (modo)
            {
                // Mode 1 maps the world origin and X, Y, Z onto p0, U, V and the normal.
                case 1:
                    transf = Matrix3d.AlignCoordinateSystem(
                        Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                        p0, eixoU, eixoV, normal);
                    break;
                // Mode 2 is the reverse mapping, taking the plane's frame at p0 back onto the
                // world axes.
                case 2:
                    transf = Matrix3d.AlignCoordinateSystem(
                        p0, eixoU, eixoV, normal,
                        Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
                    break;
                case 3:
                    transf = Matrix3d.Identity;
                    auto = (AutoTransform)EnumVal(typeof(AutoTransform), "Model", "None");
                    break;
                // Any mode other than 1 to 3, negatives included, gives the identity.
                default:
                    transf = Matrix3d.Identity; // modo 0 = identidade
                    break;
            }

            return new Mapper(Projection.Planar, tileU, tileV, auto, transf);
        }

        /// <summary>
        /// Returns the material name, or null when the diffuse map can't be built, with diag set to
        /// "FALHA MaterialMap"; diag is empty otherwise. An existing name is returned at once,
        /// leaving that material unchanged and ignoring the files and mapper.
        /// </summary>
        public static string CriarMaterialTexturado(
            Database db, Transaction tr, string nome,
            string difuso, string opacidade,
            Mapper mapper, out string diag)
        {
            diag = "";
            DBDictionary matDict = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);
            if (matDict.Contains(nome)) return nome;

            Material mat = new Material { Name = nome };

            MaterialMap mapDif = ConstruirMap(
                new ImageFileTexture { SourceFileName = difuso }, difuso, mapper);
            if (mapDif == null) { diag = "FALHA MaterialMap"; return null; }

            mat.Diffuse = new MaterialDiffuseComponent(
                new MaterialColor(Method.Override, 1.0, new ZwSoft.ZwCAD.Colors.EntityColor(255, 255, 255)),
                mapDif);

            // The opacity map is added only for a non-empty path to an existing file; if its map
            // can't be built, the material is still created without opacity.
            if (!string.IsNullOrEmpty(opacidade) && System.IO.File.Exists(opacidade))
            {
                MaterialMap mapOp = ConstruirMap(
                    new ImageFileTexture { SourceFileName = opacidade }, opacidade, mapper);
                if (mapOp != null)
                    mat.Opacity = new MaterialOpacityComponent(1.0, mapOp);
            }

            mat.TwoSided = true;
            mat.SelfIllumination = 0.0;

            // The new material is registered with the transaction after being stored, so it is
            // written only when the caller commits.
            matDict.SetAt(nome, mat);
            tr.AddNewlyCreatedDBObject(mat, true);
            return nome;
        }

        // Menor ctor com algum parâmetro MaterialTexture; usa mapper real + tex + path real.
        internal static MaterialMap ConstruirMap(MaterialTexture tex, string arquivo, Mapper mapper)
        {
            // Keeps the constructor with the fewest parameters among those taking a
            // MaterialTexture; on a tie the first one found stays, because the comparison is
            // strict.
            var todos = typeof(MaterialMap).GetConstructors();
            ConstructorInfo ctor = null;
            foreach (var c in todos)
            {
                var parms = c.GetParameters();
                if (!parms.Any(p => typeof(MaterialTexture).IsAssignableFrom(p.ParameterType))) continue;
                if (ctor == null || parms.Length < ctor.GetParameters().Length) ctor = c;
            }
            if (ctor == null) return null;

            // Arguments are filled by type, with Mapper checked before MaterialTexture: numbers
            // get 1.0, strings the file path, enums File or else Scene, other value types their
            // default, and other reference types null.
            var args = ctor.GetParameters().Select(p =>
            {
                Type t = p.ParameterType;
                if (typeof(Mapper).IsAssignableFrom(t)) return (object)mapper;
                if (typeof(MaterialTexture).IsAssignableFrom(t)) return (object)tex;
                if (t == typeof(double)) return (object)1.0;
                if (t == typeof(float)) return (object)1.0f;
                if (t == typeof(string)) return (object)arquivo;
                if (t.IsEnum) return EnumVal(t, "File", "Scene");
                if (t.IsValueType) return Activator.CreateInstance(t);
                return null;
            }).ToArray();

            // Any failure inside the constructor yields null, which CriarMaterialTexturado reports
            // as a failed map.
            try { return (MaterialMap)ctor.Invoke(args); }
            catch { return null; }
        }

        /// <summary>
        /// Names are matched in the order given, ignoring case; if none matches, the first element
        /// of Enum.GetValues is returned.
        /// </summary>
        private static object EnumVal(Type t, params string[] nomes)
        {
            foreach (string n in nomes)
                if (Enum.GetNames(t).Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)))
                    return Enum.Parse(t, n, true);
            return Enum.GetValues(t).GetValue(0);
        }
    }
}
