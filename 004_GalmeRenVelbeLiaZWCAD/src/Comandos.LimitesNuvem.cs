/*
 * Provides the cloud and extent helpers for the plugin's commands. They find the outline of a
 * published dataset or point cloud, draw it as one closed polyline on its own layer, and frame the
 * view around it. They also pick a 3D model that overlaps a point cloud and download an area in
 * tiles, re-splitting any tile the server rejects as too large. Finally they attach a prepared
 * cloud and rescale clouds whose coordinates are too large. The `_avisoSemRecap` timestamp and the
 * `_nuvensAntesEscala` handle snapshot are static state shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using acadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Crs;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>Projeta os quatro cantos de uma extensão geográfica para SIRGAS 2000 / UTM 22S (EPSG 31982).
        /// Devolve null se algum canto não puder ser projetado.</summary>
        private static Bbox? Bbox4326Para31982(Bbox g)
        {
            if (g is null) return null;

            // Starting the envelope at the opposite extremes lets the first projected corner set
            // all four bounds. The corners come out in any order, so the box is the envelope of
            // all four.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            int projetados = 0;
            foreach (var (lon, lat) in new[] { (g.MinX, g.MinY), (g.MaxX, g.MinY), (g.MinX, g.MaxY), (g.MaxX, g.MaxY) })
            {
                if (ProjecaoUtm.TentarProjetar(31982, lon, lat, out double x, out double y))
                {
                    projetados++;
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                }
            }
            // A box built from only some corners would cover too little, so one failed projection
            // fails the whole box.
            if (projetados != 4) return null;
            return new Bbox { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
        }

        /// <summary>True quando os vértices formam exatamente o retângulo da bbox (um vértice em cada canto).</summary>
        private static bool AoiRetangular(IReadOnlyList<Point2d> v, Bbox bb)
        {
            if (v == null || bb is null) return false;

            // The caller's list is copied because the closing vertex may be removed.
            var pts = new List<Point2d>(v);
            // A closed ring that repeats its first vertex as a fifth point, within 1e-6, is
            // treated as four vertices.
            if (pts.Count == 5 && Math.Abs(pts[0].X - pts[4].X) < 1e-6 && Math.Abs(pts[0].Y - pts[4].Y) < 1e-6)
                pts.RemoveAt(4);
            if (pts.Count != 4) return false;

            const double tol = 0.001;
            var cantos = new HashSet<string>();
            foreach (var p in pts)
            {
                bool noX = Math.Abs(p.X - bb.MinX) < tol || Math.Abs(p.X - bb.MaxX) < tol;
                bool noY = Math.Abs(p.Y - bb.MinY) < tol || Math.Abs(p.Y - bb.MaxY) < tol;
                if (!noX || !noY) return false;
                // Each corner is keyed on a 0.001 grid, so near-duplicate vertices collapse into
                // one key. For example, two vertices both at (MinX, MinY) leave only three keys,
                // and the test fails.
                cantos.Add(Math.Round(p.X / tol) + "|" + Math.Round(p.Y / tol));
            }
            return cantos.Count == 4;
        }

        private static bool BoxsSobrepoem(Bbox a, Bbox b)
        {
            if (a is null || b is null) return false;
            // The comparison is inclusive, so boxes that only touch along an edge or at a corner
            // count as overlapping.
            return a.MinX <= b.MaxX && a.MaxX >= b.MinX && a.MinY <= b.MaxY && a.MaxY >= b.MinY;
        }

        /// <summary>
        /// Abre o seletor de recursos que têm MODELO 3D E NUVEM DE PONTOS na MESMA área — para o comando
        /// combinado (MN). Lista os recursos 3D exceto os que são só nuvem, e só oferece os que se
        /// sobrepõem a algum recurso de NUVEM DE PONTOS.
        /// </summary>
        private async Task<DatasetGeoNode?> Escolher3dComNuvem(string titulo, string subtitulo)
        {
            // A connection attempt is made when there is no authentication yet. Its errors are
            // swallowed, and the catalogue is still queried with whatever state results.
            if (PluginApp.Auth is null)
            {
                try { AutoConexao.TentarAgora(); } catch { }
            }

            GeoNodeCatalogClient catalogo = PluginApp.Catalogo;
            // The dataset list is loaded and cached only when the cache is still empty. A failure
            // here leaves the cache empty and does not stop the search.
            if (catalogo is not null && PluginApp.Datasets == null)
            {
                try
                {
                    var lista = await catalogo.ListarDatasetsAsync();
                    PluginApp.GuardarDatasets(catalogo, lista);
                }
                catch { }
            }

            List<DatasetGeoNode> todos = await BuscarTiles3dAsync();
            // Clouds and models are split from the same list. A model is kept when its geographic
            // extent overlaps at least one cloud's extent, using the inclusive test above.
            var nuvens = todos.Where(d => EhNuvemDePontos(d)).ToList();
            var modelos = todos
                .Where(d => !EhNuvemDePontos(d))
                .Where(m => nuvens.Any(n => BoxsSobrepoem(m.BboxGeografico, n.BboxGeografico)))
                .ToList();

            if (modelos.Count == 0)
            {
                Mensagem.Mostrar(null,
                    "Não há recursos com MODELO 3D e NUVEM DE PONTOS na mesma área em " + PortalNome() + ".\n\n" +
                    "Para o \"Modelo 3D + Nuvem\", publique os dois (modelo 3D e nuvem) cobrindo a mesma região.",
                    "GeoMunicípios — " + titulo, Mensagem.Tipo.Aviso, false);
                return null;
            }

            using (var form = new RasterCatalogoForm(modelos, titulo, subtitulo, "3d", "Usar este modelo"))
            {
                // Cancelling the dialog, or closing it without OK, returns null, the same as when
                // no candidate exists.
                if (acadApp.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK) return null;
                DatasetGeoNode escolhido = form.RasterEscolhido;
                if (escolhido is not null)
                    Ed.WriteMessage($"\nmodelo 3D + nuvem: {escolhido.Titulo ?? escolhido.Alternate}  (pk {escolhido.Pk})");
                return escolhido;
            }
        }

        private static string CacheNs(DatasetGeoNode ds)
        {
            // The key joins the current municipality and the dataset pk. A null dataset falls back
            // to pk 0, so pk 12 gives the suffix "_r12".
            return $"{PluginApp.MunicipioAtual}_r{ds?.Pk ?? 0}";
        }

        /// <summary>Destaca o limite do recurso: usa a extensão real (em UTM) quando conhecida; senão projeta a
        /// extensão geográfica publicada.</summary>
        private Bbox? MostrarLimiteRecurso(DatasetGeoNode ds, GeorefTransform georef, Bbox? extentReal = null, string? rotulo = null)
        {
            GarantirUnidade(georef);
            // When no label is given, one is built from the dataset title, or from Alternate when
            // the title is null.
            rotulo ??= ds is null ? "do recurso" : "\"" + (ds.Titulo ?? ds.Alternate) + "\"";

            // A real extent is used only when its width and height are both positive. Otherwise
            // control falls through to the published geographic extent.
            if (extentReal is not null && extentReal.MaxX > extentReal.MinX && extentReal.MaxY > extentReal.MinY)
            {
                var mundo = new Bbox { MinX = extentReal.MinX, MinY = extentReal.MinY, MaxX = extentReal.MaxX, MaxY = extentReal.MaxY };
                // Drawing failures are ignored, so the view is still framed and the extent is
                // still returned without the outline.
                try { DesenharLimite3d(mundo, georef); } catch { }
                EnquadrarMundo(mundo, georef);
                Ed.WriteMessage($"\n✔ limite REAL de {rotulo} ({mundo.MaxX - mundo.MinX:F0} × {mundo.MaxY - mundo.MinY:F0} m). " +
                                "Desenhe a área DENTRO desse contorno azul.");
                return mundo;
            }
            return MostrarLimiteGeografico(ds?.BboxGeografico, georef, rotulo);
        }

        private Bbox? MostrarLimiteGeografico(Bbox? g, GeorefTransform georef, string rotulo)
        {
            GarantirUnidade(georef);
            if (g is null)
            {
                Ed.WriteMessage("\n(o recurso não publicou extensão — desenhe a área sobre a ortofoto)");
                return null;
            }

            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            // The corners are projected into the drawing's own EPSG code, taken from the georef,
            // not into a fixed zone.
            var cantos = new[] { (g.MinX, g.MinY), (g.MaxX, g.MinY), (g.MaxX, g.MaxY), (g.MinX, g.MaxY) };
            int projetados = 0;
            foreach (var (lon, lat) in cantos)
            {
                if (ProjecaoUtm.TentarProjetar(georef.Epsg, lon, lat, out double x, out double y))
                {
                    projetados++;
                    minX = Math.Min(minX, x);
                    minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x);
                    maxY = Math.Max(maxY, y);
                }
            }
            // Null is returned when any corner fails to project or the projected box has zero
            // width or height, so callers never get a degenerate extent.
            if (projetados < 4 || maxX <= minX || maxY <= minY)
            {
                Ed.WriteMessage("\n(não consegui projetar a extensão do recurso — desenhe a AOI sobre a ortofoto)");
                return null;
            }

            var mundo = new Bbox { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
            try { DesenharLimite3d(mundo, georef); } catch { }
            EnquadrarMundo(mundo, georef);
            Ed.WriteMessage($"\n✔ limite de {rotulo} em destaque ({maxX - minX:F0} × {maxY - minY:F0} m). " +
                            "Desenhe a área DENTRO desse contorno azul.");
            return mundo;
        }

        /// <summary>Destaca a união das extensões geográficas de várias camadas.</summary>
        private Bbox? MostrarLimiteCamadas(IEnumerable<DatasetGeoNode> camadas, GeorefTransform georef, string rotulo)
        {
            Bbox? uniao = null;
            // A null collection is treated as empty. Layers without an extent are skipped, and if
            // none has one, the next call reports that no extent was published.
            foreach (var camada in camadas ?? Enumerable.Empty<DatasetGeoNode>())
            {
                Bbox? bb = camada?.BboxGeografico;
                if (bb is null) continue;
                if (uniao is null)
                {
                    // The first extent is copied, so the later Min and Max updates never change a
                    // layer's own Bbox.
                    uniao = new Bbox { MinX = bb.MinX, MinY = bb.MinY, MaxX = bb.MaxX, MaxY = bb.MaxY };
                }
                else
                {
                    uniao.MinX = Math.Min(uniao.MinX, bb.MinX);
                    uniao.MinY = Math.Min(uniao.MinY, bb.MinY);
                    uniao.MaxX = Math.Max(uniao.MaxX, bb.MaxX);
                    uniao.MaxY = Math.Max(uniao.MaxY, bb.MaxY);
                }
            }
            return MostrarLimiteGeografico(uniao, georef, rotulo);
        }

        /// <summary>
        /// Unlike the methods above, this one takes an extent already in world coordinates, so
        /// nothing is projected or validated.
        /// </summary>
        private void MostrarLimiteMundo(Bbox mundo, GeorefTransform georef, string rotulo = "da nuvem")
        {
            GarantirUnidade(georef);
            try { DesenharLimite3d(mundo, georef); } catch { }
            EnquadrarMundo(mundo, georef);
            Ed.WriteMessage($"\n✔ limite REAL {rotulo} ({mundo.MaxX - mundo.MinX:F0} × {mundo.MaxY - mundo.MinY:F0} m). Desenhe a área DENTRO desse contorno azul.");
        }

        /// <summary>Ajusta a vista para a extensão (em coordenadas de mundo) com 15% de folga.</summary>
        private void EnquadrarMundo(Bbox mundo, GeorefTransform georef)
        {
            try
            {
                // Only two opposite corners are converted. Min and Max then absorb any axis flip
                // the transform introduces.
                var (x1, y1, _) = georef.MundoParaDesenho(mundo.MinX, mundo.MinY, 0d);
                var (x2, y2, _) = georef.MundoParaDesenho(mundo.MaxX, mundo.MaxY, 0d);
                double minX = Math.Min(x1, x2);
                double maxX = Math.Max(x1, x2);
                double minY = Math.Min(y1, y2);
                double maxY = Math.Max(y1, y2);
                double largura = maxX - minX;
                double altura = maxY - minY;
                // A zero-size view would be invalid, so the current view is kept. Any other
                // exception is swallowed for the same reason.
                if (largura <= 0d || altura <= 0d) return;

                using (var vista = new ViewTableRecord())
                {
                    vista.CenterPoint = new Point2d((minX + maxX) / 2d, (minY + maxY) / 2d);
                    // The 15% margin is applied to each side length. For example, 200 × 100
                    // drawing units gives a 230 × 115 view around the same centre.
                    vista.Width = largura * 1.15;
                    vista.Height = altura * 1.15;
                    Ed.SetCurrentView(vista);
                }
            }
            catch { }
        }

        /// <summary>Desenha o contorno azul do limite na camada própria, substituindo o anterior.</summary>
        private void DesenharLimite3d(Bbox mundo, GeorefTransform georef)
        {
            var doc = acadApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The layer is ensured before any erasing or appending, so the new polyline always
                // has its layer.
                EntityFactory.GarantirCamada(tr, db, CamadaLimite3d, 45296);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                // Every model-space entity on the outline layer is collected first and erased
                // afterwards, instead of being erased while model space is enumerated. This leaves
                // only the newest outline.
                var antigos = new List<ObjectId>();
                foreach (ObjectId id in ms)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity ent && ent.Layer == CamadaLimite3d)
                        antigos.Add(id);
                }
                foreach (ObjectId id in antigos)
                    tr.GetObject(id, OpenMode.ForWrite).Erase();

                // All four corners are converted separately, so the polyline follows any rotation
                // in the transform rather than staying axis-aligned in the drawing.
                var (x0, y0, _) = georef.MundoParaDesenho(mundo.MinX, mundo.MinY, 0d);
                var (x1, y1, _) = georef.MundoParaDesenho(mundo.MaxX, mundo.MinY, 0d);
                var (x2, y2, _) = georef.MundoParaDesenho(mundo.MaxX, mundo.MaxY, 0d);
                var (x3, y3, _) = georef.MundoParaDesenho(mundo.MinX, mundo.MaxY, 0d);

                var pl = new Polyline { Layer = CamadaLimite3d, Closed = true };
                pl.AddVertexAt(0, new Point2d(x0, y0), 0d, 0d, 0d);
                pl.AddVertexAt(1, new Point2d(x1, y1), 0d, 0d, 0d);
                pl.AddVertexAt(2, new Point2d(x2, y2), 0d, 0d, 0d);
                pl.AddVertexAt(3, new Point2d(x3, y3), 0d, 0d, 0d);
                ms.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                tr.Commit();
            }
        }

        /// <summary>Baixa a área em blocos que respeitam o limite do servidor; um bloco recusado por ser grande
        /// demais é subdividido e volta para a fila.</summary>
        private async Task<List<string>> BaixarEmBlocos(string rotulo, Bbox area, double limiteHint, Func<Bbox, Task<string>> baixarUm)
        {
            var arquivos = new List<string>();
            // The first tiling uses the caller's hint. `total` starts at the number of tiles and
            // grows when tiles are split, so the "done/total" messages stay consistent.
            var fila = new Queue<Bbox>(Ladrilhar(area, limiteHint));
            int total = fila.Count;
            int feito = 0;
            if (total > 1)
                Ed.WriteMessage($"\n  {rotulo}: area dividida em {total} bloco(s) (limite do servidor).");

            while (fila.Count > 0)
            {
                Bbox bloco = fila.Dequeue();
                // Blocks narrower than 0.5 in either direction are counted as done without being
                // requested.
                if (bloco.MaxX - bloco.MinX < 0.5 || bloco.MaxY - bloco.MinY < 0.5)
                {
                    Ed.WriteMessage($"\n  {rotulo}: bloco desprezado (fino demais: {bloco.MaxX - bloco.MinX:F2} x {bloco.MaxY - bloco.MinY:F2} m).");
                    feito++;
                    continue;
                }

                try
                {
                    string arquivo = await baixarUm(bloco);
                    // A null result from the downloader counts as done but adds no file.
                    if (arquivo != null) arquivos.Add(arquivo);
                    feito++;
                    if (total > 1)
                        Ed.WriteMessage($"\n  {rotulo}: bloco {feito}/{total} ok.");
                }
                catch (AoiForaDoLimiteException ex)
                {
                    string msg = ex.Message ?? "";
                    // Rejections whose message mentions a degenerate or null area are skipped, not
                    // retried, because splitting would not help.
                    if (msg.IndexOf("degenerado", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        msg.IndexOf("nula", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Ed.WriteMessage($"\n  {rotulo}: bloco {bloco} recusado pelo servidor ({msg}) - pulado.");
                        feito++;
                        continue;
                    }

                    double limiteHa = ExtrairLimiteHa(msg);
                    // When a limit can be read from the message, the block is retiled to 90% of
                    // it; for example, 100 ha gives 90 ha tiles. Otherwise the target is a quarter
                    // of the block's area.
                    List<Bbox> partes = Ladrilhar(bloco, limiteHa > 0d ? limiteHa * 0.9 : bloco.AreaHa / 4d);
                    // If tiling cannot split the block any further, the original rejection is
                    // rethrown to the caller, ending the whole download.
                    if (partes.Count <= 1) throw;
                    foreach (var parte in partes) fila.Enqueue(parte);
                    // The parent block is replaced by its parts, so the total grows by the number
                    // of parts minus one.
                    total += partes.Count - 1;
                    Ed.WriteMessage($"\n  {rotulo}: bloco grande — subdividido em {partes.Count}.");
                }
            }
            return arquivos;
        }

        private static bool EhRcs(string caminho)
        {
            // The check is case-insensitive on the extension, and a null path is false.
            return caminho != null &&
                   (caminho.EndsWith(".rcs", StringComparison.OrdinalIgnoreCase) ||
                    caminho.EndsWith(".rcp", StringComparison.OrdinalIgnoreCase));
        }

        private static async Task<bool> AnexarNuvemAutoAsync(string las, string munNuvem, Bbox area, bool enquadrar = true)
        {
            // A null preparation result aborts with false. A prepared file that is not .rcs or
            // .rcp hands off to the portal's published .rcs for the same municipality and area.
            string preparado = await PrepararNuvemAsync(las);
            if (preparado == null) return false;
            if (!EhRcs(preparado))
                return await AnexarRcsDoPortalAsync(munNuvem, area, enquadrar);
            AnexarNuvem(preparado, enquadrar);
            return false;
        }

        private static string MotivoSemRcs =>
            ConversorRcs.Disponivel ? "o ReCap não conseguiu convertê-la" : "o ReCap não está instalado";

        /// <summary>Avisa que a nuvem não pôde ser convertida para .rcs. A janela aparece no máximo uma vez a
        /// cada 15 s (não a cada ladrilho).</summary>
        private static void AvisoSemRecap(string motivo)
        {
            Ed.WriteMessage("\n  [nuvem] " + motivo);
            // The console line is always written. The dialog is suppressed when windows are
            // disabled or when one was shown less than 15 s ago, and only a shown dialog resets
            // the timer.
            if (SemJanelas || (DateTime.UtcNow - _avisoSemRecap).TotalSeconds < 15d) return;
            _avisoSemRecap = DateTime.UtcNow;

            string detalhe = ConversorRcs.Disponivel
                ? "O AutoCAD só abre nuvens no formato do ReCap (.rcs), e o ReCap deste computador não converteu esta nuvem. " +
                  "Repita o comando; se falhar de novo, abra o Autodesk ReCap uma vez (renova a licença) ou peça ao " +
                  "administrador do portal para anexar a versão para AutoCAD (.rcs) desta nuvem."
                : "O AutoCAD só abre nuvens no formato do ReCap (.rcs). Para converter aqui mesmo, instale o Autodesk ReCap " +
                  "(vem com a licença do AutoCAD) e repita o comando. Outra saída: peça ao administrador do portal para " +
                  "anexar a versão para AutoCAD (.rcs) desta nuvem.";
            Mensagem.Mostrar(null, motivo + "\n\n" + detalhe, "GeoMunicípios — Nuvem de Pontos", Mensagem.Tipo.Aviso, false);
        }

        /// <summary>Quando o .rcs veio em unidade errada (centro com E acima de 1.000.000), reduz a escala por
        /// potência de 10 até as coordenadas caberem em metros.</summary>
        private static bool AjustarEscalaNuvem(Entity ent)
        {
            try
            {
                Extents3d ext = ent.GeometricExtents;
                double centroE = Math.Abs((ext.MinPoint.X + ext.MaxPoint.X) / 2d);
                // Centres below 1,000,000 in absolute X are left alone.
                if (centroE < 1e6) return false;

                // The exponent is rounded up, so the scaled centre ends below 1,000,000. For
                // example, 350,000,000 gives log10 ≈ 8.54, ceil(2.54) = 3, scale 0.001 and
                // 350,000. The 1e-9 pushes exact powers one step further: 1,000,000 becomes
                // 100,000.
                double escala = Math.Pow(10d, -Math.Ceiling(Math.Log10(centroE) - 6d + 1e-9));
                if (!ent.IsWriteEnabled) ent.UpgradeOpen();
                // The scale is about the world origin, so the cloud's position shrinks along with
                // its size.
                ent.TransformBy(Matrix3d.Scaling(escala, Point3d.Origin));

                Diag.M(string.Format(CultureInfo.InvariantCulture, "nuvem {0}: centro E={1:F0} -> escala {2}", ent.Handle, centroE, escala));
                Ed.WriteMessage(string.Format(CultureInfo.InvariantCulture, "\n  [nuvem] unidade do .rcs ajustada (escala {0}).", escala));
                return true;
            }
            catch (System.Exception ex)
            {
                Diag.M("AjustarEscalaNuvem: " + ex.Message);
                return false;
            }
        }

        /// <summary>Aplica a correção de escala às nuvens do espaço do modelo, ignorando as que já existiam
        /// antes do anexo (handles registrados).</summary>
        [CommandMethod("GMNUVEMESCALA")]
        public void NuvemEscala()
        {
            // The snapshot is read and cleared at once, so it applies to a single run. Without a
            // snapshot, every cloud in model space is checked.
            HashSet<long>? antes = _nuvensAntesEscala;
            _nuvensAntesEscala = null;

            var doc = acadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // Handles recorded before the attach are skipped, so clouds already present
                    // are not scaled again.
                    if (antes != null && antes.Contains(id.Handle.Value)) continue;
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (EhEntidadeNuvem(ent, id))
                        AjustarEscalaNuvem(ent);
                }
                tr.Commit();
            }
        }

        private async Task<string> MunicipioNuvemNoLocal(Bbox area, bool avisar = true, bool precisaCor = false)
        {
            if (area == null) return null;
            var nuvens = await NuvensPublicadas();
            NuvemPublicada melhor = null;
            double melhorFrac = 0;
            NuvemPublicada melhorSoGeo = null;
            double melhorFracGeo = 0;
            foreach (var n in nuvens)
            {
                if (n.Extent == null || !BoxsSobrepoem(area, n.Extent)) continue;
                // The coverage fraction is the overlap divided by the requested area, with 1e-9
                // guarding a zero-area box. For example, a 100 × 100 area half covered gives 0.5.
                double frac = AreaSobreposta(area, n.Extent) / Math.Max(1e-9, AreaBbox(area));
                // When colour is required, a cloud without RGB is tracked separately. It is only
                // used for the warning and is never returned.
                if (precisaCor && !n.TemRgb) { if (Melhor(frac, n, melhorFracGeo, melhorSoGeo)) { melhorFracGeo = frac; melhorSoGeo = n; } continue; }
                if (Melhor(frac, n, melhorFrac, melhor)) { melhorFrac = frac; melhor = n; }
            }
            if (avisar)
            {
                if (melhor != null) Ed.WriteMessage($"\n  [nuvem] nuvem de pontos no local: \"{melhor.Municipio}\" (cobre {melhorFrac:P0} da área{(melhor.TemRgb ? ", com cor RGB" : ", SEM cor RGB")}).");
                else if (melhorSoGeo != null) Ed.WriteMessage($"\n  ⚠ [nuvem] a nuvem \"{melhorSoGeo.Municipio}\" cobre {melhorFracGeo:P0} deste local, mas NÃO TEM COR (formato de ponto {melhorSoGeo.Formato}, só geometria/intensidade — típico de SLAM). Não dá para colorir a malha com ela.");
                else Ed.WriteMessage("\n  ⚠ [nuvem] nenhuma nuvem de pontos publicada cobre este local" + (nuvens.Count == 0 ? " (o servidor não listou nuvens)." : ". Use GMNUVENS para ver as publicadas."));
            }
            // The result is the municipality of the best colour-qualified match, or null when none
            // overlaps.
            return melhor?.Municipio;
        }
    }
}
