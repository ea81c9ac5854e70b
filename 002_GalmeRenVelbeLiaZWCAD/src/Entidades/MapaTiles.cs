using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Globalization;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Mapa de fundo da camada do GeoNode (WMTS, ou WMS quando nao ha gridset
    /// proprio da camada) que acompanha o zoom.
    ///
    /// Os tiles ficam como imagens raster do CAD na camada GEOM_WMS_&lt;camada&gt;.
    ///
    /// As imagens raster do CAD guardam o caminho do arquivo e leem o png/jpg na
    /// hora da regeneracao, entao nao da para apagar o arquivo depois de colocar
    /// o tile. Por isso o limite de tiles na tela e pequeno e a limpeza apaga os
    /// que saem dela.
    /// </summary>
    public static class MapaTiles
    {
        // Downloads simultaneos de tiles
        const int Paralelismo = 12;

        // Teto de tiles num nivel: abrir o mapa na escala do municipio inteiro nao pode
        // gerar milhares de requisicoes de uma vez.
        const int MaxTilesPorNivel = 120;

        // Quando faltam mais tiles do que isto, o plugin mostra primeiro um nivel mais
        // grosso e refina depois.
        const int PreviaMaxTiles = 16;
        const int EsperaMs = 120;
        const int LoteMs = 250;      // como acompanhar os downloads, para repintar por
                                     // lote e nao tile a tile

        // Limite de tempo por tile
        const int TileTimeoutMs = 20000;

        // Depois de uma falha a rede do tile volta a ser tentada
        const int RetentarMs = 3000;

        // Pre-carga em segundo plano
        const int PreCargaMax = 160;
        const int PreCargaParalelo = 4;

        static DatasetGeoNode _ds;
        static GeorefTransform _georef;
        static int _epsg;
        static string _camadaCad;
        static Document _doc;

        static readonly Dictionary<string, Tile> _tiles =
            new Dictionary<string, Tile>(StringComparer.OrdinalIgnoreCase);

        // Tiles que o servidor nao tem, guardados para nao pedir outra vez a cada zoom.
        static readonly HashSet<string> _vazios =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Falhas por tile: a primeira pode ser rede/balanceamento, nao 404; so depois
        // de repetir varias vezes sem imagem vira tile vazio permanente.
        static readonly Dictionary<string, int> _falhasTile =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Extensao da camada: nao baixa tile fora dela
        static Bbox _extCamada;

        // Atualizacoes seguidas com falhas: espaca a nova tentativa
        static int _falhasSeguidas;

        static bool _ligado;
        static bool _ocupado;
        static bool _pendente;   // houve movimento e a vista ainda nao foi resolvida
        static bool _avisouSessao; // ja avisamos no prompt que a sessao expirou
        static Point2d _ultimoCentro;
        static double _ultimaLargura;
        static DateTime _mudouEm;
        static System.Windows.Forms.Timer _relogio;

        // Diagnostico
        public static int Colocados;
        public static int Falhas;
        public static int BaixadosJpg;
        public static int BaixadosPng;
        public static string UltimaFalha;
        public static string UltimoNivel;

        // Ortofoto offline (pacote .gm): servida pelo mesmo caminho dos tiles.
        static PacoteGm _offline;
        static OrtofotoOffline.Dados _offDados;
        static string _versao;

        static CancellationTokenSource _preCts;

        // Cliente sem autenticacao montado do XML salvo (uso sem conexao)
        static WmtsClient _wmtsOffline;

        public static string Formato
        {
            // Reflete o formato publicado pelo servidor, tambem no offline
            get { return _ds != null ? Wmts?.FormatoDe(_ds.Alternate) : null; }
        }
        // true quando os tiles cobrem a janela inteira (e nao so uma previa do nivel)
        public static bool VistaCompleta { get; private set; }

        public static bool Ocupado => _ocupado || _pendente;

        public static bool Ativo => _ligado && _tiles.Count > 0;
        public static int Quantidade => _tiles.Count;

        public static string ChaveAtual => _ligado && _ds != null
            ? "GeoMunicípios · " + (_ds.Titulo ?? _ds.Alternate) : null;

        static WmtsClient Wmts => PluginApp.Wmts;

        // Descobre qual gridset do WMTS tem esse EPSG (ex.: EPSG:31983 para SIRGAS 2000
        // UTM 23 S). Da preferencia ao gridset da camada.
        static TileMatrixSet ResolverConjunto(string camada, int epsg)
        {
            if (Wmts == null)
                return null;
            return Wmts.ConjuntoPara(camada, epsg) ?? Wmts.ConjuntoGlobalPorEpsg(epsg);
        }

        // Com a sessao caida nao ha como ir ao servidor: o mapa usa o pacote .gm
        static bool Online => !ForcarOffline && PluginApp.Auth != null && PluginApp.Auth.EstaConectado;

        /// <summary>
        /// Troca o mapa de fundo. O tile depende da camada (cada camada tem sua
        /// propria imagem), entao limpa os desenhos antigos e recomeca.
        /// </summary>
        public static async System.Threading.Tasks.Task AdicionarAsync(
            DatasetGeoNode ds, GeorefTransform georef, int epsg)
        {
            // Cache.Raiz is read before the connection check so that the offline package can be
            // found even without a session.
            string raiz = PluginApp.Cache.Raiz;
            // Pacote offline salvo para esta camada (e, com conexao, para este servidor)
            var off = OrtofotoOffline.Achar(raiz, ds.Alternate, Online ? PluginApp.Auth.BaseUrl : null);

            if (Online)
            {
                if (PluginApp.Wmts == null || PluginApp.Wmts == _wmtsOffline)
                {
                    PluginApp.Wmts = new WmtsClient(PluginApp.Auth);
                    _wmtsOffline = null;
                }
                await PluginApp.Wmts.CarregarAsync().ConfigureAwait(true);
            }
            else
            {
                if (off == null)
                    throw new InvalidOperationException("sem conexão, e esta ortofoto não foi baixada para uso offline.");
                // WmtsClient.UrlTile funciona lendo a tabela montada do XML salvo
                PluginApp.Wmts = _wmtsOffline = new WmtsClient(null);
                // Without a connection, a client with no authentication is built from the saved
                // XML so that tile URLs and gridsets work the same way as online.
                PluginApp.Wmts.CarregarDeXml(File.ReadAllText(off.CaminhoCapabilities), off.BaseUrlTiles);
            }
            if (ResolverConjunto(ds.Alternate, epsg) == null)
                throw new InvalidOperationException($"o servidor não tem um gridset em EPSG:{epsg} para o mapa de fundo.");

            Diag.M("MapaTiles: antes Limpar");
            // Limpar runs before the new layer's fields are assigned, because it deletes the old
            // layer's rasters from the active drawing and shuts down the package that was open.
            Limpar();
            Diag.M("MapaTiles: depois Limpar");
            _ds = ds;
            _georef = georef;
            _epsg = epsg;
            _doc = Application.DocumentManager.MdiActiveDocument;
            _camadaCad = "GEOM_WMS_" + GeoJsonFactory.NomeCurto(ds.Alternate);

            // Extensao da camada: nao pede tile fora dela
            Bbox ext = null;
            if (Online && PluginApp.Capabilities != null)
                ext = PluginApp.Capabilities.Extensao(ds.Alternate, epsg);
            ext ??= off?.Extensao;
            _extCamada = ext;
            _falhasSeguidas = 0;

            _versao = Online
                ? await OrtofotoOffline.VersaoAsync(PluginApp.Wmts, ds.Alternate, epsg, ext).ConfigureAwait(true)
                : off?.Versao;
            // The package is considered outdated only when both versions are known and differ. It
            // is then not used, so tiles from different versions are not mixed.
            OfflineDesatualizada = off != null && _versao != null && off.Versao != null
                && off.Versao != _versao;
            _offDados = OfflineDesatualizada ? null : off;           // offline desatualizada nao mistura
            try { _offline = _offDados == null ? null : PacoteGm.Abrir(_offDados.CaminhoGm); }
            catch (Exception ex)
            {
                _offline = null;
                Diag.M("MapaTiles: pacote offline não abriu: " + ex.Message);
            }
            Diag.M("MapaTiles: " + ds.Alternate + " versão " + (_versao ?? "?")
                + (Online ? "" : " (sem conexão)")
                + (_offline != null ? ", com a ortofoto offline" : (OfflineDesatualizada ? ", ortofoto offline DESATUALIZADA" : "")));
            // The empty and failed tile lists are cleared only now. Their keys are level:col:row
            // and do not carry the layer, so they would be wrong for the new layer.
            lock (_vazios) { _vazios.Clear(); _falhasTile.Clear(); }

            // Zoom na extensao da camada
            Diag.M("MapaTiles: antes Enquadrar");
            if (ext != null)
                Enquadrar(ext, georef);
            Diag.M("MapaTiles: depois Enquadrar");

            Diag.M("MapaTiles: antes Ligar");
            Ligar();
            Diag.M("MapaTiles: depois Ligar");
            // Cache antigo de tiles apagado em segundo plano (ver LimparCacheAntigo)

            LimparCacheAntigo();

            // _ocupado is set before the first update so that the timer started in Ligar cannot
            // run another update at the same time.
            _ocupado = true;
            try { await AtualizarAsync().ConfigureAwait(true); }
            finally { _ocupado = false; }
        }

        /// <summary>
        /// Apaga os tiles antigos no disco quando o total de bytes passa do teto,
        /// comecando pelos gravados ha mais tempo.
        /// Em segundo plano: varrer a pasta de tiles pode levar alguns segundos.
        /// </summary>
        static void LimparCacheAntigo()
        {
            string raiz;
            try { raiz = PluginApp.Cache.Raiz; }
            catch { return; }

            // The scan runs on the thread pool. Every error is only logged.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Cada municipio tem a sua pasta de tiles (municipio/tiles)
                    var arquivos = System.IO.Directory.GetDirectories(raiz)
                        .Select(d => System.IO.Path.Combine(d, "tiles"))
                        .Where(System.IO.Directory.Exists)
                        .SelectMany(d => new System.IO.DirectoryInfo(d).GetFiles("*.png")
                            .Concat(new System.IO.DirectoryInfo(d).GetFiles("*.jpg")))
                        .ToList();
                    // The cleanup runs only above CacheMaxBytes (5 GB). It then deletes from the
                    // oldest write time until the total reaches 4 GB, so it does not run again on
                    // every map opened.
                    long total = arquivos.Sum(f => f.Length);
                    if (total <= CacheMaxBytes)
                        return;

                    const long alvo = 4L * 1024 * 1024 * 1024;   // esvazia ate 4 GB
                    int apagados = 0;
                    foreach (var f in arquivos.OrderBy(f => f.LastWriteTimeUtc))
                    {
                        if (total <= alvo) break;
                        // A file that cannot be deleted, for example because it is in use by a
                        // raster, is skipped, and its size is not subtracted.
                        try { long n = f.Length; f.Delete(); total -= n; apagados++; }
                        catch { }
                    }
                    Diag.M($"MapaTiles: cache de tiles passou de 5 GB; {apagados} tiles antigos apagados");
                }
                catch (Exception ex)
                {
                    Diag.M("MapaTiles: limpeza do cache falhou: " + ex.Message);
                }
            });
        }

        /// <summary>Recoloca os tiles da vista atual.</summary>
        public static async System.Threading.Tasks.Task ForcarAtualizarAsync()
        {
            if (_ds == null)
                return;
            _ocupado = true;
            try { await AtualizarAsync().ConfigureAwait(true); }
            catch (Exception ex) { Falhas++; UltimaFalha = ex.Message; }
            finally { _ocupado = false; }
            // Os rasters novos ficam sem imagem na tela ate regenerar
            try { VistaHelper.RegenSemVista(Application.DocumentManager.MdiActiveDocument?.Editor); }
            catch { }
            // Zeroing the width makes the next idle treat the view as new. Clearing _pendente
            // avoids repeating the update that was just forced.
            _ultimaLargura = 0;
            _pendente = false;
        }

        public static void Ligar()
        {
            if (_ligado)
                return;
            _ligado = true;
            Application.Idle += AoIdle;
            if (_relogio == null)
            {
                _relogio = new System.Windows.Forms.Timer { Interval = EsperaMs };
                // The timer uses the same handler as Idle, so updates continue even when the CAD
                // raises no idle events.
                _relogio.Tick += AoIdle;
            }
            _relogio.Start();
        }

        public static void Desligar()
        {
            if (!_ligado)
                return;
            _ligado = false;
            Application.Idle -= AoIdle;
            _relogio?.Stop();
        }

        /// <summary>Apaga os tiles colocados no desenho ativo e os que ficaram em outros desenhos.</summary>
        public static void Limpar()
        {
            Desligar();
            // Cancelling the preload keeps it from writing into the cache after the layer changes.
            _preCts?.Cancel();
            try { _offline?.Dispose(); } catch { }
            _offline = null;
            _offDados = null;

            var doc = Application.DocumentManager.MdiActiveDocument;
            // With no active drawing, only the memory is cleared. The rasters stay in whatever
            // drawing they were placed in.
            if (doc == null)
            {
                _tiles.Clear();
                return;
            }

            // Tiles of other drawings are erased there and leave the map, since keys carry no drawing.
            foreach (var g in _tiles.Values.Where(t => t.Doc != doc).GroupBy(t => t.Doc).ToList())
            {
                try
                {
                    using (g.Key.LockDocument())
                    using (Transaction tr = g.Key.Database.TransactionManager.StartTransaction())
                    {
                        DBDictionary dictOutro = AbrirDicionario(tr, g.Key.Database, false);
                        foreach (Tile t in g) ApagarNaTransacao(tr, dictOutro, t);
                        tr.Commit();
                    }
                }
                catch { }
                foreach (Tile t in g) _tiles.Remove(t.Chave);
            }

            // Then the tiles of the active drawing are deleted and removed from memory.
            var lista = _tiles.Values.Where(t => t.Doc == doc).ToList();
            if (lista.Count > 0)
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    DBDictionary dict = AbrirDicionario(tr, doc.Database, false);
                    foreach (Tile t in lista)
                        ApagarNaTransacao(tr, dict, t);
                    tr.Commit();
                }
                // Redesenha sem os rasters apagados
                try { VistaHelper.RegenSemVista(doc.Editor); } catch { }
            }
            foreach (Tile t in lista)
                _tiles.Remove(t.Chave);
        }

        /// <summary>
        /// async void is used because this is an event handler. Exceptions from the update are
        /// caught here so that they never reach the event loop.
        /// </summary>
        static async void AoIdle(object sender, EventArgs e)
        {
            // _ocupado stops a timer tick or idle event from starting a second update while the
            // async update is still awaiting.
            if (!_ligado || _ocupado || _ds == null)
                return;

            // Evento do relogio pode chegar com outro desenho ativo ou nenhum
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // The timer can fire while another drawing is active. Only the drawing captured in
            // AdicionarAsync is ever touched.
            if (doc == null || doc != _doc)
                return;

            VistaLida v;
            try { v = VistaLida.De(doc.Editor); }
            catch { return; }

            // So vai ao servidor depois que a vista PAROU de mudar por um tempo curto
            var centro = new Point2d(v.CenterPoint.X, v.CenterPoint.Y);
            // Changes under 2% in width or center, measured against the last width, count as
            // "stopped". _ultimaLargura of 0 forces the first reading to count as a change, which
            // also re-arms the wait after ForcarAtualizarAsync.
            if (_ultimaLargura <= 0
                || Math.Abs(v.Width - _ultimaLargura) / _ultimaLargura > 0.02
                || centro.GetDistanceTo(_ultimoCentro) > _ultimaLargura * 0.02)
            {
                _ultimoCentro = centro;
                _ultimaLargura = v.Width;
                _mudouEm = DateTime.UtcNow;
                _pendente = true;
                return;
            }

            if (!_pendente)
                return;
            // The fetch starts only after the view has stayed the same for EsperaMs. Retries and
            // trimmed cleanups move _mudouEm into the future to delay this step.
            if ((DateTime.UtcNow - _mudouEm).TotalMilliseconds < EsperaMs)
                return;
            // The flag is cleared before the await, so a movement detected during the update sets
            // it again and is not lost.
            _pendente = false;

            _ocupado = true;
            try { await AtualizarAsync().ConfigureAwait(true); }
            catch (Exception ex) { Falhas++; UltimaFalha = ex.Message; }
            finally { _ocupado = false; }
        }

        static async System.Threading.Tasks.Task AtualizarAsync()
        {
            // Troca de desenho (ou fechamento) durante uma atualizacao pendente: nao mexe
            // no banco de dados de outro desenho
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // A drawing change or close while an update is pending must not touch another
            // drawing's database.
            if (doc == null || doc != _doc)
                return;
            Editor ed = doc.Editor;

            var v = VistaLida.De(ed);
            Diag.M("MapaTiles: Atualizar - vista lida");
            int antes = Colocados;
            VistaCompleta = false;

            // WMTS desta camada, quando o GeoNode publica o gridset do EPSG
            // da vista (ex.: EPSG:31983); senao o WMS com o gridset global do EPSG
            TileMatrixSet conjunto = Wmts.ConjuntoPara(_ds.Alternate, _epsg);
            // The layer's own gridset selects WMTS. The global gridset for the EPSG is the
            // fallback and selects WMS.
            TileMatrixSet conjuntoGlobal = conjunto ?? Wmts.ConjuntoGlobalPorEpsg(_epsg);
            if (conjuntoGlobal == null || conjuntoGlobal.Niveis.Count == 0)
            {
                Diag.M("MapaTiles: sem gridset em EPSG:" + _epsg);
                return;
            }
            bool usarWmts = conjunto != null;
            // Um pouco alem da vista, para que um pan pequeno nao deixe a borda sem imagem.
            Bbox bboxVista = VistaParaMundo(v, _georef, 1.1);
            if (bboxVista == null)
            {
                Diag.M("MapaTiles: vista fora do sistema de coordenadas");
                return;
            }

            // Nunca pede tile fora da extensao da camada
            var bbox = _extCamada == null ? bboxVista : Intersecao(bboxVista, _extCamada);
            double telaPx = TelaLarguraPx();
            // Resolucao (unidades de desenho por pixel) que a tela pede
            double alvo = v.Width / Math.Max(1.0, telaPx);
            int nivelIdx;
            var nivel = EscolherNivel(conjuntoGlobal, alvo, out nivelIdx);
            if (nivel == null)
                return;
            long tilesFino = ContarTiles(nivel, bboxVista);

            // O nivel que a vista pede nao pode somar mais de MaxTilesPorNivel tiles:
            // sobe para niveis mais grossos ate caber.
            while (nivelIdx > 0 && ContarTiles(nivel, bbox ?? bboxVista) > MaxTilesPorNivel)
                nivel = conjuntoGlobal.Niveis[--nivelIdx];

            // Sem conexao, nao passa do nivel mais fino que o pacote offline traz.
            while (!Online && _offDados != null
                && nivelIdx > 0 && nivel.Resolucao(1.0) < _offDados.ResMaisFina * 0.999)
                nivel = conjuntoGlobal.Niveis[--nivelIdx];

            // Any new update cancels the preload that is in progress for the previous view.
            _preCts?.Cancel();
            UltimoNivel = nivel.Id;
            var todos = bbox == null ? new List<Tile>()
                : ListarTiles(doc, conjuntoGlobal, nivel, nivelIdx, bbox, usarWmts);
            var faltam = todos.Where(t => !_tiles.ContainsKey(t.Chave)).ToList();
            Diag.M("MapaTiles: nivel " + nivel.Id + " (alvo " + alvo.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                + " m/px, tela " + telaPx.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " px): " + todos.Count + " tiles, faltam " + faltam.Count
                + " (no nivel fino seriam " + tilesFino
                + (tilesFino > 80 ? ": a 1.2.5 desistia" : "") + ")");

            // 1) Da tudo que ja esta no disco ou no pacote .gm, sem esperar a rede.
            string pasta = PastaTiles();
            var doDisco = new List<Tile>();
            var faltam2 = new List<Tile>();
            foreach (Tile t in faltam)
            {
                string arquivo = NoDiscoOuPacote(pasta, t);
                // Touching the write time marks the file as recently used, so the cache cleanup,
                // which deletes by LastWriteTimeUtc, keeps it.
                if (arquivo != null) { t.Arquivo = arquivo; doDisco.Add(t); try { File.SetLastWriteTimeUtc(arquivo, DateTime.UtcNow); } catch { } }
                else faltam2.Add(t);
            }
            Diag.M("MapaTiles: ColocarLote(disco) " + doDisco.Count);
            ColocarLote(doDisco);
            faltam = faltam2;
            if (doDisco.Count > 0)
                Repintar(ed);
            // Sem conexao, o que nao esta no disco nem no pacote fica vazio
            if (!Online)
            {
                // With no connection, a tile missing from both the disk and the package is marked
                // empty for this layer. It will not be asked for again until AdicionarAsync clears
                // the set.
                lock (_vazios) { foreach (Tile t in faltam) _vazios.Add(t.Chave); }
                faltam.Clear();
            }

            // 2) O resto vem da rede.
            int falharam = 0;
            if (faltam.Count > 0)
            {
                // Muitos tiles faltando: primeiro desenha um nivel mais grosso para a
                // vista (rapido), depois baixa o nivel final.
                if (faltam.Count > PreviaMaxTiles && nivelIdx > 0)
                {
                    int i = nivelIdx - 1;
                    while (i > 0 && ContarTiles(conjuntoGlobal.Niveis[i], bbox) > PreviaMaxTiles)
                        i--;

                    var previa = ListarTiles(doc, conjuntoGlobal, conjuntoGlobal.Niveis[i], i, bbox, usarWmts)
                        .Where(t => !_tiles.ContainsKey(t.Chave)).ToList();
                    var pvDisco = new List<Tile>();
                    var pvRede = new List<Tile>();
                    foreach (Tile t in previa)
                    {
                        string arquivo = NoDiscoOuPacote(pasta, t);
                        if (arquivo != null) { t.Arquivo = arquivo; pvDisco.Add(t); }
                        else pvRede.Add(t);
                    }
                    ColocarLote(pvDisco);
                    if (pvDisco.Count > 0) Repintar(ed);
                    if (pvRede.Count > 0)
                        await BaixarEColocarAsync(pvRede, pasta, ed).ConfigureAwait(true);
                }

                falharam = await BaixarEColocarAsync(faltam, pasta, ed).ConfigureAwait(true);
                // When no tile arrives at all, the server's last response is logged to help find
                // the cause.
                if (falharam == faltam.Count)
                    Diag.M("MapaTiles: lote sem pecas (" + faltam.Count + "); ultima resposta: " + (Wmts.UltimaRecusa ?? "(nenhuma)"));

                if (falharam == faltam.Count && Wmts.SessaoRecusada)
                {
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
                    _avisouSessao = false;               // chegou peca: da para avisar de novo
            }

            // Falhou nao e vazio (rede, limite do servidor): tenta de novo, cada vez mais
            // espacado. Com a sessao recusada so reconectando resolve.
            if (falharam > 0 && (!Wmts.SessaoRecusada || falharam != faltam.Count))
            {
                _falhasSeguidas++;
                _pendente = true;
                // The backoff grows by RetentarMs on each failed update in a row and is capped at
                // 30 s. Example: the third failure in a row waits 9 s. The message below
                // recomputes the same value in seconds.
                _mudouEm = DateTime.UtcNow.AddMilliseconds(
                    Math.Min(30000, RetentarMs * _falhasSeguidas));
                Diag.M($"MapaTiles: {falharam} tile(s) falharam; nova tentativa em {Math.Min(30, 3 * _falhasSeguidas)} s");
            }
            else
                _falhasSeguidas = 0;

            // Completo so quando todos os tiles da vista existem (ou sao conhecidos como
            // vazios) e nao ha nada para tentar de novo.
            bool completo = todos.All(t => _tiles.ContainsKey(t.Chave) || EstaVazio(t.Chave));
            // A view that has a retry pending never counts as complete, even if every tile is
            // present or known to be empty.
            VistaCompleta = completo && !_pendente;

            Limpeza(nivel.Id, bboxVista, completo);

            // Tiles do nivel atual completos: com conexao, comeca a trazer da rede o
            // entorno e o proximo nivel, para o pan e o zoom seguintes
            if (completo && falharam == 0 && Online)
                PreCarregar(doc, conjuntoGlobal, nivelIdx, bboxVista, usarWmts, pasta);

            try
            {
                // A full regeneration is needed only when new rasters were placed, because a new
                // raster shows no image until it is regenerated. Otherwise a screen update is
                // enough.
                if (Colocados > antes)
                    VistaHelper.RegenSemVista(ed);
                else
                    ed.UpdateScreen();
            }
            catch { }
        }

        // -----------------------------------------------------------------
        // Colocacao em LOTE (paralelo).
        // -----------------------------------------------------------------

        // Baixa os tiles do servidor em paralelo (Paralelismo ao mesmo tempo) e os
        // coloca na tela CONFORME chegam, lote a lote.
        static async System.Threading.Tasks.Task<int> BaixarEColocarAsync(
            List<Tile> lista, string pasta, Editor ed)
        {
            var chegou = new System.Collections.Concurrent.ConcurrentQueue<Tile>();
            int falharam = 0;
            // At most Paralelismo downloads run at once. All the tasks are created up front and
            // wait on the semaphore.
            var sem = new System.Threading.SemaphoreSlim(Paralelismo);

            var tarefas = lista.Select(async t =>
            {
                await sem.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Status da resposta: separa um tile que o servidor nao tem de um
                    // erro de sessao ou de rede
                    var r = await Wmts.BaixarTileComStatusAsync(t.Url, TileTimeoutMs)
                        .ConfigureAwait(false);
                    if (r.Vazio)
                    {
                        // _vazios and _falhasTile are shared with the download tasks, which run on
                        // the thread pool, so every access goes through the lock on _vazios.
                        lock (_vazios) _vazios.Add(t.Chave);
                        return;
                    }
                    if (r.Bytes == null || r.Bytes.Length == 0)
                    {
                        lock (_vazios)
                        {
                            _falhasTile.TryGetValue(t.Chave, out int n);
                            _falhasTile[t.Chave] = ++n;
                            // A tile becomes permanently empty only after 3 failures where the
                            // server answered and the session was not refused. Timeouts and
                            // session errors keep counting as failures, so they are retried.
                            if (n >= 3 && r.Respondeu && !Wmts.SessaoRecusada)
                            {
                                _vazios.Add(t.Chave);
                                return;
                            }
                        }
                        Interlocked.Increment(ref falharam);
                        return;
                    }
                    string ext = Extensao(r.Bytes);
                    if (ext == ".jpg") Interlocked.Increment(ref BaixadosJpg);
                    else Interlocked.Increment(ref BaixadosPng);
                    // The file name hashes the URL together with the version. Both files are
                    // written first and only then placed in the CAD, because the raster reads the
                    // file at regeneration.
                    string arquivo = Path.Combine(pasta, ChaveV(t.Url) + ext);
                    try { File.WriteAllBytes(arquivo, r.Bytes); } catch { }
                    t.Arquivo = arquivo;
                    chegou.Enqueue(t);
                }
                finally { sem.Release(); }
            }).ToList();

            var todas = System.Threading.Tasks.Task.WhenAll(tarefas);
            bool feito;
            do
            {
                // The loop wakes every LoteMs or when everything ends. Tiles that have arrived are
                // placed on the UI thread in one transaction per batch, which limits the number of
                // regenerations.
                feito = await System.Threading.Tasks.Task.WhenAny(
                    todas, System.Threading.Tasks.Task.Delay(LoteMs)).ConfigureAwait(true) == todas;
                var lote = new List<Tile>();
                while (chegou.TryDequeue(out Tile t)) lote.Add(t);
                if (lote.Count > 0)
                {
                    Diag.M("MapaTiles: ColocarLote(baixados) " + lote.Count);
                    ColocarLote(lote.ToList());
                    Repintar(ed);
                }
            } while (!feito);

            return falharam;
        }

        // Com a vista resolvida, baixa em segundo plano para o cache em disco o entorno
        // da vista (no nivel atual) e o centro no nivel seguinte. Cancelada quando a
        // vista muda.
        static void PreCarregar(Document doc, TileMatrixSet conjunto, int nivelIdx,
            Bbox vista, bool usarWmts, string pasta)
        {
            _preCts?.Cancel();
            var cts = _preCts = new System.Threading.CancellationTokenSource();
            var ct = cts.Token;
            // The surrounding ring is the view widened by its own width and height on every side,
            // which makes it three times as large on each axis. The finer level covers only the
            // central half, from cx ± larg/4 to cy ± alt/4.
            double larg = vista.MaxX - vista.MinX, alt = vista.MaxY - vista.MinY;
            double cx = (vista.MinX + vista.MaxX) / 2, cy = (vista.MinY + vista.MaxY) / 2;
            var falta = new List<Tile>();

            // Entorno: largura e altura da vista em cada direcao
            var anel = new Bbox
            {
                MinX = vista.MinX - larg, MinY = vista.MinY - alt,
                MaxX = vista.MaxX + larg, MaxY = vista.MaxY + alt
            };
            if (_extCamada != null) anel = Intersecao(anel, _extCamada);
            if (anel != null)
                falta.AddRange(ListarTiles(doc, conjunto, conjunto.Niveis[nivelIdx], nivelIdx, anel, usarWmts));

            // Nivel seguinte (mais fino): so a metade central da vista
            if (nivelIdx + 1 < conjunto.Niveis.Count)
            {
                var bbox = new Bbox
                {
                    MinX = cx - larg / 4, MinY = cy - alt / 4,
                    MaxX = cx + larg / 4, MaxY = cy + alt / 4
                };
                if (_extCamada != null) bbox = Intersecao(bbox, _extCamada);
                if (bbox != null)
                    falta.AddRange(ListarTiles(doc, conjunto, conjunto.Niveis[nivelIdx + 1], nivelIdx + 1, bbox, usarWmts));
            }

            // So o que nao esta na tela nem no disco, do centro para fora.
            falta = falta.Where(t => !_tiles.ContainsKey(t.Chave) && NoDisco(pasta, t.Url) == null)
                .OrderBy(t => Math.Abs((t.Mundo.MinX + t.Mundo.MaxX) / 2 - cx)
                    + Math.Abs((t.Mundo.MinY + t.Mundo.MaxY) / 2 - cy))
                .Take(PreCargaMax).ToList();
            if (falta.Count == 0)
                return;

            // Wmts is captured before Task.Run, so the background task keeps the client from this
            // moment.
            var wmts = Wmts;
            System.Threading.Tasks.Task.Run(async () =>
            {
                int baixados = 0;
                var sem = new System.Threading.SemaphoreSlim(PreCargaParalelo);
                await System.Threading.Tasks.Task.WhenAll(falta.Select(async t =>
                {
                    try
                    {
                        // WaitAsync with the token throws when the preload is cancelled. The outer
                        // catch absorbs that exception and any download or write error, so the
                        // preload never reports failures.
                        await sem.WaitAsync(ct).ConfigureAwait(false);
                        try
                        {
                            if (ct.IsCancellationRequested) return;
                            var r = await wmts.BaixarTileComStatusAsync(t.Url, TileTimeoutMs).ConfigureAwait(false);
                            // Empty responses are not recorded as empty or failed tiles. The
                            // preload only fills the disk cache.
                            if (r.Bytes == null || r.Bytes.Length == 0) return;
                            string arquivo = Path.Combine(pasta, ChaveV(t.Url) + Extensao(r.Bytes));
                            File.WriteAllBytes(arquivo, r.Bytes);
                            Interlocked.Increment(ref baixados);
                            Interlocked.Increment(ref PreCarregados);
                        }
                        finally { sem.Release(); }
                    }
                    catch { }
                })).ConfigureAwait(false);
                Diag.M("MapaTiles: pré-carga " + baixados + " de " + falta.Count + " tiles"
                    + (ct.IsCancellationRequested ? " (parou: a vista mudou)" : ""));
            });
        }

        // Regenera a tela, ignorando falhas
        static void Repintar(Editor ed)
        {
            try { VistaHelper.RegenSemVista(ed); }
            catch { }
        }

        static bool EstaVazio(string chave)
        {
            lock (_vazios) return _vazios.Contains(chave);
        }

        // Todos os tiles de um nivel que cobrem a caixa visivel
        static List<Tile> ListarTiles(Document doc, TileMatrixSet conjunto, TileMatrix nivel,
            int nivelIdx, Bbox bbox, bool usarWmts)
        {
            var lista = new List<Tile>();
            if (!Faixa(nivel, bbox, out int col0, out int col1, out int row0, out int row1))
                return lista;

            // Tamanho do tile no mundo (escala x resolucao padrao OGC)
            double resM = nivel.ScaleDenominator * 0.00028;
            double tw = resM * nivel.TileWidth;
            double th = resM * nivel.TileHeight;

            for (int row = row0; row <= row1; row++)
                for (int col = col0; col <= col1; col++)
                {
                    string chave = nivel.Id + ":" + col + ":" + row;
                    if (EstaVazio(chave))
                        continue;
                    double minX = nivel.TopLeftX + col * tw;
                    double maxY = nivel.TopLeftY - row * th;
                    lista.Add(new Tile
                    {
                        Doc = doc,
                        Chave = chave,
                        NivelId = nivel.Id,
                        NivelIdx = nivelIdx,
                        Col = col,
                        Row = row,
                        Mundo = new Bbox { MinX = minX, MinY = maxY - th, MaxX = minX + tw, MaxY = maxY },
                        Url = usarWmts
                            ? Wmts.UrlTile(_ds.Alternate, conjunto, nivel, row, col)
                            : Wmts.UrlTileWms(_ds.Alternate, conjunto, nivel, row, col)
                    });
                }
            return lista;
        }

        // Faixa de linhas e colunas de um nivel que cobre a caixa visivel (mesmo calculo do ListarTiles)
        static bool Faixa(TileMatrix nivel, Bbox bbox, out int col0, out int col1, out int row0, out int row1)
        {
            col0 = col1 = row0 = row1 = 0;
            double resM = nivel.ScaleDenominator * 0.00028;
            double tw = resM * nivel.TileWidth;
            // Tile size in world units uses the OGC standard pixel of 0.28 mm: resolution =
            // ScaleDenominator × 0.00028. Example: a scale of 1:2000 gives 0.56 units per pixel,
            // so a 256 px tile spans 143.36 units.
            double th = resM * nivel.TileHeight;
            if (tw <= 0 || th <= 0 || bbox == null)
                return false;

            // Columns are clamped to 0..MatrixWidth-1 and rows to 0..MatrixHeight-1. A box partly
            // outside the matrix still lists only real tiles, and a box fully outside makes col1 <
            // col0 or row1 < row0, so the result is false.
            col0 = Math.Max(0, (int)Math.Floor((bbox.MinX - nivel.TopLeftX) / tw));
            col1 = Math.Min(nivel.MatrixWidth - 1, (int)Math.Floor((bbox.MaxX - nivel.TopLeftX) / tw));
            // Rows grow downward from TopLeftY, so the top of the box (MaxY) gives the first row
            // and MinY gives the last.
            row0 = Math.Max(0, (int)Math.Floor((nivel.TopLeftY - bbox.MaxY) / th));
            row1 = Math.Min(nivel.MatrixHeight - 1, (int)Math.Floor((nivel.TopLeftY - bbox.MinY) / th));
            return col1 >= col0 && row1 >= row0;
        }

        // Total de tiles de um nivel para a caixa (mesma conta do ListarTiles)
        static long ContarTiles(TileMatrix nivel, Bbox bbox)
        {
            if (!Faixa(nivel, bbox, out int col0, out int col1, out int row0, out int row1))
                return 0;
            // The count is taken in long so that a large box at a fine level cannot overflow int.
            // Example: columns 10..19 and rows 5..7 give 10 × 3 = 30 tiles.
            return (long)(col1 - col0 + 1) * (row1 - row0 + 1);
        }

        static Bbox Intersecao(Bbox a, Bbox b)
        {
            var r = new Bbox
            {
                MinX = Math.Max(a.MinX, b.MinX),
                MinY = Math.Max(a.MinY, b.MinY),
                MaxX = Math.Min(a.MaxX, b.MaxX),
                MaxY = Math.Min(a.MaxY, b.MaxY)
            };
            // Returns null when the intersection is empty or has zero width or height. Callers
            // treat null as having no area.
            return r.MaxX <= r.MinX || r.MaxY <= r.MinY ? null : r;
        }

        // Apaga os tiles que nao servem mais: os que ficaram fora da vista ampliada em
        // 50%, e os de outro nivel sob a vista quando o nivel atual ja a cobre.
        // Apaga no maximo um lote pequeno por vez; o resto fica para o proximo idle.
        static void Limpeza(string nivelAtual, Bbox vista, bool atualCobre)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            var apagar = new List<Tile>();
            foreach (Tile t in _tiles.Values.Where(t => t.Doc == doc).ToList())
            {
                // Tiles are kept while they touch the view enlarged by 50%, which avoids deleting
                // and downloading again on a small pan.
                if (!Intersecta(t.Mundo, Expandir(vista, 1.5)))
                {
                    apagar.Add(t);
                }
                else if (atualCobre && t.NivelId != nivelAtual && Intersecta(t.Mundo, vista))
                {
                    // Nivel antigo por baixo do nivel atual ja entregue
                    apagar.Add(t);
                }
            }
            if (apagar.Count == 0)
                return;

            const int LoteLimpeza = 10;
            // At most 10 tiles are deleted per pass. The rest are left for the next idle, and
            // _pendente forces that pass.
            if (apagar.Count > LoteLimpeza)
            {
                apagar = apagar.Take(LoteLimpeza).ToList();
                _pendente = true; _mudouEm = DateTime.UtcNow;     // retoma no proximo idle
            }
            Diag.M("Limpeza: remover " + apagar.Count);
            // The graphics flush is turned back on only if the transaction fails.
            try { doc.TransactionManager.EnableGraphicsFlush(false); } catch { }
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    DBDictionary dict = AbrirDicionario(tr, doc.Database, false);
                    int i = 0;
                    foreach (Tile t in apagar)
                    {
                        Diag.M("Limpeza: tile " + (++i) + "/" + apagar.Count);
                        ApagarNaTransacao(tr, dict, t);
                    }
                    Diag.M("Limpeza: Commit...");
                    tr.Commit();
                    Diag.M("Limpeza: Commit ok");
                }
            }
            catch
            {
                try { doc.TransactionManager.EnableGraphicsFlush(true); } catch { }
                // On failure the tiles stay in _tiles so they are tried again in a later cleanup.
                return;                                  // CAD ocupado: tenta na proxima
            }
            foreach (Tile t in apagar)
                _tiles.Remove(t.Chave);
        }

        // -----------------------------------------------------------------
        // Funcoes de CAD.
        //
        // Coloca o lote em UMA transacao, na camada do mapa de fundo.
        // A imagem do CAD guarda o CAMINHO do arquivo (lido depois na regeneracao),
        // por isso cada tile tem o seu proprio arquivo no cache.
        // -----------------------------------------------------------------
        static void ColocarLote(List<Tile> lote)
        {
            if (lote == null || lote.Count == 0)
                return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc != _doc)
                return;

            Database db = doc.Database;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    EntityFactory.GarantirCamada(tr, db, _camadaCad);
                    DBDictionary dict = AbrirDicionario(tr, db, true);
                    var mod = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    var colocados = new ObjectIdCollection();

                    foreach (Tile t in lote)
                    {
                        // A tile that already has an entry in _tiles only replaces the record in
                        // memory, so no second raster is created.
                        if (t.Colocado || _tiles.ContainsKey(t.Chave))
                        {
                            // ja esta no CAD; so reforca o registro na memoria
                            _tiles[t.Chave] = t;
                            continue;
                        }
                        try
                        {
                            // The image definition name comes from the level:col:row key with ':'
                            // replaced, because each tile needs its own definition pointing to its
                            // own file.
                            string nomeDef = "GMTILE_" + t.Chave.Replace(':', '_');
                            ObjectId defId;
                            RasterImageDef def = RasterHelper.ObterDef(tr, dict, nomeDef, t.Arquivo, out defId);

                            // Three corners in world coordinates (lower-left, lower-right,
                            // upper-left) are converted to the drawing. The raster takes origin, U
                            // and V from them, which also follows any rotation or scale of the
                            // georeference.
                            var p0e = _georef.MundoParaDesenho(t.Mundo.MinX, t.Mundo.MinY, 0);
                            var p1e = _georef.MundoParaDesenho(t.Mundo.MaxX, t.Mundo.MinY, 0);
                            var p2e = _georef.MundoParaDesenho(t.Mundo.MinX, t.Mundo.MaxY, 0);
                            var p0 = new Point3d(p0e.Item1, p0e.Item2, 0);
                            var p1 = new Point3d(p1e.Item1, p1e.Item2, 0);
                            var p2 = new Point3d(p2e.Item1, p2e.Item2, 0);
                            var ori = new CoordinateSystem3d(
                                p0, p1 - p0, p2 - p0);

                            var ri = new RasterImage { Layer = _camadaCad };
                            ri.SetDatabaseDefaults();
                            ri.ImageDefId = defId;
                            ri.Orientation = ori;
                            ri.ShowImage = true;
                            // Transparent lets PNG tiles with transparent areas show what lies
                            // underneath.
                            ri.DisplayOptions = ImageDisplayOptions.Show
                                | ImageDisplayOptions.Transparent;

                            mod.AppendEntity(ri);
                            tr.AddNewlyCreatedDBObject(ri, true);
                            RasterHelper.Associar(ri, def);              // conecta a def
                            colocados.Add(ri.ObjectId);

                            t.ImagemId = ri.ObjectId;
                            t.DefId = defId;
                            t.NomeDef = nomeDef;
                            t.Colocado = true;
                            _tiles[t.Chave] = t;
                            Colocados++;
                        }
                        catch (Exception ex)
                        {
                            Falhas++;
                            UltimaFalha = ex.Message;
                        }
                    }

                    // Os tiles do lote vao para o topo da ordem de desenho
                    try
                    {
                        if (colocados.Count > 0)
                            ((DrawOrderTable)tr.GetObject(mod.DrawOrderTableId, OpenMode.ForWrite))
                                .MoveToTop(colocados);
                    }
                    catch { }
                    tr.Commit();
                }
            }
            catch (Teigha.Runtime.Exception ex)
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

        // Versao de um tile so.
        static void ColocarTile(Tile t)
        {
            if (t.Colocado || _tiles.ContainsKey(t.Chave))
            {
                _tiles[t.Chave] = t;
                return;
            }
            Document doc = t.Doc;
            Database db = doc.Database;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    EntityFactory.GarantirCamada(tr, db, _camadaCad);
                    DBDictionary dict = AbrirDicionario(tr, db, true);
                    string nomeDef = "GMTILE_" + t.Chave.Replace(':', '_');
                    ObjectId defId;
                    RasterImageDef def = RasterHelper.ObterDef(tr, dict, nomeDef, t.Arquivo, out defId);

                    var p0e = _georef.MundoParaDesenho(t.Mundo.MinX, t.Mundo.MinY, 0);
                    var p1e = _georef.MundoParaDesenho(t.Mundo.MaxX, t.Mundo.MinY, 0);
                    var p2e = _georef.MundoParaDesenho(t.Mundo.MinX, t.Mundo.MaxY, 0);
                    var p0 = new Point3d(p0e.Item1, p0e.Item2, 0);
                    var p1 = new Point3d(p1e.Item1, p1e.Item2, 0);
                    var p2 = new Point3d(p2e.Item1, p2e.Item2, 0);
                    var ori = new CoordinateSystem3d(
                        p0, p1 - p0, p2 - p0);

                    var ri = new RasterImage { Layer = _camadaCad };
                    ri.SetDatabaseDefaults();
                    ri.ImageDefId = defId;
                    ri.Orientation = ori;
                    ri.ShowImage = true;
                    ri.DisplayOptions = ImageDisplayOptions.Show
                        | ImageDisplayOptions.Transparent;

                    var mod = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    mod.AppendEntity(ri);
                    tr.AddNewlyCreatedDBObject(ri, true);
                    RasterHelper.Associar(ri, def);              // conecta a def

                    try
                    {
                        var dot = (DrawOrderTable)tr.GetObject(mod.DrawOrderTableId, OpenMode.ForWrite);
                        var ids = new ObjectIdCollection();
                        ids.Add(ri.ObjectId);
                        dot.MoveToTop(ids);
                    }
                    catch { }

                    t.ImagemId = ri.ObjectId;
                    t.DefId = defId;
                    t.NomeDef = nomeDef;
                    t.Colocado = true;
                    tr.Commit();
                }
                _tiles[t.Chave] = t;
                Colocados++;
            }
            catch (Teigha.Runtime.Exception ex)
            {
                // CAD ocupado: fica pendente e tenta na proxima oportunidade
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

        static DBDictionary AbrirDicionario(Transaction tr, Database db, bool criar)
        {
            ObjectId dictId = RasterImageDef.GetImageDictionary(db);
            // When criar is false and the drawing has no image dictionary, the method returns
            // null. Callers that only delete tiles pass that null along.
            if (dictId.IsNull)
            {
                if (!criar)
                    return null;
                dictId = RasterImageDef.CreateImageDictionary(db);
            }
            return (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
        }

        static void ApagarNaTransacao(Transaction tr, DBDictionary dict, Tile t)
        {
            try
            {
                // Each part is wrapped in its own try, so an entity that was already erased or
                // failed does not stop the definition from being released.
                if (!t.ImagemId.IsNull && !t.ImagemId.IsErased)
                    ((Entity)tr.GetObject(t.ImagemId, OpenMode.ForWrite)).Erase();
            }
            catch { }
            try
            {
                if (!t.DefId.IsNull && !t.DefId.IsErased)
                {
                    var def = (RasterImageDef)tr.GetObject(t.DefId, OpenMode.ForWrite);
                    // def.Unload ja desfaz a ligacao imagem-def
                    Diag.M("  def.Unload");
                    // Unload with true releases the image from memory. The definition itself is
                    // not erased from the dictionary.
                    def.Unload(true);
                    Diag.M("  def.Unload ok");
                }
            }
            catch { }
            t.Colocado = false;
        }

        // Primeiro nivel (do mais grosso ao mais fino) cuja resolucao ja e igual ou
        // menor que a alvo; se nenhum chega la, o mais fino.
        static TileMatrix EscolherNivel(TileMatrixSet conjunto, double alvo, out int idx)
        {
            idx = 0;
            TileMatrix melhor = conjunto.Niveis[0];
            for (int i = 0; i < conjunto.Niveis.Count; i++)
            {
                melhor = conjunto.Niveis[i];
                idx = i;
                // The levels are assumed to run from coarse to fine. The loop breaks at the first
                // level whose resolution is no coarser than the target. When none qualifies, the
                // loop ends on the last level, the finest one.
                if (melhor.ScaleDenominator * 0.00028 <= alvo)
                    break;
            }
            return melhor;
        }

        /// <summary>
        /// Envelope em coordenadas de mundo da vista atual, ampliada pelo fator
        /// de folga.
        /// </summary>
        static Bbox VistaParaMundo(VistaLida vista, GeorefTransform georef, double folga)
        {
            double meiaW = vista.Width * folga / 2.0;
            double meiaH = vista.Height * folga / 2.0;
            var cantos = new[]
            {
                georef.DesenhoParaMundo(vista.CenterPoint.X - meiaW, vista.CenterPoint.Y - meiaH, 0),
                georef.DesenhoParaMundo(vista.CenterPoint.X + meiaW, vista.CenterPoint.Y - meiaH, 0),
                georef.DesenhoParaMundo(vista.CenterPoint.X + meiaW, vista.CenterPoint.Y + meiaH, 0),
                georef.DesenhoParaMundo(vista.CenterPoint.X - meiaW, vista.CenterPoint.Y + meiaH, 0)
            };

            var b = new Bbox
            {
                MinX = cantos.Min(c => c.Item1),
                MinY = cantos.Min(c => c.Item2),
                MaxX = cantos.Max(c => c.Item1),
                MaxY = cantos.Max(c => c.Item2)
            };
            // The envelope takes the four corners so that it covers a rotated view. A degenerate
            // view returns null.
            return b.MaxX <= b.MinX || b.MaxY <= b.MinY ? null : b;
        }

        static double TelaLarguraPx()
        {
            // Largura da tela em pixels (SCREENSIZE); 1600 px quando nao da para ler
            try
            {
                var sc = (Point2d)Application.GetSystemVariable("SCREENSIZE");
                // Values of 100 px or less are treated as invalid, and 1600 px is used instead.
                if (sc.X > 100)
                    return sc.X;
            }
            catch { }
            return 1600.0;
        }


        // Enquadra a vista na extensao da camada.
        static void Enquadrar(Bbox ext, GeorefTransform georef)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var a = georef.MundoParaDesenho(ext.MinX, ext.MinY, 0);
            var b = georef.MundoParaDesenho(ext.MaxX, ext.MaxY, 0);
            double minx = Math.Min(a.Item1, b.Item1), maxx = Math.Max(a.Item1, b.Item1);
            double miny = Math.Min(a.Item2, b.Item2), maxy = Math.Max(a.Item2, b.Item2);
            double w = maxx - minx, h = maxy - miny;
            if (w <= 0 || h <= 0) return;

            using (var vtr = VistaHelper.Nova())
            {
                vtr.CenterPoint = new Point2d((minx + maxx) / 2, (miny + maxy) / 2);
                // A 6% margin is kept around the layer's extent.
                vtr.Width = w * 1.06;
                vtr.Height = h * 1.06;            // folga de 6%
                VistaHelper.Aplicar(ed, vtr);
            }
        }

        static bool Intersecta(Bbox a, Bbox b)
        {
            // Strict comparisons mean boxes that only share an edge do not count as intersecting.
            return a.MinX < b.MaxX && a.MaxX > b.MinX && a.MinY < b.MaxY && a.MaxY > b.MinY;
        }

        static Bbox Expandir(Bbox b, double fator)
        {
            double cx = (b.MinX + b.MaxX) / 2, cy = (b.MinY + b.MaxY) / 2;
            double meioX = (b.MaxX - b.MinX) * fator / 2, meioY = (b.MaxY - b.MinY) * fator / 2;
            return new Bbox
            {
                MinX = cx - meioX, MinY = cy - meioY,
                MaxX = cx + meioX, MaxY = cy + meioY
            };
        }

        // Teto do cache de tiles em disco: 5 GB
        const long CacheMaxBytes = 5L * 1024 * 1024 * 1024;
        public static int PreCarregados;

        static string PastaTiles()
        {
            string pasta = Path.Combine(PluginApp.Cache.Raiz,
                PluginApp.MunicipioAtual ?? "geopdg", "tiles");
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        /// <summary>
        /// MD5 is used here only to turn the URL into a fixed-length file name, with 32 hexadecimal
        /// characters.
        /// </summary>
        static string Chave(string url)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(url)))
                    .Replace("-", "").ToLowerInvariant();
        }

        static string NoDisco(string pasta, string url)
        {
            string basePath = Path.Combine(pasta, ChaveV(url));
            // The .jpg file is checked first. If both files exist for the same key, the jpg is the
            // one used.
            if (File.Exists(basePath + ".jpg")) return basePath + ".jpg";
            if (File.Exists(basePath + ".png")) return basePath + ".png";
            return null;
        }

        // Mesmo URL com outra versao gera outro arquivo no cache.
        static string ChaveV(string url) => Chave(_versao == null ? url : url + "#" + _versao);

        // Tile do disco ou, se nao estiver la, do pacote .gm (gravado no disco).
        static string NoDiscoOuPacote(string pasta, Tile t)
        {
            string d = NoDisco(pasta, t.Url);
            if (d != null || _offline == null) return d;
            byte[] bytes;
            try { bytes = _offline.LerTile(PacoteGm.ChaveTile(t.NivelId, t.Row, t.Col)); }
            catch { return null; }
            if (bytes == null || bytes.Length == 0) return null;
            // A tile read from the package is written to the tile folder, because the raster needs
            // a file path. Later reads find it through NoDisco.
            string arquivo = Path.Combine(pasta, ChaveV(t.Url) + Extensao(bytes));
            try { File.WriteAllBytes(arquivo, bytes); } catch { return null; }
            return arquivo;
        }

        /// <summary>
        /// Only the JPEG signature FF D8 is detected. Any other content is saved as .png.
        /// </summary>
        static string Extensao(byte[] b)
            => b.Length > 2 && b[0] == 0xFF && b[1] == 0xD8 ? ".jpg" : ".png";

        public static bool OfflineDesatualizada { get; private set; }
        public static Bbox ExtensaoAtual => _extCamada;

        // Forca o uso do pacote offline mesmo com conexao.
        public static bool ForcarOffline;

        class Tile
        {
            public Document Doc;
            public string Chave;
            public string NivelId;
            public int NivelIdx;
            public int Col;
            public int Row;
            public Bbox Mundo;
            public string Url;
            public string Arquivo;
            public ObjectId ImagemId;
            public ObjectId DefId;
            public string NomeDef;
            public bool Colocado;
        }
    }
}
