using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using Acapp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Mapa de fundo: tiles da ortofoto do GeoNode entram no DWG como imagens raster
/// ancoradas no CRS do mapa. A cada mudanca de vista escolhe o nivel que cabe na
/// tela, coloca na hora os tiles que ja estao no cache de disco ou no pacote
/// offline e baixa os que faltam em lotes; os tiles fora da vista saem do DWG.
/// </summary>
public static class MapaTiles
{
    private const int Paralelismo = 12;
    private const int MaxTilesPorNivel = 120;
    private const int PreviaMaxTiles = 16;
    private const int EsperaMs = 120;
    private const int LoteMs = 250;
    private const int TileTimeoutMs = 20000;
    private const int RetentarMs = 3000;

    private static readonly Dictionary<string, Tile> _tiles = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> _vazios = new(StringComparer.OrdinalIgnoreCase);
    // pedidos que ja falharam: so viram "vazios" de vez depois de 3 tentativas
    // respondidas pelo servidor
    private static readonly Dictionary<string, int> _falhasTile = new(StringComparer.OrdinalIgnoreCase);

    private static DatasetGeoNode? _ds;
    private static GeorefTransform? _georef;
    private static int _epsg;
    private static string? _camadaCad;
    private static Autodesk.AutoCAD.ApplicationServices.Document? _doc;
    private static Bbox? _extCamada;
    private static int _falhasSeguidas;

    private static bool _ligado;
    private static bool _ocupado;
    private static bool _pendente;
    private static bool _avisouSessao;
    private static Point2d _ultimoCentro;
    private static double _ultimaLargura;
    private static DateTime _mudouEm;
    private static System.Windows.Forms.Timer? _relogio;

    public static int Colocados;
    public static int Falhas;
    public static int BaixadosJpg;
    public static int BaixadosPng;
    public static string? UltimaFalha;
    public static string? UltimoNivel;
    public static int PreCarregados;
    /// <summary>Formato do mapa de fundo atual ("image/jpeg" ou "image/png").</summary>
    public static string? Formato => _ds is null ? null : Wmts?.FormatoDe(_ds.Alternate);
    /// <summary>Verdadeiro quando todos os tiles da vista atual estao prontos
    /// e a vista esta parada (sem mudanca pendente).</summary>
    public static bool VistaCompleta { get; private set; }
    /// <summary>Verdadeiro durante uma montagem, para a ortofoto nao trocar por
    /// cima de um mapa ainda no meio da montagem.</summary>
    public static bool Ocupado => _ocupado || _pendente;

    private static WmtsClient? Wmts => PluginApp.Wmts;

    /// <summary>Resolve o conjunto de tiles da camada; o conjunto generico por EPSG serve de reserva.</summary>
    private static TileMatrixSet? ResolverConjunto(string camada, int epsg)
        => Wmts is null ? null : (Wmts.ConjuntoPara(camada, epsg) ?? Wmts.ConjuntoGlobalPorEpsg(epsg));
    private static bool Online => !ForcarOffline && PluginApp.Auth?.EstaConectado == true;

    // pacote offline por municipio
    private static PacoteGm? _offline;
    private static OrtofotoOffline.Dados? _offDados;
    private static string? _versao;
    public static Bbox? ExtensaoAtual => _extCamada;
    /// <summary>Verdadeiro quando a ortofoto offline do municipio e mais antiga que a do
    /// servidor; nesse caso ela nao e usada.</summary>
    public static bool OfflineDesatualizada { get; private set; }

    private static CancellationTokenSource? _preCts;
    private const int PreCargaMax = 160;
    private const int PreCargaParalelo = 4;

    /// <summary>Quando verdadeiro, trata a sessao como sem conexao e usa so a ortofoto offline.</summary>
    public static bool ForcarOffline;

    public static async Task AdicionarAsync(DatasetGeoNode ds, GeorefTransform georef, int epsg)
    {
        var offline = GalmeRen.VelbeLia.Core.Api.OrtofotoOffline.Achar(PluginApp.Cache.Raiz, ds.Alternate, Online ? PluginApp.Auth!.BaseUrl : null);
        if (Online)
        {
            PluginApp.Wmts ??= new WmtsClient(PluginApp.Auth!);
            await PluginApp.Wmts.CarregarAsync();
        }
        else
        {
            if (offline is null)
                throw new InvalidOperationException("sem conexão, e esta ortofoto não foi baixada para uso offline.");
            PluginApp.Wmts = new WmtsClient();
            PluginApp.Wmts.CarregarDeXml(File.ReadAllText(offline.CaminhoCapabilities), offline.BaseUrlTiles);
        }

        if (ResolverConjunto(ds.Alternate, epsg) is null)
            throw new InvalidOperationException($"o servidor não tem um gridset em EPSG:{epsg} para o mapa de fundo.");

        // se ja havia um mapa de fundo montado no documento, descarta antes de montar o novo
        Diag.M("MapaTiles: antes Limpar");
        Limpar();
        Diag.M("MapaTiles: depois Limpar");

        _ds = ds;
        _georef = georef;
        _epsg = epsg;
        _doc = Acapp.DocumentManager.MdiActiveDocument;
        _camadaCad = "GEOM_WMS_" + GeoJsonFactory.NomeCurto(ds.Alternate);
        var extCamada = (Online ? PluginApp.Capabilities?.Extensao(ds.Alternate, epsg) : null) ?? offline?.Extensao;
        _extCamada = extCamada;
        _falhasSeguidas = 0;
        // a versao da ortofoto entra na chave do cache para uma mudanca
        // (ou uma falta de conexao) nao mostrar os tiles de antes
        _versao = Online ? await OrtofotoOffline.VersaoAsync(PluginApp.Wmts!, ds.Alternate, epsg, extCamada) : offline?.Versao;
        // The offline package is discarded when both versions are known and differ. If either one
        // is missing, the package is used.
        OfflineDesatualizada = offline is not null && _versao is not null && offline.Versao is not null && offline.Versao != _versao;
        _offDados = OfflineDesatualizada ? null : offline;
        try { _offline = _offDados is null ? null : PacoteGm.Abrir(_offDados.CaminhoGm); }
        catch (Exception ex) { _offline = null; Diag.M("MapaTiles: pacote offline não abriu: " + ex.Message); }
        Diag.M("MapaTiles: " + ds.Alternate + " versão " + (_versao ?? "?") + (Online ? "" : " (sem conexão)")
            + (_offline is not null ? ", com a ortofoto offline" : (OfflineDesatualizada ? ", ortofoto offline DESATUALIZADA" : "")));
        // Tiles marked empty or failed in the previous dataset would hide tiles with the same key
        // in the new one.
        lock (_vazios) { _vazios.Clear(); _falhasTile.Clear(); }
        Diag.M("MapaTiles: antes Enquadrar ext=" + (extCamada is null ? "null" : extCamada.MinX + "," + extCamada.MinY + ".." + extCamada.MaxX + "," + extCamada.MaxY));
        if (extCamada is not null) Enquadrar(extCamada, georef);
        Diag.M("MapaTiles: depois Enquadrar");
        Diag.M("MapaTiles: antes Ligar");
        Ligar();
        Diag.M("MapaTiles: depois Ligar");
        LimparCacheAntigo();
        // _ocupado during the first mount stops AoIdle from starting a second update in parallel.
        _ocupado = true;
        try { await AtualizarAsync(); }
        finally { _ocupado = false; }
    }

    /// <summary>Teto do cache de tiles em disco. Passando disso a limpeza apaga
    /// do mais antigo para o mais novo ate sobrar 4 GB.</summary>
    private const long CacheMaxBytes = 5L * 1024 * 1024 * 1024;

    /// <summary>Apaga os tiles mais antigos do cache de disco quando ele passa do teto.
    /// Em segundo plano, nunca trava a abertura do plugin.</summary>
    private static void LimparCacheAntigo()
    {
        string raiz;
        try { raiz = PluginApp.Cache.Raiz; } catch { return; }
        _ = Task.Run(() =>
        {
            try
            {
                var arquivos = Directory.GetDirectories(raiz)
                    .Select(d => Path.Combine(d, "tiles"))
                    .Where(Directory.Exists)
                    .SelectMany(d => new DirectoryInfo(d).GetFiles("*.png").Concat(new DirectoryInfo(d).GetFiles("*.jpg")))
                    .ToList();
                long total = arquivos.Sum(f => f.Length);
                // Cleanup only starts above 5 GB. It deletes by oldest write date until 4 GB or
                // less remain, which leaves 1 GB of room before the next cleanup.
                if (total <= CacheMaxBytes) return;

                long alvo = 4L * 1024 * 1024 * 1024;
                int removidos = 0;
                foreach (var f in arquivos.OrderBy(f => f.LastWriteTimeUtc))
                {
                    if (total <= alvo) break;
                    // A file that will not delete, for example one in use as an image in the DWG,
                    // is skipped and does not reduce the total.
                    try { long t = f.Length; f.Delete(); total -= t; removidos++; }
                    catch { }
                }
                Diag.M($"MapaTiles: cache de tiles passou de 5 GB; {removidos} tiles antigos apagados");
            }
            catch (Exception ex) { Diag.M("MapaTiles: limpeza do cache falhou: " + ex.Message); }
        });
    }

    /// <summary>Repinta o mapa de fundo na vista atual, na hora.</summary>
    public static async Task ForcarAtualizarAsync()
    {
        if (_ds is null) return;
        _ocupado = true;
        try { await AtualizarAsync(); }
        catch (Exception ex) { Falhas++; UltimaFalha = ex.Message; }
        finally { _ocupado = false; }
        try { Acapp.DocumentManager.MdiActiveDocument?.Editor.Regen(); } catch { }
        // o AoIdle so acompanha mudanca de vista; esta zera o "estado visto" para o
        // mapa nao ficar parado caso a vista nao tenha se movido desde a ultima olhada
        _ultimaLargura = 0; _pendente = false;
    }

    /// <summary>Descarta a montagem: para de reagir e apaga os tiles do DWG atual.</summary>
    public static void Limpar()
    {
        Desligar();
        _preCts?.Cancel();
        try { _offline?.Dispose(); } catch { }
        _offline = null; _offDados = null;
        var doc = Acapp.DocumentManager.MdiActiveDocument;
        // With no active document, the map is emptied without touching any DWG.
        if (doc is null) { _tiles.Clear(); return; }
        // Tiles of other drawings are erased there and leave the map: the keys carry no drawing.
        foreach (var g in _tiles.Values.Where(t => !ReferenceEquals(t.Doc, doc)).GroupBy(t => t.Doc).ToList())
        {
            try
            {
                using (g.Key!.LockDocument())
                using (var tr = g.Key.Database.TransactionManager.StartTransaction())
                {
                    var dictOutro = AbrirDicionario(tr, g.Key.Database, false);
                    foreach (var t in g) ApagarNaTransacao(tr, dictOutro, t);
                    tr.Commit();
                }
            }
            catch { }
            foreach (var t in g) _tiles.Remove(t.Chave);
        }
        var lista = _tiles.Values.Where(t => ReferenceEquals(t.Doc, doc)).ToList();
        if (lista.Count > 0)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var dict = AbrirDicionario(tr, doc.Database, false);
                foreach (var t in lista) ApagarNaTransacao(tr, dict, t);
                tr.Commit();
            }
            try { doc.Editor.Regen(); } catch { }
        }
        foreach (var t in lista) _tiles.Remove(t.Chave);
    }

    /// <summary>Religa as reacoes a vista. Nao coloca tiles: isso vem no
    /// proximo AtualizarAsync.</summary>
    public static void Ligar()
    {
        if (_ligado) return;
        _ligado = true;
        Acapp.Idle += AoIdle;
        // The timer repeats the check every EsperaMs even when the CAD raises no Idle. Without it,
        // a pending view could wait for mouse movement.
        if (_relogio is null) { _relogio = new System.Windows.Forms.Timer { Interval = EsperaMs }; _relogio.Tick += AoIdle; }
        _relogio.Start();
    }

    public static void Desligar()
    {
        if (!_ligado) return;
        _ligado = false;
        Acapp.Idle -= AoIdle;
        _relogio?.Stop();
    }

    /// <summary>Chave do mapa montado, para a aba da ortofoto mostrar "Remover"
    /// de volta no municipio em que a montagem esta ativa.</summary>
    public static string? ChaveAtual
        => _ligado && _ds is not null ? "GeoMunicípios · " + (_ds.Titulo ?? _ds.Alternate) : null;

    public static int Quantidade => _tiles.Count;
    public static bool Ativo => _ligado && _tiles.Count > 0;

    private static async void AoIdle(object? sender, EventArgs e)
    {
        // _ocupado keeps two updates from overlapping, because this handler is async void and is
        // triggered by both Idle and the timer.
        if (!_ligado || _ocupado || _ds is null) return;
        var doc = Acapp.DocumentManager.MdiActiveDocument;
        if (doc is null || !ReferenceEquals(doc, _doc)) return;
        VistaLida vista;
        try { vista = VistaLida.De(doc.Editor); } catch { return; }
        var centro = new Point2d(vista.CenterPoint.X, vista.CenterPoint.Y);

        // mesma vista de antes: nada a fazer (pan e idle do mouse disparam o tempo todo)
        if (_ultimaLargura > 0 && Math.Abs(vista.Width - _ultimaLargura) / _ultimaLargura <= 0.02
            && centro.GetDistanceTo(_ultimoCentro) <= _ultimaLargura * 0.02)
        {
            if (!_pendente) return;
            // The view has to stay still for EsperaMs after the last change before it updates.
            // Continuous pans do not trigger an update on every step.
            if ((DateTime.UtcNow - _mudouEm).TotalMilliseconds < EsperaMs) return;
            _pendente = false;
            _ocupado = true;
            try { await AtualizarAsync(); }
            catch (Exception ex) { Falhas++; UltimaFalha = ex.Message; }
            finally { _ocupado = false; }
            return;
        }

        // A changed view only records its state and stays pending. The update comes on a later
        // Idle or tick, once the view has been still long enough.
        _ultimoCentro = centro;
        _ultimaLargura = vista.Width;
        _mudouEm = DateTime.UtcNow;
        _pendente = true;
    }

    private static async Task AtualizarAsync()
    {
        var doc = Acapp.DocumentManager.MdiActiveDocument;
        if (doc is null || !ReferenceEquals(doc, _doc)) return;
        var ed = doc.Editor;
        var vista = VistaLida.De(ed);
        Diag.M("MapaTiles: Atualizar - vista c=(" + vista.CenterPoint.X.ToString("F1") + "," + vista.CenterPoint.Y.ToString("F1") + ") w=" + vista.Width.ToString("F1"));
        int antes = Colocados;
        VistaCompleta = false;
        var proprio = Wmts!.ConjuntoPara(_ds!.Alternate, _epsg);
        var conjunto = proprio ?? Wmts.ConjuntoGlobalPorEpsg(_epsg);
        if (conjunto is null || conjunto.Niveis.Count == 0) { Diag.M("MapaTiles: sem gridset em EPSG:" + _epsg); return; }
        // sem conjunto proprio da camada, o tile vem do WMS GetMap no recorte exato do tile
        bool usarWmts = proprio is not null;

        // The factor 1.1 adds 10% of margin to the view. Tiles that only touch the screen edge are
        // placed along with the rest.
        var bboxVista = VistaParaMundo(vista, _georef!, 1.1);
        if (bboxVista is null) { Diag.M("MapaTiles: vista fora do sistema de coordenadas"); return; }
        Bbox? bbox = _extCamada is null ? bboxVista : Intersecao(bboxVista, _extCamada);

        // zoom: o nivel mais fino que ainda cabe na tela
        double telaPx = TelaLarguraPx();
        // Target metres per screen pixel, for example a view 800 m wide on 1600 px needs 0.5 m/px.
        // Math.Max keeps the divisor at least 1.
        double alvo = vista.Width / Math.Max(1d, telaPx);
        TileMatrix nivel = EscolherNivel(conjunto, alvo, out int nivelIdx);
        if (nivel is null) return;
        // This counts over the unclipped view and only feeds the log line below.
        long tilesFinos = ContarTiles(nivel, bboxVista);
        // tiles demais para a vista: sobe para niveis mais grossos
        while (nivelIdx > 0 && ContarTiles(nivel, bbox ?? bboxVista) > MaxTilesPorNivel)
            nivel = conjunto.Niveis[--nivelIdx];
        // sem conexao, nao pede nivel mais fino que o do pacote offline
        while (!Online && _offDados is not null && nivelIdx > 0 && nivel.Resolucao(1d) < _offDados.ResMaisFina * 0.999)
            nivel = conjunto.Niveis[--nivelIdx];
        _preCts?.Cancel();

        UltimoNivel = nivel.Id;
        var todos = bbox is null ? new List<Tile>() : ListarTiles(doc, conjunto, nivel, nivelIdx, bbox, usarWmts);
        var lista = todos.Where(t => !NoMapa(t)).ToList();
        Diag.M("MapaTiles: nivel " + nivel.Id + " (alvo " + alvo.ToString("0.###", CultureInfo.InvariantCulture)
            + " m/px, tela " + telaPx.ToString("0", CultureInfo.InvariantCulture) + " px): "
            + todos.Count + " tiles, faltam " + lista.Count
            + " (no nivel fino seriam " + tilesFinos + (tilesFinos > 80 ? ": a 1.2.5 desistia" : "") + ")");
        string pasta = PastaTiles();
        var jaNoDisco = new List<Tile>();
        var faltam = new List<Tile>();
        foreach (var t in lista)
        {
            var no = NoDiscoOuPacote(pasta, t);
            if (no is not null)
            {
                t.Arquivo = no;
                jaNoDisco.Add(t);
                // tocar no arquivo renova a data dele: a limpeza do cache apaga
                // primeiro o que ninguem usa ha mais tempo
                try { File.SetLastWriteTimeUtc(no, DateTime.UtcNow); } catch { }
            }
            else faltam.Add(t);
        }
        Diag.M("MapaTiles: ColocarLote(disco) " + jaNoDisco.Count);
        ColocarLote(jaNoDisco);
        // Once the batch is placed, the image frame is turned off every time.
        QuadroImagem.Desligar();
        if (jaNoDisco.Count > 0) Repintar(ed);
        // Offline, every tile missing from both disk and package is marked empty. It is then never
        // requested again in this session, and the view counts as covered.
        if (!Online)
        {
            lock (_vazios) foreach (var t in faltam) _vazios.Add(t.Chave);
            faltam.Clear();
        }

        int falhas = 0;
        if (faltam.Count > 0)
        {
            // enquanto os tiles do nivel certo baixam, vai um nivel mais grosso como previa
            if (faltam.Count > PreviaMaxTiles && nivelIdx > 0)
            {
                int idxGrosso = nivelIdx - 1;
                while (idxGrosso > 0 && ContarTiles(conjunto.Niveis[idxGrosso], bbox!) > PreviaMaxTiles) idxGrosso--;
                var previa = ListarTiles(doc, conjunto, conjunto.Niveis[idxGrosso], idxGrosso, bbox!, usarWmts);
                var prontos = new List<Tile>();
                var sem = new List<Tile>();
                foreach (var t in previa)
                {
                    if (NoMapa(t)) continue;
                    var no = NoDiscoOuPacote(pasta, t);
                    if (no is not null) { t.Arquivo = no; prontos.Add(t); }
                    else sem.Add(t);
                }
                ColocarLote(prontos);
                if (prontos.Count > 0) Repintar(ed);
                if (sem.Count > 0) await BaixarEColocarAsync(sem, pasta, ed);
            }

            falhas = await BaixarEColocarAsync(faltam, pasta, ed);
            if (falhas == faltam.Count)
                Diag.M("MapaTiles: lote sem pecas (" + faltam.Count + "); ultima resposta: " + (Wmts.UltimaRecusa ?? "(nenhuma)"));
            // When every tile failed and the session was refused, the user is warned only once. A
            // later batch with any success clears the warning flag.
            if (falhas == faltam.Count && Wmts.SessaoRecusada)
            {
                if (!_avisouSessao)
                {
                    _avisouSessao = true;
                    Diag.M("MapaTiles: sessao recusada pelo servidor (" + faltam.Count + " pecas sem resposta)");
                    try { ed.WriteMessage("\n[GeoMunicípios] Mapa de fundo: a sessão expirou e as peças novas não chegam. Clique em Conectar na aba GeoMunicípios e mova a vista.\n"); }
                    catch { }
                }
            }
            else if (falhas < faltam.Count) _avisouSessao = false;
        }

        // On a failure that is not a refused session, a retry is scheduled. The backoff grows by 3
        // s per consecutive failure and caps at 30 s: 3, 6, 9 … 30. _mudouEm goes into the future,
        // so AoIdle waits EsperaMs after that moment.
        if (falhas > 0 && (!Wmts.SessaoRecusada || falhas != faltam.Count))
        {
            _falhasSeguidas++;
            _pendente = true;
            _mudouEm = DateTime.UtcNow.AddMilliseconds(Math.Min(30000, RetentarMs * _falhasSeguidas));
            Diag.M("MapaTiles: " + falhas + " tile(s) falharam; nova tentativa em " + Math.Min(30, 3 * _falhasSeguidas) + " s");
        }
        else _falhasSeguidas = 0;

        // a vista so esta coberta com todos os tiles no DWG ou sabidamente vazios
        bool cobre = todos.All(t => NoMapa(t) || EstaVazio(t.Chave));
        VistaCompleta = cobre && !_pendente;
        // With the current level covered, tiles from other levels under the view are removed.
        // Without coverage they stay as a fallback underneath.
        Limpeza(nivel.Id, bboxVista, cobre);

        // pre-carga em segundo plano; nao pode bloquear o comando que a disparou
        if (cobre && falhas == 0 && Online) PreCarregar(doc, conjunto, nivelIdx, bboxVista, usarWmts, pasta);

        try
        {
            // Regen so quando entrou tile novo; senao basta atualizar a tela
            if (Colocados > antes) ed.Regen();
            else ed.UpdateScreen();
        }
        catch { }
    }

    /// <summary>Baixa os tiles e, a cada rajada de LoteMs, coloca os que chegaram
    /// em lote. Tiles do cache de disco ja vem em outro lote, chamado antes.
    /// Devolve quantos falharam.</summary>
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
                var resp = await Wmts!.BaixarTileComStatusAsync(t.Url, TileTimeoutMs).ConfigureAwait(false);
                // Vazio from the server marks the tile as empty for good, so it is not listed
                // again.
                if (resp.Vazio) { lock (_vazios) _vazios.Add(t.Chave); return; }
                if (resp.Bytes is null || resp.Bytes.Length == 0)
                {
                    lock (_vazios)
                    {
                        // The failure counter shares the _vazios lock because requests run in
                        // parallel on worker threads.
                        _falhasTile.TryGetValue(t.Chave, out int f);
                        _falhasTile[t.Chave] = ++f;
                        // After 3 failures on the same tile, it only becomes empty if the server
                        // answered and the session was not refused. Timeouts and expired sessions
                        // go on being retried.
                        if (f >= 3 && resp.Respondeu && !Wmts!.SessaoRecusada) { _vazios.Add(t.Chave); return; }
                    }
                    Interlocked.Increment(ref falharam);
                    return;
                }
                var ext = Extensao(resp.Bytes);
                if (ext == ".jpg") Interlocked.Increment(ref BaixadosJpg); else Interlocked.Increment(ref BaixadosPng);
                var caminho = Path.Combine(pasta, ChaveV(t.Url) + ext);
                // A failed write to disk still places the tile from the path. The next pass finds
                // no file and downloads again.
                try { File.WriteAllBytes(caminho, resp.Bytes); } catch { }
                t.Arquivo = caminho;
                chegou.Enqueue(t);
            }
            finally { sem.Release(); }
        }).ToList();

        var todas = Task.WhenAll(tarefas);
        bool acabou;
        do
        {
            // Every LoteMs the loop places whatever arrived, without waiting for the whole batch.
            // On the final pass, after WhenAll, it still drains the queue.
            acabou = await Task.WhenAny(todas, Task.Delay(LoteMs)) == todas;
            var lote = new List<Tile>();
            while (chegou.TryDequeue(out var t)) lote.Add(t);
            if (lote.Count > 0)
            {
                Diag.M("MapaTiles: ColocarLote(baixados) " + lote.Count);
                ColocarLote(lote.ToList());
                QuadroImagem.Desligar();
                Repintar(ed);
            }
        } while (!acabou);
        return falharam;
    }

    /// <summary>Baixa para o disco, em segundo plano, os tiles em volta da vista no
    /// mesmo nivel e os do centro da vista no nivel mais fino, do centro para fora e
    /// no maximo PreCargaMax, para o proximo pan ou zoom sair do disco.
    /// Se a vista mudar no meio, para na hora (ct).</summary>
    private static void PreCarregar(Autodesk.AutoCAD.ApplicationServices.Document doc, TileMatrixSet conjunto, int nivelIdx, Bbox vista, bool usarWmts, string pasta)
    {
        _preCts?.Cancel();
        var cts = _preCts = new CancellationTokenSource();
        var ct = cts.Token;
        double dx = vista.MaxX - vista.MinX, dy = vista.MaxY - vista.MinY;
        double cx = (vista.MinX + vista.MaxX) / 2, cy = (vista.MinY + vista.MaxY) / 2;
        var candidatos = new List<Tile>();
        // The ring covers the view plus one full view on each side, which is 3x by 3x. The centre
        // is a half-width box used for the next finer level.
        Bbox? volta = new Bbox { MinX = vista.MinX - dx, MinY = vista.MinY - dy, MaxX = vista.MaxX + dx, MaxY = vista.MaxY + dy };
        if (_extCamada is not null) volta = Intersecao(volta, _extCamada);
        if (volta is not null)
            candidatos.AddRange(ListarTiles(doc, conjunto, conjunto.Niveis[nivelIdx], nivelIdx, volta, usarWmts));
        if (nivelIdx + 1 < conjunto.Niveis.Count)
        {
            Bbox? centro = new Bbox { MinX = cx - dx / 4, MinY = cy - dy / 4, MaxX = cx + dx / 4, MaxY = cy + dy / 4 };
            if (_extCamada is not null) centro = Intersecao(centro, _extCamada);
            if (centro is not null)
                candidatos.AddRange(ListarTiles(doc, conjunto, conjunto.Niveis[nivelIdx + 1], nivelIdx + 1, centro, usarWmts));
        }
        var falta = candidatos
            .Where(t => !_tiles.ContainsKey(t.Chave) && NoDisco(pasta, t.Url) is null)
            .OrderBy(t => Math.Abs((t.Mundo!.MinX + t.Mundo.MaxX) / 2 - cx) + Math.Abs((t.Mundo.MinY + t.Mundo.MaxY) / 2 - cy))
            .Take(PreCargaMax)
            .ToList();
        if (falta.Count == 0) return;
        // wmts is captured before Task.Run so the background work keeps the same client even if
        // PluginApp.Wmts is replaced.
        var wmts = Wmts;
        Task.Run(async () =>
        {
            int baixados = 0;
            var sem = new System.Threading.SemaphoreSlim(PreCargaParalelo);
            await Task.WhenAll(falta.Select(async t =>
            {
                try
                {
                    // WaitAsync with ct throws on cancel, and the outer catch silences it. Tiles
                    // already waiting in line are dropped as soon as the view changes.
                    await sem.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        if (ct.IsCancellationRequested) return;
                        var resp = await wmts!.BaixarTileComStatusAsync(t.Url, TileTimeoutMs).ConfigureAwait(false);
                        if (resp.Bytes is null || resp.Bytes.Length == 0) return;
                        File.WriteAllBytes(Path.Combine(pasta, ChaveV(t.Url) + Extensao(resp.Bytes)), resp.Bytes);
                        Interlocked.Increment(ref baixados);
                        Interlocked.Increment(ref PreCarregados);
                    }
                    finally { sem.Release(); }
                }
                catch { }
            })).ConfigureAwait(false);
            Diag.M("MapaTiles: pré-carga " + baixados + " de " + falta.Count + " tiles" + (ct.IsCancellationRequested ? " (parou: a vista mudou)" : ""));
        });
    }

    /// <summary>Repinta o documento para os tiles novos aparecerem.</summary>
    private static void Repintar(Editor ed)
    {
        try { ed.Regen(); } catch { }
    }

    private static bool NoMapa(Tile t) => _tiles.TryGetValue(t.Chave, out var x) && ReferenceEquals(x.Doc, t.Doc);

    private static void ApagarDefAntiga(Transaction tr, DBDictionary dict, BlockTableRecord ms, string nomeDef)
    {
        var defId = dict.GetAt(nomeDef);
        var cls = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(RasterImage));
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
        lock (_vazios) return _vazios.Contains(chave);
    }

    private static List<Tile> ListarTiles(Autodesk.AutoCAD.ApplicationServices.Document doc, TileMatrixSet conjunto, TileMatrix nivel, int nivelIdx, Bbox bbox, bool usarWmts)
    {
        var lista = new List<Tile>();
        if (!AlcanceTiles(nivel, bbox, out var c0, out var c1, out var r0, out var r1)) return lista;
        // ScaleDenominator times 0.00028 gives metres per pixel, using the 0.28 mm standard pixel
        // of WMTS. Example: 1:5000 gives 1.4 m/px, and a 256 px tile spans 358.4 m.
        double resPx = nivel.ScaleDenominator * 0.00028;
        double tw = resPx * nivel.TileWidth, th = resPx * nivel.TileHeight;
        for (int r = r0; r <= r1; r++)
        {
            for (int c = c0; c <= c1; c++)
            {
                string chave = nivel.Id + ":" + c + ":" + r;
                if (EstaVazio(chave)) continue;
                // Tile (c, r) has its top-left corner at TopLeftX + c*tw and TopLeftY - r*th.
                // Mundo is that corner extended one tile right and one tile down.
                double tlx = nivel.TopLeftX + c * tw, tly = nivel.TopLeftY - r * th;
                lista.Add(new Tile
                {
                    Doc = doc, Chave = chave, NivelId = nivel.Id, NivelIdx = nivelIdx, Col = c, Row = r,
                    Mundo = new Bbox { MinX = tlx, MinY = tly - th, MaxX = tlx + tw, MaxY = tly },
                    Url = usarWmts ? Wmts!.UrlTile(_ds!.Alternate, conjunto, nivel, r, c) : Wmts!.UrlTileWms(_ds!.Alternate, conjunto, nivel, r, c),
                });
            }
        }
        return lista;
    }

    /// <summary>Quais tiles (coluna/linha no endereco do servidor) cobrem a caixa
    /// no nivel dado.</summary>
    private static bool AlcanceTiles(TileMatrix nivel, Bbox? bbox, out int col0, out int col1, out int row0, out int row1)
    {
        col0 = col1 = row0 = row1 = 0;
        var resPx = nivel.ScaleDenominator * 0.00028;
        double spanX = resPx * nivel.TileWidth, spanY = resPx * nivel.TileHeight;
        if (spanX <= 0 || spanY <= 0 || bbox is null) return false;

        // Column and row come from floor of the offset over one tile span, clamped to the matrix.
        // Example: span 256 m, bbox.MinX 1000 m right of TopLeftX, so floor(1000/256) gives column
        // 3. Rows count downward from TopLeftY, so row0 uses MaxY and row1 uses MinY.
        col0 = Math.Max(0, (int)Math.Floor((bbox.MinX - nivel.TopLeftX) / spanX));
        col1 = Math.Min(nivel.MatrixWidth - 1, (int)Math.Floor((bbox.MaxX - nivel.TopLeftX) / spanX));
        row0 = Math.Max(0, (int)Math.Floor((nivel.TopLeftY - bbox.MaxY) / spanY));
        row1 = Math.Min(nivel.MatrixHeight - 1, (int)Math.Floor((nivel.TopLeftY - bbox.MinY) / spanY));
        return col1 >= col0 && row1 >= row0;
    }

    private static long ContarTiles(TileMatrix nivel, Bbox bbox)
    {
        return AlcanceTiles(nivel, bbox, out var c0, out var c1, out var r0, out var r1)
            ? (long)(c1 - c0 + 1) * (r1 - r0 + 1)
            : 0L;
    }

    private static Bbox? Intersecao(Bbox a, Bbox b)
    {
        var r = new Bbox
        {
            MinX = Math.Max(a.MinX, b.MinX), MinY = Math.Max(a.MinY, b.MinY),
            MaxX = Math.Min(a.MaxX, b.MaxX), MaxY = Math.Min(a.MaxY, b.MaxY),
        };
        return r.MaxX > r.MinX && r.MaxY > r.MinY ? r : null;
    }

    /// <summary>Tira do DWG os tiles que sairam da vista (com folga de 1,5x) e, quando
    /// o nivel atual ja cobre a vista, os de outros niveis por baixo dela.</summary>
    private static void Limpeza(string nivelAtual, Bbox vista, bool atualCobre)
    {
        var doc = Acapp.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var sair = new List<Tile>();
        foreach (var t in _tiles.Values.Where(t => ReferenceEquals(t.Doc, doc)).ToList())
        {
            // Tiles are kept up to 1.5x of the view, already expanded to 1.1x. A short pan back
            // does not need to place them again.
            if (!Intersecta(t.Mundo, Expandir(vista, 1.5))) sair.Add(t);
            else if (atualCobre && t.NivelId != nivelAtual && Intersecta(t.Mundo, vista)) sair.Add(t);
        }
        if (sair.Count == 0) return;
        try
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var dict = AbrirDicionario(tr, doc.Database, false);
                foreach (var t in sair) ApagarNaTransacao(tr, dict, t);
                tr.Commit();
            }
        }
        catch { return; }
        foreach (var t in sair) _tiles.Remove(t.Chave);
    }

    private static void ColocarLote(List<Tile> lote)
    {
        if (lote is null || lote.Count == 0) return;
        var doc = Acapp.DocumentManager.MdiActiveDocument;
        if (doc is null || !ReferenceEquals(doc, _doc)) return;
        var db = doc.Database;
        try
        {
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                EntityFactory.GarantirCamada(tr, db, _camadaCad!, null);
                var dict = AbrirDicionario(tr, db, true);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var ids = new ObjectIdCollection();
                foreach (var t in lote)
                {
                    // A tile already in _tiles only updates the map, without creating another
                    // image.
                    if (t.Colocado || NoMapa(t)) { _tiles[t.Chave] = t; continue; }
                    try
                    {
                        var nomeDef = "GMTILE_" + t.Chave.Replace(':', '_');
                        // A definition with this name left in the DWG (earlier session or an erase
                        // that failed) is erased with its images before SetAt creates it again.
                        if (dict!.Contains(nomeDef)) ApagarDefAntiga(tr, dict, ms, nomeDef);
                        var def = new RasterImageDef { SourceFileName = t.Arquivo };
                        def.Load();
                        var defId = dict.SetAt(nomeDef, def);
                        tr.AddNewlyCreatedDBObject(def, true);
                        // Orientation takes three points mapped into the drawing: the lower-left
                        // origin, the U vector toward MaxX and the V vector toward MaxY. This
                        // keeps the rotation and scale of the georef on the image.
                        var (ox, oy, _) = _georef!.MundoParaDesenho(t.Mundo.MinX, t.Mundo.MinY);
                        var (ux, uy, _) = _georef.MundoParaDesenho(t.Mundo.MaxX, t.Mundo.MinY);
                        var (vx, vy, _) = _georef.MundoParaDesenho(t.Mundo.MinX, t.Mundo.MaxY);
                        var ucs = new CoordinateSystem3d(new Point3d(ox, oy, 0), new Vector3d(ux - ox, uy - oy, 0), new Vector3d(vx - ox, vy - oy, 0));
                        var img = new RasterImage();
                        img.SetDatabaseDefaults();
                        img.Layer = _camadaCad!;
                        img.ImageDefId = defId;
                        img.Orientation = ucs;
                        img.ShowImage = true;
                        img.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
                        ms.AppendEntity(img);
                        tr.AddNewlyCreatedDBObject(img, true);
                        img.AssociateRasterDef(def);
                        ids.Add(img.ObjectId);
                        t.ImagemId = img.ObjectId;
                        t.DefId = defId;
                        t.NomeDef = nomeDef;
                        t.Colocado = true;
                        _tiles[t.Chave] = t;
                        Colocados++;
                    }
                    catch (Exception ex) { Falhas++; UltimaFalha = ex.Message; }
                }
                try
                {
                    if (ids.Count > 0)
                    {
                        var dot = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
                        // New images go to the top of the draw order, covering tiles from other
                        // levels kept underneath as a fallback.
                        dot.MoveToTop(ids); 
                    }
                }
                catch { }
                tr.Commit();
            }
        }
        catch (AcadException ex)
        {
            // CAD ocupado (layout a regenerar, outro comando): tenta de novo no proximo Idle
            Falhas++; UltimaFalha = "CAD ocupado: " + ex.Message; _pendente = true; _mudouEm = DateTime.UtcNow;
        }
        catch (Exception ex) { Falhas++; UltimaFalha = ex.Message; }
    }

    private static void ColocarTile(Tile t)
    {
        if (t.Colocado || _tiles.ContainsKey(t.Chave)) { _tiles[t.Chave] = t; return; }
        var doc = t.Doc;
        var db = doc.Database;
        try
        {
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                EntityFactory.GarantirCamada(tr, db, _camadaCad!, null);
                var dict = AbrirDicionario(tr, db, true);
                var nomeDef = "GMTILE_" + t.Chave.Replace(':', '_');
                // Commit here instead of aborting keeps the layer and dictionary created above.
                if (dict.Contains(nomeDef)) { tr.Commit(); return; } // outra passada ja colocou
                var def = new RasterImageDef { SourceFileName = t.Arquivo };
                def.Load();
                var defId = dict.SetAt(nomeDef, def);
                tr.AddNewlyCreatedDBObject(def, true);
                var (ox, oy, _) = _georef!.MundoParaDesenho(t.Mundo.MinX, t.Mundo.MinY);
                var (ux, uy, _) = _georef.MundoParaDesenho(t.Mundo.MaxX, t.Mundo.MinY);
                var (vx, vy, _) = _georef.MundoParaDesenho(t.Mundo.MinX, t.Mundo.MaxY);
                var ucs = new CoordinateSystem3d(
                    new Point3d(ox, oy, 0),
                    new Vector3d(ux - ox, uy - oy, 0),
                    new Vector3d(vx - ox, vy - oy, 0));
                var img = new RasterImage();
                img.SetDatabaseDefaults();
                img.Layer = _camadaCad!;
                img.ImageDefId = defId;
                img.Orientation = ucs;
                img.ShowImage = true;
                img.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                ms.AppendEntity(img);
                tr.AddNewlyCreatedDBObject(img, true);
                img.AssociateRasterDef(def);
                try
                {
                    var dot = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
                    var ids = new ObjectIdCollection { img.ObjectId }; ;
                    dot.MoveToTop(ids);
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
        catch (AcadException ex)
        {
            Falhas++;
            UltimaFalha = "CAD ocupado: " + ex.Message;
            _pendente = true;
            _mudouEm = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            Falhas++;
            UltimaFalha = ex.Message;
        }
    }

    private static DBDictionary? AbrirDicionario(Transaction tr, Database db, bool criar)
    {
        var dictId = RasterImageDef.GetImageDictionary(db);
        if (dictId.IsNull)
        {
            if (!criar) return null;
            dictId = RasterImageDef.CreateImageDictionary(db);
        }
        return (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
    }

    private static void ApagarNaTransacao(Transaction tr, DBDictionary? dict, Tile t)
    {
        try
        {
            if (!t.ImagemId.IsNull && !t.ImagemId.IsErased)
                ((Entity)tr.GetObject(t.ImagemId, OpenMode.ForWrite)).Erase();
        }
        catch { }
        try
        {
            if (!t.DefId.IsNull && !t.DefId.IsErased)
            {
                var def = (RasterImageDef)tr.GetObject(t.DefId, OpenMode.ForWrite);
                // The image is unloaded before the definition is erased, to release the file that
                // it holds on disk.
                def.Unload(true);
                if (dict is not null && t.NomeDef is not null && dict.Contains(t.NomeDef)) dict.Remove(t.NomeDef);
                def.Erase();
            }
        }
        catch { }
        // Colocado is cleared even if erasing failed, so ColocarLote can place the tile again.
        t.Colocado = false;
    }

    private static TileMatrix EscolherNivel(TileMatrixSet conjunto, double alvo, out int idx)
    {
        idx = 0;
        var melhor = conjunto.Niveis[0];
        for (int i = 0; i < conjunto.Niveis.Count; i++)
        {
            melhor = conjunto.Niveis[i];
            idx = i;
            // do mais grosso ao mais fino: para no primeiro que ja e tao fino quanto o alvo
            if (melhor.ScaleDenominator * 0.00028 <= alvo) break;
        }
        return melhor;
    }

    private static Bbox? VistaParaMundo(VistaLida vista, GeorefTransform georef, double folga)
    {
        // leva os quatro cantos da vista para o mundo e pega o retangulo que cobre todos
        double mw = vista.Width * folga / 2, mh = vista.Height * folga / 2;
        var pontos = new[]
        {
            georef.DesenhoParaMundo(vista.CenterPoint.X - mw, vista.CenterPoint.Y - mh),
            georef.DesenhoParaMundo(vista.CenterPoint.X + mw, vista.CenterPoint.Y - mh),
            georef.DesenhoParaMundo(vista.CenterPoint.X + mw, vista.CenterPoint.Y + mh),
            georef.DesenhoParaMundo(vista.CenterPoint.X - mw, vista.CenterPoint.Y + mh),
        };
        var r = new Bbox
        {
            MinX = pontos.Min(c => c.Item1), MinY = pontos.Min(c => c.Item2),
            MaxX = pontos.Max(c => c.Item1), MaxY = pontos.Max(c => c.Item2),
        };
        // retangulo degenerado: a vista nao tem correspondente no CRS do mapa
        if (r.MaxX <= r.MinX || r.MaxY <= r.MinY) return null;
        return r;
    }

    private static double TelaLarguraPx()
    {
        try
        {
            var tela = (Point2d)Acapp.GetSystemVariable("SCREENSIZE");
            // Values of 100 px or less are treated as invalid, with a fallback to 1600 px.
            if (tela.X > 100) return tela.X;
        }
        catch { }
        return 1600;
    }

    private static void Enquadrar(Bbox ext, GeorefTransform georef)
    {
        var ed = Acapp.DocumentManager.MdiActiveDocument.Editor;
        var (ax, ay, _) = georef.MundoParaDesenho(ext.MinX, ext.MinY);
        var (bx, by, _) = georef.MundoParaDesenho(ext.MaxX, ext.MaxY);
        double minx = Math.Min(ax, bx), maxx = Math.Max(ax, bx), miny = Math.Min(ay, by), maxy = Math.Max(ay, by);
        double larg = maxx - minx, alt = maxy - miny;
        // Width or height at zero or below after the transform leaves the view unchanged.
        if (larg <= 0 || alt <= 0) return; // giro maluco, nao enquadra a vista
        using var vt = new ViewTableRecord();
        vt.CenterPoint = new Point2d((minx + maxx) / 2, (miny + maxy) / 2);
        // The view gets 6% of margin around the extent of the layer.
        vt.Width = larg * 1.06;
        vt.Height = alt * 1.06;
        ed.SetCurrentView(vt);
    }

    private static bool Intersecta(Bbox a, Bbox b) => a.MinX < b.MaxX && a.MaxX > b.MinX && a.MinY < b.MaxY && a.MaxY > b.MinY;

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
        using var md5 = MD5.Create();
        return Convert.ToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
    }

    private static string? NoDisco(string pasta, string url)
    {
        var baseArq = Path.Combine(pasta, ChaveV(url));
        if (File.Exists(baseArq + ".jpg")) return baseArq + ".jpg";
        if (File.Exists(baseArq + ".png")) return baseArq + ".png";
        return null;
    }

    /// <summary>Chave do cache de disco: inclui a versao da ortofoto, para uma
    /// republicacao nao reaproveitar os tiles de antes.</summary>
    private static string ChaveV(string url) => Chave(_versao is null ? url : url + "#" + _versao);

    /// <summary>Disco primeiro; o pacote offline e o ultimo recurso antes de baixar.
    /// Extrai ao passar: o AutoCAD precisa de um arquivo de imagem.</summary>
    private static string? NoDiscoOuPacote(string pasta, Tile t)
    {
        var disco = NoDisco(pasta, t.Url);
        // Offline bytes are written to disk under the same key as a download, so the next pass
        // finds them with NoDisco alone.
        if (disco is not null || _offline is null) return disco;
        byte[]? bytes;
        try { bytes = _offline.LerTile(PacoteGm.ChaveTile(t.NivelId, t.Row, t.Col)); }
        catch { return null; }
        if (bytes is null || bytes.Length == 0) return null;
        var caminho = Path.Combine(pasta, ChaveV(t.Url) + Extensao(bytes));
        try { File.WriteAllBytes(caminho, bytes); } catch { return null; }
        return caminho;
    }

    /// <summary>
    /// The JPEG marker FF D8 gives ".jpg". Anything else is saved as ".png".
    /// </summary>
    private static string Extensao(byte[] b) => b.Length > 2 && b[0] == 0xFF && b[1] == 0xD8 ? ".jpg" : ".png";

    /// <summary>Um tile do mapa de fundo e a imagem que o representa no DWG.</summary>
    private class Tile
    {
        public Autodesk.AutoCAD.ApplicationServices.Document? Doc;
        public string Chave = "";
        public string NivelId = "";
        public int NivelIdx;
        public int Col, Row;
        public Bbox? Mundo; // extensao em metros do CRS do mapa (georef)
        public string Url = "";
        public string? Arquivo;
        public ObjectId ImagemId;
        public ObjectId DefId;
        public string? NomeDef;
        public bool Colocado;
    }
}
