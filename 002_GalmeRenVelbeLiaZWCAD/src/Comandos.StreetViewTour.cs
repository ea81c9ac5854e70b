/*
 * Adds the Google Street View, local 360° tour and plant-publishing commands to the partial
 * Comandos class. The Street View and tour commands read the drawing's georeference and turn
 * clicked drawing points into latitude/longitude through a UTM projection chosen by EPSG code.
 * While a palette shows the imagery, a directional marker shows the position, and palette events
 * move the marker back in the drawing. Static flags make sure the handlers are subscribed once per
 * session, and static fields share the markers, the last heading and the mapped tour photos.
 * Publishing sends plant features to the portal asynchronously, queues the returned fids, and then
 * runs GMPLANTASFIDS to write them into each plant's record inside a transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.ModelosBibliotecaCache;
using GalmeRen.VelbeLia.Core.Vegetacao;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.ZWCAD;
using Application = Bricscad.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Returns true when the prompt ended with free text (status Other, which
        /// AllowArbitraryInput permits). In that case it re-sends the text plus a space so a typed
        /// command runs once the pick loop stops, and callers break on true. A send failure is
        /// swallowed, but true is still returned.
        /// </summary>
        private static bool ReenviarSeComando(Document doc, PromptPointResult r)
        {
            if (r.Status != PromptStatus.Other || string.IsNullOrWhiteSpace(r.StringResult))
                return false;
            try { doc.SendStringToExecute(r.StringResult.Trim() + " ", true, false, false); } catch { }
            return true;
        }

        /// <summary>
        /// Treats the drawing CRS as usable only if ProjecaoUtm can invert a fixed sample
        /// easting/northing for its EPSG code. Both commands stop with MensagemCrs when this fails.
        /// </summary>
        private static bool CrsProjetavel(GeorefTransform g)
            => ProjecaoUtm.TentarInverter(g.Epsg, 500000, 6800000, out _, out _);

        /// <summary>
        /// Maps the drawing point to world coordinates through the georeference, then inverts the
        /// UTM projection. TentarInverter returns longitude before latitude, and both outputs stay
        /// 0 when it fails.
        /// </summary>
        private static bool DesenhoParaLatLon(GeorefTransform g, double x, double y,
            out double lat, out double lon)
        {
            lat = lon = 0;
            var (mx, my, _) = g.DesenhoParaMundo(x, y, 0);
            return ProjecaoUtm.TentarInverter(g.Epsg, mx, my, out lon, out lat);
        }

        /// <summary>
        /// Reverse of DesenhoParaLatLon: projects lon/lat to world metres, then maps them to
        /// drawing units. The z value is fixed at 0 and discarded.
        /// </summary>
        private static bool LatLonParaDesenho(GeorefTransform g, double lat, double lon,
            out double x, out double y)
        {
            x = y = 0;
            if (!ProjecaoUtm.TentarProjetar(g.Epsg, lon, lat, out var mx, out var my)) return false;
            var (dx, dy, _) = g.MundoParaDesenho(mx, my, 0);
            x = dx;
            y = dy;
            return true;
        }

        /// <summary>Direção do rumo (azimute: 0 = norte, sentido horário) em ângulo do
        /// DESENHO (matemático, anti-horário a partir do eixo X), num ponto dado.</summary>
        private static double AnguloDesenhoDoRumo(GeorefTransform g, double lat, double lon, double rumoGraus)
        {
            if (!ProjecaoUtm.TentarProjetar(g.Epsg, lon, lat, out var mx, out var my))
                return (90 - rumoGraus) * Math.PI / 180; // sem projeção: norte = +Y
            // Steps 10 world units along the heading (sin gives east, cos gives north) and maps
            // both ends through MundoParaDesenho, so any rotation in the georeference shows in the
            // result. Example: heading 90° gives (1,0); with no rotation the angle is Atan2(0,10)
            // = 0, the +X axis.
            double az = rumoGraus * Math.PI / 180;
            double ux = Math.Sin(az), uy = Math.Cos(az); // norte geográfico em UTM (EPSG:326/327)
            var (x0, y0, _) = g.MundoParaDesenho(mx, my, 0);
            var (x1, y1, _) = g.MundoParaDesenho(mx + ux * 10, my + uy * 10, 0);
            return Math.Atan2(y1 - y0, x1 - x0);
        }

        private static void MensagemCrs(GeorefTransform g)
        {
            Ed.WriteMessage("\nO sistema de coordenadas do desenho (EPSG:" + g.Epsg +
                ") não é um UTM/SIRGAS conhecido. Defina-o em \"Sistema de Coordenadas\" na aba GeoMunicípios.");
        }

        // ---------- Street View ----------

        [CommandMethod("GMSTREETVIEW")]
        public void StreetView()
        {
            if (!LicencaGuarda.Ok()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            try
            {
                var g = LerGeoref();
                if (!CrsProjetavel(g)) { MensagemCrs(g); return; }

                // The marker and handlers are static and created once. _svEventos stops later runs
                // from subscribing SvPosicaoMudou and the close handler again, which would
                // duplicate every update. Closing the palette clears the marker and turns the
                // coverage lines off.
                if (_mkSv == null) _mkSv = new MarcadorPosicao(255, 200, 0);
                if (!_svEventos)
                {
                    _svEventos = true;
                    PaletaStreetView.PosicaoMudou += SvPosicaoMudou;
                    PaletaStreetView.Fechada += () => {
                        try { _mkSv?.Limpar(); } catch { }
                        try { CoberturaStreetView.Desligar(); } catch { }
                    };
                }
                if (!CoberturaStreetView.Ativa)
                    CoberturaStreetView.Ligar(g); // linhas de cobertura ligadas de início

                ed.WriteMessage("\nStreet View do Google: clique no ponto desejado (as linhas azuis mostram onde há imagem de rua). Enter ou Esc encerra a seleção (a janela do Street View continua aberta).");
                // Loops until Enter/Esc, free text or a typed command. The Cobertura keyword
                // toggles the coverage lines, re-reading the georeference because it may have
                // changed.
                while (true)
                {
                    var opts = new PromptPointOptions("\nEspecificar ponto de Street View [Cobertura]: ")
                    {
                        AllowNone = true,
                        AllowArbitraryInput = true
                    };
                    opts.Keywords.Add("Cobertura");
                    var pp = ed.GetPoint(opts);
                    if (pp.Status == PromptStatus.Keyword)
                    {
                        if (CoberturaStreetView.Ativa)
                        {
                            CoberturaStreetView.Desligar();
                            ed.WriteMessage("\nCobertura do Street View: desligada.");
                        }
                        else
                        {
                            CoberturaStreetView.Ligar(LerGeoref());
                            ed.WriteMessage("\nCobertura do Street View: ligada.");
                        }
                        continue;
                    }
                    // This check must come before the OK test: free text also fails the OK test,
                    // but only here is it re-sent as a command.
                    if (ReenviarSeComando(doc, pp)) break;
                    if (pp.Status != PromptStatus.OK) break; // Enter/Esc: só encerra a captura
                    // The georeference is re-read on every click so that changes made between
                    // clicks are used.
                    g = LerGeoref();
                    if (!DesenhoParaLatLon(g, pp.Value.X, pp.Value.Y, out double lat, out double lon))
                    { ed.WriteMessage("\nNão consegui converter esse ponto para latitude/longitude."); continue; }
                    // Rejects |lat| > 85 or |lon| > 180 even when conversion succeeded, since such
                    // values point to a wrong CRS.
                    if (Math.Abs(lat) > 85 || Math.Abs(lon) > 180)
                    { ed.WriteMessage("\nEsse ponto cai fora da Terra — confira o sistema de coordenadas do desenho."); continue; }

                    // Until the palette has reported a heading (_svRumo is NaN), the marker points
                    // at π/2, drawing +Y. After that, the last heading is converted to a drawing
                    // angle at the clicked point.
                    double rumoFoto = double.IsNaN(_svRumo) ? Math.PI / 2
                                      : AnguloDesenhoDoRumo(g, lat, lon, _svRumo);
                    // A marker failure is ignored so the palette still opens.
                    try { _mkSv.Mostrar(new Point3d(pp.Value.X, pp.Value.Y, 0), rumoFoto, 80); } catch { }
                    PaletaStreetView.Mostrar(lat, lon, _svRumo);
                }

                // Marker and coverage are cleared only when the palette is already closed. If it
                // is still open, they stay so the palette can keep moving the marker.
                if (!PaletaStreetView.Aberta)
                {
                    try { _mkSv?.Limpar(); } catch { }
                    try { CoberturaStreetView.Desligar(); } catch { }
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nErro no GMSTREETVIEW: " + ex.Message);
            }
        }

        /// <summary>
        /// Palette callback. It stores the heading for the next click, converts lat/lon back to
        /// drawing coordinates and redraws the marker with the field of view clamped to 40..100
        /// (fov 120 → 100, fov 30 → 40). Errors are swallowed because this runs from a palette
        /// event.
        /// </summary>
        private static void SvPosicaoMudou(double lat, double lon, double rumo, double fov)
        {
            try
            {
                _svRumo = rumo;
                var g = LerGeoref();
                if (!LatLonParaDesenho(g, lat, lon, out double x, out double y)) return;
                double rumoFoto = AnguloDesenhoDoRumo(g, lat, lon, rumo);
                _mkSv?.Mostrar(new Point3d(x, y, 0), rumoFoto, Math.Max(40, Math.Min(100, fov)));
            }
            catch { }
        }

        // ---------- Tour Virtual Local ----------

        [CommandMethod("GMTOUR")]
        public void TourVirtual()
        {
            if (!LicencaGuarda.Ok()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            try
            {
                var g = LerGeoref();
                if (!CrsProjetavel(g)) { MensagemCrs(g); return; }
                // The viewer folder must exist and contain tour.html, or the command ends here.
                string viewer = E57Externo.PastaViewer();
                if (viewer == null || !File.Exists(Path.Combine(viewer, "tour.html")))
                {
                    ed.WriteMessage("\nNão achei os arquivos do visualizador (viewer\\tour.html) ao lado do plugin. Reinstale/atualize o GeoMunicípios.");
                    return;
                }

                // Same one-time subscription as Street View, with a different colour. Closing the
                // palette only clears the marker.
                if (_mkTv == null) _mkTv = new MarcadorPosicao(232, 130, 30);
                if (!_tvEventos)
                {
                    _tvEventos = true;
                    PaletaTourVirtual.PosicaoMudou += TvPosicaoMudou;
                    PaletaTourVirtual.Fechada += () => {
                        try { _mkTv?.Limpar(); } catch { }
                    };
                }

                // relê sempre do desenho ativo as bolhas mapeadas numa execução anterior (são guardadas no desenho)
                _tourFotos = null; LerTourDoDesenho(doc, g);

                // The form either reopens existing bubbles or maps a folder. False means cancelled
                // or failed, and the command ends without entering the pick loop.
                if (!FormularioTour(doc, g, viewer)) return;

                ed.WriteMessage("\nTour Virtual Local: clique perto de uma bolha laranja para abrir a foto 360°. Enter ou Esc encerra a seleção (a janela do tour continua aberta).");
                while (true)
                {
                    var opts = new PromptPointOptions("\nClique perto de uma bolha do tour [Pasta]: ")
                    {
                        AllowNone = true,
                        AllowArbitraryInput = true
                    };
                    opts.Keywords.Add("Pasta");
                    var pp = ed.GetPoint(opts);
                    // The Pasta keyword reopens the form; cancelling it ends the loop.
                    if (pp.Status == PromptStatus.Keyword)
                    {
                        // escolher OUTRA pasta no meio do uso: mapeia e reabre na primeira
                        if (!FormularioTour(doc, LerGeoref(), viewer)) break;
                        continue;
                    }
                    if (ReenviarSeComando(doc, pp)) break;
                    if (pp.Status != PromptStatus.OK) break; // Enter/Esc: só encerra a captura
                    // A click selects the nearest bubble at any distance; -1 comes back only when
                    // there are no photos.
                    int i = MaisProxima(pp.Value.X, pp.Value.Y);
                    if (i < 0) continue;
                    AbrirTourNaFoto(viewer, i);
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nErro no GMTOUR: " + ex.Message);
            }
        }

        /// <summary>Última pasta de foto 360 usada. Guardada local (não no desenho): vale
        /// para qualquer desenho, é onde o usuário organiza as fotos.</summary>
        private static string ArquivoUltimaPastaTour()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalmeRen", "VelbeLia", "tour_ultima_pasta.txt");

        /// <summary>
        /// Returns the trimmed saved path, or null when the file is absent or unreadable.
        /// </summary>
        private static string UltimaPastaTour()
        {
            try { string f = ArquivoUltimaPastaTour(); if (File.Exists(f)) return File.ReadAllText(f).Trim(); } catch { }
            return null;
        }

        private static void SalvarUltimaPastaTour(string pasta)
        {
            // Creates the folder before writing. Failures are ignored so that losing the
            // remembered folder never stops the tour.
            try { string f = ArquivoUltimaPastaTour(); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, pasta); }
            catch { }
        }

        /// <summary>Formulário do tour. Mapeia/remapeia o cofre se pedido e abre a
        /// primeira foto. false = cancelado.</summary>
        private bool FormularioTour(Document doc, GeorefTransform g, string viewer)
        {
            Editor ed = doc.Editor;
            // With bubbles already in the drawing, the form is prefilled with _tourPasta and a
            // count notice. Otherwise it gets the last folder used on this machine and no notice.
            bool jaMapeadas = _tourFotos != null && _tourFotos.Count > 0;
            string pasta = jaMapeadas ? _tourPasta : UltimaPastaTour();
            string aviso = jaMapeadas ? (_tourFotos.Count + " bolha(s) já mapeada(s) neste desenho.") : null;
            using (var form = new TourLocalForm(pasta, jaMapeadas, aviso))
            {
                if (Application.ShowModalDialog(form) != DialogResult.OK)
                {
                    ed.WriteMessage("\nCancelado.");
                    return false;
                }
                // Reopening needs the stored folder to still exist. It opens at the bubble nearest
                // the view centre, not at index 0.
                if (form.SoAbrirMapeadas)
                {
                    if (!Directory.Exists(_tourPasta))
                    {
                        ed.WriteMessage("\nA pasta das fotos mapeadas não existe mais: " + _tourPasta +
                                        "\nUse \"Mapear e abrir\" apontando a pasta atual.");
                        return false;
                    }
                    AbrirTourNaFoto(viewer, MaisProximaDaVista(ed)); // já mapeadas: nada a remapear
                    return true;
                }
                // The folder is saved before mapping, so it is remembered even if mapping fails.
                // On success the tour opens at index 0.
                SalvarUltimaPastaTour(form.Pasta);
                if (!MapearTour(doc, g, form.Pasta, form.IncluirSubpastas)) return false;
                AbrirTourNaFoto(viewer, 0);
                return true;
            }
        }

        private static void AbrirTourNaFoto(string viewer, int idx)
        {
            // Out-of-range indices, including the -1 from MaisProxima, are ignored. The marker
            // uses the photo's own heading before the palette receives the list, index and EPSG.
            if (_tourFotos == null || idx < 0 || idx >= _tourFotos.Count) return;
            var f = _tourFotos[idx];
            MarcarTour(f, f.Rumo);
            PaletaTourVirtual.Mostrar(_tourPasta, viewer, _tourFotos, idx, f.Rumo, LerGeoref().Epsg);
        }

        /// <summary>
        /// Failures are swallowed. The marker gets a fixed third argument of 90, where Street View
        /// passes the clamped field of view.
        /// </summary>
        private static void MarcarTour(FotoTour f, double rumo)
        {
            try
            {
                double ang = AnguloDesenhoDoRumo(LerGeoref(), f.Lat, f.Lon, rumo);
                _mkTv?.Mostrar(new Point3d(f.X, f.Y, 0), ang, 90);
            }
            catch { }
        }

        /// <summary>
        /// Palette callback; the index is bounds-checked before the marker moves to the new
        /// heading.
        /// </summary>
        private static void TvPosicaoMudou(int indice, double rumo)
        {
            if (_tourFotos == null || indice < 0 || indice >= _tourFotos.Count) return;
            MarcarTour(_tourFotos[indice], rumo);
        }

        /// <summary>
        /// Linear scan comparing squared distances, which keeps the same order without a square
        /// root; on a tie the first index wins. Example: a click at (0,0) with bubbles at (3,4) and
        /// (6,0) gives 25 vs 36, so index 0.
        /// </summary>
        private static int MaisProxima(double x, double y)
        {
            if (_tourFotos == null || _tourFotos.Count == 0) return -1;
            int best = -1;
            double bd = double.MaxValue;
            for (int i = 0; i < _tourFotos.Count; i++)
            {
                double dx = _tourFotos[i].X - x, dy = _tourFotos[i].Y - y;
                double d = dx * dx + dy * dy;
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        /// <summary>Índice da bolha mais próxima do CENTRO da tela atual do Model — uma
        /// referência melhor que (0,0) quando o desenho tem dezenas de milhares de unidades.</summary>
        private static int MaisProximaDaVista(Editor ed)
        {
            try
            {
                using (ViewTableRecord vr = ed.GetCurrentView())
                {
                    // Math.Max turns -1 into 0, and exceptions also give 0. AbrirTourNaFoto then
                    // ignores 0 if the list is empty.
                    return Math.Max(0, MaisProxima(vr.CenterPoint.X, vr.CenterPoint.Y));
                }
            }
            catch { return 0; }
        }

        // ---------- Plantas da flora: publicar no portal e gravar o fid na ficha ----------

        [CommandMethod("GMPLANTASFIDS", CommandFlags.NoHistory)]
        public void GravarFidsPublicados()
        {
            // Takes a snapshot under the lock and clears the queue. Fids added by PublicarPlantas
            // meanwhile wait for the next run instead of being written twice.
            List<KeyValuePair<ObjectId, FichaPlanta>> pendentes;
            lock (_fidsPendentes)
            {
                pendentes = _fidsPendentes.ToList();
                _fidsPendentes.Clear();
            }
            if (pendentes.Count == 0) return;
            try
            {
                Database db = Application.DocumentManager.MdiActiveDocument.Database;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var kv in pendentes)
                    {
                        // Skips ids that are null, erased or from another database, since the
                        // active document may have changed after publishing.
                        if (kv.Key.IsNull || kv.Key.IsErased || kv.Key.Database != db) continue;
                        // Objects that are not block references are skipped, and everything is
                        // committed once at the end.
                        var br = tr.GetObject(kv.Key, OpenMode.ForWrite) as BlockReference;
                        if (br != null) kv.Value.Gravar(br, tr);
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // The snapshot was already cleared, so these fids are not queued again after a
                // failure.
                Ed.WriteMessage("\n⚠ O fid das plantas publicadas não foi gravado na ficha: " + ex.Message + "\n");
                Diag.M("GMPLANTASFIDS: " + ex?.ToString());
            }
        }

        [CommandMethod("GMPLANTASPUBLICAR")]
        public async void PublicarPlantas()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                if (!Conferir()) return;
                Document doc = Application.DocumentManager.MdiActiveDocument;
                GeorefTransform georef = LerGeoref();
                int epsg = georef.Epsg;
                List<PlantaDesenho> plantas = PlantasDoDesenho(doc.Database);
                if (plantas.Count == 0)
                {
                    Ed.WriteMessage("\nNenhuma planta com ficha no desenho.\n");
                    return;
                }
                var cli = new ArvoreFotoClient(PluginApp.Auth, null);
                // Only species present in the server catalogue are published. The others are set
                // aside and counted in the final message.
                List<EspecieServidor> catalogo = await cli.CatalogoAsync(null);
                var ids = new HashSet<string>(catalogo.Select(e => e.Id));
                // espécies que só existem no PC não vão ao servidor
                List<PlantaDesenho> fora = plantas.Where(pl => !ids.Contains(pl.Ficha.EspecieId)).ToList();
                plantas = plantas.Where(pl => ids.Contains(pl.Ficha.EspecieId)).ToList();

                // Looks up the municipality in the portal list. As a fallback, it converts the
                // drawing centre to lon/lat and builds one from the IBGE lookup's slug and name.
                MunicipioVeg mun = MunicipioDoDesenho(await new VegetacaoClient(PluginApp.Auth, null).MunicipiosAsync(), georef, epsg);
                if (mun == null)
                {
                    Point2d? centro = CentroDoDesenho();
                    if (centro.HasValue)
                    {
                        var (cx, cy, _) = georef.DesenhoParaMundo(centro.Value.X, centro.Value.Y, 0);
                        if (ProjecaoUtm.TentarInverter(epsg, cx, cy, out double clon, out double clat))
                        {
                            MunicipioIbge ibge = MunicipiosIbgeRs.NoPonto(clon, clat);
                            if (ibge != null)
                                mun = new MunicipioVeg { Slug = ibge.Slug, Nome = ibge.Nome };
                        }
                    }
                }
                if (mun == null)
                {
                    Ed.WriteMessage("\nO desenho não está em nenhum município da Vegetação 3D do portal: nada publicado.\n");
                    return;
                }

                var novas = new JArray();
                var existentes = new JArray();
                var ordemIns = new List<PlantaDesenho>();
                // Counts plants whose world point could not be converted to lon/lat; they are
                // skipped.
                int semCoord = 0;
                foreach (PlantaDesenho p in plantas)
                {
                    var (mx, my, mz) = georef.DesenhoParaMundo(p.Ponto.X, p.Ponto.Y, p.Ponto.Z);
                    if (!ProjecaoUtm.TentarInverter(epsg, mx, my, out double lon, out double lat))
                    {
                        semCoord++;
                        continue;
                    }
                    JObject feat = Feature(p, lon, lat, mz);
                    // A plant with a fid is sent for update when its recorded municipality is
                    // empty or matches. Otherwise it goes as new, without "id", and is kept in
                    // ordemIns for pairing with the returned fids.
                    if (p.Ficha.Fid.HasValue && (p.Ficha.Municipio == null || p.Ficha.Municipio == mun.Slug))
                    {
                        existentes.Add(feat);
                        continue;
                    }
                    feat.Remove("id");
                    novas.Add(feat);
                    ordemIns.Add(p);
                }

                Ed.WriteMessage($"\nPublicando em {mun.Nome}: {novas.Count} nova(s), {existentes.Count} já publicada(s) (atualizar)...");
                JObject resp = await cli.PublicarArvoresAsync(mun.Slug, novas, existentes);
                // Returned fids are paired by position with ordemIns, and surplus entries on
                // either side are ignored. Example: 3 sent and 2 returned means the first two
                // plants get fids. A missing "inseridos" gives no fids.
                List<long> fids = ((JArray)resp["inseridos"] ?? new JArray()).Select(x => (long)x).ToList();
                lock (_fidsPendentes)
                {
                    for (int i = 0; i < fids.Count && i < ordemIns.Count; i++)
                    {
                        FichaPlanta ficha = ordemIns[i].Ficha;
                        ficha.Fid = fids[i];
                        ficha.Municipio = mun.Slug;
                        _fidsPendentes.Add(new KeyValuePair<ObjectId, FichaPlanta>(ordemIns[i].Id, ficha));
                    }
                }
                // a gravação na ficha precisa do contexto de documento: vai por comando
                if (fids.Count > 0)
                    doc.SendStringToExecute("GMPLANTASFIDS ", true, false, false);

                // "alterados" is read as a nullable int and reported as 0 when absent.
                string msg = $"\n✔ {fids.Count} planta(s) nova(s) no mapa de {mun.Nome} (o fid ficou na ficha) e {((int?)resp["alterados"]).GetValueOrDefault()} atualizada(s).";
                string msgFora = fora.Count > 0
                    ? $"\n  {fora.Count} de espécie(s) que só estão no PC ficaram de fora (envie a espécie ao servidor antes)."
                    : "";
                string msgSemCoord = semCoord > 0
                    ? $"\n  {semCoord} sem coordenada geográfica ficaram de fora."
                    : "";
                Ed.WriteMessage(msg + msgFora + msgSemCoord + "\n");
            }
            catch (System.Exception ex)
            {
                Ed.WriteMessage("\n⚠ Não publicou: " + ex.Message + "\n");
                Diag.M("GMPLANTASPUBLICAR: " + ex?.ToString());
            }
        }
    }
}
