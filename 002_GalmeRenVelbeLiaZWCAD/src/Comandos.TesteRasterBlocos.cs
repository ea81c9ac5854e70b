/*
 * Two interactive commands take the block PNGs from the newest *.blocos folder and place them in
 * model space as raster images. Each command then times a series of zooms, waits for the user's
 * reply and erases the images, once for each of its four variants. Both read the pixel size and
 * map origin from the first file's name and each tile's row and column from its own name, and
 * place every tile by offsetting that origin in 2048-pixel steps. Converted copies are written as
 * PNGs under the temp folder and reused when they already exist. The first command changes colour
 * depth or pixel size per variant; the second cuts each PNG into pieces of at most 1024 px and
 * varies transparency, colour depth or three system variables.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    // Teste 3: insere os PNG dos blocos como imagens raster em 4 variantes
    // (original, RGB opaco, reduzido a 1024 e a 512 px), mede o zoom e apaga tudo.
    [CommandMethod("GMRASTERTESTE3")]
    public void RasterTeste3()
    {
        Document acadDoc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = acadDoc.Editor;
        Database db = acadDoc.Database;

        // dir stays null when the root folder is absent or has no *.blocos subfolder, because the
        // lookup's exceptions are swallowed and FirstOrDefault yields null. When several match,
        // the most recently written folder wins.
        string dir = null;
        try
        {
            string raiz = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads", "VelbeLia", "mapas.example");
            dir = new DirectoryInfo(raiz).GetDirectories("*.blocos")
                .OrderByDescending(d => d.LastWriteTime)
                .FirstOrDefault()?.FullName;
        }
        catch
        {
        }
        if (dir == null)
        {
            // Reached only when automatic discovery found nothing; surrounding quotes are trimmed
            // so a pasted quoted path still works.
            PromptResult pasta = ed.GetString(new PromptStringOptions("\nPasta *.gm.blocos com os PNG: ") { AllowSpaces = true });
            if (pasta.Status != PromptStatus.OK) return;
            dir = pasta.StringResult.Trim('"');
        }
        if (!Directory.Exists(dir)) { ed.WriteMessage("\nPasta nao encontrada: " + dir + "\n"); return; }

        // Sorting by full path gives a stable insertion order, and the first file alone supplies
        // resolution and origin for the whole set.
        List<string> pngs = Directory.GetFiles(dir, "*.png").OrderBy(f => f).ToList();
        if (pngs.Count == 0) { ed.WriteMessage("\nSem PNG em " + dir + "\n"); return; }

        // Seven numeric groups must match: group 1 is the pixel size in centimetres, group 2 the X
        // origin and group 5 the Y origin, and the rest are matched but not read.
        Match nome = Regex.Match(Path.GetFileNameWithoutExtension(pngs[0]),
            @"_(\d+)cm_(\d+)_(\d+)_(\d+)_(\d+)_(\d+)_(\d+)$");
        if (!nome.Success) { ed.WriteMessage("\nNome fora do padrao: " + pngs[0] + "\n"); return; }
        // Example: a name containing "_50cm_" gives 50 / 100 = 0.5 drawing units per pixel.
        double res = int.Parse(nome.Groups[1].Value) / 100.0;
        double origemX = double.Parse(nome.Groups[2].Value);
        double origemY = double.Parse(nome.Groups[5].Value);
        ed.WriteMessage("\nBlocos: " + pngs.Count + " em " + dir + " (res " + res + " m/px)\n");

        // Fixed folder shared across runs, so copies written earlier are reused through the
        // File.Exists check instead of being regenerated.
        string tmp = Path.Combine(Path.GetTempPath(), "GM_teste3");
        Directory.CreateDirectory(tmp);
        string[] variantes =
        {
            "1 ORIGINAL (RGBA 2048, como o plugin faz)",
            "2 RGB OPACO (sem canal alfa)",
            "3 RGBA reduzido a 1024 px",
            "4 RGBA reduzido a 512 px"
        };

        for (int p = 0; p < variantes.Length; p++)
        {
            ed.WriteMessage("\n--- Variante " + variantes[p] + " ---");
            var ids = new List<ObjectId>();
            var nomesDef = new List<string>();
            // Extents of every image inserted in this variant; primeiro lets the first image set
            // them directly, so they remain 0 when nothing is inserted.
            double minX = 0, minY = 0, maxX = 0, maxY = 0;
            bool primeiro = true;

            try
            {
                using (DocumentLock trava = acadDoc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The image dictionary has to exist before any RasterImageDef can be stored in
                    // it, so it is created on first use.
                    ObjectId dictId = RasterImageDef.GetImageDictionary(db);
                    if (dictId.IsNull)
                        dictId = RasterImageDef.CreateImageDictionary(db);
                    var dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
                    var ms = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                    foreach (string png in pngs)
                    {
                        // The last two numbers of each name are read as the tile's row and column
                        // in the 2048-pixel grid.
                        Match rc = Regex.Match(Path.GetFileNameWithoutExtension(png), @"_(\d+)_(\d+)$");
                        int linha = int.Parse(rc.Groups[1].Value);
                        int coluna = int.Parse(rc.Groups[2].Value);
                        (int largura, int altura) = PngTamanho(png);

                        string arquivo = png;
                        // Variant 0 uses the original file; the other variants write a converted
                        // copy named with a "v1_", "v2_" or "v3_" prefix.
                        if (p > 0)
                        {
                            arquivo = Path.Combine(tmp, "v" + p + "_" + Path.GetFileName(png));
                            if (!File.Exists(arquivo))
                            {
                                using (var origem = new Bitmap(png))
                                {
                                    // Example for a 2048 x 2048 tile: variant 1 keeps 2048,
                                    // variant 2 gives 1024 and variant 3 gives 512, while Math.Max
                                    // keeps at least 1 pixel for tiny tiles.
                                    int w = p == 1 ? largura : p == 2 ? Math.Max(1, largura / 2) : Math.Max(1, largura / 4);
                                    int h = p == 1 ? altura : p == 2 ? Math.Max(1, altura / 2) : Math.Max(1, altura / 4);
                                    using (var destino = new Bitmap(w, h,
                                        p == 1 ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb))
                                    using (Graphics g = Graphics.FromImage(destino))
                                    {
                                        // Clearing to black first makes formerly transparent
                                        // pixels black in the 24-bit copy, which has no alpha
                                        // channel.
                                        if (p == 1) g.Clear(Color.Black);
                                        g.DrawImage(origem, 0, 0, w, h);
                                        destino.Save(arquivo, ImageFormat.Png);
                                    }
                                }
                            }
                        }

                        // The random four-hex suffix keeps dictionary keys distinct between runs,
                        // since the variant/row/column part repeats every time.
                        string nomeDef = "GMT3_" + p + "_" + linha + "_" + coluna + "_"
                            + Guid.NewGuid().ToString("N").Substring(0, 4);
                        var def = new RasterImageDef { SourceFileName = arquivo };
                        ObjectId defId = dict.SetAt(nomeDef, def);
                        tr.AddNewlyCreatedDBObject(def, true);
                        nomesDef.Add(nomeDef);
                        // A failed load is passed to Diag.M, and the image entity is still created
                        // pointing at that definition.
                        try
                        {
                            def.Load();
                        }
                        catch (System.Exception exLoad)
                        {
                            Diag.M("  T3 Load falhou: " + exLoad.Message);
                        }

                        // Placement always uses the 2048-pixel grid and the original pixel size,
                        // so a reduced copy covers the same area as its source. Example: res 0.5,
                        // row 1 and column 2 give x0 = origemX + 2048 and a top edge at origemY -
                        // 1024.
                        double x0 = origemX + coluna * 2048 * res;
                        double yTopo = origemY - linha * 2048 * res;
                        double larguraM = largura * res;
                        double alturaM = altura * res;

                        var img = new RasterImage();
                        img.SetDatabaseDefaults();
                        img.ImageDefId = defId;
                        // The orientation origin is the lower-left corner, hence yTopo - alturaM;
                        // the two vectors carry the full width and height in drawing units.
                        img.Orientation = new CoordinateSystem3d(
                            new Point3d(x0, yTopo - alturaM, 0),
                            new Vector3d(larguraM, 0, 0),
                            new Vector3d(0, alturaM, 0));
                        img.ShowImage = true;
                        img.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
                        ms.AppendEntity(img);
                        tr.AddNewlyCreatedDBObject(img, true);
                        // Associar is called only after both the definition and the entity have
                        // been added to the database.
                        RasterHelper.Associar(img, def);
                        ids.Add(img.ObjectId);

                        if (primeiro)
                        {
                            minX = x0;
                            maxY = yTopo;
                            maxX = x0 + larguraM;
                            minY = yTopo - alturaM;
                            primeiro = false;
                        }
                        else
                        {
                            minX = Math.Min(minX, x0);
                            minY = Math.Min(minY, yTopo - alturaM);
                            maxX = Math.Max(maxX, x0 + larguraM);
                            maxY = Math.Max(maxY, yTopo);
                        }
                    }
                    // Commit comes only after every PNG is handled; an exception skips it, and the
                    // variant's insertions are discarded when the transaction is disposed.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Diag.M("T3 inserir falhou: " + ex);
                ed.WriteMessage("\n  falhou: " + ex.Message);
            }
            Diag.M("T3 variante " + (p + 1) + " : inseridos " + ids.Count);

            // Extents are padded by 10% so the images fit inside the view with a margin.
            double centroX = (minX + maxX) / 2.0;
            double centroY = (minY + maxY) / 2.0;
            double largVista = (maxX - minX) * 1.1;
            double altVista = (maxY - minY) * 1.1;
            // Each factor scales the view size, so 16 shows sixteen times the padded extents
            // (zoomed out) and 0.25 a quarter of them (zoomed in). The sequence returns to 1
            // between the moves.
            foreach (double fator in new[] { 1.0, 4.0, 16.0, 4.0, 1.0, 0.25, 1.0 })
            {
                try
                {
                    using (ViewTableRecord vista = VistaHelper.Nova())
                    {
                        vista.CenterPoint = new Point2d(centroX, centroY);
                        vista.Width = largVista * fator;
                        vista.Height = altVista * fator;
                        // The measured time covers applying the view and the regeneration
                        // requested through VistaHelper.
                        DateTime inicio = DateTime.Now;
                        VistaHelper.Aplicar(ed, vista);
                        VistaHelper.Regen(ed);
                        Diag.M("T3 variante " + (p + 1) + " zoom x" + fator + " : "
                            + (DateTime.Now - inicio).TotalMilliseconds.ToString("F0") + " ms");
                    }
                }
                catch (System.Exception exZoom)
                {
                    Diag.M("T3 zoom falhou: " + exZoom.Message);
                }
            }

            ed.WriteMessage("\nVariante " + variantes[p] + " pronta: faca zoom out/in com o MOUSE e veja se aparece o aviso.");
            // The typed text is not kept; only a Cancel status is acted on, and only after
            // cleanup.
            PromptResult resposta = ed.GetString("\n  Anote o numero da variante se apareceu o aviso. ENTER = proxima (ESC encerra): ");

            try
            {
                // Erasing runs in its own locked transaction, and a failure on one id is ignored
                // so the remaining images are still erased.
                using (DocumentLock trava = acadDoc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in ids)
                    {
                        try
                        {
                            ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();
                        }
                        catch
                        {
                        }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception exLimpa)
            {
                Diag.M("T3 limpeza falhou: " + exLimpa.Message);
            }

            // Checked after cleanup, so pressing ESC still removes the current variant's images
            // before the loop stops.
            if (resposta.Status == PromptStatus.Cancel) break;
        }
        ed.WriteMessage("\nTeste concluido; as imagens de teste foram apagadas.\n");
    }

    /// <summary>
    /// Teste 4: divide cada PNG em imagens de ate 1024 px (uma entidade raster por pedaco) e mede
    /// o zoom em 4 variantes: RGBA Show|Transparent, RGB opaco, RGBA so Show e RGBA sem
    /// IMAGEFRAME/GRIDMODE/UCSICON. Os tempos e a resposta do usuario vao para o Diag.
    /// </summary>
    [CommandMethod("GMRASTERTESTE4")]
    public void RasterTeste4()
    {
        Document acadDoc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = acadDoc.Editor;
        Database db = acadDoc.Database;

        string dir = null;
        try
        {
            string raiz = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads", "VelbeLia", "mapas.example");
            dir = new DirectoryInfo(raiz).GetDirectories("*.blocos")
                .OrderByDescending(d => d.LastWriteTime)
                .FirstOrDefault()?.FullName;
        }
        catch
        {
        }
        // Unlike GMRASTERTESTE3, this command has no prompt fallback and stops when no folder is
        // found.
        if (dir == null) { ed.WriteMessage("\nSem pasta *.blocos em Downloads.\n"); return; }

        List<string> pngs = Directory.GetFiles(dir, "*.png").OrderBy(f => f).ToList();
        if (pngs.Count == 0) { ed.WriteMessage("\nSem PNG em " + dir + "\n"); return; }
        Match nome = Regex.Match(Path.GetFileNameWithoutExtension(pngs[0]),
            @"_(\d+)cm_(\d+)_(\d+)_(\d+)_(\d+)_(\d+)_(\d+)$");
        if (!nome.Success) { ed.WriteMessage("\nNome fora do padrao.\n"); return; }
        double res = int.Parse(nome.Groups[1].Value) / 100.0;
        double origemX = double.Parse(nome.Groups[2].Value);
        double origemY = double.Parse(nome.Groups[5].Value);

        // A separate temp folder keeps these piece files apart from the copies made by
        // GMRASTERTESTE3.
        string tmp = Path.Combine(Path.GetTempPath(), "GM_teste4");
        Directory.CreateDirectory(tmp);
        string[] variantes =
        {
            "A RGBA 1024 Show|Transparent (como o plugin)",
            "B RGB opaco 1024",
            "C RGBA 1024 so Show",
            "D RGBA 1024 sem IMAGEFRAME/grade/ViewCube"
        };

        for (int n = 0; n < variantes.Length; n++)
        {
            ed.WriteMessage("\n=== Variante " + variantes[n] + " ===");
            Diag.M("T4 variante " + variantes[n]);
            var ids = new List<ObjectId>();
            // Bounds start at the extreme values so the first piece replaces them through Min and
            // Max, with no first-item flag.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            // Holds the previous values of the three variables in variant D; a slot left null
            // because the read failed is not restored.
            object[] valoresAntigos = new object[3];
            string[] variaveis = { "IMAGEFRAME", "GRIDMODE", "UCSICON" };

            try
            {
                using (DocumentLock trava = acadDoc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    ObjectId dictId = RasterImageDef.GetImageDictionary(db);
                    if (dictId.IsNull)
                        dictId = RasterImageDef.CreateImageDictionary(db);
                    var dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
                    var ms = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                    foreach (string png in pngs)
                    {
                        Match rc = Regex.Match(Path.GetFileNameWithoutExtension(png), @"_(\d+)_(\d+)$");
                        int linhaBloco = int.Parse(rc.Groups[1].Value);
                        int colunaBloco = int.Parse(rc.Groups[2].Value);
                        (int largura, int altura) = PngTamanho(png);

                        using (var origem = new Bitmap(png))
                        {
                            // Pieces tile each block in 1024-pixel steps. Example: a 2048 x 1500
                            // PNG gives columns of 1024 and 1024 and rows of 1024 and 476, four
                            // pieces in all.
                            for (int linha = 0; linha * 1024 < altura; linha++)
                            {
                                for (int coluna = 0; coluna * 1024 < largura; coluna++)
                                {
                                    int w = Math.Min(1024, largura - coluna * 1024);
                                    int h = Math.Min(1024, altura - linha * 1024);
                                    // The name encodes variant, block row/column and piece
                                    // row/column, so each piece gets its own cached file.
                                    string arquivo = Path.Combine(tmp, "v" + n + "_" + linhaBloco + "_"
                                        + colunaBloco + "_" + linha + "_" + coluna + ".png");
                                    if (!File.Exists(arquivo))
                                    {
                                        using (var destino = new Bitmap(w, h,
                                            n == 1 ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb))
                                        using (Graphics g = Graphics.FromImage(destino))
                                        {
                                            if (n == 1) g.Clear(Color.Black);
                                            // Copies the source rectangle at the piece's pixel
                                            // offset into the top-left of the new bitmap at the
                                            // same size, without scaling.
                                            g.DrawImage(origem, new Rectangle(0, 0, w, h),
                                                new Rectangle(coluna * 1024, linha * 1024, w, h), GraphicsUnit.Pixel);
                                            destino.Save(arquivo, ImageFormat.Png);
                                        }
                                    }

                                    // linha and coluna are appended as plain digits side by side,
                                    // so row 1 column 0 gives "10"; the random suffix keeps keys
                                    // distinct.
                                    string nomeDef = "GMT4_" + n + "_" + linhaBloco + "_" + colunaBloco + "_"
                                        + linha + coluna + "_" + Guid.NewGuid().ToString("N").Substring(0, 4);
                                    var def = new RasterImageDef { SourceFileName = arquivo };
                                    ObjectId defId = dict.SetAt(nomeDef, def);
                                    tr.AddNewlyCreatedDBObject(def, true);
                                    // Load failures are ignored here without any record.
                                    try
                                    {
                                        def.Load();
                                    }
                                    catch
                                    {
                                    }

                                    // The piece offset is added to the block offset in pixels
                                    // before scaling. Example: res 0.5, block column 1 and piece
                                    // column 1 give x0 = origemX + (2048 + 1024) * 0.5 = origemX +
                                    // 1536.
                                    double x0 = origemX + (colunaBloco * 2048 + coluna * 1024) * res;
                                    double yTopo = origemY - (linhaBloco * 2048 + linha * 1024) * res;
                                    double larguraM = w * res;
                                    double alturaM = h * res;

                                    var img = new RasterImage();
                                    img.SetDatabaseDefaults();
                                    img.ImageDefId = defId;
                                    img.Orientation = new CoordinateSystem3d(
                                        new Point3d(x0, yTopo - alturaM, 0),
                                        new Vector3d(larguraM, 0, 0),
                                        new Vector3d(0, alturaM, 0));
                                    img.ShowImage = true;
                                    // Variant C (n == 2) drops the Transparent flag, and every
                                    // other variant keeps Show | Transparent.
                                    img.DisplayOptions = n == 2
                                        ? ImageDisplayOptions.Show
                                        : ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
                                    ms.AppendEntity(img);
                                    tr.AddNewlyCreatedDBObject(img, true);
                                    RasterHelper.Associar(img, def);
                                    ids.Add(img.ObjectId);
                                    minX = Math.Min(minX, x0);
                                    minY = Math.Min(minY, yTopo - alturaM);
                                    maxX = Math.Max(maxX, x0 + larguraM);
                                    maxY = Math.Max(maxY, yTopo);
                                }
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Diag.M("T4 inserir falhou: " + ex);
                ed.WriteMessage("\n  falhou: " + ex.Message);
            }

            ed.WriteMessage("\n  imagens inseridas: " + ids.Count);
            Diag.M("T4 inseridos " + ids.Count);

            // Variant D turns the variables off after the images are inserted and before the
            // zooms, so the timings reflect that state.
            if (n == 3)
            {
                for (int v = 0; v < variaveis.Length; v++)
                {
                    try
                    {
                        valoresAntigos[v] = Application.GetSystemVariable(variaveis[v]);
                        // Each variable is read and then set to 0 on its own, so a failure on one
                        // does not stop the others.
                        Application.SetSystemVariable(variaveis[v], (short)0);
                    }
                    catch
                    {
                    }
                }
            }

            double centroX = (minX + maxX) / 2.0;
            double centroY = (minY + maxY) / 2.0;
            double largVista = (maxX - minX) * 1.1;
            double altVista = (maxY - minY) * 1.1;
            // Factors double from 1 to 1024, zooming progressively out to 1024 times the padded
            // extents, then jump back to 1.
            foreach (double fator in new[] { 1.0, 2.0, 4.0, 8.0, 16.0, 32.0, 64.0, 128.0, 256.0, 512.0, 1024.0, 1.0 })
            {
                ed.WriteMessage("\n  zoom x" + fator + " ...");
                try
                {
                    // Starting from the current view keeps its other settings, so only the centre
                    // and size change.
                    ViewTableRecord vista = ed.GetCurrentView();
                    vista.CenterPoint = new Point2d(centroX, centroY);
                    vista.Width = largVista * fator;
                    vista.Height = altVista * fator;
                    DateTime inicio = DateTime.Now;
                    ed.SetCurrentView(vista);
                    // Six rounds of screen update, message pumping and a 150 ms pause, so each
                    // measured time includes at least 900 ms of sleep.
                    for (int k = 0; k < 6; k++)
                    {
                        ed.UpdateScreen();
                        System.Windows.Forms.Application.DoEvents();
                        System.Threading.Thread.Sleep(150);
                    }
                    double ms = (DateTime.Now - inicio).TotalMilliseconds;
                    Diag.M("T4 variante " + (n + 1) + " zoom x" + fator + " : " + ms.ToString("F0") + " ms");
                    ed.WriteMessage(" ok (" + ms.ToString("F0") + " ms)");
                }
                catch (System.Exception exZoom)
                {
                    Diag.M("T4 zoom falhou: " + exZoom.Message);
                    ed.WriteMessage(" falhou: " + exZoom.Message);
                }
            }

            // The reply is expected to be the factor at which the warning appeared, or 0 if it did
            // not appear.
            PromptResult resposta = ed.GetString("\n  Variante " + variantes[n]
                + ": digite o fator em que apareceu o aviso (ou 0 se nao apareceu) e ENTER (ESC encerra): ");

            // Restoring happens after the user answers, so the variables stay off while the user
            // zooms by hand.
            if (n == 3)
            {
                for (int v = 0; v < variaveis.Length; v++)
                {
                    try
                    {
                        if (valoresAntigos[v] != null)
                            Application.SetSystemVariable(variaveis[v], valoresAntigos[v]);
                    }
                    catch
                    {
                    }
                }
            }

            // The raw text is passed on even when ESC was pressed.
            Diag.M("T4 variante " + (n + 1) + " resposta do usuario: " + resposta.StringResult);

            try
            {
                using (DocumentLock trava = acadDoc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in ids)
                    {
                        try
                        {
                            ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();
                        }
                        catch
                        {
                        }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception exLimpa)
            {
                Diag.M("T4 limpeza falhou: " + exLimpa.Message);
            }

            // Checked after cleanup, so ESC still erases this variant's pieces before the loop
            // ends.
            if (resposta.Status == PromptStatus.Cancel) break;
        }
        ed.WriteMessage("\nTeste 4 concluido; imagens de teste apagadas.\n");
    }
}
