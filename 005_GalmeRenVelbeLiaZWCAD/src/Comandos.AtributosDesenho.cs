/*
 * Implements the VELBELIA command. After a licence check, it either reopens the attribute palette
 * for an already loaded session, or finds the plugin's layers in the drawing and fetches each
 * layer's features from the WFS server within the bbox found for it. The fetched features are
 * added to the shared PluginApp.Sessao, and GMMOSTRARTAB is then queued. PluginApp.Wfs and
 * PluginApp.MunicipioAtual are shared with the rest of the plugin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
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
            // Because the method is async void, no caller can observe its exceptions, so any
            // failure here, including one after an await, is handed to Erro.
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

                // The same EPSG is used both to detect the layers and for every server query.
                GeorefTransform g = LerGeoref();
                int epsg = g.Epsg;

                Dictionary<string, (string tabela, Bbox bbox)> camadas = DetectarCamadasNoDesenho(g);

                if (camadas.Count == 0)
                {
                    // With no layers found, the palette still opens, and the message explains why
                    // it has nothing to show.
                    GalmeRen.VelbeLia.ZWCAD.Paleta.PaletaVelbeLia.MostrarAtributos();
                    Ed.WriteMessage("\nGeoMunicípios: nenhuma feição do plugin neste desenho.\n");
                    return;
                }

                Ed.WriteMessage($"\nGeoMunicípios: {camadas.Count} camada(s) no desenho — recuperando atributos do servidor...");

                if (!Conferir()) return;

                // An existing session with zero features is reused rather than replaced.
                if (PluginApp.Sessao == null)
                    PluginApp.Sessao = new SessaoEdicao(PluginApp.MunicipioAtual ?? "", PluginApp.Wfs);

                // Buscar cada camada pelo bbox detectado no desenho.
                int total = 0;
                foreach (var kv in camadas)
                {
                    // If one layer fails, the failure is logged and the loop continues, so total
                    // counts only the layers that succeeded.
                    try
                    {
                        // A null table falls back to the current municipality as the workspace.
                        string ws = kv.Value.tabela ?? PluginApp.MunicipioAtual;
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

                // The string ends with a space so the queued command executes, and it runs only
                // after this command returns.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(
                    "GMMOSTRARTAB ", true, false, true);
            }
            catch (Exception ex) { Erro(ex); }
        }
    }
}
