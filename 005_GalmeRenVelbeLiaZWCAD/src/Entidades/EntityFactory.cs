/*
 * Creates entities in the active ZWCAD drawing from files made elsewhere: a georeferenced PNG as a
 * raster image, a PNG as a crossed pair of vertical images, the model space of a DXF, and a point
 * cloud read from text. Each public method locks the active document, works inside its own
 * transactions, and makes sure its target layer exists through GarantirCamada before entities are
 * placed on it. World coordinates become drawing coordinates through
 * GeorefTransform.MundoParaDesenho, except in InserirDxf, which builds a matrix from the same
 * transform and applies it to the copied objects. The only shared state is _objs, a count of DXF
 * objects copied during the session, which is reported to Cronometro.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using zm = ZwSoft.ZwCAD;
using zmg = ZwSoft.ZwCAD.Geometry;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Criação de entidades no ZWCAD: imagem de satélite (RasterImage
    /// georreferenciada), plantas em billboard, nuvem de pontos e DXF.
    /// DXF é lido em um Database temporário e copiado com
    /// WblockCloneObjects.
    /// </summary>
    public static class EntityFactory
    {
        // Total de objetos clonados para o desenho na sessão.
        private static int _objs;

        /// <summary>
        /// Anexa um PNG de satélite como RasterImageDef + RasterImage
        /// georreferenciados (preto vira transparente; a imagem ocupa o bbox).
        /// </summary>
        public static void AnexarRaster(
            string caminho, Bbox bbox, GeorefTransform georef, string camada)
        {
            // Runs before the RasterImageDef loads the file, so the def reads the rewritten PNG
            // with black already transparent; any file not ending in .png is left as it is.
            TornarFundoTransparente(caminho);
            var doc = zm.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The layer has to exist before an entity is assigned to it further down.
                GarantirCamada(tr, db, camada);
                // A drawing may not have an image dictionary yet, so it is created on first use.
                var dict = zm.DatabaseServices.RasterImageDef.GetImageDictionary(db);
                if (dict.IsNull)
                    dict = zm.DatabaseServices.RasterImageDef.CreateImageDictionary(db);
                var dictObj = (zm.DatabaseServices.DBDictionary)tr.GetObject(
                    dict, zm.DatabaseServices.OpenMode.ForWrite);

                var def = new zm.DatabaseServices.RasterImageDef { SourceFileName = caminho };
                def.Load();
                string nome = Path.GetFileNameWithoutExtension(caminho);
                // Gives each call a free dictionary key: if "sat" is taken, "sat_1" is tried, then
                // "sat_2", and so on. Every call therefore adds a new def, even for a file already
                // attached.
                int k = 1;
                string chave = nome;
                while (dictObj.Contains(chave)) chave = $"{nome}_{k++}";
                var defId = dictObj.SetAt(chave, def);
                tr.AddNewlyCreatedDBObject(def, true);

                // Only three corners are mapped (SW, SE, NW), because an orientation needs just an
                // origin and two vectors. The NE corner follows from them, and any rotation or
                // scale in the georeference carries into both vectors.
                var p00 = georef.MundoParaDesenho(bbox.MinX, bbox.MinY, 0.0);
                var p10 = georef.MundoParaDesenho(bbox.MaxX, bbox.MinY, 0.0);
                var p01 = georef.MundoParaDesenho(bbox.MinX, bbox.MaxY, 0.0);

                var ri = new zm.DatabaseServices.RasterImage
                {
                    ImageDefId = defId,
                    Layer = camada,
                };
                // SetDatabaseDefaults applies the database's current defaults, the layer among
                // them, so the layer from the initializer is set again right after.
                ri.SetDatabaseDefaults();
                ri.Layer = camada;
                ri.ShowImage = true;
                ri.DisplayOptions =
                    zm.DatabaseServices.ImageDisplayOptions.Show |
                    zm.DatabaseServices.ImageDisplayOptions.Transparent;
                // Origem = canto SW (lon mínimo, lat mínimo) do bbox; vetor
                // horizontal = largura em desenho; vertical = altura.
                ri.Orientation = new zmg.CoordinateSystem3d(
                    new zmg.Point3d(p00.Item1, p00.Item2, 0.0),
                    new zmg.Vector3d(p10.Item1 - p00.Item1, p10.Item2 - p00.Item2, 0.0),
                    new zmg.Vector3d(p01.Item1 - p00.Item1, p01.Item2 - p00.Item2, 0.0));

                var ms = (zm.DatabaseServices.BlockTableRecord)tr.GetObject(
                    zm.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db),
                    zm.DatabaseServices.OpenMode.ForWrite);
                // The image is associated with its def only after both are in the database and the
                // transaction.
                ms.AppendEntity(ri);
                tr.AddNewlyCreatedDBObject(ri, true);
                ri.AssociateRasterDef(def);

                // Puts the satellite image underneath the other entities in model space.
                EnviarParaOFundo(tr, db, ri);

                tr.Commit();
            }
            // Regen runs after the commit and after the document lock is released.
            zm.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.Regen();
        }

        /// <summary>
        /// Insere um PNG como billboard: duas RasterImage verticais cruzadas
        /// (planos XZ e YZ) com a base centrada no ponto dado e a largura
        /// proporcional à imagem.
        /// </summary>
        public static void InserirBillboard(
            string pngPath, zmg.Point3d baseCentro, double alturaM, string camada)
        {
            // If the PNG cannot be read, the width falls back to the height, since the ratio stays
            // 1.
            double proporcao = 1.0;
            try
            {
                using (var bmp = new System.Drawing.Bitmap(pngPath))
                    proporcao = (double)bmp.Width / Math.Max(1, bmp.Height);
            }
            catch { }
            // Example: a 200×400 PNG with alturaM 3 gives proporcao 0.5, largura 1.5 and meia
            // 0.75. The width never drops below 0.1, and Math.Max(1, Height) keeps a zero height
            // from dividing.
            double largura = Math.Max(0.1, alturaM * proporcao);
            double meia = largura / 2.0;

            var doc = zm.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                GarantirCamada(tr, db, camada);
                var dict = zm.DatabaseServices.RasterImageDef.GetImageDictionary(db);
                if (dict.IsNull)
                    dict = zm.DatabaseServices.RasterImageDef.CreateImageDictionary(db);
                var dictObj = (zm.DatabaseServices.DBDictionary)tr.GetObject(
                    dict, zm.DatabaseServices.OpenMode.ForWrite);

                // The key depends only on the file name, so a later PNG with the same name reuses
                // the first def and shows the first image.
                string chave = "GeoMun_Planta_" + Path.GetFileNameWithoutExtension(pngPath);
                foreach (char c in Path.GetInvalidFileNameChars())
                    chave = chave.Replace(c, '_');

                zm.DatabaseServices.ObjectId defId;
                // When the key exists, the def is reused and not reloaded.
                if (dictObj.Contains(chave))
                {
                    defId = dictObj.GetAt(chave);
                }
                else
                {
                    var novo = new zm.DatabaseServices.RasterImageDef { SourceFileName = pngPath };
                    novo.Load();
                    defId = dictObj.SetAt(chave, novo);
                    tr.AddNewlyCreatedDBObject(novo, true);
                }

                // Two planes cross on the vertical through baseCentro. The first spans x−meia to
                // x+meia in XZ, the second y−meia to y+meia in YZ, and both rise from z to
                // z+alturaM.
                double x = baseCentro.X, y = baseCentro.Y, z = baseCentro.Z;
                var planos = new[]
                {
                    new zmg.CoordinateSystem3d(
                        new zmg.Point3d(x - meia, y, z),
                        new zmg.Vector3d(largura, 0.0, 0.0),
                        new zmg.Vector3d(0.0, 0.0, alturaM)),
                    new zmg.CoordinateSystem3d(
                        new zmg.Point3d(x, y - meia, z),
                        new zmg.Vector3d(0.0, largura, 0.0),
                        new zmg.Vector3d(0.0, 0.0, alturaM)),
                };

                var ms = (zm.DatabaseServices.BlockTableRecord)tr.GetObject(
                    zm.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db),
                    zm.DatabaseServices.OpenMode.ForWrite);
                // The def is opened for write because AssociateRasterDef is called with it for
                // each image.
                var def = (zm.DatabaseServices.RasterImageDef)tr.GetObject(
                    defId, zm.DatabaseServices.OpenMode.ForWrite);

                foreach (var plano in planos)
                {
                    var ri = new zm.DatabaseServices.RasterImage
                    {
                        ImageDefId = defId,
                        Layer = camada,
                    };
                    ri.SetDatabaseDefaults();
                    ri.Layer = camada;
                    ri.ShowImage = true;
                    ri.DisplayOptions =
                        zm.DatabaseServices.ImageDisplayOptions.Show |
                        zm.DatabaseServices.ImageDisplayOptions.Transparent;
                    ri.Orientation = plano;
                    ms.AppendEntity(ri);
                    tr.AddNewlyCreatedDBObject(ri, true);
                    ri.AssociateRasterDef(def);
                }

                tr.Commit();
            }
            // Regen runs once both images are committed.
            doc.Editor.Regen();
        }

        // Torna o preto do PNG transparente (regrava o arquivo).
        private static void TornarFundoTransparente(string caminho)
        {
            // Only PNG files are rewritten; other formats return at once.
            if (!caminho.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                // The copy lets the original Bitmap, which keeps the file open, be disposed before
                // saving to the same path. Any failure is swallowed and leaves the file unchanged.
                using (var original = new System.Drawing.Bitmap(caminho))
                using (var copia = new System.Drawing.Bitmap(original))
                {
                    // Only pure black (0,0,0) becomes transparent; near-black pixels remain.
                    copia.MakeTransparent(System.Drawing.Color.Black);
                    original.Dispose();
                    copia.Save(caminho, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch { }
        }

        // Move a entidade para o fim da ordem de desenho do model space.
        private static void EnviarParaOFundo(
            zm.DatabaseServices.Transaction tr, zm.DatabaseServices.Database db, zm.DatabaseServices.Entity ent)
        {
            try
            {
                // Failures are swallowed: the entity keeps its place in the draw order and the
                // caller carries on.
                var ms = (zm.DatabaseServices.BlockTableRecord)tr.GetObject(
                    zm.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db),
                    zm.DatabaseServices.OpenMode.ForRead);
                var ordem = (zm.DatabaseServices.DrawOrderTable)tr.GetObject(
                    ms.DrawOrderTableId, zm.DatabaseServices.OpenMode.ForWrite);
                var ids = new zm.DatabaseServices.ObjectIdCollection();
                ids.Add(ent.ObjectId);
                // Entities at the bottom of the draw order are drawn first, so the others appear
                // over them.
                ordem.MoveToBottom(ids);
            }
            catch { }
        }

        /// <summary>
        /// Lê o DXF num Database temporário, copia o model space para o
        /// desenho (WblockCloneObjects) e ajusta camada e georreferência dos
        /// objetos novos. Cada etapa é registrada no Cronometro.
        /// </summary>
        public static void InserirDxf(
            string caminhoDxf, GeorefTransform georef, string camadaPadrao, bool forcarCamada = false)
        {
            var doc = zm.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            using (doc.LockDocument())
            {
                // The layer is created and committed in its own transaction, before the long read
                // and copy steps.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    GarantirCamada(tr, db, camadaPadrao);
                    tr.Commit();
                }

                // The size in MB only feeds the error messages; it stays 0 if the file cannot be
                // read.
                double mb = 0.0;
                try { mb = new FileInfo(caminhoDxf).Length / 1048576.0; } catch { }

                // A separate, empty database with no document holds the DXF, so a failed read
                // never touches the drawing.
                using (var dbDxf = new zm.DatabaseServices.Database(false, true))
                {
                    try
                    {
                        var swLer = Stopwatch.StartNew();
                        dbDxf.DxfIn(caminhoDxf, null);
                        Cronometro.Add("ZWCAD: ler o DXF (DxfIn)", swLer.Elapsed.TotalMilliseconds, null);
                    }
                    catch (Exception ex)
                    {
                        // A read failure is turned into a message that carries the file size and
                        // the original error.
                        throw new InvalidOperationException(
                            $"O ZWCAD não conseguiu ler o DXF ({mb:F0} MB). "
                            + "Repita o recorte num nível de detalhe menor ou numa área menor. [" + ex.Message + "]", ex);
                    }

                    var ids = new zm.DatabaseServices.ObjectIdCollection();
                    using (var trDxf = dbDxf.TransactionManager.StartTransaction())
                    {
                        var msDxf = (zm.DatabaseServices.BlockTableRecord)trDxf.GetObject(
                            zm.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(dbDxf),
                            zm.DatabaseServices.OpenMode.ForRead);
                        // Every model-space object is gathered for the copy. With forcarCamada,
                        // entities are moved to layer "0" in the temporary database first, so they
                        // no longer point at their source layers, and on locked layers too because
                        // of the last GetObject argument.
                        foreach (zm.DatabaseServices.ObjectId id in msDxf)
                        {
                            ids.Add(id);
                            if (forcarCamada)
                            {
                                var ent = trDxf.GetObject(id, zm.DatabaseServices.OpenMode.ForWrite, false, true)
                                    as zm.DatabaseServices.Entity;
                                if (ent != null) ent.Layer = "0";
                            }
                        }
                        trDxf.Commit();
                    }

                    // An empty model space after a read counts as a failure, not as an empty
                    // import.
                    if (ids.Count == 0)
                        throw new InvalidOperationException(
                            $"O DXF ({mb:F0} MB) foi lido mas veio sem geometria. "
                            + "Provavelmente a leitura foi interrompida pelo tamanho.");

                    // Objetos que já estavam no desenho antes da cópia.
                    var existentes = new HashSet<zm.DatabaseServices.ObjectId>();
                    // A snapshot of the ids already in model space, taken before the copy, lets
                    // the loop after the copy tell new objects from old ones.
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var ms = (zm.DatabaseServices.BlockTableRecord)tr.GetObject(
                            zm.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db),
                            zm.DatabaseServices.OpenMode.ForRead);
                        foreach (zm.DatabaseServices.ObjectId id in ms)
                            existentes.Add(id);
                        tr.Commit();
                    }

                    using (var mapa = new zm.DatabaseServices.IdMapping())
                    {
                        try
                        {
                            var swCopiar = Stopwatch.StartNew();
                            // Ignore mode keeps records with the same name, such as layers and
                            // blocks, that are already in the drawing.
                            dbDxf.WblockCloneObjects(ids,
                                zm.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db),
                                mapa, zm.DatabaseServices.DuplicateRecordCloning.Ignore, false);
                            // _objs grows by the number of ids in each call, so the logged figure
                            // covers every DXF copied in the session.
                            double ms = swCopiar.Elapsed.TotalMilliseconds;
                            _objs += ids.Count;
                            Cronometro.Add("ZWCAD: copiar p/ o desenho (WblockClone)", ms,
                                "objetos acumulados: " + _objs);
                        }
                        catch (Exception ex)
                        {
                            throw new InvalidOperationException(
                                $"O DXF foi lido ({ids.Count} objetos, {mb:F0} MB) mas o ZWCAD não "
                                + "conseguiu copiá-lo para o desenho. Tente num desenho novo e vazio, ou num nível de detalhe menor. ["
                                + ex.Message + "]", ex);
                        }
                    }

                    // Mundo -> desenho: escala, rotação e deslocamento da origem.
                    zmg.Matrix3d? transf = null;
                    // For an identity georeference the matrix stays null and the new objects are
                    // not transformed.
                    if (!georef.EhIdentidade)
                    {
                        // dx, dy are where the world origin lands in the drawing. The matrix
                        // applies scaling first, then rotation about the origin, then
                        // displacement. Example: Escala 2, Rotacao 0, origin mapped to (100,50):
                        // the world point (10,0) becomes (5,0), then (105,50). Z is scaled but not
                        // shifted.
                        var (dx, dy, _) = georef.MundoParaDesenho(0.0, 0.0, 0.0);
                        transf = zmg.Matrix3d.Displacement(new zmg.Vector3d(dx, dy, 0.0))
                                 * zmg.Matrix3d.Rotation(-georef.Rotacao, zmg.Vector3d.ZAxis, zmg.Point3d.Origin)
                                 * zmg.Matrix3d.Scaling(1.0 / georef.Escala, zmg.Point3d.Origin);
                    }

                    var swAjustar = Stopwatch.StartNew();
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var ms = (zm.DatabaseServices.BlockTableRecord)tr.GetObject(
                            zm.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db),
                            zm.DatabaseServices.OpenMode.ForRead);
                        foreach (zm.DatabaseServices.ObjectId id in ms)
                        {
                            // Objects that were in the drawing before the copy are left untouched.
                            if (existentes.Contains(id)) continue;
                            var ent = tr.GetObject(id, zm.DatabaseServices.OpenMode.ForWrite, false, true)
                                as zm.DatabaseServices.Entity;
                            // Objects that are not entities are skipped.
                            if (ent == null) continue;
                            if (transf.HasValue)
                                ent.TransformBy(transf.Value);
                            // With forcarCamada, every new entity goes to camadaPadrao. Otherwise
                            // only those on layer "0" move, and the rest keep the layer they had
                            // in the DXF.
                            if (forcarCamada || ent.Layer == "0")
                                ent.Layer = camadaPadrao;
                        }
                        tr.Commit();
                    }
                    Cronometro.Add("ZWCAD: ajustar camada/transformação dos novos",
                        swAjustar.Elapsed.TotalMilliseconds, null);
                }
            }

            // Regen is timed apart, after the document lock is released.
            var swRegen = Stopwatch.StartNew();
            doc.Editor.Regen();
            Cronometro.Add("ZWCAD: Regen", swRegen.Elapsed.TotalMilliseconds, null);
        }

        /// <summary>
        /// Cria DBPoints a partir de um TXT de pontos "X Y Z" (separados por
        /// espaço, vírgula, ponto-e-vírgula ou tab) na camada
        /// GEOM_NUVEM_PONTOS. Linhas inválidas são ignoradas. Retorna o
        /// número de pontos criados.
        /// </summary>
        public static int CriarPontosProjeto(string caminhoTxt, GeorefTransform georef)
        {
            var doc = zm.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            int criados = 0;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                GarantirCamada(tr, db, "GEOM_NUVEM_PONTOS");
                var ms = (zm.DatabaseServices.BlockTableRecord)tr.GetObject(
                    zm.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db),
                    zm.DatabaseServices.OpenMode.ForWrite);
                // Each of these characters splits fields, and runs of them count as one.
                var separadores = new[] { ' ', ',', ';', '\t' };
                foreach (string linha in File.ReadLines(caminhoTxt))
                {
                    // Extra columns after the third are ignored. With InvariantCulture, only a dot
                    // is a decimal separator, and a comma always separates fields, except a decimal
                    // comma among the first three numbers (1,5;2,5;3,5), whose line is skipped.
                    string[] partes = linha.Split(separadores, StringSplitOptions.RemoveEmptyEntries);
                    // Commas are left out of this split, so a line such as "1,2,3" stays one token
                    // that does not match and goes on to be parsed as 1, 2, 3. In "1,5;2,5;3,5"
                    // the tokens "1,5" match, so the line is skipped.
                    if (linha.Split(new[] { ' ', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries).Take(3)
                        .Any(c => System.Text.RegularExpressions.Regex.IsMatch(c, @"^[-+]?\d+,\d+$"))) continue;
                    // Lines with fewer than three fields, or whose first three fields are not
                    // numbers, such as a header "X Y Z", are skipped without error.
                    if (partes.Length < 3
                        || !double.TryParse(partes[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                        || !double.TryParse(partes[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
                        || !double.TryParse(partes[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double z))
                        continue;

                    // Z also goes through the georeference, so the transform decides the height in
                    // the drawing.
                    var (xd, yd, zd) = georef.MundoParaDesenho(x, y, z);
                    var pt = new zm.DatabaseServices.DBPoint(new zmg.Point3d(xd, yd, zd))
                    {
                        Layer = "GEOM_NUVEM_PONTOS",
                    };
                    ms.AppendEntity(pt);
                    tr.AddNewlyCreatedDBObject(pt, true);
                    criados++;
                }
                tr.Commit();
            }
            // Counts only the points created, so an empty file or one without valid lines returns
            // 0.
            return criados;
        }

        /// <summary>
        /// Cria a camada se não existir; com corRgb, aplica a cor (também a
        /// uma camada existente). A camada da poligonal de corte não é
        /// plotável.
        /// </summary>
        internal static void GarantirCamada(
            zm.DatabaseServices.Transaction tr, zm.DatabaseServices.Database db, string nome, int? corRgb = null)
        {
            // The layer table is opened for read and upgraded only when a layer has to be added.
            var lt = (zm.DatabaseServices.LayerTable)tr.GetObject(
                db.LayerTableId, zm.DatabaseServices.OpenMode.ForRead);
            if (lt.Has(nome))
            {
                // A colour given for an existing layer overwrites its current colour. Without a
                // colour, an existing layer is left as it is.
                if (corRgb.HasValue)
                {
                    var existente = (zm.DatabaseServices.LayerTableRecord)tr.GetObject(
                        lt[nome], zm.DatabaseServices.OpenMode.ForWrite);
                    existente.Color = CorDe(corRgb.Value);
                }
                return;
            }

            lt.UpgradeOpen();
            var ltr = new zm.DatabaseServices.LayerTableRecord { Name = nome };
            if (corRgb.HasValue)
                ltr.Color = CorDe(corRgb.Value);
            // The exact name is compared, so only that layer is made non-plottable; a new layer
            // without corRgb keeps the default colour.
            if (nome == "Poligonal de Corte - OrtoImagem Georreferenciada")
                ltr.IsPlottable = false;
            lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
        }

        /// <summary>Converte 0xRRGGBB em cor do ZWCAD.</summary>
        internal static zm.Colors.Color CorDe(int rgb)
            => zm.Colors.Color.FromRgb(
                (byte)((rgb >> 16) & 255),
                (byte)((rgb >> 8) & 255),
                (byte)(rgb & 255));
    }
}
