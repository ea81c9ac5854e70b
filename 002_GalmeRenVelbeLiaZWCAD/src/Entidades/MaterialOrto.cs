using System;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.GraphicsInterface;
using BdsPoint2d = Teigha.Geometry.Point2d;
using BdsPoint3d = Teigha.Geometry.Point3d;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Aplica a ORTO (ou outra imagem georreferenciada) como MATERIAL com textura planar.
/// A imagem é assentada no desenho pela bbox convertida com a georef.
/// </summary>
public static class MaterialOrto
{
    /// <summary>Cria (ou recria) o material e devolve o ObjectId.</summary>
    public static ObjectId Criar(string nome, string caminhoImagem, Bbox bbox, GeorefTransform georef,
                                 bool inverterV = true, bool inverso = false)
    {
        var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        var bd = doc.Database;
        using (doc.LockDocument())
        using (var tr = bd.TransactionManager.StartTransaction())
        {
            var mats = (DBDictionary)tr.GetObject(bd.MaterialDictionaryId, OpenMode.ForWrite);
            // An existing material is updated in place with the new image and mapping, so
            // entities already pointing at it pick up the new texture.
            Material velho = null;
            if (mats.Contains(nome))                        // reaproveita o existente
                velho = (Material)tr.GetObject(mats.GetAt(nome), OpenMode.ForWrite);
            var mat = velho ?? new Material { Name = nome };
            var textura = new ImageFileTexture { SourceFileName = caminhoImagem };
            var mapper = new Mapper(Projection.Planar,
                                    Tiling.Clamp, Tiling.Clamp,
                                    AutoTransform.None,
                                    MatrizDeMapeamento(bbox, georef, inverterV, inverso));
            var mapa = new MaterialMap(Source.File, caminhoImagem, textura, 1.0, mapper);
            // White diffuse tint at full weight leaves the texture colours unchanged.
            var brilho = new Teigha.Colors.EntityColor(255, 255, 255);   // mapa inteiro claro
            mat.Diffuse = new MaterialDiffuseComponent(
                new MaterialColor(Method.Override, 1.0, brilho), mapa);
            mat.Reflectivity = 0.0;
            mat.SelfIllumination = 0.0;
            mat.TwoSided = true;
            var id = velho?.ObjectId ?? mats.SetAt(nome, mat);
            if (velho == null) tr.AddNewlyCreatedDBObject(mat, true);
            tr.Commit();
            return id;
        }
    }

    /// <summary>Matriz de mapeamento planar (do desenho para UV [0,1] da imagem).
    /// U = (X - minX) / largura; V = (Y - minY) / altura, ou invertido
    /// (maxY - Y) / altura quando inverterV.</summary>
    private static Matrix3d MatrizDeMapeamento(Bbox bbox, GeorefTransform georef, bool inverterV, bool inverso)
    {
        // cantos da bbox convertidos para o desenho
        var (xMin, yMin, zMin) = georef.MundoParaDesenho(bbox.MinX, bbox.MinY, 0.0);
        var (xMax, yMax, zMax) = georef.MundoParaDesenho(bbox.MaxX, bbox.MaxY, 0.0);
        // Min/max after conversion keep the box ordered even if the georef flips an axis.
        double x0 = Math.Min(xMin, xMax), x1 = Math.Max(xMin, xMax);
        double y0 = Math.Min(yMin, yMax), y1 = Math.Max(yMin, yMax);
        // Width and height are floored at 1e-9 so a degenerate box never divides by zero.
        double larg = Math.Max(1e-9, x1 - x0), alt = Math.Max(1e-9, y1 - y0);

        double a = 1.0 / larg;
        double e = (inverterV ? -1.0 : 1.0) / alt;
        double c = -x0 / larg;
        // With inverterV, V = (y1 - Y) / alt: Y = y1 gives 0 and Y = y0 gives 1; otherwise V = (Y
        // - y0) / alt.
        double f = inverterV ? (y1 / alt) : (-y0 / alt);

        if (inverso)
        {
            // inversa de cada eixo (UV → desenho)
            double aa = 1.0 / a, ee = 1.0 / e;
            return new Matrix3d(new double[]
            { aa, 0, 0, -c * aa, 0, ee, 0, -f * ee, 0, 0, 1, 0, 0, 0, 0, 1 });
        }
        return new Matrix3d(new double[]
        { a, 0, 0, c, 0, e, 0, f, 0, 0, 1, 0, 0, 0, 0, 1 });
    }

    /// <summary>Aplica o material a todas as entidades das camadas com o prefixo informado.
    /// O material da entidade prevalece sobre o ByLayer.</summary>
    public static int AplicarNaCamada(string camada, string nomeMaterial)
    {
        var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        var bd = doc.Database;
        int n = 0;
        using (doc.LockDocument())
        using (var tr = bd.TransactionManager.StartTransaction())
        {
            var btr = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(bd), OpenMode.ForRead);
            foreach (ObjectId id in btr)
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null || !ent.Layer.StartsWith(camada, StringComparison.OrdinalIgnoreCase)) continue;
                // Opening for write only for matching layers avoids upgrading every model-space
                // entity.
                try { ent.UpgradeOpen(); ent.Material = nomeMaterial; n++; } catch { }
            }
            tr.Commit();
        }
        VistaHelper.Regen(doc.Editor);
        // Cycling through 2D and back to Realistic forces the new texture to be rendered.
        doc.SendStringToExecute("._SHADEMODE\n_2\n", true, false, true);
        doc.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);   // volta ao realista: re-renderiza
        return n;
    }
}
