using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Georef;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Cobertura do Street View no desenho: as linhas azuis do Google (tiles XYZ transparentes da
/// camada "svv") entram como imagens raster na camada GEOM_STREETVIEW, na vista atual, e seguem
/// a vista no Idle, como o mapa de fundo. Os tiles ficam em cache no disco.
/// </summary>
public static class CoberturaStreetView
{
    private const string Camada = "GEOM_STREETVIEW";
    private const string UrlTile = "https://mts{s}.googleapis.com/vt?hl=pt-BR&lyrs=svv|cb_client:apiv3&style=40,18&x={x}&y={y}&z={z}";
    private const int ZoomMax = 21;
    private const int AlvoTiles = 4;     // ~4 tiles na largura da tela
    private const int MaxTiles = 36;
    private const int EsperaMs = 350;    // pausa depois de parar de navegar

    private static readonly List<ObjectId> _imagens = new List<ObjectId>();
    private static readonly List<ObjectId> _defs = new List<ObjectId>();
    private static readonly HttpClient _http = CriarHttp();
    private static GeorefTransform _georef;
    private static bool _ocupado, _pendente;
    private static double _ultimaLargura = -1;
    private static Point2d _ultimoCentro;
    private static DateTime _mudouEm;
    private static System.Windows.Forms.Timer _relogio;
    private static readonly string _pastaCache = Path.Combine(Path.GetTempPath(), "velbelia_streetview");

    public static bool Ativa => _georef != null;
    public static string UltimoErro { get; private set; }

    private static HttpClient CriarHttp()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "VelbeLia/0.1 (GalmeRen; ZWCAD plugin)");
        return h;
    }

    /// <summary>Liga a cobertura na georreferência dada (o desenho precisa estar num UTM conhecido).</summary>
    public static void Ligar(GeorefTransform georef)
    {
        _georef = georef ?? new GeorefTransform();
        if (_relogio == null)
        {
            // O Idle pode não disparar enquanto um comando espera um ponto; o relógio cobre.
            _relogio = new System.Windows.Forms.Timer { Interval = 150 };
            _relogio.Tick += AoIdle;
        }
        AcadApp.Idle -= AoIdle;
        AcadApp.Idle += AoIdle;
        _relogio.Start();
        // A vista atual é desenhada já no primeiro tique, sem esperar a pausa.
        _ultimaLargura = -1;
        _pendente = true;
        _mudouEm = DateTime.UtcNow.AddMilliseconds(-(EsperaMs + 1));
    }

    /// <summary>Desliga a cobertura e tira as imagens do desenho.</summary>
    public static void Desligar()
    {
        _georef = null;
        AcadApp.Idle -= AoIdle;
        _relogio?.Stop();
        RemoverRasters();
    }

    private static async void AoIdle(object sender, EventArgs e)
    {
        if (_georef == null || _ocupado) return;
        Document doc = AcadApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        VistaLida vista;
        try { vista = VistaLida.De(doc.Editor); } catch { return; }
        var centro = new Point2d(vista.CenterPoint.X, vista.CenterPoint.Y);
        // Mudança acima de 2% na largura ou no centro conta como navegação: só redesenha depois
        // que a vista fica parada por EsperaMs.
        if (_ultimaLargura <= 0 || Math.Abs(vista.Width - _ultimaLargura) / _ultimaLargura > 0.02
            || centro.GetDistanceTo(_ultimoCentro) > _ultimaLargura * 0.02)
        {
            _ultimoCentro = centro;
            _ultimaLargura = vista.Width;
            _mudouEm = DateTime.UtcNow;
            _pendente = true;
            return;
        }
        if (!_pendente || (DateTime.UtcNow - _mudouEm).TotalMilliseconds < EsperaMs) return;
        _pendente = false;
        _ocupado = true;
        try { await Redesenhar(doc, vista, _georef); }
        catch (Exception ex) { UltimoErro = ex.Message; }
        finally { _ocupado = false; }
    }

    private static async Task Redesenhar(Document doc, VistaLida vista, GeorefTransform georef)
    {
        double cx = vista.CenterPoint.X, cy = vista.CenterPoint.Y;
        double mx = vista.Width * 0.55, my = vista.Height * 0.55;   // 10% de margem em volta da tela
        // Cantos da tela em lat/lon: desenho → mundo (UTM do desenho) → geográficas.
        var cantos = new List<(double lat, double lon)>();
        foreach (var (x, y) in new[] { (cx - mx, cy - my), (cx + mx, cy - my), (cx + mx, cy + my), (cx - mx, cy + my) })
        {
            var (ex, ny, _) = georef.DesenhoParaMundo(x, y, 0);
            if (!ProjecaoUtm.TentarInverter(georef.Epsg, ex, ny, out double lon, out double lat)) return;
            cantos.Add((lat, lon));
        }
        double lon0 = cantos.Min(c => c.lon), lon1 = cantos.Max(c => c.lon);
        double lat0 = Math.Max(-85, cantos.Min(c => c.lat)), lat1 = Math.Min(85, cantos.Max(c => c.lat));

        // Nível de zoom: ~AlvoTiles tiles na largura; cai de nível enquanto passar de MaxTiles.
        int z = (int)Math.Round(Math.Log(360.0 * AlvoTiles / Math.Max(1e-9, lon1 - lon0), 2));
        z = Math.Max(3, Math.Min(ZoomMax, z));
        int tx0, tx1, ty0, ty1;
        while (true)
        {
            tx0 = TileX(lon0, z); tx1 = TileX(lon1, z);
            // As linhas de tile contam do norte para o sul.
            ty0 = TileY(lat1, z); ty1 = TileY(lat0, z);
            if ((long)(tx1 - tx0 + 1) * (ty1 - ty0 + 1) <= MaxTiles || z <= 3) break;
            z--;
        }
        var tiles = new List<(int x, int y)>();
        for (int ty = ty0; ty <= ty1; ty++)
            for (int tx = tx0; tx <= tx1; tx++)
                tiles.Add((tx, ty));
        string[] arquivos = await Task.WhenAll(tiles.Select(t => BaixarTile(z, t.x, t.y)));
        // O georef pode ter sido desligado durante os downloads.
        if (_georef == null) return;

        // As imagens antigas saem só agora, para a cobertura não piscar enquanto os tiles chegam.
        RemoverRasters();
        Database db = doc.Database;
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            EntityFactory.GarantirCamada(tr, db, Camada);
            ObjectId dictId = RasterImageDef.GetImageDictionary(db);
            if (dictId.IsNull) dictId = RasterImageDef.CreateImageDictionary(db);
            var dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            for (int i = 0; i < tiles.Count; i++)
            {
                if (arquivos[i] == null) continue;
                int tx = tiles[i].x, ty = tiles[i].y;
                // Cantos do tile no desenho: sudoeste (origem), sudeste (eixo U) e noroeste (eixo V).
                if (!CantoNoDesenho(georef, tx, ty + 1, z, out var so)
                    || !CantoNoDesenho(georef, tx + 1, ty + 1, z, out var se)
                    || !CantoNoDesenho(georef, tx, ty, z, out var no)) continue;

                string nome = $"GMSV_{z}_{tx}_{ty}";
                RasterImageDef def;
                ObjectId defId;
                if (dict.Contains(nome))
                {
                    defId = dict.GetAt(nome);
                    def = (RasterImageDef)tr.GetObject(defId, OpenMode.ForWrite);
                    def.SourceFileName = arquivos[i];
                    try { def.Load(); } catch { }
                }
                else
                {
                    def = new RasterImageDef { SourceFileName = arquivos[i] };
                    // Um tile que não carrega não entra no dicionário.
                    try { def.Load(); } catch { continue; }
                    defId = dict.SetAt(nome, def);
                    tr.AddNewlyCreatedDBObject(def, true);
                }
                _defs.Add(defId);

                var ri = new RasterImage();
                ri.SetDatabaseDefaults();
                ri.Layer = Camada;   // depois dos padrões, que trazem a camada corrente
                ri.ImageDefId = defId;
                ri.Orientation = new CoordinateSystem3d(
                    new Point3d(so.X, so.Y, 0),
                    new Vector3d(se.X - so.X, se.Y - so.Y, 0),
                    new Vector3d(no.X - so.X, no.Y - so.Y, 0));
                ri.ShowImage = true;
                // O fundo do tile é transparente: só as linhas azuis aparecem sobre o desenho.
                ri.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
                ms.AppendEntity(ri);
                tr.AddNewlyCreatedDBObject(ri, true);
                ri.AssociateRasterDef(def);
                _imagens.Add(ri.ObjectId);
            }
            tr.Commit();
        }
        try { AcadApp.SetSystemVariable("IMAGEFRAME", 0); } catch { }
        try { doc.Editor.UpdateScreen(); } catch { }
    }

    // Coluna e linha de tile (Web Mercator, y = 0 no norte) de uma longitude / latitude.
    private static int TileX(double lon, int z)
    {
        int n = 1 << z;
        return Math.Max(0, Math.Min(n - 1, (int)Math.Floor((lon + 180.0) / 360.0 * n)));
    }

    private static int TileY(double lat, int z)
    {
        int n = 1 << z;
        double r = lat * Math.PI / 180.0;
        double y = (1.0 - Math.Log(Math.Tan(r) + 1.0 / Math.Cos(r)) / Math.PI) / 2.0 * n;
        return Math.Max(0, Math.Min(n - 1, (int)Math.Floor(y)));
    }

    /// <summary>Canto (tx, ty) da grade de tiles do nível z, levado para o desenho.</summary>
    private static bool CantoNoDesenho(GeorefTransform georef, int tx, int ty, int z, out Point2d p)
    {
        p = default;
        double n = 1 << z;
        double lon = tx / n * 360.0 - 180.0;
        double lat = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * ty / n))) * 180.0 / Math.PI;
        if (!ProjecaoUtm.TentarProjetar(georef.Epsg, lon, lat, out double leste, out double norte)) return false;
        var (x, y, _) = georef.MundoParaDesenho(leste, norte, 0);
        p = new Point2d(x, y);
        return true;
    }

    private static async Task<string> BaixarTile(int z, int x, int y)
    {
        string pasta = Path.Combine(_pastaCache, z.ToString());
        string arq = Path.Combine(pasta, x + "_" + y + ".png");
        try
        {
            if (File.Exists(arq) && new FileInfo(arq).Length > 0) return arq;
            Directory.CreateDirectory(pasta);
            // O subdomínio sai das coordenadas: o mesmo tile vai sempre ao mesmo servidor.
            string url = UrlTile.Replace("{s}", (Math.Abs(x + y) % 4).ToString())
                .Replace("{z}", z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());
            byte[] bytes = await _http.GetByteArrayAsync(url).ConfigureAwait(false);
            if (bytes == null || bytes.Length == 0) return null;
            File.WriteAllBytes(arq, bytes);
            return arq;
        }
        catch (Exception ex)
        {
            // Sem rede o tile só fica de fora; o motivo fica para o diagnóstico.
            UltimoErro = ex.Message;
            return null;
        }
    }

    private static void RemoverRasters()
    {
        Document doc = AcadApp.DocumentManager.MdiActiveDocument;
        if (doc != null && (_imagens.Count > 0 || _defs.Count > 0))
        {
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in _imagens)
                    {
                        try { if (!id.IsNull && !id.IsErased) tr.GetObject(id, OpenMode.ForWrite).Erase(); }
                        catch { }
                    }
                    foreach (ObjectId id in _defs)
                    {
                        try { if (!id.IsNull && !id.IsErased) ((RasterImageDef)tr.GetObject(id, OpenMode.ForWrite)).Unload(true); }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            catch { }
        }
        _imagens.Clear();
        _defs.Clear();
    }
}
