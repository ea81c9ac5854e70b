/*
 * Shows a temporary background map under the drawing. While it is on, it watches the active view
 * on Idle events and timer ticks and waits until the view has been still for a short delay. It
 * then converts the padded view to Web Mercator, picks a tile zoom, downloads tiles into a temp
 * cache for each source, and inserts each tile as a raster image on its own layer at the bottom of
 * the draw order. Ativar stores the source and georeference and arms a redraw, while Desativar
 * stops the loop and erases the inserted images. All state is static and shared, and _ocupado lets
 * only one redraw run at a time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;
using Application = ZwSoft.ZwCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Mapa de fundo efêmero (estilo Muito Mapa): baixa os tiles XYZ da Área de Desenho em
    /// segundo plano e os desenha como RASTERIMAGE numa camada temporária. Acompanha o
    /// zoom/pan da ZWCAD via evento Idle; ao trocar de zoom, troca os tiles.
    /// </summary>
    public static class MapaFundo
    {
        /// <summary>
        /// Ids of the raster images inserted by the last redraw; RemoverRasters erases them.
        /// </summary>
        static readonly List<ObjectId> _imagens = new List<ObjectId>();
        /// <summary>
        /// Ids of image definitions used by the last redraw; they are unloaded, not erased, so they
        /// stay in the image dictionary and later redraws reuse them by key.
        /// </summary>
        static readonly List<ObjectId> _defs = new List<ObjectId>();
        /// <summary>
        /// Document holding the current rasters, so cleanup opens that database even when another
        /// document is active.
        /// </summary>
        static Document _docRasters;
        /// <summary>
        /// One client serves every tile download, with a 20-second timeout and the User-Agent
        /// header sent on each request.
        /// </summary>
        static readonly System.Net.Http.HttpClient _http = CriarHttp();
        static System.Net.Http.HttpClient CriarHttp()
        {
            var h = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(20) };
            h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "VelbeLia/0.1 (GalmeRen; ZWCAD plugin)");
            return h;
        }

        /// <summary>
        /// Half-width of the EPSG:3857 square in metres: tile column = floor((x + WORLD) / tile
        /// size), and rows count down from +WORLD.
        /// </summary>
        const double WORLD = 20037508.342789244;
        /// <summary>
        /// Quiet period in milliseconds after the last view change before a redraw starts.
        /// </summary>
        const int EsperaMs = 350;
        /// <summary>
        /// MaxTiles caps the tiles in one redraw; AlvoTiles is the number of tiles wanted across
        /// the window when picking the zoom.
        /// </summary>
        const int MaxTiles = 60;
        const int AlvoTiles = 5;

        static Core.Basemaps.FonteBasemap _fonte;
        static Core.Georef.GeorefTransform _georef;
        static int _epsg;
        const string Camada = "GEOM_MAPA_FUNDO";
        static string _pastaCache;
        /// <summary>
        /// _ligado means the handlers are subscribed, _ocupado means a redraw is in progress, and
        /// _pendente means the view changed and a redraw is still owed.
        /// </summary>
        static bool _ligado, _ocupado, _pendente;
        static double _ultimaLargura;
        static Point2d _ultimoCentro;
        static System.Windows.Forms.Timer _relogio;
        static System.DateTime _mudouEm;

        public static bool Ativo { get { return _ligado && _fonte != null; } }
        public static string FonteAtual { get { return _fonte?.Chave; } }
        public static string UltimoErro { get; private set; }

        /// <summary>Liga/troca o mapa de fundo (fonte nula = baseline).</summary>
        public static void Ativar(Core.Basemaps.FonteBasemap fonte, Core.Georef.GeorefTransform georef)
        {
            // A null source is treated as turning the map off.
            if (fonte == null) { Desativar(); return; }
            _fonte = fonte;
            // Without a georef a default transform is used; its Epsg decides whether coordinates
            // are reprojected.
            _georef = georef ?? new Core.Georef.GeorefTransform();
            _epsg = _georef.Epsg;
            // Each source key gets its own cache folder, so tiles of different sources never mix.
            _pastaCache = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "velbelia_basemap",
                Sanitizar(fonte.Chave));
            // Failure is ignored here; BaixarTile creates the folder again and returns null if it
            // cannot write.
            try { System.IO.Directory.CreateDirectory(_pastaCache); } catch { }
            Ligar();
            // The next Idle or tick sees width -1 as a view change, stores the view and restarts
            // the quiet period, so the redraw follows EsperaMs later.
            _ultimaLargura = -1; // força redesenho na próxima oportunidade
            _pendente = true; _mudouEm = System.DateTime.UtcNow.AddMilliseconds(-EsperaMs - 1);
        }

        public static void Desativar()
        {
            Desligar();
            RemoverRasters();
            _fonte = null;
        }

        // ---------- ciclo: Idle + relógio (para defocar/atrasar após o pan/zoom) ----------

        static void Ligar()
        {
            // The guard keeps AoIdle from being subscribed twice.
            if (_ligado) return;
            _ligado = true;
            Application.Idle += AoIdle;
            if (_relogio == null)
            {
                // Ticking every 120 ms lets the quiet-period check run even when no Idle event
                // arrives; the timer is created once and reused.
                _relogio = new System.Windows.Forms.Timer { Interval = 120 };
                _relogio.Tick += AoIdle;
            }
            _relogio.Start();
        }

        static void Desligar()
        {
            if (!_ligado) return;
            _ligado = false;
            Application.Idle -= AoIdle;
            _relogio?.Stop();
        }

        /// <summary>
        /// Shared handler for Idle and the timer: it detects a view change, waits for the quiet
        /// period, then runs one redraw and stores any exception in UltimoErro.
        /// </summary>
        static async void AoIdle(object sender, System.EventArgs e)
        {
            // _ocupado stops re-entry while a redraw awaits downloads, because ticks keep firing
            // during the await.
            if (!_ligado || _ocupado || _fonte == null) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            VistaLida vista;
            try { vista = VistaLida.De(doc.Editor); } catch { return; }
            // Idle dispara a cada interação (mouse); só age se a vista realmente mudou.
            var center = new Point2d(vista.CenterPoint.X, vista.CenterPoint.Y);
            // Two percent threshold: if the last width was 1000, a new width of 1025 (2.5%) counts
            // as a change, but a centre shift of 15 does not, since the limit is 20.
            bool mudou = _ultimaLargura <= 0
                || System.Math.Abs(vista.Width - _ultimaLargura) / _ultimaLargura > 0.02
                || center.GetDistanceTo(_ultimoCentro) > _ultimaLargura * 0.02;
            if (mudou)
            {
                // A change is only recorded here; drawing waits until the view stays still for
                // EsperaMs.
                _ultimoCentro = center; _ultimaLargura = vista.Width;
                _mudouEm = System.DateTime.UtcNow; _pendente = true;
                return;
            }
            if (!_pendente) return;
            if ((System.DateTime.UtcNow - _mudouEm).TotalMilliseconds < EsperaMs) return;
            // The flags are set before the await so concurrent ticks return early, and _ocupado is
            // cleared in finally even on error.
            _pendente = false; _ocupado = true;
            try { await Redesenhar(doc, vista); }
            catch (System.Exception ex) { UltimoErro = ex.Message; }
            finally { _ocupado = false; }
        }

        static async System.Threading.Tasks.Task Redesenhar(Document doc, VistaLida vista)
        {
            // 1) Janela = vista atual + colar/margem (cobre borda para pan suave).
            double w = vista.Width, h = vista.Height;
            double cx = vista.CenterPoint.X, cy = vista.CenterPoint.Y;
            // A padding of 0.12 per side makes the window 1.24 times the view, so a width of 1000
            // becomes 1240.
            double pad = 0.12;
            double dxL = cx - w * (0.5 + pad), dxR = cx + w * (0.5 + pad);
            double dyB = cy - h * (0.5 + pad), dyT = cy + h * (0.5 + pad);
            var corners = new[] { (dxL, dyB), (dxR, dyB), (dxR, dyT), (dxL, dyT) }
                .Select(p => _georef.DesenhoParaMundo(p.Item1, p.Item2, 0)).Select(t => (t.Item1, t.Item2)).ToList();
            // Corners are reprojected to 3857 unless the drawing already uses it; the bounding box
            // of all four corners covers rotation or skew.
            var merc = _epsg == 3857 ? corners
                : Core.Formatos.OgrExterno.Transformar(_epsg, 3857, corners);
            // If fewer than four points come back, nothing is drawn and the existing rasters stay.
            if (merc.Count < 4) return;
            double mxMin = merc.Min(p => p.Item1), mxMax = merc.Max(p => p.Item1);
            double myMin = merc.Min(p => p.Item2), myMax = merc.Max(p => p.Item2);

            // 2) Zoom: alvo AlvoTiles na largura da janela; reduz até caber no máximo MaxTiles.
            double mWidth = System.Math.Max(1e-6, mxMax - mxMin);
            // z = round(log2(2·WORLD·5 / width)). For a window 40075 m wide, log2(5000) ≈ 12.29
            // gives z = 12, with tiles about 9784 m, roughly four tiles across the window.
            int z = (int)System.Math.Round(System.Math.Log(2 * WORLD * AlvoTiles / mWidth, 2));
            // The zoom is clamped to the range 1 to the source's ZoomMax.
            z = System.Math.Max(1, System.Math.Min(_fonte.ZoomMax, z));
            int tx0, tx1, ty0, ty1;
            while (true)
            {
                double tamanhoTNow = 4.007501668557849E07 / System.Math.Pow(2.0, z); // 2*WORLD/2^z
                tx0 = (int)System.Math.Floor((mxMin + WORLD) / tamanhoTNow);
                tx1 = (int)System.Math.Floor((mxMax + WORLD) / tamanhoTNow);
                // Rows count from the north edge, so myMax gives the first row.
                ty0 = (int)System.Math.Floor((WORLD - myMax) / tamanhoTNow);
                ty1 = (int)System.Math.Floor((WORLD - myMin) / tamanhoTNow);
                int n = 1 << z;                       // 2^z
                // Clamping keeps indices within 0 to 2^z−1 when the window extends past the world
                // edge.
                tx0 = Clamp(tx0, 0, n - 1); tx1 = Clamp(tx1, 0, n - 1);
                ty0 = Clamp(ty0, 0, n - 1); ty1 = Clamp(ty1, 0, n - 1);
                long total = (long)(tx1 - tx0 + 1) * (ty1 - ty0 + 1);
                // Each step down halves the tile size and roughly quarters the count; at z = 1
                // there are at most 4 tiles.
                if (total <= MaxTiles || z <= 1) break;
                z--;
            }

            // 3) Baixa tiles (sem ZWCAD aqui).
            double tamanhoT = 4.007501668557849E07 / System.Math.Pow(2.0, z);
            var tiles = new List<(int x, int y)>();
            for (int y = ty0; y <= ty1; y++) for (int x = tx0; x <= tx1; x++) tiles.Add((x, y));
            // Downloads run in parallel; ConfigureAwait(true) resumes on the captured context
            // because the database edits below follow.
            var arquivos = await Task.WhenAll(tiles.Select(t => BaixarTile(z, t.x, t.y))).ConfigureAwait(true);
            // If the map was turned off during the download, nothing is inserted.
            if (!_ligado || _fonte == null) return;

            // 4) Grade de pontos nas bordas dos tiles, projetada para o sistema do desenho.
            var malhaMundo = new List<(double, double)>();
            // Grid of (columns+1)×(rows+1) tile corners projected in a single call; 3×2 tiles give
            // 4×3 = 12 points.
            for (int gy = ty0; gy <= ty1 + 1; gy++)
                for (int gx = tx0; gx <= tx1 + 1; gx++)
                    malhaMundo.Add((-WORLD + gx * tamanhoT, WORLD - gy * tamanhoT));
            var malhaMerc = _epsg == 3857 ? malhaMundo
                : Core.Formatos.OgrExterno.Transformar(3857, _epsg, malhaMundo);
            // Row stride of the corner grid, used by ptsMundo to index malhaMerc.
            int nColsGrid = tx1 - tx0 + 1 + 1;
            (double X, double Y) ptsMundo(int gx, int gy) => malhaMerc[(gy - ty0) * nColsGrid + (gx - tx0)];

            // Old rasters are removed only after the downloads, so the previous map stays visible
            // while waiting.
            RemoverRasters();
            _docRasters = doc;
            var dbLocal = doc.Database;
            using (doc.LockDocument())
            using (var tr = dbLocal.TransactionManager.StartTransaction())
            {
                EntityFactory.GarantirCamada(tr, dbLocal, Camada);
                var idRaster = RasterImageDef.GetImageDictionary(dbLocal);
                // The image dictionary is created the first time it is needed.
                if (idRaster.IsNull) idRaster = RasterImageDef.CreateImageDictionary(dbLocal);
                var dicImg = (DBDictionary)tr.GetObject(idRaster, OpenMode.ForWrite);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(dbLocal), OpenMode.ForWrite);
                var drawOrder = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
                var idsModelo = new ObjectIdCollection();

                for (int i = 0; i < tiles.Count; i++)
                {
                    var arq = arquivos[i];
                    // A failed download leaves a gap where its tile would be.
                    if (arq == null) continue;
                    var (tx, ty) = tiles[i];

                    // Canto SW/SE/NW/NE do tile no mundo e dilatação radial da imagem.
                    var sw = ptsMundo(tx, ty + 1); var se = ptsMundo(tx + 1, ty + 1);
                    var nw = ptsMundo(tx, ty);     var ne = ptsMundo(tx + 1, ty);
                    double camX = (sw.X + ne.X) / 2, camY = (sw.Y + ne.Y) / 2; // centro real do tile
                    // Predicts NE as a parallelogram from SW, SE and NW; its distance to the real
                    // NE measures how far the projected tile departs from the affine shape a
                    // RasterImage can take.
                    double gxNoCentroReal = se.X + (nw.X - sw.X), gyNoCentroReal = se.Y + (nw.Y - sw.Y);
                    double errMundo = System.Math.Sqrt((gxNoCentroReal - ne.X) * (gxNoCentroReal - ne.X) + (gyNoCentroReal - ne.Y) * (gyNoCentroReal - ne.Y));
                    double tAresta = System.Math.Max(1e-9, System.Math.Sqrt((se.X - sw.X) * (se.X - sw.X) + (se.Y - sw.Y) * (se.Y - sw.Y)));
                    // k ranges from 1.012 to 1.25: an error of 1% of the edge gives 0.012 + 0.015,
                    // so k = 1.027. The corners are scaled about the tile centre so neighbouring
                    // tiles overlap and hide seams.
                    double k = 1 + System.Math.Min(0.25, System.Math.Max(0.012, 0.012 + 1.5 * errMundo / tAresta)); // over-cover suave
                    double cdX = camX + (sw.X - camX) * k, cdY = camY + (sw.Y - camY) * k;
                    double cd2X = camX + (se.X - camX) * k, cd2Y = camY + (se.Y - camY) * k;
                    double cd3X = camX + (nw.X - camX) * k, cd3Y = camY + (nw.Y - camY) * k;

                    // The three scaled corners go to drawing coordinates: the origin at SW, U
                    // towards SE and V towards NW.
                    var (Ax, Ay, _) = _georef.MundoParaDesenho(cdX, cdY, 0);
                    var (Bx, By, _) = _georef.MundoParaDesenho(cd2X, cd2Y, 0);
                    var (Cx, Cy, _) = _georef.MundoParaDesenho(cd3X, cd3Y, 0);

                    // One definition key per zoom, column and row; an existing definition is
                    // pointed at the new file and reloaded.
                    var chaveDef = string.Format("GMBM_{0}_{1}_{2}", z, tx, ty);
                    ObjectId idDef;
                    RasterImageDef defRaster;
                    if (dicImg.Contains(chaveDef))
                    {
                        idDef = dicImg.GetAt(chaveDef);
                        defRaster = (RasterImageDef)tr.GetObject(idDef, OpenMode.ForWrite);
                        defRaster.SourceFileName = arq;
                        try { defRaster.Load(); } catch { }
                    }
                    else
                    {
                        defRaster = new RasterImageDef { SourceFileName = arq };
                        // A new definition that fails to load is skipped and gets no image.
                        try { defRaster.Load(); } catch { continue; }
                        idDef = dicImg.SetAt(chaveDef, defRaster);
                        tr.AddNewlyCreatedDBObject(defRaster, true);
                    }
                    _defs.Add(idDef);

                    var ri = new RasterImage { Layer = Camada };
                    ri.SetDatabaseDefaults();
                    ri.ImageDefId = idDef;
                    // The image is stretched onto the scaled tile parallelogram, with its bottom
                    // edge along U and its left edge along V.
                    ri.Orientation = new CoordinateSystem3d(new Point3d(Ax, Ay, 0), new Vector3d(Bx - Ax, By - Ay, 0), new Vector3d(Cx - Ax, Cy - Ay, 0));
                    ri.ShowImage = true;
                    ms.AppendEntity(ri);
                    tr.AddNewlyCreatedDBObject(ri, true);
                    ri.AssociateRasterDef(defRaster);
                    _imagens.Add(ri.ObjectId);
                    idsModelo.Add(ri.ObjectId);
                }
                // Moving the tiles to the bottom draws the drawing geometry over the map; a
                // failure here is ignored.
                try { if (idsModelo.Count > 0) drawOrder.MoveToBottom(idsModelo); } catch { }
                tr.Commit();
            }
            try { Application.SetSystemVariable("IMAGEFRAME", 0); } catch { } // imagens sem moldura da prancheta
            try { doc.Editor.UpdateScreen(); } catch { }
        }

        // ---------- download ----------

        private static async Task<string> BaixarTile(int z, int x, int y)
        {
            // Cache layout is folder/z/x_y.png; an existing non-empty file is returned without
            // network access.
            var dir = Path.Combine(_pastaCache, z.ToString());
            var arq = Path.Combine(dir, x + "_" + y + ".png");
            try
            {
                if (File.Exists(arq) && new FileInfo(arq).Length > 0) return arq;
                Directory.CreateDirectory(dir);
                var url = _fonte.Url.Replace("{z}", z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());
                if (_fonte.Subdominios != null && _fonte.Subdominios.Length > 0)
                    url = url.Replace("{s}", _fonte.Subdominios[(x + y) % _fonte.Subdominios.Length]);
                byte[] bytes = null;
                // Up to three attempts, with an empty response counted as a failure.
                for (int tent = 0; tent < 3 && (bytes == null || bytes.Length == 0); tent++)
                {
                    try { bytes = await _http.GetByteArrayAsync(url).ConfigureAwait(false); }
                    catch { bytes = null; }
                }
                // A null result makes Redesenhar skip this tile.
                if (bytes == null || bytes.Length == 0) return null;
                File.WriteAllBytes(arq, bytes);
                return arq;
            }
            catch { return null; }
        }

        // ---------- limpeza ----------

        static void RemoverRasters()
        {
            // Prefers the document where the rasters were inserted over the active one.
            var doc = _docRasters ?? Application.DocumentManager.MdiActiveDocument;
            // Without a document the ids cannot be opened, so the lists are only cleared.
            if (doc == null) { _imagens.Clear(); _defs.Clear(); return; }
            try
            {
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (var id in _imagens)
                        try { if (!id.IsNull && !id.IsErased) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase(); } catch { }
                    foreach (var id in _defs)
                        try { if (!id.IsNull && !id.IsErased) ((RasterImageDef)tr.GetObject(id, OpenMode.ForWrite)).Unload(true); } catch { }
                    tr.Commit();
                }
            }
            catch { }
            // The lists are cleared even if the transaction failed.
            _imagens.Clear(); _defs.Clear();
        }

        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
        /// <summary>
        /// Replaces characters not allowed in file names, plus spaces and middle dots, with
        /// underscores.
        /// </summary>
        static string Sanitizar(string s) { foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_'); return s.Replace(' ', '_').Replace('·', '_'); }
    }
}
