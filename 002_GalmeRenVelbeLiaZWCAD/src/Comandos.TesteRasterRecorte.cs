/*
 * Runs three interactive raster-image experiments on the active drawing, plus small helpers that
 * reset the view, time an action and report the timing. Each command finds the most recently
 * written "*.blocos" folder under the user's Downloads path and reads the first sorted PNG name
 * for the resolution and the placement origin. It reads each PNG's row and column from the last
 * two numbers of its name and inserts the PNGs as RasterImage entities in model space.
 * GMRASTERTESTE5 and GMRASTERTESTE6 split every PNG into 1024-pixel blocks and insert one variant
 * at a time; after each variant they ask the user for 0 or 1 and erase that variant's images.
 * GMRASTERTESTE7 inserts up to nine whole PNGs, either directly or after an await, and zooms
 * around them, leaving the images in the drawing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Bitmap = System.Drawing.Bitmap;
using Color = System.Drawing.Color;
using Graphics = System.Drawing.Graphics;
using Rectangle = System.Drawing.Rectangle;
using GraphicsUnit = System.Drawing.GraphicsUnit;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {

        [CommandMethod("GMRASTERTESTE5")]
        public void RasterTeste5()
        {
            // Works on whichever document is active when the command starts; its editor is used
            // for every prompt and message, and its database for every transaction.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            string pasta = null;
            try
            {
                // Picks the subfolder matching "*.blocos" with the newest LastWriteTime; if the
                // base folder is missing or any other exception is thrown, the empty catch leaves
                // pasta null and the command stops with a message.
                pasta = new DirectoryInfo(System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Downloads", "VelbeLia", "velbelia.example"))
                        .GetDirectories("*.blocos").OrderByDescending(d => d.LastWriteTime)
                        .FirstOrDefault()?.FullName;
            }
            catch { }
            if (pasta == null) { ed.WriteMessage("\nSem pasta *.blocos em Downloads.\n"); return; }

            // Files are sorted by path, and only the first one is used for the shared values
            // parsed below, so all PNGs in the folder are placed from that one name.
            var todos = Directory.GetFiles(pasta, "*.png").OrderBy(f => f).ToList();
            if (todos.Count == 0) { ed.WriteMessage("\nSem arquivos PNG na pasta *.blocos.\n"); return; }
            // The name must end in a number followed by "cm" and then six more numbers; only
            // groups 1, 2 and 5 are read.
            Match mEnv = Regex.Match(
                System.IO.Path.GetFileNameWithoutExtension(todos[0]),
                @"_(\d+)cm_(\d+)_(\d+)_(\d+)_(\d+)_(\d+)_(\d+)$");
            if (!mEnv.Success) { ed.WriteMessage("\nNome fora do padrao.\n"); return; }
            // The number before "cm" divided by 100 gives drawing units per pixel, e.g. "_50cm_"
            // gives res = 0.5.
            double res = int.Parse(mEnv.Groups[1].Value) / 100.0;
            double minX = double.Parse(mEnv.Groups[2].Value);
            double maxY = double.Parse(mEnv.Groups[5].Value);

            // Sub-block PNGs are written to this temp folder; CreateDirectory does nothing if it
            // already exists.
            string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GM_teste5");
            System.IO.Directory.CreateDirectory(tmp);

            // The index v, not the text, selects the behaviour: v == 0 adds the Transparent
            // display flag, v == 1 sets ImageTransparency to false, v >= 2 writes opaque 24-bit
            // blocks, and v == 3 also clips each image.
            string[] variantes = { "A RGBA Show|Transparent (como o plugin)",
                                   "B RGBA so Show, ImageTransparency=false",
                                   "C RGB opaco (sem alfa)",
                                   "D RGB opaco + borda poligonal (clip)" };

            for (int v = 0; v < variantes.Length; v++)
            {
                ed.WriteMessage("\n=== Variante " + variantes[v] + " ===");
                Diag.M("T5 variante " + variantes[v]);

                // Holds the ids of the images inserted for this variant so the cleanup step below
                // can erase exactly those.
                List<ObjectId> inseridos = new List<ObjectId>();
                double ax = double.MaxValue, ay = double.MaxValue, bx = double.MinValue, by = double.MinValue;

                try
                {
                    // The document lock and transaction cover every insertion of the variant, so
                    // an exception anywhere disposes the transaction without Commit and rolls back
                    // all of this variant's objects.
                    using (DocumentLock key = doc.LockDocument())
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // The named image dictionary is created only when the drawing has none
                        // yet; every RasterImageDef below is stored in it under a unique key.
                        ObjectId dictId = RasterImageDef.GetImageDictionary(db);
                        if (dictId.IsNull) dictId = RasterImageDef.CreateImageDictionary(db);
                        DBDictionary imageDict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                        foreach (string arq in todos)
                        {
                            // The last two numbers of the name are read as row and column; if the
                            // name doesn't match, the group values are empty, int.Parse throws,
                            // and the outer catch ends the variant.
                            Match mTile = Regex.Match(System.IO.Path.GetFileNameWithoutExtension(arq), @"_(\d+)_(\d+)$");
                            int linha = int.Parse(mTile.Groups[1].Value), coluna = int.Parse(mTile.Groups[2].Value);
                            // The PNG size is read here as width (Item1) and height (Item2) and
                            // drives the block loops below.
                            var dim = PngTamanho(arq);
                            int larg = dim.Item1, alt = dim.Item2;

                            // Walks the PNG in 1024-pixel steps, rows then columns; e.g. a 2048 x
                            // 1500 PNG gives lx 0..1 and ly 0..1, and the bottom row's blocks are
                            // 476 pixels high.
                            using (Bitmap full = new Bitmap(arq))
                                for (int ly = 0; ly * 1024 < alt; ly++)
                                    for (int lx = 0; lx * 1024 < larg; lx++)
                                    {
                                        // Edge blocks are narrower or shorter: the width is
                                        // whatever is left of the PNG, capped at 1024.
                                        int cw = Math.Min(1024, larg - lx * 1024);
                                        int ch = Math.Min(1024, alt - ly * 1024);
                                        // The block file name holds the variant, row, column and
                                        // block indices; a block file already on disk from an
                                        // earlier run is reused and not redrawn.
                                        string blocoPng = System.IO.Path.Combine(tmp, "v" + v + "_" + linha + "_" + coluna + "_" + ly + "_" + lx + ".png");
                                        if (!System.IO.File.Exists(blocoPng))
                                        {
                                            // Variants 0 and 1 keep an alpha channel (32-bit
                                            // ARGB); variants 2 and 3 use 24-bit RGB with no
                                            // alpha.
                                            using (Bitmap bloco = new Bitmap(cw, ch,
                                                v >= 2 ? System.Drawing.Imaging.PixelFormat.Format24bppRgb
                                                       : System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                                            using (Graphics g = Graphics.FromImage(bloco))
                                            {
                                                // Fills the opaque block with black first, so
                                                // transparent source pixels come out black once
                                                // drawn into a format without alpha.
                                                if (v >= 2) g.Clear(Color.Black);
                                                // Copies the block's source rectangle at pixel scale
                                                // into the top-left corner of the new bitmap.
                                                g.DrawImage(full, new Rectangle(0, 0, cw, ch),
                                                    new Rectangle(lx * 1024, ly * 1024, cw, ch), GraphicsUnit.Pixel);
                                                bloco.Save(blocoPng, System.Drawing.Imaging.ImageFormat.Png);
                                            }
                                        }

                                        // Row and block indices are concatenated as text (ly = 1,
                                        // lx = 0 gives "10"), and four hex characters of a new
                                        // Guid make a repeat of the same key across runs unlikely.
                                        string defName = "GMT5_" + v + "_" + linha + "_" + coluna + "_" + ly + lx + "_" + Guid.NewGuid().ToString("N").Substring(0, 4);
                                        RasterImageDef def = new RasterImageDef { SourceFileName = blocoPng };
                                        ObjectId defId = imageDict.SetAt(defName, def);
                                        tr.AddNewlyCreatedDBObject(def, true);
                                        // A failed Load is ignored; the definition and entity are
                                        // still created.
                                        try { def.Load(); } catch { }

                                        // Assumes 2048-pixel tiles; e.g. coluna = 2, lx = 1, res =
                                        // 0.5 gives left = minX + (4096 + 1024) * 0.5 = minX +
                                        // 2560, and top moves down from maxY the same way by row.
                                        double left = minX + (coluna * 2048 + lx * 1024) * res;
                                        double top = maxY - (linha * 2048 + ly * 1024) * res;
                                        // The block's size in drawing units: a 1024 x 476 block at
                                        // res 0.5 is 512 x 238.
                                        double wR = cw * res, hR = ch * res;

                                        RasterImage ri = new RasterImage();
                                        ri.SetDatabaseDefaults();
                                        ri.ImageDefId = defId;
                                        // The origin is the block's bottom-left corner (top minus
                                        // height), and the two vectors set its width along X and
                                        // height along Y, so the image fills exactly wR by hR.
                                        ri.Orientation = new CoordinateSystem3d(
                                            new Point3d(left, top - hR, 0), new Vector3d(wR, 0, 0), new Vector3d(0, hR, 0));
                                        ri.ShowImage = true;
                                        // Only variant 0 adds the Transparent flag; every other
                                        // variant shows the image without it.
                                        ri.DisplayOptions = (v == 0)
                                            ? (ImageDisplayOptions.Show | ImageDisplayOptions.Transparent)
                                            : ImageDisplayOptions.Show;
                                        ms.AppendEntity(ri);
                                        tr.AddNewlyCreatedDBObject(ri, true);
                                        // Called only after the entity has been appended and added
                                        // to the transaction.
                                        RasterHelper.Associar(ri, def);   // como o plugin

                                        if (v == 1)
                                        {
                                            // A failure here is only logged, so the variant still
                                            // runs with the image as inserted.
                                            try { ri.ImageTransparency = false; }
                                            catch (System.Exception ex) { Diag.M("T5 ImageTransparency: " + ex.Message); }
                                        }
                                        if (v == 3)
                                        {
                                            try
                                            {
                                                Point2dCollection pts = new Point2dCollection();
                                                // The clip polygon sits 4 % inside each edge of the
                                                // block, measured in the block's pixel size; e.g. cw
                                                // = 1024 gives m = 40.96.
                                                double m = cw * 0.04, m2 = ch * 0.04;
                                                pts.Add(new Point2d(m, m2));
                                                pts.Add(new Point2d(cw - m, m2));
                                                pts.Add(new Point2d(cw - m, ch - m2));
                                                pts.Add(new Point2d(m, ch - m2));
                                                // Repeats the first point so the five-point list
                                                // closes the polygon.
                                                pts.Add(new Point2d(m, m2));
                                                ri.SetClipBoundary(ClipBoundaryType.Poly, pts);
                                            }
                                            catch (System.Exception ex) { Diag.M("T5 SetClipBoundary: " + ex.Message); }
                                        }

                                        // The id is recorded only after every step for this block,
                                        // including an optional step that failed and was only
                                        // logged.
                                        inseridos.Add(ri.ObjectId);
                                        ax = Math.Min(ax, left);
                                        ay = Math.Min(ay, top - hR);
                                        bx = Math.Max(bx, left + wR);
                                        by = Math.Max(by, top);
                                    }
                        }
                        // Nothing of the variant reaches the drawing until this Commit; an
                        // exception before it leaves the drawing unchanged.
                        tr.Commit();
                    }
                }
                catch (System.Exception ex)
                {
                    // The log gets the full exception including the stack trace; the command line
                    // gets only its message.
                    Diag.M("T5 inserir falhou: " + ex);
                    ed.WriteMessage("\n  falhou: " + ex.Message);
                }
                // After a rollback this count can still include ids from the aborted transaction;
                // the per-id try in the cleanup absorbs them.
                ed.WriteMessage("\n  imagens inseridas: " + inseridos.Count);
                Diag.M("T5 inseridos " + inseridos.Count);
                ed.WriteMessage("\n  Agora use o MOUSE: zoom out/in grande, pan e desenhe uma POLILINHA por cima das imagens.");

                // The command waits here while the user checks the display; the answer is only
                // logged, and Esc is acted on after cleanup.
                var resp = ed.GetString("\n  Variante " + variantes[v] + ": digite 1 se apareceu o aviso (ou 0 se nao) e ENTER (ESC encerra): ");
                // The log numbers variants from 1, while the prompt shows the letter name.
                Diag.M("T5 variante " + (v + 1) + " resposta do usuario: " + resp.StringResult);

                // limpa as imagens de teste antes da proxima variante
                try
                {
                    // Cleanup runs in its own lock and transaction; each erase has its own try, so
                    // one bad id doesn't stop the others from being erased.
                    using (DocumentLock key = doc.LockDocument())
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in inseridos)
                            try { ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase(); } catch {}
                        tr.Commit();
                    }
                }
                catch (System.Exception ex)
                {
                    Diag.M("T5 limpeza falhou: " + ex.Message);
                }
                // Checked only after cleanup, so the images of the cancelled variant are still
                // erased before the loop ends.
                if (resp.Status == PromptStatus.Cancel) break;
            }
            ed.WriteMessage("\nTeste 5 concluido; imagens de teste apagadas.\n");
        }

        [CommandMethod("GMRASTERTESTE6")]
        public void RasterTeste6()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            string pasta = null;
            try
            {
                pasta = new DirectoryInfo(System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Downloads", "VelbeLia", "velbelia.example"))
                        .GetDirectories("*.blocos").OrderByDescending(d => d.LastWriteTime)
                        .FirstOrDefault()?.FullName;
            }
            catch { }
            if (pasta == null) { ed.WriteMessage("\nSem pasta *.blocos em Downloads.\n"); return; }

            var todos = Directory.GetFiles(pasta, "*.png").OrderBy(f => f).ToList();
            if (todos.Count == 0) { ed.WriteMessage("\nSem arquivos PNG na pasta *.blocos.\n"); return; }
            Match mEnv = Regex.Match(
                System.IO.Path.GetFileNameWithoutExtension(todos[0]),
                @"_(\d+)cm_(\d+)_(\d+)_(\d+)_(\d+)_(\d+)_(\d+)$");
            if (!mEnv.Success) { ed.WriteMessage("\nNome fora do padrao.\n"); return; }
            double res = int.Parse(mEnv.Groups[1].Value) / 100.0;
            double minX = double.Parse(mEnv.Groups[2].Value);
            double maxY = double.Parse(mEnv.Groups[5].Value);

            // A separate temp folder from GMRASTERTESTE5, so blocks cached there are never reused
            // here.
            string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GM_teste6");
            System.IO.Directory.CreateDirectory(tmp);

            // Here v selects layer and draw-order handling: v == 0 moves each image to the bottom,
            // v == 1 puts it on its own layer, v == 2 does both, and v == 3 does neither.
            string[] variantes = { "A so ordem de desenho (MoveToBottom)",
                                   "B so camada propria",
                                   "C camada + ordem de desenho (como o plugin)",
                                   "D controle (nada extra)" };

            for (int v = 0; v < variantes.Length; v++)
            {
                ed.WriteMessage("\n=== Variante " + variantes[v] + " ===");
                Diag.M("T6 variante " + variantes[v]);

                List<ObjectId> inseridos = new List<ObjectId>();
                double ax = double.MaxValue, ay = double.MaxValue, bx = double.MinValue, by = double.MinValue;

                try
                {
                    using (DocumentLock key = doc.LockDocument())
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        ObjectId dictId = RasterImageDef.GetImageDictionary(db);
                        if (dictId.IsNull) dictId = RasterImageDef.CreateImageDictionary(db);
                        DBDictionary imageDict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                        // camada propria, se a variante pede
                        string nomeCamada = null;
                        // Variants 1 and 2 each get their own layer name; the cleanup erases only
                        // images, so these layers stay in the drawing.
                        if (v == 1 || v == 2)
                        {
                            nomeCamada = "GM_TESTE6_IMG_" + v;
                            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                            // The layer is added only if absent, so running the command again
                            // reuses it.
                            if (!lt.Has(nomeCamada))
                            {
                                LayerTableRecord ltr = new LayerTableRecord { Name = nomeCamada };
                                lt.Add(ltr);
                                tr.AddNewlyCreatedDBObject(ltr, true);
                            }
                        }

                        foreach (string arq in todos)
                        {
                            Match mTile = Regex.Match(System.IO.Path.GetFileNameWithoutExtension(arq), @"_(\d+)_(\d+)$");
                            int linha = int.Parse(mTile.Groups[1].Value), coluna = int.Parse(mTile.Groups[2].Value);
                            var dim = PngTamanho(arq);
                            int larg = dim.Item1, alt = dim.Item2;

                            using (Bitmap full = new Bitmap(arq))
                                for (int ly = 0; ly * 1024 < alt; ly++)
                                    for (int lx = 0; lx * 1024 < larg; lx++)
                                    {
                                        int cw = Math.Min(1024, larg - lx * 1024);
                                        int ch = Math.Min(1024, alt - ly * 1024);
                                        string blocoPng = System.IO.Path.Combine(tmp, "v" + v + "_" + linha + "_" + coluna + "_" + ly + "_" + lx + ".png");
                                        if (!System.IO.File.Exists(blocoPng))
                                        {
                                            // Every variant here keeps the alpha channel, so block
                                            // pixels are the same across variants and only layer
                                            // and draw order differ.
                                            using (Bitmap bloco = new Bitmap(cw, ch, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                                            using (Graphics g = Graphics.FromImage(bloco))
                                            {
                                                g.DrawImage(full, new Rectangle(0, 0, cw, ch),
                                                    new Rectangle(lx * 1024, ly * 1024, cw, ch), GraphicsUnit.Pixel);
                                                bloco.Save(blocoPng, System.Drawing.Imaging.ImageFormat.Png);
                                            }
                                        }

                                        string defName = "GMT6_" + v + "_" + linha + "_" + coluna + "_" + ly + lx + "_" + Guid.NewGuid().ToString("N").Substring(0, 4);
                                        RasterImageDef def = new RasterImageDef { SourceFileName = blocoPng };
                                        ObjectId defId = imageDict.SetAt(defName, def);
                                        tr.AddNewlyCreatedDBObject(def, true);
                                        try { def.Load(); } catch { }

                                        double left = minX + (coluna * 2048 + lx * 1024) * res;
                                        double top = maxY - (linha * 2048 + ly * 1024) * res;
                                        double wR = cw * res, hR = ch * res;

                                        RasterImage ri = new RasterImage();
                                        ri.SetDatabaseDefaults();
                                        // Variants 0 and 3 leave the layer set by
                                        // SetDatabaseDefaults.
                                        if (nomeCamada != null) ri.Layer = nomeCamada;
                                        ri.ImageDefId = defId;
                                        ri.Orientation = new CoordinateSystem3d(
                                            new Point3d(left, top - hR, 0), new Vector3d(wR, 0, 0), new Vector3d(0, hR, 0));
                                        ri.ShowImage = true;
                                        // All variants use the same display flags, unlike
                                        // GMRASTERTESTE5.
                                        ri.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
                                        ms.AppendEntity(ri);
                                        tr.AddNewlyCreatedDBObject(ri, true);
                                        RasterHelper.Associar(ri, def);   // como o plugin

                                        if (v == 0 || v == 2)
                                        {
                                            try
                                            {
                                                // Each image is moved to the bottom as it is
                                                // inserted, so a later image ends up below those
                                                // inserted before it; a failure is only logged.
                                                DrawOrderTable dot = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
                                                ObjectIdCollection col = new ObjectIdCollection();
                                                col.Add(ri.ObjectId);
                                                dot.MoveToBottom(col);
                                            }
                                            catch (System.Exception ex) { Diag.M("T6 DrawOrder: " + ex.Message); }
                                        }

                                        inseridos.Add(ri.ObjectId);
                                        ax = Math.Min(ax, left);
                                        ay = Math.Min(ay, top - hR);
                                        bx = Math.Max(bx, left + wR);
                                        by = Math.Max(by, top);
                                    }
                        }
                        tr.Commit();
                    }
                }
                catch (System.Exception ex)
                {
                    Diag.M("T6 inserir falhou: " + ex);
                    ed.WriteMessage("\n  falhou: " + ex.Message);
                }
                ed.WriteMessage("\n  imagens inseridas: " + inseridos.Count);
                Diag.M("T6 inseridos " + inseridos.Count);
                ed.WriteMessage("\n  Agora use o MOUSE: zoom out/in grande, pan e desenhe uma POLILINHA por cima das imagens.");

                // As in GMRASTERTESTE5, the answer is only logged, and Esc ends the loop only
                // after this variant's images are erased.
                var resp = ed.GetString("\n  Variante " + variantes[v] + ": digite 1 se apareceu o aviso (ou 0 se nao) e ENTER (ESC encerra): ");
                Diag.M("T6 variante " + (v + 1) + " resposta do usuario: " + resp.StringResult);

                try
                {
                    using (DocumentLock key = doc.LockDocument())
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in inseridos)
                            try { ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase(); } catch {}
                        tr.Commit();
                    }
                }
                catch (System.Exception ex)
                {
                    Diag.M("T6 limpeza falhou: " + ex.Message);
                }
                // Cancel is checked after cleanup, so the images of the cancelled variant are not
                // left behind.
                if (resp.Status == PromptStatus.Cancel) break;
            }
            ed.WriteMessage("\nTeste 6 concluido; imagens de teste apagadas.\n");
        }

        [CommandMethod("GMRASTERTESTE7")]
        public async void RasterTeste7()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            PromptResult varPr = ed.GetString("\nVariante [A = fora do contexto (como o plugin) | B = dentro do contexto de comando]: ");
            if (varPr.Status != PromptStatus.OK) return;
            // Any answer beginning with "B" after trimming, in any case, picks variant B; any
            // other text picks A, while Esc or an empty prompt result ends the command.
            bool dentro = varPr.StringResult.Trim().ToUpperInvariant().StartsWith("B");

            string pasta = null;
            try
            {
                pasta = new DirectoryInfo(System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Downloads", "VelbeLia", "velbelia.example"))
                        .GetDirectories("*.blocos").OrderByDescending(d => d.LastWriteTime)
                        .FirstOrDefault()?.FullName;
            }
            catch { }
            if (pasta == null) { ed.WriteMessage("\nSem pasta *.blocos em Downloads (baixe uma OrtoFoto fixa antes).\n"); return; }

            // Only the first nine PNGs in sorted order are inserted, whole and not split into
            // blocks.
            var arqs = Directory.GetFiles(pasta, "*.png").OrderBy(f => f).Take(9).ToList();
            if (arqs.Count == 0) { ed.WriteMessage("\nSem arquivos PNG na pasta *.blocos.\n"); return; }
            Match mEnv = Regex.Match(
                System.IO.Path.GetFileNameWithoutExtension(arqs[0]),
                @"_(\d+)cm_(\d+)_(\d+)_(\d+)_(\d+)_(\d+)_(\d+)$");
            if (!mEnv.Success) { ed.WriteMessage("\nNome fora do padrao.\n"); return; }
            double res = int.Parse(mEnv.Groups[1].Value) / 100.0;
            double minX = double.Parse(mEnv.Groups[2].Value);
            double maxY = double.Parse(mEnv.Groups[5].Value);

            Diag.M("T7 variante " + (dentro ? "B (dentro do contexto)" : "A (fora do contexto)") + " " + arqs.Count + " blocos");
            // ids and the bounds are shared by the lambdas below; the bounds are filled before the
            // first zoom and filled again the same way during insertion.
            List<ObjectId> ids = new List<ObjectId>();
            double ax = double.MaxValue, ay = double.MaxValue, bx = double.MinValue, by = double.MinValue;

            Action inserir = () =>
            {
                // The lambda takes its own document lock, because it may run after an await,
                // outside the command's own document access.
                using (DocumentLock key = doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    ObjectId dictId = RasterImageDef.GetImageDictionary(doc.Database);
                    if (dictId.IsNull) dictId = RasterImageDef.CreateImageDictionary(doc.Database);
                    DBDictionary imageDict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                    foreach (string arq in arqs)
                    {
                        Match mTile = Regex.Match(System.IO.Path.GetFileNameWithoutExtension(arq), @"_(\d+)_(\d+)$");
                        int linha = int.Parse(mTile.Groups[1].Value), coluna = int.Parse(mTile.Groups[2].Value);
                        var dim = PngTamanho(arq);
                        int larg = dim.Item1, alt = dim.Item2;
                        // Uses each PNG's own size rather than a fixed 2048; e.g. coluna = 1, larg
                        // = 2048, res = 0.5 gives l = minX + 1024 and wR = 1024.
                        double l = minX + coluna * larg * res, t = maxY - linha * alt * res, wR = larg * res, hR = alt * res;

                        // The key holds only row and column, with no random suffix, unlike the
                        // keys in the other two commands.
                        string defName = "GMT7_" + linha + "_" + coluna;
                        // The definition points at the downloaded PNG itself; no temp copy is
                        // written.
                        RasterImageDef def = new RasterImageDef { SourceFileName = arq };
                        ObjectId defId = imageDict.SetAt(defName, def);
                        tr.AddNewlyCreatedDBObject(def, true);
                        try { def.Load(); } catch { }

                        RasterImage ri = new RasterImage();
                        ri.SetDatabaseDefaults();
                        ri.ImageDefId = defId;
                        ri.Orientation = new CoordinateSystem3d(
                            new Point3d(l, t - hR, 0), new Vector3d(wR, 0, 0), new Vector3d(0, hR, 0));
                        ri.ShowImage = true;
                        ri.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
                        ms.AppendEntity(ri);
                        tr.AddNewlyCreatedDBObject(ri, true);
                        RasterHelper.Associar(ri, def);   // como o plugin

                        ids.Add(ri.ObjectId);
                        ax = Math.Min(ax, l);
                        ay = Math.Min(ay, t - hR);
                        bx = Math.Max(bx, l + wR);
                        by = Math.Max(by, t);
                    }
                    // The images are committed and never erased by this command.
                    tr.Commit();
                }
            };

            // zoom pelo editor (Editor.SetCurrentView), em multiplos da area dos blocos
            Action<double> zoom = (fator) =>
            {
                try
                {
                    ViewTableRecord vtr = ed.GetCurrentView();
                    vtr.CenterPoint = new Point2d((ax + bx) / 2.0, (ay + by) / 2.0);
                    vtr.Width = (bx - ax) * fator;
                    vtr.Height = (by - ay) * fator;
                    ed.SetCurrentView(vtr);
                    // Pumps pending window messages so the view change can be processed before the
                    // next step.
                    System.Windows.Forms.Application.DoEvents();
                }
                catch (System.Exception ex) { Diag.M("T7 SetCurrentView: " + ex.Message); }
            };

            // Variante A: executa apos um await, fora do contexto do comando.
            // Variante B: dentro do contexto de comando.
            Func<Action, Task> rodar = async (fn) =>
            {
                // In variant B, fn runs right away and the returned task is already complete, so
                // the awaits below finish without leaving the command.
                if (dentro) { fn(); return; }
                // In variant A, the 150 ms sleep on a pool thread forces a real await, so fn runs
                // in a continuation after the command method has returned.
                await Task.Run(() => System.Threading.Thread.Sleep(150));
                fn();
            };

            try
            {
                ed.WriteMessage("\nT7: enquadrando a area dos blocos...");
                // The bounds are computed up front with the same formula as inserir, because the
                // first zoom runs before any image exists.
                foreach (string arq in arqs)
                {
                    Match mTile = Regex.Match(System.IO.Path.GetFileNameWithoutExtension(arq), @"_(\d+)_(\d+)$");
                    int linha = int.Parse(mTile.Groups[1].Value), coluna = int.Parse(mTile.Groups[2].Value);
                    var dim = PngTamanho(arq);
                    int larg = dim.Item1, alt = dim.Item2;
                    double left = minX + coluna * larg * res;
                    double top = maxY - linha * alt * res;
                    ax = Math.Min(ax, left);
                    ay = Math.Min(ay, top - alt * res);
                    bx = Math.Max(bx, left + larg * res);
                    by = Math.Max(by, top);
                }

                // Fixed sequence: frame the area, insert, zoom out to four times the area, then
                // back to it, with each step going through rodar.
                await rodar(() => zoom(1));
                ed.WriteMessage("\nT7: inserindo " + arqs.Count + " blocos (apos await)...");
                await rodar(inserir);
                ed.WriteMessage("\nT7: zoom out x4 (apos await)...");
                await rodar(() => zoom(4));
                ed.WriteMessage("\nT7: zoom x1 (apos await)...");
                await rodar(() => zoom(1));
                ed.WriteMessage("\nT7 concluido (veja no diag-bricscad.log se o aviso foi fechado automaticamente e em qual passo). Imagens ficam no desenho.\n");
            }
            catch (System.Exception ex)
            {
                // Any exception from a step that was awaited ends the remaining steps; it is
                // logged in full and shown briefly on the command line.
                Diag.M("T7 falhou: " + ex);
                ed.WriteMessage("\nT7 falhou: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the current view to a fixed centre and size, and only logs a failure without
        /// rethrowing it.
        /// </summary>
        private static void VtVoltar(Editor ed)
        {
            try
            {
                ViewTableRecord vtr = ed.GetCurrentView();
                vtr.CenterPoint = new Point2d(344.20, 148.50);
                vtr.Width = 586;
                vtr.Height = 297;
                ed.SetCurrentView(vtr);
                System.Windows.Forms.Application.DoEvents();
            }
            catch (System.Exception ex) { Diag.M("VistaTeste: voltar falhou " + ex.Message); }
        }

        /// <summary>
        /// Times the action together with the screen update and message pumping that follow it, so
        /// the result includes the redraw.
        /// </summary>
        private static long VtMedir(Editor ed, Action a)
        {
            Stopwatch s = Stopwatch.StartNew();
            // Exceptions from the action are reported but not rethrown, so a time is returned even
            // when the action fails.
            try { a(); }
            catch (System.Exception ex) { Diag.M("VistaTeste: excecao " + ex.Message); ed.WriteMessage("\nexcecao: " + ex.Message); }
            try { ed.UpdateScreen(); System.Windows.Forms.Application.DoEvents(); } catch { }
            return s.ElapsedMilliseconds;
        }

        /// <summary>
        /// Sends the same line to the log and to the command line, with the time in milliseconds.
        /// </summary>
        private static void VtRelatar(Editor ed, string nome, long ms)
        {
            string texto = "VistaTeste " + nome + " : " + ms + " ms";
            Diag.M(texto);
            ed.WriteMessage("\n" + texto);
        }
    }
}
