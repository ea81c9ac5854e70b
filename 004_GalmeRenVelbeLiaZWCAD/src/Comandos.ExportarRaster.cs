/*
 * Two CAD commands that move geodata out through the external GDAL engine. Exportar gathers
 * entities by selection, layer or whole drawing and writes them to a temporary GeoJSON using the
 * drawing's georeference. The external process then converts that file to the chosen format and
 * EPSG, a half-written destination is deleted on cancel, and the temporary file is always removed.
 * EnviarRaster takes an image from disk or from the drawing, reads its header through GDAL and
 * settles which EPSG and corner window apply. It then hands the portal upload a step that sends a
 * ready GeoTIFF as is or converts to GeoTIFF first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// The order of steps matters: license, engine check, georeference, scope, format,
        /// destination and output system are all settled before any file is written. A cancel at
        /// any of these prompts returns with nothing to clean up.
        /// </summary>
        public async Task Exportar()
        {
            if (!LicencaGuarda.Ok()) return;
            // A null engine path stops the command before any dialog is shown.
            if (OgrExterno.CaminhoExe() == null)
            {
                Mensagem.Mostrar(null, "O motor de formatos (VelbeLia.GdalHost.exe) não foi encontrado na pasta do plugin. Reinstale o GeoMunicípios.",
                    "Exportar dados", Mensagem.Tipo.Erro);
                return;
            }

            // Its Epsg becomes the source system of the conversion and the default output system.
            var georef = LerGeoref();

            // O que exportar: a seleção na tela, uma camada ou o desenho inteiro.
            var escopo = Mensagem.Escolher(null,
                "O que você quer exportar?",
                "Exportar dados", Mensagem.Tipo.Pergunta,
                "Seleção na tela", "Uma camada", "Todo o desenho", "Cancelar");
            List<ObjectId> ids;
            // escopo is the button index: 0 selection, 1 layer, 2 whole drawing; "Cancelar" or any
            // other value returns.
            if (escopo == 0) ids = PedirSelecao();
            else if (escopo == 1) ids = PedirCamada();
            else if (escopo == 2) ids = PedirTudo();
            else return;
            // A null list covers a cancelled prompt; both null and an empty list end with a
            // warning.
            if (ids == null || ids.Count == 0)
            {
                Mensagem.Mostrar(null, "Nada selecionado para exportar.", "Exportar dados", Mensagem.Tipo.Aviso);
                return;
            }

            // O formato é escolhido primeiro; depois o destino.
            GalmeRen.VelbeLia.Core.Formatos.FormatoInfo formato;
            using (var dlgFmt = new GalmeRen.VelbeLia.ZWCAD.Ui.FormatoForm(false))
            {
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlgFmt) != System.Windows.Forms.DialogResult.OK) return;
                formato = dlgFmt.Selecionado;
            }

            // Destino
            string destino;
            // OverwritePrompt makes the user confirm replacing an existing file. The default name
            // joins "exportado" with the format's extension.
            using (var sfd = new System.Windows.Forms.SaveFileDialog
            {
                Title = $"Exportar — {formato.Nome}",
                Filter = formato.Filtro() + "|Todos os arquivos (*.*)|*.*",
                FileName = "exportado" + formato.ExtensaoPadrao,
                OverwritePrompt = true
            })
            {
                if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                destino = sfd.FileName;
            }

            // Sistema de saída: mantém o do desenho ou reprojeta para outro.
            int epsgDesenho = georef.Epsg; // sistema do DESENHO (a origem)
            // Starts equal to the drawing system, so choosing "Manter" (index 0) needs no change.
            int epsgSaida = epsgDesenho;
            {
                var c = CrsCatalog.Buscar(epsgDesenho);
                int escolha = Mensagem.Escolher(null,
                    $"Coordenadas do desenho: EPSG:{epsgDesenho} — {c?.Nome ?? "?"}\n\n" +
                    "Exportar mantendo esse sistema, ou reprojetar para outro?",
                    "Coordenadas de saída", Mensagem.Tipo.Pergunta,
                    $"Manter EPSG:{epsgDesenho}", "Reprojetar", "Cancelar");
                if (escolha == 1)
                {
                    // EscolherCrsOrigem is reused here to pick the output system; a result of zero
                    // or less counts as cancel.
                    epsgSaida = EscolherCrsOrigem(epsgDesenho);
                    if (epsgSaida <= 0) return;
                }
                else if (escolha != 0) return;
            }

            // O GDAL/ogr2ogr é um processo externo: o CAD continua livre e o
            // cancelar mata esse processo.
            string tmpGeojson = Path.Combine(Path.GetTempPath(), "gm_export_" + Guid.NewGuid().ToString("N") + ".geojson");
            ProgressoTarefa prog = ProgressoTarefa.Iniciar(
                "Exportar dados", Path.GetFileName(destino) + $"  ·  {formato.Nome}  ·  EPSG:{epsgDesenho} → EPSG:{epsgSaida}",
                Ed.WriteMessage,
                ("Lendo as entidades do desenho", 2),
                ("Convertendo com o GDAL", 8));
            // The same token is checked after the GeoJSON is written and passed to the external
            // process, so cancelling can stop it mid-conversion.
            CancellationToken cancelar = prog.PermitirCancelar("parando o GDAL…");
            bool foiConvertido = false; // o arquivo pela metade tem de sumir ao cancelar
            try
            {
                prog.Etapa(0, $"{ids.Count} entidade(s)");
                // Returns the number of features written. The early return at zero still runs the
                // finally block, which disposes the progress and deletes the temporary file.
                int n = GerarGeoJson(ids, georef, tmpGeojson);
                if (n == 0)
                {
                    prog.Falhar("Nenhuma geometria exportável.");
                    Mensagem.Mostrar(null, "Nenhuma geometria exportável na seleção.", "Exportar dados", Mensagem.Tipo.Aviso);
                    return;
                }
                // A cancel requested while entities were read is only noticed here, while
                // foiConvertido is still false. That way an existing file at the destination is
                // not deleted.
                cancelar.ThrowIfCancellationRequested();

                prog.Etapa(1, $"{n} feição(ões) · processo externo (o CAD continua livre)");
                // Set before the await so that a cancel during conversion removes the partial
                // destination file.
                foiConvertido = true;
                // Both systems are passed, the drawing's as source and the chosen one as target,
                // with the GeoJSON as input.
                await OgrExterno.ExportarAsync(tmpGeojson, formato.Driver, destino, epsgDesenho, epsgSaida, cancelar);

                prog.Concluir($"{n} feição(ões)");
                Ed.WriteMessage($"\nGeoMunicípios · {n} feição(ões) exportadas para {Path.GetFileName(destino)} " +
                    $"({formato.Nome}, EPSG:{epsgDesenho} → EPSG:{epsgSaida}).\n");

                Mensagem.Mostrar(null, $"{n} feição(ões) exportadas para:\n{destino}",
                    "Exportar dados", Mensagem.Tipo.Sucesso);
            }
            catch (OperationCanceledException)
            {
                // Cancelling shows no dialog, only the progress failure and a command-line
                // message.
                prog.Falhar("Cancelado.");
                // O arquivo interrompido pela metade não vale: sai.
                if (foiConvertido)
                    try { if (File.Exists(destino)) File.Delete(destino); } catch { }
                Ed.WriteMessage("\nGeoMunicípios · exportação cancelada.\n");
            }
            catch (System.Exception ex)
            {
                prog.Falhar(ex.Message);
                Mensagem.Mostrar(null, $"Falha ao exportar:\n{ex.Message}", "Exportar dados", Mensagem.Tipo.Erro);
            }
            finally
            {
                prog.Dispose();
                // Runs on every exit, including the zero-feature return; errors while deleting are
                // swallowed.
                try { File.Delete(tmpGeojson); } catch { }
            }
        }

        #region Enviar ao portal
        /// <summary>
        /// GMRASTER — manda uma imagem (ortofoto) ao portal. A imagem vem de um
        /// arquivo escolhido, ou da que já está inserida no desenho. O que não for
        /// um GeoTIFF pronto é convertido para GeoTIFF antes do envio.
        /// </summary>
        [CommandMethod("GMRASTER")]
        public async Task EnviarRaster()
        {
            if (!LicencaGuarda.Ok()) return;
            // Unlike Exportar, this delegates the engine check to MotorFormatosOk.
            if (!MotorFormatosOk("Enviar Ortofoto")) return;
            int origem = Mensagem.Escolher(null,
                "De onde vem a imagem?\n\n" +
                "Aceita GeoTIFF/TIF, JP2 e outras imagens georreferenciadas.",
                "Enviar Ortofoto", Mensagem.Tipo.Pergunta,
                "Arquivo do disco", "Imagem inserida no desenho", "Cancelar");
            string arquivo = null;
            double[] lim = null;   // cantos da imagem inserida no desenho
            if (origem == 0)
            {
                arquivo = EscolherArquivo("Enviar Ortofoto", "Imagens georreferenciadas (*.tif;*.tiff;*.jp2;*.j2k;*.png;*.jpg;*.jpeg;*.ecw;*.img)|*.tif;*.tiff;*.jp2;*.j2k;*.png;*.jpg;*.jpeg;*.ecw;*.img|Todos os arquivos (*.*)|*.*");
                if (arquivo == null) return;
            }
            else if (origem == 1)
            {
                var img = PedirImagemDoDesenho();
                // A null file means the user cancelled picking an image; janela holds the image's
                // corners in the drawing.
                if (img.arquivo == null) return;
                arquivo = img.arquivo;
                lim = img.janela;
            }
            else return;

            // Filled by reading the header in the external process under a progress display; a
            // cancel there returns silently.
            InfoRaster info;
            try
            {
                // Lendo o cabeçalho da imagem (GDAL, em processo externo), com cancelar.
                info = await ComProgressoGdal("Enviar Ortofoto", "lendo " + Path.GetFileName(arquivo),
                    "Lendo a imagem (GDAL)",
                    d => OgrExterno.LerRasterAsync(arquivo, null, null, d));
            }
            catch (OperationCanceledException) { return; }
            catch (System.Exception ex)
            {
                Mensagem.Mostrar(null, $"Não consegui ler a imagem:\n{ex.Message}", "Enviar Ortofoto",
                    Mensagem.Tipo.Erro);
                return;
            }
            int epsg = info.Epsg;
            // True only for an image taken from the drawing whose file lacks georeferencing or an
            // EPSG. For example, an unreferenced JPG inserted in the drawing gets its position
            // from the drawing corners, and the user must name the system.
            bool epsgAssumido = lim != null && (!info.Georreferenciado || epsg <= 0);
            if (epsgAssumido || epsg <= 0)
            {
                // Also asked when a georeferenced disk file reports no EPSG; there lim stays null.
                epsg = SistemaParaEnviar("Enviar Ortofoto");
                if (epsg <= 0) return;
            }
            // A disk file without georeferencing has no window to place it, so it is rejected
            // here.
            if (!info.Georreferenciado && !epsgAssumido)
            {
                Mensagem.Mostrar(null,
                    "Esta imagem não tem posição no mapa (não é georreferenciada).\n\n" +
                    "Insira a imagem no desenho, posicione-a no lugar certo e escolha \"Imagem inserida no desenho\".",
                    "Enviar Ortofoto", Mensagem.Tipo.Aviso);
                return;
            }
            // A drawing image whose file is already georeferenced with an EPSG drops the window,
            // so the file's own position wins.
            if (!epsgAssumido) lim = null; // a posição vem do próprio arquivo

            // GeoTIFF já georreferenciado = envia como está; o resto é convertido.
            bool jaPronto = info.Driver == "GTiff" && info.Epsg > 0 && lim == null
                && (Path.GetExtension(arquivo).Equals(".tif", StringComparison.OrdinalIgnoreCase)
                    || Path.GetExtension(arquivo).Equals(".tiff", StringComparison.OrdinalIgnoreCase));

            string pasta = PastaTemporariaEnvio();
            string nome = Path.GetFileNameWithoutExtension(arquivo);
            var crs = CrsCatalog.Buscar(epsg);
            // The summary shows the EPSG actually used, which may differ from info.Epsg, and the
            // size of the source file.
            string resumo = $"{Path.GetFileName(arquivo)} · {info.Largura} x {info.Altura} px · " +
                $"{Tamanho(new FileInfo(arquivo).Length)} · EPSG:{epsg} {crs?.Nome}";
            // jaPronto needs the GTiff driver, an EPSG in the file, no window and a .tif or .tiff
            // extension. A GeoTIFF with another extension is still converted.
            string aviso = jaPronto ? null : "A imagem será convertida para GeoTIFF (formato que o portal publica) antes do envio.";
            // Captures the final window for the upload step's lambda.
            double[] limSave = lim;
            await EnviarAoPortalAsync("Enviar Ortofoto",
                "ortofoto", resumo, nome, aviso,
                ("Convertendo para GeoTIFF", async (pt, ct) =>
                {
                    if (jaPronto)
                        return new List<ArquivoEnvio> { new ArquivoEnvio("base_file", arquivo) };
                    // The converted file goes to the temporary upload folder, so a .tif source
                    // that is not ready is never overwritten.
                    string tif = Path.Combine(pasta, nome + ".tif");
                    // The chosen EPSG and, for drawing images, the corner window are applied
                    // during conversion.
                    await OgrExterno.ExportarRasterAsync(
                        arquivo, tif, epsg, limSave, ct);
                    return new List<ArquivoEnvio> { new ArquivoEnvio("base_file", tif) };
                }), pasta, null);
        }
        #endregion
    }
}
