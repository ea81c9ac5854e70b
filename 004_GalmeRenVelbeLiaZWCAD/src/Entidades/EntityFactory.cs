using System.Diagnostics;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

public static class EntityFactory
{
    private static int _objs;

    /// <summary>Anexa um TIFF/PNG como imagem raster georreferenciada na bbox informada.</summary>
    public static void AnexarRaster(string caminho, Bbox bbox, GeorefTransform georef, string camada)
    {
        // Black pixels of a PNG are made transparent and the file is rewritten before
        // RasterImageDef loads it, so the definition reads the edited pixels. Other formats are
        // attached unchanged.
        TornarFundoTransparente(caminho);
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                GarantirCamada(tr, db, camada);

                // dicionário de imagens
                var idDict = RasterImageDef.GetImageDictionary(db);
                if (idDict.IsNull) idDict = RasterImageDef.CreateImageDictionary(db);
                var dict = (DBDictionary)tr.GetObject(idDict, OpenMode.ForWrite);

                var def = new RasterImageDef { SourceFileName = caminho };
                def.Load();
                var nome = Path.GetFileNameWithoutExtension(caminho);
                var i = 1;
                var key = nome;
                while (dict.Contains(key)) key = $"{nome}_{i++}";
                var defId = dict.SetAt(key, def);
                tr.AddNewlyCreatedDBObject(def, true);

                // cantos em coordenadas de desenho: (minX,minY), (maxX,minY), (minX,maxY)
                (double X, double Y, double Z) c0 = georef.MundoParaDesenho(bbox.MinX, bbox.MinY, 0);
                // Only three corners are transformed because the raster's origin, U and V vectors
                // fix the fourth one. A rotated georef turns U and V together, so the image keeps
                // its right angle.
                var p0 = c0.X;
                var p0y = c0.Y;
                (double X, double Y, double Z) c1 = georef.MundoParaDesenho(bbox.MaxX, bbox.MinY, 0);
                var p1 = c1.X;
                var p1y = c1.Y;
                (double X, double Y, double Z) c3 = georef.MundoParaDesenho(bbox.MinX, bbox.MaxY, 0);
                var p3 = c3.X;
                var p3y = c3.Y;

                var raster = new RasterImage { ImageDefId = defId };
                raster.SetDatabaseDefaults();
                raster.Layer = camada;
                raster.ShowImage = true;
                // Transparent must be set here as well, or the pixels cleared by
                // TornarFundoTransparente would still be drawn.
                raster.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
                // origem = canto mín. X,Y; U ao longo do lado X da bbox; V ao longo do lado Y.
                raster.Orientation = new CoordinateSystem3d(
                    new Point3d(p0, p0y, 0),
                    new Vector3d(p1 - p0, p1y - p0y, 0),
                    new Vector3d(p3 - p0, p3y - p0y, 0));

                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                ms.AppendEntity(raster);
                tr.AddNewlyCreatedDBObject(raster, true);
                // AssociateRasterDef needs the raster to be already appended and registered in the
                // transaction.
                raster.AssociateRasterDef(def);

                // The raster is moved to the bottom only after it is in model space, because an
                // entity with no ObjectId cannot go into the draw order table.
                EnviarParaOFundo(tr, db, raster); // evita cobrir a medição em cima

                tr.Commit();
            }

        Application.DocumentManager.MdiActiveDocument.Editor.Regen();
    }

    /// <summary>Billboard: PNG em pé, em duas faces cruzadas (plano XZ e plano YZ), com a largura pela proporção da imagem.</summary>
    public static void InserirBillboard(string pngPath, Point3d baseCentro, double alturaM, string camada)
    {
        // Largura proporcional ao PNG.
        var razao = 1.0;
        try
        {
            using var bmp = new System.Drawing.Bitmap(pngPath);
            // Math.Max guards a zero height. For a 200x100 PNG razao is 2, so a 3 m billboard is 6
            // m wide.
            razao = (double)bmp.Width / Math.Max(1, bmp.Height);
        }
        catch
        {
            /* sem dimensões do PNG: quadrado */
        }

        // The width is never below 0.1, even for a zero height or an extremely tall image.
        var largura = Math.Max(0.1, alturaM * razao);
        var half = largura / 2;
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                GarantirCamada(tr, db, camada);
                var idDict = RasterImageDef.GetImageDictionary(db);
                if (idDict.IsNull) idDict = RasterImageDef.CreateImageDictionary(db);
                var dict = (DBDictionary)tr.GetObject(idDict, OpenMode.ForWrite);

                // Uma definição de imagem por arquivo, reaproveitada quando já existe.
                var nome = "GeoMun_Planta_" + Path.GetFileNameWithoutExtension(pngPath);
                // The image dictionary key is made from the file name, so the same PNG always maps
                // to the same key and its definition is shared by every billboard.
                foreach (var ch in Path.GetInvalidFileNameChars()) nome = nome.Replace(ch, '_');
                ObjectId defId;
                if (dict.Contains(nome))
                {
                    defId = dict.GetAt(nome);
                }
                else
                {
                    var def = new RasterImageDef { SourceFileName = pngPath };
                    def.Load();
                    defId = dict.SetAt(nome, def);
                    tr.AddNewlyCreatedDBObject(def, true);
                }

                var cx = baseCentro.X;
                var cy = baseCentro.Y;
                var cz = baseCentro.Z;
                // The two faces cross at baseCentro, each centred by half the width. Each one
                // stands upright with V along Z for alturaM.
                CoordinateSystem3d[] orientacoes =
                {
                    // face no plano XZ
                    new(new Point3d(cx - half, cy, cz), new Vector3d(largura, 0, 0), new Vector3d(0, 0, alturaM)),
                    // face no plano YZ
                    new(new Point3d(cx, cy - half, cz), new Vector3d(0, largura, 0), new Vector3d(0, 0, alturaM))
                };
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var def2 = (RasterImageDef)tr.GetObject(defId, OpenMode.ForWrite);
                foreach (var ori in orientacoes)
                {
                    var raster = new RasterImage { ImageDefId = defId };
                    raster.SetDatabaseDefaults();
                    raster.Layer = camada;
                    raster.ShowImage = true;
                    raster.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
                    raster.Orientation = ori;
                    ms.AppendEntity(raster);
                    tr.AddNewlyCreatedDBObject(raster, true);
                    raster.AssociateRasterDef(def2);
                }

                tr.Commit();
            }

        doc.Editor.Regen();
    }

    /// <summary>Torna o preto de um PNG transparente, regravando o arquivo.</summary>
    private static void TornarFundoTransparente(string caminho)
    {
        if (!caminho.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            using var original = new System.Drawing.Bitmap(caminho);
            // Clona: o original mantém o arquivo aberto e pode vir em formato indexado.
            using var bmp = new System.Drawing.Bitmap(original);
            bmp.MakeTransparent(System.Drawing.Color.Black);
            // The original is disposed before Save because GDI+ keeps the source file locked while
            // that bitmap exists.
            original.Dispose(); // o Save abaixo não sobrescreve um bitmap que ainda está aberto
            bmp.Save(caminho, System.Drawing.Imaging.ImageFormat.Png);
        }
        catch
        {
            /* sem PNG legível: anexa como veio */
        }
    }

    private static void EnviarParaOFundo(Transaction tr, Database db, Autodesk.AutoCAD.DatabaseServices.Entity ent)
    {
        try
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            var dot = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
            var ids = new ObjectIdCollection();
            ids.Add(ent.ObjectId);
            dot.MoveToBottom(ids);
        }
        catch
        {
            // ordem de desenho não é crítica
        }
    }

    /// <summary>
    /// Lê o DXF num desenho temporário, copia o espaço de modelo dele pro desenho atual e ajusta
    /// a georreferência e a camada dos objetos novos.
    /// </summary>
    public static void InserirDxf(string caminhoDxf, GeorefTransform georef, string camadaPadrao, bool forcarCamada = false)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        using (doc.LockDocument())
        {
            using (var tr0 = db.TransactionManager.StartTransaction())
            {
                // The layer is created in its own committed transaction, before the DXF work, so
                // it exists when the copied entities are moved onto it.
                GarantirCamada(tr0, db, camadaPadrao);
                tr0.Commit();
            }

            // Leitura em dois passos: (1) DxfIn num desenho temporário; (2) WblockClone desse desenho pro atual.
            var mb = 0.0;
            try
            {
                mb = new FileInfo(caminhoDxf).Length / 1048576.0;
            }
            catch
            {
                /* tamanho indisponível: só vai no diagnóstico */
            }

            // (1) desenho temporário com o conteúdo do DXF.
            using var ldoc = MalhaDireta.NovoDb(caminhoDxf);
            var lidos = new ObjectIdCollection();
            try
            {
                var cron = Stopwatch.StartNew();
                // DxfIn runs only if MalhaDireta.Preenchido reports the temporary database is
                // still empty, so a database already filled by NovoDb is not read twice.
                if (!MalhaDireta.Preenchido(ldoc))
                    ldoc.DxfIn(caminhoDxf, null);
                Cronometro.Add("ZWCAD: ler o DXF (DxfIn)", cron.Elapsed.TotalMilliseconds);
            }
            // erro claro quando o arquivo não pôde ser lido
            catch (Exception exDxfIn)
            {
                throw new InvalidOperationException($"O {AutocadSession.Alvo} não conseguiu ler o DXF ({mb:F0} MB). " +
                    $"Repita o recorte num nível de detalhe menor ou numa área menor. [{exDxfIn.Message}]", exDxfIn);
            }

            using (var tr1 = ldoc.TransactionManager.StartTransaction())
            {
                var bt = (BlockTableRecord)tr1.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(ldoc), OpenMode.ForRead);
                foreach (var id in bt)
                {
                    lidos.Add(id);
                    // With forcarCamada, entities go to layer "0" in the temporary drawing, so the
                    // clone does not bring their source layers along. Erased objects are opened
                    // too.
                    if (forcarCamada && tr1.GetObject(id, OpenMode.ForWrite, false, true) is Autodesk.AutoCAD.DatabaseServices.Entity entLida)
                        entLida.Layer = "0";
                }

                tr1.Commit();
            }

            // Zero model-space objects after a successful read is treated as a truncated read, not
            // as an empty file.
            if (lidos.Count == 0)
                throw new InvalidOperationException($"O DXF ({mb:F0} MB) foi lido mas veio sem geometria. " +
                    "Provavelmente a leitura foi interrompida pelo tamanho.");

            // O que já existe no desenho atual, pra separar depois os objetos copiados.
            var preExistentes = new HashSet<ObjectId>();
            using (var trAtual = db.TransactionManager.StartTransaction())
            {
                var btAtual = (BlockTableRecord)trAtual.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Snapshot of model space before the clone. Anything not in this set afterwards is
                // treated as copied, because WblockCloneObjects returns no list of the new ids
                // here.
                foreach (var id in btAtual) preExistentes.Add(id);
                trAtual.Commit();
            }

            using var map = new IdMapping();
            try
            {
                var cron = Stopwatch.StartNew();
                ldoc.WblockCloneObjects(lidos, SymbolUtilityServices.GetBlockModelSpaceId(db), map,
                    DuplicateRecordCloning.Ignore, false);
                // _objs keeps growing across all imports in the session and is only reported in
                // the timing log.
                Cronometro.Add("ZWCAD: copiar p/ o desenho (WblockClone)", cron.Elapsed.TotalMilliseconds, "objetos acumulados: " + (_objs += lidos.Count));
            }
            catch (Exception exClone)
            {
                throw new InvalidOperationException($"O DXF foi lido ({lidos.Count} objetos, {mb:F0} MB) mas o {AutocadSession.Alvo} não " +
                    $"conseguiu copiá-lo para o desenho. Tente num desenho novo e vazio, ou num nível de detalhe menor. [{exClone.Message}]", exClone);
            }

            // (2) Alinha ao sistema do desenho: translação, rotação e escala do georref.
            Matrix3d? ajuste = null;
            // Identity georefs skip the transform loop, so the DXF coordinates are kept as they
            // are.
            if (!georef.EhIdentidade)
            {
                (double X, double Y, double Z) o = georef.MundoParaDesenho(0, 0, 0);
                var ox = o.X;
                var oy = o.Y;
                // Matrix products apply right to left: first scale by 1/Escala, then rotate by
                // -Rotacao about the origin, then move to the drawing position of world (0,0).
                ajuste = Matrix3d.Displacement(new Vector3d(ox, oy, 0))
                         * Matrix3d.Rotation(-georef.Rotacao, Vector3d.ZAxis, Point3d.Origin)
                         * Matrix3d.Scaling(1.0 / georef.Escala, Point3d.Origin);
            }

            var cron3 = Stopwatch.StartNew();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (var idNovo in ms)
                {
                    // Only entities that are new since the snapshot are transformed and moved to
                    // another layer. Existing geometry is never touched.
                    if (preExistentes.Contains(idNovo)) continue;
                    var ent = tr.GetObject(idNovo, OpenMode.ForWrite, false, true) as Autodesk.AutoCAD.DatabaseServices.Entity;
                    if (ent == null) continue;
                    if (ajuste.HasValue) ent.TransformBy(ajuste.Value);
                    if (forcarCamada) ent.Layer = camadaPadrao;
                    else if (ent.Layer == "0") ent.Layer = camadaPadrao;
                }

                tr.Commit();
            }

            Cronometro.Add("ZWCAD: ajustar camada/transformação dos novos", cron3.Elapsed.TotalMilliseconds);
        }

        var cron2 = Stopwatch.StartNew();
        doc.Editor.Regen();
        Cronometro.Add("ZWCAD: Regen", cron2.Elapsed.TotalMilliseconds);
    }

    /// <summary>Pontos do projeto (x y z) como DBPoints na camada GEOM_NUVEM_PONTOS.</summary>
    public static int CriarPontosProjeto(string caminhoTxt, GeorefTransform georef)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        var n = 0;
        using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                GarantirCamada(tr, db, "GEOM_NUVEM_PONTOS");
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // ReadLines: o arquivo pode ser grande demais pra ler inteiro na memória.
                foreach (var linha in File.ReadLines(caminhoTxt))
                {
                    // Tokens may be separated by space, comma, semicolon or tab. Lines with fewer
                    // than three numbers are skipped, and so is any line whose first three tokens
                    // do not parse with invariant culture, which includes headers. Lines that use
                    // decimal commas alongside another separator are skipped as well.
                    var t = linha.Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (t.Length < 3) continue;
                    if (linha.Split(new[] { ' ', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries).Take(3)
                        .Any(c => System.Text.RegularExpressions.Regex.IsMatch(c, @"^[-+]?\d+,\d+$"))) continue;
                    if (!double.TryParse(t[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)) continue;
                    if (!double.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) continue;
                    if (!double.TryParse(t[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)) continue;
                    (double X, double Y, double Z) p = georef.MundoParaDesenho(x, y, z);
                    var px = p.X;
                    var py = p.Y;
                    var pz = p.Z;
                    // Every point goes into the single outer transaction, so a failure in the
                    // middle leaves none of the file's points in the drawing.
                    var dp = new DBPoint(new Point3d(px, py, pz)) { Layer = "GEOM_NUVEM_PONTOS" };
                    ms.AppendEntity(dp);
                    tr.AddNewlyCreatedDBObject(dp, true);
                    n++;
                }

                tr.Commit();
            }

        return n;
    }

    /// <summary>Cria a camada se ela não existir e aplica a cor, quando informada.</summary>
    internal static void GarantirCamada(Transaction tr, Database db, string nome, int? corRgb = null)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (lt.Has(nome))
        {
            // A cor é aplicada também a uma camada que já existe.
            if (corRgb.HasValue)
            {
                // An existing layer gets its colour changed only when corRgb is given. Otherwise
                // it is left exactly as found.
                var camada = (LayerTableRecord)tr.GetObject(lt[nome], OpenMode.ForWrite);
                camada.Color = CorDe(corRgb.Value);
            }

            return;
        }

        // The layer table is opened for write only when a layer actually has to be created.
        lt.UpgradeOpen();
        var rec = new LayerTableRecord { Name = nome };
        if (corRgb.HasValue) rec.Color = CorDe(corRgb.Value);
        // A poligonal de corte não sai no plot.
        if (nome == "Poligonal de Corte - OrtoImagem Georreferenciada") rec.IsPlottable = false;
        lt.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
    }

    /// <summary>
    /// The value is packed as 0xRRGGBB. For example, 0x00FF80 gives R=0, G=255, B=128, and the top
    /// byte is ignored.
    /// </summary>
    internal static Autodesk.AutoCAD.Colors.Color CorDe(int rgb) => Autodesk.AutoCAD.Colors.Color.FromRgb(
        (byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));
}
