using Bricscad.ApplicationServices;
using Teigha.DatabaseServices;
using AcDbRaster = Teigha.DatabaseServices.RasterImage;
using Teigha.Geometry;
using Teigha.Runtime;
using Core = GalmeRen.VelbeLia.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using WinForms = System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>Mapa de fundo: basemap em mosaico (FontesWeb) desenhado atrás da malha.
/// A tela é inspecionada (Application.Idle); ao parar de mudar o zoom, as
/// partes visíveis são montadas sob medida — no máximo 60 blocos, nível ajustado ao
/// tamanho visível — e desenhadas como raster no sistema do desenho.</summary>
public static class MapaFundo
{
    private const double WORLD = 20037508.342789244;
    /// <summary>Zoom parado por este tempo antes de baixar e montar — evita
    /// download a cada roda.</summary>
    private const int EsperaMs = 350;
    /// <summary>Teto de blocos da faixa visível; o nível é reduzido até caber.</summary>
    private const int MaxTiles = 60;
    /// <summary>Alvo de blocos na vista: poucos blocos grandes.</summary>
    private const int AlvoTiles = 5;
    private const string Camada = "GEOM_MAPA_FUNDO";

    // cliente único (reaproveita conexões) com user-agent próprio.
    private static readonly HttpClient _http = CriarHttp();
    private static HttpClient CriarHttp()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        c.DefaultRequestHeaders.TryAddWithoutValidation(
            "User-Agent", "VelbeLia/0.1 (GalmeRen; ZWCAD plugin)");
        return c;
    }
    private static Core.Basemaps.FonteBasemap? _fonte;
    private static Core.Georef.GeorefTransform? _georef;
    private static int _epsg;
    private static string? _pastaCache;
    private static readonly System.Collections.Generic.List<Teigha.DatabaseServices.ObjectId> _imagens = new();
    private static readonly System.Collections.Generic.List<Teigha.DatabaseServices.ObjectId> _defs = new();
    private static Document? _docRasters;

    private static bool _ligado, _ocupado, _pendente;
    private static double _ultimaLargura;
    private static Point2d _ultimoCentro;
    private static DateTime _mudouEm;
    private static WinForms.Timer? _relogio;

    public static bool Ativo => _ligado && _fonte != null;
    public static string? FonteAtual => _fonte?.Chave;
    public static string? UltimoErro { get; private set; }

    /// <summary>Liga o fundo com uma fonte.</summary>
    public static void Ativar(Core.Basemaps.FonteBasemap fonte, Core.Georef.GeorefTransform georef)
    {
        _fonte = fonte;
        _georef = georef ?? new Core.Georef.GeorefTransform();
        _epsg = _georef.Epsg;
        _pastaCache = Path.Combine(Path.GetTempPath(), "velbelia_basemap", Sanitizar(fonte.Chave));
        try { Directory.CreateDirectory(_pastaCache); } catch { }
        Ligar();
        // A negative width forces the first pass through the change branch, which records the
        // current view.
        _ultimaLargura = -1;
        _pendente = true;
        // The timestamp is backdated past EsperaMs so the first pass does not wait.
        _mudouEm = DateTime.UtcNow.AddMilliseconds(-EsperaMs - 1);  // o primeiro redesenho sai já
    }

    public static void Desativar()
    {
        Desligar();
        RemoverRasters();
        _fonte = null;
    }

    private static void Ligar()
    {
        if (_ligado) return;
        _ligado = true;
        Application.Idle += AoIdle;
        // o Idle nem sempre dispara: um relógio garante que
        // zoom/mudança de documento sejam vistos.
        if (_relogio == null)
        {
            // Both Idle and this timer call AoIdle; _ocupado and the change check make the double
            // calls harmless.
            _relogio = new WinForms.Timer { Interval = 120 };
            _relogio.Tick += AoIdle;
        }
        _relogio.Start();
    }

    private static void Desligar()
    {
        if (!_ligado) return;
        _ligado = false;
        Application.Idle -= AoIdle;
        _relogio?.Stop();
    }

    private static async void AoIdle(object? sender, EventArgs e)
    {
        if (!_ligado || _ocupado || _fonte == null) return;
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        VistaLida vista;
        try { vista = VistaLida.De(doc.Editor); } catch { return; }
        var centro = new Point2d(vista.CenterPoint.X, vista.CenterPoint.Y);

        // O zoom é detectado sempre, mas a troca de blocos só após o usuário parar:
        // o download roda uma vez por posição, não a cada tick da roda.
        if (_ultimaLargura <= 0 || Math.Abs(vista.Width - _ultimaLargura) / _ultimaLargura > 0.02
                || centro.GetDistanceTo(_ultimoCentro) > _ultimaLargura * 0.02)
        {
            _ultimoCentro = centro;
            _ultimaLargura = vista.Width;
            _mudouEm = DateTime.UtcNow;
            _pendente = true;
            return;
        }
        if (!_pendente) return;
        // Redraw happens only after the view has stayed still for EsperaMs since the last change.
        if ((DateTime.UtcNow - _mudouEm).TotalMilliseconds < EsperaMs) return;

        // _pendente is cleared before awaiting, so a change during the download sets it again and
        // triggers another redraw; _ocupado blocks re-entry from Idle and the timer while this one
        // is running.
        _pendente = false;
        _ocupado = true;
        try
        {
            await Redesenhar(doc, vista);
        }
        catch (Exception ex) { UltimoErro = ex.Message; }
        finally { _ocupado = false; }
    }

    /// <summary>Faixa visível → blocos mercator z/x/y: nível escolhido contra o teto de
    /// 60 blocos; cada bloco é desenhado como raster no sistema do desenho.</summary>
    private static async Task Redesenhar(Document doc, VistaLida vista)
    {
        // 1. Faixa visível em desenho + margem.
        const double margem = 0.12;
        var largura = vista.Width; var altura = vista.Height;
        double cx = vista.CenterPoint.X; double cy = vista.CenterPoint.Y;
        double dx0 = cx - largura * (0.5 + margem), dx1 = cx + largura * (0.5 + margem);
        double dy0 = cy - altura * (0.5 + margem), dy1 = cy + altura * (0.5 + margem);

        // 2. Cantos → desenho → mundo 3857 (envelope que cobre a rotação da malha)
        var cantos = new (double x, double y)[] { (dx0, dy0), (dx1, dy0), (dx1, dy1), (dx0, dy1) };
        var emMundo = cantos.Select(p =>
        {
            var (mx, my, _) = _georef!.DesenhoParaMundo(p.x, p.y, 0);
            return (x: mx, y: my);
        }).ToList();
        // OGR reprojection is skipped when the drawing is already in 3857; fewer than four
        // returned points means it failed, and nothing is drawn.
        var emMundoM = _epsg == 3857
            ? emMundo
            : Core.Formatos.OgrExterno.Transformar(_epsg, 3857, emMundo);
        if (emMundoM.Count < 4) return;

        double xmin = emMundoM.Min(p => p.x), xmax = emMundoM.Max(p => p.x);
        double ymin = emMundoM.Min(p => p.y), ymax = emMundoM.Max(p => p.y);

        // 3. Nível pela largura do envelope: ~AlvoTiles blocos na largura,
        // limitado ao máximo da fonte e reduzido até caber no teto de blocos.
        double span = Math.Max(1e-6, xmax - xmin);
        // Level that puts about AlvoTiles tiles across the envelope. Example: span 50 km gives
        // log2(2·20037508·5/50000) ≈ 12.
        int z = (int)Math.Round(Math.Log(2 * WORLD * AlvoTiles / span, 2));
        z = Math.Max(1, Math.Min(_fonte!.ZoomMax, z));
        int tx0, tx1, ty0, ty1;
        while (true)
        {
            // Tile side in metres at level z: the 3857 world width 2·WORLD split into 2^z columns.
            double tam = (2 * WORLD) / Math.Pow(2, z);
            tx0 = (int)Math.Floor((xmin + WORLD) / tam);
            tx1 = (int)Math.Floor((xmax + WORLD) / tam);
            // Tile rows are counted from the north edge (y = WORLD) downward, so the top of the
            // envelope maps to the smaller row.
            ty0 = (int)Math.Floor((WORLD - ymax) / tam);
            ty1 = (int)Math.Floor((WORLD - ymin) / tam);
            int n = 1 << z;
            tx0 = Clamp(tx0, 0, n - 1); tx1 = Clamp(tx1, 0, n - 1);
            ty0 = Clamp(ty0, 0, n - 1); ty1 = Clamp(ty1, 0, n - 1);
            // Long product avoids overflow on large ranges; z = 1 stops the loop, so the tile
            // count can exceed MaxTiles there only in theory (2x2 at most).
            if ((long)(tx1 - tx0 + 1) * (ty1 - ty0 + 1) <= MaxTiles || z <= 1)
                break;
            z--;
        }

        double tamTile = (2 * WORLD) / Math.Pow(2, z);
        var tiles = new System.Collections.Generic.List<(int tx, int ty)>();
        for (int ty = ty0; ty <= ty1; ty++)
        for (int tx = tx0; tx <= tx1; tx++)
            tiles.Add((tx, ty));
        var pastas = await Task.WhenAll(tiles.Select(t => BaixarTile(z, t.tx, t.ty)));
        if (!Ativo) return;

        // grade de cantos dos blocos no mundo 3857 → mundo no EPSG do desenho
        var ptsMundo = new System.Collections.Generic.List<(double x, double y)>();
        for (int i = ty0; i <= ty1 + 1; i++)
            for (int j = tx0; j <= tx1 + 1; j++)
                ptsMundo.Add((-WORLD + j * tamTile, WORLD - i * tamTile));
        var ptsDesenho = _epsg == 3857
            ? ptsMundo
            : Core.Formatos.OgrExterno.Transformar(3857, _epsg, ptsMundo);
        (double x, double y) ecm(int gx, int gy) => ptsDesenho[(gy - ty0) * (tx1 - tx0 + 1 + 1) + (gx - tx0)];

        // 4. Entidades: os rasters antigos saem antes de desenhar os novos.
        RemoverRasters();
        _docRasters = doc;
        var database = doc.Database;
        using (doc.LockDocument())
        using (var tr = database.TransactionManager.StartTransaction())
        {
            EntityFactory.GarantirCamada(tr, database, Camada, null);
            var dict = RasterImageDef.GetImageDictionary(database);
            if (dict.IsNull) dict = RasterImageDef.CreateImageDictionary(database);
            var imageDict = (DBDictionary)tr.GetObject(dict, OpenMode.ForWrite);
            var model = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
            var drawOrder = (DrawOrderTable)tr.GetObject(model.DrawOrderTableId, OpenMode.ForWrite);
            var recem = new ObjectIdCollection();

            for (int k = 0; k < tiles.Count; k++)
            {
                string? png = pastas[k];
                // A tile that failed to download leaves a gap and is skipped; the other tiles are
                // still drawn.
                if (png == null) continue;
                var (tx, ty) = tiles[k];
                // Quadro do bloco ampliado em torno do centro para cobrir a junção com
                // os vizinhos; a ampliação cresce com a distorção do quadrilátero.
                var origemM = ecm(tx, ty + 1);
                var ehM     = ecm(tx + 1, ty + 1);
                var seM     = ecm(tx, ty);
                var dsM     = ecm(tx + 1, ty);
                // The four corners come from the tile-corner grid, so in the drawing's EPSG they
                // form a general quadrilateral; the midpoint of the diagonal is used as the centre
                // that the frame is scaled around.
                double cxM = (origemM.x + dsM.x) / 2, cyM = (origemM.y + dsM.y) / 2;
                double seX = ehM.x + (seM.x - origemM.x), seY = ehM.y + (seM.y - origemM.y);
                // Distance between the fourth corner predicted by a parallelogram and the real
                // one: zero when the reprojection keeps the tile a parallelogram, growing with
                // curvature.
                double desvio = Math.Sqrt((seX - dsM.x) * (seX - dsM.x) + (seY - dsM.y) * (seY - dsM.y));
                double lado = Math.Max(1e-9, Math.Sqrt((ehM.x - origemM.x) * (ehM.x - origemM.x)
                                                    + (ehM.y - origemM.y) * (ehM.y - origemM.y)));
                // Enlargement factor stays between 1.012 and 1.25. Example: desvio 2 on a lado of
                // 100 gives 1 + 0.012 + 0.03 = 1.042, i.e. 4.2% wider, so neighbours overlap and
                // no seam shows.
                double escala = 1 + Math.Min(0.25, Math.Max(0.012, 0.012 + 1.5 * desvio / lado));
                double origemX = cxM + (origemM.x - cxM) * escala;
                double origemY = cyM + (origemM.y - cyM) * escala;
                double ehX = cxM + (ehM.x - cxM) * escala;
                double ehY = cyM + (ehM.y - cyM) * escala;
                double seX2 = cxM + (seM.x - cxM) * escala;
                double seY2 = cyM + (seM.y - cyM) * escala;

                var (ox, oy, _) = _georef!.MundoParaDesenho(origemX, origemY, 0);
                var (ex, ey, _) = _georef!.MundoParaDesenho(ehX, ehY, 0);
                var (sx, sy, _) = _georef!.MundoParaDesenho(seX2, seY2, 0);

                // Name per level and tile, so the same tile seen again reuses its definition
                // instead of creating a duplicate entry.
                string def = $"GMBM_{z}_{tx}_{ty}";
                ObjectId defId;
                RasterImageDef defObj;
                if (imageDict.Contains(def))
                {
                    defId = imageDict.GetAt(def);
                    defObj = (RasterImageDef)tr.GetObject(defId, OpenMode.ForWrite);
                    defObj.SourceFileName = png!;
                    // registro já existente: recarrega o arquivo
                    try { defObj.Load(); } catch { }
                }
                else
                {
                    defObj = new RasterImageDef { SourceFileName = png! };
                    RasterHelper.PreCarregar(defObj);
                    defId = imageDict.SetAt(def, defObj);
                    tr.AddNewlyCreatedDBObject(defObj, true);
                    RasterHelper.PosAdicionar(defObj);
                }
                _defs.Add(defId);

                var r = new AcDbRaster
                {
                    Layer = Camada
                };
                r.SetDatabaseDefaults();
                r.ImageDefId = defId;
                // origem + eixos u/v do quadro do bloco
                r.Orientation = new CoordinateSystem3d(
                    new Point3d(ox, oy, 0),
                    new Vector3d(ex - ox, ey - oy, 0),
                    new Vector3d(sx - ox, sy - oy, 0));
                r.ShowImage = true;
                model.AppendEntity(r);
                tr.AddNewlyCreatedDBObject(r, true);
                RasterHelper.Associar(r, defObj);
                _imagens.Add(r.ObjectId);
                recem.Add(r.ObjectId);
            }

            // os blocos novos vão para o fundo da ordem de desenho, atrás da malha
            try { if (recem.Count > 0) drawOrder.MoveToBottom(recem); } catch { }

            tr.Commit();
        }

        // sem moldura em volta das imagens
        try { Application.SetSystemVariable("IMAGEFRAME", 0); } catch { }
        try { doc.Editor.UpdateScreen(); } catch { }
    }

    /// <summary>Baixa (cache persistente) o bloco z/x/y da fonte.</summary>
    private static async Task<string?> BaixarTile(int z, int x, int y)
    {
        string dir = Path.Combine(_pastaCache!, z.ToString());
        string arq = Path.Combine(dir, x + "_" + y + ".png");
        try
        {
            // An existing non-empty file is a cache hit; an empty file from a failed write is
            // downloaded again.
            if (File.Exists(arq) && new FileInfo(arq).Length > 0) return arq;
            Directory.CreateDirectory(dir);
            string url = _fonte!.Url.Replace("{z}", z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());
            if (_fonte.Subdominios is { Length: > 0 })
                url = url.Replace("{s}", _fonte.Subdominios[(x + y) % _fonte.Subdominios.Length]);
            byte[]? bytes = null;
            // Up to three attempts; an empty response is treated as a failure.
            for (int tent = 0; tent < 3 && (bytes == null || bytes.Length == 0); tent++)
            {
                try { bytes = await _http.GetByteArrayAsync(url).ConfigureAwait(false); }
                catch { bytes = null; }   // falha de rede: tenta de novo
            }
            if (bytes == null || bytes.Length == 0) return null;
            File.WriteAllBytes(arq, bytes);
            return arq;
        }
        catch { return null; }
    }

    private static void RemoverRasters()
    {
        var doc = _docRasters ?? Application.DocumentManager.MdiActiveDocument;
        // Without a document the ids cannot be opened, so the lists are only forgotten.
        if (doc == null) { _imagens.Clear(); _defs.Clear(); return; }
        try
        {
            using var l = doc.LockDocument();
            using var tr = doc.Database.TransactionManager.StartTransaction();
            foreach (var id in _imagens)
                try { if (!id.IsNull && !id.IsErased) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase(); } catch { }
            foreach (var id in _defs)
                try { if (!id.IsNull && !id.IsErased) ((RasterImageDef)tr.GetObject(id, OpenMode.ForWrite)).Unload(true); } catch { }
            tr.Commit();
        }
        catch { }
        _imagens.Clear(); _defs.Clear();
    }

    private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
    private static string Sanitizar(string s)
    {
        // The source key becomes a folder name, so characters invalid in file names become '_'.
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Replace(' ', '_').Replace('·', '_');
    }
}
