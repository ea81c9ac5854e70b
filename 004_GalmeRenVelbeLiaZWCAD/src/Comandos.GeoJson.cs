/*
 * Converts between GeoJSON and drawing entities. It reads a GeoJSON file into Feature objects that
 * carry their properties, and it writes model-space entities out as a FeatureCollection in world
 * coordinates. Three pickers produce the ObjectId lists that GerarGeoJson consumes: the prior or
 * prompted selection, every entity on a clicked entity's layer, or the whole model space. GeomDe
 * maps each supported entity type to a geometry through GeorefTransform.DesenhoParaMundo, and
 * entities whose gml id is found in PluginApp.Sessao.Features get their original attributes back.
 * The file also holds the palette, license and offline-orthophoto commands, a unit-to-metres
 * helper and a wrapper that shows a cancellable progress bar only for slow tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Paleta;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Lê as feições de um GeoJSON devolvendo cada uma com as suas PROPRIEDADES (o bloco
        /// "properties").
        /// </summary>
        private static List<Feature> LerFeaturesGeoJson(string caminho, string arquivoOrigem)
        {
            var features = new List<Feature>();
            // Reads the whole file into memory and parses it as a JSON object; a root that is an
            // array, or text that is not valid JSON, throws from Parse and is not caught here.
            var raiz = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(caminho));
            var colecao = raiz["features"] as Newtonsoft.Json.Linq.JArray;
            // A root without a "features" array yields an empty list rather than an error.
            if (colecao == null) return features;

            // The default layer is the origin file's name without its extension, e.g.
            // "lotes.geojson" gives "lotes".
            string camadaPadrao = Path.GetFileNameWithoutExtension(arquivoOrigem);

            foreach (var item in colecao)
            {
                if (!(item is Newtonsoft.Json.Linq.JObject obj)) continue;
                var geom = obj["geometry"];
                // Items that are not objects, or whose geometry is missing or JSON null, are
                // dropped, so the list can be shorter than the array.
                if (geom == null || geom.Type == Newtonsoft.Json.Linq.JTokenType.Null) continue;

                // Uma Feature do OGC é geometria + propriedades.
                var feature = new Feature
                {
                    Camada = camadaPadrao,
                    GeometriaGeoJson = geom.ToString(Newtonsoft.Json.Formatting.None)
                };

                var props = obj["properties"] as Newtonsoft.Json.Linq.JObject;
                if (props != null)
                {
                    foreach (var prop in props.Properties())
                    {
                        // "_camada" é o campo reservado com o NOME da camada.
                        if (prop.Name == "_camada")
                        {
                            // The reserved value becomes a suffix and is not stored as an
                            // attribute: file "lotes" with _camada "norte" gives layer
                            // "lotes_norte".
                            feature.Camada = camadaPadrao + "_" + prop.Value;
                            continue;
                        }
                        // Primitive values keep their CLR value (string, long, double, bool, or
                        // null for a JSON null). Nested objects and arrays are stored as their
                        // JSON text.
                        feature.Atributos[prop.Name] = prop.Value is Newtonsoft.Json.Linq.JValue jv
                            ? jv.Value
                            : (prop.Value?.Type == Newtonsoft.Json.Linq.JTokenType.Null
                                ? null : prop.Value?.ToString());
                    }
                }
                features.Add(feature);
            }
            return features;
        }

        /// <summary>
        /// Seleção para exportar: usa a seleção feita antes do comando, se houver; senão pede
        /// que as entidades sejam selecionadas.
        /// </summary>
        private static List<ObjectId> PedirSelecao()
        {
            // SelectImplied returns the pickfirst selection made before the command started.
            PromptSelectionResult implicita = Ed.SelectImplied();
            PromptSelectionResult r;
            // The implied selection is used only when it holds at least one object; otherwise the
            // user is prompted.
            if (implicita.Status == PromptStatus.OK && implicita.Value != null && implicita.Value.Count > 0)
                r = implicita;
            else
            {
                Ed.WriteMessage("\nSelecione as entidades a exportar e tecle ENTER:");
                r = Ed.GetSelection();
            }
            // Null tells callers that the prompt was cancelled or failed; an empty list is never
            // produced from a cancel.
            return r.Status != PromptStatus.OK || r.Value == null ? null : new List<ObjectId>(r.Value.GetObjectIds());
        }

        /// <summary>
        /// Exportar por camada: apontar uma entidade e levar TODAS as da mesma camada, sem
        /// precisar selecionar o desenho inteiro.
        /// </summary>
        private static List<ObjectId> PedirCamada()
        {
            // Escolhe-se a entidade no desenho e o resto é percorrido numa transação que só lê.
            PromptEntityResult clique = Ed.GetEntity("\nClique numa entidade da camada a exportar:");
            // Escape or any non-OK status returns null, the same cancel signal as PedirSelecao.
            if (clique.Status != PromptStatus.OK) return null;

            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            var ids = new List<ObjectId>();
            string camada;
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                // If the picked object is not an Entity, the transaction is committed and null is
                // returned.
                if (!(t.GetObject(clique.ObjectId, OpenMode.ForRead) is Entity e)) { t.Commit(); return null; }
                camada = e.Layer;
                var ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Only direct children of model space are scanned, so paper-space entities and
                // entities nested inside block definitions are not collected; the layer match
                // ignores case.
                foreach (ObjectId i in ms)
                {
                    if (t.GetObject(i, OpenMode.ForRead) is Entity ent
                        && string.Equals(ent.Layer, camada, StringComparison.OrdinalIgnoreCase))
                        ids.Add(i);
                }
                t.Commit();
            }
            Ed.WriteMessage($"\n  camada '{camada}': {ids.Count} entidade(s).");
            return ids;
        }

        /// <summary>
        /// Todos os objetos do espaço-modelo.
        /// </summary>
        private static List<ObjectId> PedirTudo()
        {
            // Same model-space scan without a filter; unsupported entity types are kept here and
            // only dropped later when GeomDe returns null.
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            var ids = new List<ObjectId>();
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)t.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms) ids.Add(id);
                t.Commit();
            }
            Ed.WriteMessage($"\n  desenho inteiro: {ids.Count} entidade(s).");
            return ids;
        }

        /// <summary>
        /// Grava as entidades como GeoJSON na CRS do município. Geometria em unidades do desenho
        /// → coordenadas do mundo via <see cref="GeorefTransform"/>. Vão nas propriedades a camada,
        /// o handle, o texto dos rótulos e, nas feições que entraram pelo plugin, os atributos
        /// originais.
        /// </summary>
        private static int GerarGeoJson(List<ObjectId> ids, GeorefTransform g, string caminho)
        {
            var features = new Newtonsoft.Json.Linq.JArray();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // The document lock is taken before the transaction and disposed after it, so the
            // transaction always ends while the lock is still held.
            using (doc.LockDocument())
            using (Transaction t = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    // Ids gathered earlier may have been erased since; they are skipped so that
                    // GetObject does not fail on them.
                    if (id.IsNull || id.IsErased) continue;
                    if (!(t.GetObject(id, OpenMode.ForRead) is Entity ent)) continue;
                    var geom = GeomDe(ent, g);
                    // Entity types with no exportable geometry produce no feature, so the returned
                    // count can be lower than ids.Count.
                    if (geom == null) continue;

                    // The handle is written as its hexadecimal string, which identifies the entity
                    // within this drawing.
                    var props = new Newtonsoft.Json.Linq.JObject
                    {
                        ["camada"] = ent.Layer,
                        ["handle"] = ent.Handle.ToString(),
                    };
                    // Texto do rótulo: vai sempre, tenha a feição entrado pelo plugin ou não.
                    if (ent is DBText txt) props["texto"] = txt.TextString;
                    else if (ent is MText mt) props["texto"] = mt.Text;

                    // Feições que ENTRARAM pelo plugin: traz de volta os atributos originais que
                    // ainda não estejam nas propriedades.
                    string gmlId = XDataHelper.LerGmlId(ent);
                    // Original attributes are restored only when a session exists and the id read
                    // from XData is a key in its Features dictionary.
                    if (gmlId != null && PluginApp.Sessao != null
                        && PluginApp.Sessao.Features.TryGetValue(gmlId, out Feature orig))
                    {
                        // Keys already present (camada, handle, texto) take precedence over
                        // original attributes with the same name.
                        foreach (var kv in orig.Atributos)
                            if (!props.ContainsKey(kv.Key))
                                props[kv.Key] = kv.Value == null
                                    ? Newtonsoft.Json.Linq.JValue.CreateNull()
                                    : Newtonsoft.Json.Linq.JToken.FromObject(kv.Value);
                    }

                    features.Add(new Newtonsoft.Json.Linq.JObject
                    {
                        ["type"] = "Feature",
                        ["geometry"] = geom,
                        ["properties"] = props,
                    });
                }
                t.Commit();
            }

            var fc = new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "FeatureCollection",
                ["features"] = features,
            };
            // Writes compact JSON, overwriting any existing file; the return value is the number
            // of features written.
            File.WriteAllText(caminho, fc.ToString(Newtonsoft.Json.Formatting.None));
            return features.Count;
        }

        // coordenadas de um polígono com um único anel
        private static Newtonsoft.Json.Linq.JArray Anel(Newtonsoft.Json.Linq.JArray anel)
        {
            // Wraps one ring as the only element, giving the [[ [x,y], ... ]] shape of a polygon
            // with no holes.
            return new Newtonsoft.Json.Linq.JArray { anel };
        }

        /// <summary>
        /// Each vertex goes through DesenhoParaMundo with z = 0, and the third component is
        /// discarded, so elevations are ignored. Types are tested in this order: point, line,
        /// circle, arc, polyline, text, mtext; anything else yields null.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject GeomDe(Entity ent, GeorefTransform g)
        {
            Newtonsoft.Json.Linq.JArray XY(double x, double y)
            {
                // Positions come out in longitude, latitude order, as GeoJSON expects.
                var (lon, lat, _) = g.DesenhoParaMundo(x, y, 0);
                return new Newtonsoft.Json.Linq.JArray(lon, lat);
            }

            if (ent is DBPoint pt)
                return new Newtonsoft.Json.Linq.JObject { ["type"] = "Point", ["coordinates"] = XY(pt.Position.X, pt.Position.Y) };

            if (ent is Line ln)
            {
                var coords = new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = "LineString",
                    ["coordinates"] = new Newtonsoft.Json.Linq.JArray(XY(ln.StartPoint.X, ln.StartPoint.Y), XY(ln.EndPoint.X, ln.EndPoint.Y)),
                };
                return coords;
            }

            if (ent is Circle ci)
            {
                // With 64 segments, k runs from 0 to N and produces 65 points; the last one at
                // angle 2π equals the first, which closes the ring as GeoJSON requires.
                const int N = 64;
                var anel = new Newtonsoft.Json.Linq.JArray();
                for (int k = 0; k <= N; k++)
                {
                    double a = 2 * Math.PI * k / N;
                    anel.Add(XY(ci.Center.X + ci.Radius * Math.Cos(a), ci.Center.Y + ci.Radius * Math.Sin(a)));
                }
                return new Newtonsoft.Json.Linq.JObject { ["type"] = "Polygon", ["coordinates"] = Anel(anel) };
            }

            if (ent is Arc arc)
            {
                // π/32 por segmento, sem perder o fecho do arco
                int n = Math.Max(2, (int)(Math.Abs(arc.TotalAngle) / (Math.PI / 32)));
                var linha = new Newtonsoft.Json.Linq.JArray();
                for (int k = 0; k <= n; k++)
                {
                    // Points advance counter-clockwise from StartAngle across TotalAngle.
                    double a = arc.StartAngle + arc.TotalAngle * k / n;
                    linha.Add(XY(arc.Center.X + arc.Radius * Math.Cos(a), arc.Center.Y + arc.Radius * Math.Sin(a)));
                }
                return new Newtonsoft.Json.Linq.JObject { ["type"] = "LineString", ["coordinates"] = linha };
            }

            if (ent is Polyline pl)
            {
                var pts = new Newtonsoft.Json.Linq.JArray();
                // Only the vertex positions are read, so each segment is exported as a straight
                // line between consecutive vertices.
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Point2d p = pl.GetPoint2dAt(i);
                    pts.Add(XY(p.X, p.Y));
                }
                // A closed polyline with at least three vertices becomes a polygon whose first
                // vertex is repeated at the end. Open polylines, and closed ones with fewer
                // vertices, stay LineStrings.
                if (pl.Closed && pl.NumberOfVertices >= 3)
                {
                    Point2d p0 = pl.GetPoint2dAt(0);
                    pts.Add(XY(p0.X, p0.Y));
                    return new Newtonsoft.Json.Linq.JObject { ["type"] = "Polygon", ["coordinates"] = Anel(pts) };
                }
                return new Newtonsoft.Json.Linq.JObject { ["type"] = "LineString", ["coordinates"] = pts };
            }

            // Texts export as a point at the insertion Position; MText uses its Location.
            if (ent is DBText txt)
                return new Newtonsoft.Json.Linq.JObject { ["type"] = "Point", ["coordinates"] = XY(txt.Position.X, txt.Position.Y) };

            if (ent is MText mt)
                return new Newtonsoft.Json.Linq.JObject { ["type"] = "Point", ["coordinates"] = XY(mt.Location.X, mt.Location.Y) };

            return null; // demais tipos: sem geometria exportável
        }

        [CommandMethod("GMPAINEL")]
        public void PainelFerramentas() => PaletaFerramentas.Mostrar();

        [CommandMethod("GMLICENCA")]
        public void Licenca()
        {
            // Returns without opening the dialog when LicencaGuarda.OcupadoComTarefa reports true.
            if (LicencaGuarda.OcupadoComTarefa()) return;
            // The dialog is shown modally and disposed when it closes.
            using (var f = new LicencaForm()) Application.ShowModalDialog(f);
        }

        /// <summary>
        /// Ortofoto offline do MUNICÍPIO inteiro. Lista as ortofotos do portal que têm tiles na
        /// CRS do desenho e deixa baixar uma delas, que o Mapa de Fundo passa a usar antes da
        /// internet.
        /// </summary>
        [CommandMethod("GMORTOOFFLINE")]
        public async void OrtofotoOfflineMunicipio()
        {
            if (!LicencaGuarda.Ok()) return;
            // The license and Conferir checks run before the georeference is read; either one
            // failing ends the command silently.
            if (!Conferir()) return;
            var g = LerGeoref();
            try
            {
                GarantirCatalogo();
                Ed.WriteMessage("\nGeoMunicípios · ortofoto offline: lendo os tiles e as extensões do servidor...");
                // Clients are created once and kept on PluginApp, so later calls reuse them.
                PluginApp.Wmts ??= new WmtsClient(PluginApp.Auth);
                await PluginApp.Wmts.CarregarAsync();
                try
                {
                    PluginApp.Capabilities ??= new WmsCapabilitiesClient(PluginApp.Auth);
                    // A failure to load the capabilities is only a warning; without them the
                    // extent lookup returns null.
                    await PluginApp.Capabilities.CarregarAsync();
                }
                catch (Exception ex) { Ed.WriteMessage("\nAviso: não li as extensões (" + ex.Message + ")."); }

                // Keeps only orthophoto datasets whose Alternate has a tile set in the drawing's
                // EPSG; a null Datasets list is treated as empty.
                var lista = (PluginApp.Datasets ?? new List<Core.Api.DatasetGeoNode>())
                    .Where(d => d.Tipo == Core.Api.GeoNodeTipo.Ortofoto && PluginApp.Wmts.TemTile(d.Alternate, g.Epsg))
                    .ToList();
                if (lista.Count == 0)
                {
                    Ed.WriteMessage($"\n✖ Nenhuma ortofoto deste portal tem tiles em EPSG:{g.Epsg}.\n");
                    return;
                }

                // Maps a dataset name to its bounding box in the drawing's EPSG, or to null when
                // there are no capabilities or the layer has no extent in that CRS.
                Func<string, Core.Models.Bbox> extDe = nm => PluginApp.Capabilities == null ? null
                    : PluginApp.Capabilities.CamadaEm(Core.Api.GeoServerApi.NomeCamada(nm), g.Epsg, out var d) ? d : null;

                using (var form = new OrtoOfflineForm(PluginApp.Wmts, lista, extDe, g.Epsg, PluginApp.Auth.BaseUrl))
                {
                    // Closing the dialog without OK, or with nothing downloaded, counts as a
                    // cancel.
                    if (Application.ShowModalDialog(form) != DialogResult.OK || form.Baixada == null)
                    {
                        Ed.WriteMessage(" cancelado.\n");
                        return;
                    }

                    var r = form.Baixada;
                    // Bytes / 1e6 is shown as whole megabytes, e.g. 2,500,000,000 bytes shows as
                    // 2,500 MB, with separators that depend on the current culture.
                    Ed.WriteMessage($"\nGeoMunicípios · ortofoto offline pronta: {r.Titulo}, {r.Tiles:N0} tiles, " +
                                    $"{r.Bytes / 1e6:N0} MB.\nO Mapa de Fundo usa esta ortofoto antes da internet; sem conexão, " +
                                    $"ela aparece no Mapa de Fundo.\n");
                }
            }
            catch (Exception ex) { Ed.WriteMessage("\n✖ Ortofoto offline: " + ex.Message + "\n"); }
        }

        // Metros por unidade de desenho.
        private static double MetrosPorUnidade(Database db)
        {
            // Any unit not listed, not only metres and unitless, falls through to 1.0.
            switch (db.Insunits)
            {
                case UnitsValue.Millimeters:  return 0.001;
                case UnitsValue.Centimeters:  return 0.01;
                case UnitsValue.Decimeters:   return 0.1;
                case UnitsValue.Inches:       return 0.0254;
                case UnitsValue.Feet:         return 0.3048;
                case UnitsValue.Kilometers:   return 1000.0;
                default:                      return 1.0; // metros e sem unidade
            }
        }

        /// <summary>
        /// Roda uma tarefa LONGA com barra de progresso — só aparece se estiver demorando
        /// (execuções normais são rápidas: a barra só apareceria pisca-pisca). Cancelável.
        /// </summary>
        private static async Task<T> ComProgressoGdal<T>(string titulo, string subtitulo, string etapa,
            Func<System.Threading.CancellationToken, Task<T>> passo)
        {
            // The token source is disposed when the method ends, on every path.
            using (var cts = new System.Threading.CancellationTokenSource())
            {
            // The task starts immediately, before any decision about showing progress.
            Task<T> t = passo(cts.Token);
            // If the task finishes within 1.5 s, its result (or its exception) is returned without
            // any progress window.
            if (await Task.WhenAny(t, Task.Delay(TimeSpan.FromMilliseconds(1500))) == t) return await t;
            // A single-stage progress window, with messages echoed to the command line.
            var prog = ProgressoTarefa.Iniciar(titulo, subtitulo, m => Ed.WriteMessage(m),
                (etapa, 1));
            using System.Threading.CancellationTokenRegistration _ = prog.PermitirCancelar("parando o GDAL…").Register(() => { try { cts.Cancel(); } catch { } });
            try
            {
                prog.Etapa(0, "processo externo (o CAD continua livre)");
                T r = await t;
                prog.Concluir();
                // After closing, the method waits 350 ms before returning the result.
                prog.FecharJa(); await Task.Delay(350);
                return r;
            }
            catch (OperationCanceledException)
            {
                // A cancellation marks the progress as failed with "Cancelado." and is rethrown,
                // so the caller still sees the OperationCanceledException.
                prog.Falhar("Cancelado.");
                prog.FecharJa(); await Task.Delay(350);
                throw;
            }
            catch (Exception ex)
            {
                // Other failures show their message and are rethrown unchanged; the finally block
                // disposes the progress window on every path.
                prog.Falhar(ex.Message);
                prog.FecharJa(); await Task.Delay(350);
                throw;
            }
            finally { prog.Dispose(); }
            }
        }
    }
}
