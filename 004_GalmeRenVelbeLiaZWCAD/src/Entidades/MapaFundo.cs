/*
 * Keeps an XYZ tile basemap under the drawing that follows the user's panning and zooming.
 * Activation attaches one handler to both the application's Idle event and a 120 ms timer. The
 * handler watches the view's centre and width, and redraws only after a change has settled for
 * EsperaMs. A redraw projects the padded view to EPSG:3857, picks a zoom and tile range, fetches
 * tiles into a per-source temp cache, then swaps the previous rasters for one RasterImage per
 * tile, sent to the bottom of draw order. Static flags and tracked id lists tie these steps
 * together, and _ocupado keeps redraws from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Basemaps;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Mapa de fundo (basemap XYZ) no desenho, estilo QGIS: tiles renderizados no Idle
    /// e recacheados ao nivel de zoom conforme o operador faz zoom. O desenho esta no
    /// sistema do georreferenciamento (nao e mundo).
    /// </summary>
    public static class MapaFundo
    {
        /// <summary>
        /// Half the width of the Web Mercator square, so a tile at zoom z is 2*WORLD/2^z metres
        /// wide; at z=1 a tile is WORLD metres.
        /// </summary>
        private const double WORLD = 20037508.342789244;   // semi-lado do mundo Web Mercator (metros)
        /// <summary>
        /// How long, in milliseconds, the view must stay unchanged before a pending redraw runs.
        /// </summary>
        private const int EsperaMs = 350;                   // pausa apos parar de navegar
        /// <summary>
        /// Upper bound on tiles per redraw; Redesenhar lowers the zoom until the tile range fits.
        /// </summary>
        private const int MaxTiles = 60;
        private const int AlvoTiles = 5;                    // ~5x5 tiles na janela: equilibrio nitidez/responsividade
        /// <summary>
        /// Layer that receives every basemap raster.
        /// </summary>
        private const string Camada = "GEOM_MAPA_FUNDO";

        /// <summary>
        /// Ids of the images and definitions from the last redraw; RemoverRasters erases the
        /// images, unloads the definitions and then clears both lists.
        /// </summary>
        private static readonly List<ObjectId> _imagens = new List<ObjectId>();
        private static readonly List<ObjectId> _defs = new List<ObjectId>();
        /// <summary>
        /// One shared client serves every tile request.
        /// </summary>
        private static readonly HttpClient _http = CriarHttp();

        private static FonteBasemap _fonte;
        private static GeorefTransform _georef;
        private static int _epsg;
        private static bool _ligado;
        /// <summary>
        /// _ocupado blocks re-entry while a redraw awaits downloads; _pendente marks a view change
        /// not yet drawn.
        /// </summary>
        private static bool _ocupado;
        private static bool _pendente;
        /// <summary>
        /// A non-positive width makes the next idle tick treat the view as changed.
        /// </summary>
        private static double _ultimaLargura = -1;
        private static Point2d _ultimoCentro;
        private static DateTime _mudouEm;
        private static System.Windows.Forms.Timer _relogio;
        private static string _pastaCache;
        /// <summary>
        /// Document that holds the current rasters, so removal targets it even after the active
        /// document changes.
        /// </summary>
        private static Document _docRasters;

        private static HttpClient CriarHttp()
        {
            // Each request times out after 20 s, and BaixarTile tries a tile at most three times.
            var h = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "VelbeLia/0.1 (GalmeRen; ZWCAD plugin)");
            return h;
        }

        /// <summary>
        /// Redesenhar checks this after the downloads, so deactivating mid-fetch leaves the drawing
        /// untouched.
        /// </summary>
        public static bool Ativo { get { return _ligado && _fonte != null; } }
        public static string FonteAtual { get { return _fonte?.Chave; } }
        public static string UltimoErro { get; private set; }

        /// <summary>
        /// Can be called again to switch source; a null georef becomes a default GeorefTransform,
        /// and the cache folder is keyed by the sanitized source key.
        /// </summary>
        public static void Ativar(FonteBasemap fonte, GeorefTransform georef)
        {
            _fonte = fonte;
            _georef = georef ?? new GeorefTransform();
            _epsg = _georef.Epsg;
            _pastaCache = Path.Combine(Path.GetTempPath(), "velbelia_basemap", Sanitizar(fonte.Chave));
            // Failure here is ignored because BaixarTile creates its zoom subfolder itself and
            // returns null if that fails.
            try { Directory.CreateDirectory(_pastaCache); } catch { }
            Ligar();
            _ultimaLargura = -1;
            _pendente = true;
            _mudouEm = DateTime.UtcNow.AddMilliseconds(-(EsperaMs + 1));
        }

        public static void Desativar()
        {
            // Unhooks the handler before erasing, so no new redraw starts while the rasters are
            // removed.
            Desligar();
            RemoverRasters();
            _fonte = null;
        }

        private static void Ligar()
        {
            // Guard keeps AoIdle from being subscribed twice when Ativar is called repeatedly.
            if (_ligado) { return; }
            _ligado = true;
            AcadApp.Idle += AoIdle;
            if (_relogio == null)
            {
                // Fallback caso o Idle nao dispare.
                _relogio = new System.Windows.Forms.Timer { Interval = 120 };
                _relogio.Tick += AoIdle;
            }
            _relogio.Start();
        }

        private static void Desligar()
        {
            if (!_ligado) { return; }
            _ligado = false;
            AcadApp.Idle -= AoIdle;
            _relogio?.Stop();
        }

        /// <summary>
        /// Runs on both Idle and timer ticks; as an async void handler it must not throw, so redraw
        /// errors are only stored in UltimoErro.
        /// </summary>
        private static async void AoIdle(object sender, EventArgs e)
        {
            if (!_ligado || _ocupado || _fonte == null) { return; }
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            VistaLida vista;
            // If the view can't be read, this tick is skipped.
            try { vista = VistaLida.De(doc.Editor); } catch { return; }

            var centro = new Point2d(vista.CenterPoint.X, vista.CenterPoint.Y);
            // Counts as a change when width differs by over 2% or the centre moves over 2% of the
            // last width; with width 1000, a new width of 1015 is not a change, but a 25-unit pan
            // is.
            if (_ultimaLargura <= 0 || Math.Abs(vista.Width - _ultimaLargura) / _ultimaLargura > 0.02
                || centro.GetDistanceTo(_ultimoCentro) > _ultimaLargura * 0.02)
            {
                _ultimoCentro = centro;
                _ultimaLargura = vista.Width;
                _mudouEm = DateTime.UtcNow;
                _pendente = true;
                return;
            }
            // Debounce: draw only when a change is pending and the view has been still for
            // EsperaMs.
            if (!_pendente) { return; }
            if ((DateTime.UtcNow - _mudouEm).TotalMilliseconds < EsperaMs) { return; }

            // Cleared before awaiting, so a view change during the redraw sets it again and
            // triggers another pass.
            _pendente = false;
            _ocupado = true;
            try { await Redesenhar(doc, vista); }
            catch (Exception ex) { UltimoErro = ex.Message; }
            finally { _ocupado = false; }
        }

        private static async Task Redesenhar(Document doc, VistaLida vista)
        {
            double largura = vista.Width, altura = vista.Height;
            double cx = vista.CenterPoint.X, cy = vista.CenterPoint.Y;
            // 12% on each side makes the covered area 1.24 times the view in each direction.
            const double margem = 0.12;
            // Area da tela em coords de desenho (margem generosa evita repintar tiles ao navegar)
            double x0 = cx - largura * (0.5 + margem), x1 = cx + largura * (0.5 + margem);
            double y0 = cy - altura * (0.5 + margem), y1 = cy + altura * (0.5 + margem);

            // Projeta os cantos da area para mundo (EPSG:3857)
            var cantosDesenho = new (double, double)[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) };
            var cantosMundo = cantosDesenho.Select(p => {
                var m = _georef.DesenhoParaMundo(p.Item1, p.Item2, 0);
                return (m.Item1, m.Item2);
            }).ToList();
            // Corners go to 3857 unless the georef already uses it; fewer than four points back
            // means the transform failed, and nothing is drawn.
            var cantos3857 = _epsg == 3857 ? cantosMundo : OgrExterno.Transformar(_epsg, 3857, cantosMundo);
            if (cantos3857.Count < 4) { return; }
            // Bounding box of the four projected corners, since the projected area may be rotated
            // or skewed.
            double mw0 = cantos3857.Min(p => p.Item1), mw1 = cantos3857.Max(p => p.Item1);
            double mny0 = cantos3857.Min(p => p.Item2), mny1 = cantos3857.Max(p => p.Item2);

            // Nivel de zoom: ~AlvoTiles de largura de tela
            double vista3857 = Math.Max(1e-6, mw1 - mw0);
            // Chooses z so AlvoTiles tiles span the width: 2*WORLD/2^z = width/5; a 10,000 m width
            // gives log2(20037.5) ≈ 14.29, so z=14, then clamped to 1..ZoomMax.
            int z = (int)Math.Round(Math.Log(2 * WORLD * AlvoTiles / vista3857, 2));
            z = Math.Max(1, Math.Min(_fonte.ZoomMax, z));

            // Faixa de indices de tile cobrindo a area; reduz o zoom se passar do limite
            int tx0, tx1, ty0, ty1;
            // Tile rows count from the north, hence WORLD minus y; indices are clamped to
            // 0..2^z-1, and the product uses long before comparing with MaxTiles; at z=1 at most 4
            // tiles remain.
            while (true)
            {
                double tam = (2 * WORLD) / Math.Pow(2, z);
                tx0 = (int)Math.Floor((mw0 + WORLD) / tam);
                tx1 = (int)Math.Floor((mw1 + WORLD) / tam);
                ty0 = (int)Math.Floor((WORLD - mny1) / tam);   // y=0 no norte
                ty1 = (int)Math.Floor((WORLD - mny0) / tam);
                int n = (1 << z);
                tx0 = Clamp(tx0, 0, n - 1); tx1 = Clamp(tx1, 0, n - 1);
                ty0 = Clamp(ty0, 0, n - 1); ty1 = Clamp(ty1, 0, n - 1);
                if ((long)(tx1 - tx0 + 1) * (ty1 - ty0 + 1) <= MaxTiles || z <= 1) { break; }
                z -= 1;
            }
            double tamTile = (2 * WORLD) / Math.Pow(2, z);

            // Baixa os tiles da faixa (cache em disco)
            var tiles = new List<(int x, int y)>();
            for (int y = ty0; y <= ty1; y++)
            {
                for (int x = tx0; x <= tx1; x++)
                {
                    tiles.Add((x, y));
                }
            }
            // All tiles are fetched concurrently; results keep the order of tiles, and a null
            // entry marks a failed tile.
            var caminhos = await Task.WhenAll(tiles.Select(t => BaixarTile(z, t.x, t.y)));
            if (!Ativo) { return; }

            // Grava cada tile como RasterImage georreferenciada
            // Grade de vertices: (tiles+1)^2 em EPSG:3857, transformada para o sistema do georef
            var ptsGridMundo = new List<(double, double)>();
            // Shared tile corners form a (cols+1) by (rows+1) grid, row-major from the north, so
            // neighbours use identical transformed vertices.
            for (int gy = ty0; gy <= ty1 + 1; gy++)
            {
                for (int gx = tx0; gx <= tx1 + 1; gx++)
                {
                    ptsGridMundo.Add((-WORLD + gx * tamTile, WORLD - gy * tamTile));
                }
            }
            var ptsGrid = _epsg == 3857 ? ptsGridMundo : OgrExterno.Transformar(3857, _epsg, ptsGridMundo);
            int nColsGrid = tx1 - tx0 + 1 + 1;
            (double X, double Y) DpmGrid(int gx, int gy) => ptsGrid[(gy - ty0) * nColsGrid + (gx - tx0)];

            // Old rasters are removed only after downloads finish, so the previous map stays
            // visible while fetching.
            RemoverRasters();
            _docRasters = doc;
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DrawOrderTable ordem = null; ObjectIdCollection novasImg = new ObjectIdCollection();
                EntityFactory.GarantirCamada(tr, db, Camada);
                ObjectId dictId = RasterImageDef.GetImageDictionary(db);
                // The image dictionary is created on first use.
                if (dictId.IsNull) { dictId = RasterImageDef.CreateImageDictionary(db); }
                var dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // Model space's draw order table is opened so the new images can be pushed beneath
                // the drawing.
                ordem = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);

                for (int i = 0; i < tiles.Count; i++)
                {
                    string arq = caminhos[i];
                    if (arq == null) { continue; }
                    int ix = tiles[i].x, iy = tiles[i].y;
                    // Quad nos vertices de grade reais (ty menor -> norte)
                    (double X, double Y) Y_tile = DpmGrid(ix, iy + 1);        // sudoeste
                    (double X, double Y) X_tile = DpmGrid(ix + 1, iy + 1);    // sudeste
                    (double X, double Y) W_tile = DpmGrid(ix, iy);            // noroeste
                    (double X, double Y) V_tile = DpmGrid(ix + 1, iy);        // nordeste
                    // Rasters de desenho so podem rotacionar/cisalhar: encaixa o paralelogramo
                    // de desenho exato no centro do quad sem distorcer o bloco.
                    (double X, double Y) cQuad = ((Y_tile.X + V_tile.X) / 2, (Y_tile.Y + V_tile.Y) / 2);
                    (double X, double Y) cParal = (X_tile.X + (W_tile.X - Y_tile.X),
                                                   X_tile.Y + (W_tile.Y - Y_tile.Y));
                    double errAng = Math.Sqrt(Math.Pow(cParal.X - V_tile.X, 2) + Math.Pow(cParal.Y - V_tile.Y, 2));
                    double larg = Math.Max(1e-9, Math.Sqrt(Math.Pow(X_tile.X - Y_tile.X, 2)
                                                         + Math.Pow(X_tile.Y - Y_tile.Y, 2)));
                    // Margem adaptativa: escala minima 1.012, crescendo com o erro angular
                    // do quad (limitada a 1.25).
                    double escala = 1.0 + Math.Min(0.25, Math.Max(0.012, 0.012 + 1.5 * errAng / larg));
                    // Scaled southwest becomes the origin, scaled southeast the end of the u axis
                    // and scaled northwest the end of the v axis, each then mapped into drawing
                    // coordinates.
                    double ox = cQuad.X + (Y_tile.X - cQuad.X) * escala, oy = cQuad.Y + (Y_tile.Y - cQuad.Y) * escala;
                    double Ex = cQuad.X + (X_tile.X - cQuad.X) * escala, Ey = cQuad.Y + (X_tile.Y - cQuad.Y) * escala;
                    double Fx = cQuad.X + (W_tile.X - cQuad.X) * escala, Fy = cQuad.Y + (W_tile.Y - cQuad.Y) * escala;
                    var P0 = _georef.MundoParaDesenho(ox, oy, 0);
                    var P1 = _georef.MundoParaDesenho(Ex, Ey, 0);
                    var P2 = _georef.MundoParaDesenho(Fx, Fy, 0);
                    double x0p = P0.Item1, y0p = P0.Item2, ux = P1.Item1, uy = P1.Item2, vx = P2.Item1, vy = P2.Item2;

                    // Definitions are keyed by zoom and tile indices; an existing one is reused
                    // and pointed at the current cached file.
                    string nome = $"GMBM_{z}_{ix}_{iy}";
                    RasterImageDef def;
                    ObjectId defId;
                    if (dict.Contains(nome))
                    {
                        defId = dict.GetAt(nome);
                        def = (RasterImageDef)tr.GetObject(defId, OpenMode.ForWrite);
                        def.SourceFileName = arq;
                        // A load failure on a reused definition is ignored; for a new definition
                        // the tile is skipped before anything is added.
                        try { def.Load(); } catch { }
                    }
                    else
                    {
                        def = new RasterImageDef { SourceFileName = arq };
                        try { def.Load(); } catch { continue; }
                        defId = dict.SetAt(nome, def);
                        tr.AddNewlyCreatedDBObject(def, true);
                    }
                    // Tracked so the next RemoverRasters unloads it.
                    _defs.Add(defId);

                    var ri = new RasterImage();
                    ri.SetDatabaseDefaults();
                    ri.Layer = Camada;
                    ri.ImageDefId = defId;
                    // The image fills the parallelogram spanned by origin, u (towards southeast)
                    // and v (towards northwest).
                    ri.Orientation = new CoordinateSystem3d(
                        new Point3d(x0p, y0p, 0),
                        new Vector3d(ux - x0p, uy - y0p, 0),
                        new Vector3d(vx - x0p, vy - y0p, 0));
                    ri.ShowImage = true;
                    ms.AppendEntity(ri);
                    tr.AddNewlyCreatedDBObject(ri, true);
                    ri.AssociateRasterDef(def);
                    _imagens.Add(ri.ObjectId);
                    novasImg.Add(ri.ObjectId);
                }
                // Mantem o mapa de fundo abaixo das entidades do desenho
                try { if (novasImg.Count > 0) { ordem.MoveToBottom(novasImg); } } catch { }
                tr.Commit();
            }
            // IMAGEFRAME 0 hides the image frames so tile borders don't show.
            try { AcadApp.SetSystemVariable("IMAGEFRAME", 0); } catch { }
            try { doc.Editor.UpdateScreen(); } catch { }
        }

        /// <summary>
        /// Returns the cached PNG path or null; a non-empty cached file is reused without a
        /// request, and {z}, {x}, {y} and {s} are filled into the source URL template.
        /// </summary>
        private static async Task<string> BaixarTile(int z, int x, int y)
        {
            string pasta = Path.Combine(_pastaCache, z.ToString());
            string arq = Path.Combine(pasta, x + "_" + y + ".png");
            try
            {
                if (File.Exists(arq) && new FileInfo(arq).Length > 0) { return arq; }
                Directory.CreateDirectory(pasta);
                string url = _fonte.Url.Replace("{z}", z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());
                if (_fonte.Subdominios != null && _fonte.Subdominios.Length > 0)
                {
                    // Spreads requests over subdomains by (x+y) modulo their count.
                    url = url.Replace("{s}", _fonte.Subdominios[Math.Abs(x + y) % _fonte.Subdominios.Length]);
                }
                byte[] bytes = null;
                // Up to three attempts; an empty response counts as a failure.
                for (int tent = 0; tent < 3 && (bytes == null || bytes.Length == 0); tent++)
                {
                    try { bytes = await _http.GetByteArrayAsync(url).ConfigureAwait(false); }
                    catch { bytes = null; }
                }
                if (bytes == null || bytes.Length == 0) { return null; }
                File.WriteAllBytes(arq, bytes);
                return arq;
            }
            catch { return null; }
        }

        /// <summary>
        /// Per-id failures are ignored and both lists are cleared even if the transaction fails;
        /// definitions stay in the dictionary for reuse by name.
        /// </summary>
        private static void RemoverRasters()
        {
            Document doc = _docRasters ?? AcadApp.DocumentManager.MdiActiveDocument;
            // With no document the tracked ids are dropped without erasing anything.
            if (doc == null)
            {
                _imagens.Clear();
                _defs.Clear();
                return;
            }
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in _imagens)
                    {
                        try
                        {
                            if (!id.IsNull && !id.IsErased)
                            {
                                ((RasterImage)tr.GetObject(id, OpenMode.ForWrite)).Erase();
                            }
                        }
                        catch { }
                    }
                    foreach (ObjectId id in _defs)
                    {
                        try
                        {
                            if (!id.IsNull && !id.IsErased)
                            {
                                ((RasterImageDef)tr.GetObject(id, OpenMode.ForWrite)).Unload(true);
                            }
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            catch { }
            _imagens.Clear();
            _defs.Clear();
        }

        private static int Clamp(int v, int lo, int hi)
        {
            // Returns lo when v is below it, hi when above, else v.
            return v < lo ? lo : (v > hi ? hi : v);
        }

        /// <summary>
        /// Turns the source key into a folder name by replacing invalid file-name characters,
        /// spaces and '·' with underscores.
        /// </summary>
        private static string Sanitizar(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                s = s.Replace(c, '_');
            }
            return s.Replace(' ', '_').Replace('·', '_');
        }
    }
}
