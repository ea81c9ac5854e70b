using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

// Escolhe por reflection os valores de Tiling/AutoTransform disponíveis nesta build
// e cria um Material com textura.
public static class TexturaTeste
{
    /// <summary>
    /// Builds a planar mapper from three corners of a quad: p0 is the origin, p1 gives the u
    /// direction and p3 the v direction. Modes 1 and 2 align in opposite directions, mode 3 asks
    /// for model auto-transform, anything else uses identity.
    /// </summary>
    public static Mapper MapperPorModo(Point3d p0, Point3d p1, Point3d p3, int modo)
    {
        // u = p0→p1, v = p0→p3
        Vector3d u = p1 - p0, v = p3 - p0;
        Vector3d n = u.CrossProduct(v);                       // normal do quadrilátero
        // Collinear or coincident corners give a near-zero cross product, so the Z axis is used
        // instead of normalising a zero vector.
        n = n.Length < 1e-9 ? Vector3d.ZAxis : n.GetNormal();

        // The first listed name that exists in this build's enum wins; if none exists, the enum's
        // first value is used.
        var clamp  = (Tiling)EnumVal(typeof(Tiling), "Clamp", "Crop", "Tile");
        var auto   = (AutoTransform)EnumVal(typeof(AutoTransform), "None");
        var projeto = Projection.Planar;

        Matrix3d local;
        switch (modo)
        {
            case 1:
                // VETORES NO MODELO, ORIGEM NA FACE.
                local = Matrix3d.AlignCoordinateSystem(
                    Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                    p0, u, v, n);
                break;

            case 2:
                // VETORES NA FACE.
                local = Matrix3d.AlignCoordinateSystem(
                    p0, u, v, n,
                    Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
                break;

            case 3:
                // Matriz identidade, com transformação automática pelo modelo
                local = Matrix3d.Identity;
                // Falls back to "None" when this build has no "Model" value.
                auto = (AutoTransform)EnumVal(typeof(AutoTransform), "Model", "None");
                break;

            default:                                          // automático: matriz identidade
                local = Matrix3d.Identity;
                break;
        }

        return new Mapper(projeto, clamp, clamp, auto, local);
    }

    // Faz o material difuso = textura. Material e textura ficam no mesmo bloco transacional.
    // Devolve o nome do material criado.
    public static string CriarMaterialTexturado(Database db, Transaction tr,
                                                string nome, string difuso, string opacidade,
                                                Mapper mapper, out string diag)
    {
        diag = "";
        // Opened for write before the existence check, so even the early return needs write access
        // to the dictionary.
        var matDict = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);
        // An existing material with this name is reused as is; its textures and mapper are not
        // updated.
        if (matDict.Contains(nome)) return nome;

        var mat = new Material { Name = nome };

        // Difuso = textura. Fator de cor 1.0, cor base branca.
        var texDif = ConstruirMap(new ImageFileTexture { SourceFileName = difuso }, difuso, mapper);
        if (texDif == null)
        {
            diag = "FALHA MaterialMap";
            // Returns null with diag set, and nothing has been added to the database yet.
            return null;
        }

        mat.Diffuse = new MaterialDiffuseComponent(
            new MaterialColor(Method.Override, 1.0, new Autodesk.AutoCAD.Colors.EntityColor(255, 255, 255)),
            texDif);

        // Opacidade: mapa opcional. Sem o mapa de opacidade o recorte da folhagem
        // não acontece e as copas saem quadradas.
        if (!string.IsNullOrEmpty(opacidade) && File.Exists(opacidade))
        {
            var texOp = ConstruirMap(new ImageFileTexture { SourceFileName = opacidade }, opacidade, mapper);
            // A failed opacity map is skipped silently, so the material is still created with only
            // the diffuse texture.
            if (texOp != null) mat.Opacity = new MaterialOpacityComponent(1.0, texOp);
        }

        // Folha é fina: sem isto uma face some quando a câmera gira.
        mat.TwoSided = true;
        mat.SelfIllumination = 0;     // não puxe pro branco estourado: valor claro da textura aparece da cor natural

        // SetAt must come before AddNewlyCreatedDBObject so the new object is owned by the
        // dictionary when it joins the transaction.
        matDict.SetAt(nome, mat);
        tr.AddNewlyCreatedDBObject(mat, true);
        return nome;
    }

    // ---- auxiliares do reflection ----

    // Cria o MaterialMap escolhendo o construtor pelos tipos dos parâmetros,
    // preenchendo por TIPO em vez de adivinhar a ordem. Preferência: o construtor
    // mais curto que aceite uma textura.
    internal static MaterialMap ConstruirMap(MaterialTexture tex, string arquivo, Mapper mapper)
    {
        // Ties on parameter count keep the first constructor found, so the choice follows the
        // order reflection returns.
        System.Reflection.ConstructorInfo best = null;
        foreach (var c in typeof(MaterialMap).GetConstructors())
        {
            var ps = c.GetParameters();
            bool temTex = ps.Any(p => typeof(MaterialTexture).IsAssignableFrom(p.ParameterType));
            if (!temTex) continue;
            if (best == null || ps.Length < best.GetParameters().Length) best = c;
        }
        if (best == null) return null;

        object[] args = best.GetParameters().Select(p =>
        {
            Type pt = p.ParameterType;
            // Mapper is checked before the other types, so a Mapper parameter never falls through
            // to the value-type default.
            if (typeof(Mapper).IsAssignableFrom(pt)) return mapper;
            if (typeof(MaterialTexture).IsAssignableFrom(pt)) return tex;
            if (pt == typeof(double)) return 1.0;
            if (pt == typeof(float)) return 1f;
            if (pt == typeof(string)) return arquivo;
            // Any enum parameter gets "File" or "Scene" if present, otherwise its first value.
            if (pt.IsEnum) return EnumVal(pt, "File", "Scene");
            // Other structs get their default value, and reference types get null.
            if (pt.IsValueType) return Activator.CreateInstance(pt);
            return null;
        }).ToArray();

        // Any constructor exception becomes null, which callers treat as a failure.
        try { return (MaterialMap)best.Invoke(args); }
        catch { return null; }
    }

    private static object EnumVal(Type t, params string[] nomes)
    {
        foreach (var n in nomes)
            if (Enum.GetNames(t).Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)))
                return Enum.Parse(t, n, true);
        // Enums with no values would throw here.
        return Enum.GetValues(t).GetValue(0);
    }
}
