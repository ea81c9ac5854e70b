/*
 * Converts drawing entities into a GeoJSON FeatureCollection file and hosts the palette, license
 * and offline-orthophoto commands. GerarGeoJson opens each given id in one read transaction under
 * a document lock. GeomDe returns each entity's geometry with every point passed through the
 * georeference transform, and the feature's properties hold the layer, the handle, any text and
 * the session feature's attributes when the entity carries a known id. The orthophoto command
 * fills the shared PluginApp tile and capability clients, then keeps only the raster datasets that
 * have tiles in the georeference EPSG and hands them to a modal download dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Gpkg;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>
    /// Comandos do plugin (ZWCAD-clone de behaviors/acad.py do QGIS).
    /// Digitar: GMHELP.  Fluxo: GMLOGIN → GMGEOREF → GMPUXAR → …
    /// </summary>
    public partial class Comandos
    {
        /// <summary>
        /// Resolves the active document on every access, so messages go to whichever drawing is
        /// current at the moment of the call.
        /// </summary>
        private static Editor Ed => Application.DocumentManager.MdiActiveDocument.Editor;

        /// <summary>Todos os IDs do espaço-modelo atual.</summary>
        private static List<ObjectId> PedirTudo()
        {
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            var ids = new List<ObjectId>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Only ids are collected, and no entity is opened, so the transaction only reads
                // the model-space record.
                foreach (ObjectId id in ms) ids.Add(id);
                tr.Commit();
            }
            Ed.WriteMessage($"\n  desenho inteiro: {ids.Count} entidade(s).");
            return ids;
        }

        /// <summary>
        /// Geometrias das entidades (se <paramref name="ids"/> estiver vazio: o
        /// desenho inteiro) transformadas para o mundo GeoMunicípios, num
        /// FeatureCollection GeoJSON.
        /// </summary>
        private static int GerarGeoJson(List<ObjectId> ids, GeorefTransform g, string caminho)
        {
            var features = new JArray();
            var doc = Application.DocumentManager.MdiActiveDocument;
            // The document is locked before the transaction opens, so the read stays valid when
            // the caller is not a normal synchronous command.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    // Null and erased ids are skipped before GetObject, which would otherwise fail
                    // on an erased object.
                    if (id.IsNull || id.IsErased) continue;
                    // The "as" cast drops non-entity objects quietly instead of throwing.
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    JObject geom = GeomDe(ent, g);      // null = tipo não reconhecido
                    if (geom == null) continue;
                    var props = new JObject
                    {
                        ["camada"] = ent.Layer,
                        ["handle"] = ent.Handle.ToString(),
                    };
                    // Text content goes into the properties because GeomDe reduces texts to a bare
                    // insertion point; MText.Text is the plain string without format codes.
                    if (ent is DBText t) props["texto"] = t.TextString;
                    else if (ent is MText m) props["texto"] = m.Text;
                    // Feição mapeada (Puxar): leva os atributos dela, para o
                    // Carimbar do portal devolver à válvula/rede o que diz a
                    // camada (Ma, MA_GEO) — não só o ID.
                    string gid = Entidades.XDataHelper.LerGmlId(ent);
                    // Attributes are merged only when a session exists and its feature dictionary
                    // holds the id read from the entity's XData.
                    if (gid != null && PluginApp.Sessao != null
                        && PluginApp.Sessao.Features.TryGetValue(gid, out Feature fei))
                    {
                        // ContainsKey keeps camada, handle and texto from being overwritten by
                        // same-named attributes, and null values become an explicit JSON null
                        // because JToken.FromObject cannot take null.
                        foreach (var kv in fei.Atributos)
                            if (!props.ContainsKey(kv.Key))
                                props[kv.Key] = kv.Value == null
                                    ? JValue.CreateNull() : JToken.FromObject(kv.Value);
                    }
                    features.Add(new JObject
                    {
                        ["type"] = "Feature",
                        ["geometry"] = geom,
                        ["properties"] = props,
                    });
                }
                tr.Commit();
            }
            var fc = new JObject
            {
                ["type"] = "FeatureCollection",
                ["features"] = features,
            };
            // Compact single-line JSON, and WriteAllText replaces any existing file at the path.
            File.WriteAllText(caminho, fc.ToString(Formatting.None));
            // The count covers only features actually written, so it can be lower than ids.Count
            // when entities are skipped or have no supported geometry.
            return features.Count;
        }

        /// <summary>
        /// GeoJSON Polygon coordinates are an array of rings, so this wraps a single exterior ring
        /// with no holes.
        /// </summary>
        private static JArray Anel(JArray anel) => new JArray { anel };

        /// <summary>
        /// Geometria da entidade como objeto GeoJSON (coordenadas no mundo
        /// GeoMunicípios), ou null se o tipo não couber num layer vetorial.
        /// </summary>
        private static JObject GeomDe(Entity ent, GeorefTransform g)
        {
            // Z goes in as 0 and the transformed Z is discarded, so every coordinate is a 2D [x,
            // y] pair in world units.
            JArray C(double x, double y)
            {
                var (wx, wy, _) = g.DesenhoParaMundo(x, y, 0);
                return new JArray(wx, wy);
            }
            if (ent is DBPoint dp)
                return new JObject { ["type"] = "Point", ["coordinates"] = C(dp.Position.X, dp.Position.Y) };
            if (ent is Line ln)
            {
                var s = new JObject();
                s["type"] = "LineString";
                s["coordinates"] = new JArray {
                    C(ln.StartPoint.X, ln.StartPoint.Y),
                    C(ln.EndPoint.X, ln.EndPoint.Y) };
                return s;
            }
            if (ent is Circle ci)
            {
                // With i running to n inclusive, 64 segments give 65 points, and the last one at
                // angle 2π returns to the start so the ring closes.
                const int n = 64;
                var ring = new JArray();
                for (int i = 0; i <= n; i++)
                {
                    double ang = 2 * Math.PI * i / n;
                    ring.Add(C(ci.Center.X + ci.Radius * Math.Cos(ang),
                               ci.Center.Y + ci.Radius * Math.Sin(ang)));
                }
                return new JObject { ["type"] = "Polygon", ["coordinates"] = Anel(ring) };
            }
            if (ent is Arc ar)
            {
                // One segment per π/32 (5.625°) of sweep, truncated and at least 2: a 90° arc
                // gives (π/2)/(π/32) = 16 segments and 17 points, and a 3° arc still gets 2
                // segments.
                int segs = Math.Max(2, (int)(Math.Abs(ar.TotalAngle) / (Math.PI / 32)));
                var verts = new JArray();
                for (int i = 0; i <= segs; i++)
                {
                    // Points run from StartAngle through TotalAngle, so both arc endpoints are
                    // included exactly at i = 0 and i = segs.
                    double ang = ar.StartAngle + ar.TotalAngle * i / segs;
                    verts.Add(C(ar.Center.X + ar.Radius * Math.Cos(ang),
                                ar.Center.Y + ar.Radius * Math.Sin(ang)));
                }
                return new JObject { ["type"] = "LineString", ["coordinates"] = verts };
            }
            if (ent is Polyline pl)
            {
                var verts = new JArray();
                // Only the vertices are read, so bulged polyline segments become straight chords
                // between them.
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Point2d p2 = pl.GetPoint2dAt(i);
                    verts.Add(C(p2.X, p2.Y));
                }
                // A closed polyline becomes a polygon by repeating its first vertex, and three
                // vertices are required for a valid ring; a closed one with two vertices stays a
                // LineString.
                if (pl.Closed && pl.NumberOfVertices >= 3)
                {
                    Point2d p0 = pl.GetPoint2dAt(0);
                    verts.Add(C(p0.X, p0.Y));
                    return new JObject { ["type"] = "Polygon", ["coordinates"] = Anel(verts) };
                }
                return new JObject { ["type"] = "LineString", ["coordinates"] = verts };
            }
            // Single-line and multiline text both become points at their insertion position.
            if (ent is DBText txt)
                return new JObject { ["type"] = "Point",
                    ["coordinates"] = C(txt.Position.X, txt.Position.Y) };
            if (ent is MText mt)
                return new JObject { ["type"] = "Point",
                    ["coordinates"] = C(mt.Location.X, mt.Location.Y) };
            // Block references, hatches, splines and any other type return null, and the caller
            // skips them.
            return null;       // tipo não reconhecido
        }

        // -------------------------------------------------------------
        // Painel de ferramentas (paleta)
        // -------------------------------------------------------------
        [CommandMethod("GMPAINEL")]
        public void PainelFerramentas()
            => GalmeRen.VelbeLia.ZWCAD.Paleta.PaletaFerramentas.Mostrar();

        // -------------------------------------------------------------
        // Licença: ativação offline (assinada), sem e-mail nem senha
        // -------------------------------------------------------------
        [CommandMethod("GMLICENCA")]
        public void Licenca()
        {
            // Returns without opening the form while the license guard reports it is busy with a
            // task.
            if (Licenciamento.LicencaGuarda.OcupadoComTarefa()) return;
            // "Manager" do ZRX, como os demais diálogos (Application.ShowModalDialog):
            // como plugin do CAD seria um modal sem dono e ficaria ATRÁS do CAD.
            using (var f = new LicencaForm())
                Application.ShowModalDialog(f);
        }

        // Ortofoto offline de trabalho (plano pago): baixa TODOS os tiles de uma
        // ortofoto do portal para o disco. Daí o Mapa de Fundo deste computador
        // desenha a ortofoto inteira com zero requisições à internet (ver
        // MapaFundo.PastaTiles e .db). Reexecutar atualiza o que mudou.
        [CommandMethod("GMORTOOFFLINE")]
        public async void OrtofotoOfflineMunicipio()
        {
            // Stops early when the license check or Conferir fails; the georeference read next
            // supplies the EPSG that filters the tile sets.
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            if (!Conferir()) return;
            var g = LerGeoref();
            try
            {
                GarantirCatalogo();
                Ed.WriteMessage("\nGeoMunicípios · ortofoto offline: lendo os tiles e as extensões do servidor...");
                // The client is created once and kept in PluginApp, so later runs reuse it and
                // only reload its data.
                if (PluginApp.Wmts == null) PluginApp.Wmts = new WmtsClient(PluginApp.Auth);
                await PluginApp.Wmts.CarregarAsync();
                // A capabilities failure only warns: the download can still go ahead, but extents
                // may be missing in the dialog.
                try
                {
                    if (PluginApp.Capabilities == null)
                        PluginApp.Capabilities = new WmsCapabilitiesClient(PluginApp.Auth);
                    await PluginApp.Capabilities.CarregarAsync();
                }
                catch (System.Exception e) { Ed.WriteMessage("\nAviso: não li as extensões (" + e.Message + ")."); }

                // A null dataset list counts as empty, and a raster is kept only if the WMTS
                // client has a tile set for it in the drawing's EPSG.
                var datasets = (PluginApp.Datasets ?? new List<DatasetGeoNode>())
                    .Where(d => d.EhRaster && PluginApp.Wmts.ConjuntoPara(d.Alternate, g.Epsg) != null)
                    .ToList();
                if (datasets.Count == 0)
                {
                    Ed.WriteMessage($"\n✖ Nenhuma ortofoto deste portal tem tiles em EPSG:{g.Epsg}.\n");
                    return;
                }
                // The extent lookup swallows its own errors and returns null, so one bad layer
                // cannot abort the dialog.
                Func<string, Bbox> extensao = alt =>
                { try { return PluginApp.Capabilities?.Extensao(alt, g.Epsg); } catch { return null; } };

                using (var dlg = new OrtoOfflineForm(PluginApp.Wmts, datasets, extensao, g.Epsg, PluginApp.Auth.BaseUrl))
                {
                    // Both a non-OK result and an OK with no completed download count as
                    // cancellation.
                    if (Application.ShowModalDialog(dlg) != System.Windows.Forms.DialogResult.OK
                        || dlg.Baixada == null)
                    { Ed.WriteMessage(" cancelado.\n"); return; }
                    var r = dlg.Baixada;
                    // Bytes / 1e6 gives decimal megabytes, so 12,400,000 bytes shows as 12 MB.
                    Ed.WriteMessage(
                        $"\nGeoMunicípios · ortofoto offline pronta: {r.Titulo}, {r.Tiles:N0} tiles, {r.Bytes / 1e6:N0} MB." +
                        "\nO Mapa de Fundo usa esta ortofoto antes da internet; sem conexão, ela aparece no Mapa de Fundo.\n");
                }
            }
            catch (System.Exception ex)
            {
                // The method is async void, so any exception has to be caught here or it would
                // escape to the CAD's synchronization context.
                Ed.WriteMessage("\n✖ Ortofoto offline: " + ex.Message + "\n");
            }
        }

        // -------------------------------------------------------------
        // Exportar a planta VETORIAL do desenho (Gerenciador de Plantas)
        // -------------------------------------------------------------
        /// <summary>Metros por unidade do desenho, pelo INSUNITS (0 = sem unidade).</summary>
        private static double MetrosPorUnidade(Database db)
        {
            // Metres, unitless drawings and every unit not listed fall through to 1, so 100
            // drawing units in feet become 30.48 m and 100 unitless units stay 100 m.
            switch (db.Insunits)
            {
                case UnitsValue.Millimeters: return 0.001;
                case UnitsValue.Centimeters: return 0.01;
                case UnitsValue.Decimeters: return 0.1;
                case UnitsValue.Inches: return 0.0254;
                case UnitsValue.Feet: return 0.3048;
                case UnitsValue.Kilometers: return 1000;
                default: return 1;
            }
        }
    }
}
