/*
 * Fills the attribute table for features already drawn by the plugin, attaches a portal point
 * cloud clipped to an area, and checks that a drawn area falls on a published cloud. The command
 * reuses an existing edit session when it already holds features. Otherwise it detects plugin
 * layers in the drawing and loads each layer's server features into the session, then queues
 * GMMOSTRARTAB. The cloud helper downloads the .rcs file and reports its progress on a task it
 * borrows or starts itself. It stores the clip area and the model-space handles in class fields,
 * attaches the file and queues GMNUVEMRECORTAR.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Runtime;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Edicao;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Paleta;
using GalmeRen.VelbeLia.ZWCAD.Ui;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// The command is async void, so the caller can't observe its exceptions; the outer try
        /// sends every failure to Erro instead.
        /// </summary>
        [CommandMethod("GMBAIXAR")]
        public async void Baixar()
        {
            try
            {
                if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok())
                    return;

                // Já há feições na sessão: mostrar a tabela de atributos, sem buscar de novo.
                if (PluginApp.Sessao != null && PluginApp.Sessao.Features.Count > 0)
                {
                    PaletaVelbeLia.MostrarAtributos();
                    return;
                }

                // The drawing's georeference supplies the EPSG code passed with every server
                // request below.
                GeorefTransform geo = LerGeoref();
                int epsg = geo.Epsg;

                // camadas do plugin já presentes no desenho: (município, bbox) por camada
                Dictionary<string, (string, Bbox)> camadas = DetectarCamadasNoDesenho(geo);
                // The palette is still opened when no plugin layer is found, so the user sees an
                // empty table along with the message.
                if (camadas.Count == 0)
                {
                    PaletaVelbeLia.MostrarAtributos();
                    Ed.WriteMessage("\nGeoMunicípios: nenhuma feição do plugin neste desenho.\n");
                    return;
                }
                Ed.WriteMessage($"\nGeoMunicípios: {camadas.Count} camada(s) no desenho — recuperando atributos do servidor...");
                if (!Conferir())
                    return;
                // The session is created only when missing; a null current municipality becomes an
                // empty string.
                if (PluginApp.Sessao == null)
                    PluginApp.Sessao = new SessaoEdicao(PluginApp.MunicipioAtual ?? "", PluginApp.Wfs);

                int total = 0;
                // Each layer is fetched on its own, and a failure only prints a line, so total
                // counts successful layers only. For example, with three layers where one fails
                // and the others return 100 and 50, the total is 150.
                foreach (KeyValuePair<string, (string, Bbox)> kv in camadas)
                {
                    try
                    {
                        // A layer with no detected municipality falls back to the current one.
                        string municipio = kv.Value.Item1 ?? PluginApp.MunicipioAtual;
                        List<Feature> feicoes = await PluginApp.Wfs.GetFeaturesAsync(municipio, kv.Key, kv.Value.Item2, epsg, 20000);
                        PluginApp.Sessao.AdicionarSnapshot(feicoes);
                        total += feicoes.Count;
                        Ed.WriteMessage($"\n  {kv.Key}: {feicoes.Count} feições.");
                    }
                    catch (System.Exception exc)
                    {
                        Ed.WriteMessage($"\n  {kv.Key}: falha ({exc.Message}).");
                    }
                }

                Ed.WriteMessage($"\n✔ {total} feições vinculadas à tabela.\n");
                // The next command is queued rather than called, so it runs after this one ends.
                // The trailing space submits it, and with no active document nothing is queued.
                Acad.DocumentManager.MdiActiveDocument?.SendStringToExecute("GMMOSTRARTAB ", true, false, true);
            }
            catch (System.Exception exc)
            {
                Erro(exc);
            }
        }

        // Sem o ReCap: baixa a versão para AutoCAD (.rcs) do portal, anexa e manda recortar na área.
        private static async Task<bool> AnexarRcsDoPortalAsync(string munNuvem, Bbox area, bool enquadrar)
        {
            // An empty cloud name means the portal has no .rcs to fetch, so the method only warns.
            if (string.IsNullOrEmpty(munNuvem))
            {
                AvisoSemRecap("A nuvem não foi anexada: ela é gerada na hora pelo servidor (não tem versão para AutoCAD no portal) e " + MotivoSemRcs + ".");
                return true;
            }

            // The file is cached at <cache root>/nuvem_rcs/<name>/<name>.rcs.
            string destino = Path.Combine(PluginApp.Cache.Raiz, "nuvem_rcs", munNuvem, munNuvem + ".rcs");
            ProgressoTarefa tarefa = ProgressoTarefa.Atual;
            // A running task is reused, and it is closed with Falhar or Concluir only when this
            // method started it, which leaves a caller's task open.
            bool propria = tarefa == null || tarefa.Terminou;
            if (propria)
            {
                tarefa = ProgressoTarefa.Iniciar("Nuvem de pontos", "versão para AutoCAD (.rcs) do portal", Ed.WriteMessage,
                    new (string, int)[] { ("Baixando o .rcs do portal", 1) });
                tarefa.Etapa(0, null);
            }
            CancellationToken cancelar = tarefa.PermitirCancelar("a nuvem não será anexada");
            var trilha = tarefa.Trilha("Versão para AutoCAD (.rcs)");
            Stopwatch relogio = Stopwatch.StartNew();

            string rcs;
            try
            {
                Ed.WriteMessage("\n  [nuvem] sem o ReCap: usando a versão para AutoCAD (.rcs) do portal...");
                rcs = await PluginApp.Api.BaixarRcsAsync(munNuvem, destino, cancelar,
                    new Progress<(long, long)>(p =>
                    {
                        // Percent is reported only when the total size is known; 30 of 120 bytes
                        // gives 25.
                        if (p.Item2 > 0)
                            trilha.Report((int)(p.Item1 * 100 / p.Item2));
                    }));
            }
            catch (OperationCanceledException)
            {
                Ed.WriteMessage("\n  [nuvem] cancelado — a nuvem não foi anexada.");
                if (propria)
                    tarefa.Falhar("cancelado");
                // Every exit returns true, including cancellation and failure.
                return true;
            }
            catch (System.Exception exc)
            {
                if (propria)
                    tarefa.Falhar(Resumo1(exc.Message));
                AvisoSemRecap("A nuvem não foi anexada: " + MotivoSemRcs + " e não consegui baixar a versão para AutoCAD (.rcs) do portal (" + Resumo1(exc.Message) + ").");
                return true;
            }

            trilha.Report(100);
            if (rcs == null)
            {
                if (propria)
                    tarefa.Falhar("sem versão para AutoCAD no portal");
                AvisoSemRecap("A nuvem não foi anexada: " + MotivoSemRcs + " e esta nuvem (" + munNuvem + ") não tem versão para AutoCAD (.rcs) no portal.");
                return true;
            }

            // Dividing the byte length by 1,048,576 gives the size in MiB.
            Ed.WriteMessage(string.Format("\n  [nuvem] .rcs do portal pronto ({0:N0} MB, {1:F0} s) — anexando e recortando na área.",
                new FileInfo(rcs).Length / 1.048576e6, relogio.Elapsed.TotalSeconds));
            if (propria)
                tarefa.Concluir(null);

            // The clip area, the zoom flag and the model-space handles taken before attaching are
            // kept in fields for the clip step queued below.
            _recorteNuvem = area;
            _recorteEnquadrar = enquadrar;
            _nuvensAntesRecorte = HandlesModelSpace(Acad.DocumentManager.MdiActiveDocument.Database);
            AnexarNuvem(rcs, false);
            // The clip command is queued after the cloud is attached, without echo.
            Acad.DocumentManager.MdiActiveDocument.SendStringToExecute("GMNUVEMRECORTAR ", true, false, false);
            return true;
        }

        // A área desenhada tem que cair na nuvem escolhida; cobertura parcial só gera aviso.
        private async Task<bool> AreaNaNuvemAsync(string pasta, Bbox area)
        {
            // No check is made when the folder matches no published cloud, the cloud has no
            // extent, or no area was given.
            NuvemPublicada nuvem = (await NuvensPublicadas()).FirstOrDefault(n => n.Pasta == pasta);
            if (nuvem?.Extent == null || area == null)
                return true;

            if (!BoxsSobrepoem(area, nuvem.Extent))
            {
                Diag.M("NUVEM area fora da nuvem escolhida " + pasta);
                Mensagem.Mostrar(null,
                    "A área desenhada fica fora da nuvem escolhida (" + pasta + ").\n\nDesenhe a área dentro do contorno da nuvem, que o botão mostra no desenho, ou escolha outra nuvem.",
                    "GeoMunicípios — Nuvem de Pontos", Mensagem.Tipo.Aviso, false);
                return false;
            }

            // The coverage is the overlap area divided by the drawn area, and Math.Max guards a
            // zero-area box. An area of 100 with an overlap of 80 gives 0.8, which is under 0.99,
            // so the warning shows "80 %".
            double cobertura = AreaSobreposta(area, nuvem.Extent) / Math.Max(1e-09, AreaBbox(area));
            if (cobertura < 0.99)
                Ed.WriteMessage(string.Format("\n  ⚠ [nuvem] a nuvem escolhida cobre {0:P0} da área; o resto fica sem pontos.", cobertura));
            return true;
        }
    }
}
