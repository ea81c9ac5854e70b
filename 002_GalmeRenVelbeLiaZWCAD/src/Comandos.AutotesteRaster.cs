/*
 * Runs an automatic self-test over each raster layer and writes two diagnostic lines per layer.
 * The first line gives the projection code, the native resolution and a summary of the WMTS tile
 * grid and extent. The second gives the quality options that QualidadeOrtofoto.Montar builds from
 * the grid's level resolutions. A per-layer ItemAutotesteRaster holds the native resolution and a
 * square-box builder used while labelling those options.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        // -------------------------------------------------------------
        // Teste AUTOMATICO: roda a chamada equivalente a cada opcao e registra no diagnostico.
        // -------------------------------------------------------------
        [CommandMethod("GEOLERASTER", "TG_AUTOTESTE_RASTER", "TG_AUTOTESTE_RASTER", CommandFlags.Modal)]
        public static async Task AutotesteRaster()
        {
            // Awaited once, before the loop, so every layer's lookups start after it completes.
            await GarantirServidor();
            // Post-incremented in the log line, so the first layer appears as [0].
            int lote = 0;
            foreach (var item in Rasters())
            {
                var d = new ItemAutotesteRaster();
                int epsg = EpsgOrto(item.Alternate);
                // Stays 0 if the lookup throws, since the exception is swallowed; that layer is
                // still logged, as 0cm, and the loop continues.
                d.nativa = 0;
                try
                {
                    d.nativa = await PluginApp.Wmts.ResolucaoNativaAsync(item.Alternate);
                }
                catch
                {
                }
                TileMatrixSet cj = PluginApp.Wmts.ConjuntoPara(item.Alternate, epsg);
                string aviso = "SEM GRADE WMTS em EPSG:" + (epsg);
                if (cj != null)
                {
                    // Each level's resolution at factor 1.0; the log multiplies by 100, so 0.25
                    // prints as 25cm.
                    var niveis = cj.Niveis.Select(n => n.Resolucao(1.0)).ToList();
                    // If no level passes d.NivelPermitido, DefaultIfEmpty falls back to the first level so
                    // Min never throws on an empty sequence.
                    double maxBaixa = (niveis.Where(d.NivelPermitido).DefaultIfEmpty(niveis.First()).Min());
                    aviso = "grade " + (cj.Id) + " niveis=" + (niveis.Count) + " mais fino=" + (F(niveis.Min() * 100, "0.##")) + "cm; nivel que a 'Maxima' baixa=" + (F(maxBaixa * 100, "0.##")) + "cm";
                }
                // With no capabilities loaded, ext is null and the line reports no extent.
                Bbox ext = PluginApp.Capabilities?.Extensao(item.Alternate, epsg);
                // Width and height are divided by 1000 for km, so a span of 12500 prints as 12.5.
                string extTxt = ext == null ? "sem extensao" : (F((ext.MaxX - ext.MinX) / 1000, "0.0")) + "x" + (F((ext.MaxY - ext.MinY) / 1000, "0.0")) + " km";
                Diag.M("AUTOTESTE RASTER [" + (lote++) + "] '" + (item.Titulo) + "' (" + (item.Alternate) + ") EPSG:" + (epsg) + " nativa=" + (F(d.nativa * 100, "0.##")) + "cm | " + (aviso) + " | " + (extTxt));
                // When no grid was found, cj is null and Montar receives a null level list.
                List<QualidadeOrtofoto> opcoes = QualidadeOrtofoto.Montar(cj?.Niveis.Select(nv => nv.Resolucao(1.0)).ToList(), d.nativa);
                // Set before the labels below are built; for example, 500 gives a box from 0,0 to
                // 500,500.
                d.quadrado = lado => new Bbox {MinX = 0, MinY = 0, MaxX = lado, MaxY = lado};
                Diag.M("AUTOTESTE   opcoes: " + (string.Join(" | ", opcoes.Select(d.RotuloOpcao))));
            }
        }
    }
}
