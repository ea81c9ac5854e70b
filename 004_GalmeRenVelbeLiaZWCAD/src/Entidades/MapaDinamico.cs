using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>Fonte de uma camada dinâmica: imagem já montada (WMS) ou tiles a montar sob demanda.</summary>
public enum FonteMapa
{
    Wms,
    Wmts,
    Local,
}

/// <summary>
/// Imagens que se atualizam sozinhas quando a vista muda — para ZWCAD.
///
/// Tem três modos:
///
/// * <b>WMS</b>: pede ao servidor uma imagem PNG da região visível.
/// * <b>WMTS</b>: monta a imagem com os tiles do cache; só remonta quando o nível muda
///   ou a vista sai da imagem atual.
/// * <b>Local</b>: monta a imagem com os tiles de um pacote .gm, sem rede.
///
/// A vista é observada no Idle e num temporizador; a remontagem espera a vista ficar parada.
/// </summary>
public static class MapaDinamico
{
    private class CamadaDinamica
    {
        public Document Doc = null!;
        public string Alternate = null!;
        public string Titulo = null!;
        public string NomeCamada = null!;
        public FonteMapa Fonte;
        public ObjectId ImagemId;
        public ObjectId DefId;
        public string? NomeDef;
        public string? Arquivo;
        public int Epsg;
        public int Geracao;

        /// <summary>Marca classificada unica por camada (ZWCAD guarda imagens erased no objeto; um novo nome por acionamento evita colisão com esses restos).</summary>
        public string Marca = System.Guid.NewGuid().ToString("N").Substring(0, 6);
        public Bbox? ExtensaoTotal;

        /// <summary>Região da imagem atual (objeto do CAD) — para saber se a nova cabe dentro.</summary>
        public Bbox? BboxImagem;

        /// <summary>Nível do mosaico WMTS atual — trocar de nível remonta; ficar no mesmo nível não.</summary>
        public string? NivelWmts;

        /// <summary>Pacote .gm — fonte Local: monta sob demanda ao redesenhar, sem rede.</summary>
        public PacoteGm? Pacote;
    }

    private static readonly List<CamadaDinamica> _camadas = new();
    private static bool _ligado;
    private static bool _ocupado;
    private static Point2d _ultimoCentro;
    private static double _ultimaLargura;
    private const int EsperaMs = 150;

    private static DateTime _mudouEm = DateTime.MinValue;

    /// <summary>Há uma troca pendente (o CAD mudou e ainda não dá para redesenhar).</summary>
    private static bool _pendente;

    public static bool Ativo => _ligado && _camadas.Count > 0;
    public static int Quantidade => _camadas.Count;

    /// <summary>Diagnóstico: quantas vezes o laço rodou, quantas vezes redesenhou e se falhou.</summary>
    public static int Disparos, Redesenhos, Falhas;
    public static string? UltimaFalha;
    /// <summary>Adiciona uma camada dinâmica. Na 1ª vez já carrega o que tem para a vista atual.</summary>
    public static async Task AdicionarAsync(DatasetGeoNode ds, GeorefTransform georef, int epsg, FonteMapa fonte)
    {
        Bbox? extensao = PluginApp.Capabilities?.Extensao(ds.Alternate, epsg);

        var camada = new CamadaDinamica
        {
            Doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument,
            Alternate = ds.Alternate,
            Titulo = ds.Titulo,
            NomeCamada = "GEOM_WMS_" + GeoJsonFactory.NomeCurto(ds.Alternate),
            Fonte = fonte,
            Epsg = epsg,
            ExtensaoTotal = extensao,
        };

        // WMTS só serve se o servidor anunciou esta camada em algum alternate do cache.
        if (fonte == FonteMapa.Wmts)
        {
            bool temWmts;
            try
            {
                PluginApp.Wmts ??= new WmtsClient(PluginApp.Auth);
                await PluginApp.Wmts.CarregarAsync().ConfigureAwait(true);
                temWmts = PluginApp.Wmts.TemCamada(ds.Alternate);
            }
            catch { temWmts = false; }

            if (!temWmts)
            {
                // If the WMTS lookup fails or the layer is not in the cache, the layer silently
                // falls back to WMS, with only a message on the command line.
                camada.Fonte = FonteMapa.Wms;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor?
                    .WriteMessage("\n  (WMTS indisponível para esta camada no servidor — usando WMS)");
            }
        }
        // Any existing layer with the same alternate in this document is removed before the new
        // one is added. This keeps one dynamic layer per alternate.
        RemoverExistente(ds.Alternate);
        _camadas.Add(camada);
        if (extensao != null) { EnquadrarSeNecessario(extensao, georef); }

        await RedesenharAsync(camada, georef).ConfigureAwait(true);
        Ligar();
    }

    /// <summary>Camada dinâmica a partir de um pacote .gm local.</summary>
    public static async Task AdicionarLocalAsync(string caminhoGm, string titulo, GeorefTransform georef)
    {
        var pacote = PacoteGm.Abrir(caminhoGm);
        string alternate = "gm:" + System.IO.Path.GetFileName(caminhoGm).ToLowerInvariant();
        // The previous package for the same path is released before PacoteGm.Abrir for the new
        // layer has been used anywhere else.
        RemoverExistente(alternate);

        var camada = new CamadaDinamica
        {
            Doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument,
            Alternate = alternate,
            Titulo = titulo,
            NomeCamada = "GEOM_WMS_ORTOFOTO",
            Fonte = FonteMapa.Local,
            Epsg = pacote.Epsg,
            ExtensaoTotal = pacote.Area,
            Pacote = pacote,
        };
        _camadas.Add(camada);
        EnquadrarSeNecessario(pacote.Area, georef);
        await RedesenharAsync(camada, georef).ConfigureAwait(true);
        Ligar();
    }

    /// <summary>
    /// Enquadra a vista na área da camada se a camada estiver toda fora da tela.
    /// Não mexe na vista quando algo já aparece — o usuário já posicionou.
    /// </summary>
    private static void EnquadrarSeNecessario(Bbox extensao, GeorefTransform georef)
    {
        var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        var vista = VistaLida.De(editor);

        var (ax, ay, _) = georef.MundoParaDesenho(extensao.MinX, extensao.MinY, 0);
        var (bx, by, _) = georef.MundoParaDesenho(extensao.MaxX, extensao.MaxY, 0);

        // A área da camada cruza a janela visível?
        bool cabe = vista.CenterPoint.X + vista.Width / 2 > Math.Min(ax, bx)
                 && vista.CenterPoint.X - vista.Width / 2 < Math.Max(ax, bx)
                 && vista.CenterPoint.Y + vista.Height / 2 > Math.Min(ay, by)
                 && vista.CenterPoint.Y - vista.Height / 2 < Math.Max(ay, by);
        if (cabe) { return; }

        using var visao = new ViewTableRecord();
        double larg = Math.Abs(bx - ax);
        double alt = Math.Abs(by - ay);
        if (larg <= 0 || alt <= 0) { return; }

        visao.CenterPoint = new Point2d((ax + bx) / 2, (ay + by) / 2);
        // A 5% margin keeps the edges of the area from touching the window border.
        visao.Width = larg * 1.05;
        visao.Height = alt * 1.05;
        editor.SetCurrentView(visao);
    }

    public static void Ligar()
    {
        if (_ligado) { return; }
        _ligado = true;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += AoIdle;

        // O Idle nem sempre dispara logo depois de um zoom; o temporizador garante a checagem da vista.
        if (_relogio == null)
        {
            // A 120 ms timer is created only once and reused between Ligar and Desligar.
            _relogio = new System.Windows.Forms.Timer { Interval = 120 };
            _relogio.Tick += AoIdle;
        }
        _relogio.Start();
    }

    private static System.Windows.Forms.Timer? _relogio;

    public static void Desligar()
    {
        if (!_ligado) { return; }
        _ligado = false;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= AoIdle;
        _relogio?.Stop();
    }

    /// <summary>Desliga e remove todas as imagens desenhadas.</summary>
    public static void Limpar()
    {
        Desligar();
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { _camadas.Clear(); return; }

        using (doc.LockDocument())
        {
            using (var t = doc.Database.TransactionManager.StartTransaction())
            {
                // Only layers from the active document are erased here. Layers from other
                // documents stay in the list.
                foreach (var c in _camadas.Where(c => c.Doc == doc))
                {
                    try
                    {
                        if (!c.ImagemId.IsNull && !c.ImagemId.IsErased)
                        {
                            var ent = (Entity)t.GetObject(c.ImagemId, OpenMode.ForWrite);
                            ent.Erase();
                        }
                    }
                    catch { /* já removida pelo usuário */ }
                }
                t.Commit();
            }
        }

        foreach (var c in _camadas.Where(c => c.Doc == doc))
        {
            try { c.Pacote?.Dispose(); } catch { }
        }
        _camadas.RemoveAll(c => c.Doc == doc);
        doc.Editor.Regen();
    }

    /// <summary>Apaga a(s) camada(s) dinâmica(s) com este nome e solta o arquivo.</summary>
    private static void RemoverExistente(string alternate)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { return; }

        var antigas = _camadas.Where(c => c.Doc == doc
            && string.Equals(c.Alternate, alternate, StringComparison.OrdinalIgnoreCase)).ToList();
        if (antigas.Count == 0) { return; }

        using (doc.LockDocument())
        {
            using (var t = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var c in antigas)
                {
                    try
                    {
                        if (!c.ImagemId.IsNull && !c.ImagemId.IsErased)
                        {
                            ((Entity)t.GetObject(c.ImagemId, OpenMode.ForWrite)).Erase();
                        }
                    }
                    catch { }

                    try
                    {
                        if (!c.DefId.IsNull && !c.DefId.IsErased)
                        {
                            var def = (RasterImageDef)t.GetObject(c.DefId, OpenMode.ForWrite);
                            // The definition is unloaded before it is erased, so the CAD stops
                            // referencing the image file.
                            def.Unload(true);
                            def.Erase();
                        }
                    }
                    catch { }

                    // Fonte Local mantém o arquivo aberto — soltar antes de o cache sobrescrever o caminho.
                    try { c.Pacote?.Dispose(); } catch { }
                    _camadas.Remove(c);
                }
                t.Commit();
            }
        }
    }




    // ------------------------------------------------------------------

    /// <summary>
    /// Idle do ZWCAD dispara a cada instante; a última troca de vista ainda não terminou.
    /// Este temporizador evita remontar a cada mouse-move fantasma do Idle.
    /// </summary>
    private static async void AoIdle(object? sender, EventArgs e)
    {
        // This handler receives both Application.Idle and the Timer tick, so it can fire many
        // times per second. The early exits keep each call cheap.
        if (!_ligado || _ocupado || _camadas.Count == 0) { return; }
        Disparos++;

        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { return; }

        VistaLida vista;
        try { vista = VistaLida.De(doc.Editor); }
        // Sem vista utilizável no ZWCAD (2D block view / sem viewport ativo) — adia até que apareça.
        catch { return; }
        var centro = new Point2d(vista.CenterPoint.X, vista.CenterPoint.Y);

        // A primeira observação só memoriza; depois o laço espera a vista estabilizar
        // antes de baixar nova imagem, para não remontar a cada mouse-move do ZWCAD.
        bool mudou = _ultimaLargura <= 0
                  || Math.Abs(vista.Width - _ultimaLargura) / _ultimaLargura > 0.02
                  || centro.GetDistanceTo(_ultimoCentro) > _ultimaLargura * 0.02;
        if (mudou)
        {
            _ultimoCentro = centro;
            _ultimaLargura = vista.Width;
            _mudouEm = DateTime.UtcNow;
            _pendente = true;
            return;
        }

        // The image is only rebuilt after a change has been marked and the view has stayed inside
        // the 2% tolerance for at least EsperaMs (150 ms).
        if (!_pendente) { return; }
        if ((DateTime.UtcNow - _mudouEm).TotalMilliseconds < EsperaMs) { return; }
        _pendente = false;

        // _ocupado stops Idle and the timer from entering again during the awaits below. Both
        // events call this same method.
        _ocupado = true;
        bool tentarDeNovo = false;
        try
        {
            var georef = XDataHelper.LerGeoref() ?? new GeorefTransform();
            // ToList: adicionar uma camada roda Regen/Idle no meio do foreach → coleção modificada.
            foreach (var c in _camadas.Where(c => c.Doc == doc).ToList())
            {
                try
                {
                    await RedesenharAsync(c, georef).ConfigureAwait(true);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    tentarDeNovo = true;     // o CAD estava ocupado — refaz quando ele liberar
                    Falhas++;
                    UltimaFalha = "CAD ocupado: " + ex.Message;
                }
            }
        }
        catch (Exception ex)
        {
            doc.Editor.WriteMessage("\nGeoMunicípios (mapa dinâmico): " + ex.Message + "\n");
        }
        finally
        {
            _ocupado = false;
            // A CAD exception puts the update back as pending and restarts the wait. The next tick
            // tries again without needing a new movement.
            if (tentarDeNovo) { _pendente = true; _mudouEm = DateTime.UtcNow; }
        }
    }

    private static async Task RedesenharAsync(CamadaDinamica camada, GeorefTransform georef)
    {
        var a = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var ed = a.Editor;

        VistaLida vista = VistaLida.De(ed);
        double halfW = vista.Width * 1.08 / 2;   // +8% de margem
        double halfH = vista.Height * 1.08 / 2;

        // Retângulo da vista no mundo: os quatro cantos da vista convertidos do desenho.
        var cantos = new[]
        {
            georef.DesenhoParaMundo(vista.CenterPoint.X - halfW, vista.CenterPoint.Y - halfH, 0),
            georef.DesenhoParaMundo(vista.CenterPoint.X + halfW, vista.CenterPoint.Y - halfH, 0),
            georef.DesenhoParaMundo(vista.CenterPoint.X + halfW, vista.CenterPoint.Y + halfH, 0),
            georef.DesenhoParaMundo(vista.CenterPoint.X - halfW, vista.CenterPoint.Y + halfH, 0),
        };
        double minX = cantos.Min(c => c.Item1);
        double minY = cantos.Min(c => c.Item2);
        double maxX = cantos.Max(c => c.Item1);
        double maxY = cantos.Max(c => c.Item2);
        // A degenerate view, with zero or inverted width or height, produces no request.
        if (maxX - minX <= 0 || maxY - minY <= 0) { return; }

        // A view that lies completely outside the layer's known extent does not fetch anything.
        if (camada.ExtensaoTotal != null && !Intersecta(new Bbox
        {
            MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY
        }, camada.ExtensaoTotal)) { return; }

        string pasta = System.IO.Path.Combine(PluginApp.Cache.Raiz, PluginApp.MunicipioAtual ?? "geopdg", "dinamico");
        System.IO.Directory.CreateDirectory(pasta);
        // Nome novo a cada troca: o AutoCAD segura o arquivo enquanto a imagem está em uso.
        string arquivo = System.IO.Path.Combine(pasta,
            $"{GeoJsonFactory.NomeCurto(camada.Alternate)}_{camada.Marca}_{++camada.Geracao}{(camada.Fonte == FonteMapa.Wmts ? ".jpg" : ".png")}");

        // Para qual região a imagem foi montada. No WMS é a região da vista; nos tiles
        // é a região que o plano do mosaico realmente cobre.
        Bbox bboxImagem = new() { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
        string? nivelNovo = null;

        try
        {
            if (camada.Fonte != FonteMapa.Wms)
            {
                // A região pedida tem que ser superior à vista: a montagem escalona por tile e
                // perde as margens, e o módulo de imagem (RasterImage) estica o que sobra para
                // o registro visível. Quem casa exatamente com o mundo é o WMS, que calcula o
                // bbox da imagem pela largura e pela altura da região pedida.
                double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
                // The requested region is twice the viewed region in each axis, kept about the
                // same centre. For example, a view 1000 m wide becomes a request 2000 m wide, so
                // the assembled mosaic still covers the view after trimming at tile edges.
                double meiaL = (maxX - minX) * 2 / 2, meiaA = (maxY - minY) * 2 / 2;
                var ampliado = new Bbox { MinX = cx - meiaL, MinY = cy - meiaA, MaxX = cx + meiaL, MaxY = cy + meiaA };

                // Só remonta se ficou mais fino que o necessário, ou se a vista saiu da imagem.
                var (pxW, _) = TamanhoEmPixels(new Bbox { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY });
                double metrosPorPx = (maxX - minX) / Math.Max(1, pxW);
                // Dividing the enlarged width by 4096 puts a floor on the resolution requested
                // from the tile plan. A 2000 m request never asks for finer than about 0.49 m per
                // pixel, even when the screen width would allow more.
                double metrosPorTile = (ampliado.MaxX - ampliado.MinX) / 4096d;
                double precisa = Math.Max(metrosPorPx, metrosPorTile);

                var plano = camada.Fonte == FonteMapa.Local
                    ? camada.Pacote!.Planejar(ampliado, precisa, 320)
                    : PluginApp.Wmts.Planejar(camada.Alternate, ampliado, camada.Epsg, precisa, 320);
                if (plano == null)
                {
                    Falhas++;
                    UltimaFalha = $"sem tile matrix para EPSG:{camada.Epsg}";
                    if (Falhas <= 3) { ed.WriteMessage("\nGeoMunicípios (mapa dinâmico): " + UltimaFalha + "\n"); }
                    return;
                }
                // On the same level, if the current image already covers the view, nothing is
                // rebuilt. A pan that stays inside the previous mosaic costs nothing, and only a
                // level change or leaving the covered area triggers a new build.
                if (camada.NivelWmts == plano.Nivel && camada.BboxImagem != null && Contem(camada.BboxImagem, bboxImagem)) { return; }

                int baixados = camada.Fonte == FonteMapa.Local
                    ? await Task.Run(() => MosaicoGm.Montar(camada.Pacote!, plano, arquivo)).ConfigureAwait(true)
                    : await MosaicoWmts.MontarAsync(PluginApp.Wmts, plano, arquivo).ConfigureAwait(true);
                // When no tile was produced, the current image and its state stay as they are. The
                // generation number has already been incremented, so the next file name still does
                // not repeat.
                if (baixados == 0) { return; }

                // From here on, the tile path records the region the plan really covers, not the
                // requested one. The next containment check then compares against what the image
                // actually shows.
                bboxImagem = plano.Bbox;
                nivelNovo = plano.Nivel;
            }
            else
            {
                var (pxW, pxH) = TamanhoEmPixels(bboxImagem);
                string url = PluginApp.Catalogo.UrlWms(camada.Alternate, bboxImagem, camada.Epsg, pxW, pxH);
                await PluginApp.Catalogo.BaixarWmsAsync(url, arquivo).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            Falhas++;
            UltimaFalha = ex.Message;
            if (Falhas <= 3 || Falhas % 20 == 0)
            {
                ed.WriteMessage("\nGeoMunicípios (mapa dinâmico): " + ex.Message + "\n");
            }
            return;
        }

        TrocarImagem(camada, arquivo, bboxImagem, georef);
        camada.BboxImagem = bboxImagem;
        if (nivelNovo != null) { camada.NivelWmts = nivelNovo; }
        ApagarAntigos(pasta, camada);
        ed.UpdateScreen();
        Redesenhos++;
    }

    private static bool Intersecta(Bbox a, Bbox b) =>
        a.MinX < b.MaxX && a.MaxX > b.MinX && a.MinY < b.MaxY && a.MaxY > b.MinY;

    /// <summary>a contém b por inteiro.</summary>
    private static bool Contem(Bbox a, Bbox b) =>
        a.MinX <= b.MinX && a.MaxX >= b.MaxX && a.MinY <= b.MinY && a.MaxY >= b.MaxY;

    /// <summary>Tamanho em pixels proporcional ao bbox, limitado a um tamanho confortável.</summary>
    private static (int, int) TamanhoEmPixels(Bbox bbox)
    {
        int maiorLado = 1600;
        try
        {
            object v = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE");
            if (v is Point2d p && p.X > 100) { maiorLado = (int)p.X; }
        }
        catch { }

        // The ratio is height divided by width of the bbox. Callers only reach this point with a
        // width greater than zero, which is checked earlier in RedesenharAsync.
        double proporcao = (bbox.MaxY - bbox.MinY) / (bbox.MaxX - bbox.MinX);
        // The width follows the SCREENSIZE variable, limited to between 256 and 2048. If the
        // height would go past 2048, the height is capped and the width is reduced to keep the
        // ratio. For example, a 1920 px screen and a ratio of 1.5 give 1365×2048.
        int pxW = Math.Min(2048, Math.Max(256, maiorLado));
        int pxH = (int)Math.Round(pxW * proporcao);
        if (pxH > 2048) { pxH = 2048; pxW = (int)Math.Round(pxH / proporcao); }
        // The minimum of 64 is applied only to the height, without adjusting the width. A very
        // wide bbox can therefore produce an image with a slightly different ratio.
        if (pxH < 64) { pxH = 64; }
        return (pxW, pxH);
    }

    /// <summary>Troca a RasterImage na tela por uma com a imagem nova.</summary>
    private static void TrocarImagem(CamadaDinamica camada, string arquivo, Bbox bbox, GeorefTransform georef)
    {
        var doc = camada.Doc;
        var db = doc.Database;

        using (doc.LockDocument())
        using (var t = db.TransactionManager.StartTransaction())
        {
            EntityFactory.GarantirCamada(t, db, camada.NomeCamada);

            var idDict = RasterImageDef.GetImageDictionary(db);
            if (idDict.IsNull) { idDict = RasterImageDef.CreateImageDictionary(db); }
            var dict = (DBDictionary)t.GetObject(idDict, OpenMode.ForWrite);

            // The definition name follows the file's generation. Each definition therefore gets a
            // dictionary key that was not used before, which avoids colliding with erased
            // definitions kept under older names.
            string nomeDef = $"GMDIN_{GeoJsonFactory.NomeCurto(camada.Alternate)}_{camada.Marca}_{camada.Geracao}";   // um nome por arquivo
            var novaDef = new RasterImageDef { SourceFileName = arquivo };
            novaDef.Load();
            var idNovaDef = dict.SetAt(nomeDef, novaDef);
            t.AddNewlyCreatedDBObject(novaDef, true);

            var (ox, oy, _) = georef.MundoParaDesenho(bbox.MinX, bbox.MinY, 0);
            var (ux, uy, _) = georef.MundoParaDesenho(bbox.MaxX, bbox.MinY, 0);
            var (vx, vy, _) = georef.MundoParaDesenho(bbox.MinX, bbox.MaxY, 0);

            // The origin is the world corner (MinX, MinY). The U and V vectors go to (MaxX, MinY)
            // and (MinX, MaxY), so the image is stretched exactly over the bbox in drawing
            // coordinates, including any rotation from the georeference.
            var orient = new CoordinateSystem3d(
                new Point3d(ox, oy, 0),
                new Vector3d(ux - ox, uy - oy, 0),
                new Vector3d(vx - ox, vy - oy, 0));

            RasterImage? img = null;
            if (!camada.ImagemId.IsNull && !camada.ImagemId.IsErased)
            {
                // The last argument opens the object even if it is on a locked layer, so the
                // update is not blocked when the user locks the layer.
                img = t.GetObject(camada.ImagemId, OpenMode.ForWrite, false, true) as RasterImage;
            }
            if (img == null)
            {
                // Primeira vez: cria a RasterImage na tela.
                img = new RasterImage();
                img.SetDatabaseDefaults();
                img.Layer = camada.NomeCamada;
                img.ImageDefId = idNovaDef;
                img.Orientation = orient;
                img.ShowImage = true;
                img.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;

                var ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                ms.AppendEntity(img);                       // A qual espaço de desenho pertence o raster
                t.AddNewlyCreatedDBObject(img, true);
                // Sem associar, a imagem continua mostrando o arquivo que estiver no caminho.
                // Quando a def antiga é removida, o AutoCAD derruba a imagem pronta e some com ela.
                img.AssociateRasterDef(novaDef);
                camada.ImagemId = img.ObjectId;

                // Por baixo do CAD, para não tapar o que já está desenhado.
                try
                {
                    var dot = (DrawOrderTable)t.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
                    var ids = new ObjectIdCollection();
                    ids.Add(img.ObjectId);
                    dot.MoveToBottom(ids);
                }
                catch { /* ordenação não é crítica */ }
            }
            else
            {
                var idAntiga = camada.DefId;
                var nomeAntigo = camada.NomeDef;

                // The image is pointed at the new definition before the old one is touched. The
                // dictionary entry and the old definition are removed only afterwards, inside the
                // same transaction.
                img.ImageDefId = idNovaDef;
                img.Orientation = orient;
                img.AssociateRasterDef(novaDef);

                // Só agora que a imagem aponta para a def nova é seguro soltar a antiga.
                // (Soltar antes de associar deixa a imagem vazia até o próximo regen.)
                try
                {
                    if (!idAntiga.IsNull && !idAntiga.IsErased && nomeAntigo != null)
                    {
                        var defAntiga = (RasterImageDef)t.GetObject(idAntiga, OpenMode.ForWrite);
                        defAntiga.Unload(true);
                        if (dict.Contains(nomeAntigo)) { dict.Remove(nomeAntigo); }
                        defAntiga.Erase();
                    }
                }
                catch { }
            }

            camada.DefId = idNovaDef;
            camada.NomeDef = nomeDef;
            camada.Arquivo = arquivo;
            t.Commit();
        }
    }

    /// <summary>Apaga arquivos antigos da mesma camada na pasta dinâmica.</summary>
    private static void ApagarAntigos(string pasta, CamadaDinamica camada)
    {
        try
        {
            // The prefix depends only on the short name, not on the mark. Files from earlier
            // activations of the same layer are also cleaned up.
            string prefixo = GeoJsonFactory.NomeCurto(camada.Alternate) + "_";
            foreach (var f in System.IO.Directory.GetFiles(pasta, prefixo + "*.*"))
            {
                // Every file with the layer prefix is a candidate except the file now in use. A
                // file still locked by the CAD is kept and deleted on a later pass.
                if (string.Equals(f, camada.Arquivo, StringComparison.OrdinalIgnoreCase)) { continue; }
                try { System.IO.File.Delete(f); } catch { /* ainda em uso, fica para a próxima */ }
            }
        }
        catch { }
    }
}
