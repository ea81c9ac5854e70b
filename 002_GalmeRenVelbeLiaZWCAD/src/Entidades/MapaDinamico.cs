using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using BCAD = Bricscad.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Mapa renderizado dinamicamente enquanto o usuario faz pan/zoom.
/// O que o auto-map faz aqui e, resumido: no Idle, se a vista acompanhou
/// para e se a imagem em cena nao cobre a tela, monta um fetch e troca
/// a imagem do RasterImage numa transacao curta.
/// Bricscad nao tem evento de fim de comando, por isso uma transacao curta
/// por tick em vez de uma longa.
/// </summary>
public static class MapaDinamico
{
    private static readonly List<CamadaDinamica> _camadas = new();
    private static bool _ligado;
    private static bool _ocupado;
    private static Point2d _ultimoCentro;
    private static double _ultimaLargura;

    private const int EsperaMs = 150; // vista precisa ficar quieta esse tanto antes no fetch
    private static DateTime _mudouEm;
    private static bool _pendente;
    private static System.Windows.Forms.Timer? _relogio;

    /// <summary>Estatistica do Idle (diagnostico).</summary>
    public static int Disparos, Redesenhos, Falhas;
    public static string? UltimaFalha;

    public static bool Ativo => _ligado && _camadas.Count > 0;
    public static int Quantidade => _camadas.Count;

    // ---------- adicionar / remover ----------

    public static async Task AdicionarAsync(DatasetGeoNode ds, GeorefTransform georef, int epsg, FonteMapa fonte)
    {
        var extensao = PluginApp.Capabilities?.Extensao(ds.Alternate, epsg);

        var camada = new CamadaDinamica
        {
            Doc = BCAD.DocumentManager.MdiActiveDocument,
            Alternate = ds.Alternate,
            Titulo = ds.Titulo,
            NomeCamada = "GEOM_WMS_" + GeoJsonFactory.NomeCurto(ds.Alternate),
            Fonte = fonte,
            Epsg = epsg,
            ExtensaoTotal = extensao
        };

        if (fonte == FonteMapa.Wmts)
        {
            bool disponivel = false;
            try
            {
                // The client is created once and shared. Any failure while loading capabilities is
                // treated as the layer not being offered over WMTS.
                PluginApp.Wmts ??= new WmtsClient(PluginApp.Auth);
                await PluginApp.Wmts.CarregarAsync().ConfigureAwait(true);
                disponivel = PluginApp.Wmts.TemCamada(ds.Alternate);
            }
            catch { disponivel = false; }

            if (!disponivel)
            {
                // The layer falls back to WMS, and every later redraw of it fetches single WMS
                // images.
                camada.Fonte = FonteMapa.Wms;
                BCAD.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(
                    "\n  (WMTS indisponível para esta camada no servidor — usando WMS)");
            }
        }

        // re-add do mesmo dataset (troca de EPSG, ou tentativa de corrigir
        // um erro) nao pode deixar a imagem antiga parada por baixo: derruba
        // as camadas na memoria e apaga as imagens antigas antes de criar a nova.
        RemoverExistente(ds.Alternate);

        _camadas.Add(camada);
        // Framing comes before the first redraw, so the initial image is fetched for the final
        // view.
        if (extensao != null) EnquadrarSeNecessario(extensao, georef);
        await RedesenharAsync(camada, georef).ConfigureAwait(true);
        Ligar();
    }

    public static async Task AdicionarLocalAsync(string caminhoGm, string titulo, GeorefTransform georef)
    {
        var pacote = PacoteGm.Abrir(caminhoGm);
        // Local packages are keyed by lower-cased file name, so opening the same file again
        // replaces its previous layer.
        string alt = "gm:" + Path.GetFileName(caminhoGm).ToLowerInvariant();
        RemoverExistente(alt);

        var camada = new CamadaDinamica
        {
            Doc = BCAD.DocumentManager.MdiActiveDocument,
            Alternate = alt,
            Titulo = titulo,
            NomeCamada = "GEOM_WMS_ORTOFOTO",
            Fonte = FonteMapa.Local,
            Epsg = pacote.Epsg,
            ExtensaoTotal = pacote.Area,
            Pacote = pacote
        };
        _camadas.Add(camada);
        // usa Area, a area inteira coberta pelo pacote.
        EnquadrarSeNecessario(pacote.Area, georef);
        await RedesenharAsync(camada, georef).ConfigureAwait(true);
        Ligar();
    }

    /// <summary>Enquadra a vista na extensao do mapa se a tela ainda nao
    /// alcancar essa area. Chamado uma vez por add, antes do redesenho inicial,
    /// pra evitar um segundo fetch logo em seguida via Idle.</summary>
    private static void EnquadrarSeNecessario(Bbox extensao, GeorefTransform georef)
    {
        var ed = BCAD.DocumentManager.MdiActiveDocument.Editor;
        var vista = VistaLida.De(ed);

        var (minDx, minDy, _) = georef.MundoParaDesenho(extensao.MinX, extensao.MinY);
        var (maxDx, maxDy, _) = georef.MundoParaDesenho(extensao.MaxX, extensao.MaxY);

        double wantMinX = Math.Min(minDx, maxDx), wantMinY = Math.Min(minDy, maxDy);
        double wantMaxX = Math.Max(minDx, maxDx), wantMaxY = Math.Max(minDy, maxDy);

        double halfW = vista.Width / 2, halfH = vista.Height / 2;

        // a tela ja alcanca o bbox? nao mexe na vista.
        if (vista.CenterPoint.X + halfW > wantMinX && vista.CenterPoint.X - halfW < wantMaxX &&
            vista.CenterPoint.Y + halfH > wantMinY && vista.CenterPoint.Y - halfH < wantMaxY)
            return;

        using var novo = VistaHelper.Nova();
        double w = Math.Abs(wantMaxX - wantMinX), h = Math.Abs(wantMaxY - wantMinY);
        // A point-like or flat extent cannot be framed, so the view stays as it is.
        if (w <= 0 || h <= 0) return;
        novo.CenterPoint = new Point2d((wantMinX + wantMaxX) / 2, (wantMinY + wantMaxY) / 2);
        // 5% of margin around the extent, so its edges are not flush with the window.
        novo.Width = w * 1.05;
        novo.Height = h * 1.05;
        VistaHelper.Aplicar(ed, novo);
    }

    // ---------- Idle ----------

    public static void Ligar()
    {
        // Calling Ligar again is harmless. The handler is subscribed only once, and the timer is
        // created once and restarted.
        if (_ligado) return;
        _ligado = true;
        BCAD.Idle += AoIdle;
        // Frames intermediarios do comando PAN do Bricscad nao disparam Idle
        // nem pulam para IsQuiescent — so o frame final, apos soltar o mouse,
        // e que declara o estado ocioso de verdade (e quase sempre com a vista
        // ja alterada). Um relogio complementa o Idle.
        if (_relogio == null)
        {
            // At 120ms, the timer ticks faster than EsperaMs, so a stopped view is noticed within
            // about one interval of the wait ending.
            _relogio = new System.Windows.Forms.Timer { Interval = 120 };
            _relogio.Tick += AoIdle;
        }
        _relogio.Start();
    }

    /// <summary>Desliga o detector de pan sem descarregar as imagens ja
    /// montadas.</summary>
    public static void Desligar()
    {
        if (!_ligado) return;
        _ligado = false;
        BCAD.Idle -= AoIdle;
        _relogio?.Stop();
    }

    /// <summary>Desliga e apaga as imagens de todas as camadas do documento
    /// atual, liberando os pacotes locais.</summary>
    public static void Limpar()
    {
        Desligar();
        var doc = BCAD.DocumentManager.MdiActiveDocument;
        // With no active document there is nothing to erase, and every layer is dropped from
        // memory.
        if (doc == null) { _camadas.Clear(); return; }

        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            // Only the active document's layers are erased and released. Layers of other documents
            // stay in the list.
            foreach (var v in _camadas.Where(c => c.Doc == doc))
            {
                try
                {
                    if (!v.ImagemId.IsNull && !v.ImagemId.IsErased)
                        ((Entity)tr.GetObject(v.ImagemId, OpenMode.ForWrite)).Erase();
                }
                catch { }
            }
            tr.Commit();
        }

        foreach (var v in _camadas.Where(c => c.Doc == doc))
        {
            try { v.Pacote?.Dispose(); } catch { }
        }
        _camadas.RemoveAll(c => c.Doc == doc);
        VistaHelper.Regen(doc.Editor);
    }

    /// <summary>Derruba o que existia daquele dataset (na memoria e no desenho)
    /// antes de uma re-adicao — EPSG trocado, corrigindo um erro, etc.</summary>
    private static void RemoverExistente(string alternate)
    {
        var doc = BCAD.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        var velhas = _camadas.Where(c => c.Doc == doc
            && string.Equals(c.Alternate, alternate, StringComparison.OrdinalIgnoreCase)).ToList();
        if (velhas.Count == 0) return;

        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (var v in velhas)
            {
                try
                {
                    if (!v.ImagemId.IsNull && !v.ImagemId.IsErased)
                        ((Entity)tr.GetObject(v.ImagemId, OpenMode.ForWrite)).Erase();
                }
                catch { }

                try
                {
                    // The definition is unloaded before it is erased, so the file stays free for
                    // ApagarAntigos to delete.
                    if (!v.DefId.IsNull && !v.DefId.IsErased)
                    {
                        var def = (RasterImageDef)tr.GetObject(v.DefId, OpenMode.ForWrite);
                        def.Unload(true);
                        def.Erase();
                    }
                }
                catch { }

                try { v.Pacote?.Dispose(); } catch { }
                // Removing items from _camadas here is allowed because the loop runs over the
                // copied velhas list.
                _camadas.Remove(v);
            }
            tr.Commit();
        }
    }

    private static async void AoIdle(object? sender, EventArgs e)
    {
        if (!_ligado || _ocupado || _camadas.Count == 0) return;
        Disparos++;

        var doc = BCAD.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        VistaLida vista;
        try { vista = VistaLida.De(doc.Editor); }
        catch { return; }

        var centro = new Point2d(vista.CenterPoint.X, vista.CenterPoint.Y);
        // The view counts as moved when there is no previous width, when the width changed by more
        // than 2%, or when the center moved more than 2% of the previous width. With a width of
        // 500 units, a 10-unit pan still counts as still.
        bool mudou = _ultimaLargura <= 0
            || Math.Abs(vista.Width - _ultimaLargura) / _ultimaLargura > 0.02
            || centro.GetDistanceTo(_ultimoCentro) > _ultimaLargura * 0.02;

        // Each change only records the new view and restarts the clock. The fetch happens on a
        // later tick, once the view has stayed within the 2% tolerance for EsperaMs.
        if (mudou)
        {
            // a vista esta se mexendo — nada de fetch ainda; avisa que ha
            // um pendente assim que parar por EsperaMs.
            _ultimoCentro = centro;
            _ultimaLargura = vista.Width;
            _mudouEm = DateTime.UtcNow;
            _pendente = true;
            return;
        }

        // A still view with nothing pending means the current image already matches it, so no
        // fetch is made.
        if (!_pendente) return;
        if ((DateTime.UtcNow - _mudouEm).TotalMilliseconds < EsperaMs) return;

        _pendente = false;
        // The handler is async void and both Idle and the timer call it, so _ocupado keeps a
        // second tick from starting a redraw while an awaited fetch is still running.
        _ocupado = true;

        // se o CAD estiver ocupado (ex.: comando do usuario em andamento),
        // revive _pendente pra um tick proximo pegar a atualizacao.
        bool tentarDeNovo = false;
        try
        {
            // When no georeference is stored in the drawing, a default transform is used so
            // redraws still happen.
            var georef = XDataHelper.LerGeoref() ?? new GeorefTransform();
            // The list is copied because a redraw awaits, and Limpar or RemoverExistente can
            // change _camadas in the meantime.
            foreach (var v in _camadas.Where(c => c.Doc == doc).ToList())
            {
                try { await RedesenharAsync(v, georef).ConfigureAwait(true); }
                catch (Teigha.Runtime.Exception ex)
                {
                    tentarDeNovo = true;
                    Falhas++;
                    UltimaFalha = "CAD ocupado: " + ex.Message;
                }
            }
        }
        catch (System.Exception ex) { doc.Editor.WriteMessage($"\nGeoMunicípios (mapa dinâmico): {ex.Message}\n"); }
        finally
        {
            _ocupado = false;
            // A Teigha exception means the CAD refused the write, so the refresh is re-armed with
            // a fresh timestamp and the next quiet period after EsperaMs retries it instead of
            // dropping it.
            if (tentarDeNovo) { _pendente = true; _mudouEm = DateTime.UtcNow; }
        }
    }

    // ---------- redesenho ----------

    private static async Task RedesenharAsync(CamadaDinamica camada, GeorefTransform georef)
    {
        var doc = BCAD.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        var vista = VistaLida.De(ed);

        // bbox do envelope visivel + 8% pra ser margem contra um pan deixar
        // um buraco preto antes do proximo fetch.
        double hw = vista.Width * 1.08 / 2, hh = vista.Height * 1.08 / 2;
        // All four corners are transformed and their min/max taken, so the bbox still encloses the
        // view when the transform rotates it.
        var cantos = new[]
        {
            georef.DesenhoParaMundo(vista.CenterPoint.X - hw, vista.CenterPoint.Y - hh),
            georef.DesenhoParaMundo(vista.CenterPoint.X + hw, vista.CenterPoint.Y - hh),
            georef.DesenhoParaMundo(vista.CenterPoint.X + hw, vista.CenterPoint.Y + hh),
            georef.DesenhoParaMundo(vista.CenterPoint.X - hw, vista.CenterPoint.Y + hh)
        };
        var bbox = new Bbox
        {
            MinX = cantos.Min(c => c.Item1), MinY = cantos.Min(c => c.Item2),
            MaxX = cantos.Max(c => c.Item1), MaxY = cantos.Max(c => c.Item2)
        };
        // A degenerate view gives an empty or inverted bbox, and the redraw is skipped instead of
        // asking for a zero-sized image.
        if (bbox.MaxX - bbox.MinX <= 0 || bbox.MaxY - bbox.MinY <= 0) return;
        // Views entirely outside the dataset's extent make no request. With no extent known, every
        // view is fetched.
        if (camada.ExtensaoTotal != null && !Intersecta(bbox, camada.ExtensaoTotal)) return;

        string pasta = Path.Combine(PluginApp.Cache.Raiz, PluginApp.MunicipioAtual ?? "geopdg", "dinamico");
        Directory.CreateDirectory(pasta);
        // Each redraw writes a new file name, with the per-layer mark and an increasing
        // generation. The image definition still loading the previous file therefore never has it
        // overwritten under it.
        string arquivo = Path.Combine(pasta,
            $"{GeoJsonFactory.NomeCurto(camada.Alternate)}_{camada.Marca}_{++camada.Geracao}" +
            (camada.Fonte == FonteMapa.Wmts ? ".jpg" : ".png"));

        // fetch fora do lock do documento (demorado, nao toca o CAD)
        string? nivelNovo = null;
        Bbox bboxImagem = bbox;
        try
        {
            if (camada.Fonte == FonteMapa.Wms)
            {
                var (w, h) = TamanhoEmPixels(bbox);
                string url = PluginApp.Catalogo.UrlWms(camada.Alternate, bbox, camada.Epsg, w, h);
                await PluginApp.Catalogo.BaixarWmsAsync(url, arquivo).ConfigureAwait(true);
            }
            else
            {
                // monta um bbox com o dobro do tamanho da tela, centrado nela;
                // a resolucao fica limitada a 4096px na largura desse bbox.
                double cx = (bbox.MinX + bbox.MaxX) / 2, cy = (bbox.MinY + bbox.MaxY) / 2;
                double cluW = (bbox.MaxX - bbox.MinX) * 2 / 2, cluH = (bbox.MaxY - bbox.MinY) * 2 / 2;
                var bboxCluster = new Bbox { MinX = cx - cluW, MinY = cy - cluH, MaxX = cx + cluW, MaxY = cy + cluH };
                int tela = TamanhoEmPixels(bbox).Largura;
                // The ground size per screen pixel and the size that fits the cluster into 4096px
                // are compared. The coarser one wins, so the mosaic width never exceeds about 4096
                // pixels.
                double gsd = (bbox.MaxX - bbox.MinX) / Math.Max(1, tela);
                double gsdCluster = (bboxCluster.MaxX - bboxCluster.MinX) / 4096d;
                double gsdMontagem = Math.Max(gsd, gsdCluster);

                var plano = camada.Fonte == FonteMapa.Local
                    ? camada.Pacote!.Planejar(bboxCluster, gsdMontagem, 320)
                    : PluginApp.Wmts!.Planejar(camada.Alternate, bboxCluster, camada.Epsg, gsdMontagem, 320);
                if (plano == null)
                {
                    Falhas++;
                    UltimaFalha = $"sem tile matrix para EPSG:{camada.Epsg}";
                    // Reported only for the first three failures, because the same missing matrix
                    // would repeat on every tick.
                    if (Falhas <= 3) ed.WriteMessage($"\nGeoMunicípios (mapa dinâmico): {UltimaFalha}\n");
                    return;
                }
                // A new mosaic is built only when the tile level changed or the screen bbox has
                // moved outside the area the current image covers. Small pans inside the larger
                // image cost nothing.
                if (camada.NivelWmts == plano.Nivel &&
                    camada.BboxImagem != null && Contem(camada.BboxImagem, bbox))
                    return; // mesmo nivel e a imagem atual ja cobre — nada a fazer

                int n = camada.Fonte == FonteMapa.Local
                    ? await Task.Run(() => MosaicoGm.Montar(camada.Pacote!, plano, arquivo)).ConfigureAwait(true)
                    : await MosaicoWmts.MontarAsync(PluginApp.Wmts!, plano, arquivo).ConfigureAwait(true);
                // When the mosaic produces no tiles, the old image and level are kept and the
                // counters stay unchanged.
                if (n == 0) return;
                // Tile mosaics are snapped to tile edges, so the image is placed by the plan's
                // bbox rather than by the requested one.
                bboxImagem = plano.Bbox;
                nivelNovo = plano.Nivel;
            }
        }
        catch (System.Exception ex)
        {
            Falhas++;
            UltimaFalha = ex.Message;
            // Messages are limited to the first three failures and then every twentieth, so a
            // server that keeps failing does not flood the command line.
            if (Falhas <= 3 || Falhas % 20 == 0)
                ed.WriteMessage($"\nGeoMunicípios (mapa dinâmico): {ex.Message}\n");
            return;
        }

        // The image is swapped and the file it points to is recorded before old files are deleted,
        // so ApagarAntigos never removes the file the new definition uses.
        TrocarImagem(camada, arquivo, bboxImagem, georef);
        camada.BboxImagem = bboxImagem;
        if (nivelNovo != null) camada.NivelWmts = nivelNovo;

        ApagarAntigos(pasta, camada);
        ed.UpdateScreen();
        Redesenhos++;
    }

    private static bool Intersecta(Bbox a, Bbox b)
        => a.MinX < b.MaxX && a.MaxX > b.MinX && a.MinY < b.MaxY && a.MaxY > b.MinY;

    private static bool Contem(Bbox a, Bbox b)
        => a.MinX <= b.MinX && a.MaxX >= b.MaxX && a.MinY <= b.MinY && a.MaxY >= b.MaxY;

    /// <summary>Tamanho em pixels da imagem: largura da tela do CAD
    /// (SCREENSIZE), entre 256 e 2048px, e altura pela proporcao do bbox.
    /// Teto de 2048px por lado e piso de 64px na altura.</summary>
    private static (int Largura, int Altura) TamanhoEmPixels(Bbox bbox)
    {
        // Fallback used when SCREENSIZE cannot be read or reports an implausible width of 100px or
        // less.
        int telaPx = 1600;
        try
        {
            var ss = (Point2d)BCAD.GetSystemVariable("SCREENSIZE");
            if (ss.X > 100) telaPx = (int)ss.X;
        }
        catch { }

        // The ratio is height over width of the bbox. A 1000x500 bbox on a 1600px screen gives
        // 1600 by 800 pixels.
        double proporcao = (bbox.MaxY - bbox.MinY) / (bbox.MaxX - bbox.MinX);
        int comprimento = Math.Min(2048, Math.Max(256, telaPx));
        int largura = (int)Math.Round(comprimento * proporcao);
        // When a tall bbox would pass 2048px, that side is capped and the other side is scaled
        // down to keep the ratio.
        if (largura > 2048)
        {
            largura = 2048;
            comprimento = (int)Math.Round(largura / proporcao);
        }
        if (largura < 64) largura = 64;
        return (comprimento, largura);
    }

    // ---------- troca in-place da imagem ----------

    /// <summary>
    /// Numa transacao curta: cria uma nova RasterImageDef; na primeira vez
    /// cria a RasterImage, depois reaproveita a mesma (mesma identidade),
    /// apontando-a para a def nova e descarregando/apagando a def antiga.
    /// </summary>
    private static void TrocarImagem(CamadaDinamica camada, string arquivo, Bbox bbox, GeorefTransform georef)
    {
        var doc = camada.Doc;
        var db = doc.Database;

        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            EntityFactory.GarantirCamada(tr, db, camada.NomeCamada, null);
            var imgDict = RasterImageDef.GetImageDictionary(db);
            if (imgDict.IsNull) imgDict = RasterImageDef.CreateImageDictionary(db);
            var dict = (DBDictionary)tr.GetObject(imgDict, OpenMode.ForWrite);

            string nomeDef = $"GMDIN_{GeoJsonFactory.NomeCurto(camada.Alternate)}_{camada.Marca}_{camada.Geracao}";
            var novaDef = new RasterImageDef { SourceFileName = arquivo };
            RasterHelper.PreCarregar(novaDef);
            var novaDefId = dict.SetAt(nomeDef, novaDef);
            tr.AddNewlyCreatedDBObject(novaDef, true);
            RasterHelper.PosAdicionar(novaDef);

            // The image is placed by three transformed corners: the origin and the ends of the U
            // and V edges. Their vectors carry the image's size and any rotation of the
            // georeference.
            var (ox, oy, _) = georef.MundoParaDesenho(bbox.MinX, bbox.MinY);
            var (xx, xy, _) = georef.MundoParaDesenho(bbox.MaxX, bbox.MinY);
            var (yx, yy, _) = georef.MundoParaDesenho(bbox.MinX, bbox.MaxY);
            var orientacao = new CoordinateSystem3d(
                new Point3d(ox, oy, 0),
                new Vector3d(xx - ox, xy - oy, 0),
                new Vector3d(yx - ox, yy - oy, 0));

            RasterImage? ri = null;
            if (!camada.ImagemId.IsNull && !camada.ImagemId.IsErased)
                ri = tr.GetObject(camada.ImagemId, OpenMode.ForWrite, false, true) as RasterImage;

            if (ri is null)
            {
                ri = new RasterImage { Layer = camada.NomeCamada };
                ri.SetDatabaseDefaults();
                ri.ImageDefId = novaDefId;
                ri.Orientation = orientacao;
                ri.ShowImage = true;
                ri.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparency;
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                ms.AppendEntity(ri);
                tr.AddNewlyCreatedDBObject(ri, true);
                RasterHelper.Associar(ri, novaDef);
                camada.ImagemId = ri.ObjectId;
                // raster vai pro fundo da ordem de desenho: garante que outras
                // entidades desenhadas por cima nao sejam cobertas.
                try
                {
                    // Only done when the entity is created. Reused images keep the place they
                    // already have in the draw order.
                    var dot = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
                    var ids = new ObjectIdCollection(); ids.Add(ri.ObjectId);
                    dot.MoveToBottom(ids);
                }
                catch { /* nao fatal */ }
            }
            else
            {
                var oldDefId = camada.DefId;
                var oldDefNome = camada.NomeDef;
                // The existing entity is pointed at the new definition before the old one is
                // unloaded and erased. It keeps its ObjectId and draw order, and the old
                // definition is never left referenced.
                ri.ImageDefId = novaDefId;
                ri.Orientation = orientacao;
                RasterHelper.Associar(ri, novaDef);

                // atualiza a referencia ANTES de descarregar/apagar a def
                // antiga, para nenhuma RasterImage ficar usando a def
                // que vai ser apagada em seguida.
                try { if (!oldDefId.IsNull && !oldDefId.IsErased && oldDefNome != null)
                    {
                        var od = (RasterImageDef)tr.GetObject(oldDefId, OpenMode.ForWrite);
                        od.Unload(true);
                        if (dict.Contains(oldDefNome)) dict.Remove(oldDefNome);
                        od.Erase();
                    } }
                catch { /* def antiga pode estar em uso; deixa orfa */ }
            }

            // Updated only after the entity points at the new definition, so the next swap removes
            // the right one.
            camada.DefId = novaDefId;
            camada.NomeDef = nomeDef;
            camada.Arquivo = arquivo;
            tr.Commit();
        }
    }

    private static void ApagarAntigos(string pasta, CamadaDinamica camada)
    {
        try
        {
            var prefixo = GeoJsonFactory.NomeCurto(camada.Alternate) + "_";
            foreach (var f in Directory.GetFiles(pasta, prefixo + "*.*"))
            {
                // Every file with this dataset's prefix is deleted except the current one. A file
                // still locked by the CAD stays and is tried again after the next redraw.
                if (string.Equals(f, camada.Arquivo, StringComparison.OrdinalIgnoreCase))
                    continue;
                try { File.Delete(f); } catch { /* ainda em uso; proxima rodada pega */ }
            }
        }
        catch { }
    }

    private sealed class CamadaDinamica
    {
        public Document Doc = null!;
        public string Alternate = null!;
        public string Titulo = "";
        public string NomeCamada = null!;
        public FonteMapa Fonte;
        public ObjectId ImagemId;
        public ObjectId DefId;
        public string? NomeDef;
        public string? Arquivo;
        public int Epsg;
        public int Geracao;
        public Bbox? ExtensaoTotal;   // fora dela nao ha fetch
        public Bbox? BboxImagem;       // area que a imagem atual cobre
        public PacoteGm? Pacote;       // fonte LOCAL
        public string? NivelWmts;
        /// <summary>
        /// Six hex characters from a GUID keep file and definition names apart when the same
        /// dataset is added again, since Geracao restarts at zero.
        /// </summary>
        public readonly string Marca = Guid.NewGuid().ToString("N")[..6];
    }
}
