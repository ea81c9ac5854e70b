using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Teigha.Runtime;               // CommandMethod
using PromptResult = Bricscad.EditorInput.PromptResult;
using Teigha.Geometry;
using Teigha.DatabaseServices;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using WinForms = System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        // -------------------------------------------------------------- nuvem + mesh 3D

        /// <summary>
        /// Converte um bbox geográfico (EPSG:4326) para EPSG:31982 projetando os 4 cantos.
        /// Devolve null se algum canto não puder ser projetado.
        /// </summary>
        private static Bbox Bbox4326Para31982(Bbox g)
        {
            if (g == null) return null;
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            int acertou = 0;
            // All four corners are projected, not just two. A lon/lat rectangle is not a rectangle
            // in UTM, so the min and max are taken over every corner.
            foreach (var (lon, lat) in new[] { (g.MinX, g.MinY), (g.MaxX, g.MinY), (g.MinX, g.MaxY), (g.MaxX, g.MaxY) })
            {
                if (ProjecaoUtm.TentarProjetar(31982, lon, lat, out var e, out var n))
                {
                    acertou++;
                    x0 = Math.Min(x0, e); x1 = Math.Max(x1, e);
                    y0 = Math.Min(y0, n); y1 = Math.Max(y1, n);
                }
            }
            // A bbox built from only some corners would be too small. It is treated as a failure
            // instead.
            if (acertou != 4) return null;
            return new Bbox { MinX = x0, MinY = y0, MaxX = x1, MaxY = y1 };
        }

        /// <summary>
        /// Detecta se o polígono em "v" é um retângulo com exatamente os 4 cantos de "bb" (em qualquer
        /// ordem, com 0.001 de tolerância, ignorando um vértice de fechamento repetido).
        /// </summary>
        private static bool AoiRetangular(IReadOnlyList<Point2d> v, Bbox bb)
        {
            if (v == null || bb == null) return false;
            var pts = new List<Point2d>(v);
            // Ignora o vértice de fechamento repetido (5 em vez de 4).
            if (pts.Count == 5 && Math.Abs(pts[0].X - pts[4].X) < 1e-6 && Math.Abs(pts[0].Y - pts[4].Y) < 1e-6) 
                pts.RemoveAt(4);
            if (pts.Count != 4) return false;
            var arranjos = new HashSet<string>();
            const double tol = 0.001;
            foreach (var p in pts)
            {
                bool borda = Math.Abs(p.X - bb.MinX) < tol || Math.Abs(p.X - bb.MaxX) < tol;
                bool bordaY = Math.Abs(p.Y - bb.MinY) < tol || Math.Abs(p.Y - bb.MaxY) < tol;
                // Every vertex must sit on both an X edge and a Y edge of the bbox within 0.001,
                // meaning it sits on a corner. Any vertex inside or elsewhere makes the shape
                // non-rectangular.
                if (!borda || !bordaY) return false;
                // The key rounds to 0.001 steps, so corners within the tolerance collapse to the
                // same key. Four vertices on only two or three corners then give fewer than 4
                // keys.
                arranjos.Add($"{Math.Round(p.X / tol)}|{Math.Round(p.Y / tol)}");
            }
            return arranjos.Count == 4; // 4 cantos distintos = retângulo (não triângulo colapsado)
        }
        /// <summary>
        /// True se dois retângulos (bboxes) se sobrepõem (bordas inclusas). Usado para parear cada
        /// modelo 3D com as nuvens que cobrem a sua área. É um teste de bbox — grosseiro, mas
        /// suficiente para não emparelhar um 3D com a nuvem de outra área.
        /// </summary>
        private static bool BoxsSobrepoem(Bbox a, Bbox b)
        {
            if (a == null || b == null) return false;
            // The comparison is inclusive, so boxes that only touch along an edge or at a corner
            // still count as overlapping.
            return a.MinX <= b.MaxX && a.MaxX >= b.MinX && a.MinY <= b.MaxY && a.MaxY >= b.MinY;
        }

        /// <summary>
        /// Catálogo para o modelo 3D + nuvem: mostra SÓ os recursos 3D que não são nuvem de pontos e
        /// que têm uma nuvem de pontos na mesma área.
        /// </summary>
        private async Task<DatasetGeoNode> Escolher3dComNuvem(string titulo, string subtitulo)
        {
            // sem sessão: tenta conectar e carregar o catálogo.
            if (PluginApp.Auth == null) { try { AutoConexao.TentarAgora(); } catch { } }
            var cat = PluginApp.Catalogo;
            // The catalogue is loaded only once per session. The instance that was read is passed
            // along with the result, and any failure is swallowed so the chooser can still open.
            if (cat != null && PluginApp.Datasets == null) { try { var c = cat; var ds = await cat.ListarDatasetsAsync(); PluginApp.GuardarDatasets(c, ds); } catch { } }
            var todos = await BuscarTiles3dAsync();
            var nuvens = todos.Where(d => EhNuvemDePontos(d)).ToList();
            // Models are kept only if at least one point cloud's geographic bbox overlaps theirs.
            // A model whose bbox is null never passes.
            var mods = todos.Where(d => !EhNuvemDePontos(d)).Where(d => nuvens.Any(n => BoxsSobrepoem(d.BboxGeografico, n.BboxGeografico))).ToList();
            if (mods.Count == 0)
            {
                Mensagem.Mostrar(null,
                    $"Não há recursos com MODELO 3D e NUVEM DE PONTOS na mesma área em {PortalNome()}.\n\n" +
                    "Para o \"Modelo 3D + Nuvem\", publique os dois (modelo 3D e nuvem) cobrindo a mesma região.",
                    "GeoMunicípios — " + titulo, Mensagem.Tipo.Aviso, false);
                return null;
            }
            using var f = new RasterCatalogoForm(mods, titulo, subtitulo, "3d", "Usar este modelo");
            if (Application.ShowModalDialog(f) != WinForms.DialogResult.OK) return null;
            var modelo = f.RasterEscolhido;
            if (modelo != null) Ed.WriteMessage($"\nmodelo 3D + nuvem: {modelo.Titulo ?? modelo.Alternate}  (pk {modelo.Pk})");
            return modelo;
        }
        /// <summary>
        /// The cache namespace combines the municipality and the resource pk. With no dataset, pk 0
        /// is used.
        /// </summary>
        private static string CacheNs(DatasetGeoNode ds) => $"{PluginApp.MunicipioAtual}_r{ds?.Pk ?? 0}";

        /// <summary>
        /// Mostra o limite do recurso escolhido, no sistema do projeto, e enquadra a vista nele.
        /// Prefere o <paramref name="extentReal"/> (extensão em metros) à projeção do retângulo
        /// geográfico do recurso.
        /// </summary>
        private Bbox MostrarLimiteRecurso(DatasetGeoNode ds, GeorefTransform georef, Bbox extentReal = null, string rotulo = null)
        {
            // The unit is forced first because the drawing and framing below work in world metres.
            GarantirUnidade(georef);              // a escala e a unidade viram as do projeto (mundo é em metros)
            string nome = rotulo ?? (ds == null ? "do recurso" : $"\"{ds.Titulo ?? ds.Alternate}\"");
            // An extent with zero or negative width or height is ignored. In that case the
            // projected geographic bbox is used instead.
            if (extentReal != null && extentReal.MaxX > extentReal.MinX && extentReal.MaxY > extentReal.MinY)
            {
                // cópia defensiva do extent recebido.
                var mundoReal = new Bbox
                {
                    MinX = extentReal.MinX, MinY = extentReal.MinY,
                    MaxX = extentReal.MaxX, MaxY = extentReal.MaxY
                };
                // A failure to draw the outline does not stop the view from being framed or the
                // message from being shown.
                try { DesenharLimite3d(mundoReal, georef); } catch { }
                EnquadrarMundo(mundoReal, georef);
                Ed.WriteMessage($"\n✔ limite REAL de {nome} ({mundoReal.MaxX - mundoReal.MinX:F0} × {mundoReal.MaxY - mundoReal.MinY:F0} m). " +
                                "Desenhe a área DENTRO desse contorno azul.");
                return mundoReal;
            }
            return MostrarLimiteGeografico(ds?.BboxGeografico, georef, nome);
        }
        /// <summary>Projeta um bbox geográfico (lon/lat) para o sistema do projeto, desenha o contorno, enquadra e informa. Devolve o bbox.</summary>
        private Bbox MostrarLimiteGeografico(Bbox g, GeorefTransform georef, string rotulo)
        {
            GarantirUnidade(georef);              // a escala e a unidade viram as do projeto (mundo é em metros)
            if (g == null) { Ed.WriteMessage("\n(o recurso não publicou extensão — desenhe a área sobre a ortofoto)"); return null; }
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            int acertou = 0;
            // If any corner fails to project, or the projected box has no area, the method returns
            // null and nothing is drawn or framed.
            foreach (var (lon, lat) in new[] { (g.MinX, g.MinY), (g.MaxX, g.MinY), (g.MaxX, g.MaxY), (g.MinX, g.MaxY) })
            {
                if (ProjecaoUtm.TentarProjetar(georef.Epsg, lon, lat, out var e, out var n))
                { acertou++; x0 = Math.Min(x0, e); y0 = Math.Min(y0, n); x1 = Math.Max(x1, e); y1 = Math.Max(y1, n); }
            }
            if (acertou < 4 || x1 <= x0 || y1 <= y0)
            { Ed.WriteMessage("\n(não consegui projetar a extensão do recurso — desenhe a AOI sobre a ortofoto)"); return null; }
            var mundo = new Bbox { MinX = x0, MinY = y0, MaxX = x1, MaxY = y1 };
            try { DesenharLimite3d(mundo, georef); } catch { }
            EnquadrarMundo(mundo, georef);
            Ed.WriteMessage($"\n✔ limite de {rotulo} em destaque ({x1 - x0:F0} × {y1 - y0:F0} m). " +
                            "Desenhe a área DENTRO desse contorno azul.");
            return mundo;
        }
        /// <summary>Limite geográfico de um conjunto de camadas: usa o bbox que cobre todas
        /// e desenha esse contorno.</summary>
        private Bbox MostrarLimiteCamadas(IEnumerable<DatasetGeoNode> camadas, GeorefTransform georef, string rotulo)
        {
            Bbox u = null;
            // Layers with no published bbox are skipped. If none has one, null reaches
            // MostrarLimiteGeografico, which then only prints a message.
            foreach (var c in camadas ?? Enumerable.Empty<DatasetGeoNode>())
            {
                var g = c?.BboxGeografico; if (g == null) continue;
                if (u == null) u = new Bbox { MinX = g.MinX, MinY = g.MinY, MaxX = g.MaxX, MaxY = g.MaxY };
                else
                {
                    u.MinX = Math.Min(u.MinX, g.MinX); u.MinY = Math.Min(u.MinY, g.MinY);
                    u.MaxX = Math.Max(u.MaxX, g.MaxX); u.MaxY = Math.Max(u.MaxY, g.MaxY);
                }
            }
            return MostrarLimiteGeografico(u, georef, rotulo);
        }
        private void MostrarLimiteMundo(Bbox mundo, GeorefTransform georef, string rotulo = "da nuvem")
        {
            GarantirUnidade(georef);
            try { DesenharLimite3d(mundo, georef); } catch { }
            EnquadrarMundo(mundo, georef);
            Ed.WriteMessage($"\n✔ limite REAL {rotulo} ({mundo.MaxX - mundo.MinX:F0} × {mundo.MaxY - mundo.MinY:F0} m). Desenhe a área DENTRO desse contorno azul.");
        }

        /// <summary>Enquadra a vista nos cantos do limite.</summary>
        private void EnquadrarMundo(Bbox mundo, GeorefTransform georef)
        {
            try
            {
                // Two opposite corners are converted and then min/max are taken again. The drawing
                // transform may flip or rotate the axes, so the converted corners are not
                // guaranteed to stay min and max.
                var a = georef.MundoParaDesenho(mundo.MinX, mundo.MinY, 0);
                var b = georef.MundoParaDesenho(mundo.MaxX, mundo.MaxY, 0);
                double x0 = Math.Min(a.ex, b.ex), x1 = Math.Max(a.ex, b.ex);
                double y0 = Math.Min(a.ny, b.ny), y1 = Math.Max(a.ny, b.ny);
                double w = x1 - x0, h = y1 - y0;
                if (w <= 0 || h <= 0) return;
                using var v = VistaHelper.Nova();
                v.CenterPoint = new Point2d((x0 + x1) / 2, (y0 + y1) / 2);
                // For example, a 1000 × 400 area shows a 1150 × 460 window.
                v.Width = w * 1.15; v.Height = h * 1.15;          // 15% de margem para o contorno ficar bem visível
                VistaHelper.Aplicar(Ed, v);
            }
            catch { }
        }

        /// <summary>Desenha o retângulo de limite como uma polilinha fechada numa camada própria.</summary>
        private void DesenharLimite3d(Bbox mundo, GeorefTransform georef)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The layer is ensured before old entities are looked up by its name.
                EntityFactory.GarantirCamada(tr, db, CamadaLimite3d, 45296);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var antigos = new List<ObjectId>();
                // Every model-space entity on the limit layer is erased first, so only one outline
                // exists at a time. This includes outlines drawn by hand on that layer.
                foreach (ObjectId id in ms)
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity en && en.Layer == CamadaLimite3d) antigos.Add(id);
                foreach (var id in antigos) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();

                var c0 = georef.MundoParaDesenho(mundo.MinX, mundo.MinY, 0); // MUNDO -> desenho (ex/ny/nz)
                var c1 = georef.MundoParaDesenho(mundo.MaxX, mundo.MinY, 0);
                var c2 = georef.MundoParaDesenho(mundo.MaxX, mundo.MaxY, 0);
                var c3 = georef.MundoParaDesenho(mundo.MinX, mundo.MaxY, 0);
                // The outline stays flat at drawing Z. Only X and Y from the transform are used.
                var p = new Polyline { Layer = CamadaLimite3d, Closed = true };
                p.AddVertexAt(0, new Point2d(c0.ex, c0.ny), 0, 0, 0);
                p.AddVertexAt(1, new Point2d(c1.ex, c1.ny), 0, 0, 0);
                p.AddVertexAt(2, new Point2d(c2.ex, c2.ny), 0, 0, 0);
                p.AddVertexAt(3, new Point2d(c3.ex, c3.ny), 0, 0, 0);
                ms.AppendEntity(p);
                tr.AddNewlyCreatedDBObject(p, true);
                tr.Commit();
            }
        }
        /// <summary>
        /// Baixa o recurso em 1 ou mais pedaços (a API recusa área acima do limite por recurso).
        /// Começa pelos ladrilhos da área; se o servidor recusa um pedaço, subdivide-o e recoloca os
        /// pedaços na fila. Devolve os arquivos baixados.
        /// </summary>
        private async Task<List<string>> BaixarEmBlocos(string rotulo, Bbox area, double limiteHint,
            System.Func<Bbox, Task<string>> baixarUm)
        {
            var arquivos = new List<string>();
            // Start from the tiles sized by the hint. `total` grows as pieces are split, so the
            // "bloco n/total" progress count stays consistent with the real number of downloads.
            var fila = new Queue<Bbox>(Ladrilhar(area, limiteHint));
            int total = fila.Count, feito = 0;
            if (total > 1) Ed.WriteMessage($"\n  {rotulo}: area dividida em {total} bloco(s) (limite do servidor).");
            while (fila.Count > 0)
            {
                var a = fila.Dequeue();
                // pedaço fino demais: não há nada útil a baixar.
                if (a.MaxX - a.MinX < 0.5 || a.MaxY - a.MinY < 0.5)
                {
                    Ed.WriteMessage($"\n  {rotulo}: bloco desprezado (fino demais: {a.MaxX - a.MinX:F2} x {a.MaxY - a.MinY:F2} m).");
                    feito++;
                    continue;
                }
                try
                {
                    var arq = await baixarUm(a);
                    if (arq != null) arquivos.Add(arq);
                    feito++;
                    if (total > 1) Ed.WriteMessage($"\n  {rotulo}: bloco {feito}/{total} ok.");
                }
                catch (AoiForaDoLimiteException ex)
                {
                    // "degenerado" / "nula": o pedaço não tem área útil — subdividir não adianta; pula.
                    var msgEx = ex.Message ?? "";
                    // The server's messages are matched by text. A refusal containing "degenerado"
                    // or "nula" means the piece has no usable area, so it is skipped rather than
                    // split, since splitting would only make smaller empty pieces.
                    if (msgEx.IndexOf("degenerado", StringComparison.OrdinalIgnoreCase) >= 0
                        || msgEx.IndexOf("nula", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Ed.WriteMessage($"\n  {rotulo}: bloco {a} recusado pelo servidor ({msgEx}) - pulado.");
                        feito++;
                        continue;
                    }

                    // área grande demais pra este recurso: subdivide (empilha os pedaços de novo na fila)
                    double hint = ExtrairLimiteHa(msgEx);
                    var subs = Ladrilhar(a, hint > 0 ? hint * 0.9 : a.AreaHa / 4);
                    // If tiling gives one piece or none, the piece cannot shrink any further. The
                    // original refusal is rethrown and aborts the whole download, including files
                    // already fetched.
                    if (subs.Count <= 1) throw; // já está no menor pedaço e continua acima do limite
                    foreach (var s in subs) fila.Enqueue(s);
                    // The refused piece is replaced by its subpieces, so only the net growth is
                    // added to the total.
                    total += subs.Count - 1;
                    Ed.WriteMessage($"\n  {rotulo}: bloco grande — subdividido em {subs.Count}.");
                }
            }
            return arquivos;
        }
        /// <summary>Devolve o caminho da nuvem a anexar: o próprio LAS original.</summary>
        private static async Task<string> PrepararNuvemAsync(string las)
        {
            // The method has no real asynchronous work. It returns the LAS path unchanged.
            await Task.CompletedTask;

            return las;
        }

        /// <summary>Detecta nuvem RCS (.rcs) ou projeto RCP (.rcp).</summary>
        private static bool EhRcs(string caminho) =>
            caminho != null && (caminho.EndsWith(".rcs", StringComparison.OrdinalIgnoreCase)
                             || caminho.EndsWith(".rcp", StringComparison.OrdinalIgnoreCase));

        /// <summary>Prepara e anexa a nuvem. Devolve SEMPRE false.</summary>
        private static async Task<bool> AnexarNuvemAutoAsync(string las, string munNuvem, Bbox area, bool enquadrar = true)
        {
            var caminho = await PrepararNuvemAsync(las);
            // This return is only reached if PrepararNuvemAsync gives null. Otherwise the method
            // returns false even after attaching.
            if (caminho == null) return false;
            AnexarNuvem(caminho, enquadrar);
            return false;
        }
        /// <summary>
        /// Anexa a nuvem ao desenho enviando o comando de anexo de nuvem de pontos, na camada
        /// "Nuvem de Pontos Georreferenciada", e opcionalmente enquadra a vista.
        /// </summary>
        private static void AnexarNuvem(string caminho, bool enquadrar = true)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Diag.M($"NUVEM attach {caminho} doc={doc.Name}");
            Ed.WriteMessage($"\n  anexando a nuvem ao desenho (o BricsCAD monta o cache em segundo plano na primeira vez)...\n");

            // Cria a pasta do índice de nuvens no cache e aplica a configuração de armazenamento.
            try
            {
                // Folder or storage setup errors are swallowed, so the attach is still attempted.
                Directory.CreateDirectory(Path.Combine(PluginApp.Cache.Raiz, "indice_nuvem"));
                ArmazenamentoBricsCad.AplicarNuvem();
            }
            catch { }

            // Garante a camada da nuvem e a torna corrente antes do anexo.
            try
            {
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForWrite);
                    ObjectId layerId;
                    if (lt.Has("Nuvem de Pontos Georreferenciada")) layerId = lt["Nuvem de Pontos Georreferenciada"];
                    else
                    {
                        var ltr = new LayerTableRecord();
                        ltr.Name = "Nuvem de Pontos Georreferenciada";
                        layerId = lt.Add(ltr);
                        tr.AddNewlyCreatedDBObject(ltr, true);
                    }
                    // The point cloud layer is made current before the command is queued, so the
                    // attached cloud lands on it. The current layer is not restored afterwards.
                    doc.Database.Clayer = layerId;
                    tr.Commit();
                }
            }
            catch { }

            // The path is quoted so that spaces do not end the command-line input. The remaining
            // prompt answers depend on the file type.
            string envio = "._-POINTCLOUDATTACH\n\"" + caminho + "\"\n" + RespostasAnexoNuvem(caminho);
            if (enquadrar) envio += "._ZOOM\n_E\n";
            // The command string runs only after this method returns. Nothing here waits for the
            // attach to finish or checks whether it succeeded.
            doc.SendStringToExecute(envio, true, false, true);
        }

        /// <summary>Baixa a ortofoto da área e a aplica como material na camada da malha.</summary>
        private async Task TexturizarComOrto(Bbox bbox, GeorefTransform georef)
        {
            var orto = EscolherOrtofoto();
            if (orto == null)
            {
                Ed.WriteMessage("\n  (sem camada de ortofoto no catálogo - malha sem textura)");
                return;
            }
            try
            {
                var (largura, altura) = TamanhoTextura(bbox);
                Ed.WriteMessage($"\n  baixando a ortofoto para a textura ({largura}x{altura})...");
                // The image is requested in the project's EPSG with the same bbox the material is
                // mapped to. If the two differed, the texture would be offset.
                string url = PluginApp.Catalogo.UrlWms(orto.Alternate, bbox, georef.Epsg, largura, altura);
                string imagem = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "textura", bbox, ".png");
                await PluginApp.Catalogo.BaixarWmsAsync(url, imagem);
                // Here the vertical orientation is always Normal (true). GMTEXTURA lets the user
                // choose it instead.
                MaterialOrto.Criar("GeoMun_Ortofoto", imagem, bbox, georef, true, false);
                // The material is applied only to entities on the GEOM_MESH layer.
                int aplicados = MaterialOrto.AplicarNaCamada("GEOM_MESH", "GeoMun_Ortofoto");
                Ed.WriteMessage($"\n  ? ortofoto projetada sobre {aplicados} objeto(s)");
            }
            catch (System.Exception ex)
            {
                Ed.WriteMessage("\n  aviso: não consegui aplicar a textura (" + ex.Message + ")");
            }
        }

        /// <summary>Tamanho da imagem de textura: lado maior 2048 px, menor no mínimo 64 px, na proporção da área.</summary>
        private static (int largura, int altura) TamanhoTextura(Bbox bbox)
        {
            // Height over width. The 1e-9 floor avoids dividing by zero when an area has zero
            // width.
            double proporcao = (bbox.MaxY - bbox.MinY) / Math.Max(1e-9, bbox.MaxX - bbox.MinX);
            int largura = 2048;
            // For example, a 1000 × 250 m area gives 2048 × 512. A 10 × 1000 m area gives a height
            // over 2048, so the sides swap to 64 × 2048, because 2048 / 100 is raised to the 64
            // floor.
            int altura = Math.Max(64, (int)(2048 * proporcao));
            if (altura > 2048)
            {
                altura = 2048;
                largura = Math.Max(64, (int)(2048 / proporcao));
            }
            return (largura, altura);
        }

        /// <summary>Primeira camada raster com "orto" no título ou no nome; senão, a primeira raster.</summary>
        private static DatasetGeoNode EscolherOrtofoto()
        {
            // Only non-vector datasets are considered. With the catalogue not loaded or no
            // rasters, the method returns null.
            var rasters = PluginApp.Datasets?.Where(d => !d.EhVetor).ToList();
            if (rasters == null || rasters.Count == 0) return null;
            return rasters.FirstOrDefault(d => (d.Titulo ?? "").IndexOf("orto", StringComparison.OrdinalIgnoreCase) >= 0
                                            || (d.Alternate ?? "").IndexOf("orto", StringComparison.OrdinalIgnoreCase) >= 0)
                   ?? rasters[0];
        }

        /// <summary>Reaplica a textura de ortofoto numa área informada pelo usuário.</summary>
        [CommandMethod("GMTEXTURA")]
        public async void Texturizar()
        {
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            if (!Conferir()) return;
            var georef = LerGeoref();
            Ed.WriteMessage("\nGeoMunicípios · textura - informe a área que a malha ocupa.");
            var orto = EscolherOrtofoto();
            // The raster's limit is shown only as a guide for drawing the area. If no raster
            // exists the prompt still runs, and the command stops later.
            if (orto != null) MostrarLimiteRecurso(orto, georef);
            var aoi = AoiHelper.Pedir(Ed, georef, false);
            if (aoi == null) return;
            var opcoes = new PromptKeywordOptions("\nOrientação vertical [Normal/Invertida]: ", "Normal Invertida");
            opcoes.Keywords.Default = "Normal";
            PromptResult r = Ed.GetKeywords(opcoes);
            if (r.Status != PromptStatus.OK) return;
            // The raster is looked up again after the prompts, and this second lookup's result is
            // the one used for the download.
            var raster = EscolherOrtofoto();
            if (raster == null)
            {
                Ed.WriteMessage("\nSem camada raster no catálogo.\n");
                return;
            }
            try
            {
                var (largura, altura) = TamanhoTextura(aoi.Bbox);
                string url = PluginApp.Catalogo.UrlWms(raster.Alternate, aoi.Bbox, georef.Epsg, largura, altura);
                string imagem = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "textura", aoi.Bbox, ".png");
                await PluginApp.Catalogo.BaixarWmsAsync(url, imagem);
                // Only the "Normal" keyword gives true. Any other answer inverts the vertical
                // orientation.
                MaterialOrto.Criar("GeoMun_Ortofoto", imagem, aoi.Bbox, georef, r.StringResult == "Normal", false);
                int aplicados = MaterialOrto.AplicarNaCamada("GEOM_MESH", "GeoMun_Ortofoto");
                Ed.WriteMessage($"\n? textura reaplicada em {aplicados} objeto(s).\n");
            }
            catch (System.Exception ex)
            {
                Erro(ex);
            }
        }
    }

}
