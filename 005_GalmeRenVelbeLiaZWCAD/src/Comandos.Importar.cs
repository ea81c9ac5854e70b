/*
 * Runs the GMIMPORTAR command: after the license and Conferir checks, a catalog dialog supplies
 * the chosen datasets, the map source and the style option, and the drawing's georeference
 * supplies the EPSG code. Server capabilities are loaded once beforehand; a failure there only
 * prints a warning. Each dataset is then loaded either as a vector through CarregarVetor or as a
 * WMS/WMTS dynamic map through MapaDinamico. If at least one layer loads, the view zooms to
 * extents and a follow-up command is queued.
 */
using System.Collections.Generic;
using System.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;
using g = System.Drawing;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        [CommandMethod("GMIMPORTAR")]
        public async void Importar()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                if (!Conferir()) return;

                List<DatasetGeoNode> sel;
                FonteMapa fonte;
                bool trazerEstilos;
                // The dialog results are copied into locals before the using block disposes the
                // form.
                using (var f = new CatalogoForm())
                {
                    if (ZwSoft.ZwCAD.ApplicationServices.Application.ShowModalDialog(f) != System.Windows.Forms.DialogResult.OK) return;
                    sel = f.Selecionados;
                    fonte = f.Fonte;
                    trazerEstilos = f.TrazerEstilos;
                }
                if (sel == null || sel.Count == 0) return;

                var georef = LerGeoref();
                int epsg = georef.Epsg;

                try
                {
                    // The capabilities client is created once and kept on PluginApp, so later
                    // imports only reload it.
                    if (PluginApp.Capabilities == null)
                        PluginApp.Capabilities = new WmsCapabilitiesClient(PluginApp.Auth);
                    Ed.WriteMessage("\nLendo as extensões das camadas no servidor...");
                    await PluginApp.Capabilities.CarregarAsync();
                }
                catch (System.Exception ecap)
                {
                    Ed.WriteMessage("\nAviso: não consegui ler o GetCapabilities (" + ecap.Message + ").\n");
                }

                // Only datasets that load without throwing are counted, and this count decides
                // whether the zoom and follow-up command run.
                int n = 0;
                foreach (var d in sel)
                {
                    // Each dataset has its own try, so a failing one is reported and the rest
                    // still load.
                    try
                    {
                        if (d.EhVetor) await CarregarVetor(d, georef, epsg, trazerEstilos);
                        else
                        {
                            Ed.WriteMessage("\n  " + (d.Titulo ?? d.Alternate) + " (" + (fonte == FonteMapa.Wmts ? "WMTS" : "WMS") + ")...");
                            await MapaDinamico.AdicionarAsync(d, georef, epsg, fonte);
                            Ed.WriteMessage(" pronto — acompanha o zoom");
                        }
                        n++;
                    }
                    catch (System.Exception ex) { Ed.WriteMessage("\n✖ " + (d.Titulo ?? d.Alternate) + ": " + ex.Message); }
                }
                if (n > 0)
                {
                    ZoomExtensao();
                    Ed.WriteMessage(string.Format("\n✔ {0} camada(s) no desenho.\n", n));
                    // Só após o zoom. Vetor → a TABELA dele; fora isso, a paleta.
                    var doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    // The trailing space submits the queued command, which runs after this one
                    // ends.
                    if (sel.Any(d => d.EhVetor)) doc?.SendStringToExecute("GMTABELA ", true, false, true);
                    else doc?.SendStringToExecute("GMPALETA ", true, false, true);
                }
            }
            catch (System.Exception ex) { Erro(ex); }
        }
    }
}
