/*
 * Registers a modal command that picks a resource having both a 3D model and a point cloud. It
 * then looks up a published cloud covering the model's mesh extent, draws the resource limit, and
 * queues the GM3DNPAREA command. The chosen cloud and dataset are stored in fields before that
 * command is queued.
 */
using System;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using ZW = ZwSoft.ZwCAD.Windows;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        [CommandMethod("GM3DNP", CommandFlags.Modal)]
        public async void AbrirModelo3dNuvemComando()
        {
            try
            {
                // Modelo 3D + nuvem:
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                if (!Conferir()) return;
                var ds = await Escolher3dComNuvem("Modelo 3D + Nuvem", PluginApp.MunicipioAtual + "  ·  recursos com modelo 3D E nuvem");
                if (ds == null) return;
                var _w = LerGeoref();
                // A failed extent request is swallowed and leaves bb null, which skips the cloud
                // search below.
                Core.Models.Bbox bb = null; try { bb = await PluginApp.Api.MeshExtentAsync(PluginApp.MunicipioAtual, ds.Pk, _w.Epsg); } catch { }
                // The cloud search runs only when the georeference EPSG is 31982 and a mesh extent
                // was found.
                string nuv = (_w.Epsg == 31982 && bb != null) ? await MunicipioNuvemNoLocal(bb, true, false) : null;
                // On a miss, this retries the search once after setting _nuvensPub to null.
                if (nuv == null && _w.Epsg == 31982 && bb != null) { _nuvensPub = null; nuv = await MunicipioNuvemNoLocal(bb, true, false); }
                _g3dnpMunNuvem = nuv;
                if (nuv == null) { Mensagem.Mostrar(null, "Não há nuvem de pontos publicada cobrindo este modelo 3D.\n\nO \"Modelo 3D + Nuvem\" precisa da nuvem densa do mesmo local. Use \"Modelo 3D\" (a malha vem sem a coloração pela nuvem) ou publique a nuvem desta área.", "GeoMunicípios — Modelo 3D + Nuvem", Mensagem.Tipo.Aviso, false); return; }
                Core.Models.Bbox bbNuv = null; try { bbNuv = await PluginApp.Api.NuvemExtentAsync(nuv); } catch { }
                // A missing, zero-width or inverted cloud extent falls back to the mesh extent bb.
                if (bbNuv == null || bbNuv.MaxX <= bbNuv.MinX || bbNuv.MaxY <= bbNuv.MinY) bbNuv = bb;
                MostrarLimiteRecurso(ds, _w, bbNuv, null);
                _g3dnpDs = ds;
                // SendStringToExecute queues the follow-up command to run after this one returns,
                // and the trailing space submits it.
                ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("GM3DNPAREA ", true, false, true);
            }
            catch (System.Exception ex) { Erro(ex); }
        }
    }
}
