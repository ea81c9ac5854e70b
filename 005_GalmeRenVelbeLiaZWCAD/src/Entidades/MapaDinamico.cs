using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using Application = ZwSoft.ZwCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Mapa dinâmico de fundo: enquanto a camada está ligada, o plugin acompanha o zoom/pan
    /// e troca, sozinho, a imagem de fundo pela resolução adequada ao que está sendo visto.
    ///
    /// O ciclo, válido para todas as fontes:
    ///   1. Idle e um relógio de UI leem o centro e a largura da tela;
    ///   2. enquanto a vista se mexe, só anota a mudança;
    ///   3. parada a vista por um instante, monta uma imagem nova na resolução da tela;
    ///   4. se a imagem atual já cobre a tela no mesmo nível, não faz nada.
    ///
    /// A entidade RASTER é reaproveitada: só troca o RasterImageDef, e a definição velha é apagada.
    /// Roda no thread de UI.
    /// </summary>
    public static class MapaDinamico
    {
        private class CamadaDinamica
        {
            public Document Doc;                     // o desenho em que a imagem está
            public string Alternate, Titulo, NomeCamada;
            public FonteMapa Fonte;
            public ObjectId ImagemId;                // a entidade RASTER
            public ObjectId DefId;                   // o RasterImageDef atual
            public string NomeDef;
            public string Arquivo;                   // a imagem atual, em disco
            public int Epsg, Geracao;
            public Bbox ExtensaoTotal;               // limite da camada — não monta imagem fora disso
            public Bbox BboxImagem;                  // extensão coberta pela imagem atual
            // Fonte Local: o pacote .gm fica aberto enquanto a camada durar.
            public PacoteGm Pacote;
            public string NivelWmts;                 // o nível da imagem atual

            // Sufixo sorteado por camada, para nomes de arquivo e de definição únicos.
            public string Marca = Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        static readonly List<CamadaDinamica> _camadas = new List<CamadaDinamica>();
        static bool _ligado, _ocupado;
        static Point2d _ultimoCentro;
        static double _ultimaLargura;
        // A troca só acontece depois de EsperaMs sem mexer a vista.
        const int EsperaMs = 150;
        static DateTime _mudouEm;
        static bool _pendente;

        public static int Disparos;
        public static int Redesenhos;
        public static int Falhas;
        public static string UltimaFalha;

        // Um timer de UI mantém o ciclo vivo quando o Idle para de soar.
        static System.Windows.Forms.Timer _relogio;

        public static bool Ativo => _ligado && _camadas.Count > 0;
        public static int Quantidade => _camadas.Count;

        /// <summary>
        /// Soma a camada ao mapa dinâmico e já desenha a imagem na vista atual.
        /// Com a fonte WMTS, quando o servidor não tem a camada em WMTS, cai no WMS.
        /// </summary>
        public static async Task AdicionarAsync(DatasetGeoNode ds, GeorefTransform georef, int epsg,
            FonteMapa fonte = FonteMapa.Wmts)
        {
            // Extensao may be null. In that case nothing is framed and redraws aren't limited to
            // an extent.
            Bbox extensao = PluginApp.Capabilities?.Extensao(ds.Alternate, epsg);

            var camada = new CamadaDinamica
            {
                Doc = Application.DocumentManager.MdiActiveDocument,
                Alternate = ds.Alternate,
                Titulo = ds.Titulo,
                NomeCamada = $"GEOM_WMS_{GeoJsonFactory.NomeCurto(ds.Alternate)}",
                Fonte = fonte,
                Epsg = epsg,
                ExtensaoTotal = extensao
            };

            if (fonte == FonteMapa.Wmts)
            {
                // Sem WMTS na camada, cai no WMS — o mapa dinâmico funciona igual.
                bool temWmts = false;
                try
                {
                    // The WMTS client is created once and reused by later layers and by
                    // Planejar/MontarAsync.
                    PluginApp.Wmts ??= new WmtsClient(PluginApp.Auth);
                    await PluginApp.Wmts.CarregarAsync();
                    temWmts = PluginApp.Wmts.TemCamada(ds.Alternate);
                }
                catch { /* WMTS fora do ar: segue pelo WMS */ }
                if (!temWmts)
                {
                    camada.Fonte = FonteMapa.Wms;
                    Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(
                        "\n  (WMTS indisponível para esta camada no servidor — usando WMS)");
                }
            }

            // An earlier layer with the same Alternate in this drawing is removed only after the
            // source is settled, just before the new one is added.
            RemoverExistente(ds.Alternate);
            _camadas.Add(camada);

            // Framing comes before the first draw, so that draw already sees the layer.
            if (extensao != null) EnquadrarSeNecessario(extensao, georef);

            await RedesenharAsync(camada, georef);
            Ligar();
        }

        /// <summary>
        /// Mapa dinâmico de fundo a partir de um .gm já no cache. O pacote fica aberto e o
        /// RedesenharAsync monta as imagens direto dos tiles dele.
        /// </summary>
        public static async Task AdicionarLocalAsync(string caminhoGm, string titulo, GeorefTransform georef)
        {
            var pacote = PacoteGm.Abrir(caminhoGm);

            // Alternate sintético, para o RemoverExistente.
            string alternate = "gm:" + Path.GetFileName(caminhoGm).ToLowerInvariant();
            RemoverExistente(alternate);

            var camada = new CamadaDinamica
            {
                Doc = Application.DocumentManager.MdiActiveDocument,
                Alternate = alternate,
                Titulo = titulo,
                NomeCamada = "GEOM_WMS_ORTOFOTO",
                Fonte = FonteMapa.Local,
                Epsg = pacote.Epsg,
                ExtensaoTotal = pacote.Area,
                Pacote = pacote
            };
            _camadas.Add(camada);
            EnquadrarSeNecessario(pacote.Area, georef);
            await RedesenharAsync(camada, georef);
            Ligar();
        }

        /// <summary>
        /// Só anda a câmera quando a vista atual não toca a extensão da camada; então enquadra
        /// a extensão inteira, com 5% de folga.
        /// </summary>
        private static void EnquadrarSeNecessario(Bbox extensao, GeorefTransform georef)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            VistaLida cur = VistaLida.De(ed);

            (double x1, double y1, _) = georef.MundoParaDesenho(extensao.MinX, extensao.MinY);
            (double x2, double y2, _) = georef.MundoParaDesenho(extensao.MaxX, extensao.MaxY);

            double vx = cur.Width / 2;
            double vy = cur.Height / 2;
            // This tests overlap, not containment. Any part of the extent on screen leaves the
            // view as it is.
            bool cobre =
                cur.CenterPoint.X + vx > Math.Min(x1, x2) &&
                cur.CenterPoint.X - vx < Math.Max(x1, x2) &&
                cur.CenterPoint.Y + vy > Math.Min(y1, y2) &&
                cur.CenterPoint.Y - vy < Math.Max(y1, y2);
            if (cobre) return;

            using var v = new ViewTableRecord();
            double w = Math.Abs(x2 - x1), h = Math.Abs(y2 - y1);
            // A flat extent would give a zero-size view, so the view is left unchanged.
            if (w <= 0 || h <= 0) return;
            v.CenterPoint = new Point2d((x1 + x2) / 2, (y1 + y2) / 2);
            v.Width = w * 1.05;
            v.Height = h * 1.05;
            ed.SetCurrentView(v);
        }

        public static void Ligar()
        {
            // Repeat calls do nothing. The timer is created once, and its Tick runs the same
            // handler as Idle.
            if (_ligado) return;
            _ligado = true;
            Application.Idle += AoIdle;
            if (_relogio == null)
            {
                _relogio = new System.Windows.Forms.Timer { Interval = 120 };
                _relogio.Tick += AoIdle;   // mesmo ciclo lógico do Idle
            }
            _relogio.Start();
        }

        public static void Desligar()
        {
            if (!_ligado) return;
            _ligado = false;
            Application.Idle -= AoIdle;
            if (_relogio != null) _relogio.Stop();
        }

        /// <summary>Desliga o ciclo, apaga as imagens de fundo do desenho ativo e fecha os
        /// pacotes .gm das camadas dele.</summary>
        public static void Limpar()
        {
            Desligar();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no open document, the list is dropped without touching any drawing.
            if (doc is null) { _camadas.Clear(); return; }

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (CamadaDinamica c in _camadas.Where(c => c.Doc == doc))
                {
                    try
                    {
                        if (!c.ImagemId.IsNull && !c.ImagemId.IsErased)
                            ((Entity)tr.GetObject(c.ImagemId, OpenMode.ForWrite)).Erase();
                    }
                    catch { }
                }
                tr.Commit();
            }
            // Packages are closed after the transaction has committed.
            foreach (CamadaDinamica c in _camadas.Where(c => c.Doc == doc))
            {
                try { c.Pacote?.Dispose(); } catch { }
            }
            // Layers that belong to other drawings stay registered.
            _camadas.RemoveAll(c => c.Doc == doc);
            doc.Editor.Regen();
        }

        // ---- desenho

        /// <summary>Apaga a imagem, a definição e o pacote de uma camada já existente.</summary>
        static void RemoverExistente(string alternate)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            // Only layers of the active drawing are matched, ignoring case.
            var antigas = _camadas.Where(c => c.Doc == doc && string.Equals(c.Alternate, alternate, StringComparison.OrdinalIgnoreCase)).ToList();
            if (antigas.Count == 0) return;

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (CamadaDinamica c in antigas)
                {
                    try
                    {
                        if (!c.ImagemId.IsNull && !c.ImagemId.IsErased)
                            ((Entity)tr.GetObject(c.ImagemId, OpenMode.ForWrite)).Erase();
                    }
                    catch { }
                    try
                    {
                        if (!c.DefId.IsNull && !c.DefId.IsErased)
                        {
                            var def = (RasterImageDef)tr.GetObject(c.DefId, OpenMode.ForWrite);
                            // The file is released before the definition is erased.
                            def.Unload(true);
                            def.Erase();
                        }
                    }
                    catch { }
                    try { c.Pacote?.Dispose(); } catch { }
                    _camadas.Remove(c);
                }
                tr.Commit();
            }
        }

        // O ciclo: roda no Idle e no relógio de UI.
        static async void AoIdle(object sender, EventArgs e)
        {
            if (!_ligado || _ocupado || _camadas.Count == 0) return;
            Disparos++;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            VistaLida cur;
            // If the view can't be read now, this tick is skipped.
            try { cur = VistaLida.De(doc.Editor); } catch { return; }

            // Primeiro decide se a vista mexeu; só depois conta a espera.
            var centroAtual = new Point2d(cur.CenterPoint.X, cur.CenterPoint.Y);
            // The view counts as moved when the width changes by more than 2% or the center shifts
            // by more than 2% of the last width. With a width of 1000, that means a width change
            // above 20 or a center shift above 20. When no width has been recorded yet (0), the
            // view always counts as moved, so the first tick only records it.
            bool mexeu = _ultimaLargura <= 0
                || Math.Abs(cur.Width - _ultimaLargura) / _ultimaLargura > 0.02
                || centroAtual.GetDistanceTo(_ultimoCentro) > _ultimaLargura * 0.02;
            if (mexeu)
            {
                _ultimoCentro = centroAtual;
                _ultimaLargura = cur.Width;
                _mudouEm = DateTime.UtcNow;
                _pendente = true;
                return;
            }
            if (!_pendente) return;
            // The swap waits until the view has stayed still for EsperaMs (150 ms). Both the Idle
            // event and the 120 ms timer check this, so a swap fires shortly after the user stops
            // zooming or panning.
            if ((DateTime.UtcNow - _mudouEm).TotalMilliseconds < EsperaMs) return;

            // Passou a espera — a câmera parou. Pode pedir a imagem.
            _pendente = false;
            // This method is async void and fed by both Idle and the timer, so ticks keep arriving
            // while the await is pending. This flag turns them away until the whole pass ends.
            _ocupado = true;
            bool tentarDeNovo = false;
            try
            {
                // Without a georef stored in the drawing, a default transform is used.
                GeorefTransform georef = XDataHelper.LerGeoref() ?? new GeorefTransform();
                // This is a copy of the list, because AdicionarAsync and RemoverExistente can
                // change _camadas while this loop is awaiting. Only the layers of the active
                // drawing are redrawn.
                foreach (CamadaDinamica c in _camadas.Where(c => c.Doc == doc).ToList())
                {
                    try { await RedesenharAsync(c, georef); }
                    // O CAD recusou a operação agora: tenta de novo no próximo ciclo.
                    catch (ZwSoft.ZwCAD.Runtime.Exception ex) { tentarDeNovo = true; Falhas++; UltimaFalha = "CAD ocupado: " + ex.Message; }
                }
            }
            catch (Exception ex)
            {
                doc.Editor.WriteMessage($"\nGeoMunicípios (mapa dinâmico): {ex.Message}\n");
            }
            finally
            {
                _ocupado = false;
                // A layer the CAD refused puts the cycle back into waiting from now. The next
                // attempt then comes after another EsperaMs of still view.
                if (tentarDeNovo) { _pendente = true; _mudouEm = DateTime.UtcNow; }
            }
        }

        private static async Task RedesenharAsync(CamadaDinamica camada, GeorefTransform georef)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            // O que a tela está cobrindo, em mundo — com folga além das bordas.
            VistaLida vista = VistaLida.De(ed);
            // The 1.08 factor adds 4% on each side. A width of 1000 gives mw = 540, that is, 1080
            // in drawing units.
            double mw = vista.Width * 1.08 / 2, mh = vista.Height * 1.08 / 2;
            (double, double, double)[] canto =
            {
                georef.DesenhoParaMundo(vista.CenterPoint.X - mw, vista.CenterPoint.Y - mh),
                georef.DesenhoParaMundo(vista.CenterPoint.X + mw, vista.CenterPoint.Y - mh),
                georef.DesenhoParaMundo(vista.CenterPoint.X + mw, vista.CenterPoint.Y + mh),
                georef.DesenhoParaMundo(vista.CenterPoint.X - mw, vista.CenterPoint.Y + mh)
            };
            var bbox = new Bbox
            {
                MinX = canto.Min(x => x.Item1), MinY = canto.Min(x => x.Item2),
                MaxX = canto.Max(x => x.Item1), MaxY = canto.Max(x => x.Item2)
            };
            // A collapsed or inverted box (e.g. from a degenerate georef) gets no image.
            if (bbox.MaxX - bbox.MinX <= 0 || bbox.MaxY - bbox.MinY <= 0) return;
            // Nothing is requested when the screen lies wholly outside the layer's extent. A null
            // extent means no limit.
            if (camada.ExtensaoTotal is not null && !Intersecta(bbox, camada.ExtensaoTotal)) return;

            // Nome por geração: trocar de resolução nunca reaproveita o arquivo da imagem anterior.
            string pasta = Path.Combine(PluginApp.Cache.Raiz, PluginApp.MunicipioAtual ?? "geopdg", "dinamico");
            Directory.CreateDirectory(pasta);
            // Geracao is incremented before use, and the file name carries the layer's Marca and
            // the generation. Each swap therefore writes a new file, and the RasterImageDef still
            // loaded for the previous image keeps its own file.
            string arquivo = Path.Combine(pasta, $"{GeoJsonFactory.NomeCurto(camada.Alternate)}_{camada.Marca}_{++camada.Geracao}" +
                (camada.Fonte == FonteMapa.Wmts ? ".jpg" : ".png"));

            // O que a imagem nova cobre de fato — o mosaico de tiles pode ir além do bbox pedido.
            Bbox bboxImagem = bbox;
            string nivelNovo = null;
            try
            {
                // WMTS and Local sources both build a tile mosaic. Only WMS asks the server for a
                // single picture.
                if (camada.Fonte != FonteMapa.Wms)
                {
                    // Mosaico de tiles (WMTS ou .gm): pede o dobro da tela, para o pan; o nível sai
                    // da escala da tela, com piso de 4096 pixels na largura do pedido.
                    var pedido = new Bbox
                    {
                        MinX = (bbox.MinX + bbox.MaxX) / 2 - (bbox.MaxX - bbox.MinX),
                        MinY = (bbox.MinY + bbox.MaxY) / 2 - (bbox.MaxY - bbox.MinY),
                        MaxX = (bbox.MinX + bbox.MaxX) / 2 + (bbox.MaxX - bbox.MinX),
                        MaxY = (bbox.MinY + bbox.MaxY) / 2 + (bbox.MaxY - bbox.MinY)
                    };
                    (int px0, _) = TamanhoEmPixels(bbox);
                    // Metres per pixel is the larger of two values: the screen's own resolution,
                    // and the request width spread over 4096 pixels. A 1080 m screen at 1600 px
                    // gives 0.675; a 2160 m request over 4096 gives 0.527; 0.675 wins. Zoomed far
                    // out, the 4096 floor wins, so the mosaic is never wider than 4096 px.
                    double mppTela = (bbox.MaxX - bbox.MinX) / Math.Max(1, px0);
                    double mppPedido = (pedido.MaxX - pedido.MinX) / 4096.0;
                    double mpp = Math.Max(mppTela, mppPedido);
                    PlanoMosaico plano = camada.Fonte == FonteMapa.Local
                        ? camada.Pacote.Planejar(pedido, mpp, 320)
                        : PluginApp.Wmts.Planejar(camada.Alternate, pedido, camada.Epsg, mpp, 320);
                    if (plano is null)
                    {
                        Falhas++;
                        UltimaFalha = $"sem tile matrix para EPSG:{camada.Epsg}";
                        // Only the first three failures print this message, so a missing tile
                        // matrix doesn't repeat it on every tick.
                        if (Falhas <= 3) ed.WriteMessage($"\nGeoMunicípios (mapa dinâmico): {UltimaFalha}\n");
                        return;
                    }
                    // A imagem atual já cobre a tela no mesmo nível: nada a trocar.
                    if (camada.NivelWmts == plano.Nivel && camada.BboxImagem != null && Contem(camada.BboxImagem, bbox)) return;
                    int qtdTiles;
                    if (camada.Fonte == FonteMapa.Local)
                        qtdTiles = await Task.Run(() => MosaicoGm.Montar(camada.Pacote, plano, arquivo));
                    else
                        qtdTiles = await MosaicoWmts.MontarAsync(PluginApp.Wmts, plano, arquivo);
                    // No tile came back, so the current image and its level stay.
                    if (qtdTiles == 0) return;
                    bboxImagem = plano.Bbox;
                    nivelNovo = plano.Nivel;
                }
                else
                {
                    // WMS: o servidor monta o recorte do tamanho exato da tela.
                    (int pxF, int pyF) = TamanhoEmPixels(bbox);
                    string url = PluginApp.Catalogo.UrlWms(camada.Alternate, bbox, camada.Epsg, pxF, pyF);
                    await PluginApp.Catalogo.BaixarWmsAsync(url, arquivo);
                }
            }
            catch (Exception ex)
            {
                Falhas++;
                UltimaFalha = ex.Message;
                if (Falhas <= 3 || Falhas % 20 == 0)
                    ed.WriteMessage($"\nGeoMunicípios (mapa dinâmico): {ex.Message}\n");
                // The counters go to the status fields. The message is printed for the first three
                // failures and then on every 20th.
                return;   // fica a imagem anterior e a tentativa seguinte
            }

            // The swap happens before BboxImagem and NivelWmts are updated. If TrocarImagem
            // throws, the old coverage and level stay recorded, matching the image still on
            // screen.
            TrocarImagem(camada, arquivo, bboxImagem, georef);
            camada.BboxImagem = bboxImagem;

            if (nivelNovo is not null) camada.NivelWmts = nivelNovo;
            // This runs after TrocarImagem has committed and set camada.Arquivo, so the file now
            // in use is the one kept.
            ApagarAntigos(pasta, camada);
            ed.UpdateScreen();
            Redesenhos++;
        }

        static bool Intersecta(Bbox a, Bbox b) => a.MinX < b.MaxX && a.MaxX > b.MinX && a.MinY < b.MaxY && a.MaxY > b.MinY;
        static bool Contem(Bbox a, Bbox b) => a.MinX <= b.MinX && a.MaxX >= b.MaxX && a.MinY <= b.MinY && a.MaxY >= b.MaxY;

        /// <summary>Pixels da imagem a partir da largura da tela (SCREENSIZE), entre 256 e 2048,
        /// com a altura pela proporção do bbox.</summary>
        static (int PxW, int PyH) TamanhoEmPixels(Bbox bbox)
        {
            // 1600 is used when SCREENSIZE can't be read or is 100 pixels or fewer.
            int medio = 1600;
            try { var screen = (Point2d)Application.GetSystemVariable("SCREENSIZE"); if (screen.X > 100) medio = (int)screen.X; } catch { }
            // With w = 1600 and aspect 0.5, h = 800. With aspect 2, h would be 3200, so it is
            // capped at 2048 and w becomes 1024. Height never drops below 64.
            double aspecto = (bbox.MaxY - bbox.MinY) / (bbox.MaxX - bbox.MinX);
            int w = Math.Min(2048, Math.Max(256, medio));
            int h = (int)Math.Round(w * aspecto);
            if (h > 2048) { h = 2048; w = (int)Math.Round(h / aspecto); }
            if (h < 64) h = 64;
            return (w, h);
        }

        /// <summary>Aponta a entidade RASTER da camada para um novo arquivo, criando-a na primeira
        /// vez; a definição anterior é descarregada e apagada.</summary>
        static void TrocarImagem(CamadaDinamica camada, string arquivo, Bbox bbox, GeorefTransform georef)
        {
            Document doc = camada.Doc;
            Database db = doc.Database;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                EntityFactory.GarantirCamada(tr, db, camada.NomeCamada);
                ObjectId dictId = RasterImageDef.GetImageDictionary(db);
                if (dictId.IsNull) dictId = RasterImageDef.CreateImageDictionary(db);
                var dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);

                // The definition name uses the same generation as the file name, so each swap adds
                // a new dictionary key.
                string nomeDef = $"GMDIN_{GeoJsonFactory.NomeCurto(camada.Alternate)}_{camada.Marca}_{camada.Geracao}";
                var def = new RasterImageDef { SourceFileName = arquivo };
                def.Load();
                // The definition goes into the image dictionary before being registered with the
                // transaction; the entity is pointed at its id below.
                ObjectId defId = dict.SetAt(nomeDef, def);
                tr.AddNewlyCreatedDBObject(def, true);

                // Canto inferior-esquerdo, canto inferior-direito (U) e canto superior-esquerdo (V).
                (double x1, double y1, _) = georef.MundoParaDesenho(bbox.MinX, bbox.MinY);
                (double x2, double y2, _) = georef.MundoParaDesenho(bbox.MaxX, bbox.MinY);
                (double x3, double y3, _) = georef.MundoParaDesenho(bbox.MinX, bbox.MaxY);
                // The origin is the lower-left corner, and the U and V vectors run to the
                // lower-right and upper-left corners. A rotated or scaled georef therefore carries
                // over to the picture.
                var orientacao = new CoordinateSystem3d(new Point3d(x1, y1, 0),
                    new Vector3d(x2 - x1, y2 - y1, 0), new Vector3d(x3 - x1, y3 - y1, 0));

                ObjectId imgId = camada.ImagemId;
                RasterImage imagemAntiga = null;
                if (!imgId.IsNull && !imgId.IsErased)
                    imagemAntiga = tr.GetObject(imgId, OpenMode.ForWrite, false, true) as RasterImage;

                BlockTableRecord ms;
                if (imagemAntiga is null)
                {
                    // Imagem nova: entra no espaço do modelo e vai para o fundo da ordem de desenho.
                    var img = new RasterImage { Layer = camada.NomeCamada }; img.SetDatabaseDefaults();
                    img.ImageDefId = defId;
                    img.Orientation = orientacao;
                    img.ShowImage = true;
                    img.DisplayOptions = ImageDisplayOptions.Show | ImageDisplayOptions.Transparent;
                    ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    ms.AppendEntity(img);
                    tr.AddNewlyCreatedDBObject(img, true);
                    // The association is made once both the entity and the definition are in the
                    // database.
                    img.AssociateRasterDef(def);
                    camada.ImagemId = img.ObjectId;
                    try
                    {
                        var drawOrder = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
                        var abaixo = new ObjectIdCollection();
                        abaixo.Add(img.ObjectId);
                        // If the draw order can't be changed, the image stays where it was
                        // appended.
                        drawOrder.MoveToBottom(abaixo);
                    }
                    catch { }
                }
                else
                {
                    // A entidade existente passa para a nova definição; a velha sai do dicionário.
                    ObjectId defAntiga = camada.DefId;
                    string nomeDefAntiga = camada.NomeDef;
                    // The entity moves to the new definition first. Only then is the old one
                    // unloaded, taken out of the dictionary by its stored name, and erased.
                    imagemAntiga.ImageDefId = defId;
                    imagemAntiga.Orientation = orientacao;
                    imagemAntiga.AssociateRasterDef(def);
                    try
                    {
                        if (!defAntiga.IsNull && !defAntiga.IsErased && nomeDefAntiga is not null)
                        {
                            var velha = (RasterImageDef)tr.GetObject(defAntiga, OpenMode.ForWrite);
                            velha.Unload(true);
                            if (dict.Contains(nomeDefAntiga)) dict.Remove(nomeDefAntiga);
                            velha.Erase();
                        }
                    }
                    catch { }
                }

                camada.DefId = defId;
                camada.NomeDef = nomeDef;
                camada.Arquivo = arquivo;
                tr.Commit();
            }
        }

        /// <summary>Apaga as gerações antigas desta camada — fica só o arquivo atual.</summary>
        static void ApagarAntigos(string pasta, CamadaDinamica camada)
        {
            try
            {
                string prefixo = GeoJsonFactory.NomeCurto(camada.Alternate) + "_";
                foreach (string arquivo in Directory.GetFiles(pasta, prefixo + "*.*"))
                {
                    if (string.Equals(arquivo, camada.Arquivo, StringComparison.OrdinalIgnoreCase)) continue;
                    try { File.Delete(arquivo); } catch { }
                }
            }
            catch { }
        }
    }
}
