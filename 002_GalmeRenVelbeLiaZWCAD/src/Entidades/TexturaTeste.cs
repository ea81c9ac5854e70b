/*
 * Builds a textured material in the drawing's material dictionary. MapperPorModo makes a planar
 * Mapper whose matrix relates the world axes to a quad given by three corners, chosen by a mode
 * number. CriarMaterialTexturado then builds a diffuse image map, and an optional opacity map,
 * through ConstruirMap using that mapper. It stores the material under the given name inside the
 * caller's transaction. Constructors and enum members are found by reflection: ConstruirMap picks
 * a MaterialMap constructor at runtime, and EnumVal takes the first listed enum name that exists.
 */
using System;
using System.Linq;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.GraphicsInterface;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    // Teste isolado: material TEXTURIZADO no BrxMgd. Enums e construtores
    // resolvidos por reflexão.
    public static class TexturaTeste
    {
        // Mapper por modo de projeção:
        // 1=Quadrilateral(padrão), 2=Fluxo do objeto, 3=Tamanho do objeto.
        // Testa as duas direções da matriz-base (AlignCoordinateSystem).
        public static Mapper MapperPorModo(Point3d p0, Point3d p1, Point3d p3, int modo)
        {
            // For p0=(0,0,0), p1=(2,0,0) and p3=(0,1,0): e1=(2,0,0), e2=(0,1,0), and the cross
            // product is (0,0,2), which is normalized to (0,0,1).
            var e1 = p1 - p0;                 // aresta ao longo do objeto (u)
            var e2 = p3 - p0;                 // aresta perpendicular (v)
            var n = e1.CrossProduct(e2);
            // Parallel or zero-length edges give a near-zero cross product, so the Z axis is used
            // and AlignCoordinateSystem never gets a zero normal.
            n = n.Length < 1e-9 ? Vector3d.ZAxis : n.GetNormal();

            // Ladrilhamento: o primeiro nome existente no enum Tiling
            Tiling tile = (Tiling)EnumVal(typeof(Tiling), "Clamp", "Crop", "Tile");

            Matrix3d m;
            AutoTransform basear;
            switch (modo)
            {
                case 1: // Quadrilateral (padrão)
                    // Maps the world origin and X/Y/Z onto p0, e1, e2 and n. Because e1 and e2 are
                    // not normalized, their lengths carry into the matrix.
                    m = Matrix3d.AlignCoordinateSystem(
                            Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                            p0, e1, e2, n);
                    basear = (AutoTransform)EnumVal(typeof(AutoTransform), "None");
                    break;
                case 2: // Fluxo do objeto (direção invertida)
                    // Swaps the source and target frames of mode 1, giving the reverse mapping.
                    m = Matrix3d.AlignCoordinateSystem(
                            p0, e1, e2, n,
                            Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
                    basear = (AutoTransform)EnumVal(typeof(AutoTransform), "None");
                    break;
                case 3: // Tamanho do objeto: sem matriz, ajuste pelo modelo
                    // No matrix; AutoTransform "Model" is used if the enum has it, otherwise
                    // "None".
                    m = Matrix3d.Identity;
                    basear = (AutoTransform)EnumVal(typeof(AutoTransform), "Model", "None");
                    break;
                default:
                    m = Matrix3d.Identity;
                    basear = (AutoTransform)EnumVal(typeof(AutoTransform), "None");
                    break;
            }
            // The same tiling value is passed for both the u and the v direction.
            return new Mapper(Projection.Planar, tile, tile, basear, m);
        }

        /// <summary>
        /// Returns the material name on success, or null with diag set. The caller's transaction
        /// must be committed for the material to persist.
        /// </summary>
        public static string CriarMaterialTexturado(Database db, Transaction tr, string nome,
                                                    string difuso, string opacidade, Mapper mapper,
                                                    out string diag)
        {
            diag = "";
            var dict = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);
            // An existing name is returned unchanged; the new textures and mapper are not applied
            // to it.
            if (dict.Contains(nome)) return nome;

            var mat = new Material { Name = nome };
            var mapDif = ConstruirMap(new ImageFileTexture { SourceFileName = difuso }, difuso, mapper);
            // Nothing is added to the dictionary when the diffuse map cannot be built.
            if (mapDif == null) { diag = "FALHA MaterialMap"; return null; }

            mat.Diffuse = new MaterialDiffuseComponent(
                new MaterialColor(Method.Override, 1.0, new EntityColor(255, 255, 255)),
                mapDif);

            // The opacity map is added only if its file exists; the diffuse path is not checked.
            if (!string.IsNullOrEmpty(opacidade) && System.IO.File.Exists(opacidade))
            {
                var mapOp = ConstruirMap(new ImageFileTexture { SourceFileName = opacidade }, opacidade, mapper);
                // A failed opacity map is skipped, and the material is still created without
                // opacity.
                if (mapOp != null)
                    mat.Opacity = new MaterialOpacityComponent(1.0, mapOp);
            }
            mat.TwoSided = true;
            mat.SelfIllumination = 0.0;

            dict.SetAt(nome, mat);
            // Registers the new object with the transaction after it enters the dictionary, so it
            // is committed or aborted with the transaction.
            tr.AddNewlyCreatedDBObject(mat, true);
            return nome;
        }

        // MaterialMap tem vários ctors — escolhe o menor que recebe textura e
        // resolve cada parâmetro (Mapper/textura/números/enums) dinamicamente.
        internal static MaterialMap ConstruirMap(MaterialTexture tex, string arquivo, Mapper mapper)
        {
            // Among the constructors that take a MaterialTexture, the one with the fewest
            // parameters wins; on a tie, the first one found is kept.
            var ctors = typeof(MaterialMap).GetConstructors();
            System.Reflection.ConstructorInfo melhor = null;
            foreach (var c in ctors)
            {
                var ps = c.GetParameters();
                if (!ps.Any(p => typeof(MaterialTexture).IsAssignableFrom(p.ParameterType)))
                    continue;
                if (melhor == null || ps.Length < melhor.GetParameters().Length)
                    melhor = c;
            }
            if (melhor == null) return null;

            // Each parameter is filled by type. The Mapper check runs before the texture check;
            // string gets the file path; enums get "File", then "Scene", else the first value;
            // other value types get their default; other reference types get null.
            var args = melhor.GetParameters().Select(p =>
            {
                var t = p.ParameterType;
                if (typeof(Mapper).IsAssignableFrom(t)) return (object)mapper;
                if (typeof(MaterialTexture).IsAssignableFrom(t)) return (object)tex;
                if (t == typeof(double)) return (object)1.0;
                if (t == typeof(float)) return (object)1f;
                if (t == typeof(string)) return (object)arquivo;
                if (t.IsEnum) return EnumVal(t, "File", "Scene");
                if (t.IsValueType) return Activator.CreateInstance(t);
                return null;
            }).ToArray();

            // Any exception from the constructor becomes null, which the caller reports as a
            // failure.
            try { return (MaterialMap)melhor.Invoke(args); }
            catch { return null; }
        }

        /// <summary>
        /// Names are matched case-insensitively in the order given. If none exists, the first entry
        /// of Enum.GetValues is returned.
        /// </summary>
        private static object EnumVal(Type t, params string[] nomes)
        {
            foreach (var n in nomes)
                if (Enum.GetNames(t).Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)))
                    return Enum.Parse(t, n, true);
            return Enum.GetValues(t).GetValue(0);
        }
    }
}
