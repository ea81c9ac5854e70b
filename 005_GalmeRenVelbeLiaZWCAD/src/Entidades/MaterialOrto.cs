/*
 * Builds an image-textured material and assigns it to model-space entities of the active drawing,
 * matched by layer prefix. Criar opens the material dictionary and either updates a material of
 * the same name in place or creates a new one. It maps the image onto the drawing with a planar
 * projection, using a matrix from MatrizDeMapeamento that turns a world bbox into drawing
 * coordinates through the georeference. AplicarNaCamada sets the material by name on matching
 * entities, the same name Criar stores it under. Each public method locks the active document and
 * does its work in a single transaction.
 */
using System;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.GraphicsInterface;
using ZwSoft.ZwCAD.Runtime;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>Cria um material com textura de imagem e aplica nas entidades de uma camada.
    /// A textura é mapeada por projeção planar, com uma matriz calculada a partir do bbox convertido
    /// para coordenadas de desenho.</summary>
    public static class MaterialOrto
    {
        /// <summary>Cria (ou recria) o material. Retorna o ObjectId dele para aplicar nas entidades.</summary>
        public static ObjectId Criar(string nome, string caminhoImagem, Bbox bbox,
                                     GeorefTransform georef, bool inverterV = true, bool inverso = false)
        {
            Document doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary mats = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);
                // An existing material with the same name is updated in place, so entities
                // already pointing at it pick up the new texture.
                Material velho = null;
                if (mats.Contains(nome))
                    velho = (Material)tr.GetObject(mats.GetAt(nome), OpenMode.ForWrite);

                Material material = velho ?? new Material { Name = nome };

                ImageFileTexture textura = new ImageFileTexture { SourceFileName = caminhoImagem };

                // The matrix maps drawing coordinates onto the 0..1 texture square, and Clamp
                // tiling on both axes keeps the image from repeating outside the bbox.
                Matrix3d matMapeamento = MatrizDeMapeamento(bbox, georef, inverterV, inverso);
                Mapper mapper = new Mapper(
                    Projection.Planar,
                    Tiling.Clamp,
                    Tiling.Clamp,
                    AutoTransform.None,
                    matMapeamento);

                MaterialMap mapa = new MaterialMap(
                    Source.File,
                    caminhoImagem,
                    textura,
                    1.0,
                    mapper);

                // The map is built with blend factor 1.0 over a pure white base colour, so the
                // image's own colours are what show.
                EntityColor branco = new EntityColor(255, 255, 255);
                material.Diffuse = new MaterialDiffuseComponent(
                    new MaterialColor(Method.Override, 1.0, branco),
                    mapa);
                material.Reflectivity = 0.0;
                material.SelfIllumination = 0.0;
                // Two-sided, so faces seen from below still show the image.
                material.TwoSided = true;

                // An existing material keeps its dictionary entry and id. A new one gets its id
                // from SetAt and must also be registered with the transaction before the commit.
                ObjectId idMat = velho?.ObjectId ?? mats.SetAt(nome, material);
                if (velho == null) tr.AddNewlyCreatedDBObject(material, true);
                tr.Commit();
                return idMat;
            }
        }

        /// <summary>
        /// Converts two opposite bbox corners to drawing coordinates and re-sorts them with
        /// Min/Max, so an axis flipped by the georeference still gives a positive size. Example: x
        /// from 100 to 300 gives larg 200, scaleX 0.005 and offsetX -0.5, so x=100 maps to 0 and
        /// x=300 maps to 1. With inverterV and y from 50 to 150, scaleY is -0.01 and offsetY is
        /// 1.5, so y=150 maps to 0 and y=50 maps to 1.
        /// </summary>
        private static Matrix3d MatrizDeMapeamento(Bbox bbox, GeorefTransform georef, bool inverterV, bool inverso)
        {
            var topoLeft = georef.MundoParaDesenho(bbox.MinX, bbox.MinY, 0.0);
            double cornoEsq = topoLeft.Item1;
            double cornoInferior = topoLeft.Item2;

            var topoRight = georef.MundoParaDesenho(bbox.MaxX, bbox.MaxY, 0.0);
            double cornoDir = topoRight.Item1;
            double cornoSuperior = topoRight.Item2;

            double xMin = Math.Min(cornoEsq, cornoDir);
            double xMax = Math.Max(cornoEsq, cornoDir);
            double yMin = Math.Min(cornoInferior, cornoSuperior);
            double yMax = Math.Max(cornoInferior, cornoSuperior);

            // The 1e-9 floor keeps a zero-size bbox from dividing by zero; the scale then becomes
            // 1e9.
            double larg = Math.Max(1e-9, xMax - xMin);
            double alt = Math.Max(1e-9, yMax - yMin);

            double scaleX = 1.0 / larg;
            double scaleY = (inverterV ? -1.0 : 1.0) / alt;
            double offsetX = -xMin / larg;
            double offsetY = inverterV ? (yMax / alt) : (-yMin / alt);

            // Returns the inverse mapping, from texture space back to drawing space. Continuing
            // the example, scaleX2 is 200 and offsetXinv is 100, so u=0 maps to 100 and u=1 maps
            // to 300.
            if (inverso)
            {
                double scaleX2 = 1.0 / scaleX;
                double scaleY2 = 1.0 / scaleY;
                double offsetXinv = -offsetX * scaleX2;
                double offsetYinv = -offsetY * scaleY2;

                return new Matrix3d(new[]
                {
                    scaleX2, 0.0, 0.0, offsetXinv,
                    0.0, scaleY2, 0.0, offsetYinv,
                    0.0, 0.0, 1.0, 0.0,
                    0.0, 0.0, 0.0, 1.0
                });
            }

            // The matrix is row-major with the translation in the last column; z passes through
            // unchanged.
            return new Matrix3d(new[]
            {
                scaleX, 0.0, 0.0, offsetX,
                0.0, scaleY, 0.0, offsetY,
                0.0, 0.0, 1.0, 0.0,
                0.0, 0.0, 0.0, 1.0
            });
        }

        /// <summary>Aplica um material às entidades do espaço do modelo cuja camada começa com o prefixo
        /// informado (comparação sem diferenciar maiúsculas).</summary>
        public static int AplicarNaCamada(string camada, string nomeMaterial)
        {
            Document doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            int cont = 0;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Only model space is scanned.
                foreach (ObjectId id in ms)
                {
                    // Objects that are not entities come back null from the cast and are skipped.
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    // Example: the prefix "orto" also matches layers "ORTO_01" and "Ortofoto".
                    if (!ent.Layer.StartsWith(camada, StringComparison.OrdinalIgnoreCase)) continue;
                    // An exception on one entity skips it without counting it, and the loop goes
                    // on, so the return value counts only entities that actually took the
                    // material.
                    try
                    {
                        ent.UpgradeOpen();
                        ent.Material = nomeMaterial;
                        cont++;
                    }
                    catch
                    {
                    }
                }
                // Commits even when no entity matched; the count is then 0.
                tr.Commit();
            }

            doc.Editor.Regen();
            // These commands are queued and run after this method returns. Switching to option 2
            // and then to option R forces the viewport to redraw with the texture.
            doc.SendStringToExecute("._SHADEMODE\n_2\n", true, false, true);
            doc.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
            return cont;
        }
    }
}
