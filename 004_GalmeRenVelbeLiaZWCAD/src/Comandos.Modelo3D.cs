/*
 * Three commands each check the license guard and Conferir, read the georeference, draw a boundary
 * on the drawing, and then queue a follow-up area command (GMMDTAREA, GM3DAREA or GM3DNPAREA) on
 * the active document. GmNuvem picks the published point cloud that overlaps the current view the
 * most. Gm3d and Gm3dNuvem store the chosen 3D resource in instance fields before queuing.
 * Gm3dNuvem also requires a published cloud that covers the mesh extent. Failed extent lookups are
 * swallowed, so a missing box just reaches the boundary helpers as null.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    public async void GmNuvem()
    {
        if (!Licenciamento.LicencaGuarda.Ok()) return;
        if (!Conferir()) return;
        var georef = LerGeoref();
        GarantirUnidade(georef);
        try
        {
            var nuvens = await NuvensPublicadas();
            if (nuvens.Count == 0)
            {
                Ed.WriteMessage("\n⚠ Nenhuma nuvem de pontos publicada — o MDT precisa da nuvem densa. Veja GMNUVENS.\n");
                return;
            }
            // a área de trabalho atual (vista corrente) — escolhe a nuvem que MELHOR a cobre, pela
            // área de SOBREPOSIÇÃO (área), não pelo centro: robusto mesmo quando a caixa atual é pequena ou
            // desalinhada da área certa.
            Bbox? alvo = null;
            try
            {
                // The target box is the view's center plus or minus half its width and height. For
                // example, center (1000, 500) with width 200 and height 100 gives X 900–1100 and Y
                // 450–550. If this throws, alvo stays null and every cloud scores 0.
                using var view = Ed.GetCurrentView();
                var cx0 = view.CenterPoint.X; var cy0 = view.CenterPoint.Y;
                alvo = new Bbox { MinX = cx0 - view.Width / 2, MaxX = cx0 + view.Width / 2,
                    MinY = cy0 - view.Height / 2, MaxY = cy0 + view.Height / 2 };
            }
            catch { }
            NuvemPublicada? melhor = null;
            // Starting at -1 means the first cloud with an extent is still chosen when nothing
            // overlaps (score 0). Because the comparison is strict, ties keep the earlier cloud.
            double melhorArea = -1;
            foreach (var nv in nuvens)
            {
                if (nv.Extent == null) continue;
                var j = alvo != null && BoxsSobrepoem(alvo, nv.Extent) ? AreaSobreposta(alvo, nv.Extent) : 0;
                if (j > melhorArea) { melhorArea = j; melhor = nv; }
            }
            if (melhor != null) MostrarLimiteMundo(melhor.Extent, georef, $"da nuvem \"{melhor.Municipio}\"");
            if (nuvens.Count > 1)
                Ed.WriteMessage($"\n  ({nuvens.Count} nuvens publicadas — a área que você desenhar escolhe a nuvem que a cobre)");
        }
        catch (Exception nex) { Ed.WriteMessage($"\n  ⚠ [nuvem] {nex.Message}"); }
        // This sits outside the try, so the area command is queued even after an error. Only the
        // empty-list return skips it. The trailing space submits the command name.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
            .SendStringToExecute("GMMDTAREA ", true, false, true);
    }

    /// <summary>Modelo 3D do servidor (georreferenciado).</summary>
    [CommandMethod("VELBELIA", "GM3D", CommandFlags.Modal)]
    public async void Gm3d()
    {
        if (!Licenciamento.LicencaGuarda.Ok()) return;
        if (!Conferir()) return;
        try
        {
            var ds = await Escolher3d("Modelo 3D", $"{PluginApp.MunicipioAtual}  ·  escolha o modelo 3D do servidor");
            if (ds == null) return;
            CacheNs(ds);
            Ed.WriteMessage("\nGeoMunicípios · Modelo 3D — delimite a área do recorte.");
            var georef = LerGeoref();
            // If the mesh extent call fails, bxM stays null and MostrarLimiteRecurso receives
            // null.
            Bbox? bxM = null; try { bxM = await PluginApp.Api.MeshExtentAsync(PluginApp.MunicipioAtual, ds.Pk, georef.Epsg); } catch { }
            MostrarLimiteRecurso(ds, georef, bxM);
            // The selection is stored only after the boundary is shown, right before GM3DAREA is
            // queued.
            _g3dDs = ds;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                .SendStringToExecute("GM3DAREA ", true, false, true);
        }
        catch (Exception ex) { Erro(ex); }
    }

    /// <summary>Modelo 3D JÁ COLORIDO pela nuvem que cobre o recurso.</summary>
    [CommandMethod("VELBELIA", "GM3DNP", CommandFlags.Modal)]
    public async void Gm3dNuvem()
    {
        if (!Licenciamento.LicencaGuarda.Ok()) return;
        if (!Conferir()) return;
        try
        {
            var ds = await Escolher3dComNuvem("Modelo 3D + Nuvem", $"{PluginApp.MunicipioAtual}  ·  recursos com modelo 3D E nuvem");
            if (ds == null) return;
            var georef = LerGeoref();
            Bbox? bxL = null; try { bxL = await PluginApp.Api.MeshExtentAsync(PluginApp.MunicipioAtual, ds.Pk, georef.Epsg); } catch { }
            string? munNv = null;
            // The cloud search runs only for EPSG 31982 with a known mesh extent. Otherwise munNv
            // stays null and the warning below ends the command.
            if (georef.Epsg == 31982 && bxL != null) munNv = await MunicipioNuvemNoLocal(bxL, true);
            if (munNv == null && georef.Epsg == 31982 && bxL != null)
            {
                // nada achado: descarta o cache das nuvens publicadas e tenta de novo
                _nuvensPub = null;
                munNv = await MunicipioNuvemNoLocal(bxL, true);
            }
            // This is assigned even when null, so a value from an earlier run does not carry over.
            _g3dnpMunNuvem = munNv;
            if (munNv == null)
            {
                Mensagem.Mostrar(null, "Não há nuvem de pontos publicada cobrindo este modelo 3D.\n\n" +
                    "O \"Modelo 3D + Nuvem\" precisa da nuvem densa do mesmo local. Use \"Modelo 3D\" (a malha " +
                    "vem sem a coloração pela nuvem) ou publique a nuvem desta área.",
                    "GeoMunicípios — Modelo 3D + Nuvem", Mensagem.Tipo.Aviso);
                return;
            }
            Bbox? bxN = null; try { bxN = await PluginApp.Api.NuvemExtentAsync(munNv); } catch { }
            // A missing cloud box, or one with zero or negative width or height, falls back to the
            // mesh extent.
            if (bxN == null || bxN.MaxX <= bxN.MinX || bxN.MaxY <= bxN.MinY) bxN = bxL;
            MostrarLimiteRecurso(ds, georef, bxN);
            _g3dnpDs = ds;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                .SendStringToExecute("GM3DNPAREA ", true, false, true);
        }
        catch (Exception ex) { Erro(ex); }
    }
}
