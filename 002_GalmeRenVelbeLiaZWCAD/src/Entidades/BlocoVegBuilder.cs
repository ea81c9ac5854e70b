/*
 * Builds a new drawing database from a vegetation model, adding one SubDMesh to model space for
 * each non-empty face group, colored with that group's RGB, and saves it as a DWG. When a
 * thumbnail path is given, it also saves a PNG rendered by ConversorVegetacao.Miniatura.
 */
using System.IO;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>Gera o .DWG do bloco de árvore/vegetação: cada grupo de faces do modelo vira uma
    /// SUBDMESH com a cor do grupo, escalada para o porte pedido; opcionalmente grava também
    /// uma miniatura PNG.</summary>
    public static class BlocoVegBuilder
    {
        public static void Construir(ConversorVegetacao.Modelo m, double porteM, string dwgDestino, string pngThumbDestino)
        {
            // Scales the model to the requested height: a model 10 tall with porteM 5 gives 0.5,
            // and a height of zero or nearly zero leaves the geometry unscaled.
            double k = m.AlturaModelo > 1e-9 ? porteM / m.AlturaModelo : 1.0;

            Directory.CreateDirectory(Path.GetDirectoryName(dwgDestino));
            using (var db = new Teigha.DatabaseServices.Database(true, true))
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(Teigha.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db), Teigha.DatabaseServices.OpenMode.ForWrite);
                    foreach (var gr in m.Grupos)
                    {
                        if (gr.F.Count == 0) continue;
                        var pts = new Teigha.Geometry.Point3dCollection();
                        foreach (var p in gr.V) pts.Add(new Teigha.Geometry.Point3d(p[0] * k, p[1] * k, p[2] * k));
                        var arr = new Teigha.Geometry.Int32Collection();
                        // Each face goes in as its vertex count 3 followed by three indices, the
                        // layout SetSubDMesh expects. Smoothing level 0 keeps the mesh as given.
                        foreach (var ft in gr.F) { arr.Add(3); arr.Add(ft[0]); arr.Add(ft[1]); arr.Add(ft[2]); }
                        var sub = new Teigha.DatabaseServices.SubDMesh();
                        sub.SetSubDMesh(pts, arr, 0);
                        // Group channels outside 0 to 255 are clipped before the byte cast.
                        sub.Color = Teigha.Colors.Color.FromRgb((byte)Clamp(gr.R), (byte)Clamp(gr.G), (byte)Clamp(gr.B));
                        ms.AppendEntity(sub);
                        tr.AddNewlyCreatedDBObject(sub, true);
                    }
                    tr.Commit();
                }
                db.SaveAs(dwgDestino, Teigha.DatabaseServices.DwgVersion.AC1032);
            }

            if (!string.IsNullOrEmpty(pngThumbDestino))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(pngThumbDestino));
                using (var bmp = ConversorVegetacao.Miniatura(m, 256, 35.0)) bmp.Save(pngThumbDestino, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        private static int Clamp(int v) { return v < 0 ? 0 : (v > 255 ? 255 : v); }
    }
}
