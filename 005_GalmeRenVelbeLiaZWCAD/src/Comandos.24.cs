using System;
using System.Collections.Generic;
using System.IO;
using ZwSoft.ZwCAD.Runtime;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.EditorInput;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.Core.Edicao;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>
    /// Comandos do plugin.
    /// </summary>
    public partial class Comandos
    {
        // ---------------------------------------------------------------
        // VELBELIA — recupera os atributos das camadas do desenho
        // ---------------------------------------------------------------
        [CommandMethod("VELBELIA", CommandFlags.Modal)]
        public async void GmDock()
        {
            // This is an async void command, so this try is the only place where errors from the
            // awaited fetches are caught.
            try
            {
                if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok())
                    return;

                // Sessao ja carregada: so mostra a paleta de atributos.
                if (PluginApp.Sessao != null && PluginApp.Sessao.Features.Count > 0)
                {
                    GalmeRen.VelbeLia.ZWCAD.Paleta.PaletaVelbeLia.MostrarAtributos();
                    return;
                }

                GeorefTransform g = LerGeoref();
                int epsg = g.Epsg;

                Dictionary<string, (string tabela, Bbox bbox)> camadas = DetectarCamadasNoDesenho(g);

                if (camadas.Count == 0)
                {
                    // The palette is still shown when the drawing has no plugin layers, followed
                    // by a message.
                    GalmeRen.VelbeLia.ZWCAD.Paleta.PaletaVelbeLia.MostrarAtributos();
                    Ed.WriteMessage("\nGeoMunicípios: nenhuma feição do plugin neste desenho.\n");
                    return;
                }

                Ed.WriteMessage($"\nGeoMunicípios: {camadas.Count} camada(s) no desenho — recuperando atributos do servidor...");

                // If this check fails, the command stops before a session is created or anything
                // is fetched.
                if (!Conferir()) return;

                // An existing session with no features is reused, not replaced. The municipality
                // falls back to an empty string when none is set.
                if (PluginApp.Sessao == null)
                    PluginApp.Sessao = new SessaoEdicao(PluginApp.MunicipioAtual ?? "", PluginApp.Wfs);

                // Buscar cada camada pelo bbox detectado no desenho.
                int total = 0;
                foreach (var kv in camadas)
                {
                    // Each layer has its own try, so one failing layer is reported and the rest
                    // are still fetched. The total counts only the layers that succeeded.
                    try
                    {
                        // A layer with no table of its own is fetched from the current
                        // municipality's workspace.
                        string ws = kv.Value.tabela ?? PluginApp.MunicipioAtual;
                        // Each layer is capped at 20000 features within the bbox detected in the
                        // drawing.
                        List<Feature> feats = await PluginApp.Wfs.GetFeaturesAsync(
                            ws, kv.Key, kv.Value.bbox, epsg, limit: 20000);

                        PluginApp.Sessao.AdicionarSnapshot(feats);
                        total += feats.Count;
                        Ed.WriteMessage($"\n  {kv.Key}: {feats.Count} feições.");
                    }
                    catch (Exception ex)
                    {
                        Ed.WriteMessage($"\n  {kv.Key}: falha ({ex.Message}).");
                    }
                }

                Ed.WriteMessage($"\n✔ {total} feições vinculadas à tabela.\n");

                // The table opens through a separate command queued after this one ends. The
                // trailing space submits it, and nothing is queued when no document is active.
                ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(
                    "GMMOSTRARTAB ", true, false, true);
            }
            catch (Exception ex) { Erro(ex); }
        }


        // ---------------------------------------------------------------
        // GMBUBBLES — gera bubbles a partir do E57 e planta a camada GM_FOTOS
        // ---------------------------------------------------------------
        [CommandMethod("GMBUBBLES", CommandFlags.Modal)]
        public async void GmBubbles()
        {
            if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
            Document doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor   ed  = doc.Editor;
            try
            {
                string e57 = EscolherE57();
                if (string.IsNullOrEmpty(e57)) { ed.WriteMessage("\nCancelado."); return; }

                // viewer precisa estar junto do plugin
                string viewer = GalmeRen.VelbeLia.Core.Formatos.E57Externo.PastaViewer();
                if (viewer == null)
                {
                    ed.WriteMessage("\nNão achei os arquivos do visualizador (viewer\\bubble.html) ao lado do plugin. Rode o build/deploy."); return;
                }
                string data = PastaCache(e57);
                Directory.CreateDirectory(data);
                string manifest = Path.Combine(data, "manifest.json");

                // The manifest is the cache marker. Once it exists, the E57 is not extracted again
                // and only the markers and the point cloud are inserted.
                if (!File.Exists(manifest))
                {
                    string alvo;
                    if (!GalmeRen.VelbeLia.Core.Formatos.E57Externo.Disponivel(out alvo))
                    {
                        VelbeLia.ZWCAD.Entidades.Diag.M("GMBUBBLES: leitor de E57 indisponivel: " + GalmeRen.VelbeLia.Core.Formatos.E57Externo.Diag);
                        ed.WriteMessage("\n" + alvo); return;
                    }
                    VelbeLia.ZWCAD.Entidades.Diag.M("GMBUBBLES: leitor de E57 " + GalmeRen.VelbeLia.Core.Formatos.E57Externo.Diag);
                    ed.WriteMessage("\nExtraindo bubbles do E57 (só na primeira vez)…");
                    try
                    {
                        await ExecutarComEsperaAsync(
                            "Extraindo bubbles do E57…\n(pode levar alguns minutos na primeira vez; o CAD continua livre)",
                            c => GalmeRen.VelbeLia.Core.Formatos.E57Externo.Converter(e57, data, 4, c));
                    }
                    catch (OperationCanceledException)
                    {
                        // Removes the partial output on cancel so that nothing from an interrupted
                        // extraction is left in the cache folder.
                        try { Directory.Delete(data, true); } catch { }
                        ed.WriteMessage("\nExtração cancelada (nada foi inserido).\n"); return;
                    }
                    catch (Exception ex)
                    {
                        VelbeLia.ZWCAD.Entidades.Diag.M("GMBUBBLES: falha no e57host: " + GalmeRen.VelbeLia.Core.Formatos.E57Externo.Diag);
                        ed.WriteMessage("\nFalha ao ler o E57: " + ex.Message); return;
                    }
                    VelbeLia.ZWCAD.Entidades.Diag.M("GMBUBBLES: e57host index ok: " + GalmeRen.VelbeLia.Core.Formatos.E57Externo.Diag);
                    // The user can switch or close drawings while the extraction runs, so the
                    // active document is read again after the await, and the command stops if none
                    // is open.
                    doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;
                    ed = doc.Editor;
                }

                // Extraction can finish without writing a manifest, so this second check stops
                // before any marker is planted.
                if (!File.Exists(manifest))
                {
                    ed.WriteMessage("\nO E57 não produziu bubbles (sem imagens panorâmicas embutidas?).");
                    return;
                }

                // Marca o E57 atual para o visualizador unificado (Abrir Foto).
                _e57Atual = e57; _dataAtual = data; _viewerAtual = viewer;
                int n = PlantarMarcadores(doc, manifest);
                ed.WriteMessage($"\n{n} bolha(s) plantada(s) na camada \"{CamadaFotos}\".");
                AnexarNuvemE57(doc, e57);
                ed.WriteMessage("\nPronto. Clique no botão \"Abrir Foto\" (ou comando GMFOTO) e clique numa bolha para abrir o panorama e medir.");
                ed.WriteMessage("\nObs.: na 1ª vez o ZWCAD pode pedir para CONVERTER a nuvem para .rcs — confirme; se a nuvem não aparecer, repita o comando.");
            }
            catch (Exception ex) { ed.WriteMessage("\nErro no GMBUBBLES: " + ex.Message); }
        }
    }
}
