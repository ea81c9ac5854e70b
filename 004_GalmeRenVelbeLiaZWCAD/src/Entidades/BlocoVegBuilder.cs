/*
 * Builds a DWG holding one SubDMesh per colour group of a ConversorVegetacao.Modelo, scaled so the
 * model reaches the height porteM. It can also save a PNG thumbnail produced by
 * ConversorVegetacao.Miniatura.
 */
using System.IO;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Constrói o DWG do bloco (um SubDMesh por grupo de cor do modelo, escalado para a
/// altura `porteM`) + PNG de miniatura.
/// </summary>
public static class BlocoVegBuilder
{
    public static void Construir(ConversorVegetacao.Modelo m, double porteM, string dwgDestino, string pngThumbDestino)
    {
        // Uniform scale factor: a model 10 tall with porteM 5 gives 0.5; a near-zero height keeps
        // scale 1.
        double esc = m.AlturaModelo > 1e-9 ? porteM / m.AlturaModelo : 1.0;
        Directory.CreateDirectory(Path.GetDirectoryName(dwgDestino)!);

        using (var db = new Database(true, true))
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                foreach (var g in m.Grupos)
                {
                    // Groups with no faces are skipped, so no empty mesh is created.
                    if (g.F.Count == 0) continue;
                    var verts = new Point3dCollection();
                    foreach (var vv in g.V) verts.Add(new Point3d(vv[0] * esc, vv[1] * esc, vv[2] * esc));
                    var indices = new Int32Collection();
                    foreach (var f in g.F)
                    {
                        // Each face is written as 3 followed by three indices, so only the first
                        // three entries of each face are used.
                        indices.Add(3);
                        indices.Add(f[0]); indices.Add(f[1]); indices.Add(f[2]);
                    }
                    var sm = new SubDMesh();
                    sm.SetSubDMesh(verts, indices, 0);
                    sm.Color = Color.FromRgb((byte)Clamp(g.R), (byte)Clamp(g.G), (byte)Clamp(g.B));
                    ms.AppendEntity(sm);
                    tr.AddNewlyCreatedDBObject(sm, true);
                }
                // The transaction is committed before SaveAs so the meshes are in the saved file.
                tr.Commit();
            }
            db.SaveAs(dwgDestino, DwgVersion.Current);
        }

        // The thumbnail is optional; a null or empty path skips it.
        if (!string.IsNullOrEmpty(pngThumbDestino))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pngThumbDestino)!);
            using var png = ConversorVegetacao.Miniatura(m, 256, 35.0);
            png.Save(pngThumbDestino, System.Drawing.Imaging.ImageFormat.Png);
        }
    }

    private static int Clamp(int v) => v < 0 ? 0 : (v > 255 ? 255 : v);
}
