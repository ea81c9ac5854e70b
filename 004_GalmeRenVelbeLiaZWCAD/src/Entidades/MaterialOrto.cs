using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Material do shade no ZWCAD com a ortofoto como textura.
/// É o que permite drapear a imagem sobre relevo 3D: o shade renderiza faces com
/// material, enquanto a imagem solta (RasterImage) só aparece em planta. Costurando
/// mundo→imagem como mapeamento de coordenadas do material, objetos 3D,
/// superfícies e mesmo NetTopo (display 3D) vestem a ortofoto.
/// </summary>
public static class MaterialOrto
{
    /// <summary>Cria (ou recria) o material com a ortofoto e retorna o ObjectId.</summary>
    public static ObjectId Criar(string nome, string caminhoImagem, Bbox bbox,
        GeorefTransform georef, bool inverterV = true, bool inverso = false)
    {
        // Always acts on the active drawing; with no document open, doc is null and this throws
        // before anything is touched.
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;

        using var lockDoc = doc.LockDocument();
        using Transaction tr = db.TransactionManager.StartTransaction();

        var mats = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);

        // Reaproveita versão antiga do mesmo material, se existir
        Material? velho = null;
        if (mats.Contains(nome))
        {
            // The existing material object is updated in place, so entities already pointing at
            // it pick up the new texture.
            velho = (Material)tr.GetObject(mats.GetAt(nome), OpenMode.ForWrite);
        }

        var material = velho ?? new Material { Name = nome };

        // Textura: ImageFileTexture com a ortofoto
        var textura = new ImageFileTexture { SourceFileName = caminhoImagem };

        // Planar projection with Clamp on both axes: outside the bbox the edge pixels are
        // stretched rather than tiled, so the photo never repeats across the surface.
        var mapper = new Mapper(
            Projection.Planar,
            Tiling.Clamp,
            Tiling.Clamp,
            AutoTransform.None,
            MatrizDeMapeamento(bbox, georef, inverterV, inverso));

        var mapa = new MaterialMap(
            Source.File,
            caminhoImagem,
            textura,
            1.0,
            mapper);

        // White override colour at factor 1.0 leaves the texture colours as they are, without
        // tinting the photo.
        var cor = new EntityColor(255, 255, 255);
        var diffuso = new MaterialDiffuseComponent(new MaterialColor(Method.Override, 1.0, cor), mapa);

        material.Diffuse = diffuso;
        material.Reflectivity = 0.0;
        material.SelfIllumination = 0.0;
        // Two-sided so faces whose normal points away from the view still show the photo.
        material.TwoSided = true;

        ObjectId id = velho?.ObjectId ?? mats.SetAt(nome, material);
        if (velho == null) tr.AddNewlyCreatedDBObject(material, true);
        tr.Commit();
        return id;
    }

    /// <summary>Matriz 4x4 que leva (X,Y,Z) do desenho para coordenadas do material (u,v,0).</summary>
    private static Matrix3d MatrizDeMapeamento(Bbox bbox, GeorefTransform georef,
        bool inverterV, bool inverso)
    {
        // Cantos do bbox no mundo → coordenadas do desenho
        var (sw, nw, _) = georef.MundoParaDesenho(bbox.MinX, bbox.MinY, 0);
        // Feeding the min corner and the max corner separately means the transform may swap or
        // mirror axes; the Min/Max below sort the drawing extents whatever their order.
        var (ne, se2, _) = georef.MundoParaDesenho(bbox.MaxX, bbox.MaxY, 0);

        double minDx = Math.Min(sw, ne), maxDx = Math.Max(sw, ne);
        double minDy = Math.Min(nw, se2), maxDy = Math.Max(nw, se2);

        double largura = maxDx - minDx;
        double altura = maxDy - minDy;

        // u = (Xpdg - minDx) / largura ; v conforme inversão (0 = topo da imagem)
        double escalaU = 1.0 / Math.Max(1e-9, largura);
        // With inverterV, v runs downward: at Y = maxDy, v = 0 (top of the image), at Y = minDy, v
        // = 1. E.g. minDy=0, maxDy=100: escalaV=-0.01, offV=1, so Y=25 gives v=0.75.
        double escalaV = (inverterV ? -1.0 : 1.0) / Math.Max(1e-9, altura);

        // The 1e-9 floor keeps a degenerate bbox (zero width or height) from dividing by zero; the
        // scale just becomes huge.
        double offU = -minDx / Math.Max(1e-9, largura);
        double offV = (inverterV ? maxDy : -minDy) / Math.Max(1e-9, altura);

        // inverso returns the inverse of the direct matrix (u,v → drawing), built from the
        // reciprocal scales and offsets.
        if (inverso)
        {
            // Inverte o mapeamento: u = (minDx - X)/largura, v = (Y - maxDy)/altura
            double escalaUInv = 1.0 / escalaU;
            double escalaVInv = 1.0 / escalaV;
            return new Matrix3d(new double[]
            {
                escalaUInv,  0,           0, -offU * escalaUInv,
                0,           escalaVInv,  0, -offV * escalaVInv,
                0,           0,           1,  0,
                0,           0,           0,  1
            });
        }

        return new Matrix3d(new double[]
        {
            escalaU, 0,      0, offU,
            0,       escalaV, 0, offV,
            0,       0,      1, 0,
            0,       0,      0, 1
        });
    }

    /// <summary>Aplica o material às entidades cuja camada contém (por prefixo)
    /// o nome dado. Retorna quantas entidades foram tocadas. Funciona em display 3D.</summary>
    public static int AplicarNaCamada(string camada, string nomeMaterial)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;
        int tocadas = 0;

        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

            foreach (ObjectId id in ms)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;
                // Prefix match, case-insensitive: "ORTO" also catches "ORTO_2" and "orto-norte".
                if (!ent.Layer.StartsWith(camada, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // Entities on locked layers throw here; they are skipped and not counted.
                    ent.UpgradeOpen();
                    ent.Material = nomeMaterial;
                    tocadas++;
                }
                catch { /* camada sem permissão de escrita */ }
            }
            tr.Commit();
        }

        // The SHADEMODE commands are queued and run only after this method returns, so the count
        // is returned before the display refresh finishes.
        doc.Editor.Regen();
        // Renderiza com materiais: passa para 2D e volta ao realista
        // (sair e entrar no realista força o shader a reconstruir).
        doc.SendStringToExecute("._SHADEMODE\n_2\n", true, false, true);
        doc.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
        return tocadas;
    }
}
