/*
 * The GMTOUR command runs a local virtual tour of 360° photos. It first checks the licence and a
 * projectable georeference, then finds the viewer folder holding tour.html. From there it either
 * reloads photo bubbles stored as XData in the drawing or maps a folder of JPGs: it reads EXIF
 * GPS, projects each photo to UTM and then to drawing coordinates, and draws the bubbles and
 * routes. The static _tourFotos and _tourPasta hold the current tour; clicks and the palette use
 * them to pick a photo by index. The palette's position events move a marker showing the photo and
 * its heading. The file also registers three plant commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.ApplicationServices.Interface;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Runtime;
using ZwSoft.ZwCAD.ApplicationServices.Core;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Colors;
using ZgmEntidades = GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Ui;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        // ---------------- GMTOUR — Tour Virtual Local + ponto de vista ------------------

        [CommandMethod("GMTOUR")]
        public void TourVirtual()
        {
            // Stops silently when the licence check fails.
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            var doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            try
            {
                // The georeference must be projectable, because mapping projects each GPS fix with
                // g.Epsg into UTM.
                var g = LerGeoref();
                if (!CrsProjetavel(g)) { MensagemCrs(g); return; }
                var viewer = GalmeRen.VelbeLia.Core.Formatos.E57Externo.PastaViewer();
                if (viewer == null || !System.IO.File.Exists(System.IO.Path.Combine(viewer, "tour.html")))
                { ed.WriteMessage("\nNão achei os arquivos do visualizador (viewer\\tour.html) ao lado do plugin. Reinstale/atualize o GeoMunicípios."); return; }
                // The marker is created once and kept in a static field, so later runs reuse it.
                if (_mkTv == null) _mkTv = new GalmeRen.VelbeLia.ZWCAD.Entidades.MarcadorPosicao(232, 130, 30);
                // The flag ensures the palette handlers are attached only once; otherwise each
                // GMTOUR run would add another handler and redraw the marker several times per
                // change. Closing the palette clears the marker.
                if (!_tvEventos)
                {
                    _tvEventos = true;
                    GalmeRen.VelbeLia.ZWCAD.Ui.PaletaTourVirtual.PosicaoMudou += TvPosicaoMudou;
                    GalmeRen.VelbeLia.ZWCAD.Ui.PaletaTourVirtual.Fechada += () => { try { _mkTv?.Limpar(); } catch { } };
                }
                // recarrega as fotos do desenho (sobrevive a fechar/reabrir o CAD)
                _tourFotos = null; LerTourDoDesenho(doc, g);

                // False means cancelled or failed, so the click loop only starts once a tour has
                // been opened.
                if (!FormularioTour(doc, g, viewer)) return;

                ed.WriteMessage("\nTour Virtual Local: clique perto de uma bolha laranja para abrir a foto 360°. Enter ou Esc encerra a seleção (a janela do tour continua aberta).");
                // Each click opens the nearest bubble; the loop ends on Enter, Esc or a typed
                // command, while the palette stays open.
                while (true)
                {
                    var pp = new PromptPointOptions("\nClique perto de uma bolha do tour [Pasta]: ");
                    // AllowNone lets Enter end the loop, and AllowArbitraryInput lets a typed
                    // command name reach ReenviarSeComando.
                    pp.AllowNone = true; pp.AllowArbitraryInput = true;
                    pp.Keywords.Add("Pasta");
                    var res = ed.GetPoint(pp);
                    // The Pasta keyword reopens the form with a freshly read georeference; a
                    // cancelled form ends the loop.
                    if (res.Status == PromptStatus.Keyword) { if (FormularioTour(doc, LerGeoref(), viewer)) continue; break; }
                    if (ReenviarSeComando(doc, res)) break;          // digitou outro comando -> encerra e executa
                    if (res.Status != PromptStatus.OK) break;         // Enter / Esc / cancel -> encerra a seleção
                    // There is no distance limit: any click picks the closest photo, and -1 comes
                    // back only when no photos are loaded.
                    int idx = MaisProxima(res.Value.X, res.Value.Y);
                    if (idx >= 0) AbrirTourNaFoto(viewer, idx);
                }
            }
            catch (System.Exception ex) { ed.WriteMessage("\nErro no GMTOUR: " + ex.Message); }
        }

        // Pasta da última sessão do tour (fica gravada entre usos), assim não precisa apontar
        // tudo de novo via "Mapear e abrir" toda vez.
        private static string ArquivoUltimaPastaTour()
        {
            // The remembered folder is kept per Windows user under LocalApplicationData.
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalmeRen", "VelbeLia", "tour_ultima_pasta.txt");
        }
        /// <summary>
        /// Returns null when the file is missing or unreadable; the text is trimmed.
        /// </summary>
        private static string UltimaPastaTour()
        { try { var arq = ArquivoUltimaPastaTour(); if (System.IO.File.Exists(arq)) return System.IO.File.ReadAllText(arq).Trim(); } catch { } return null; }
        /// <summary>
        /// Errors are swallowed, because failing to remember the folder should not stop the tour.
        /// </summary>
        private static void SalvarUltimaPastaTour(string pasta)
        { try { var arq = ArquivoUltimaPastaTour(); System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(arq)); System.IO.File.WriteAllText(arq, pasta); } catch { } }

        /// <summary>
        /// Shows the tour form and returns true only when the viewer was opened. If the drawing
        /// already has photos, the form gets the mapped folder and a count; otherwise it gets the
        /// folder remembered from the last session.
        /// </summary>
        private bool FormularioTour(Document doc, GeorefTransform g, string viewer)
        {
            var ed = doc.Editor;
            bool semMapear = _tourFotos != null && _tourFotos.Count > 0;
            // se ainda não tem nada mapeado neste desenho, sugere a última pasta usada (entre sessões do CAD)
            string pastaInit = semMapear ? _tourPasta : UltimaPastaTour();
            string resumo = semMapear ? _tourFotos.Count + " bolha(s) já mapeada(s) neste desenho." : null;
            using (var f = new TourLocalForm(pastaInit, semMapear, resumo))
            {
                if (ZwSoft.ZwCAD.ApplicationServices.Application.ShowModalDialog(f) != DialogResult.OK) { ed.WriteMessage("\nCancelado."); return false; }
                // Opening the already-mapped photos skips rescanning and starts at the bubble
                // nearest the current view centre.
                if (f.SoAbrirMapeadas)
                {
                    if (!System.IO.Directory.Exists(_tourPasta))
                    { ed.WriteMessage("\nA pasta das fotos mapeadas não existe mais: " + _tourPasta + "\nUse \"Mapear e abrir\" apontando a pasta atual."); return false; }
                    AbrirTourNaFoto(viewer, MaisProximaDaVista(ed));
                    return true;
                }
                // Saved before mapping, so the folder is remembered even if mapping then fails.
                SalvarUltimaPastaTour(f.Pasta);   // lembra a pasta escolhida p/ a próxima sessão
                if (!MapearTour(doc, g, f.Pasta, f.IncluirSubpastas)) return false;
                // Starts at index 0, the first photo with GPS in ordinal file order.
                AbrirTourNaFoto(viewer, 0);
                return true;
            }
        }

        // Abre o navegador do tour na foto idx.
        private static void AbrirTourNaFoto(string viewer, int idx)
        {
            // Indexes outside the current list are ignored.
            if (_tourFotos == null || idx < 0 || idx >= _tourFotos.Count) return;
            var f = _tourFotos[idx];
            MarcarTour(f, f.Rumo);
            // The palette receives the whole list plus the start index, so the indexes it later
            // raises refer to positions in that list.
            PaletaTourVirtual.Mostrar(_tourPasta, viewer, _tourFotos, idx, f.Rumo, LerGeoref().Epsg);
        }
        // Mostra no CAD onde a foto está: um marcador com a seta no rumo indicado
        private static void MarcarTour(FotoTour f, double rumo)
        {
            try
            {
                // Turns the geographic heading into a drawing angle through the georeference, then
                // places the marker at the photo's drawing XY at Z 0; any failure is ignored.
                double az = AnguloDesenhoDoRumo(LerGeoref(), f.Lat, f.Lon, rumo);
                _mkTv?.Mostrar(new Point3d(f.X, f.Y, 0), az, 90);
            }
            catch { }
        }
        /// <summary>
        /// Handler for palette navigation; it only redraws the marker when the index is valid.
        /// </summary>
        private static void TvPosicaoMudou(int indice, double rumo)
        {
            if (_tourFotos == null || indice < 0 || indice >= _tourFotos.Count) return;
            MarcarTour(_tourFotos[indice], rumo);
        }
        /// <summary>
        /// Compares squared distances, and ties keep the earlier photo. For example, with photos at
        /// (0,0) and (3,4), a click at (1,1) gives 2 against 13, so index 0 wins.
        /// </summary>
        private static int MaisProxima(double x, double y)
        {
            if (_tourFotos == null || _tourFotos.Count == 0) return -1;
            int melhor = -1; double d2 = double.MaxValue;
            for (int i = 0; i < _tourFotos.Count; i++)
            {
                double dx = _tourFotos[i].X - x, dy = _tourFotos[i].Y - y;
                double v = dx * dx + dy * dy; if (v < d2) { d2 = v; melhor = i; }
            }
            return melhor;
        }
        // A bolha mais próxima do centro da vista atual
        private static int MaisProximaDaVista(Editor ed)
        {
            try
            {
                using (var v = ed.GetCurrentView())
                {
                    var c = v.CenterPoint;
                    // Max turns -1 (no photos) into 0, which AbrirTourNaFoto then ignores if the
                    // list is empty; errors also yield 0.
                    return System.Math.Max(0, MaisProxima(c.X, c.Y));
                }
            }
            catch { return 0; }
        }

        // Lê o GPS de cada foto, projeta em UTM e desenha as bolhas + a rota (camadas próprias).
        private bool MapearTour(Document doc, GeorefTransform g, string pasta, bool subpastas)
        {
            var ed = doc.Editor;
            List<string> arquivos;
            try
            {
                // Only .jpg and .jpeg files are taken, sorted by path ignoring case. The routes
                // and the heading fill-in depend on this order, since they treat adjacent photos
                // as neighbours.
                arquivos = System.IO.Directory.EnumerateFiles(pasta, "*.*",
                        subpastas ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly)
                    .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (System.Exception ex) { ed.WriteMessage("\nNão consegui ler a pasta: " + ex.Message); return false; }
            // An empty folder fails before any progress window opens.
            if (arquivos.Count == 0) { ed.WriteMessage("\nNenhuma foto JPG encontrada nessa pasta."); return false; }

            // Two progress stages, weighted 3 and 2.
            var prog = ProgressoTarefa.Iniciar("Tour Virtual Local", "mapeando as fotos 360° da pasta",
                m => { try { ed.WriteMessage(m); } catch { } },
                ("Lendo o GPS das fotos", 3), ("Desenhando as bolhas e a rota", 2));
            // One GPS struct is reused across files through ref.
            FotoGps gps = default;
            try
            {
                prog.Etapa(0, arquivos.Count + " foto(s)");
                var fotos = new System.Collections.Generic.List<FotoTour>(arquivos.Count);
                var temRumo = new System.Collections.Generic.List<bool>(arquivos.Count);
                int semGps = 0, feitas = 0;
                // The trailing separator makes the prefix test match whole folder names only. For
                // example, with pasta C:\T, the file C:\T\a\b.jpg gives rel a/b.jpg.
                var baseDir = System.IO.Path.GetFullPath(pasta).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
                foreach (var f in arquivos)
                {
                    // Progress is updated every 20 files; percent is feitas*100/total in integer
                    // math.
                    if (++feitas % 20 == 0) prog.Pct(feitas * 100 / arquivos.Count);
                    // A fix of exactly lat 0 and lon 0 counts as no GPS, as does a failed
                    // projection below.
                    if (!ExifGps.TentarLer(f, ref gps) || (gps.Lat == 0 && gps.Lon == 0)) { semGps++; continue; }
                    if (!ProjecaoUtm.TentarProjetar(g.Epsg, gps.Lon, gps.Lat, out var ux, out var uy)) { semGps++; continue; }
                    var (mx, my, _) = g.MundoParaDesenho(ux, uy, 0);
                    var rel = System.IO.Path.GetFullPath(f);
                    rel = rel.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? rel.Substring(baseDir.Length) : System.IO.Path.GetFileName(f);
                    rel = rel.Replace('\\', '/');
                    var nome = System.IO.Path.GetFileNameWithoutExtension(f);
                    // The route key is the name part before the last "_F" plus the relative
                    // folder. For example, R1_F0012.jpg in folder a gives "R1|a". Names with no
                    // "_F", or starting with it, get an empty prefix, so in one folder they share
                    // a key.
                    int cut = nome.LastIndexOf("_F", StringComparison.Ordinal);
                    var seq = (cut > 0 ? nome.Substring(0, cut) : "") + "|" + System.IO.Path.GetDirectoryName(rel.Replace('/', '\\'));
                    fotos.Add(new FotoTour { Arquivo = rel, Lat = gps.Lat, Lon = gps.Lon, Alt = gps.Alt, Rumo = gps.Rumo, X = mx, Y = my, Sequencia = seq });
                    temRumo.Add(gps.TemRumo);
                }
                // If no photo survives, the previous tour state is left untouched.
                if (fotos.Count == 0) { prog.Falhar("Nenhuma dessas fotos tem GPS gravado (EXIF). O tour precisa da posição de cada foto."); ed.WriteMessage("\nNenhuma dessas fotos tem GPS gravado (EXIF). O tour precisa da posição de cada foto."); return false; }
                // Headings are filled before drawing, so the XData stores the completed values.
                CompletarRumos(fotos, temRumo);

                prog.Etapa(1, fotos.Count + " bolha(s)");
                // If drawing throws, the catch below returns false before the shared state is
                // replaced.
                DesenharTour(doc, g, pasta, fotos);
                // só confirma o mapeamento depois que o desenho deu certo
                _tourPasta = pasta; _tourFotos = fotos;
                EnquadrarFotos(g, fotos);
                prog.Concluir(fotos.Count + " foto(s) mapeada(s)");
                ed.WriteMessage("\n✔ Tour Virtual Local: " + fotos.Count + " foto(s) com GPS" + (semGps > 0 ? " (" + semGps + " sem GPS foram ignoradas)" : "") + ". As bolhas laranja são as fotos — clique perto de uma para abrir.");
                return true;
            }
            catch (System.Exception ex) { try { prog.Falhar(ex.Message); } catch { } ed.WriteMessage("\nErro ao mapear o tour: " + ex.Message); return false; }
            finally { try { prog.Dispose(); } catch { } }
        }

        // Enquadra a vista na área das fotos, com uma folga.
        private void EnquadrarFotos(GeorefTransform g, List<FotoTour> fotos)
        {
            try
            {
                // The bounding box is built in projected UTM coordinates, not drawing units, and
                // EnquadrarMundo receives it with the georeference.
                var b = new Bbox { MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue };
                foreach (var f in fotos)
                    if (ProjecaoUtm.TentarProjetar(g.Epsg, f.Lon, f.Lat, out var ux, out var uy))
                    { b.MinX = System.Math.Min(b.MinX, ux); b.MaxX = System.Math.Max(b.MaxX, ux); b.MinY = System.Math.Min(b.MinY, uy); b.MaxY = System.Math.Max(b.MaxY, uy); }
                // A single photo, or photos all sharing one X or one Y, give no area, so the view
                // is left as is.
                if (b.MaxX <= b.MinX || b.MaxY <= b.MinY) return;
                // The margin is 5% of each extent, at least 20. For example, 1000 wide gives 50,
                // and 100 wide gives 20.
                double fx = System.Math.Max(20, (b.MaxX - b.MinX) * 0.05), fy = System.Math.Max(20, (b.MaxY - b.MinY) * 0.05);
                b.MinX -= fx; b.MaxX += fx; b.MinY -= fy; b.MaxY += fy;
                EnquadrarMundo(b, g);
            }
            catch { }
        }

        // Foto sem rumo: usa a direção até a foto vizinha do mesmo trajeto.
        // Sem vizinha, ou vizinha perto demais (parada): rumo 0.
        private static void CompletarRumos(List<FotoTour> fotos, List<bool> temRumo)
        {
            // Photos with a recorded heading keep it. Others use the next photo in the same route,
            // else the previous one.
            for (int i = 0; i < fotos.Count; i++)
            {
                if (temRumo[i]) continue;
                double rumo = 0; int j = -1;
                if (i + 1 < fotos.Count && fotos[i + 1].Sequencia == fotos[i].Sequencia) j = i + 1;
                else if (i > 0 && fotos[i - 1].Sequencia == fotos[i].Sequencia) j = i - 1;
                if (j >= 0)
                {
                    // A flat-earth approximation: about 111320 m per degree of longitude scaled by
                    // cos(lat), and 110574 m per degree of latitude.
                    double dx = (fotos[j].Lon - fotos[i].Lon) * System.Math.Cos(fotos[i].Lat * System.Math.PI / 180) * 111320;
                    double dy = (fotos[j].Lat - fotos[i].Lat) * 110574;
                    // Neighbours under 0.5 m apart count as a stop, and the heading stays 0.
                    if (System.Math.Sqrt(dx * dx + dy * dy) >= 0.5)
                    {
                        // Atan2(dx, dy) measures clockwise from north; dx=10, dy=0 gives 90
                        // (east). With the previous photo as neighbour the vector points
                        // backwards, so 180 is added; for example, -90 becomes 90.
                        rumo = System.Math.Atan2(dx, dy) * 180 / System.Math.PI;
                        if (j < i) rumo += 180;
                        // Wraps into 0–360; for example, -45 becomes 315.
                        rumo = ((rumo % 360) + 360) % 360;
                    }
                }
                fotos[i].Rumo = rumo;
            }
        }

        // Desenha bolhas (esferas laranja) + a rota na ordem da sequência.
        private void DesenharTour(Document doc, GeorefTransform g, string pasta, List<FotoTour> fotos)
        {
            var db = doc.Database;
            // A non-positive scale falls back to 1.
            double esc = g.Escala > 0 ? g.Escala : 1.0;
            double mw = fotos.Min(f => f.X), MW = fotos.Max(f => f.X);
            double ms = fotos.Min(f => f.Y), MS = fotos.Max(f => f.Y);
            double diag = System.Math.Max(MW - mw, MS - ms) * esc;
            // The radius is the scaled extent divided by 600, clamped to 1.2–4, then converted
            // back to drawing units. With scale 1, a 1200 span gives 2, and a 6000 span gives 4.
            double raio = System.Math.Max(1.2, System.Math.Min(4.0, diag / 600.0)) / esc;

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                ZgmEntidades.EntityFactory.GarantirCamada(tr, db, CamadaTourFotos, 0xE8821E);
                ZgmEntidades.EntityFactory.GarantirCamada(tr, db, CamadaTourRota, 0xF1C766);
                // The application name must be registered before XData under AppTour can be
                // attached.
                var raTab = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForWrite);
                if (!raTab.Has(AppTour)) { var r = new RegAppTableRecord { Name = AppTour }; raTab.Add(r); tr.AddNewlyCreatedDBObject(r, true); }
                var ms0 = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                // limpa camadas do tour de mapeamentos anteriores
                var camadasTour = new System.Collections.Generic.HashSet<string>(CamadasTourAntigas) { CamadaTourFotos, CamadaTourRota };
                // Ids are collected first and erased afterwards, so model space is not modified
                // while it is being enumerated. This also clears the older tour layers.
                var iter = ms0.GetEnumerator();
                var remover = new System.Collections.Generic.List<ObjectId>();
                while (iter.MoveNext())
                    if (tr.GetObject(iter.Current, OpenMode.ForRead) is Entity e && camadasTour.Contains(e.Layer))
                        remover.Add(iter.Current);
                // Entities that fail to erase are skipped.
                foreach (var id in remover) { try { tr.GetObject(id, OpenMode.ForWrite).Erase(); } catch { } }

                // Caminhos separados: fotos no mesmo trajeto ficam na mesma linha;
                // mudou de trajeto ou saltou longe, recomeça a linha.
                Polyline pl = null; int nv = 0; string ultSeq = null;
                // Consecutive photos more than 80/esc apart start a new line even within one
                // route.
                double quebra = 80.0 / esc;
                var ant = default(FotoTour);
                foreach (var f in fotos)
                {
                    // For example, with scale 1, route photos 100 apart split into two polylines.
                    if (pl == null || f.Sequencia != ultSeq || (ant != null && System.Math.Sqrt(System.Math.Pow(f.X - ant.X, 2) + System.Math.Pow(f.Y - ant.Y, 2)) > quebra))
                    {
                        FecharRota(ms0, tr, pl, nv);
                        pl = new Polyline(); nv = 0; ultSeq = f.Sequencia;
                    }
                    // Vertices follow list order, which is the sorted file order.
                    pl.AddVertexAt(nv++, new Point2d(f.X, f.Y), 0, 0, 0);
                    ant = f;
                }
                // Closes the last open route.
                FecharRota(ms0, tr, pl, nv);

                // Bolha-esfera 3D (como os postes/pontos do sistema). Se falhar, cai num círculo XY.
                foreach (var f in fotos)
                {
                    Entity ent;
                    var centro = new ZwSoft.ZwCAD.Geometry.Point3d(f.X, f.Y, 0);
                    // A sphere is tried first; on failure a flat circle 1.2× the radius is drawn
                    // instead.
                    try
                    {
                        var esfera = new Solid3d();
                        esfera.CreateSphere(raio);
                        ms0.AppendEntity(esfera); tr.AddNewlyCreatedDBObject(esfera, true);
                        // The sphere is built at the origin, so it is moved to the photo after
                        // being appended.
                        esfera.TransformBy(ZwSoft.ZwCAD.Geometry.Matrix3d.Displacement(centro - ZwSoft.ZwCAD.Geometry.Point3d.Origin));
                        try { esfera.Transparency = new Transparency(140); } catch { }
                        ent = esfera;
                    }
                    catch
                    {
                        var cir = new Circle(centro, ZwSoft.ZwCAD.Geometry.Vector3d.ZAxis, 1.2 * raio);
                        ms0.AppendEntity(cir); tr.AddNewlyCreatedDBObject(cir, true); ent = cir;
                    }
                    ent.Color = CorBolhaTour;
                    try { ent.Layer = CamadaTourFotos; } catch { }
                    // The XData layout is app name, folder, relative file, then lat, lon, alt and
                    // heading. LerTourDoDesenho reads it by this order, and the route key is not
                    // stored.
                    ent.XData = new ZwSoft.ZwCAD.DatabaseServices.ResultBuffer(
                        new ZwSoft.ZwCAD.DatabaseServices.TypedValue(1001, AppTour), new ZwSoft.ZwCAD.DatabaseServices.TypedValue(1000, pasta),
                        new ZwSoft.ZwCAD.DatabaseServices.TypedValue(1000, f.Arquivo),
                        new ZwSoft.ZwCAD.DatabaseServices.TypedValue(1040, f.Lat), new ZwSoft.ZwCAD.DatabaseServices.TypedValue(1040, f.Lon),
                        new ZwSoft.ZwCAD.DatabaseServices.TypedValue(1040, f.Alt), new ZwSoft.ZwCAD.DatabaseServices.TypedValue(1040, f.Rumo));
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Segments with fewer than 2 vertices are disposed without being added, so a lone photo
        /// gets no line.
        /// </summary>
        private static void FecharRota(BlockTableRecord ms, Transaction tr, Polyline pl, int nv)
        {
            if (pl == null) return;
            if (nv < 2) { pl.Dispose(); return; }
            // The layer and colour are set after appending; failures there are ignored.
            ms.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
            try { pl.Layer = CamadaTourRota; } catch { }
            try { pl.Color = ZwSoft.ZwCAD.Colors.Color.FromRgb(241, 199, 102); } catch { }
        }

        // Recupera as fotos do tour desenhadas neste desenho (XData das bolhas), para sobreviver a fechar e reabrir o CAD.
        private void LerTourDoDesenho(Document doc, GeorefTransform g)
        {
            // Rebuilds the tour from bubbles on the photo layer that carry AppTour XData.
            // Positions are recomputed from lat/lon with the current georeference, not read from
            // the entity.
            try
            {
                var achadas = new System.Collections.Generic.List<FotoTour>(); string pst = null;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        // Only entities on the current photo layer count; older tour layers are
                        // not read back.
                        if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e) || e.Layer != CamadaTourFotos) continue;
                        var xd = e.GetXDataForApplication(AppTour);
                        if (xd == null) continue;
                        var txts = new System.Collections.Generic.List<string>(); var nums = new System.Collections.Generic.List<double>();
                        foreach (var tv in xd)
                        {
                            if (tv.TypeCode == 1000) txts.Add(System.Convert.ToString(tv.Value));
                            else if (tv.TypeCode == 1040) nums.Add(System.Convert.ToDouble(tv.Value));
                        }
                        // At least two strings and four numbers are required.
                        if (txts.Count < 2 || nums.Count < 4) continue;          // precisa do arquivo + lat/lon/alt/rumo
                        if (!LatLonParaDesenho(g, nums[0], nums[1], out double x, out double y)) continue;
                        // The folder is taken from the first valid bubble found.
                        pst = pst ?? txts[0];                                   // pasta dona desse tour
                        achadas.Add(new FotoTour { Arquivo = txts[1], Lat = nums[0], Lon = nums[1], Alt = nums[2], Rumo = nums[3], X = x, Y = y });
                    }
                    tr.Commit();
                }
                // When nothing is found, the shared state is left as GMTOUR set it, null.
                if (achadas.Count == 0 || string.IsNullOrEmpty(pst)) return;
                // Sorted by relative path ignoring case, close to the mapping order.
                achadas.Sort((a, b) => string.Compare(a.Arquivo, b.Arquivo, StringComparison.OrdinalIgnoreCase));
                _tourFotos = achadas; _tourPasta = pst;
            }
            catch { }
        }
        /// <summary>
        /// GMPLANTAS and GMVEGCATALOGO open the plant manager with 0, while GMESPECIESRS opens it
        /// with 4.
        /// </summary>
        [CommandMethod("GMPLANTAS")]
        public void GerenciadorPlantas() => AbrirGerenciadorPlantas(0);
        [CommandMethod("GMVEGCATALOGO")]
        public void CatalogoVegetacao() => AbrirGerenciadorPlantas(0);
        [CommandMethod("GMESPECIESRS")]
        public void EspeciesInventarioOnline() => AbrirGerenciadorPlantas(4);
    }
}
