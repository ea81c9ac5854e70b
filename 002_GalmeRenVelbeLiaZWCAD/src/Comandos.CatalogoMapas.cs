/*
 * Runs the GMESC command. It checks the license and preconditions, then shows a modal catalog
 * dialog and copies the chosen datasets, map source and style flag out of it before the dialog is
 * disposed. The shared capabilities client on PluginApp is created the first time it is needed and
 * reloaded before any layer is added; if that fails, only a warning is printed. Each vector
 * dataset goes through CarregarVetor, and each raster one is added through MapaDinamico using WMTS
 * or WMS. Zoom and the follow-up command run only when at least one dataset loaded.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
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
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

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
                // Cancelling or closing the dialog ends the command before anything is drawn.
                if (Application.ShowModalDialog(form) != DialogResult.OK) return;
                selecionados = form.Selecionados;
                fonte = form.Fonte;
                trazerEstilos = form.TrazerEstilos;
            }
            // An empty selection returns silently, without reading the georeference or contacting
            // the server.
            if (selecionados == null || selecionados.Count == 0) return;

            // The same transform and EPSG code are passed to every selected dataset.
            GeorefTransform georef = LerGeoref();
            int epsg = georef.Epsg;

            try
            {
                if (PluginApp.Capabilities == null)
                    PluginApp.Capabilities = new WmsCapabilitiesClient(PluginApp.Auth, null);
                Ed.WriteMessage("\nLendo as extensões das camadas no servidor...");
                await PluginApp.Capabilities.CarregarAsync();
            }
            catch (Exception ex)
            {
                // Layer loading still goes ahead after this warning.
                Ed.WriteMessage("\nAviso: não consegui ler o GetCapabilities (" + ex.Message + ").\n");
            }

            int carregadas = 0;
            foreach (var no in selecionados)
            {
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
                    // Counts only datasets that loaded without throwing, so 3 selected with 1
                    // failure gives 2.
                    carregadas++;
                }
                catch (Exception ex)
                {
                    // This catch is per dataset, so one failure is reported and the loop moves on.
                    Ed.WriteMessage("\n✖ " + (no.Titulo ?? no.Alternate) + ": " + ex.Message);
                }
            }

            if (carregadas > 0)
            {
                ZoomExtensao();
                Ed.WriteMessage($"\n✔ {carregadas} camada(s) no desenho.\n");
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // Any vector layer opens GMMOSTRARTAB; only an all-raster selection opens GMPALETA.
                // The trailing space submits the command.
                if (selecionados.Any(d => d.EhVetor))
                    doc?.SendStringToExecute("GMMOSTRARTAB ", true, false, true);
                else
                    doc?.SendStringToExecute("GMPALETA ", true, false, true);
            }
        }
        catch (Exception ex)
        {
            // The method is async void, so errors must be caught here because no caller can
            // observe them.
            Erro(ex);
        }
    }
}
