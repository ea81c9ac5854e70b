/*
 * Creates entities in the active BricsCAD drawing from files: georeferenced raster images, crossed
 * billboard images of plants, geometry read from a DXF, and points read from a text file. Each
 * public method locks the active document, makes sure its layer exists through GarantirCamada
 * inside a transaction, appends to model space and commits. Three of the four methods then
 * regenerate the view through VistaHelper, outside the lock. World coordinates reach drawing
 * coordinates through GeorefTransform.MundoParaDesenho, or, for DXF geometry, through one matrix
 * built from its origin, rotation and scale; billboard positions are used exactly as given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Bricscad.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using Application = Bricscad.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD;

/// <summary>
/// Criação de entidades no desenho do CAD. As coordenadas de mundo passam pelo
/// <see cref="GeorefTransform"/> para chegar às coordenadas de DESENHO.
/// </summary>
public static class EntityFactory
{
    /// <summary>
    /// Running total of objects cloned by every InserirDxf call in the session; it is only reported
    /// in the timing note.
    /// </summary>
    private static int _objs;

    /// <summary>
    /// Anexa a imagem como raster georreferenciado na camada indicada (criada se faltar)
    /// e a manda para o fundo. O preto do PNG vira transparente.
    /// </summary>
    public static void AnexarRaster(string caminho, Bbox bbox, GeorefTransform georef, string camada)
    {
        // Runs before the image definition is created, so the definition points at the already
        // rewritten file.
        TornarFundoTransparente(caminho);
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            GarantirCamada(tr, db, camada);
            // The drawing's image dictionary may not exist yet in a new drawing, so it is created
            // on demand.
            var dictId = RasterImageDef.GetImageDictionary(db);
            if (dictId.IsNull) dictId = RasterImageDef.CreateImageDictionary(db);
            var dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);

            var def = new RasterImageDef { SourceFileName = caminho };
            RasterHelper.PreCarregar(def);
            var nomeBase = Path.GetFileNameWithoutExtension(caminho);
            var sufixo = 1;
            // Picks a dictionary key that is not taken yet. For example, if "orto" and "orto_1"
            // already exist, the loop tries "orto_1", then "orto_2", and stops there. Every call
            // therefore adds a new definition, even when the file is the same.
            var nome = nomeBase;
            while (dict.Contains(nome)) nome = $"{nomeBase}_{sufixo++}";
            var defId = dict.SetAt(nome, def);
            tr.AddNewlyCreatedDBObject(def, true);
            RasterHelper.PosAdicionar(def);

            // Three corners of the bounding box give the image frame: the origin at the minimum
            // corner, the U vector toward (MaxX, MinY) and the V vector toward (MinX, MaxY). With
            // an identity georef and a box of 0..100 by 0..50, that is origin (0,0), U (100,0) and
            // V (0,50); any rotation or scale in the georef carries into both vectors.
            var (x0, y0, _) = georef.MundoParaDesenho(bbox.MinX, bbox.MinY, 0);
            var (xu, yu, _) = georef.MundoParaDesenho(bbox.MaxX, bbox.MinY, 0);
            var (xv, yv, _) = georef.MundoParaDesenho(bbox.MinX, bbox.MaxY, 0);

            var img = new RasterImage { ImageDefId = defId, Layer = camada };
            img.SetDatabaseDefaults();
            // SetDatabaseDefaults sets the layer back to the drawing's current one, so the layer
            // from the initializer has to be applied again.
            img.Layer = camada;
            img.ShowImage = true;
            // Transparent display works together with the black-to-transparent rewrite, so the
            // image's black background does not hide the geometry below it.
            img.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
            img.Orientation = new CoordinateSystem3d(
                new Point3d(x0, y0, 0),
                new Vector3d(xu - x0, yu - y0, 0),
                new Vector3d(xv - x0, yv - y0, 0));

            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            ms.AppendEntity(img);
            tr.AddNewlyCreatedDBObject(img, true);
            RasterHelper.Associar(img, def);
            // Draw order is changed only after AppendEntity, because the entity has no ObjectId
            // before that.
            EnviarParaOFundo(tr, db, img);
            tr.Commit();
        }
        VistaHelper.Regen(Application.DocumentManager.MdiActiveDocument.Editor);
    }

    /// <summary>
    /// Insere a imagem de uma planta como dois rasters verticais cruzados, centrados em
    /// <paramref name="baseCentro"/>, com a altura dada e a largura pela proporção do PNG.
    /// </summary>
    public static void InserirBillboard(string pngPath, Point3d baseCentro, double alturaM, string camada)
    {
        // A fallback of 1 (a square image) is used when the PNG can't be read, and Math.Max(1,
        // Height) avoids a division by zero. For a 200×400 PNG and a height of 3, proporcao is
        // 0.5, largura is 1.5 and meia is 0.75.
        double proporcao = 1;
        try
        {
            using var bmp = new System.Drawing.Bitmap(pngPath);
            proporcao = (double)bmp.Width / Math.Max(1, bmp.Height);
        }
        catch { }
        // The width never drops below 0.1 drawing units, even for a zero or tiny height.
        var largura = Math.Max(0.1, alturaM * proporcao);
        var meia = largura / 2;

        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            GarantirCamada(tr, db, camada);
            var dictId = RasterImageDef.GetImageDictionary(db);
            if (dictId.IsNull) dictId = RasterImageDef.CreateImageDictionary(db);
            var dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);

            // The key comes from the file name with invalid characters replaced. Unlike
            // AnexarRaster, an existing key is reused, so every insertion of the same plant shares
            // one image definition.
            var nome = "GeoMun_Planta_" + Path.GetFileNameWithoutExtension(pngPath);
            foreach (var ch in Path.GetInvalidFileNameChars()) nome = nome.Replace(ch, '_');

            ObjectId defId;
            if (dict.Contains(nome))
            {
                defId = dict.GetAt(nome);
            }
            else
            {
                var novo = new RasterImageDef { SourceFileName = pngPath };
                RasterHelper.PreCarregar(novo);
                defId = dict.SetAt(nome, novo);
                tr.AddNewlyCreatedDBObject(novo, true);
                RasterHelper.PosAdicionar(novo);
            }

            var x = baseCentro.X;
            var y = baseCentro.Y;
            var z = baseCentro.Z;
            // Two vertical planes cross on the vertical axis through baseCentro. One lies parallel
            // to X and one parallel to Y, each starts half a width to the side of the centre, and
            // the height runs along +Z.
            var planos = new[]
            {
                new CoordinateSystem3d(new Point3d(x - meia, y, z), new Vector3d(largura, 0, 0), new Vector3d(0, 0, alturaM)),
                new CoordinateSystem3d(new Point3d(x, y - meia, z), new Vector3d(0, largura, 0), new Vector3d(0, 0, alturaM)),
            };

            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // Opened for write because RasterHelper.Associar is called with the definition object
            // for each of the two images.
            var def = (RasterImageDef)tr.GetObject(defId, OpenMode.ForWrite);
            foreach (var plano in planos)
            {
                var img = new RasterImage { ImageDefId = defId, Layer = camada };
                img.SetDatabaseDefaults();
                img.Layer = camada;
                img.ShowImage = true;
                img.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
                img.Orientation = plano;
                ms.AppendEntity(img);
                tr.AddNewlyCreatedDBObject(img, true);
                RasterHelper.Associar(img, def);
            }
            tr.Commit();
        }
        VistaHelper.Regen(doc.Editor);
    }

    /// <summary>Troca o preto do PNG por transparente, no próprio arquivo. Falhas são ignoradas.</summary>
    private static void TornarFundoTransparente(string caminho)
    {
        // Files that are not PNG are left untouched.
        if (!caminho.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            using var original = new System.Drawing.Bitmap(caminho);
            // The copy lets the original bitmap, which holds the file open, be disposed before the
            // same path is overwritten.
            using var copia = new System.Drawing.Bitmap(original);
            copia.MakeTransparent(System.Drawing.Color.Black);
            // Libera o arquivo antes de regravá-lo.
            original.Dispose();
            copia.Save(caminho, System.Drawing.Imaging.ImageFormat.Png);
        }
        catch { }
    }

    /// <summary>
    /// Failures are swallowed, so an image that can't be reordered is still committed by the
    /// caller.
    /// </summary>
    private static void EnviarParaOFundo(Transaction tr, Database db, Entity ent)
    {
        try
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            var ordem = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
            var ids = new ObjectIdCollection { ent.ObjectId };
            ordem.MoveToBottom(ids);
        }
        catch { }
    }

    /// <summary>
    /// Lê o DXF num banco à parte, copia a geometria para o espaço do modelo, aplica o
    /// georreferenciamento e põe na <paramref name="camadaPadrao"/> o que estava na camada
    /// "0" (ou tudo, com <paramref name="forcarCamada"/>).
    /// </summary>
    public static void InserirDxf(string caminhoDxf, GeorefTransform georef, string camadaPadrao, bool forcarCamada = false)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        using (doc.LockDocument())
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                GarantirCamada(tr, db, camadaPadrao);
                tr.Commit();
            }

            // The size in MB (1048576 bytes each) is used only in error messages; it stays 0 if
            // the file can't be measured.
            double tamanhoMb = 0;
            try { tamanhoMb = new FileInfo(caminhoDxf).Length / 1048576.0; } catch { }

            // This is a separate database with no default drawing and no document, used only as a
            // source for cloning.
            using (var origem = new Database(false, true))
            {
                try
                {
                    var swLer = Stopwatch.StartNew();
                    origem.DxfIn(caminhoDxf, null);
                    Cronometro.Add("ZWCAD: ler o DXF (DxfIn)", swLer.Elapsed.TotalMilliseconds, null);
                }
                catch (System.Exception ex)
                {
                    throw new InvalidOperationException(
                        $"O BricsCAD não conseguiu ler o DXF ({tamanhoMb:F0} MB). " +
                        "Repita o recorte num nível de detalhe menor ou numa área menor. [" + ex.Message + "]", ex);
                }

                // Collects every model-space object of the DXF. GetObject opens erased objects as
                // not found and forces locked layers open for the layer change.
                var ids = new ObjectIdCollection();
                using (var trOrigem = origem.TransactionManager.StartTransaction())
                {
                    var msOrigem = (BlockTableRecord)trOrigem.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(origem), OpenMode.ForRead);
                    foreach (ObjectId id in msOrigem)
                    {
                        ids.Add(id);
                        if (forcarCamada && trOrigem.GetObject(id, OpenMode.ForWrite, false, true) is Entity ent)
                            ent.Layer = "0";
                    }
                    trOrigem.Commit();
                }
                // An empty model space after a successful read is treated as a failure instead of
                // inserting nothing.
                if (ids.Count == 0)
                    throw new InvalidOperationException(
                        $"O DXF ({tamanhoMb:F0} MB) foi lido mas veio sem geometria. " +
                        "Provavelmente a leitura foi interrompida pelo tamanho.");

                // A snapshot of what model space held before the clone, so the adjust loop below
                // touches only the newly cloned entities.
                var existentes = new HashSet<ObjectId>();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in ms) existentes.Add(id);
                    tr.Commit();
                }

                using (var mapa = new IdMapping())
                {
                    try
                    {
                        var swCopiar = Stopwatch.StartNew();
                        // Ignore keeps records with the same name, such as layers and blocks, that are
                        // already in the drawing.
                        origem.WblockCloneObjects(ids, SymbolUtilityServices.GetBlockModelSpaceId(db), mapa,
                            DuplicateRecordCloning.Ignore, false);
                        // This is counted as ids.Count, which covers the source objects rather
                        // than everything the clone may bring along.
                        _objs += ids.Count;
                        Cronometro.Add("ZWCAD: copiar p/ o desenho (WblockClone)", swCopiar.Elapsed.TotalMilliseconds,
                            "objetos acumulados: " + _objs);
                    }
                    catch (System.Exception ex)
                    {
                        throw new InvalidOperationException(
                            $"O DXF foi lido ({ids.Count} objetos, {tamanhoMb:F0} MB) mas o BricsCAD não " +
                            "conseguiu copiá-lo para o desenho. Tente num desenho novo e vazio, ou num nível de detalhe menor. [" +
                            ex.Message + "]", ex);
                    }
                }

                // Stays null for an identity georef, so the entities are not transformed at all.
                Matrix3d? transf = null;
                if (!georef.EhIdentidade)
                {
                    var (dx, dy, _) = georef.MundoParaDesenho(0, 0, 0);
                    // Matrices apply from right to left: scale by 1/Escala about the origin,
                    // rotate by -Rotacao about Z, then move the world origin to the drawing point
                    // that MundoParaDesenho gives for (0,0,0).
                    transf = Matrix3d.Displacement(new Vector3d(dx, dy, 0))
                             * Matrix3d.Rotation(-georef.Rotacao, Vector3d.ZAxis, Point3d.Origin)
                             * Matrix3d.Scaling(1.0 / georef.Escala, Point3d.Origin);
                }

                var swAjustar = Stopwatch.StartNew();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        // Entities that were present before the clone keep their geometry and
                        // layer.
                        if (existentes.Contains(id)) continue;
                        if (tr.GetObject(id, OpenMode.ForWrite, false, true) is not Entity ent) continue;
                        if (transf.HasValue) ent.TransformBy(transf.Value);
                        if (forcarCamada) ent.Layer = camadaPadrao;
                        else if (ent.Layer == "0") ent.Layer = camadaPadrao;
                    }
                    tr.Commit();
                }
                Cronometro.Add("ZWCAD: ajustar camada/transformação dos novos", swAjustar.Elapsed.TotalMilliseconds, null);
            }
        }

        // The regen and its timing run after the document lock is released.
        var swRegen = Stopwatch.StartNew();
        VistaHelper.Regen(doc.Editor);
        Cronometro.Add("ZWCAD: Regen", swRegen.Elapsed.TotalMilliseconds, null);
    }

    /// <summary>
    /// Lê um TXT de pontos (X Y Z separados por espaço, vírgula, ponto e vírgula ou
    /// tabulação) e cria um ponto por linha válida na camada GEOM_NUVEM_PONTOS.
    /// Devolve quantos foram criados.
    /// </summary>
    public static int CriarPontosProjeto(string caminhoTxt, GeorefTransform georef)
    {
        // All points go into one transaction. If reading the file throws, nothing is committed and
        // the exception reaches the caller.
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        var criados = 0;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            GarantirCamada(tr, db, "GEOM_NUVEM_PONTOS");
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            foreach (var linha in File.ReadLines(caminhoTxt))
            {
                // This split includes the comma, so "1.5,2.5,3.5" gives three numbers. The check
                // below splits without the comma: "1,5;2,5;3,5" gives tokens like "1,5", which
                // match the pattern, and the line is dropped. "1.5,2.5,3.5" stays as one token,
                // which does not match.
                var partes = linha.Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // A line whose first numbers use a decimal comma (1,5;2,5;3,5) is skipped.
                if (linha.Split(new[] { ' ', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries).Take(3)
                    .Any(c => System.Text.RegularExpressions.Regex.IsMatch(c, @"^[-+]?\d+,\d+$"))) continue;
                // Lines with fewer than three numbers, or with a value that does not parse, are
                // skipped without error. Extra columns after Z are ignored. Parsing is invariant,
                // so only a dot counts as the decimal separator.
                if (partes.Length < 3
                    || !double.TryParse(partes[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var mx)
                    || !double.TryParse(partes[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var my)
                    || !double.TryParse(partes[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var mz))
                    continue;
                var (x, y, z) = georef.MundoParaDesenho(mx, my, mz);
                var ponto = new DBPoint(new Point3d(x, y, z)) { Layer = "GEOM_NUVEM_PONTOS" };
                ms.AppendEntity(ponto);
                tr.AddNewlyCreatedDBObject(ponto, true);
                criados++;
            }
            tr.Commit();
        }
        return criados;
    }

    /// <summary>
    /// Cria a camada se faltar (idempotente) e, se dada, aplica a cor RGB. A camada da
    /// poligonal de corte não é plotável.
    /// </summary>
    internal static void GarantirCamada(Transaction tr, Database db, string nome, int? corRgb = null)
    {
        // The table is opened for read and upgraded only when a layer must be added. On an
        // existing layer the colour, when given, is written again on every call.
        var tabela = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (tabela.Has(nome))
        {
            if (corRgb.HasValue)
                ((LayerTableRecord)tr.GetObject(tabela[nome], OpenMode.ForWrite)).Color = CorDe(corRgb.Value);
            return;
        }
        tabela.UpgradeOpen();
        var camada = new LayerTableRecord { Name = nome };
        if (corRgb.HasValue) camada.Color = CorDe(corRgb.Value);
        // Only this one exact layer name is made non-plottable, and only when the layer is first
        // created.
        if (nome == "Poligonal de Corte - OrtoImagem Georreferenciada") camada.IsPlottable = false;
        tabela.Add(camada);
        tr.AddNewlyCreatedDBObject(camada, true);
    }

    /// <summary>
    /// Splits 0xRRGGBB into bytes; for example, 0xFF8000 gives red 255, green 128 and blue 0.
    /// </summary>
    internal static Teigha.Colors.Color CorDe(int rgb) =>
        Teigha.Colors.Color.FromRgb((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));
}
