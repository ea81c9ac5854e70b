/*
 * Defines two interactive diagnostic commands that insert raster images into model space one case
 * at a time, redraw, ask the user whether a screen warning appeared, and then erase what they
 * inserted. The first command reuses one image file across nine variations of definition loading,
 * association, orientation vectors, display flags, clipping and system variables. The second
 * builds synthetic PNGs of growing size with GerarPng and ends with a batch of nine in one
 * transaction. Each case runs in its own document lock and transaction, and the ObjectIds
 * collected along the way drive the cleanup at the end. PngTamanho reads a PNG's pixel size from
 * its header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using SysApp = System.Windows.Forms.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>Comandos expostos na linha de comando do BricsCAD.</summary>
    public partial class Comandos
    {
        // ===== Teste de imagens RASTER, sem UI, uma variante por vez ======
        // Cada variante insere UMA imagem nova em locais distintos do desenho, com uma
        // configuracao DIFERENTE (so Show, Transparent ligado/desligado, sem associacao,
        // vetores de pixel, sem Load, sem GRIDMODE/IMAGEFRAME, recorte da imagem inteira).
        [CommandMethod("GMRASTERTESTE")]
        public void RasterTeste()
        {
            // The active document supplies the editor for prompts and redraws and the database
            // that every transaction below opens.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // usa o primeiro PNG da pasta de tiles; sem ele, pergunta o caminho ao usuario
            string png = null;
            // Any failure while probing the folder, such as denied access, is swallowed so the
            // code falls through to asking for a path. An empty or missing folder also leaves png
            // null.
            try
            {
                string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "VelbeLia", "velbelia.com", "tiles");
                if (Directory.Exists(pasta))
                    png = Directory.GetFiles(pasta, "*.png", SearchOption.TopDirectoryOnly).FirstOrDefault();
            }
            catch { }
            if (png == null)
            {
                PromptStringOptions pso = new PromptStringOptions("\nCaminho de uma imagem PNG/JPG para o teste: ");
                // AllowSpaces lets a path containing spaces be typed without the space ending the
                // input.
                pso.AllowSpaces = true;
                PromptResult pr = ed.GetString(pso);
                if (pr.Status != PromptStatus.OK) return;
                // Surrounding double quotes, as left by a copied path, are stripped so File.Exists
                // sees the bare path.
                png = pr.StringResult.Trim('"');
            }
            // Both the found file and a typed path are checked here, and nothing is inserted when
            // the file is missing.
            if (!File.Exists(png))
            {
                ed.WriteMessage("\nArquivo nao existe: " + png + "\n");
                return;
            }

            Point2d centro = ed.GetCurrentView().CenterPoint;
            double tam = 100.0;              // a imagem tem 100 x 100 unidades
            // Only variant 4 uses this: its axis vectors become 100 / 256 = 0.390625 units long
            // instead of 100.
            double pixPorUnidade = 256.0;    // pixels por lado assumidos na variante 4

            // The labels are indexed from zero but numbered from one in their text, so index i
            // handles variant i + 1 everywhere below (i == 3 is variant 4, i == 6 is variant 7).
            string[] variantes = {
                "1 base (Show+Transparent, Associar)",
                "2 so Show (sem Transparent)",
                "3 sem AssociateRasterDef",
                "4 vetores de PIXEL (tam/px) em vez da imagem inteira",
                "5 base, mas junto da origem (0,0)",
                "6 base + Brilho/Contraste/Fade explicitos",
                "7 sem def.Load()",
                "8 base, sem GRIDMODE e sem IMAGEFRAME",
                "9 base + SetClipBoundaryToWholeImage (contorno de recorte)",
            };

            // These two lists accumulate across all variants and are the only record the cleanup
            // uses, so anything created must be added to them.
            List<ObjectId> criados = new List<ObjectId>();
            List<string> defsNomes = new List<string>();
            ed.WriteMessage("\n=== GMRASTERTESTE: " + variantes.Length +
                " variantes. Apos cada uma, observe se aparece o aviso 'Atualizacao de tela interrompida'. ===\n");

            for (int i = 0; i < variantes.Length; i++)
            {
                // Worked numbers: i = 0 starts at centro.X - 400 and i = 8 at centro.X + 560. With
                // 100-unit images, the 120 step leaves a 20-unit gap.
                double x = centro.X - 400 + i * 120;   // passo de 120u: nenhuma toca a outra
                double y = centro.Y;
                // Variant 5 (i == 4) overrides the position and goes to the drawing origin, which
                // may be outside the current view.
                if (i == 4) { x = 0; y = 0; }
                Diag.M("RASTERTESTE variante " + variantes[i] + " : criar");

                try
                {
                    // Each variant takes its own lock and transaction, so a failure in one rolls
                    // back only that variant and the loop moves on.
                    using (DocumentLock lck = doc.LockDocument())
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // A drawing that never held an image may have no image dictionary, so it
                        // is created on first use.
                        ObjectId dict = RasterImageDef.GetImageDictionary(db);
                        if (dict.IsNull) dict = RasterImageDef.CreateImageDictionary(db);
                        DBDictionary nd = (DBDictionary)tr.GetObject(dict, OpenMode.ForWrite);
                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                        // The index plus six hex characters of a new Guid make the key unique, so
                        // a rerun does not hit a definition left in the dictionary. SetAt with an
                        // existing key would replace that entry.
                        string nome = "GMTESTE_" + i + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                        RasterImageDef def = new RasterImageDef();
                        def.SourceFileName = png;
                        // The definition is put in the dictionary first and then registered with
                        // the transaction, and the id SetAt returns links the image to it.
                        ObjectId defId = nd.SetAt(nome, def);
                        tr.AddNewlyCreatedDBObject(def, true);
                        // The name is recorded before the commit, so the cleanup may look for a
                        // name whose transaction failed. It checks Contains before erasing.
                        defsNomes.Add(nome);

                        // Variant 7 (i == 6) skips loading. In the other variants, a load error is
                        // logged and the insert goes on.
                        if (i != 6)
                        {
                            try { def.Load(); } catch (System.Exception exl) { Diag.M("  Load falhou: " + exl.Message); }
                        }

                        RasterImage img = new RasterImage();
                        // SetDatabaseDefaults takes layer, color and similar properties from the
                        // current drawing settings before the specific properties below are set.
                        img.SetDatabaseDefaults();
                        img.ImageDefId = defId;
                        // The orientation origin is the lower-left corner, and u and v are the
                        // horizontal and vertical axes: 100 units each except in variant 4.
                        Vector3d u = (i == 3) ? new Vector3d(tam / pixPorUnidade, 0, 0) : new Vector3d(tam, 0, 0);
                        Vector3d v = (i == 3) ? new Vector3d(0, tam / pixPorUnidade, 0) : new Vector3d(0, tam, 0);
                        img.Orientation = new CoordinateSystem3d(new Point3d(x, y, 0), u, v);
                        img.ShowImage = true;
                        // variante 2 - so Show, sem Transparent
                        img.DisplayOptions = (i == 1) ? ImageDisplayOptions.Show
                                                      : (ImageDisplayOptions.Show | ImageDisplayOptions.Transparent);

                        if (i == 5)   // variante 6: valores de ajuste explicitos
                        {
                            try
                            {
                                img.Brightness = 50;
                                img.Contrast = 50;
                                img.Fade = 0;
                            }
                            catch (System.Exception exb) { Diag.M("  BCF falhou: " + exb.Message); }
                        }

                        // Appending and registering come before the clip and association steps
                        // below, so those steps act on an entity already in model space.
                        ms.AppendEntity(img);
                        tr.AddNewlyCreatedDBObject(img, true);

                        if (i == 8)   // variante 9: contorno de recorte = imagem inteira
                        {
                            try { img.SetClipBoundaryToWholeImage(); }
                            catch (System.Exception exc) { Diag.M("  clip: " + exc.GetType().Name + " " + exc.Message); }
                        }

                        // Every variant except variant 3 (i == 2) links the image to its
                        // definition. A failure is logged by exception type only and does not stop
                        // the commit.
                        if (i != 2)   // variante 3 - sem AssociateRasterDef
                        {
                            try { img.AssociateRasterDef(def); }
                            catch (System.Exception exa) { Diag.M("  Associate: " + exa.GetType().Name); }
                        }

                        // The id is taken before Commit. If Commit throws, the id stays in the
                        // list and the cleanup's per-item catch absorbs the failed erase.
                        criados.Add(img.ObjectId);
                        tr.Commit();
                    }
                }
                catch (System.Exception ex)
                {
                    Diag.M("  variante falhou: " + ex);
                    ed.WriteMessage("\n  falhou: " + ex.Message);
                }

                // variante 8: GRIDMODE e IMAGEFRAME desligados durante a atualizacao da tela
                object grid = null, imgfrm = null;
                // An old value is saved only when reading it succeeds. A null leaves that variable
                // unrestored below, and a failed set leaves it as it was.
                if (i == 7)
                {
                    try { grid = Application.GetSystemVariable("GRIDMODE"); Application.SetSystemVariable("GRIDMODE", 0); }
                    catch { }
                    try { imgfrm = Application.GetSystemVariable("IMAGEFRAME"); Application.SetSystemVariable("IMAGEFRAME", 0); }
                    catch { }
                }
                Diag.M("RASTERTESTE variante " + (i + 1) + " : atualizar tela");
                // The redraw is called after the lock and transaction are released and runs even
                // when the variant failed, so every prompt follows a redraw.
                VistaHelper.Regen(ed);
                Diag.M("RASTERTESTE variante " + (i + 1) + " : tela ok");
                // Variant 5 sits at the origin, so the message tells the user to zoom to extents
                // to find it.
                ed.WriteMessage("\nVariante " + variantes[i] + (i == 4 ? "  [em 0,0 - use ZOOM EXTENSOES para ve-la]" : "  [a direita da anterior]"));

                // The typed answer is ignored; only the prompt status is used.
                PromptResult pr2 = ed.GetString("\n  Apareceu o aviso de tela? Anote o numero e pressione ENTER para a proxima (ESC encerra): ");
                // restaura as variaveis alteradas
                if (grid != null)
                {
                    try { Application.SetSystemVariable("GRIDMODE", grid); } catch { }
                }
                if (imgfrm != null)
                {
                    try { Application.SetSystemVariable("IMAGEFRAME", imgfrm); } catch { }
                }
                // Only Cancel ends the loop, and other statuses advance to the next variant. The
                // system variables are restored before this check, so leaving early still puts
                // them back.
                if (pr2.Status == PromptStatus.Cancel) break;
            }

            // limpeza - apaga do desenho as imagens e definicoes de teste
            try
            {
                // Cleanup runs once after the loop, whether it finished or was cancelled. It
                // erases images first and then their definitions by recorded name, and each erase
                // is guarded so one failure does not stop the rest.
                using (DocumentLock lck = doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId oid in criados)
                    {
                        try { ((Entity)tr.GetObject(oid, OpenMode.ForWrite)).Erase(); } catch { }
                    }
                    // The dictionary is looked up again because no id was kept from the loop. If
                    // it is null, no definition was ever added to it.
                    ObjectId dict = RasterImageDef.GetImageDictionary(db);
                    if (!dict.IsNull)
                    {
                        DBDictionary nd = (DBDictionary)tr.GetObject(dict, OpenMode.ForWrite);
                        foreach (string nm in defsNomes)
                        {
                            try { if (nd.Contains(nm)) tr.GetObject(nd.GetAt(nm), OpenMode.ForWrite).Erase(); }
                            catch { }
                        }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Diag.M("limpeza do teste falhou: " + ex.Message); }

            ed.WriteMessage("\nTeste concluido; as imagens de teste foram apagadas. Envie a anotacao das variantes com aviso.\n");
        }

        // Gera um PNG de teste (elipse em degrade e o nome; fundo transparente quando argb),
        // opcionalmente coberto de ruido aleatorio.
        private static string GerarPng(string pasta, string nome, int lado, bool argb, bool ruido = false)
        {
            // CreateDirectory returns without error when the folder already exists, so repeated
            // calls share one folder.
            Directory.CreateDirectory(pasta);
            string arq = Path.Combine(pasta, nome + ".png");
            // ARGB uses 32 bits per pixel with alpha; RGB uses 24 bits and has no transparency.
            using (var bmp = new System.Drawing.Bitmap(lado, lado,
                argb ? System.Drawing.Imaging.PixelFormat.Format32bppArgb : System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                if (argb) g.Clear(System.Drawing.Color.Transparent);
                else g.Clear(System.Drawing.Color.DarkOliveGreen);
                // Worked numbers for lado = 256: with integer division, the ellipse starts at
                // 25,25 and is 204 pixels wide and high.
                using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new System.Drawing.Rectangle(0, 0, lado, lado), System.Drawing.Color.OrangeRed, System.Drawing.Color.SteelBlue, 45f))
                    g.FillEllipse(br, lado / 10, lado / 10, lado * 8 / 10, lado * 8 / 10);
                // The font size is lado / 12 with a floor of 12, giving 21 at 256 px and 341 at
                // 4096 px.
                using (var fonte = new System.Drawing.Font("Arial", Math.Max(12, lado / 12), System.Drawing.FontStyle.Bold))
                    g.DrawString(nome, fonte, System.Drawing.Brushes.White, lado / 8f, lado / 2.3f);
                if (ruido)
                {
                    // bytes aleatorios, que a compressao do PNG nao consegue reduzir
                    var rnd = new Random(lado + nome.Length);
                    // LockBits exposes the raw pixel rows. Each row is overwritten whole, so the
                    // ellipse and text drawn above are replaced by noise.
                    var bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, lado, lado),
                        System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat);
                    int bpp = argb ? 4 : 3;
                    // The buffer is one stride long, which can exceed lado * bpp because of row
                    // padding, but only lado * bpp bytes are copied per row. Abs covers a negative
                    // stride.
                    byte[] linha = new byte[Math.Abs(bd.Stride)];
                    for (int yy = 0; yy < lado; yy++)
                    {
                        rnd.NextBytes(linha);
                        if (argb)
                        {
                            // Pixels are stored as blue, green, red, alpha, so every fourth byte
                            // from offset 3 is alpha and xx / 4 is the pixel column. For lado =
                            // 2048, columns 342 to 1705 are opaque and the rest are fully
                            // transparent.
                            for (int xx = 3; xx < lado * 4; xx += 4)   // alpha: opaco so na faixa central
                                linha[xx] = (xx / 4 > lado / 6 && xx / 4 < lado * 5 / 6) ? (byte)255 : (byte)0;
                        }
                        // Scan0 + yy * Stride addresses row yy even when the stride is negative.
                        System.Runtime.InteropServices.Marshal.Copy(linha, 0, bd.Scan0 + yy * bd.Stride, lado * bpp);
                    }
                    // UnlockBits comes before Save so that the written bytes are part of the saved
                    // bitmap.
                    bmp.UnlockBits(bd);
                }
                bmp.Save(arq, System.Drawing.Imaging.ImageFormat.Png);
            }
            return arq;
        }

        // ===== Teste uma-por-uma: imagens SINTETICAS de 256 a 4096 px, RGB e ARGB, com
        // desenho simples ou ruido aleatorio, e por fim um lote de 9 numa so transacao.
        [CommandMethod("GMRASTERTESTE2")]
        public void RasterTeste2()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // The generated PNGs stay in this temp folder; only the drawing objects are erased at
            // the end.
            string pasta = Path.Combine(Path.GetTempPath(), "GM_teste_raster");
            Point2d centro = ed.GetCurrentView().CenterPoint;
            double tam = 100.0;

            // Fotoreal is passed to GerarPng as its noise flag. Transparent chooses the display
            // flags, and OrdemFundo enables the draw-order step.
            var casos = new (string Letra, int Px, bool Argb, bool Transparent, bool Fotoreal, bool OrdemFundo)[]
            {
                ("A-256-RGB", 256, false, true, false, false),
                ("B-256-ARGB", 256, true, true, false, false),
                ("C-1024-RGB", 1024, false, true, false, false),
                ("D-1024-ARGB", 1024, true, true, false, false),
                ("E-2048-RGB", 2048, false, true, false, false),
                ("F-2048-ARGB", 2048, true, true, false, false),
                ("G-4096-RGB", 4096, false, true, false, false),
                ("H-4096-ARGB", 4096, true, true, false, false),
                ("I-2048-ARGB-sem-Transparent", 2048, true, false, false, false),
                ("J-2048-RGB-FOTO", 2048, false, true, true, false),
                ("K-2048-ARGB-FOTO", 2048, true, true, true, false),
                ("L-4096-ARGB-FOTO", 4096, true, true, true, false),
                ("M-2048-ARGB-FOTO-com-ordem-de-desenho", 2048, true, true, true, true),
                       };

            var criados = new List<ObjectId>();
            var nomes = new List<string>();
            ed.WriteMessage("\n=== GMRASTERTESTE2: " + casos.Length + " imagens sinteticas (RGB x ARGB, 256..4096 px). Anote em qual aparece o aviso. ===\n");

            for (int i = 0; i < casos.Length; i++)
            {
                var c = casos[i];
                string png;
                // If generation fails, the case is skipped without inserting, redrawing or
                // prompting.
                try { png = GerarPng(pasta, c.Letra, c.Px, c.Argb, c.Fotoreal); }
                catch (System.Exception ex) { Diag.M("TESTE2 gerar " + c.Letra + " falhou: " + ex.Message); continue; }
                // The file size is shown in whole kilobytes, truncated by integer division.
                Diag.M("TESTE2 " + c.Letra + " : inserir (" + (new FileInfo(png).Length / 1024) + " KB)");

                try
                {
                    using (DocumentLock lck = doc.LockDocument())
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        ObjectId dict = RasterImageDef.GetImageDictionary(db);
                        if (dict.IsNull) dict = RasterImageDef.CreateImageDictionary(db);
                        DBDictionary nd = (DBDictionary)tr.GetObject(dict, OpenMode.ForWrite);
                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                        // Five hex characters of a new Guid keep each key distinct across runs and
                        // cases.
                        string nome = "GMT2_" + c.Letra + "_" + Guid.NewGuid().ToString("N").Substring(0, 5);
                        RasterImageDef def = new RasterImageDef();
                        def.SourceFileName = png;
                        ObjectId defId = nd.SetAt(nome, def);
                        tr.AddNewlyCreatedDBObject(def, true);
                        nomes.Add(nome);

                        try { def.Load(); } catch (System.Exception ex) { Diag.M("  Load falhou: " + ex.Message); }

                        RasterImage img = new RasterImage();
                        img.SetDatabaseDefaults();
                        img.ImageDefId = defId;
                        // Worked numbers: case A sits at centro.X - 450 and case M (i = 12) at
                        // centro.X + 810. A 105 step leaves 5 units between the 100-unit images.
                        img.Orientation = new CoordinateSystem3d(
                            new Point3d(centro.X - 450 + i * 105, centro.Y, 0),
                            new Vector3d(tam, 0, 0), new Vector3d(0, tam, 0));
                        img.ShowImage = true;
                        img.DisplayOptions = c.Transparent ? (ImageDisplayOptions.Show | ImageDisplayOptions.Transparent) : ImageDisplayOptions.Show;
                        ms.AppendEntity(img);
                        tr.AddNewlyCreatedDBObject(img, true);
                        // The link to the definition goes through Entidades.RasterHelper.Associar
                        // after the image is registered, instead of the direct AssociateRasterDef
                        // call used by the first command.
                        Entidades.RasterHelper.Associar(img, def);

                        // caso M: manda a imagem para o fundo da ordem de desenho
                        if (c.OrdemFundo)
                        {
                            try
                            {
                                // The draw order table belongs to model space, and MoveToBottom
                                // places this image beneath the other model space entities in
                                // drawing order.
                                var ord = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
                                var col = new ObjectIdCollection();
                                col.Add(img.ObjectId);
                                ord.MoveToBottom(col);
                            }
                            catch (System.Exception ex) { Diag.M("  ordem falhou: " + ex.Message); }
                        }

                        criados.Add(img.ObjectId);
                        tr.Commit();
                    }
                }
                catch (System.Exception ex) { Diag.M("  inserir falhou: " + ex); ed.WriteMessage("\n  falhou: " + ex.Message); }

                VistaHelper.Regen(ed);
                Diag.M("TESTE2 " + c.Letra + " : tela ok");
                ed.WriteMessage("\nImagem " + c.Letra);
                PromptResult pc = ed.GetString("\n  Apareceu o aviso de tela? Anote a letra e pressione ENTER para a proxima (ESC encerra): ");
                // Cancel stops the single-image cases, but the batch below still runs.
                if (pc.Status == PromptStatus.Cancel) break;
            }

            // lote de 9 imagens com ruido, inseridas numa unica transacao
            try
            {
                Diag.M("TESTE2 N-lote-de-9 : gerar");
                var loteDef = new List<string>();
                // All nine 2048-pixel ARGB noise files are written before the lock is taken, so
                // the transaction covers only database work.
                for (int k = 0; k < 9; k++) loteDef.Add(GerarPng(pasta, "lote" + k, 2048, true, true));
                Diag.M("TESTE2 N-lote-de-9 : inserir");
                using (DocumentLock lck = doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // There is no CreateImageDictionary call here, so the batch relies on the
                    // dictionary made by the loop. If that dictionary is missing, the exception is
                    // caught below and the whole batch is skipped.
                    ObjectId dict = RasterImageDef.GetImageDictionary(db);
                    DBDictionary nd = (DBDictionary)tr.GetObject(dict, OpenMode.ForWrite);
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    // All nine definitions and images share one transaction and one commit, unlike
                    // the loop's one transaction per image.
                    for (int k = 0; k < 9; k++)
                    {
                        string nome = "GMT2_lote" + k + "_" + Guid.NewGuid().ToString("N").Substring(0, 5);
                        RasterImageDef def = new RasterImageDef();
                        def.SourceFileName = loteDef[k];
                        ObjectId defId = nd.SetAt(nome, def);
                        tr.AddNewlyCreatedDBObject(def, true);
                        nomes.Add(nome);
                        try { def.Load(); } catch { }
                        RasterImage img = new RasterImage();
                        img.SetDatabaseDefaults();
                        img.ImageDefId = defId;
                        // k % 3 picks the column and k / 3 the row, so k = 4 lands at centro.X -
                        // 50, centro.Y - 250. The 100-unit step equals the image size, so
                        // neighbours touch, and the top row starts 150 units below the loop's
                        // images.
                        img.Orientation = new CoordinateSystem3d(
                            new Point3d(centro.X - 150 + (k % 3) * 100, centro.Y - 150 - (k / 3) * 100, 0),
                            new Vector3d(tam, 0, 0), new Vector3d(0, tam, 0));
                        img.ShowImage = true;
                        img.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
                        ms.AppendEntity(img);
                        tr.AddNewlyCreatedDBObject(img, true);
                        Entidades.RasterHelper.Associar(img, def);
                        try
                        {
                            var ord = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
                            var col = new ObjectIdCollection();
                            col.Add(img.ObjectId);
                            ord.MoveToBottom(col);
                        }
                        catch { }
                        criados.Add(img.ObjectId);
                    }
                    tr.Commit();
                }
                // The redraw and the prompt happen once for the whole batch.
                VistaHelper.Regen(ed);
                Diag.M("TESTE2 N-lote-de-9 : tela ok");
                ed.WriteMessage("\nImagem N (lote de 9 fotos 2048 ARGB numa transacao, abaixo das anteriores)");
                // The answer is not read; this prompt only pauses before the cleanup.
                ed.GetString("\n  Apareceu o aviso de tela? Anote N e pressione ENTER para terminar: ");
            }
            catch (System.Exception ex) { Diag.M("TESTE2 lote falhou: " + ex); }

            try
            {
                using (DocumentLock lck = doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Only images are erased here, so the definitions created by this command
                    // remain in the image dictionary.
                    foreach (ObjectId oid in criados)
                        try { ((Entity)tr.GetObject(oid, OpenMode.ForWrite)).Erase(); } catch { }
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Diag.M("limpeza TESTE2 falhou: " + ex.Message); }
            ed.WriteMessage("\nTeste concluido; as imagens foram apagadas (as definicoes ficam no dicionario, sem problema).\n");
        }

        // Le largura e altura do cabecalho de um arquivo PNG.
        private static (int w, int h) PngTamanho(string arq)
        {
            // IHDR apos a assinatura de 8 bytes: largura e altura em 4 bytes big-endian cada
            using (var fs = File.OpenRead(arq))
            {
                // The 33 bytes cover the 8-byte signature, the IHDR length and type (8 bytes), its
                // 13 data bytes and its 4-byte CRC. Width sits at offsets 16 to 19 and height at
                // 20 to 23.
                byte[] b = new byte[33];
                // If the file holds fewer than 33 bytes, the unread bytes stay zero.
                fs.Read(b, 0, 33);
                // Big-endian assembly: the bytes 00 00 01 00 give 256.
                int w = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
                int h = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
                return (w, h);
            }
        }

    }
}
