/*
 * Runs an end-to-end round trip against the portal for one theme/class. It draws a closed 12 m
 * square in the drawing and pushes it through the normal new-feature upload. It then fetches that
 * feature back over WFS and re-reads the drawn entity. Last, it sends a transaction built from the
 * same feature. Every step only logs through Tv, and the drawing's handle is the sole link between
 * the drawn square, the session's feature and the portal record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Edicao;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;

#pragma warning disable CA1416

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    /// <summary>
    /// Insere um objeto de teste no portal: desenha um quadrado de 12 m na camada do
    /// tema/classe, envia as feições novas, lê o objeto de volta no portal, confere a
    /// camada e o gmlId gravado no desenho e por fim apaga o objeto no portal.
    /// </summary>
    private async Task InserirObjetoTesteAsync(string temaClasse, DatasetGeoNode ds, GeorefTransform georef, double[] det, string tela)
    {
        long handle = 0;
        // The text before '|' is the theme and the rest is the class; with no '|' the class
        // attribute is null.
        string[] partes = temaClasse.Split('|');
        string camada = GeoJsonFactory.CamadaDaFeicao(new Feature
        {
            Camada = ds.Alternate,
            Atributos = new Dictionary<string, object>
            {
                ["tema"] = partes[0],
                ["classe"] = partes.Length > 1 ? partes[1] : null
            }
        });
        // The dataset extent is only used when no explicit point is given.
        Bbox extensao = PluginApp.Capabilities.Extensao(ds.Alternate, georef.Epsg);
        // With no point the square is centred on the extent midpoint, e.g. MinX 100 and MaxX 300
        // give X 200.
        double centroX = det != null ? det[0] : (extensao.MinX + extensao.MaxX) / 2.0;
        double centroY = det != null ? det[1] : (extensao.MinY + extensao.MaxY) / 2.0;
        var document = CadApplication.DocumentManager.MdiActiveDocument;

        using (document.LockDocument())
        {
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // The layer must exist before the polyline references it by name.
                EntityFactory.GarantirCamada(transaction, document.Database, camada);
                var modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(document.Database), OpenMode.ForWrite);
                var polyline = new Polyline
                {
                    Layer = camada,
                    Closed = true
                };
                int indice = 0;
                // Corners at ±6 around the centre give a 12-unit square in world coordinates,
                // converted to drawing coordinates one by one.
                foreach (var (dx, dy) in new[] { (-6.0, -6.0), (6.0, -6.0), (6.0, 6.0), (-6.0, 6.0) })
                {
                    var (x, y, _) = georef.MundoParaDesenho(centroX + dx, centroY + dy, 0.0);
                    polyline.AddVertexAt(indice++, new Point2d(x, y), 0.0, 0.0, 0.0);
                }
                modelSpace.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
                // The handle is read after the entity is added to the database, and it is used
                // later to find both the session feature and the entity.
                handle = polyline.Handle.Value;
                transaction.Commit();
            }
        }
        Tv("inserir: desenhado quadrado " + handle.ToString("X") + " em " + camada);
        // Set only for the duration of the upload; the finally block clears it even if the upload
        // throws.
        TemaForm.TesteAuto = tela != null ? tela + "-tema.png" : "";

        int gravados;
        try
        {
            gravados = await EnviarNovasAsync(PluginApp.Sessao);
        }
        finally
        {
            TemaForm.TesteAuto = null;
        }

        // Session data and the document are touched again after an await, so execution returns to
        // the CAD thread first.
        await T3Vigia.NaThreadDoCad();
        var feature = PluginApp.Sessao.Features.Values.FirstOrDefault(f => f.Handle == handle);
        Tv("inserir: gravados=" + gravados + " gmlId=" + feature?.GmlId);
        // If the upload produced no feature for this handle, nothing is fetched or sent to the
        // portal.
        if (feature == null)
            return;

        string url = PluginApp.Wfs.WfsUrl + "?service=WFS&version=2.0.0&request=GetFeature&outputFormat=application/json&srsName=EPSG:31982&typeNames=" + Uri.EscapeDataString(ds.Alternate) + "&featureID=" + Uri.EscapeDataString(feature.GmlId);
        using (var http = new HttpClient())
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            PluginApp.Auth.Autenticar(request);
            var resposta = await http.SendAsync(request);
            string json = await resposta.Content.ReadAsStringAsync();
            // Every lookup is null-conditional, so an empty or unexpected response logs blanks
            // instead of throwing.
            JToken primeira = JObject.Parse(json)["features"]?[0];
            Tv("inserir: no portal tema=" + primeira?["properties"]?["tema"]
                + " classe=" + primeira?["properties"]?["classe"]
                + " geom=" + primeira?["geometry"]?["type"]
                + " 1o vertice=" + primeira?["geometry"]?["coordinates"]?[0]?[0]?[0]?.ToString(Formatting.None));
        }

        await T3Vigia.NaThreadDoCad();
        using (document.LockDocument())
        {
            string descricao;
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // Re-opens the square by its saved handle to log the layer and the gmlId stored in
                // its xdata.
                var entity = (Entity)transaction.GetObject(document.Database.GetObjectId(false, new Handle(handle), 0), OpenMode.ForRead);
                descricao = entity.Layer + " xdata=" + XDataHelper.LerGmlId(entity);
                transaction.Commit();
            }
            Tv("inserir: no desenho camada=" + descricao);
        }

        // The feature found after the upload is passed in the fourth argument, and the result's
        // Excluidos value is logged.
        string transacao = TransactionBuilder.MontarPorCamada(ds.Alternate, null, null, new[] { feature }, null);
        WfsTransactionResult resultado = await PluginApp.Wfs.EnviarTransactionAsync(transacao);
        Tv("inserir: objeto de teste apagado no portal: " + resultado.Excluidos);
    }
}
