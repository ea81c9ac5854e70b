/*
 * Streams a tiled orthophoto into the active CAD drawing as raster images that follow the view.
 * AdicionarAsync loads the tile service's capabilities, from the server or from an offline
 * package, settles the version and extent, zooms to the extent and starts an Idle hook plus a
 * WinForms timer. AoIdle waits for the view to settle, then runs AtualizarAsync, which picks a
 * pyramid level from the view's units per pixel and places tiles already on disk or in the
 * package. It may show a coarser preview, downloads the rest in parallel while placing arrivals in
 * batches, removes tiles that left the view and prefetches neighbours to disk. Static state ties
 * the steps together: the _tiles map keyed by "level:col:row", the _vazios set of empty keys, and
 * the _ocupado/_pendente flags. Database edits are made under LockDocument inside a transaction,
 * and tiles are cached on disk under a hash of URL plus version.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using DocumentZ = ZwSoft.ZwCAD.ApplicationServices.Document;
using DbApp = ZwSoft.ZwCAD.ApplicationServices.Core.Application;
using CadException = ZwSoft.ZwCAD.Runtime.Exception;
using ZwSoft.ZwCAD.DatabaseServices;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Every member is static, so the whole application holds a single background layer at a time,
    /// and AdicionarAsync replaces any previous one.
    /// </summary>
    public static class MapaTiles
    {
        /// <summary>
        /// One cell of the tile pyramid. Chave is "level:col:row", Mundo is its extent in world
        /// coordinates, Url is where it is fetched from and Arquivo is the local file. ImagemId,
        /// DefId and NomeDef are the CAD objects created when it is placed, and Colocado stays true
        /// from placing until ApagarNaTransacao erases them.
        /// </summary>
        private sealed class Tile
        {
            public DocumentZ Doc;
            public string Chave;
            public string NivelId;
            public int NivelIdx;
            public int Col, Row;
            public Bbox Mundo;
            public string Url;
            public string Arquivo;
            public ObjectId ImagemId, DefId;
            public string NomeDef;
            public bool Colocado;
        }

        /// <summary>
        /// Placed tiles keyed by Chave, compared case-insensitively. The key names no drawing, so
        /// each key maps to at most one tile across all open documents.
        /// </summary>
        private static readonly Dictionary<string, Tile> _tiles =
            new Dictionary<string, Tile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys known to have no image: the server answered empty, a tile failed three times with a
        /// response, or it was missing while offline. ListarTiles skips these keys, so they are not
        /// requested again until AdicionarAsync clears the set. Download tasks add to it from pool
        /// threads, hence the lock.
        /// </summary>
        private static readonly HashSet<string> _vazios =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Failure count per key, guarded by the _vazios lock; at 3 failures with a server response
        /// the key becomes empty.
        /// </summary>
        private static readonly Dictionary<string, int> _falhasTile =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maximum number of concurrent downloads in BaixarEColocarAsync.
        /// </summary>
        private const int Paralelismo = 12;
        // Maximo de tiles por vista no nivel escolhido; acima disto desce de nivel.
        private const int MaxTilesPorNivel = 120;
        // Acima disto, antes de baixar o nivel da vista, mostra um nivel mais
        // grosso (ate este numero de tiles), do disco ou baixado.
        private const int PreviaMaxTiles = 16;
        /// <summary>
        /// Serves both as the timer interval and as the settle time: the view must stay unchanged
        /// this long after the last detected change before tiles are requested.
        /// </summary>
        private const int EsperaMs = 120;
        /// <summary>
        /// Interval at which BaixarEColocarAsync drains arrived tiles into the drawing while
        /// downloads continue.
        /// </summary>
        private const int LoteMs = 250;
        /// <summary>
        /// Per-tile timeout passed to the download call.
        /// </summary>
        private const int TileTimeoutMs = 20000;
        /// <summary>
        /// Backoff step: after a round with failures, the next try waits RetentarMs times the
        /// number of consecutive failing rounds, capped at 30 s. The third failing round in a row,
        /// for example, waits 9000 ms.
        /// </summary>
        private const int RetentarMs = 3000;

        /// <summary>
        /// Chosen dataset. While it is null, AoIdle and ForcarAtualizarAsync return at once.
        /// </summary>
        private static DatasetGeoNode _ds;
        /// <summary>
        /// Converts between drawing and world coordinates, in both directions, for view reading,
        /// framing and tile placement.
        /// </summary>
        private static GeorefTransform _georef;
        private static int _epsg;
        /// <summary>
        /// Name of the CAD layer that receives the images, built from the dataset name in
        /// AdicionarAsync.
        /// </summary>
        private static string _camadaCad;
        /// <summary>
        /// Document active when the layer was added. AoIdle, AtualizarAsync and ColocarLote do
        /// nothing in any other document.
        /// </summary>
        private static DocumentZ _doc;
        /// <summary>
        /// Null when neither the capabilities nor the offline package give an extent; the view box
        /// is then used unclipped.
        /// </summary>
        private static Bbox _extCamada;     // extensao da camada

        /// <summary>
        /// Consecutive update rounds that ended with failed tiles. A clean round and AdicionarAsync
        /// reset it to 0.
        /// </summary>
        private static int _falhasSeguidas;
        private static bool _ligado;
        /// <summary>
        /// _ocupado keeps AoIdle from starting a second update while one runs. _pendente means a
        /// view change or a retry is waiting to be handled.
        /// </summary>
        private static bool _ocupado;
        private static bool _pendente;
        /// <summary>
        /// Ensures the session-expired message is written once, until a round again gets at least
        /// one tile.
        /// </summary>
        private static bool _avisouSessao;
        /// <summary>
        /// Last view centre and width, used for the 2% change test in AoIdle. A width of 0 makes
        /// the next reading count as a change.
        /// </summary>
        private static Point2d _ultimoCentro;
        private static double _ultimaLargura;
        /// <summary>
        /// Moment from which EsperaMs is counted. Backoff and busy-CAD handling can set it in the
        /// future to delay the next round.
        /// </summary>
        private static DateTime _mudouEm;
        /// <summary>
        /// Besides Idle events, the timer fires AoIdle every EsperaMs, so the settle deadline is
        /// also checked on a fixed beat.
        /// </summary>
        private static System.Windows.Forms.Timer _relogio;

        /// <summary>
        /// Diagnostic counters. BaixadosJpg and BaixadosPng are incremented from pool threads
        /// through Interlocked.
        /// </summary>
        public static int Colocados;
        public static int Falhas;
        public static int BaixadosJpg;
        public static int BaixadosPng;
        public static string UltimaFalha;
        /// <summary>
        /// Format the tile client reports for the current dataset; null while no dataset is set.
        /// </summary>
        public static string Formato { get { return _ds == null ? null : Wmts?.FormatoDe(_ds.Alternate); } }
        public static string UltimoNivel;
        // Vista completa: todo tile necessario para ela ja foi colocado.
        public static bool VistaCompleta { get; private set; }

        /// <summary>
        /// Opened offline package. It is disposed in Limpar and reopened by AdicionarAsync.
        /// </summary>
        private static PacoteGm _offline;

        /// <summary>
        /// Also true while a view change waits to settle, not only during an update.
        /// </summary>
        public static bool Ocupado { get { return _ocupado || _pendente; } }

        /// <summary>
        /// True only when the layer is on and at least one tile is in the map.
        /// </summary>
        public static bool Ativo { get { return _ligado && _tiles.Count > 0; } }

        public static int Quantidade { get { return _tiles.Count; } }

        /// <summary>
        /// Display label built from the dataset title, falling back to its alternate name. It is
        /// null while the layer is off or unset.
        /// </summary>
        public static string ChaveAtual
        {
            get
            {
                if (!_ligado || _ds == null) return null;
                return "GeoMunicípios · " + (_ds.Titulo ?? _ds.Alternate);
            }
        }

        // Dados da ortofoto offline; so usados se a versao bate com a do servidor.
        private static GalmeRen.VelbeLia.Core.Api.OrtofotoOffline.Dados _offDados;
        // Versao da ortofoto. O tile entra no cache pela versao: ortofoto
        // atualizada troca todos os tiles, e o cache antigo nao se reaproveita.
        private static string _versao;
        /// <summary>
        /// Cancels the running prefetch. A new prefetch, each new AtualizarAsync round and Limpar
        /// all cancel it.
        /// </summary>
        private static CancellationTokenSource _preCts;
        /// <summary>
        /// Prefetch caps: at most PreCargaMax tiles per run, downloaded PreCargaParalelo at a time.
        /// </summary>
        private const int PreCargaMax = 160;
        private const int PreCargaParalelo = 4;
        /// <summary>
        /// When set, Online reports false even with a live connection, so only disk and package
        /// tiles are used.
        /// </summary>
        public static bool ForcarOffline;
        public static int PreCarregados;

        // Cache maximo do disco: 5 GB. Apaga os mais antigos ate caber,
        // em segundo plano.
        private const long CacheMaxBytes = 5L * 1024 * 1024 * 1024;

        /// <summary>
        /// Shared client held by PluginApp. AdicionarAsync may replace it with a new instance.
        /// </summary>
        private static WmtsClient Wmts
        {
            get { return PluginApp.Wmts; }
        }

        /// <summary>
        /// Prefers the layer's own gridset in the EPSG and falls back to the global gridset of the
        /// same EPSG. Returns null when there is no client.
        /// </summary>
        private static TileMatrixSet ResolverConjunto(string camada, int epsg)
        {
            if (Wmts == null) return null;
            return Wmts.ConjuntoPara(camada, epsg) ?? Wmts.ConjuntoGlobalPorEpsg(epsg);
        }

        // Online so se conectado e nao forcado a ficar offline.
        private static bool Online
        {
            get { return !ForcarOffline && PluginApp.Auth != null && PluginApp.Auth.EstaConectado; }
        }

        /// <summary>
        /// Extent of the current layer in world coordinates; null when unknown.
        /// </summary>
        public static Bbox ExtensaoAtual { get { return _extCamada; } }

        // ---- entrada: camada escolhida na aba Download -------------------

        // Pacote offline com versao diferente da publicada no servidor.
        public static bool OfflineDesatualizada { get; private set; }

        /// <summary>
        /// The order of steps matters. Capabilities load first, and the gridset check runs before
        /// Limpar, so a failure throws to the caller and leaves the current layer intact. After
        /// Limpar the new state is set, the version is resolved and the package chosen or rejected.
        /// The view is framed and events are hooked before the first update. Unlike in AoIdle, an
        /// exception from this first update reaches the caller.
        /// </summary>
        public static async Task AdicionarAsync(DatasetGeoNode ds, GeorefTransform georef, int epsg)
        {
            string raiz = PluginApp.Cache.Raiz;
            // Looks up a downloaded package for this dataset under the cache root; the base URL is
            // passed only when online.
            var off = OrtofotoOffline.Achar(raiz, ds.Alternate,
                Online ? PluginApp.Auth.BaseUrl : null);
            if (Online)
            {
                if (PluginApp.Wmts == null)
                    PluginApp.Wmts = new WmtsClient(PluginApp.Auth);
                // ConfigureAwait(true) resumes on the calling context, so the CAD calls that
                // follow run back on it.
                await PluginApp.Wmts.CarregarAsync().ConfigureAwait(true);
            }
            else
            {
                if (off == null)
                    throw new InvalidOperationException(
                        "sem conexão, e esta ortofoto não foi baixada para uso offline.");
                // Offline: a client without authentication is built from the package's
                // capabilities XML and its tile base URL.
                PluginApp.Wmts = new WmtsClient(null);
                PluginApp.Wmts.CarregarDeXml(
                    File.ReadAllText(off.CaminhoCapabilities), off.BaseUrlTiles);
            }
            if (ResolverConjunto(ds.Alternate, epsg) == null)
                throw new InvalidOperationException(
                    "o servidor não tem um gridset em EPSG:" + epsg + " para o mapa de fundo.");

            // Removes the previous layer's images, cancels its prefetch and disposes its package
            // before the new state is set.
            Limpar();
            _ds = ds;
            _georef = georef;
            _epsg = epsg;
            _doc = DbApp.DocumentManager.MdiActiveDocument;
            _camadaCad = "GEOM_WMS_" + GeoJsonFactory.NomeCurto(ds.Alternate);
            // Online, the extent comes from the capabilities, with the package's extent as
            // fallback; offline, only the package's extent is used.
            var ext = (Online ? PluginApp.Capabilities?.Extensao(ds.Alternate, epsg) : null) ?? off?.Extensao;
            _extCamada = ext;
            _falhasSeguidas = 0;
            // The version is asked from the server when online and taken from the package when
            // offline; it can be null.
            _versao = Online ? await OrtofotoOffline.VersaoAsync(PluginApp.Wmts, ds.Alternate, epsg, ext).ConfigureAwait(true) : off?.Versao;

            //   Pacote offline de outra versao nao entra: nao mistura duas
            // ortofotos na mesma janela.
            OfflineDesatualizada = off != null && _versao != null && off.Versao != null && off.Versao != _versao;
            // A stale package is true only when both versions are known and differ. With package
            // "A" and server "B", _offDados is null and no package tile is read. If either version
            // is unknown, the package is used.
            _offDados = OfflineDesatualizada ? null : off;
            try
            {
                // A package that fails to open is logged, and the layer continues with disk and
                // network only.
                _offline = _offDados == null ? null : PacoteGm.Abrir(_offDados.CaminhoGm);
            }
            catch (Exception ex)
            {
                _offline = null;
                Diag.M("MapaTiles: pacote offline não abriu: " + ex.Message);
            }
            Diag.M("MapaTiles: " + ds.Alternate + " versão " + (_versao ?? "?") + (Online ? "" : " (sem conexão)")
                + (_offline != null ? ", com a ortofoto offline"
                   : OfflineDesatualizada ? ", ortofoto offline DESATUALIZADA" : ""));
            // A new dataset or version may have images where the old one had none, so the empty
            // marks and failure counts start over.
            lock (_vazios) { _vazios.Clear(); _falhasTile.Clear(); }
            // Without an extent the current view is kept.
            if (ext != null)
                Enquadrar(ext, georef);
            // Hooked before the first update; AoIdle skips while _ocupado is true.
            Ligar();
            LimparCacheAntigo();
            _ocupado = true;
            try { await AtualizarAsync().ConfigureAwait(true); }
            finally { _ocupado = false; }
        }

        // Roda em thread de pool, fora da UI.
        private static void LimparCacheAntigo()
        {
            string raiz;
            // The root is read on the calling thread; if that fails, no trim is done.
            try { raiz = PluginApp.Cache.Raiz; } catch { return; }
            Task.Run(() =>
            {
                try
                {
                    var pastas = Directory.GetDirectories(raiz)
                        .Select(d => Path.Combine(d, "tiles"))
                        .Where(Directory.Exists)
                        .SelectMany(d => new DirectoryInfo(d).GetFiles("*.png")
                            .Concat(new DirectoryInfo(d).GetFiles("*.jpg")))
                        .ToList();
                    long total = pastas.Sum(f => f.Length);
                    if (total <= CacheMaxBytes) return;

                    // Apaga o mais antigo ate caber com folga (para em 80%).
                    long alvo = (long)(CacheMaxBytes * 0.80);
                    int apagados = 0;
                    foreach (var f in pastas.OrderBy(f => f.LastWriteTimeUtc))
                    {
                        if (total <= alvo) break;
                        // A file that cannot be deleted leaves the total unchanged, so the loop
                        // moves on to the next file.
                        try { long t = f.Length; f.Delete(); total -= t; apagados++; } catch { }
                    }
                    Diag.M("MapaTiles: cache de tiles passou de " + (CacheMaxBytes >> 30)
                        + " GB; " + apagados + " tiles antigos apagados");
                }
                catch (Exception ex) { Diag.M("MapaTiles: limpeza do cache falhou: " + ex.Message); }
            });
        }

        // Forçar atualização: refaz a vista atual agora e faz a proxima
        // leitura da vista contar como mudanca.
        public static async Task ForcarAtualizarAsync()
        {
            if (_ds == null) return;
            _ocupado = true;
            try { await AtualizarAsync().ConfigureAwait(true); }
            catch (Exception ex) { Falhas++; UltimaFalha = ex.Message; }
            finally { _ocupado = false; }
            try { DbApp.DocumentManager.MdiActiveDocument?.Editor.Regen(); } catch { }
            _ultimaLargura = 0;
            _pendente = false;
        }

        // ---- ciclo de vida -----------------------------------------------

        public static void Ligar()
        {
            // Repeated calls are harmless.
            if (_ligado) return;
            _ligado = true;
            DbApp.Idle += AoIdle;
            if (_relogio == null)
            {
                _relogio = new System.Windows.Forms.Timer { Interval = EsperaMs };
                // The timer is created once and reused across Ligar and Desligar, so its handler
                // is attached only once.
                _relogio.Tick += AoIdle;
            }
            _relogio.Start();
        }

        public static void Desligar()
        {
            // Stops events only; the placed tiles stay in the drawing and in the map.
            if (!_ligado) return;
            _ligado = false;
            DbApp.Idle -= AoIdle;
            _relogio?.Stop();
        }

        // ------------------------------------------------------------------

        // Descarrega a camada de imagem da tela: apaga os RasterImages,
        // as RasterImageDef e esvazia o cache interno.
        public static void Limpar()
        {
            // Erases the images and definitions of every tracked tile, those of other drawings
            // first and then those of the active one, and removes them from the map.
            Desligar();
            _preCts?.Cancel();
            try { _offline?.Dispose(); } catch { }
            _offline = null; _offDados = null;
            var doc = DbApp.DocumentManager.MdiActiveDocument;
            // With no active document, the map is emptied without erasing anything in any drawing.
            if (doc == null) { _tiles.Clear(); return; }
            var mine = _tiles.Values.Where(t => t.Doc == doc).ToList();
            // Tiles of other drawings are erased there and leave the map, since keys carry no drawing.
            foreach (var g in _tiles.Values.Where(t => t.Doc != doc).GroupBy(t => t.Doc).ToList())
            {
                // Errors while erasing in another drawing are ignored; those tiles still leave the
                // map.
                try
                {
                    using (g.Key.LockDocument())
                    using (var tr = g.Key.Database.TransactionManager.StartTransaction())
                    {
                        // With criar false the dictionary can be null; ApagarNaTransacao then
                        // erases the definition without removing a dictionary entry.
                        var dictOutro = AbrirDicionario(tr, g.Key.Database, false);
                        foreach (var t in g) ApagarNaTransacao(tr, dictOutro, t);
                        tr.Commit();
                    }
                }
                catch { }
                foreach (var t in g) _tiles.Remove(t.Chave);
            }
            if (mine.Count == 0) { return; }
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var dict = AbrirDicionario(tr, doc.Database, false);
                foreach (var t in mine) ApagarNaTransacao(tr, dict, t);
                tr.Commit();
            }
            try { doc.Editor.Regen(); } catch { }
            // Tiles leave the map only after the commit; if the transaction throws, the exception
            // leaves Limpar and the entries stay.
            foreach (var t in mine) _tiles.Remove(t.Chave);
        }

        // ------------------------------------------------------------------

        private static async void AoIdle(object sender, EventArgs e)
        {
            if (!_ligado || _ocupado || _ds == null) return;
            var doc = DbApp.DocumentManager.MdiActiveDocument;
            if (doc == null || doc != _doc) return;
            VistaLida vl;
            // If the view cannot be read, this tick is skipped.
            try { vl = VistaLida.De(doc.Editor); }
            catch { return; }
            var centro = new Point2d(vl.CenterPoint.X, vl.CenterPoint.Y);
            if (_ultimaLargura <= 0 ||
                Math.Abs(vl.Width - _ultimaLargura) / _ultimaLargura > 0.02 ||
                centro.GetDistanceTo(_ultimoCentro) > _ultimaLargura * 0.02)
            {
                // Vista mudou: espera estabilizar antes de pedir tiles.
                _ultimoCentro = centro;
                _ultimaLargura = vl.Width;
                _mudouEm = DateTime.UtcNow;
                _pendente = true;
                return;
            }
            if (!_pendente) return;

            // _mudouEm may lie in the future after a backoff or a busy CAD, which delays the round
            // further.
            if ((DateTime.UtcNow - _mudouEm).TotalMilliseconds < EsperaMs) return;
            // Cleared before the round, so a change or retry raised during it sets the flag again.
            _pendente = false;

            _ocupado = true;
            try { await AtualizarAsync().ConfigureAwait(true); }
            catch (Exception ex) { Falhas++; UltimaFalha = ex.Message; }
            finally { _ocupado = false; }
        }

        // ---- nivel e tiles da vista --------------------------------------

        private static async Task AtualizarAsync()
        {
            var doc = DbApp.DocumentManager.MdiActiveDocument;
            if (doc == null || doc != _doc) return;
            var ed = doc.Editor;
            var vista = VistaLida.De(ed);
            int antes = Colocados;
            // Reset at the start, so the view counts as incomplete for the whole round.
            VistaCompleta = false;

            // Gridset da camada no CRS pedido; sem ele, o global no mesmo EPSG (via WMS).
            var conjunto = Wmts.ConjuntoPara(_ds.Alternate, _epsg)
                          ?? Wmts.ConjuntoGlobalPorEpsg(_epsg);
            if (conjunto == null || conjunto.Niveis.Count == 0)
            {
                Diag.M("MapaTiles: sem gridset em EPSG:" + _epsg);
                return;
            }
            // True only when the layer has its own gridset; otherwise tile URLs are built as WMS
            // requests on the global gridset.
            bool usarWmts = Wmts.ConjuntoPara(_ds.Alternate, _epsg) != null;
            // The view is enlarged by 10% and all four corners are transformed, so a rotated
            // georeference is still covered.
            var bboxVista = VistaParaMundo(vista, _georef, 1.1);
            if (bboxVista == null)
            {
                Diag.M("MapaTiles: vista fora do sistema de coordenadas");
                return;
            }
            // E so o que interessa: a camada (dado disponivel).
            var bbox = _extCamada == null ? bboxVista : Intersecao(bboxVista, _extCamada);

            double largura = TelaLarguraPx();
            // Drawing units per screen pixel. A view 800 wide on a 1600 px screen gives 0.5.
            double alvo = vista.Width / Math.Max(1, largura);

            int nivelIdx;
            var nivel = EscolherNivel(conjunto, alvo, out nivelIdx);
            if (nivel == null) return;
            // Sobe para um nivel mais grosso enquanto a vista pedir tiles demais.
            long tg = ContarTiles(nivel, bboxVista);
            // Index 0 is the coarsest level. If the chosen level needs 15×10 = 150 tiles (> 120),
            // the loop steps to a coarser level, and so on until at most 120 tiles or level 0
            // remain.
            while (nivelIdx > 0 && ContarTiles(nivel, bbox ?? bboxVista) > MaxTilesPorNivel)
                nivel = conjunto.Niveis[--nivelIdx];

            //   Offline: nao passa da resolucao mais fina do pacote baixado.
            while (!Online && _offDados != null && nivelIdx > 0 && nivel.Resolucao(1.0) < _offDados.ResMaisFina * 0.999)
                nivel = conjunto.Niveis[--nivelIdx];

            // Vista nova: a pre-carga da vista anterior nao serve mais.
            _preCts?.Cancel();

            UltimoNivel = nivel.Id;

            // Todos os tiles da vista neste nivel.
            var todos = bbox == null ? new List<Tile>()
                : ListarTiles(doc, conjunto, nivel, nivelIdx, bbox, usarWmts);
            // Tiles of this level not yet in the map.
            var falta = todos.Where(t => !_tiles.ContainsKey(t.Chave)).ToList();
            Diag.M("MapaTiles: nivel " + nivel.Id + " (alvo " + alvo.ToString("0.###", CultureInfo.InvariantCulture)
                + " m/px, tela " + largura.ToString("0", CultureInfo.InvariantCulture) + " px): "
                + todos.Count + " tiles, faltam " + falta.Count
                + " (no nivel fino seriam " + tg + (tg > 80 ? ": a 1.2.5 desistia" : "") + ")");

            string pasta = PastaTiles();

            // Primeiro o que ja esta no disco ou no pacote offline; o resto vai para a rede.
            var achados = new List<Tile>();
            var faltam = new List<Tile>();
            foreach (var t in falta)
            {
                var f = NoDiscoOuPacote(pasta, t);
                // The file's write time is refreshed so the cache trim treats it as recently used.
                if (f != null) { t.Arquivo = f; achados.Add(t); try { File.SetLastWriteTimeUtc(f, DateTime.UtcNow); } catch { } }
                else faltam.Add(t);
            }
            ColocarLote(achados);
            if (achados.Count > 0) Repintar(ed);
            // Offline: o que nao esta em lugar nenhum fica marcado como vazio.
            if (!Online)
            {
                // Offline, every tile found nowhere is marked empty and nothing is downloaded. The
                // marks last until the next AdicionarAsync.
                lock (_vazios) { foreach (var t in faltam) _vazios.Add(t.Chave); faltam.Clear(); }
            }

            // Muitos tiles a baixar: mostra antes um nivel mais grosso.
            if (faltam.Count > PreviaMaxTiles && nivelIdx > 0)
            {
                int r = nivelIdx - 1;
                while (r > 0 && ContarTiles(conjunto.Niveis[r], bbox) > PreviaMaxTiles) r--;
                var previa = ListarTiles(doc, conjunto, conjunto.Niveis[r], r, bbox, usarWmts)
                    .Where(t => !_tiles.ContainsKey(t.Chave)).ToList();
                var previaAchados = new List<Tile>();
                var previaFaltam = new List<Tile>();
                foreach (var t in previa)
                {
                    var f = NoDiscoOuPacote(pasta, t);
                    if (f != null) { t.Arquivo = f; previaAchados.Add(t); }
                    else previaFaltam.Add(t);
                }
                ColocarLote(previaAchados);
                if (previaAchados.Count > 0) Repintar(ed);
                if (previaFaltam.Count > 0)
                    await BaixarEColocarAsync(previaFaltam, pasta, ed).ConfigureAwait(true);
            }

            // Cada tile que chega e colocado de cara.
            int falharam = faltam.Count == 0 ? 0 : await BaixarEColocarAsync(faltam, pasta, ed).ConfigureAwait(true);
            if (falharam == faltam.Count && faltam.Count > 0)
                Diag.M("MapaTiles: lote sem pecas (" + faltam.Count + "); ultima resposta: " + (Wmts.UltimaRecusa ?? "(nenhuma)"));

            // When every tile failed and the server refused the session, the user is warned once.
            // No backoff is scheduled below, so no automatic retry happens until the view changes.
            if (falharam == faltam.Count && faltam.Count > 0 && Wmts.SessaoRecusada)
            {
                // A sessao expirou: avisa o usuario uma vez.
                if (!_avisouSessao)
                {
                    _avisouSessao = true;
                    Diag.M("MapaTiles: sessao recusada pelo servidor (" + faltam.Count + " pecas sem resposta)");
                    try
                    {
                        ed.WriteMessage("\n[GeoMunicípios] Mapa de fundo: a sessão expirou e as peças novas não chegam. "
                            + "Clique em Conectar na aba GeoMunicípios e mova a vista.\n");
                    }
                    catch { }
                }
            }
            else if (falharam < faltam.Count)
                _avisouSessao = false;

            // With 4 consecutive failing rounds, _mudouEm moves 12000 ms ahead, and AoIdle then
            // also waits EsperaMs past that point.
            if (falharam > 0 && !(Wmts.SessaoRecusada && falharam == faltam.Count))
            {
                _falhasSeguidas++;
                _pendente = true;
                _mudouEm = DateTime.UtcNow.AddMilliseconds(Math.Min(30000, RetentarMs * _falhasSeguidas));
                Diag.M("MapaTiles: " + falharam + " tile(s) falharam; nova tentativa em "
                    + (Math.Min(30, 3 * _falhasSeguidas)) + " s");
            }
            else
                _falhasSeguidas = 0;

            // "Vista completa" so conta tile que ficou pronto: colocado ou vazio.
            bool atualCobre = todos.All(t => _tiles.ContainsKey(t.Chave) || EstaVazio(t.Chave));
            VistaCompleta = atualCobre && !_pendente;

            // Uses the unclipped view box, so tiles at the edge of the extent are kept while in
            // view.
            Limpeza(nivel.Id, bboxVista, atualCobre);
            // Prefetch only after a complete, failure-free online round.
            if (atualCobre && falharam == 0 && Online)
                PreCarregar(doc, conjunto, nivelIdx, bboxVista, usarWmts, pasta);

            try
            {
                // Regen when tiles were added; otherwise the lighter UpdateScreen.
                if (Colocados > antes) ed.Regen();
                else ed.UpdateScreen();
            }
            catch { }
        }

        // Streaming: os tiles que chegam sao colocados a cada LoteMs,
        // sem esperar o lote inteiro.
        private static async Task<int> BaixarEColocarAsync(List<Tile> lista, string pasta, Editor ed)
        {
            var chegou = new ConcurrentQueue<Tile>();
            int falharam = 0;
            var sem = new SemaphoreSlim(Paralelismo);
            var tarefas = lista.Select(async t =>
            {
                await sem.WaitAsync().ConfigureAwait(false);
                try
                {
                    var r = await Wmts.BaixarTileComStatusAsync(t.Url, TileTimeoutMs).ConfigureAwait(false);
                    if (r.Vazio)
                    {
                        //   O servidor respondeu sem imagem: tile vazio, nao pede mais.
                        lock (_vazios) { _vazios.Add(t.Chave); }
                        return;
                    }
                    if (r.Bytes == null || r.Bytes.Length == 0)
                    {
                        //   Falha: a partir da terceira, se o servidor respondeu
                        // e a sessao nao foi recusada, marca como vazio.
                        lock (_vazios)
                        {
                            int n;
                            _falhasTile.TryGetValue(t.Chave, out n);
                            _falhasTile[t.Chave] = ++n;
                            // Only a server that answered, without refusing the session, turns a
                            // third failure into empty. Timeouts with no response keep being
                            // retried.
                            if (n >= 3 && r.Respondeu && !Wmts.SessaoRecusada) { _vazios.Add(t.Chave); return; }
                        }
                        Interlocked.Increment(ref falharam);
                        return;
                    }
                    // JPEG and PNG are told apart by content, not by the requested format.
                    string ext = Extensao(r.Bytes);
                    if (ext == ".jpg") Interlocked.Increment(ref BaixadosJpg);
                    else Interlocked.Increment(ref BaixadosPng);
                    // The file name is the hash of URL plus version, so another ortho version
                    // never reuses this file.
                    string arq = Path.Combine(pasta, ChaveV(t.Url) + ext);
                    // A failed write is ignored; the tile is still queued with this path.
                    try { File.WriteAllBytes(arq, r.Bytes); } catch { }
                    t.Arquivo = arq;
                    chegou.Enqueue(t);
                }
                finally { sem.Release(); }
            }).ToList();

            var todas = Task.WhenAll(tarefas);
            bool fim;
            do
            {
                // Wakes every LoteMs or when all downloads end. The queue is drained after that,
                // so the final pass also places the last arrivals.
                fim = ReferenceEquals(await Task.WhenAny(todas, Task.Delay(LoteMs)).ConfigureAwait(true), todas);
                var prontos = new List<Tile>();
                while (chegou.TryDequeue(out var t)) prontos.Add(t);
                if (prontos.Count > 0) { ColocarLote(prontos.ToList()); Repintar(ed); }
            }
            while (!fim);
            return falharam;
        }

        // Pre-carga em segundo plano: vizinhos da vista no mesmo nivel
        // (painel 3x3) e o centro da vista no nivel seguinte, os mais perto
        // do centro primeiro. So grava no disco; cancela quando a vista muda.
        private static void PreCarregar(DocumentZ doc, TileMatrixSet conjunto, int nivelIdx,
            Bbox vista, bool usarWmts, string pasta)
        {
            _preCts?.Cancel();
            // Stored before the run starts, so the next round or Limpar can cancel it.
            var cts = _preCts = new CancellationTokenSource();
            var ct = cts.Token;
            double larg = vista.MaxX - vista.MinX, alt = vista.MaxY - vista.MinY;
            double cx = (vista.MinX + vista.MaxX) / 2, cy = (vista.MinY + vista.MaxY) / 2;
            var alvos = new List<Tile>();
            Bbox painel = new Bbox { MinX = vista.MinX - larg, MinY = vista.MinY - alt, MaxX = vista.MaxX + larg, MaxY = vista.MaxY + alt };
            if (_extCamada != null) painel = Intersecao(painel, _extCamada);
            if (painel != null) alvos.AddRange(ListarTiles(doc, conjunto, conjunto.Niveis[nivelIdx], nivelIdx, painel, usarWmts));

            // Um nivel adiante, na metade central da vista.
            if (nivelIdx + 1 < conjunto.Niveis.Count)
            {
                Bbox zoom = new Bbox { MinX = cx - larg / 4, MinY = cy - alt / 4, MaxX = cx + larg / 4, MaxY = cy + alt / 4 };
                if (_extCamada != null) zoom = Intersecao(zoom, _extCamada);
                if (zoom != null) alvos.AddRange(ListarTiles(doc, conjunto, conjunto.Niveis[nivelIdx + 1], nivelIdx + 1, zoom, usarWmts));
            }

            var falta = alvos.Where(t => !_tiles.ContainsKey(t.Chave)
                    && NoDisco(pasta, t.Url) == null)
                .OrderBy(t => Math.Abs((t.Mundo.MinX + t.Mundo.MaxX) / 2 - cx)
                            + Math.Abs((t.Mundo.MinY + t.Mundo.MaxY) / 2 - cy))
                .Take(PreCargaMax).ToList();

            if (falta.Count == 0) return;   // ja cache
            // The current client is captured for the whole background run.
            var wmts = Wmts;
            Task.Run(async () =>
            {
                int n = 0;
                var sem = new SemaphoreSlim(PreCargaParalelo);
                await Task.WhenAll(falta.Select(async t =>
                {
                    try
                    {
                        // Once cancelled, WaitAsync throws and the tile is skipped through the
                        // catch below.
                        await sem.WaitAsync(ct).ConfigureAwait(false);
                        try
                        {
                            if (ct.IsCancellationRequested) return;
                            var r = await wmts.BaixarTileComStatusAsync(t.Url, TileTimeoutMs).ConfigureAwait(false);
                            // Empty or failed answers are just skipped here; nothing is marked
                            // empty.
                            if (r.Bytes == null || r.Bytes.Length == 0) return;
                            File.WriteAllBytes(Path.Combine(pasta, ChaveV(t.Url) + Extensao(r.Bytes)), r.Bytes);
                            Interlocked.Increment(ref n);
                            Interlocked.Increment(ref PreCarregados);
                        }
                        finally { sem.Release(); }
                    }
                    catch { /* a vista pode ter mudado */ }
                })).ConfigureAwait(false);
                Diag.M("MapaTiles: pré-carga " + n + " de " + falta.Count + " tiles" + (ct.IsCancellationRequested ? " (parou: a vista mudou)" : ""));
            });
        }

        /// <summary>
        /// Regen errors, for example while a command runs, are ignored.
        /// </summary>
        private static void Repintar(Editor ed)
        {
            try { ed.Regen(); }
            catch { }
        }

        /// <summary>
        /// Erases every RasterImage in model space that uses the named definition, then unloads the
        /// definition, removes its name and erases it. It scans all of model space, so the cost
        /// grows with the drawing.
        /// </summary>
        private static void ApagarDefAntiga(Transaction tr, DBDictionary dict, BlockTableRecord ms, string nomeDef)
        {
            var defId = dict.GetAt(nomeDef);
            var cls = ZwSoft.ZwCAD.Runtime.RXObject.GetClass(typeof(RasterImage));
            var imagens = new List<ObjectId>();
            foreach (ObjectId id in ms)
                if (id.ObjectClass.IsDerivedFrom(cls) && ((RasterImage)tr.GetObject(id, OpenMode.ForRead)).ImageDefId == defId)
                    imagens.Add(id);
            foreach (var id in imagens) tr.GetObject(id, OpenMode.ForWrite).Erase();
            var def = (RasterImageDef)tr.GetObject(defId, OpenMode.ForWrite);
            def.Unload(true);
            dict.Remove(nomeDef);
            def.Erase();
        }

        private static bool EstaVazio(string chave)
        {
            lock (_vazios) { return _vazios.Contains(chave); }
        }

        // ---- tiles de uma vista ------------------------------------------

        private static List<Tile> ListarTiles(DocumentZ doc, TileMatrixSet conjunto, TileMatrix nivel,
            int nivelIdx, Bbox bbox, bool usarWmts)
        {
            var lista = new List<Tile>();
            if (!Faixa(nivel, bbox, out int col0, out int col1, out int row0, out int row1))
                return lista;
            // WMTS defines the scale denominator for a 0.28 mm pixel, so this product is the world
            // units per pixel.
            double res = nivel.ScaleDenominator * 0.00028;
            double tw = res * nivel.TileWidth, th = res * nivel.TileHeight;

            for (int row = row0; row <= row1; row++)
                for (int col = col0; col <= col1; col++)
                {
                    // This key is shared by the map, the empty set, the failure counts and the CAD
                    // definition name.
                    string chave = nivel.Id + ":" + col + ":" + row;
                    if (EstaVazio(chave)) continue;   // nao existe: nao pede
                    double minx = nivel.TopLeftX + col * tw, maxy = nivel.TopLeftY - row * th;
                    lista.Add(new Tile
                    {
                        Doc = doc,
                        Chave = chave,
                        NivelId = nivel.Id,
                        NivelIdx = nivelIdx,
                        Col = col,
                        Row = row,
                        Mundo = new Bbox { MinX = minx, MinY = maxy - th, MaxX = minx + tw, MaxY = maxy },
                        Url = usarWmts
                            ? Wmts.UrlTile(_ds.Alternate, conjunto, nivel, row, col)
                            : Wmts.UrlTileWms(_ds.Alternate, conjunto, nivel, row, col),
                    });
                }
            return lista;
        }

        // Faixa de colunas/linhas, ancorada na propria raiz do nivel.
        private static bool Faixa(TileMatrix nivel, Bbox bbox, out int col0, out int col1, out int row0, out int row1)
        {
            col0 = col1 = row0 = row1 = 0;
            double res = nivel.ScaleDenominator * 0.00028;
            double tw = res * nivel.TileWidth, th = res * nivel.TileHeight;
            if (tw <= 0 || th <= 0 || bbox == null) return false;
            col0 = Math.Max(0, (int)Math.Floor((bbox.MinX - nivel.TopLeftX) / tw));
            col1 = Math.Min(nivel.MatrixWidth - 1, (int)Math.Floor((bbox.MaxX - nivel.TopLeftX) / tw));
            row0 = Math.Max(0, (int)Math.Floor((nivel.TopLeftY - bbox.MaxY) / th));
            row1 = Math.Min(nivel.MatrixHeight - 1, (int)Math.Floor((nivel.TopLeftY - bbox.MinY) / th));
            return col1 >= col0 && row1 >= row0;
        }

        private static long ContarTiles(TileMatrix nivel, Bbox bbox)
        {
            if (!Faixa(nivel, bbox, out int col0, out int col1, out int row0, out int row1)) return 0;
            // The product is taken as long, so very fine levels cannot overflow int.
            return (long)(col1 - col0 + 1) * (row1 - row0 + 1);
        }

        private static Bbox Intersecao(Bbox a, Bbox b)
        {
            var r = new Bbox
            {
                MinX = Math.Max(a.MinX, b.MinX),
                MinY = Math.Max(a.MinY, b.MinY),
                MaxX = Math.Min(a.MaxX, b.MaxX),
                MaxY = Math.Min(a.MaxY, b.MaxY),
            };
            return r.MaxX > r.MinX && r.MaxY > r.MinY ? r : null;
        }

        //   Tira os tiles que sairam da vista (com folga) e, se o nivel atual
        // ja cobre a vista, os de outro nivel dentro dela.
        private static void Limpeza(string nivelAtual, Bbox vista, bool atualCobre)
        {
            var doc = DbApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var apagar = new List<Tile>();
            foreach (var t in _tiles.Values.Where(t => t.Doc == doc).ToList())
            {
                if (!Intersecta(t.Mundo, Expandir(vista, 1.5)))
                    apagar.Add(t);                      // saiu de tudo
                else if (atualCobre && t.NivelId != nivelAtual && Intersecta(t.Mundo, vista))
                    apagar.Add(t);                      // o nivel atual cobre aqui
            }
            if (apagar.Count == 0) return;
            try
            {
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var dict = AbrirDicionario(tr, doc.Database, false);
                    foreach (var t in apagar) ApagarNaTransacao(tr, dict, t);
                    tr.Commit();
                }
            }
            catch { return; }
            foreach (var t in apagar) _tiles.Remove(t.Chave);
        }

        // ---- camada do CAD -----------------------------------------------

        //   Cria/aplica uma rodada de tiles JA BAIXADOS (arquivos existentes).
        // Uma transacao, um LockDocument. O desenho aparece no proximo Regen.
        private static void ColocarLote(List<Tile> lote)
        {
            if (lote == null || lote.Count == 0) return;
            var doc = DbApp.DocumentManager.MdiActiveDocument;
            // A batch for another document is dropped.
            if (doc == null || doc != _doc) return;   // troquei de arquivo: some
            var db = doc.Database;
            try
            {
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    EntityFactory.GarantirCamada(tr, db, _camadaCad);
                    var dict = AbrirDicionario(tr, db, true);
                    var bt = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                    //   IDs dos RasterImage NOVOS desta rodada: no fim vao para
                    // o topo da DrawOrderTable. A ordem das imagens ja colocadas
                    // fica intacta.
                    var imgsNovas = new ObjectIdCollection();

                    foreach (var t in lote)
                    {
                        if (t.Colocado || _tiles.ContainsKey(t.Chave))
                        {
                            // colocado por outra rodada - nao repinta.
                            _tiles[t.Chave] = t;
                            continue;
                        }
                        try
                        {
                            // Colons become underscores: key "L:5:7" gives "GMTILE_L_5_7".
                            string nomeDef = "GMTILE_" + t.Chave.Replace(':', '_');
                            // A definition with this name left in the DWG (earlier session or an erase
                            // that failed) is erased with its images before SetAt creates it again.
                            if (dict.Contains(nomeDef)) ApagarDefAntiga(tr, dict, bt, nomeDef);

                            // Load reads the file; a missing or unreadable file throws into the
                            // per-tile catch.
                            var def = new RasterImageDef { SourceFileName = t.Arquivo };
                            def.Load();
                            var defId = dict.SetAt(nomeDef, def);
                            tr.AddNewlyCreatedDBObject(def, true);

                            // rotacao no desenho
                            var p0 = _georef.MundoParaDesenho(t.Mundo.MinX, t.Mundo.MinY, 0);
                            var px = _georef.MundoParaDesenho(t.Mundo.MaxX, t.Mundo.MinY, 0);
                            var py = _georef.MundoParaDesenho(t.Mundo.MinX, t.Mundo.MaxY, 0);
                            // The origin is the tile's lower-left corner in drawing coordinates.
                            // The U and V vectors reach the lower-right and upper-left corners, so
                            // they carry size, rotation and any scale of the georeference.
                            var sist = new CoordinateSystem3d(
                                new Point3d(p0.x, p0.y, 0),
                                new Vector3d(px.x - p0.x, px.y - p0.y, 0),
                                new Vector3d(py.x - p0.x, py.y - p0.y, 0));

                            var img = new RasterImage { Layer = _camadaCad };
                            img.SetDatabaseDefaults();
                            img.ImageDefId = defId;
                            img.Orientation = sist;
                            img.ShowImage = true;
                            // With Transparent set, transparent pixels show what lies beneath.
                            img.DisplayOptions = ImageDisplayOptions.Show |
                                                 ImageDisplayOptions.Transparent;
                            bt.AppendEntity(img);
                            tr.AddNewlyCreatedDBObject(img, true);
                            img.AssociateRasterDef(def);
                            imgsNovas.Add(img.ObjectId);

                            t.ImagemId = img.ObjectId;
                            t.DefId = defId;
                            t.NomeDef = nomeDef;
                            t.Colocado = true;
                            _tiles[t.Chave] = t;
                            Colocados++;
                        }
                        catch (Exception ex) { Falhas++; UltimaFalha = ex.Message; }
                    }
                    // As imagens novas ficam por cima das que ja estavam.
                    try
                    {
                        // Only this batch's images are moved, so the order among earlier images is
                        // kept; a failure here leaves the default order.
                        if (imgsNovas.Count > 0)
                        {
                            var ot = (DrawOrderTable)tr.GetObject(bt.DrawOrderTableId, OpenMode.ForWrite);
                            ot.MoveToTop(imgsNovas);
                        }
                    }
                    catch { }
                    tr.Commit();
                }
            }
            catch (CadException ex)
            {
                // CAD ocupado (comando em curso). Os tiles ja estao em disco:
                // agenda nova rodada.
                Falhas++;
                UltimaFalha = "CAD ocupado: " + ex.Message;
                _pendente = true;
                _mudouEm = DateTime.UtcNow;
            }
            catch (Exception ex) { Falhas++; UltimaFalha = ex.Message; }
        }

        // Conveniencia para colocar UM tile (usado por quem ja tem o arquivo).
        private static void ColocarTile(Tile t)
        {
            if (t.Colocado || _tiles.ContainsKey(t.Chave)) { _tiles[t.Chave] = t; return; }
            var db = t.Doc.Database;
            try
            {
                using (t.Doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    EntityFactory.GarantirCamada(tr, db, _camadaCad);
                    var dict = AbrirDicionario(tr, db, true);
                    string nomeDef = "GMTILE_" + t.Chave.Replace(':', '_');
                    if (dict.Contains(nomeDef)) { tr.Commit(); return; }
                    var def = new RasterImageDef { SourceFileName = t.Arquivo };
                    def.Load();
                    var defId = dict.SetAt(nomeDef, def);
                    tr.AddNewlyCreatedDBObject(def, true);
                    // Canto inferior-esquerdo do tile é a ORIGEM da imagem;
                    // os outros dois pontos definem tamanho e rotacao.
                    var p0 = _georef.MundoParaDesenho(t.Mundo.MinX, t.Mundo.MinY, 0);
                    var px = _georef.MundoParaDesenho(t.Mundo.MaxX, t.Mundo.MinY, 0);
                    var py = _georef.MundoParaDesenho(t.Mundo.MinX, t.Mundo.MaxY, 0);
                    var sist = new CoordinateSystem3d(
                        new Point3d(p0.x, p0.y, 0),
                        new Vector3d(px.x - p0.x, px.y - p0.y, 0),
                        new Vector3d(py.x - p0.x, py.y - p0.y, 0));
                    var img = new RasterImage { Layer = _camadaCad };
                    img.SetDatabaseDefaults();
                    img.ImageDefId = defId;
                    img.Orientation = sist;
                    img.ShowImage = true;
                    img.DisplayOptions = ImageDisplayOptions.Show |
                                         ImageDisplayOptions.Transparent;
                    var bt = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    bt.AppendEntity(img);
                    tr.AddNewlyCreatedDBObject(img, true);
                    img.AssociateRasterDef(def);
                    try
                    {
                        var ot = (DrawOrderTable)tr.GetObject(bt.DrawOrderTableId, OpenMode.ForWrite);
                        var li = new ObjectIdCollection();
                        li.Add(img.ObjectId);
                        ot.MoveToTop(li);
                    }
                    catch { }
                    t.ImagemId = img.ObjectId;
                    t.DefId = defId;
                    t.NomeDef = nomeDef;
                    t.Colocado = true;
                    tr.Commit();
                }
                _tiles[t.Chave] = t;
                Colocados++;
            }
            catch (CadException ex)
            {
                // CAD ocupado - retenta; nao eh perda do tile (ja em disco).
                Falhas++;
                UltimaFalha = "CAD ocupado: " + ex.Message;
                _pendente = true;
                _mudouEm = DateTime.UtcNow;
            }
            catch (Exception ex) { Falhas++; UltimaFalha = ex.Message; }
        }

        // Abre o dicionario de imagens pelo id que RasterImageDef.GetImageDictionary
        // expoe; cria se pedido.
        private static DBDictionary AbrirDicionario(Transaction tr, Database db, bool criar)
        {
            var id = RasterImageDef.GetImageDictionary(db);
            if (id.IsNull)
            {
                if (!criar) return null;
                id = RasterImageDef.CreateImageDictionary(db);
            }
            return (DBDictionary)tr.GetObject(id, OpenMode.ForWrite);
        }

        private static void ApagarNaTransacao(Transaction tr, DBDictionary dict, Tile t)
        {
            try
            {
                if (!t.ImagemId.IsNull && !t.ImagemId.IsErased)
                {
                    var img = (Entity)tr.GetObject(t.ImagemId, OpenMode.ForWrite);
                    img.Erase();
                }
            }
            catch { }
            try
            {
                if (!t.DefId.IsNull && !t.DefId.IsErased)
                {
                    var def = (RasterImageDef)tr.GetObject(t.DefId, OpenMode.ForWrite);
                    def.Unload(true);
                    if (dict != null && t.NomeDef != null && dict.Contains(t.NomeDef))
                        dict.Remove(t.NomeDef);
                    def.Erase();
                }
            }
            catch { }
            t.Colocado = false;
        }

        // Primeiro nivel cuja resolucao ja atende o alvo; senao, o ultimo.
        private static TileMatrix EscolherNivel(
            TileMatrixSet conjunto, double alvo, out int idx)
        {
            idx = 0;
            var nivel = conjunto.Niveis[0];
            for (int i = 0; i < conjunto.Niveis.Count; i++)
            {
                nivel = conjunto.Niveis[i];
                idx = i;
                if (nivel.ScaleDenominator * 0.00028 <= alvo) break;
            }
            return nivel;
        }

        private static Bbox VistaParaMundo(VistaLida vista, GeorefTransform georef, double folga)
        {
            double mx = vista.Width * folga / 2, my = vista.Height * folga / 2;
            var cantos = new[]
            {
                georef.DesenhoParaMundo(vista.CenterPoint.X - mx, vista.CenterPoint.Y - my, 0),
                georef.DesenhoParaMundo(vista.CenterPoint.X + mx, vista.CenterPoint.Y - my, 0),
                georef.DesenhoParaMundo(vista.CenterPoint.X + mx, vista.CenterPoint.Y + my, 0),
                georef.DesenhoParaMundo(vista.CenterPoint.X - mx, vista.CenterPoint.Y + my, 0),
            };
            var b = new Bbox
            {
                MinX = cantos.Min(c => c.x), MinY = cantos.Min(c => c.y),
                MaxX = cantos.Max(c => c.x), MaxY = cantos.Max(c => c.y),
            };
            return b.MaxX > b.MinX && b.MaxY > b.MinY ? b : null;
        }

        private static double TelaLarguraPx()
        {
            try
            {
                object sz = DbApp.GetSystemVariable("SCREENSIZE");
                var p = (Point2d)sz;
                if (p.X > 100) return p.X;
            }
            catch { }
            return 1600;
        }

        private static void Enquadrar(Bbox ext, GeorefTransform georef)
        {
            var doc = DbApp.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var p1 = georef.MundoParaDesenho(ext.MinX, ext.MinY, 0);
            var p2 = georef.MundoParaDesenho(ext.MaxX, ext.MaxY, 0);
            double minx = Math.Min(p1.x, p2.x), maxx = Math.Max(p1.x, p2.x);
            double miny = Math.Min(p1.y, p2.y), maxy = Math.Max(p1.y, p2.y);
            double w = maxx - minx, h = maxy - miny;
            if (w <= 0 || h <= 0) return;
            using (var v = new ViewTableRecord())
            {
                v.CenterPoint = new Point2d((minx + maxx) / 2, (miny + maxy) / 2);
                v.Width = w * 1.06;
                v.Height = h * 1.06;
                ed.SetCurrentView(v);
            }
        }

        private static bool Intersecta(Bbox a, Bbox b)
            => a.MinX < b.MaxX && a.MaxX > b.MinX && a.MinY < b.MaxY && a.MaxY > b.MinY;

        private static Bbox Expandir(Bbox b, double fator)
        {
            double cx = (b.MinX + b.MaxX) / 2, cy = (b.MinY + b.MaxY) / 2;
            double mx = (b.MaxX - b.MinX) * fator / 2, my = (b.MaxY - b.MinY) * fator / 2;
            return new Bbox { MinX = cx - mx, MinY = cy - my, MaxX = cx + mx, MaxY = cy + my };
        }

        private static string PastaTiles()
        {
            var p = Path.Combine(PluginApp.Cache.Raiz, PluginApp.MunicipioAtual ?? "geopdg", "tiles");
            Directory.CreateDirectory(p);
            return p;
        }

        private static string Chave(string url)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(url)))
                    .Replace("-", "").ToLowerInvariant();
        }

        private static string NoDisco(string pasta, string url)
        {
            string baseArq = Path.Combine(pasta, ChaveV(url));
            if (File.Exists(baseArq + ".jpg")) return baseArq + ".jpg";
            if (File.Exists(baseArq + ".png")) return baseArq + ".png";
            return null;
        }

        // Tile é guardado POR VERSAO: a versao entra no hash junto com a URL.
        // Sem versao, a chave e so a URL.
        private static string ChaveV(string url)
        {
            return Chave(_versao == null ? url : url + "#" + _versao);
        }

        private static string NoDiscoOuPacote(string pasta, Tile t)
        {
            string f = NoDisco(pasta, t.Url);
            if (f != null || _offline == null) return f;
            byte[] b;
            try { b = _offline.LerTile(PacoteGm.ChaveTile(t.NivelId, t.Row, t.Col)); }
            catch { return null; }
            if (b == null || b.Length == 0) return null;
            f = Path.Combine(pasta, ChaveV(t.Url) + Extensao(b));
            try { File.WriteAllBytes(f, b); }
            catch { return null; }
            return f;
        }

        private static string Extensao(byte[] b)
            => b.Length > 2 && b[0] == 0xFF && b[1] == 0xD8 ? ".jpg" : ".png";
    }
}
