using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Teigha.Runtime;
using System.Collections.Generic;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Application = Bricscad.ApplicationServices.Application;
using Exception = System.Exception;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    // Abre o catálogo de mapas (raster e vetor na mesma tela).
    [CommandMethod("GMESC")]
    public async void Escolher()
    {
        try
        {
            if (!LicencaGuarda.Ok()) return;
            if (!Conferir()) return;

            List<DatasetGeoNode> selecionados;
            FonteMapa fonte;
            bool trazerEstilos;
            using (var form = new CatalogoForm())
            {
                if (Application.ShowModalDialog(form) != DialogResult.OK) return;
                selecionados = form.Selecionados;
                fonte = form.Fonte;
                trazerEstilos = form.TrazerEstilos;
            }
            // The dialog can return OK with nothing chosen; stop before reading georeferencing or
            // contacting the server.
            if (selecionados == null || selecionados.Count == 0) return;

            GeorefTransform georef = LerGeoref();
            int epsg = georef.Epsg;

            // A failed GetCapabilities read is only reported; layers are still added, just without
            // the server extents.
            try
            {
                // The capabilities client is created once and kept on PluginApp, so later runs
                // reuse it.
                if (PluginApp.Capabilities == null)
                    PluginApp.Capabilities = new WmsCapabilitiesClient(PluginApp.Auth, null);
                Ed.WriteMessage("\nLendo as extensões das camadas no servidor...");
                await PluginApp.Capabilities.CarregarAsync();
            }
            catch (Exception ex)
            {
                Ed.WriteMessage("\nAviso: não consegui ler o GetCapabilities (" + ex.Message + ").\n");
            }

            int carregadas = 0;
            foreach (var no in selecionados)
            {
                // Each layer fails on its own: one error is printed and the loop moves on, and
                // only successes count toward carregadas.
                try
                {
                    if (no.EhVetor)
                    {
                        await CarregarVetor(no, georef, epsg, trazerEstilos);
                    }
                    else
                    {
                        Ed.WriteMessage($"\n  {no.Titulo ?? no.Alternate} " + $"({(fonte == FonteMapa.Wmts ? "WMTS" : "WMS")})...");
                        await MapaDinamico.AdicionarAsync(no, georef, epsg, fonte);
                        Ed.WriteMessage(" pronto — acompanha o zoom");
                    }
                    carregadas++;
                }
                catch (Exception ex)
                {
                    Ed.WriteMessage("\n✖ " + (no.Titulo ?? no.Alternate) + ": " + ex.Message);
                }
            }

            // Zoom and the follow-up command run only when at least one layer loaded.
            if (carregadas > 0)
            {
                ZoomExtensao();
                Ed.WriteMessage($"\n✔ {carregadas} camada(s) no desenho.\n");
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // Any vector layer opens GMTABELA; only an all-raster selection opens GMPALETA.
                // The trailing space submits the command.
                if (selecionados.Any(d => d.EhVetor))
                    doc?.SendStringToExecute("GMTABELA ", true, false, true);
                else
                    doc?.SendStringToExecute("GMPALETA ", true, false, true);
            }
        }
        catch (Exception ex)
        {
            // The command is async void, so an exception escaping here would not reach the CAD;
            // everything ends in Erro.
            Erro(ex);
        }
    }

    [CommandMethod("GMBUBBLES")]
    public async void Bubbles()
    {
        if (!LicencaGuarda.Ok()) return;
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        try
        {
            string e57 = EscolherE57();
            if (string.IsNullOrEmpty(e57))
            {
                ed.WriteMessage("\nCancelado.");
                return;
            }

            string viewer = E57Externo.PastaViewer();
            if (viewer == null)
            {
                ed.WriteMessage("\nNão achei os arquivos do visualizador (viewer\\bubble.html) ao lado do plugin. Rode o build/deploy.");
                return;
            }

            // Extracted data is cached per E57 file; an existing manifest.json skips extraction on
            // later runs.
            string data = PastaCache(e57);
            Directory.CreateDirectory(data);
            string manifest = Path.Combine(data, "manifest.json");

            if (!File.Exists(manifest))
            {
                string motivo = null;
                if (!E57Externo.Disponivel(ref motivo))
                {
                    Diag.M("GMBUBBLES: leitor de E57 indisponivel: " + E57Externo.Diag);
                    ed.WriteMessage("\n" + motivo);
                    return;
                }
                Diag.M("GMBUBBLES: leitor de E57 " + E57Externo.Diag);
                ed.WriteMessage("\nExtraindo bubbles do E57 (só na primeira vez)…");

                try
                {
                    await ExecutarComEsperaAsync(
                        "Extraindo bubbles do E57…\n(pode levar alguns minutos na primeira vez; o CAD continua livre)",
                        ct => ExtrairBubbles(e57, data, ct));
                }
                catch (OperationCanceledException)
                {
                    // A cancelled extraction deletes the cache folder so a partial output is never
                    // taken as a finished cache.
                    try { Directory.Delete(data, true); } catch { }
                    ed.WriteMessage("\nExtração cancelada (nada foi inserido).\n");
                    return;
                }
                catch (Exception ex)
                {
                    Diag.M("GMBUBBLES: falha no e57host: " + E57Externo.Diag);
                    ed.WriteMessage("\nFalha ao ler o E57: " + ex.Message);
                    return;
                }

                Diag.M("GMBUBBLES: e57host index ok: " + E57Externo.Diag);
                // The wait can take minutes while the CAD stays usable, so the active document is
                // read again and the command stops if none is open.
                doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                ed = doc.Editor;
            }

            // Extraction can finish without writing a manifest, which is checked again before
            // placing markers.
            if (!File.Exists(manifest))
            {
                ed.WriteMessage("\nO E57 não produziu bubbles (sem imagens panorâmicas embutidas?).");
                return;
            }

            // These fields record the current E57, cache folder and viewer for the later
            // photo-opening step.
            _e57Atual = e57;
            _dataAtual = data;
            _viewerAtual = viewer;
            int plantadas = PlantarMarcadores(doc, manifest);
            ed.WriteMessage($"\n{plantadas} bolha(s) plantada(s) na camada \"{CamadaFotos}\".");
            AnexarNuvemE57(doc, e57);
            ed.WriteMessage("\nPronto. Clique no botão \"Abrir Foto\" (ou comando GMFOTO) e clique numa bolha para abrir o panorama e medir.");
        }
        catch (Exception ex)
        {
            ed.WriteMessage("\nErro no GMBUBBLES: " + ex.Message);
        }
    }
}
