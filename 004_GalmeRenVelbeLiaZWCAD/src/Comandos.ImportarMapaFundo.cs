/*
 * Provides two workflows of the command class. Importar checks the licence and the external GDAL
 * host, reads file metadata, makes the user confirm or pick the source CRS, converts the file to a
 * temporary GeoJSON in the drawing's CRS, parses it off the UI thread and draws it inside one undo
 * group. MapaFundo (GMMAPAFUNDO) lets the user choose, replace or remove a background map: WMS
 * resources become raster tiles that follow the zoom, and the rest are activated as a managed
 * background layer. Both take the drawing CRS from LerGeoref and store it in the drawing only when
 * none is saved yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Ap = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.EditorInput;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// The import runs in stages: file choice, GDAL metadata read, CRS confirmation,
        /// conversion, parsing, then drawing. Cancelling at any stage returns without touching the
        /// drawing, and errors are shown in a message box instead of being rethrown.
        /// </summary>
        public async Task Importar()
        {
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            // A null path means the host executable is absent, and every later step needs it, so
            // the check comes before the file dialog.
            if (Core.Formatos.OgrExterno.CaminhoExe() == null)
            {
                Mensagem.Mostrar(null, "O motor de formatos (VelbeLia.GdalHost.exe) não foi encontrado na pasta do plugin. Reinstale o GeoMunicípios.", "Importar dados");
                return;
            }
            // The drawing's EPSG is always the conversion target, and it is also the starting
            // choice in the picker when the file has no CRS of its own.
            var georef = LerGeoref();
            int epsgDestino = georef.Epsg;
            Entidades.Diag.M("Importar: abrindo a escolha do arquivo");

            string arquivo;
            using (var dlg = new OpenFileDialog
            {
                Title = "Importar dados espaciais",
                Filter = Core.Formatos.CatalogoFormatos.FiltroCompleto(matriciais: true),  // <- o filtro traz todas as extensões
                CheckFileExists = true,
                Multiselect = false
            })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                arquivo = dlg.FileName;
            }
            // Integer division rounds the size down, e.g. a 1536-byte file is logged as 1 KB.
            Entidades.Diag.M($"Importar: arquivo escolhido ({new FileInfo(arquivo).Length / 1024} KB)");
            Ed.WriteMessage($"\nGeoMunicípios · lendo {Path.GetFileName(arquivo)}...");

            // depois de escolher o arquivo
            Core.Formatos.InfoArquivo info;
            try
            {
                // The metadata read gets a cancellation token from ComProgressoGdal. A cancel
                // surfaces as OperationCanceledException and any other failure shows its message,
                // and both end the command.
                info = await ComProgressoGdal("Importar dados", $"lendo {Path.GetFileName(arquivo)}",
                    "Lendo o arquivo (GDAL)",
                    ct => Core.Formatos.OgrExterno.InfoAsync(arquivo, ct));
            }
            catch (OperationCanceledException)
            {
                Ed.WriteMessage("\nGeoMunicípios · importação cancelada.\n"); return;
            }
            catch (Exception ex)
            {
                Mensagem.Mostrar(null, ex.Message, "Importar dados");
                return;
            }
            Entidades.Diag.M($"Importar: info lido ({info.Feicoes} feicoes, EPSG {info.Epsg})");

            // arquivos sem CRS (CSV de coordenadas, dump de mapserver...) não trazem o sistema:
            // a escolha da origem é OBRIGATÓRIA antes de converter — nunca suposição em silêncio
            int epsgOrigem = info.Epsg;
            // Buscar can return null for an unknown code, which is why the dialog text falls back
            // to "?".
            var destino = CrsCatalog.Buscar(epsgDestino);
            if (epsgOrigem > 0)
            {
                var origem = CrsCatalog.Buscar(epsgOrigem);
                // Escolher returns the index of the chosen button: 0 confirms, 1 opens the CRS
                // picker, and any other value (Cancelar or closing the window) ends the command.
                var r = Mensagem.Escolher(null,
                    $"Origem detectada no arquivo: EPSG:{epsgOrigem} — {origem?.Nome ?? "?"}\n" +
                    $"Destino (desenho): EPSG:{epsgDestino} — {destino?.Nome ?? "?"}\n\n" +
                    $"{info.Feicoes} feição(ões) · {info.Camadas} camada(s)" + (string.IsNullOrEmpty(info.Geometria) ? "" : $" · {info.Geometria}"),
                    "Confirmar coordenadas", Mensagem.Tipo.Pergunta,
                    new[] { "Confirmar", "Trocar origem", "Cancelar" });
                if (r == 1)
                {
                    // The picker opens on the detected EPSG, and a result of zero or less means
                    // the user gave up.
                    epsgOrigem = EscolherCrsOrigem(epsgOrigem);
                    if (epsgOrigem <= 0) return;
                }
                else if (r != 0)
                    return;
            }
            else
            {
                Mensagem.Mostrar(null,
                    "O arquivo não traz o sistema de coordenadas. Escolha o de ORIGEM na próxima janela.",
                    "Coordenadas", Mensagem.Tipo.Aviso);
                // With no EPSG in the file (zero or less), the picker starts on the drawing's EPSG
                // so the user always chooses the source explicitly.
                epsgOrigem = EscolherCrsOrigem(epsgDestino);
                if (epsgOrigem <= 0) return;
            }

            // GDAL e leitura fora da thread da UI;
            // o indicador de progresso é o do padrão já usado no raster (ProgressoTarefa)
            string temp = Path.Combine(Path.GetTempPath(), "gm_import_" + Guid.NewGuid().ToString("N") + ".geojson");
            // The GUID in the temporary name keeps runs from sharing a file, and the outer finally
            // deletes it whatever the outcome.
            List<Feature> features = null;

            // The three named stages are addressed later by index through Etapa(0), Etapa(1) and
            // Etapa(2), so their order here must match those calls.
            var prog = ProgressoTarefa.Iniciar("Importar dados",
                $"{Path.GetFileName(arquivo)}  ·  EPSG:{epsgOrigem} → EPSG:{epsgDestino}",
                Ed.WriteMessage,
                ("Convertendo com o GDAL", 8),
                ("Lendo as feições", 2),
                ("Desenhando no CAD", 3));
            // The same token goes to the GDAL conversion and is checked again after parsing, so a
            // cancel that arrives too late to stop GDAL still prevents drawing.
            var ct = prog.PermitirCancelar("parando o GDAL…");
            try
            {
                prog.Etapa(0, "processo externo (o CAD continua livre)");
                // GDAL reprojects from epsgOrigem to epsgDestino and writes the result to the
                // temporary GeoJSON, which is read in the next stage.
                await Core.Formatos.OgrExterno.ImportarParaGeoJsonAsync(arquivo, epsgDestino, temp, epsgOrigem, ct);

                prog.Etapa(1);
                // Parsing runs on the thread pool so the CAD UI stays responsive while large files
                // load.
                features = await Task.Run(() => LerFeaturesGeoJson(temp, arquivo));
                ct.ThrowIfCancellationRequested();    // se não deu para cancelar o GDAL, aborta a descarga
                // An empty result counts as a failure: the progress shows it, a warning is shown,
                // nothing is drawn and the finally still deletes the temporary file.
                if (features.Count == 0)
                {
                    prog.Falhar("Nenhuma feição no arquivo.");
                    Mensagem.Mostrar(null, "Nenhuma feição foi encontrada no arquivo.", "Importar dados", Mensagem.Tipo.Aviso);
                    return;
                }
                prog.Etapa(2, $"{features.Count} feição(ões)");

                int criadas = 0;
                var docI = Ap.DocumentManager.MdiActiveDocument;
                // UNDO BE here and UNDO E in the finally bracket the whole import, so one undo
                // removes it and the group is closed even if drawing throws.
                docI.SendStringToExecute("._UNDO _BE ", true, false, false);
                try
                {
                    // Returning true tells NoComando3d that drawing is finished, and criadas
                    // receives the entity count reported in the summary.
                    await NoComando3d(() =>
                    {
                        criadas = DesenhaFeicoes.Desenhar(features);
                        // One drawing ends the loop (null would queue another batch); the zoom to
                        // extents right after it redraws the full view.
                        return true;
                    }, false);
                    ZoomExtensao();
                }
                finally { docI.SendStringToExecute("._UNDO _E ", true, false, false); }
                prog.Concluir($"{criadas} entidade(s)");
                Ed.WriteMessage($"\nGeoMunicípios · {features.Count} feição(ões), {criadas} entidade(s) importadas de {Path.GetFileName(arquivo)} (EPSG:{epsgOrigem} → EPSG:{epsgDestino}).\n");
            }
            catch (OperationCanceledException)
            {
                // This path is reached only before drawing completes, so the message can say
                // nothing entered the drawing.
                prog.Falhar("Cancelado: nada foi importado.");
                Ed.WriteMessage("\nGeoMunicípios · importação cancelada (nada entrou no desenho).\n");
                return;
            }
            catch (Exception ex)
            {
                prog.Falhar(ex.Message);
                Mensagem.Mostrar(null, $"Falha ao importar:\n{ex.Message}", "Importar dados");
                return;
            }
            finally
            {
                prog.Dispose();
                // A failed delete is swallowed so cleanup never hides the import result.
                try { File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// The method is async void, so no caller can observe its exceptions, and the outer try
        /// sends every failure to Erro.
        /// </summary>
        [CommandMethod("GMMAPAFUNDO")]
        public async void MapaFundo()
        {
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                if (Core.Formatos.OgrExterno.CaminhoExe() == null)
                {
                    Mensagem.Mostrar(null, "O motor de coordenadas (VelbeLia.GdalHost.exe) não foi encontrado na pasta do plugin. Reinstale o GeoMunicípios.", "Mapa de fundo");
                    return;
                }
                var georef = LerGeoref();
                // Without authentication an automatic connection is attempted, ignoring failures;
                // the dataset list is then fetched once when authenticated and not yet cached.
                if (PluginApp.Auth == null) { try { AutoConexao.TentarAgora(); } catch { } }
                var api = PluginApp.Catalogo;
                if (PluginApp.Auth != null && PluginApp.Datasets == null && api != null)
                    try { PluginApp.GuardarDatasets(api, await api.ListarDatasetsAsync()); } catch { }
                // se já gerenciamos uma camada (re-executado por acidente), o seletor já abre nela
                string atual = Entidades.MapaFundo.Ativo ? Entidades.MapaFundo.FonteAtual : MapaTiles.ChaveAtual;
                using var form = new MapaFundoForm(atual);
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != DialogResult.OK) return;
                // Removal clears both kinds of background, the managed layer and the tiles,
                // whichever was in use.
                if (form.Remover)
                {
                    Entidades.MapaFundo.Desativar();
                    MapaTiles.Limpar();
                    Ed.WriteMessage("\nGeoMunicípios · mapa de fundo removido.\n");
                    return;
                }
                if (form.Selecionada == null) return;

                // RASTER: tiles no desenho que acompanham o zoom
                if (form.Selecionada.EhWms && form.Selecionada.Raster is { } escolhido)
                {
                    // conectado: tiles on-line; senão, a ortofoto offline
                    var motor = PluginApp.Auth?.EstaConectado == true;
                    if (motor)
                    {
                        if (PluginApp.Capabilities == null)
                            PluginApp.Capabilities = new Core.Api.WmsCapabilitiesClient(PluginApp.Auth);
                        try { await PluginApp.Capabilities.CarregarAsync(); }
                        catch (Exception ex) { Ed.WriteMessage($"\nAviso: não li as extensões ({ex.Message})."); }
                    }
                    // The document is locked because georef data and system variables are written
                    // from an async continuation.
                    using (var docL = Ap.DocumentManager.MdiActiveDocument.LockDocument())
                    {
                        // só adota o sistema do recurso se o desenho ainda NÃO tem CRS gravado
                        if (Entidades.XDataHelper.LerGeoref() == null)
                        {
                            // The resource's alternate key and the drawing's current EPSG go to
                            // EpsgDoRaster, and the result becomes the stored georef used for tile
                            // placement below.
                            int epsgRaster = EpsgDoRaster(escolhido.Alternate, georef.Epsg);
                            georef = new GeorefTransform { Epsg = epsgRaster };
                            Entidades.XDataHelper.GravarGeoref(georef);
                            Ed.WriteMessage($"\nGeoMunicípios · sistema de coordenadas adotado do recurso: EPSG:{epsgRaster}.");
                        }
                        // os tiles são em metros: o desenho também
                        GarantirMetros();
                        // Setting IMAGEFRAME to 0 hides image borders around tiles, and a failure
                        // to set it is ignored.
                        try { Ap.SetSystemVariable("IMAGEFRAME", (short)0); } catch { }
                    }
                    Ed.WriteMessage($"\nGeoMunicípios · adicionando {form.Selecionada.Nome} " + (motor ? "on-line (tiles WMTS)..." : "da ortofoto offline..."));
                    Entidades.Diag.M("MapaDeFundo: antes AdicionarAsync");
                    await MapaTiles.AdicionarAsync(escolhido, georef, georef.Epsg);
                    Entidades.Diag.M($"MapaDeFundo: depois AdicionarAsync colocados={MapaTiles.Colocados} falhas={MapaTiles.Falhas} ult={MapaTiles.UltimaFalha}");
                    if (MapaTiles.OfflineDesatualizada)
                        Ed.WriteMessage("\nAviso: a ortofoto offline desta camada está desatualizada (a ortofoto mudou no servidor). Baixe de novo em \"Ortofoto Offline\".");
                    // The extent comes from the capabilities when online, otherwise from the tiles
                    // already placed; if neither exists the command skips the zoom and refresh.
                    var ext = (motor ? PluginApp.Capabilities?.Extensao(escolhido.Alternate, georef.Epsg) : null)
                              ?? MapaTiles.ExtensaoAtual;
                    if (ext != null)
                    {
                        ZoomParaExtensao(ext, georef);
                        await MapaTiles.ForcarAtualizarAsync();
                    }
                    Ed.WriteMessage("\nGeoMunicípios · raster on-line no desenho (acompanha o zoom).\n");
                    try { Ap.DocumentManager.MdiActiveDocument.SendStringToExecute("._ZOOM _E ", true, false, false); }
                    catch { }
                    return;
                }

                // On the layer path the drawing georef is likewise stored only if none exists, and
                // the units are then adjusted to it.
                using (var docM = Ap.DocumentManager.MdiActiveDocument.LockDocument())
                {
                    if (Entidades.XDataHelper.LerGeoref() == null)
                    {
                        Entidades.XDataHelper.GravarGeoref(georef);
                        var crs = Core.Crs.CrsCatalog.Buscar(georef.Epsg);
                        Ed.WriteMessage($"\nGeoMunicípios · sistema de coordenadas adotado: EPSG:{georef.Epsg}" +
                                        (crs != null ? $" ({crs.Nome})" : "") + " — mude em \"Sistema de Coordenadas\" se precisar.");
                    }
                    GarantirUnidade(georef);
                    try { Ap.SetSystemVariable("IMAGEFRAME", (short)0); } catch { }
                }
                // Framing must happen before Ativar, because a municipality in another UTM zone
                // would otherwise fall outside the view.
                EnquadrarNoFuso(georef);    // o município pode estar noutro fuso — sem isso, some do zoom
                Entidades.MapaFundo.Ativar(form.Selecionada, georef);
                Ed.WriteMessage($"\nGeoMunicípios · mapa de fundo: {form.Selecionada.Chave} (acompanha o zoom).\n");
            }
            catch (Exception ex) { Erro(ex); }
        }
    }
}
