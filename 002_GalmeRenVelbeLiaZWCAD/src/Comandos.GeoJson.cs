/*
 * Turns drawing entities into GeoJSON in world coordinates, exports a chosen block, mesh or solid
 * as a zipped OBJ/MTL model, and registers the palette, licence and offline-orthophoto commands.
 * For GeoJSON, GerarGeoJson sends each entity to GeomDe, which reprojects every point through
 * GeorefTransform.DesenhoParaMundo, then merges attributes from the session feature linked by
 * XData. For the model, ExportarPlantaDoDesenho calls Coletar recursively to flatten blocks and
 * meshes into coloured triangles, scales them with MetrosPorUnidade, and writes OBJ, MTL and a
 * JSON summary. The commands share static state in PluginApp (Sessao, Wmts, Capabilities,
 * Datasets, Auth) and write progress through Ed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Importacao;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.Core.Session;
using GalmeRen.VelbeLia.ZWCAD.Desenho;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Layout;
using GalmeRen.VelbeLia.ZWCAD.Paleta;
using GalmeRen.VelbeLia.ZWCAD.Sessao;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using GalmeRen.VelbeLia.ZWCAD.Vetorizador;
using GalmeRen.VelbeLia.ZWCAD.Watchdog;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        // ---------------------------------------------------------------------
        // Exportar desenho → GeoJSON: o que o usuário desenhou vira camada
        // do SIG do município.
        // ---------------------------------------------------------------------
        private static int GerarGeoJson(System.Collections.Generic.List<ObjectId> ids, GeorefTransform g, string caminho)
        {
            var features = new Newtonsoft.Json.Linq.JArray();
            // The ids must belong to the active document's database, because the lock and the read
            // transaction are opened there.
            var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    // Null or erased ids are skipped, so the returned count can be lower than
                    // ids.Count.
                    if (id.IsNull || id.IsErased) continue;
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    var geom = GeomDe(ent, g);
                    // GeomDe returns null for entity types it does not map, and those entities are
                    // left out of the collection.
                    if (geom == null) continue;
                    var props = new Newtonsoft.Json.Linq.JObject
                    {
                        ["camada"] = ent.Layer,
                        ["handle"] = ((DBObject)ent).Handle.ToString()
                    };
                    // Only DBText and MText get a "texto" property; MText.Text is used rather than
                    // the raw string.
                    if (ent is DBText t) props["texto"] = t.TextString;
                    else if (ent is MText m) props["texto"] = m.Text;
                    // Se a entidade veio do GeoMunicípios, leva junto os
                    // atributos da feição de origem.
                    var gid = XDataHelper.LerGmlId(ent);
                    // Session attributes are merged only when both the XData id and the session
                    // exist and the id is in Sessao.Features.
                    if (gid != null && PluginApp.Sessao != null
                        && PluginApp.Sessao.Features.TryGetValue(gid, out var feature))
                    {
                        // The ContainsKey check stops source attributes from overwriting "camada",
                        // "handle" or "texto" when their names collide.
                        foreach (var kv in feature.Atributos)
                            if (!props.ContainsKey(kv.Key))
                                props[kv.Key] = kv.Value == null
                                    ? Newtonsoft.Json.Linq.JValue.CreateNull()
                                    : Newtonsoft.Json.Linq.JToken.FromObject(kv.Value);
                    }
                    features.Add(new Newtonsoft.Json.Linq.JObject
                    {
                        ["type"] = "Feature",
                        ["geometry"] = geom,
                        ["properties"] = props
                    });
                }
                // Everything is opened ForRead, so the commit only ends the transaction cleanly
                // and changes nothing in the drawing.
                tr.Commit();
            }
            var fc = new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "FeatureCollection",
                ["features"] = features
            };
            // Written compact with no indentation, replacing any existing file at caminho.
            System.IO.File.WriteAllText(caminho, fc.ToString(Newtonsoft.Json.Formatting.None));
            // The count covers only entities that produced a geometry, not the full input list.
            return features.Count;
        }

        /// <summary>
        /// Wraps one ring into the GeoJSON Polygon coordinates array (a list of rings), so polygons
        /// come out with an exterior ring and no holes.
        /// </summary>
        private static Newtonsoft.Json.Linq.JArray Anel(Newtonsoft.Json.Linq.JArray anel)
            => new Newtonsoft.Json.Linq.JArray { anel };

        /// <summary>Geometria GeoJSON da entidade, já na grade do GeoMunicípios.</summary>
        private static Newtonsoft.Json.Linq.JObject GeomDe(Entity ent, GeorefTransform g)
        {
            Newtonsoft.Json.Linq.JArray C(double x, double y)
            {
                // The third component is discarded, and positions are emitted as [lon, lat] in
                // GeoJSON order.
                var (lon, lat, _) = g.DesenhoParaMundo(x, y);
                return new Newtonsoft.Json.Linq.JArray(lon, lat);
            }

            if (ent is DBPoint p)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = "Point",
                    ["coordinates"] = C(p.Position.X, p.Position.Y)
                };

            if (ent is Line l)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = "LineString",
                    ["coordinates"] = new Newtonsoft.Json.Linq.JArray(
                        C(l.StartPoint.X, l.StartPoint.Y),
                        C(l.EndPoint.X, l.EndPoint.Y))
                };

            if (ent is Circle c)
            {
                var anel = new Newtonsoft.Json.Linq.JArray();
                // k runs from 0 to 64 inclusive, giving 65 points; the last equals the first
                // (angle 2π), which closes the ring as GeoJSON polygons require.
                for (int k = 0; k <= 64; k++)
                {
                    double an = 2 * Math.PI * k / 64;
                    anel.Add(C(c.Center.X + c.Radius * Math.Cos(an),
                        c.Center.Y + c.Radius * Math.Sin(an)));
                }
                return new Newtonsoft.Json.Linq.JObject { ["type"] = "Polygon", ["coordinates"] = Anel(anel) };
            }

            if (ent is Arc ar)
            {
                // About one segment per π/32 of sweep, with at least 2: a quarter arc (π/2) gives
                // 16 segments and 17 points, and a very small arc still gets 2 segments.
                int seg = Math.Max(2, (int)(Math.Abs(ar.TotalAngle) / (Math.PI / 32)));
                var linha = new Newtonsoft.Json.Linq.JArray();
                for (int k = 0; k <= seg; k++)
                {
                    // Stepping from StartAngle by a share of TotalAngle keeps both end points
                    // exactly on the arc's start and end.
                    double an = ar.StartAngle + ar.TotalAngle * k / seg;
                    linha.Add(C(ar.Center.X + ar.Radius * Math.Cos(an),
                        ar.Center.Y + ar.Radius * Math.Sin(an)));
                }
                return new Newtonsoft.Json.Linq.JObject { ["type"] = "LineString", ["coordinates"] = linha };
            }

            if (ent is Polyline pl)
            {
                var coords = new Newtonsoft.Json.Linq.JArray();
                // Only vertex positions are read, so bulge values between vertices do not add
                // intermediate points.
                for (int k = 0; k < pl.NumberOfVertices; k++)
                {
                    var v = pl.GetPoint2dAt(k);
                    coords.Add(C(v.X, v.Y));
                }
                // A closed polyline with at least 3 vertices becomes a Polygon, with the first
                // vertex repeated to close the ring; open or degenerate ones stay LineStrings.
                if (pl.Closed && pl.NumberOfVertices >= 3)
                {
                    var v = pl.GetPoint2dAt(0);
                    coords.Add(C(v.X, v.Y));
                    return new Newtonsoft.Json.Linq.JObject { ["type"] = "Polygon", ["coordinates"] = Anel(coords) };
                }
                return new Newtonsoft.Json.Linq.JObject { ["type"] = "LineString", ["coordinates"] = coords };
            }

            // Text is exported as a Point at its insertion position, and the string itself goes
            // into properties in GerarGeoJson.
            if (ent is DBText tx)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = "Point",
                    ["coordinates"] = C(tx.Position.X, tx.Position.Y)
                };
            if (ent is MText mt)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = "Point",
                    ["coordinates"] = C(mt.Location.X, mt.Location.Y)
                };

            // Any other entity type gives null, which GerarGeoJson treats as "skip".
            return null;
        }

        // ---------------------------------------------------------------------
        // Painel de ferramentas GeoMunicípios
        // ---------------------------------------------------------------------
        [CommandMethod("GMPAINEL")]
        public void PainelFerramentas() => PaletaFerramentas.Mostrar();

        [CommandMethod("GMLICENCA")]
        public void Licenca()
        {
            // Returns without opening the dialog when LicencaGuarda.OcupadoComTarefa() reports
            // true.
            if (Licenciamento.LicencaGuarda.OcupadoComTarefa()) return;
            using var f = new LicencaForm();
            Bricscad.ApplicationServices.Application.ShowModalDialog(f);
        }

        /// <summary>
        /// GMORTOOFFLINE – baixa uma ortofoto do município para uso offline;
        /// o Mapa de Fundo passa a usá-la antes da internet.
        /// </summary>
        [CommandMethod("GMORTOOFFLINE")]
        public async void OrtofotoOfflineMunicipio()
        {
            // The guards run in order: licence, then Conferir, then the georeference that fixes
            // the EPSG code used for filtering and extents.
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            if (!Conferir()) return;
            var georef = LerGeoref();
            try
            {
                GarantirCatalogo();
                Ed.WriteMessage("\nGeoMunicípios · ortofoto offline: lendo os tiles e as extensões do servidor...");
                // Created once and reused on later runs; loading it is required, and a failure
                // here ends the command through the outer catch.
                PluginApp.Wmts ??= new WmtsClient(PluginApp.Auth);
                await PluginApp.Wmts.CarregarAsync();
                try
                {
                    // Capabilities failures are only a warning, so the command goes on without
                    // extents and extensaoDe then yields null.
                    PluginApp.Capabilities ??= new WmsCapabilitiesClient(PluginApp.Auth);
                    await PluginApp.Capabilities.CarregarAsync();
                }
                catch (System.Exception ex) { Ed.WriteMessage("\nAviso: não li as extensões (" + ex.Message + ")."); }
                // A null Datasets list is treated as empty; only rasters with a WMTS tile set in
                // the drawing's EPSG are offered.
                var lista = (PluginApp.Datasets ?? new List<DatasetGeoNode>())
                    .Where(d => d.EhRaster
                             && PluginApp.Wmts.ConjuntoPara(d.Alternate, georef.Epsg) != null)
                    .ToList();
                if (lista.Count == 0)
                {
                    Ed.WriteMessage($"\n✖ Nenhuma ortofoto deste portal tem tiles em EPSG:{georef.Epsg}.\n");
                    return;
                }
                // Extent lookups swallow every exception and return null, so the form gets no
                // extent instead of the command failing.
                Func<string, VelbeLia.Core.Models.Bbox> extensaoDe = alt =>
                {
                    try { return PluginApp.Capabilities?.Extensao(alt, georef.Epsg); }
                    catch { return null; }
                };
                using var f = new OrtoOfflineForm(PluginApp.Wmts, lista, extensaoDe,
                    georef.Epsg, PluginApp.Auth.BaseUrl);
                // Both a non-OK result and an OK with no Baixada count as cancellation.
                if (Bricscad.ApplicationServices.Application.ShowModalDialog(f)
                        != System.Windows.Forms.DialogResult.OK || f.Baixada == null)
                {
                    Ed.WriteMessage(" cancelado.\n");
                    return;
                }
                var b = f.Baixada;
                // Bytes / 1e6 gives decimal megabytes: 250,000,000 bytes prints as 250 MB.
                Ed.WriteMessage($"\nGeoMunicípios · ortofoto offline pronta: {b.Titulo}, {b.Tiles:N0} tiles, {b.Bytes / 1e6:N0} MB." +
                    "\nO Mapa de Fundo usa esta ortofoto antes da internet; sem conexão, ela aparece no Mapa de Fundo.\n");
            }
            catch (System.Exception ex) { Ed.WriteMessage("\n✖ Ortofoto offline: " + ex.Message + "\n"); }
        }

        // ---------------------------------------------------------------------
        // Exportar a PLANTA do desenho → .obj + .mtl num zip, com as cores
        // do desenho.
        // ---------------------------------------------------------------------
        private sealed class TriCor
        {
            /// <summary>
            /// One triangle in world coordinates with its resolved colour; the colour is the key
            /// used later to group faces into materials.
            /// </summary>
            public Point3d A, B, C;
            public System.Drawing.Color Cor;
        }

        /// <summary>
        /// Factor that turns one drawing unit into metres, read from INSUNITS.
        /// </summary>
        private static double MetrosPorUnidade(Teigha.DatabaseServices.Database db)
        {
            switch (db.Insunits)
            {
                // For example, a millimetre drawing uses 0.001, so 3000 units become 3 m.
                case Teigha.DatabaseServices.UnitsValue.Millimeters: return 0.001;
                case Teigha.DatabaseServices.UnitsValue.Centimeters: return 0.01;
                case Teigha.DatabaseServices.UnitsValue.Decimeters: return 0.1;
                case Teigha.DatabaseServices.UnitsValue.Inches: return 0.0254;
                case Teigha.DatabaseServices.UnitsValue.Feet: return 0.3048;
                case Teigha.DatabaseServices.UnitsValue.Kilometers: return 1000;
                // Every value not listed, not just metres and unitless, falls back to 1.
                default: return 1;     // metros e "sem unidade" valem metros
            }
        }

        /// <summary>Cria o zip da planta a partir do que o usuário escolher no desenho; devolve o caminho do .zip.</summary>
        private string ExportarPlantaDoDesenho(string pastaBiblioteca)
        {
            var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            Ed.WriteMessage("\nEscolha a planta no desenho: um bloco, uma malha (MESH/SubDMesh ou " +
                            "PolyFaceMesh) ou um 3DSOLID. Enter encerra a escolha.");
            // POLYLINE is in the filter so PolyFaceMesh can be picked; other polyline kinds also
            // pass, but Coletar takes no triangles from them.
            var filtro = new Bricscad.EditorInput.SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "INSERT,MESH,POLYLINE,3DSOLID")
            });
            var pso = new Bricscad.EditorInput.PromptSelectionOptions
            { MessageForAdding = "\nPlanta (bloco, malha ou sólido): " };
            var sel = Ed.GetSelection(pso, filtro);
            if (sel.Status != Bricscad.EditorInput.PromptStatus.OK || sel.Value.Count == 0)
            { Ed.WriteMessage("\n  nada escolhido.\n"); return null; }

            var tris = new List<TriCor>();
            int semMalha = 0;
            Point3d? origem = null;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var camadas = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                var ids = sel.Value.GetObjectIds();
                // A block insertion point becomes the origin only when exactly one entity is
                // selected and it is a BlockReference.
                if (ids.Length == 1)
                    if (tr.GetObject(ids[0], OpenMode.ForRead) is BlockReference bre)
                        origem = bre.Position;
                // Top-level entities start with the identity matrix, no inherited colour and depth
                // 0.
                foreach (var id in ids)
                    Coletar((Entity)tr.GetObject(id, OpenMode.ForRead), Matrix3d.Identity, null,
                            tr, camadas, tris, ref semMalha, 0);
                tr.Commit();
            }
            // With no triangles, semMalha tells whether solids were present but could not be
            // meshed.
            if (tris.Count == 0)
            {
                Ed.WriteMessage("\n  ⚠ nada com faces na escolha" +
                    (semMalha > 0
                        ? $" ({semMalha} sólido(s) que este CAD não converte em malha: rode CONVTOMESH/MESHSMOOTH e escolha de novo)"
                        : "") + ".\n");
                return null;
            }

            // ext is a lazy sequence re-enumerated by each Min/Max below, covering every triangle
            // corner.
            var ext = tris.SelectMany(t => new[] { t.A, t.B, t.C });
            double baseZ = ext.Min(p => p.Z);
            double altTopo = ext.Max(p => p.Z);
            // Without a block origin, the base is the XY centre of the bounding box at the lowest
            // Z; with one, the block's own Z is the base height.
            Point3d baseXY = origem ?? new Point3d((ext.Min(p => p.X) + ext.Max(p => p.X)) / 2,
                                                   (ext.Min(p => p.Y) + ext.Max(p => p.Y)) / 2, baseZ);
            string origemNota = origem.HasValue ? "ponto de inserção do bloco" : "centro da base da escolha";

            double metrosUnidade = MetrosPorUnidade(db);
            // Height above the base, in metres: a millimetre drawing with top at 3000 and base at
            // 0 gives 3 m.
            double alturaM = (altTopo - baseXY.Z) * metrosUnidade;
            string unidadeDoDesenho = db.Insunits.ToString();
            // O INSUNITS às vezes não bate com o desenho: se a altura não faz
            // sentido e em unidades do desenho faz, vale metros.
            if (alturaM < 0.1 || alturaM > 80)
            {
                if (metrosUnidade != 1 && (altTopo - baseXY.Z) >= 0.1 && (altTopo - baseXY.Z) <= 80)
                {
                    Ed.WriteMessage($"\n  o INSUNITS diz {db.Insunits}, o que daria {alturaM:0.####} m; o desenho está em metros (coordenadas do GeoMunicípios): vale {altTopo - baseXY.Z:0.##} m.");
                    metrosUnidade = 1; alturaM = altTopo - baseXY.Z; unidadeDoDesenho = "metros (INSUNITS " + db.Insunits + " ignorado: altura impossível)";
                }
            }
            // Heights of 0.05 m or less stop the export, so flat or unit-confused selections
            // produce no files.
            if (alturaM <= 0.05)
            {
                Ed.WriteMessage($"\n  ⚠ a planta escolhida tem {alturaM:0.###} m de altura acima do ponto de base: confira a unidade (INSUNITS) e o desenho.\n");
                return null;
            }
            var us = CultureInfo.InvariantCulture;
            var obj = new StringBuilder("# GeoMunicípios: planta exportada do desenho (Gerenciador de Plantas)\n");
            obj.Append("mtllib modelo.mtl\n");
            // Materiais com a cor de cada entidade (RGB do DWG); os triângulos
            // de uma mesma cor formam um bloco só (usemtl).
            var mtl = new StringBuilder("# cores das entidades do desenho\n");
            // One material per distinct colour, named from hex RGB: Color(255,128,0) becomes
            // cor_FF8000 with Kd 1 0.502 0.
            var cores = tris.Select(t => t.Cor).Distinct().ToList();
            foreach (var c in cores)
            {
                mtl.Append($"newmtl cor_{c.R:X2}{c.G:X2}{c.B:X2}\n");
                // Invariant culture keeps the decimal point a dot, whatever the Windows locale.
                mtl.Append($"Kd {(c.R / 255.0).ToString("0.###", us)} " +
                           $"{(c.G / 255.0).ToString("0.###", us)} " +
                           $"{(c.B / 255.0).ToString("0.###", us)}\nd 1\nillum 1\n\n");
            }
            // OBJ vertex indices are 1-based, and each triangle writes three new vertices with no
            // sharing, so vi advances by 3 per face.
            int vi = 1;
            // Triangles are grouped by colour so that each usemtl line comes before all the faces
            // of that material.
            foreach (var grupo in tris.GroupBy(t => t.Cor))
            {
                obj.Append($"usemtl cor_{grupo.Key.R:X2}{grupo.Key.G:X2}{grupo.Key.B:X2}\n");
                foreach (var t in grupo)
                {       // X;Y(norte);Z(alto) no desenho → viewer com Y para cima
                    // Axis remap: X stays, drawing Z becomes the viewer's up (Y), and the negated
                    // drawing Y becomes Z, so north points along −Z; all values are relative to
                    // the base point and scaled to metres.
                    foreach (var p in new[] { t.A, t.B, t.C })
                        obj.Append("v ")
                           .Append(((p.X - baseXY.X) * metrosUnidade).ToString("0.####", us)).Append(' ')
                           .Append(((p.Z - baseXY.Z) * metrosUnidade).ToString("0.####", us)).Append(' ')
                           .Append((-(p.Y - baseXY.Y) * metrosUnidade).ToString("0.####", us)).Append('\n');
                    obj.Append($"f {vi} {vi + 1} {vi + 2}\n");
                    vi += 3;
                }
            }

            // TrimEnd makes GetDirectoryName return the parent of the library folder and not the
            // folder itself, so "a\lib\" leads to "a\plantas-do-desenho".
            string pasta = Path.Combine(Path.GetDirectoryName(pastaBiblioteca.TrimEnd('\\')), "plantas-do-desenho");
            Directory.CreateDirectory(pasta);
            // The name has one-second resolution and is shared by the .zip and its .json sidecar.
            string nome = "planta-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string zip = Path.Combine(pasta, nome + ".zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // Both entries are written as UTF-8 without a BOM.
                foreach (var (arq, txt) in new[] { ("modelo.obj", obj.ToString()), ("modelo.mtl", mtl.ToString()) })
                    using (var w = new StreamWriter(z.CreateEntry(arq).Open(), new UTF8Encoding(false)))
                        w.Write(txt);
            }
            // The sidecar sits next to the zip with the same name and a .json extension, and
            // records metres already applied to the .obj coordinates.
            File.WriteAllText(Path.ChangeExtension(zip, ".json"),
                new Newtonsoft.Json.Linq.JObject
                {
                    ["altura_m"] = Math.Round(alturaM, 3),
                    ["triangulos"] = tris.Count,
                    ["cores"] = cores.Count,
                    ["unidade"] = unidadeDoDesenho,    // escala já aplicada no .obj
                    ["origem"] = origemNota,
                    ["solidos_sem_malha"] = semMalha
                }.ToString());
            Ed.WriteMessage($"\n✔ planta exportada: {tris.Count} triângulos, {cores.Count} cor(es), {alturaM:0.##} m de altura ({unidadeDoDesenho}). Voltando ao Gerenciador de Plantas...\n");
            return zip;
        }

        /// <summary>
        /// Desmonta uma entidade do desenho em triângulos, já na grade do mundo
        /// (a transformação do bloco, INSERT aninhado incluso, é aplicada).
        /// </summary>
        private static void Coletar(Entity e, Matrix3d m, System.Drawing.Color? corBloco,
            Transaction tr, LayerTable camadas, List<TriCor> tris, ref int semMalha, int nivel)
        {
            // Nesting deeper than 12 levels is cut off silently, and anything below that depth
            // adds no triangles.
            if (nivel > 12) return;
            // Cor efetiva: ByLayer da entidade, ou da camada dela.
            var cor = (e.ColorIndex == 0 && corBloco.HasValue)
                ? corBloco.Value                         // BYBLOCK: manda a cor do INSERT
                : MaterialCores.CorEfetiva(e, camadas, tr) ?? corBloco ?? System.Drawing.Color.FromArgb(90, 140, 70);

            if (e is BlockReference br)
            {
                // Each child of the block definition is walked with the composed transform m *
                // BlockTransform, and this reference's colour is passed down as the ByBlock
                // colour.
                var def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                foreach (var idFilho in def)
                {
                    var filho = tr.GetObject(idFilho, OpenMode.ForRead) as Entity;
                    if (filho != null)
                        Coletar(filho, m * br.BlockTransform, cor, tr, camadas, tris, ref semMalha, nivel + 1);
                }
            }
            else if (e is SubDMesh sd)
            {
                var pts = sd.Vertices;
                var fa = sd.FaceArray;
                // FaceArray is a flat list of [n, i0 … in-1] runs; each face is split into a fan
                // around its first vertex, so a quad (n = 4) gives (i0,i1,i2) and (i0,i2,i3).
                for (int i = 0; i < fa.Count; )
                {
                    int n = fa[i++];
                    for (int k = 1; k + 1 < n; k++)
                        tris.Add(new TriCor
                        {
                            A = pts[fa[i]].TransformBy(m),
                            B = pts[fa[i + k]].TransformBy(m),
                            C = pts[fa[i + k + 1]].TransformBy(m),
                            Cor = cor
                        });
                    // Moves past the n indices of this face; the count itself was consumed by i++
                    // above.
                    i += n;
                }
            }
            else if (e is PolyFaceMesh pf)
            {
                // Vértices 1-based; a face guarda índices com sinal (o sinal
                // marca a visibilidade da aresta); faces com mais de 3 vértices
                // saem em leque.
                var verts = new List<Point3d>();
                // Vertex records come before face records in the iteration, so verts is complete
                // by the time faces refer to it.
                foreach (ObjectId vid in pf)
                {
                    var obj = tr.GetObject(vid, OpenMode.ForRead);
                    if (obj is PolyFaceMeshVertex vt) verts.Add(vt.Position.TransformBy(m));
                    else if (obj is FaceRecord fr)
                    {
                        // Up to four indices are read with the sign removed, and 0 marks an unused
                        // slot: a face stored as (1,−2,3,4) gives triangles (1,2,3) and (1,3,4),
                        // used 1-based into verts.
                        var idx = new[] { 0, 1, 2, 3 }.Select(i => Math.Abs((int)fr.GetVertexAt((short)i)))
                                     .Where(i => i > 0).ToList();
                        // Triangles whose indices point past the collected vertices are skipped.
                        for (int k = 1; k + 1 < idx.Count; k++)
                            if (idx[0] <= verts.Count && idx[k] <= verts.Count && idx[k + 1] <= verts.Count)
                                tris.Add(new TriCor
                                {
                                    A = verts[idx[0] - 1], B = verts[idx[k] - 1],
                                    C = verts[idx[k + 1] - 1], Cor = cor
                                });
                    }
                }
            }
            else if (e is Solid3d s)
            {
                // When MalhaDoSolido returns null the solid is counted in semMalha and adds no
                // faces.
                var malha = MalhaDoSolido(s);
                if (malha == null) { semMalha++; return; }
                foreach (var (a, b, c) in malha)
                    tris.Add(new TriCor { A = a.TransformBy(m), B = b.TransformBy(m), C = c.TransformBy(m), Cor = cor });
            }
        }
    }
}
