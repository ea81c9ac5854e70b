/*
 * Builds a species inventory of the plants in the drawing, exports it as CSV or as a GeoJSON point
 * collection, publishes the plants to the portal's map, and runs an interactive Google Street View
 * viewer tied to the drawing. Every geographic step maps a drawing point to world coordinates
 * through the georeference, then inverts the UTM projection for the drawing's EPSG to get lon/lat.
 * Publishing runs asynchronously. It queues the fids returned by the portal in _fidsPendentes
 * under a lock, then sends GMPLANTASFIDS, which writes them to the plant blocks in one
 * transaction. Street View shares static state (_mkSv, _svRumo, _svEventos) between the command
 * loop and the palette's position events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Vegetacao;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;
using ZwSoft.ZwCAD.Windows;
using Application = ZwSoft.ZwCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        // ============================================================
        //  INVENTÁRIO / EXPORTAÇÃO GEOJSON
        // ============================================================

        /// <summary>CSV do inventário de espécies (separador ';', números em pt-BR), com a linha de TOTAL.</summary>
        private static string InventarioCsv(List<LinhaInventario> inv)
        {
            // pt-BR writes decimals with a comma, so 1.5 becomes "1,50". That is why the field
            // separator is ';' and not ','.
            var cp = new CultureInfo("pt-BR");
            var sb = new StringBuilder("especie;nome_comum;nome_cientifico;origem;quantidade;altura_media_m;largura_media_m\r\n");
            foreach (var x in inv)
                sb.Append(string.Join(";",
                    Csv(x.Especie), Csv(x.NomeComum), Csv(x.NomeCientifico), Csv(x.Origem),
                    x.N.ToString(cp), x.AlturaMedia.ToString("0.00", cp), x.CopaMedia.ToString("0.00", cp))).Append("\r\n");
            // The TOTAL row fills only the quantity column, summing N over all rows, so an empty
            // inventory gives a total of 0.
            sb.Append(string.Join(";", Csv("TOTAL"), "", "", "", inv.Sum(x => x.N).ToString(cp), "", "")).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>FeatureCollection GeoJSON (EPSG:4326) das plantas, um ponto por planta. Plantas
        /// cuja coordenada não projeta no EPSG do desenho ficam de fora (contadas em semCoord).</summary>
        private JObject PlantasGeoJson(List<PlantaDesenho> plantas, GeorefTransform georef, int epsg, out int semCoord)
        {
            var features = new JArray();
            semCoord = 0;
            foreach (var p in plantas)
            {
                // The drawing point goes to world (projected) coordinates first, and the inverse
                // UTM projection then turns it into lon/lat.
                var g = georef.DesenhoParaMundo(p.Ponto.X, p.Ponto.Y, p.Ponto.Z);
                // A point that does not invert for this EPSG is counted in semCoord and left out,
                // so the collection may hold fewer features than there are plants.
                if (!ProjecaoUtm.TentarInverter(epsg, g.X, g.Y, out var lon, out var lat))
                {
                    semCoord++;
                    continue;
                }
                features.Add(Feature(p, lon, lat, g.Z));
            }
            // The collection carries an explicit named crs member of EPSG:4326, matching the
            // lon/lat order written in each feature.
            return new JObject
            {
                ["type"] = "FeatureCollection",
                ["crs"] = new JObject
                {
                    ["type"] = "name",
                    ["properties"] = new JObject { ["name"] = "EPSG:4326" }
                },
                ["features"] = features
            };
        }

        /// <summary>Feature GeoJSON (ponto) de uma planta: espécie, altura e copa em m, rotação em graus
        /// no sentido horário, escala 1, cota e situação; o id é o fid do portal, quando já publicada.</summary>
        private static JObject Feature(PlantaDesenho p, double lon, double lat, double cota)
        {
            // The drawing rotation is negated to get a clockwise angle. Because C# % keeps the
            // sign of the dividend, 360 is added and % applied again: GiroGraus 90 gives -90, then
            // 270, then 270. GiroGraus -450 gives 90, then 450, then 90. The result always lies in
            // [0, 360).
            double rot = (-p.GiroGraus % 360d + 360d) % 360d;
            var feat = new JObject
            {
                ["type"] = "Feature",
                ["geometry"] = new JObject
                {
                    ["type"] = "Point",
                    ["coordinates"] = new JArray(Math.Round(lon, 8), Math.Round(lat, 8))
                },
                ["properties"] = new JObject
                {
                    ["especie"] = p.Ficha.Especie,
                    ["nome_comum"] = p.Ficha.NomeComum,
                    ["nome_cientifico"] = p.Ficha.NomeCientifico,
                    ["altura"] = Math.Round(p.Altura, 2),
                    ["copa"] = Math.Round(p.Copa, 2),
                    ["rotacao"] = Math.Round(rot, 1), // graus, sentido horário
                    ["escala"] = 1,
                    ["cota"] = Math.Round(cota, 3),
                    ["cota_modelo"] = Math.Round(cota, 3),
                    ["fonte_cota"] = "cad",
                    ["situacao"] = p.Ficha.Situacao ?? "existente"
                }
            };
            // The id member is added only when the plant already has a portal fid. PublicarPlantas
            // removes it again for plants sent as new insertions.
            if (p.Ficha.Fid.HasValue) feat["id"] = p.Ficha.Fid.Value;
            return feat;
        }

        [CommandMethod("GMPLANTASINV")]
        public void InventarioPlantas()
        {
            try
            {
                // The command stops silently when the license guard refuses it.
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                var doc = Application.DocumentManager.MdiActiveDocument;
                var plantas = PlantasDoDesenho(doc.Database);
                if (plantas.Count == 0)
                {
                    Ed.WriteMessage("\nNenhuma planta com ficha no desenho (insira pelo Gerenciador de Plantas, GMPLANTAS, ou traga do portal, GMVEGWEB).\n");
                    return;
                }
                var inv = Inventario(plantas);
                // The form receives plain tuples built from the inventory rows. The original rows
                // stay here so the CSV export can still use the Especie column.
                using (var frm = new InventarioPlantasForm(inv.Select(x =>
                    (x.NomeComum, x.NomeCientifico, x.Origem, x.N, x.AlturaMedia, x.CopaMedia)).ToList()))
                {
                    var dwg = doc.Database.Filename;
                    // A suggested base file name is set only for a saved drawing that exists on
                    // disk and is not a .dwt template.
                    if (!string.IsNullOrEmpty(dwg) && File.Exists(dwg) && !dwg.EndsWith(".dwt", StringComparison.OrdinalIgnoreCase))
                        frm.BaseArquivo = Path.Combine(Path.GetDirectoryName(dwg), Path.GetFileNameWithoutExtension(dwg));
                    // The CSV is written in UTF-8 with a byte-order mark. The GeoJSON below is
                    // written without one.
                    frm.ExportarCsv = arq => File.WriteAllText(arq, InventarioCsv(inv), new UTF8Encoding(true));
                    frm.ExportarGeoJson = arq =>
                    {
                        // The georeference is read when the export is actually requested, not when
                        // the command started.
                        var georef = LerGeoref();
                        var fc = PlantasGeoJson(plantas, georef, georef.Epsg, out int semLL);
                        File.WriteAllText(arq, fc.ToString(Formatting.Indented), new UTF8Encoding(false));
                        // The callback returns a warning text for the form when some plants had no
                        // coordinate, or null when all were written.
                        return semLL > 0 ? semLL + " planta(s) sem coordenada geográfica (o desenho não está georreferenciado nesse ponto)" : null;
                    };
                    Application.ShowModalDialog(frm);
                }
            }
            catch (Exception ex) { Erro(ex); }
        }

        /// <summary>
        /// Runs as a separate command so the database is written in command context after the
        /// asynchronous publish. NoHistory keeps it from becoming the last repeated command.
        /// </summary>
        [CommandMethod("GMPLANTASFIDS", CommandFlags.NoHistory)]
        public void GravarFidsPublicados()
        {
            List<KeyValuePair<ObjectId, FichaPlanta>> fila;
            // The queue is copied and emptied under the same lock that PublicarPlantas uses to
            // fill it. Entries are removed before writing, so a failure below does not leave them
            // queued.
            lock (_fidsPendentes) { fila = _fidsPendentes.ToList(); _fidsPendentes.Clear(); }
            if (fila.Count == 0) return;
            try
            {
                var db = Application.DocumentManager.MdiActiveDocument.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var f in fila)
                    {
                        // Entries are skipped when the id is null, erased, or belongs to another
                        // database, for example when a different document became active after
                        // queueing.
                        if (f.Key.IsNull || f.Key.IsErased || f.Key.Database != db) continue;
                        // Only block references receive the record. Any other entity type is
                        // skipped.
                        if (!(tr.GetObject(f.Key, OpenMode.ForWrite) is BlockReference br)) continue;
                        f.Value.Gravar(br, tr);
                    }
                    // All records are committed together, so an exception before this point writes
                    // none of them.
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                Ed.WriteMessage("\n⚠ O fid das plantas publicadas não foi gravado na ficha: " + ex.Message + "\n");
                Diag.M("GMPLANTASFIDS: " + ex);
            }
        }

        /// <summary>
        /// GMPLANTASPUBLICAR: publica as plantas do desenho no mapa do portal do município em que estão.
        /// As já publicadas (com fid na ficha, no mesmo município) são atualizadas; as novas recebem o
        /// fid do portal, gravado na ficha pelo GMPLANTASFIDS. Espécies que não estão no catálogo do
        /// servidor ficam de fora.
        /// </summary>
        [CommandMethod("GMPLANTASPUBLICAR")]
        public async void PublicarPlantas()
        {
            // In this async void method every exception must be caught here, because no caller can
            // observe it.
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                if (!Conferir()) return;
                var doc = Application.DocumentManager.MdiActiveDocument;
                var georef = LerGeoref();
                int epsg = georef.Epsg;
                var plantas = PlantasDoDesenho(doc.Database);
                if (plantas.Count == 0) { Ed.WriteMessage("\nNenhuma planta com ficha no desenho.\n"); return; }

                var cli = new ArvoreFotoClient(PluginApp.Auth);
                var cat = await cli.CatalogoAsync();
                // A plant is publishable only when its Artigo matches an Id in the server's
                // catalog. The rest are kept in fora only for the final count.
                var idsCat = new HashSet<string>(cat.Select(e => e.Id));
                var fora = plantas.Where(p => !idsCat.Contains(p.Artigo)).ToList();
                plantas = plantas.Where(p => idsCat.Contains(p.Artigo)).ToList();

                var muns = await new VegetacaoClient(PluginApp.Auth).MunicipiosAsync();
                var mun = MunicipioDoDesenho(muns, georef, epsg);
                // When no portal municipality matches, the drawing's center is looked up in the
                // IBGE limits and wrapped as a MunicipioVeg carrying just its slug and name.
                if (mun == null)
                {
                    // sem município do portal: procura o centro do desenho nos limites do IBGE
                    var cen = CentroDoDesenho();
                    if (cen != null)
                    {
                        // The center uses z = 0 because only the horizontal position matters for
                        // the lookup.
                        var pmc = georef.DesenhoParaMundo(cen.Value.X, cen.Value.Y, 0);
                        if (ProjecaoUtm.TentarInverter(epsg, pmc.X, pmc.Y, out double clon, out double clat))
                        {
                            var mloc = MunicipiosIbgeRs.NoPonto(clon, clat);
                            if (mloc != null) mun = new MunicipioVeg { Slug = mloc.Slug, Nome = mloc.Nome };
                        }
                    }
                }
                // Publication stops here when neither lookup yields a municipality.
                if (mun == null) { Ed.WriteMessage("\nO desenho não está em nenhum município da Vegetação 3D do portal: nada publicado.\n"); return; }

                var ins = new JArray();
                var alt = new JArray();
                var ordemIns = new List<PlantaDesenho>();
                int semCoord = 0;
                foreach (var p in plantas)
                {
                    var g = georef.DesenhoParaMundo(p.Ponto.X, p.Ponto.Y, p.Ponto.Z);
                    if (!ProjecaoUtm.TentarInverter(epsg, g.X, g.Y, out var lon, out var lat))
                    { semCoord++; continue; }
                    var feat = Feature(p, lon, lat, g.Z);
                    // A plant with a fid is an update only when its recorded municipality is empty
                    // or equals the target slug. A fid from another municipality is published as a
                    // new insertion.
                    if (p.Ficha.Fid.HasValue && (p.Ficha.Municipio == null || p.Ficha.Municipio == mun.Slug))
                        alt.Add(feat);
                    else
                    {
                        // ordemIns keeps insertion order so the i-th fid returned by the portal
                        // can be paired with the i-th inserted plant.
                        feat.Remove("id"); ins.Add(feat); ordemIns.Add(p);
                    }
                }
                Ed.WriteMessage($"\nPublicando em {mun.Nome}: {ins.Count} nova(s), {alt.Count} já publicada(s) (atualizar)...");
                var r = await cli.PublicarArvoresAsync(mun.Slug, ins, alt);
                // A missing "inseridos" array is treated as empty, which means no fids are
                // recorded.
                var fids = ((JArray)r["inseridos"] ?? new JArray()).Select(x => (long)x).ToList();
                // Pairing stops at the shorter list. With 3 inserted plants and 2 returned fids,
                // only the first two receive one.
                lock (_fidsPendentes)
                    for (int i = 0; i < fids.Count && i < ordemIns.Count; i++)
                    {
                        var f = ordemIns[i].Ficha;
                        // This changes only the in-memory record. The drawing is updated when
                        // GMPLANTASFIDS runs.
                        f.Fid = fids[i]; f.Municipio = mun.Slug;
                        _fidsPendentes.Add(new KeyValuePair<ObjectId, FichaPlanta>(ordemIns[i].Id, f));
                    }
                if (fids.Count > 0)
                    doc.SendStringToExecute("GMPLANTASFIDS ", true, false, false);
                // "alterados" defaults to 0 when the response does not include it.
                Ed.WriteMessage($"\n✔ {fids.Count} planta(s) nova(s) no mapa de {mun.Nome} (o fid ficou na ficha) e {((int?)r["alterados"] ?? 0)} atualizada(s)."
                    + (fora.Count > 0 ? $"\n  {fora.Count} de espécie(s) que só estão no PC ficaram de fora (envie a espécie ao servidor antes)." : "")
                    + (semCoord > 0 ? $"\n  {semCoord} sem coordenada geográfica ficaram de fora." : "") + "\n");
            }
            catch (Exception ex)
            {
                Ed.WriteMessage("\n⚠ Não publicou: " + ex.Message + "\n");
                Diag.M("GMPLANTASPUBLICAR: " + ex);
            }
        }

        /// <summary>Texto livre digitado no pedido de ponto (ex.: outro comando) é reenviado ao
        /// desenho. Devolve true se reenviou.</summary>
        private static bool ReenviarSeComando(Document doc, PromptPointResult r)
        {
            // Status Other is what the point prompt returns for free text accepted through
            // AllowArbitraryInput.
            if (r.Status != PromptStatus.Other || string.IsNullOrWhiteSpace(r.StringResult)) return false;
            // Send failures are ignored, and the method still returns true so the caller ends its
            // prompt loop.
            try { doc.SendStringToExecute(r.StringResult.Trim() + " ", true, false, false); }
            catch { }
            return true;
        }

        /// <summary>O EPSG do desenho é um UTM/SIRGAS projetável (teste com um ponto UTM)?</summary>
        private static bool CrsProjetavel(GeorefTransform g)
        {
            // A sample UTM easting/northing is used as a probe. If it cannot be inverted for this
            // EPSG, the drawing's CRS is treated as unusable.
            return ProjecaoUtm.TentarInverter(g.Epsg, 500000, 6800000, out _, out _);
        }

        /// <summary>Ponto do desenho → (lat, lon) via Mundo→UTM→WGS84; false se falhar.</summary>
        private static bool DesenhoParaLatLon(GeorefTransform g, double x, double y, out double lat, out double lon)
        {
            // The outputs are zero when the conversion fails.
            lat = lon = 0;
            var m = g.DesenhoParaMundo(x, y, 0);
            // TentarInverter returns longitude before latitude, so the out arguments are swapped
            // relative to this method's signature.
            return ProjecaoUtm.TentarInverter(g.Epsg, m.X, m.Y, out lon, out lat);
        }

        /// <summary>(lat, lon) → ponto do desenho (WGS84→UTM→Mundo); false se fora.</summary>
        private static bool LatLonParaDesenho(GeorefTransform g, double lat, double lon, out double x, out double y)
        {
            x = y = 0;
            // TentarProjetar takes longitude first. A point it cannot project is reported as
            // outside.
            if (!ProjecaoUtm.TentarProjetar(g.Epsg, lon, lat, out double e, out double n)) return false;
            var d = g.MundoParaDesenho(e, n, 0);
            x = d.X; y = d.Y; return true;
        }

        /// <summary>Ângulo, NO DESENHO, do rumo dado (graus a partir do Norte, no sentido horário)
        /// no ponto lat/lon. Sem projeção, supõe o Norte para cima no desenho.</summary>
        private static double AnguloDesenhoDoRumo(GeorefTransform g, double lat, double lon, double rumoGraus)
        {
            // Without a projection, Norte is assumed to point up: bearing 0 maps to π/2 and
            // bearing 90 (east) maps to 0.
            if (!ProjecaoUtm.TentarProjetar(g.Epsg, lon, lat, out double e0, out double n0))
                return Math.PI / 2 - rumoGraus * Math.PI / 180;
            double rad = rumoGraus * Math.PI / 180;
            var p0 = g.MundoParaDesenho(e0, n0, 0);
            // A point 10 m along the bearing (east = sin, north = cos) is mapped into the drawing
            // next to the origin. The Atan2 of their difference then includes any rotation of the
            // georeference. With no rotation, bearing 90 gives (e0+10, n0) and an angle of 0.
            var p1 = g.MundoParaDesenho(e0 + Math.Sin(rad) * 10, n0 + Math.Cos(rad) * 10, 0);
            return Math.Atan2(p1.Y - p0.Y, p1.X - p0.X);
        }

        /// <summary>
        /// Shown when CrsProjetavel rejects the drawing's EPSG.
        /// </summary>
        private static void MensagemCrs(GeorefTransform g)
        {
            Ed.WriteMessage("\nO sistema de coordenadas do desenho (EPSG:" + g.Epsg +
                ") não é um UTM/SIRGAS conhecido. Defina-o em \"Sistema de Coordenadas\" na aba GeoMunicípios.");
        }

        // ---------- GMSTREETVIEW: visualização de rua (Google Street View) ----------

        /// <summary>Visualização de rua do Google num painel não-modal. A cada ponto clicado, o painel
        /// mostra a imagem do local e uma seta marca posição e direção no desenho; a opção Cobertura
        /// liga/desliga as linhas de cobertura. Enter ou Esc encerra a seleção.</summary>
        [CommandMethod("GMSTREETVIEW")]
        public void StreetView()
        {
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            try
            {
                var georef = LerGeoref();
                if (!CrsProjetavel(georef))
                {
                    MensagemCrs(georef);
                    return;
                }

                // The marker is created once and reused on later runs of the command.
                if (_mkSv == null) _mkSv = new MarcadorPosicao(255, 200, 0);
                // The static flag ensures the palette events are subscribed only once, so repeated
                // commands do not stack handlers.
                if (!_svEventos)
                {
                    _svEventos = true;
                    PaletaStreetView.PosicaoMudou += SvPosicaoMudou;
                    // Closing the palette removes the marker and turns off the coverage lines.
                    // Failures there are ignored.
                    PaletaStreetView.Fechada += () =>
                    {
                        try { _mkSv?.Limpar(); } catch { }
                        try { GalmeRen.VelbeLia.ZWCAD.Entidades.CoberturaStreetView.Desligar(); } catch { }
                    };
                }
                // Coverage is switched on at start only when it is not already active.
                if (!GalmeRen.VelbeLia.ZWCAD.Entidades.CoberturaStreetView.Ativa)
                    GalmeRen.VelbeLia.ZWCAD.Entidades.CoberturaStreetView.Ligar(georef);

                ed.WriteMessage("\nStreet View do Google: clique no ponto desejado (as linhas azuis mostram onde há imagem de rua). Enter ou Esc encerra a seleção (a janela do Street View continua aberta).");
                while (true)
                {
                    var opts = new PromptPointOptions("\nEspecificar ponto de Street View [Cobertura]: ");
                    // AllowNone lets Enter end the loop, and arbitrary input lets a typed command
                    // pass through to ReenviarSeComando.
                    opts.AllowNone = true;
                    opts.AllowArbitraryInput = true;
                    opts.Keywords.Add("Cobertura");
                    var r = ed.GetPoint(opts);
                    // The keyword toggles the coverage lines and asks for a point again.
                    if (r.Status == PromptStatus.Keyword)
                    {
                        if (GalmeRen.VelbeLia.ZWCAD.Entidades.CoberturaStreetView.Ativa)
                        {
                            GalmeRen.VelbeLia.ZWCAD.Entidades.CoberturaStreetView.Desligar();
                            ed.WriteMessage("\nCobertura do Street View: desligada.");
                        }
                        else
                        {
                            GalmeRen.VelbeLia.ZWCAD.Entidades.CoberturaStreetView.Ligar(LerGeoref());
                            ed.WriteMessage("\nCobertura do Street View: ligada.");
                        }
                        continue;
                    }
                    // Typed text is re-sent as a command and ends the selection. Enter, Esc and
                    // any other non-OK status end it too.
                    if (ReenviarSeComando(doc, r)) break;
                    if (r.Status != PromptStatus.OK) break;

                    // The georeference is read again on each click, so a coordinate system changed
                    // during the loop takes effect.
                    georef = LerGeoref();
                    if (!DesenhoParaLatLon(georef, r.Value.X, r.Value.Y, out double lat, out double lon))
                    { ed.WriteMessage("\nNão consegui converter esse ponto para latitude/longitude."); continue; }
                    // Latitudes beyond 85° or longitudes beyond 180° are rejected as a sign of a
                    // wrong coordinate system.
                    if (Math.Abs(lat) > 85 || Math.Abs(lon) > 180)
                    { ed.WriteMessage("\nEsse ponto cai fora da Terra — confira o sistema de coordenadas do desenho."); continue; }

                    // seta do ponto na direção do último rumo do Street View (sem rumo: para cima)
                    double rum = double.IsNaN(_svRumo) ? Math.PI / 2
                        : AnguloDesenhoDoRumo(georef, lat, lon, _svRumo);
                    // Points are drawn at z = 0, and the arrow has a fixed length of 80 here.
                    try { _mkSv.Mostrar(new Point3d(r.Value.X, r.Value.Y, 0), rum, 80); } catch { }
                    // _svRumo is passed even when it is NaN, that is, before any position event
                    // has arrived.
                    PaletaStreetView.Mostrar(lat, lon, _svRumo);
                }
                // se o painel fechou, o marcador e a cobertura somem
                if (!PaletaStreetView.Aberta) { try { _mkSv?.Limpar(); } catch { } try { GalmeRen.VelbeLia.ZWCAD.Entidades.CoberturaStreetView.Desligar(); } catch { } }
            }
            catch (Exception ex) { ed.WriteMessage("\nErro no GMSTREETVIEW: " + ex.Message); }
        }

        /// <summary>
        /// Handles position events from the palette. It stores the bearing for later clicks and
        /// moves the arrow to the viewer's new position. All exceptions are swallowed because it
        /// runs as an event handler.
        /// </summary>
        private static void SvPosicaoMudou(double lat, double lon, double rumo, double fov)
        {
            try
            {
                _svRumo = rumo;
                var g = LerGeoref();
                // A position that does not project into the drawing leaves the marker where it is,
                // but the bearing is still stored.
                if (!LatLonParaDesenho(g, lat, lon, out double x, out double y)) return;
                // The arrow length is the field of view clamped to 40–100: a fov of 120 gives 100,
                // 30 gives 40, and 75 stays 75.
                double rd = AnguloDesenhoDoRumo(g, lat, lon, rumo);
                // comprimento da seta conforme o campo de visão, entre 40 e 100
                _mkSv?.Mostrar(new Point3d(x, y, 0), rd, Math.Max(40, Math.Min(100, fov)));
            }
            catch { }
        }
    }
}
