/*
 * Downloads one dataset's WFS features, optionally with a server style, and draws them as CAD
 * entities; it also runs slow cancellable steps behind a progress window that appears only when
 * needed. BaixarCamadaWfsAsync fetches features within the layer's extent, stores them in the
 * session snapshot and then builds the vectors. ExecutarComProgressoAsync wraps any step that
 * takes a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        private static async Task BaixarCamadaWfsAsync(DatasetGeoNode ds, int epsg, bool comEstilos, GeorefTransform georef)
        {
            // Without loaded capabilities the extent is null and is passed on unchanged.
            var bbox = PluginApp.Capabilities?.Extensao(ds.Alternate, epsg);
            Ed.WriteMessage("\n  baixando " + (ds.Titulo ?? ds.Alternate) + " (WFS)...");
            List<Feature> feicoes = await PluginApp.Wfs.GetFeaturesAsync(PluginApp.MunicipioAtual, ds.Alternate, bbox, epsg, 20000);
            if (feicoes.Count == 0)
            {
                Ed.WriteMessage(" (sem feições)");
                return;
            }

            EstiloCamada? estilo = null;
            if (comEstilos)
            {
                // A style failure is ignored so the layer is still drawn without a style; the
                // style client is created on first use and reused after that.
                try
                {
                    PluginApp.Sld ??= new SldClient(PluginApp.Auth, null);
                    estilo = await PluginApp.Sld.ObterAsync(ds.Alternate);
                }
                catch
                {
                }
            }

            PluginApp.Sessao.AdicionarSnapshot(feicoes);
            var entidades = GeoJsonFactory.CriarVetores(feicoes, georef, estilo);
            Ed.WriteMessage($" {feicoes.Count} feições, {entidades} entidades" + (estilo is not null ? " (estilo do servidor)" : ""));
        }

        private static async Task<T> ExecutarComProgressoAsync<T>(Func<CancellationToken, Task<T>> passo, string titulo, string subtitulo, string etapa)
        {
            using var cts = new CancellationTokenSource();
            var tarefa = passo(cts.Token);
            // A step that finishes within 1.5 seconds returns with no window; otherwise the same
            // running task is awaited with the window open.
            if (await Task.WhenAny(tarefa, Task.Delay(1500)) == tarefa)
                return await tarefa;

            using var progresso = ProgressoTarefa.Iniciar(titulo, subtitulo, Ed.WriteMessage, new[] { (etapa, 1) });
            // Cancel in the window cancels the token passed to the step; the registration is
            // released when the method exits.
            using var registro = progresso.PermitirCancelar("parando o GDAL…").Register(() => cts.Cancel());
            try
            {
                progresso.Etapa(0, "processo externo (o CAD continua livre)");
                var resultado = await tarefa;
                progresso.Concluir(null);
                progresso.FecharJa();
                await Task.Delay(350);
                return resultado;
            }
            catch (OperationCanceledException)
            {
                progresso.Falhar("Cancelado.");
                progresso.FecharJa();
                await Task.Delay(350);
                throw;
            }
            catch (Exception ex)
            {
                // The error is shown in the window and then rethrown to the caller.
                progresso.Falhar(ex.Message);
                progresso.FecharJa();
                await Task.Delay(350);
                throw;
            }
        }
    }
}
