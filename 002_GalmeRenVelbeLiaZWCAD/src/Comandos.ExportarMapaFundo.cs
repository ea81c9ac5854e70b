/*
 * Exports drawing entities through an external GDAL host process, and places or removes a
 * background map under the drawing. For export, entity ids are gathered from a screen selection,
 * from one layer or from all of model space. They are written to a temporary GeoJSON, which is
 * handed to the external process with the chosen driver and the source and target EPSG codes,
 * under a cancellable progress display. For the background map, a WMS raster goes through
 * MapaTiles and any other base through MapaFundo; both branches first store a georeference if the
 * drawing has none, check units and may reframe the view. The static PluginApp members Auth,
 * Catalogo, Datasets and Capabilities are filled lazily here and read by the framing helpers.
 */
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using GalmeRen.VelbeLia.Core;
using System.IO;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using Teigha.Runtime;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Geometria;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.Core.Offline;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Layers;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ui;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        #region Exportar dados do desenho
        // Exporta entidades do desenho para o formato escolhido, reprojetado se pedido. A escrita
        // passa pelo processo externo do GDAL a partir de um GeoJSON temporário.
        private async System.Threading.Tasks.Task Exportar()
        {
            if (!LicencaGuarda.Ok()) return;
            // The executable is checked before any prompt, so the user is not walked through
            // selection, format and file name only to fail at the conversion step.
            if (OgrExterno.CaminhoExe() == null)
            {
                Mensagem.Mostrar(null,
                    "O motor de formatos (VelbeLia.GdalHost.exe) não foi encontrado na pasta do plugin. Reinstale o GeoMunicípios.",
                    "Exportar dados", Mensagem.Tipo.Erro);
                return;
            }

            // Its Epsg is the source CRS for both the GeoJSON generation and the external
            // conversion.
            var georefSrc = LerGeoref();

            // Index 0 is screen selection, 1 is one layer and 2 is the whole drawing; Cancel (3)
            // or any other returned value ends the command.
            int opcao = Mensagem.Escolher(null,
                "O que você quer exportar?",
                "Exportar dados", Mensagem.Tipo.Pergunta,
                "Seleção na tela", "Uma camada", "Todo o desenho", "Cancelar");
            List<ObjectId> ids;
            if (opcao == 0) ids = PedirSelecao();
            else if (opcao == 1) ids = PedirCamada();
            else if (opcao == 2) ids = PedirTudo();
            else return;
            // Null comes from a cancelled prompt in PedirSelecao or PedirCamada; an empty list
            // comes from an empty layer or model space.
            if (ids == null || ids.Count == 0)
            {
                Mensagem.Mostrar(null, "Nada selecionado para exportar.", "Exportar dados", Mensagem.Tipo.Aviso);
                return;
            }

            FormatoInfo fmt;
            using (var dlg = new FormatoForm(false))
            {
                // Only OK continues, and Selecionado is then taken as set, as the null-forgiving
                // operator shows.
                if (Application.ShowModalDialog(dlg) != System.Windows.Forms.DialogResult.OK) return;
                fmt = dlg.Selecionado!;
            }

            // OverwritePrompt makes the dialog confirm replacing an existing file, because the
            // external process writes straight to this path.
            using var sfd = new System.Windows.Forms.SaveFileDialog
            {
                Title = "Exportar — " + fmt.Nome,
                Filter = fmt.Filtro() + "|Todos os arquivos (*.*)|*.*",
                FileName = "exportado" + fmt.ExtensaoPadrao,
                OverwritePrompt = true
            };
            if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            string saida = sfd.FileName;

            // Sistema de coordenadas das entidades no desenho (CRS persistido no DWG).
            int epsgSrc = georefSrc.Epsg;
            // Buscar may return null for a code missing from the catalog, and the prompt then
            // shows "?" as the name.
            var crsSrc = CrsCatalog.Buscar(epsgSrc);

            // Pergunta se o destino é o mesmo ou um sistema projetado diferente.
            int sel = Mensagem.Escolher(null,
                $"Coordenadas do desenho: EPSG:{epsgSrc} — {crsSrc?.Nome ?? "?"}\n\n" +
                "Exportar mantendo esse sistema, ou reprojetar para outro?",
                "Coordenadas de saída", Mensagem.Tipo.Pergunta,
                "Manter EPSG:" + epsgSrc, "Reprojetar", "Cancelar");
            // The target defaults to the source, so "Manter" passes the same code twice.
            int epsgDst = epsgSrc;
            if (sel == 1)
            {
                // The CRS picker returns 0 when cancelled, so any value of 0 or less aborts before
                // anything is written.
                epsgDst = EscolherCrsOrigem(epsgSrc);
                if (epsgDst <= 0) return;
            }
            else if (sel != 0) return;

            // The GUID in "N" format (32 hex digits) keeps concurrent exports from sharing a temp
            // file; the finally block deletes it.
            string temp = Path.Combine(Path.GetTempPath(), "gm_export_" + Guid.NewGuid().ToString("N") + ".geojson");
            string tituloExp = "Exportar dados";
            string nomeArqExp = Path.GetFileName(saida);
            // Stage 0 and stage 1 of this progress display are the indexes used in the Etapa calls
            // below; its messages go to the command line.
            var prog = ProgressoTarefa.Iniciar(
                tituloExp,
                $"{nomeArqExp}  ·  {fmt.Nome}  ·  EPSG:{epsgSrc} → EPSG:{epsgDst}",
                m => Ed.WriteMessage(m),
                ("Lendo as entidades do desenho", 2),
                ("Convertendo com o GDAL", 8));
            // The returned token is checked between stages and passed to the external process, so
            // the user can stop either stage.
            var cExp = prog.PermitirCancelar("parando o GDAL…");
            // Set only once the external write starts, so a cancel during reading never deletes a
            // file already at the chosen path.
            bool gravando = false;
            try
            {
                prog.Etapa(0, ids.Count + " entidade(s)");
                // The return value counts the features actually written, which can be lower than
                // ids.Count; 0 means no entity produced a geometry.
                int n = GerarGeoJson(ids, georefSrc, temp);
                if (n == 0)
                {
                    prog.Falhar("Nenhuma geometria exportável.");
                    Mensagem.Mostrar(null, "Nenhuma geometria exportável na seleção.", "Exportar dados", Mensagem.Tipo.Aviso);
                    return;
                }
                // Checked here so a cancel during reading never starts the external process.
                cExp.ThrowIfCancellationRequested();
                prog.Etapa(1, n + " feição(ões) · processo externo (o CAD continua livre)");
                gravando = true;
                // The conversion runs in another process and is awaited, so the CAD stays
                // responsive while the driver and both EPSG codes are applied.
                await OgrExterno.ExportarAsync(temp, fmt.Driver, saida, epsgSrc, epsgDst, cExp);
                prog.Concluir($"{n} feição(ões)");
                Ed.WriteMessage($"\nGeoMunicípios · {n} feição(ões) exportadas para {Path.GetFileName(saida)} " +
                    $"({fmt.Nome}, EPSG:{epsgSrc} → EPSG:{epsgDst}).\n");
                Mensagem.Mostrar(null, $"{n} feição(ões) exportadas para:\n{saida}",
                    "Exportar dados", Mensagem.Tipo.Sucesso);
            }
            catch (OperationCanceledException)
            {
                prog.Falhar("Cancelado.");
                // Removing partial output is best effort; a failure to delete is swallowed so the
                // cancel message still prints.
                if (gravando) { try { if (File.Exists(saida)) File.Delete(saida); } catch { } }
                Ed.WriteMessage("\nGeoMunicípios · exportação cancelada.\n");
            }
            catch (System.Exception ex)
            {
                prog.Falhar(ex.Message);
                Mensagem.Mostrar(null, "Falha ao exportar:\n" + ex.Message, "Exportar dados", Mensagem.Tipo.Erro);
            }
            finally
            {
                // Runs on every exit, including the early return when n is 0, so the progress
                // display and the temp GeoJSON never outlive the command.
                prog.Dispose();
                try { File.Delete(temp); } catch { }
            }
        }
        #endregion

        #region Mapa de fundo
        // Escolhe o mapa de fundo: camada WMS (on-line em tiles ou ortofoto offline) ou uma base
        // que acompanha o zoom; também remove o mapa atual.
        [CommandMethod("GMMAPAFUNDO")]
        public async void MapaDeFundo()
        {
            // An async void command cannot pass exceptions to its caller, so everything, including
            // the code after each await, is wrapped and routed to Erro.
            try
            {
                if (!LicencaGuarda.Ok()) return;
                if (OgrExterno.CaminhoExe() == null)
                {
                    Mensagem.Mostrar(null,
                        "O motor de coordenadas (VelbeLia.GdalHost.exe) não foi encontrado na pasta do plugin. Reinstale o GeoMunicípios.",
                        "Mapa de fundo", Mensagem.Tipo.Erro);
                    return;
                }

                var georef = LerGeoref();
                if (PluginApp.Auth == null)
                {
                    // A failed automatic connection is ignored; Auth stays null and the dialog
                    // still opens.
                    try { AutoConexao.TentarAgora(); } catch { }
                }
                // The dataset list is fetched only when authenticated, not yet cached and a
                // catalog exists; it later feeds EnquadrarNoFuso, and a failure just leaves it
                // null.
                if (PluginApp.Auth != null && PluginApp.Datasets == null && PluginApp.Catalogo is { } cat)
                {
                    try { PluginApp.GuardarDatasets(cat, await cat.ListarDatasetsAsync()); } catch { }
                }

                // The dialog preselects the active base's source or, without one, the current tile
                // key.
                using (var dlg = new MapaFundoForm(
                           MapaFundo.Ativo ? MapaFundo.FonteAtual : MapaTiles.ChaveAtual))
                {
                    if (Application.ShowModalDialog(dlg) != System.Windows.Forms.DialogResult.OK) return;
                    // Removal clears both mechanisms, whichever one is active.
                    if (dlg.Remover)
                    {
                        MapaFundo.Desativar();
                        MapaTiles.Limpar();
                        Ed.WriteMessage("\nGeoMunicípios · mapa de fundo removido.\n");
                        return;
                    }
                    // OK without a selection does nothing.
                    if (dlg.Selecionada == null) return;

                    // WMS oficial escolhido: raster on-line no árbitro (acompanha o zoom, georreferenciado).
                    if (dlg.Selecionada.EhWms && dlg.Selecionada.Raster is { } ds)
                    {
                        // Decides both whether capabilities are loaded and whether tiles come
                        // on-line or from the offline orthophoto.
                        bool online = PluginApp.Auth != null && PluginApp.Auth.EstaConectado;
                        if (online)
                        {
                            try
                            {
                                // The capabilities client is created once and reused; a load
                                // failure only warns, and the extent then falls back to
                                // MapaTiles.ExtensaoAtual.
                                PluginApp.Capabilities ??= new Core.Api.WmsCapabilitiesClient(PluginApp.Auth);
                                await PluginApp.Capabilities.CarregarAsync();
                            }
                            catch (System.Exception ex) { Ed.WriteMessage("\nAviso: não li as extensões (" + ex.Message + ")."); }
                        }
                        // Desenho ainda sem georreferência gravada: adota o EPSG oferecido pelo raster.
                        using (var lk = Application.DocumentManager.MdiActiveDocument.LockDocument())
                        {
                            // Only a drawing with no stored georeference adopts the raster's CRS;
                            // a stored one is kept even if it differs.
                            if (XDataHelper.LerGeoref() == null)
                            {
                                // The new transform sets only Epsg, and the local georef is
                                // replaced so the tile layer and the zoom use the adopted code.
                                int epsgRaster = EpsgDoRaster(ds.Alternate, georef.Epsg);
                                georef = new GeorefTransform { Epsg = epsgRaster };
                                XDataHelper.GravarGeoref(georef);
                                Ed.WriteMessage($"\nGeoMunicípios · sistema de coordenadas adotado do recurso: EPSG:{epsgRaster}.");
                            }
                            // Rereads the georeference just stored, so the unit check sees the
                            // adopted EPSG.
                            GarantirMetros();
                            // IMAGEFRAME 0 hides the frames around raster images; a failure to set
                            // it is ignored.
                            try { Application.SetSystemVariable("IMAGEFRAME", (short)0); } catch { }
                        }
                        Ed.WriteMessage("\nGeoMunicípios · adicionando " + dlg.Selecionada.Nome
                            + (online ? " on-line (tiles WMTS)..." : " da ortofoto offline..."));
                        await MapaTiles.AdicionarAsync(ds, georef, georef.Epsg);
                        // Checked after adding, since only then is it known whether the offline
                        // copy was used and is outdated.
                        if (MapaTiles.OfflineDesatualizada)
                            Ed.WriteMessage("\nAviso: a ortofoto offline desta camada está desatualizada (a ortofoto mudou no servidor). Baixe de novo em \"Ortofoto Offline\".");
                        // Enquadra o mapa inteiro (extensão em metros) + recompõe após o zoom cessar.
                        var extWms = (online ? PluginApp.Capabilities?.Extensao(ds.Alternate, georef.Epsg) : null)
                                     ?? MapaTiles.ExtensaoAtual;
                        // The capabilities extent is used only on-line; without it and without a
                        // tile extent the view is left as it is. Refreshing after the zoom makes
                        // the tiles match the new view.
                        if (extWms != null)
                        {
                            ZoomParaExtensao(extWms, georef);
                            await MapaTiles.ForcarAtualizarAsync();
                        }
                        Ed.WriteMessage("\nGeoMunicípios · raster on-line no desenho (acompanha o zoom).\n");
                        return;
                    }

                    // Desenho ainda sem georreferência gravada: grava o CRS atual e informa qual foi adotado.
                    using (var lk = Application.DocumentManager.MdiActiveDocument.LockDocument())
                    {
                        // Stores the georeference that LerGeoref returned, so later commands read
                        // the same CRS.
                        if (XDataHelper.LerGeoref() == null)
                        {
                            XDataHelper.GravarGeoref(georef);
                            var crsAdotado = CrsCatalog.Buscar(georef.Epsg);
                            Ed.WriteMessage($"\nGeoMunicípios · sistema de coordenadas adotado: EPSG:{georef.Epsg}"
                                            + (crsAdotado != null ? " (" + crsAdotado.Nome + ")" : "")
                                            + " — mude em \"Sistema de Coordenadas\" se precisar.");
                        }
                        // Uses the in-memory georef rather than rereading it, unlike the WMS
                        // branch.
                        GarantirUnidade(georef);
                        try { Application.SetSystemVariable("IMAGEFRAME", (short)0); } catch { }
                    }
                    // Reframes before activation so the base starts from a view inside the zone.
                    EnquadrarNoFuso(georef);
                    MapaFundo.Ativar(dlg.Selecionada, georef);
                    Ed.WriteMessage("\nGeoMunicípios · mapa de fundo: " + dlg.Selecionada.Chave + " (acompanha o zoom).\n");
                }
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        // Se a vista atual cai fora do fuso UTM do desenho, enquadra as camadas do município
        // que caem nesse fuso ou, sem elas, o fuso inteiro.
        private static void EnquadrarNoFuso(GeorefTransform georef)
        {
            try
            {
                // Yields the zone's easting and northing bounds, its number and hemisphere; false
                // means a non-UTM CRS.
                if (!ProjecaoUtm.AreaValida(georef.Epsg, out double eMin, out double nMin, out double eMax, out double nMax,
                                            out int fuso, out bool sul))
                    return; // CRS sem área UTM: não reenquadra.
                // Centre and width of the current view, in drawing units; only the centre is
                // converted to world coordinates.
                double cx, cy, alt;
                using (var vIni = Application.DocumentManager.MdiActiveDocument.Editor.GetCurrentView())
                { cx = vIni.CenterPoint.X; cy = vIni.CenterPoint.Y; alt = vIni.Width; }
                var (vx, vy, _) = georef.DesenhoParaMundo(cx, cy, 0);
                // The view must be centred inside the zone and narrower than three zone widths;
                // with eMin 166000 and eMax 834000 the limit is 2,004,000, so a wider view counts
                // as outside even when centred.
                bool noFuso = vx >= eMin && vx <= eMax && vy >= nMin && vy <= nMax && alt < (eMax - eMin) * 3;
                if (noFuso) return; // vista já dentro do fuso — não mexe.
                // Fora do fuso: junta os cantos das camadas que caem dentro do fuso.
                Bbox ext = null;
                // A null Datasets, when the list was never loaded, is treated as empty.
                foreach (var d in PluginApp.Datasets ?? System.Linq.Enumerable.Empty<DatasetGeoNode>())
                {
                    var b = d.BboxGeografico;
                    if (b == null) continue;
                    // Each corner of each geographic box is projected; corners that fail or fall
                    // outside the zone are skipped, so the union covers only in-zone corners.
                    foreach (var (px, py) in new[] { (b.MinX, b.MinY), (b.MaxX, b.MinY), (b.MaxX, b.MaxY), (b.MinX, b.MaxY) })
                    {
                        if (!ProjecaoUtm.TentarProjetar(georef.Epsg, px, py, out double ex, out double ny)) continue;
                        if (ex < eMin || ex > eMax || ny < nMin || ny > nMax) continue;
                        if (ext == null) { ext = new Bbox { MinX = ex, MinY = ny, MaxX = ex, MaxY = ny }; }
                        else { ext.MinX = Math.Min(ext.MinX, ex); ext.MinY = Math.Min(ext.MinY, ny); ext.MaxX = Math.Max(ext.MaxX, ex); ext.MaxY = Math.Max(ext.MaxY, ny); }
                    }
                }
                string onde;
                // Needs positive width and height: a single in-zone corner gives a zero-size box
                // and falls back to the whole zone.
                if (ext != null && ext.MaxX > ext.MinX && ext.MaxY > ext.MinY)
                    onde = "nas camadas do município";
                else
                {
                    // Fora de qualquer camada: enquadra o fuso inteiro.
                    ext = sul
                        ? new Bbox { MinX = 166_000, MinY = 6_100_000, MaxX = 834_000, MaxY = 10_000_000 }
                        : new Bbox { MinX = 166_000, MinY = 0, MaxX = 834_000, MaxY = 4_000_000 };
                    // Reports the zone number, the hemisphere letter and the central meridian with
                    // no decimals.
                    onde = $"no fuso {fuso}{(sul ? "S" : "N")} (meridiano central {ProjecaoUtm.MeridianoCentral(georef.Epsg):0}°)";
                }
                ZoomParaExtensao(ext, georef);
                Ed.WriteMessage("\n  vista estava fora do fuso — enquadrada " + onde + ". Aproxime o zoom para ver os detalhes.");
            }
            catch { }
        }

        // EPSG do desenho a partir do raster adotado: o primeiro CRS do WMS que não é 4326/3857/900913.
        // Sem capabilities, cai no padrão do desenho.
        private static int EpsgDoRaster(string alternate, int padrao)
        {
            try
            {
                // CrsDisponiveis may be null when capabilities were never loaded, which falls
                // through to padrao.
                var disponiveis = PluginApp.Capabilities?.CrsDisponiveis(alternate)?.ToList();
                if (disponiveis is { Count: > 0 })
                {
                    // FirstOrDefault gives 0 when every code is excluded: [4326, 3857, 31983]
                    // gives 31983, while [4326, 3857] gives 0 and thus padrao.
                    int projetado = disponiveis.FirstOrDefault(e => e != 4326 && e != 3857 && e != 900913);
                    return projetado != 0 ? projetado : padrao;
                }
            }
            catch { }
            return padrao;
        }

        /// <summary>
        /// Applies GarantirUnidade to the georeference returned by LerGeoref.
        /// </summary>
        private static void GarantirMetros()
            => GarantirUnidade(LerGeoref());

        // Versão pelo CRS: em CRS geográfico (graus) só avisa; em CRS projetado ajusta a unidade
        // do desenho para metros.
        internal static void GarantirUnidade(GalmeRen.VelbeLia.Core.Georef.GeorefTransform? georef)
        {
            try
            {
                // Without a georeference the fallback code is used only in the messages and counts
                // as projected.
                int epsg = georef?.Epsg ?? 31982; // sem georreferência: SIRGAS 2000 / UTM 22S
                // Only these four codes count as geographic; any other code, including unknown
                // ones, leads to the unit change.
                bool crsGeografico = epsg is 4326 or 4674 or 4618 or 4989; // CRS geográficos (graus)
                if (crsGeografico)
                {
                    Ed.WriteMessage($"\n  ⚠ o desenho está georreferenciado em EPSG:{epsg} (graus). " +
                        $"Use um CRS projetado em metros (ex.: SIRGAS 2000 / UTM 22S = EPSG:31982) em \"Sistema de Coordenadas\".");
                    return;
                }
                // Only INSUNITS changes; existing geometry is not scaled. For example, 4
                // (millimetres) becomes Meters and the message reads "milímetros → EPSG:…".
                int ins = Convert.ToInt32(Application.GetSystemVariable("INSUNITS"));
                if (ins != (int)UnitsValue.Meters)
                {
                    Application.SetSystemVariable("INSUNITS", (short)UnitsValue.Meters);
                    Ed.WriteMessage($"\n  unidade do desenho ajustada para METROS ({NomeInsUnits(ins)} → EPSG:{epsg}).");
                }
            }
            catch { }
        }

        /// <summary>
        /// Names INSUNITS codes 0 to 7; any other code prints as "unidade N".
        /// </summary>
        private static string NomeInsUnits(int u) => u switch
        {
            0 => "sem unidade", 1 => "polegadas", 2 => "pés", 3 => "milhas", 4 => "milímetros",
            5 => "centímetros", 6 => "metros", 7 => "quilômetros", _ => "unidade " + u,
        };

        // Zoom na extensão em coordenadas do mundo (UTM): cantos → desenho → janela com folga de 3%.
        private static void ZoomParaExtensao(Bbox ext, GeorefTransform georef)
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // Each corner is converted on its own, and min/max is taken below so the window is
                // valid whatever the orientation of the converted corners.
                var (x1, y1, _) = georef.MundoParaDesenho(ext.MinX, ext.MinY, 0);
                var (x2, y2, _) = georef.MundoParaDesenho(ext.MaxX, ext.MaxY, 0);
                double xMin = Math.Min(x1, x2), xMax = Math.Max(x1, x2);
                double yMin = Math.Min(y1, y2), yMax = Math.Max(y1, y2);
                double w = xMax - xMin, h = yMax - yMin;
                // A degenerate extent, a line or a point, leaves the view unchanged.
                if (w <= 0 || h <= 0) return;
                using var view = VistaHelper.Nova();
                view.CenterPoint = new Point2d((xMin + xMax) / 2.0, (yMin + yMax) / 2.0);
                // For example, w = 1000 gives a width of 1060, with 30 on each side.
                view.Width = w * 1.06;   // 3% de folga de cada lado
                view.Height = h * 1.06;
                VistaHelper.Aplicar(doc.Editor, view);
                // A failed regen is ignored, since the view has already been applied.
                try { VistaHelper.Regen(doc.Editor); } catch { }
            }
            catch { }
        }
        #endregion

        #region Mapa on-line (tiles)
        // Diagnóstico: estado do mapa de tiles e a última falha.
        [CommandMethod("GMTILEDIAG")]
        public void TileDiag()
        {
            // Null level or failure text prints as "-".
            if (!LicencaGuarda.Ok()) return;
            Ed.WriteMessage("\nGeoMunicípios · mapa de tiles\n" +
                "  ativo    : " + MapaTiles.Ativo + "\n" +
                "  tiles    : " + MapaTiles.Quantidade + "\n" +
                "  colocados: " + MapaTiles.Colocados + "\n" +
                "  falhas   : " + MapaTiles.Falhas + "\n" +
                "  nivel    : " + (MapaTiles.UltimoNivel ?? "-") + "\n" +
                "  ult.falha: " + (MapaTiles.UltimaFalha ?? "-") + "\n");
        }
        #endregion

        #region Auxiliares
        /// <summary>
        /// Returns 0 both for Cancel and for OK with nothing selected; callers treat 0 or less as
        /// cancellation.
        /// </summary>
        private static int EscolherCrsOrigem(int sugestao)
        {
            using var dlg = new CrsForm(sugestao);
            if (Application.ShowModalDialog(dlg) != System.Windows.Forms.DialogResult.OK) return 0;
            return dlg.Selecionado?.Codigo ?? 0;
        }

        // GeoJSON → features do Core, com os atributos achatados.
        private static List<Feature> LerFeaturesGeoJson(string caminho, string arquivoOrigem)
        {
            var lista = new List<Feature>();
            // Reads the whole file into memory; a missing or non-array "features" returns an empty
            // list.
            var root = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(caminho));
            if (root["features"] is not Newtonsoft.Json.Linq.JArray fs) return lista;

            // For example, "lotes.geojson" gives the layer name "lotes".
            string? camOrig = Path.GetFileNameWithoutExtension(arquivoOrigem);
            foreach (var t in fs)
            {
                if (t is not Newtonsoft.Json.Linq.JObject fo) continue;
                var geom = fo["geometry"];
                // Features with missing or null geometry are skipped, not added empty.
                if (geom == null || geom.Type == Newtonsoft.Json.Linq.JTokenType.Null) continue;
                // Geometry is kept as compact GeoJSON text.
                var f = new Feature { Camada = camOrig, GeometriaGeoJson = geom.ToString(Newtonsoft.Json.Formatting.None) };
                if (fo["properties"] is Newtonsoft.Json.Linq.JObject p)
                    foreach (var pr in p.Properties())
                    {
                        // A propriedade _camada separa sub-camadas num só GeoJSON: a feição vai para
                        // a camada "<arquivo>_<_camada>".
                        if (pr.Name == "_camada")
                        {
                            // For example, "_camada": "vias" in lotes.geojson gives layer
                            // "lotes_vias"; _camada itself is not stored as an attribute.
                            f.Camada = camOrig + "_" + pr.Value;
                            continue;
                        }
                        // Scalar values are stored as their raw .NET value; objects and arrays are
                        // stored as JSON text.
                        f.Atributos[pr.Name] = pr.Value is Newtonsoft.Json.Linq.JValue jv ? jv.Value : pr.Value?.ToString();
                    }
                lista.Add(f);
            }
            return lista;
        }

        private static List<ObjectId>? PedirSelecao()
        {
            var sel = Ed.SelectImplied(); // seleção prévia (PICKFIRST)
            PromptSelectionResult psr;
            // A non-empty pre-selection (PICKFIRST) is used without asking; otherwise the user is
            // prompted.
            if (sel.Status == PromptStatus.OK && sel.Value != null && sel.Value.Count > 0) psr = sel;
            else
            {
                Ed.WriteMessage("\nSelecione as entidades a exportar e tecle ENTER:");
                psr = Ed.GetSelection();
            }
            // Cancel or an empty response returns null, which the caller reports as nothing
            // selected.
            if (psr.Status != PromptStatus.OK || psr.Value == null) return null;
            return new List<ObjectId>(psr.Value.GetObjectIds());
        }

        private static List<ObjectId>? PedirCamada()
        {
            var per = Ed.GetEntity("\nClique numa entidade da camada a exportar:");
            if (per.Status != PromptStatus.OK) return null;
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            var ids = new List<ObjectId>();
            string? nomeCamada;
            using (var t = db.TransactionManager.StartTransaction())
            {
                // A picked object that is not an Entity returns null.
                var ent = t.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                if (ent == null) { t.Commit(); return null; }
                nomeCamada = ent.Layer;
                var ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Only model space is scanned, and layer names are compared ignoring case, so
                // "Lotes" and "LOTES" count as one layer.
                foreach (ObjectId objId in ms)
                {
                    var e = t.GetObject(objId, OpenMode.ForRead) as Entity;
                    if (e != null && string.Equals(e.Layer, nomeCamada, StringComparison.OrdinalIgnoreCase))
                        ids.Add(objId);
                }
                // The transaction only reads, and committing ends it.
                t.Commit();
            }
            Ed.WriteMessage($"\n  camada '{nomeCamada}': {ids.Count} entidade(s).");
            return ids;
        }

        private static List<ObjectId> PedirTudo()
        {
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            var ids = new List<ObjectId>();
            using (var t = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Every model-space object is taken; GerarGeoJson decides which ones become
                // features, so its count may be lower.
                foreach (ObjectId objId in ms) ids.Add(objId);
                t.Commit();
            }
            Ed.WriteMessage($"\n  desenho inteiro: {ids.Count} entidade(s).");
            return ids;
        }
        #endregion
    }
}
