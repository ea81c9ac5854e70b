/*
 * Implements the 3D-model cutting command, a file-import check, the point-cloud listing command,
 * and helpers for choosing 3D resources and published point clouds. CortarModelo3D takes a
 * boundary from the user, either drawn or picked as a polyline, and a cut mode. MalhaEdicao.Cortar
 * does the cut, and material colours are then reapplied. Escolher3d builds on BuscarTiles3dAsync
 * and EhNuvemDePontos. MunicipioNuvemDoRecurso matches a resource to a published cloud folder
 * through the cached NuvensPublicadas list and ChaveNome keys. The _falhaTiles3d and _nuvensPub*
 * fields hold state that these calls share. ExtrairTriangulos turns mesh entities on one layer
 * into plain triangle arrays.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        // ------------------------------------------------------------------
        [Autodesk.AutoCAD.Runtime.CommandMethod("GM3DCORTAR")]
        public void CortarModelo3D()
        {
            // Flow is license check, then boundary source, then boundary points, then cut mode,
            // then the cut, then material reapplication; any exception goes to Erro, and each
            // cancelled prompt simply returns without changing the drawing.
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // Holds the boundary as 2D points only; elevations from a drawn polyline vertex
                // are discarded here.
                var contorno = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point2d>();

                // origem do contorno: selecionar uma polilinha ou desenhar
                var op = new Autodesk.AutoCAD.EditorInput.PromptKeywordOptions(
                    "\nContorno de corte — [Selecionar/Desenhar] <Selecionar>: ");
                op.Keywords.Add("Selecionar"); op.Keywords.Add("Desenhar");
                op.Keywords.Default = "Selecionar"; op.AllowNone = true;
                var rk = Ed.GetKeywords(op);
                // Enter (status None) is accepted and falls through to the default branch, so
                // pressing Enter means "Selecionar".
                if (rk.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK && rk.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.None) return;

                if (rk.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK && rk.StringResult == "Desenhar")
                {
                    // Returns null when the user cancels drawing, which ends the command before
                    // anything is written.
                    var vs = GalmeRen.VelbeLia.ZWCAD.Entidades.AoiHelper.PoligonalInterativa(Ed, "\nPrimeiro canto do contorno de corte: ", "canto");
                    if (vs == null) return;
                    foreach (var v in vs) contorno.Add(new Autodesk.AutoCAD.Geometry.Point2d(v.X, v.Y));
                    // guarda a poligonal desenhada como referência
                    try
                    {
                        // The drawn outline is kept as a closed polyline on its own layer; the
                        // whole block is wrapped in a catch-all, so a failure here never stops the
                        // cut itself.
                        using (doc.LockDocument())
                        using (var tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            GalmeRen.VelbeLia.ZWCAD.Entidades.EntityFactory.GarantirCamada(tr, doc.Database, "Poligonal de Corte - OrtoImagem Georreferenciada");
                            var pl = new Polyline { Closed = true };
                            // Vertices are added in drawing order with zero bulge and width,
                            // giving a straight-segment outline identical to the point list passed
                            // to the cut.
                            for (int i = 0; i < vs.Count; i++) pl.AddVertexAt(i,
                                new Point2d(vs[i].X, vs[i].Y), 0, 0, 0);
                            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                            ms.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
                            // The layer assignment is guarded separately, so if the layer could
                            // not be set the polyline still stays in model space on the current
                            // layer.
                            try { pl.Layer = "Poligonal de Corte - OrtoImagem Georreferenciada"; } catch { }
                            tr.Commit();
                        }
                    }
                    catch { }
                }
                else
                {
                    // AddAllowedClass with exact match true restricts picking to lightweight
                    // Polyline objects; other polyline kinds are rejected with the message above.
                    var ppo = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(
                        "\nSelecione a polilinha FECHADA do contorno de corte: ");
                    ppo.SetRejectMessage("\nPrecisa ser uma polilinha (desenhe o contorno com POL/PLINE).");
                    ppo.AddAllowedClass(typeof(Polyline), true);
                    var per = Ed.GetEntity(ppo);
                    if (per.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // Only vertex positions are read, so bulge arcs become straight chords,
                        // and the Closed flag is not examined.
                        var pl = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Polyline;
                        if (pl != null)
                            for (int i = 0; i < pl.NumberOfVertices; i++)
                            {
                                var p = pl.GetPoint2dAt(i);
                                contorno.Add(new Autodesk.AutoCAD.Geometry.Point2d(p.X, p.Y));
                            }
                        tr.Commit();
                    }
                }
                // A ring needs at least three corners; e.g. a picked two-vertex polyline stops
                // here with a warning.
                if (contorno.Count < 3) { Ed.WriteMessage("\n⚠ Contorno com menos de 3 vértices.\n"); return; }

                // escolha do modo logo de uma vez
                var opM = new Autodesk.AutoCAD.EditorInput.PromptKeywordOptions("\nModo de corte: ");
                opM.Keywords.Add("Extrair"); opM.Keywords.Add("Dentro"); opM.Keywords.Add("Buraco");
                opM.Keywords.Default = "Extrair"; opM.AllowNone = true;
                var rm = Ed.GetKeywords(opM);
                if (rm.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK && rm.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.None) return;
                // Extrair is the default and stays chosen when the user presses Enter (status
                // None).
                var modo = GalmeRen.VelbeLia.ZWCAD.Entidades.MalhaEdicao.ModoCorte.Extrair;
                if (rm.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                {
                    if (rm.StringResult == "Dentro") modo = GalmeRen.VelbeLia.ZWCAD.Entidades.MalhaEdicao.ModoCorte.ManterDentro;
                    else if (rm.StringResult == "Buraco") modo = GalmeRen.VelbeLia.ZWCAD.Entidades.MalhaEdicao.ModoCorte.Buraco;
                }

                // The cut works on the layer "Modelo 3D Georreferenciado"; the result reports how
                // many input meshes were found and the face counts inside and outside.
                var res = GalmeRen.VelbeLia.ZWCAD.Entidades.MalhaEdicao.Cortar(doc, "Modelo 3D Georreferenciado", contorno, modo);
                // Zero input meshes means nothing was cut, so the result message is shown and the
                // material step is skipped.
                if (res.MalhasEntrada == 0) { Ed.WriteMessage("\n⚠ " + res.Mensagem + "\n"); return; }

                // As meshes recortadas/extraídas são novas entidades sem material —
                // reaplica os materiais por cor.
                if (!res.SoFoto)
                {
                    // Both the source layer and the extraction layer are recoloured because either
                    // can hold new meshes depending on the mode.
                    try
                    {
                        var (nObj, nMat) = GalmeRen.VelbeLia.ZWCAD.Entidades.MaterialCores.Aplicar("Modelo 3D Georreferenciado");
                        var (nObj2, nMat2) = GalmeRen.VelbeLia.ZWCAD.Entidades.MaterialCores.Aplicar("Modelo 3D Recorte");
                        // Objects from both layers are summed, but the colour count takes the
                        // larger of the two, since the same colours can appear on both layers.
                        Ed.WriteMessage($"\n  materiais por cor reaplicados: {nObj + nObj2} objeto(s), {Math.Max(nMat, nMat2)} cor(es).");
                    }
                    catch (Exception ex2) { Ed.WriteMessage("\n  ⚠ materiais: " + ex2.Message); }
                    // Runs even when material application threw, so the view refreshes whatever
                    // was applied.
                    GalmeRen.VelbeLia.ZWCAD.Entidades.MaterialCores.ForcarRenderizacao();
                }
                // The wording depends on the mode: FacesDentro means kept faces for Dentro,
                // extracted faces for Extrair, and removed faces for Buraco.
                string feito = modo == GalmeRen.VelbeLia.ZWCAD.Entidades.MalhaEdicao.ModoCorte.ManterDentro
                    ? $"mantidas {res.FacesDentro} faces de dentro"
                    : modo == GalmeRen.VelbeLia.ZWCAD.Entidades.MalhaEdicao.ModoCorte.Extrair
                        ? $"pedaço extraído para a camada \"Modelo 3D Recorte\" ({res.FacesDentro} faces)"
                        : $"removidas {res.FacesDentro} faces (buraco)";
                Ed.WriteMessage($"\n✔ Corte concluído: {feito}. Faces dentro/fora: {res.FacesDentro}/{res.FacesFora}.\n");
            }
            catch (Exception e) { Erro(e); }
        }

        // Diagnóstico: conferir se o AssimpNet abre o formato.
        [Autodesk.AutoCAD.Runtime.CommandMethod("GMASSIMPTESTE")]
        public void TesteAssimp()
        {
            // Diagnostic command: a fixed file path is tried first and the user is asked for a
            // path only when that file is missing.
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            string caminho = @"C:\GeoPDG\Arvore2\source\Tree test.fbx";
            if (!System.IO.File.Exists(caminho))
            {
                var r = Ed.GetString("\nCaminho do arquivo 3D (glb/obj/fbx): ");
                if (r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK || string.IsNullOrWhiteSpace(r.StringResult)) return;
                // Surrounding quotes are stripped so a path pasted with quotes still passes
                // File.Exists.
                caminho = r.StringResult.Trim().Trim('"');
                if (!System.IO.File.Exists(caminho)) { Ed.WriteMessage("\n⚠ Arquivo não encontrado."); return; }
            }
            try
            {
                using (var ctx = new Assimp.AssimpContext())
                {
                    // Triangulate makes FaceCount count triangles, and JoinIdenticalVertices
                    // merges duplicates, so the vertex total reflects shared vertices.
                    var cena = ctx.ImportFile(caminho, Assimp.PostProcessSteps.Triangulate
                        | Assimp.PostProcessSteps.JoinIdenticalVertices);
                    int verts = 0, faces = 0;
                    // Totals are summed across every mesh in the imported scene.
                    foreach (var m in cena.Meshes) { verts += m.VertexCount; faces += m.FaceCount; }
                    Ed.WriteMessage($"\n✔ AssimpNet leu \"{Path.GetFileName(caminho)}\": {cena.MeshCount} malhas, {verts} vértices, {faces} faces, {cena.MaterialCount} materiais.\n");
                }
            }
            catch (Exception ex) { Ed.WriteMessage("\n⚠ AssimpNet falhou: " + ex.Message); }
        }

        // nuvem de pontos colorida a partir da malha texturizada (o modelo completo)
        async System.Threading.Tasks.Task NuvemColoridaDaMalha(GalmeRen.VelbeLia.Core.Models.Bbox bbox,
            GalmeRen.VelbeLia.Core.Georef.GeorefTransform georef)
        {
            var rEsp = Ed.GetDouble("\nEspaçamento entre pontos em metros <0.02>: ");
            // Any non-positive or cancelled input falls back to 0.02 m.
            double esp = rEsp.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK && rEsp.Value > 0 ? rEsp.Value : 0.02;
            // Estimated point count is area in m² divided by the area per point; e.g. 2 ha at 0.02
            // m gives 20000 / 0.0004 = 50,000,000, which passes the 30 million threshold and
            // triggers the confirmation.
            double estimado = bbox.AreaHa * 10000 / (esp * esp);
            if (estimado > 30000000)
            {
                var resp = System.Windows.Forms.MessageBox.Show(
                    $"Com {esp:F3} m nesta área a nuvem teria cerca de {estimado / 1e6:F0} milhões de pontos.\n\n" +
                    "O servidor vai afrouxar o espaçamento para caber no limite.\n\nContinuar?",
                    "GeoMunicípios - nuvem muito densa",
                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning);
                if (resp != System.Windows.Forms.DialogResult.Yes) return;
            }
            // Progress stages are weighted 75/15/10; the Passo(0), Passo(1) and Passo(2) calls
            // below advance through them in that order.
            var nuvemCor = Tarefa("Nuvem colorida do modelo 3D", "amostrando a malha texturizada no servidor",
                new[]
                {
                    ("Servidor: amostrando o modelo",75),("Baixando a nuvem",15),("Anexando no desenho",10)});
            try
            {
                Ed.WriteMessage($"\nGerando nuvem colorida a partir do modelo 3D " +
                    $"(espaçamento {esp:F3} m)...");
                Passo(0, $"espaçamento {esp:F3} m");
                // Requests a LAZ point set sampled from the textured mesh over the bbox, at the
                // chosen spacing and in the drawing's EPSG.
                var job = await PluginApp.Api.RecorteMeshAsync(PluginApp.MunicipioAtual, bbox,
                    "laz", "media", false, esp, georef.Epsg, "maximo");
                // Waits for the server job to finish and reuses the returned job object, which is
                // what BaixarAsync needs for the download.
                job = await PluginApp.Api.AguardarJobAsync(job.JobId,
                    Progresso("Nuvem do modelo"), System.Threading.CancellationToken.None, 1500, VigiaJobMs);
                string destino = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "nuvem3d", bbox, ".laz");
                Passo(1);
                await PluginApp.Api.BaixarAsync(job, destino);
                // The downloaded file is registered in the cache under the same municipality and
                // bbox used to build its path.
                PluginApp.Cache.Registrar(PluginApp.MunicipioAtual, destino, bbox, null, null);
                double mb = new FileInfo(destino).Length / 1_048_576.0;
                Ed.WriteMessage($"\n? nuvem pronta ({mb:F1} MB)");
                Ed.WriteMessage($"\n  {destino}");
                Passo(2);
                // Attaching happens only after download and registration succeed; any failure
                // before this skips the attach.
                await AnexarNuvemAutoAsync(destino, null, bbox, true);
            }
            catch (Core.Api.AoiForaDoLimiteException aoiG)
            {
                // An area-limit rejection gets its own handler (AoiGrande) instead of the generic
                // error path; the progress task is marked failed in both cases and always
                // disposed.
                nuvemCor?.Falhar("Área acima do limite do servidor");
                AoiGrande(aoiG);
            }
            catch (Exception e) { nuvemCor?.Falhar(Resumo1(e.Message)); Erro(e); }
            finally { nuvemCor?.Dispose(); }
        }

        // Divide uma AOI em ladrilhos menores. `limiteHa` é o tamanho máximo que o
        // servidor aceitou.
        static System.Collections.Generic.List<Core.Models.Bbox> Ladrilhar(Core.Models.Bbox b, double limiteHa)
        {
            // A non-positive limit (such as the 0 that ExtrairLimiteHa returns when parsing fails)
            // or an area already within the limit yields the original box as the single tile.
            var saida = new System.Collections.Generic.List<Core.Models.Bbox>();
            if (limiteHa <= 0 || b.AreaHa <= limiteHa) { saida.Add(b); return saida; }  // cabe inteiro

            // Tile count is the smallest n with area/n ≤ limit, laid out on a near-square grid;
            // e.g. 10 ha with a 2 ha limit gives n=5, nx=ceil(√5)=3, ny=ceil(5/3)=2, so 6 tiles.
            int n = (int)Math.Ceiling(b.AreaHa / limiteHa);
            int nx = (int)Math.Ceiling(Math.Sqrt(n));
            int ny = (int)Math.Ceiling((double)n / nx);
            // Tiles are equal slices of the box with nx·ny ≥ n, so each tile's area is at most
            // area/n and therefore within the limit.
            double dx = (b.MaxX - b.MinX) / nx, dy = (b.MaxY - b.MinY) / ny;
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
                saida.Add(new Core.Models.Bbox
                {
                    MinX = b.MinX + i * dx, MinY = b.MinY + j * dy,
                    MaxX = b.MinX + (i + 1) * dx, MaxY = b.MinY + (j + 1) * dy
                });
            return saida;
        }

        // Extrai o tamanho máximo (ha) da mensagem 422 que o servidor mandou.
        static double ExtrairLimiteHa(string msg)
        {
            // Returns 0 when there is no message or no match, which callers read as "limit
            // unknown".
            if (string.IsNullOrEmpty(msg)) return 0;
            // Matches text such as "limite de 12,5 ha" and captures the number, allowing either a
            // comma or a dot as decimal separator.
            var m = System.Text.RegularExpressions.Regex.Match(msg, @"limite de\s*([0-9]+(?:[.,][0-9]+)?)\s*ha");
            // The comma is replaced before parsing with invariant culture, so "12,5" becomes 12.5
            // regardless of the machine's locale.
            return m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
        }

        // ============================================================
        //  NUVENS PONTOS 3D — escolher e recortar
        // ============================================================

        static bool EhNuvemDePontos(Core.Api.DatasetGeoNode d)
        {
            // campo explícito do portal (recurso_3d.eh_nuvem_de_pontos)
            if (d != null && d.EhNuvemPublicada) return true;
            // Title and alternate name are joined and lowercased, so keyword tests are
            // case-insensitive; e.g. "Levantamento NP" matches only through the token check below.
            string r = ((d?.Titulo ?? "") + " " + (d?.Alternate ?? "")).ToLowerInvariant();
            if (r.Contains("nuvem") || r.Contains("pontos") || r.Contains("point") || r.Contains("cloud") ||
                r.Contains("copc") || r.Contains(".laz") || r.Contains(".las") || r.Contains("pnts"))
                return true;
            // sigla "NP" delimitada por separador em qualquer posição
            // ("np_teste.laz" — prefixo —, "teste_np" — sufixo — ou "np" pura)
            foreach (string tok in r.Split(' ', '_', '-', '.', ':', '/', '\\', '(', ')'))
                if (tok == "np") return true;
            return false;
        }

        // catálogo 3D — guarda a falha para diferenciar "lista vazia" de "erro de comunicação"
        async System.Threading.Tasks.Task<System.Collections.Generic.List<Core.Api.DatasetGeoNode>> BuscarTiles3dAsync()
        {
            // The list starts empty so that a catalog failure or null still leaves something to
            // merge the fallback datasets into.
            var tiles3d = new System.Collections.Generic.List<Core.Api.DatasetGeoNode>();
            // Reset on each call so that Escolher3d only sees a failure from this call.
            _falhaTiles3d = null;
            try
            {
                if (PluginApp.Catalogo != null)
                    tiles3d = await PluginApp.Catalogo.ListarTiles3dAsync() ?? tiles3d;
            }
            catch (Exception ex)
            {
                // The exception is kept in _falhaTiles3d; the fallback list below still runs
                // afterwards.
                _falhaTiles3d = ex;
                GalmeRen.VelbeLia.ZWCAD.Entidades.Diag.M("BuscarTiles3dAsync: " + ex);
                Ed.WriteMessage("\n⚠ não consegui ler os recursos 3D do servidor: " + ex.Message);
            }
            // fallback do catálogo geral (mesma lista do RASTERS3D)
            foreach (var d in PluginApp.Datasets ?? new System.Collections.Generic.List<Core.Api.DatasetGeoNode>())
                if ((d.EhTiles3d || d.EhNuvemPublicada) && !tiles3d.Exists(t => t.Pk == d.Pk)) tiles3d.Add(d);
            // Contains catalog entries plus general datasets flagged as 3D tiles or published
            // clouds, with duplicates removed by Pk; the catalog copy wins when both exist.
            return tiles3d;
        }

        static string PortalNome()
        {
            // Used only inside user messages, so a missing catalog yields generic wording instead
            // of a URL.
            return PluginApp.Catalogo?.BaseUrl ?? "o portal conectado";
        }

        // monta a lista de recursos 3D (TIN/mesh) a escolher, com a mesma colcha
        // do catálogo de rasters; returns null se cancelado
        async System.Threading.Tasks.Task<Core.Api.DatasetGeoNode> Escolher3d(string titulo, string subtitulo, bool nuvem = false)
        {
            // The nuvem flag selects point clouds or meshes by comparing it with EhNuvemDePontos,
            // so each resource lands in exactly one of the two lists.
            var tiles3d = await BuscarTiles3dAsync();
            var lista = tiles3d.FindAll(d => EhNuvemDePontos(d) == nuvem);
            // An empty list is reported as an error only when the catalog read actually failed;
            // otherwise the "nothing published" notice is shown.
            if (lista.Count == 0 && _falhaTiles3d != null) { Erro(_falhaTiles3d); return null; }
            if (lista.Count == 0)
            {
                string msgVazio = nuvem
                    ? $"Não há nuvens de pontos publicadas em {PortalNome()}.\n\nPublique uma nuvem (Cesium 3D Tiles) no portal GeoMunicípios para usar este recurso."
                    : $"Não há modelos 3D publicados em {PortalNome()}.";
                Ui.Mensagem.Mostrar(null, msgVazio, "GeoMunicípios — " + titulo,
                    Ui.Mensagem.Tipo.Aviso);
                return null;
            }

            using (var f = new Ui.RasterCatalogoForm(lista, titulo, subtitulo, nuvem ? "nuvem" : "3d",
                nuvem ? "Usar esta nuvem" : "Usar este modelo"))
            {
                // Any result other than OK, such as closing the dialog, returns null just like a
                // cancel.
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f) != System.Windows.Forms.DialogResult.OK) return null;
                var sel = f.RasterEscolhido;
                if (sel != null) Ed.WriteMessage($"\n{(nuvem ? "nuvem de pontos" : "modelo 3D")}: {sel.Titulo ?? sel.Alternate}  (pk {sel.Pk})");
                return sel;
            }
        }

        // lista CACHADA (5 min) — sem cache cada chamada batia no servidor.
        // Cache por API (troca de município).
        async System.Threading.Tasks.Task<System.Collections.Generic.List<Core.Api.NuvemPublicada>> NuvensPublicadas()
        {
            // The cache is tied to the Api instance, so switching municipality (a new Api object)
            // forces a reload even inside the 5-minute window.
            var api = PluginApp.Api;
            if (_nuvensPub != null && ReferenceEquals(_nuvensPubDe, api)
                && (DateTime.UtcNow - _nuvensPubEm).TotalMinutes < 5) return _nuvensPub;
            try
            {
                _nuvensPub = await api.NuvensAsync(PluginApp.MunicipioAtual);
                _nuvensPubDe = api; _nuvensPubEm = System.DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                // A failure clears the cache, so it is not kept and the next call tries the server
                // again.
                _nuvensPub = null;
                Ed.WriteMessage("\n  [nuvem] não consegui listar as nuvens do servidor: " + ex.Message);
            }
            // Callers always get a list, never null; it is empty after a failure.
            return _nuvensPub ?? new System.Collections.Generic.List<Core.Api.NuvemPublicada>();
        }

        // "Serra da Moura" == "serra_da_moura" == "SerradaMoura"
        static string ChaveNome(string x)
        {
            var sb = new System.Text.StringBuilder();
            // FormD decomposition splits accented letters into a base letter plus a combining
            // mark, so "São" is reduced to "sao" by the filter below.
            string n = (x ?? "").Normalize(System.Text.NormalizationForm.FormD);
            foreach (char c in n)
                if (char.IsLetterOrDigit(c) &&
                    System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) !=
                    System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(char.ToLowerInvariant(c));
            // Only lowercase letters and digits remain; e.g. "Serra da Moura", "serra_da_moura"
            // and "SerradaMoura" all give "serradamoura".
            return sb.ToString();
        }

        // Pasta da nuvem deste recurso 3D. A nuvem mora na pasta do recurso (que
        // pode ser a "mãe" no consolidado de município) — casa por nome.
        async System.Threading.Tasks.Task<string> MunicipioNuvemDoRecurso(Core.Api.DatasetGeoNode ds)
        {
            if (ds == null) return null;
            var nuvens = await NuvensPublicadas();
            // Both the title and the alternate name are tried as keys.
            var chaves = new System.Collections.Generic.List<string>(new[] { ChaveNome(ds.Titulo), ChaveNome(ds.Alternate) });
            // Keys shorter than 4 characters are dropped, because the substring matching below
            // would make very short keys match almost any name.
            chaves.RemoveAll(k => k.Length < 4);
            foreach (var n in nuvens)
            {
                // Each published cloud is compared by its municipality folder name and by its file
                // name without extension.
                string km = ChaveNome(n.Municipio),
                       ka = ChaveNome(System.IO.Path.GetFileNameWithoutExtension(n.Arquivo ?? ""));
                foreach (var k in chaves)
                    if ((km.Length >= 4 && (km == k || k.Contains(km) || km.Contains(k)))
                     || (ka.Length >= 4 && (ka == k || k.Contains(ka) || ka.Contains(k))))
                    {
                        Ed.WriteMessage($"\n  [nuvem] recurso \"{ds.Titulo ?? ds.Alternate}\" -> pasta \"{n.Municipio}\"");   // de onde veio a pasta
                        // The first cloud in list order that matches any key wins, whether by
                        // equality or by containment in either direction.
                        return n.Municipio;
                    }
            }
            return null;
        }

        // Maior cobertura vence; empate (±1%) → bbox menor (mais justa).
        static bool Melhor(double frac, Core.Api.NuvemPublicada n, double fracAtual, Core.Api.NuvemPublicada atual)
        {
            // With no current choice, any positive coverage is enough to win.
            if (atual == null) return frac > 0;
            // More than one percentage point of extra coverage wins outright.
            if (frac > fracAtual + 0.01) return true;
            // Within ±0.01 the smaller extent wins; e.g. 0.60 against 0.595 is a tie, so the
            // tighter bbox is chosen.
            return frac >= fracAtual - 0.01 && AreaBbox(n.Extent) < AreaBbox(atual.Extent);
        }

        // ======================================================================
        //  NUVENS NO LOCAL — confira o que o servidor tem publicado e se as
        //  sobreposições com a vista atual dão certo. Sem argumentos; saída no editor.
        // ======================================================================
        [Autodesk.AutoCAD.Runtime.CommandMethod("GMNUVENS")]
        public async void NuvensNoLocal()
        {
            // Runs as async void, so exceptions after the first await are only handled by the
            // try/catch below.
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            if (!Conferir()) return;
            try
            {
                // Clearing the cache forces a fresh server list, skipping the 5-minute reuse in
                // NuvensPublicadas.
                _nuvensPub = null;    // relista na hora
                var nuvens = await NuvensPublicadas();
                var georef = LerGeoref();
                Core.Models.Bbox vista = null;
                try
                {
                    // The view rectangle is built from its centre and size in drawing units; if
                    // reading the view fails, vista stays null and the coverage checks are
                    // skipped.
                    using (var vwT = Ed.GetCurrentView())
                    {
                        double cE = vwT.CenterPoint.X, cN = vwT.CenterPoint.Y;
                        vista = new Core.Models.Bbox
                        {
                            MinX = cE - vwT.Width / 2, MaxX = cE + vwT.Width / 2,
                            MinY = cN - vwT.Height / 2, MaxY = cN + vwT.Height / 2
                        };
                    }
                }
                catch { }

                Ed.WriteMessage($"\n\n=== Nuvens de pontos publicadas no servidor: {nuvens.Count} ===");
                // Coverage is compared only when the drawing's EPSG is 31982 (the projection named
                // in the message), because cloud extents are compared directly with drawing
                // coordinates.
                if (georef == null || georef.Epsg != 31982)
                    Ed.WriteMessage("\n  (desenho sem georreferência SIRGAS 2000 / UTM 22S — não dá para conferir a cobertura da vista)");

                int naVista = 0;
                foreach (var n in nuvens)
                {
                    Ed.WriteMessage($"\n\n  • \"{n.Municipio}\"  —  {n.Arquivo}");
                    // Clouds without an extent are listed but skipped for size and coverage
                    // output.
                    if (n.Extent == null) { Ed.WriteMessage("\n      (sem extensão: cabeçalho não lido)"); continue; }
                    Ed.WriteMessage($"\n      E {n.Extent.MinX:N0} – {n.Extent.MaxX:N0}   N {n.Extent.MinY:N0} – {n.Extent.MaxY:N0}   ({n.Extent.AreaHa:N1} ha)");
                    Ed.WriteMessage($"\n      {n.Pontos:N0} pontos · {n.Tamanho / 1_048_576.0:N0} MB · formato de ponto {n.Formato} · cor RGB: {(n.TemRgb ? "SIM (colore a malha)" : "NÃO (só geometria/intensidade — não colore a malha)")}");
                    if (vista != null && georef != null && georef.Epsg == 31982)
                    {
                        bool sobrepoe = BoxsSobrepoem(vista, n.Extent);
                        // The share shown is overlap area divided by view area; Math.Max guards
                        // against a zero-size view, e.g. overlap 500 m² over a 1000 m² view shows
                        // 50 %.
                        if (sobrepoe) { naVista++; Ed.WriteMessage($"\n      ✔ cobre {AreaSobreposta(vista, n.Extent) / Math.Max(1e-9, AreaBbox(vista)):P0} da vista atual"); }
                        else Ed.WriteMessage("\n      – fora da vista atual");
                    }
                }
                if (vista != null && georef != null && georef.Epsg == 31982)
                    Ed.WriteMessage(naVista == 0
                        ? "\n\n  ⚠ Nenhuma nuvem publicada cobre a vista atual."
                        : $"\n\n  {naVista} nuvem(ns) cobre(m) a vista atual.");

                Ed.WriteMessage("\n  (F2 para ver tudo)\n");
            }
            catch (Exception e) { Ed.WriteMessage("\n  ⚠ [nuvens] " + e.Message); }
        }

        /// <summary>Extrai os triângulos das malhas na camada indicada (PolyFaceMesh, SubDMesh ou Face).
        /// Cada face quadrilateral é expandida em 2 triângulos.</summary>
        private static List<double[][]> ExtrairTriangulos(Autodesk.AutoCAD.ApplicationServices.Document doc, string camada)
        {
            // Triangles are returned as three [x, y, z] arrays each, in world coordinates, with no
            // sharing of vertices between triangles.
            var tris = new List<double[][]>();
            var db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Only entities on the exact layer name are used; the comparison is
                    // case-sensitive.
                    if (ent == null || ent.Layer != camada) continue;

                    // PolyFaceMesh
                    if (ent is PolyFaceMesh pfm)
                    {
                        // A PolyFaceMesh holds vertex records and face records as its
                        // sub-entities; the vertex pass collects positions so face indices can be
                        // looked up by position in this list.
                        var verts = new List<Point3d>();
                        foreach (ObjectId vid in pfm)
                        {
                            var v = tr.GetObject(vid, OpenMode.ForRead) as PolyFaceMeshVertex;
                            if (v != null) verts.Add(v.Position);
                        }
                        // The second pass over the same sub-entities reads only the face records.
                        foreach (ObjectId fid in pfm)
                        {
                            var f = tr.GetObject(fid, OpenMode.ForRead) as FaceRecord;
                            if (f == null) continue;
                            // Face indices are 1-based and negative for invisible edges, so the
                            // absolute value minus one gives a list index; an unused fourth corner
                            // (0) becomes -1.
                            int a = Math.Abs(f.GetVertexAt(0)) - 1;
                            int b = Math.Abs(f.GetVertexAt(1)) - 1;
                            int c = Math.Abs(f.GetVertexAt(2)) - 1;
                            int d = Math.Abs(f.GetVertexAt(3)) - 1;
                            // A face such as (1, 2, -3, 4) gives corner indices 0, 1, 2, 3 and
                            // yields the triangles (0,1,2) and (0,2,3).
                            if (a >= 0 && b >= 0 && c >= 0 && a < verts.Count && b < verts.Count && c < verts.Count)
                                tris.Add(new[] { Pt3(verts[a]), Pt3(verts[b]), Pt3(verts[c]) });
                            // The second triangle is added only for a real fourth corner; d equal
                            // to c means a triangle stored as a degenerate quad.
                            if (d >= 0 && d < verts.Count && d != c)
                                tris.Add(new[] { Pt3(verts[a]), Pt3(verts[c]), Pt3(verts[d]) });
                        }
                        continue;
                    }

                    // SubDMesh — FaceArray: n, índices da face..., n, índices da face...
                    if (ent is SubDMesh sd)
                    {
                        var y = sd.Vertices;
                        var arr = sd.FaceArray;
                        int iF = 0;
                        // FaceArray is a flat run of [count, indices…] groups; e.g. [4,0,1,2,3,
                        // 3,4,5,6] is a quad followed by a triangle.
                        while (iF < arr.Count)
                        {
                            int n = arr[iF++];
                            // Groups with fewer than 3 indices are skipped by jumping over their
                            // entries, which keeps the reader aligned on the next count.
                            if (n < 3) { iF += n; continue; }
                            var idx = new int[n];
                            for (int k = 0; k < n; k++) idx[k] = arr[iF++];
                            // The quad example fans into (0,1,2) and (0,2,3); an n-sided face
                            // yields n−2 triangles.
                            for (int k = 1; k < n - 1; k++)   // fan triangulation (face convexa)
                                tris.Add(new[]
                                {
                                    Pt3(y[idx[0]]), Pt3(y[idx[k]]), Pt3(y[idx[k + 1]])
                                });
                        }
                        continue;
                    }

                    // Face 3D avulsa.
                    if (ent is Face f3)
                    {
                        // A 3D face always has four corners; a triangular face repeats its third
                        // corner as the fourth.
                        var pa = f3.GetVertexAt(0);
                        var pb = f3.GetVertexAt(1);
                        var pc = f3.GetVertexAt(2);
                        var pd = f3.GetVertexAt(3);
                        tris.Add(new[] { Pt3(pa), Pt3(pb), Pt3(pc) });
                        // IsEqualTo uses the default geometric tolerance, so a fourth corner that
                        // nearly coincides with the third is treated as a triangle.
                        if (!pc.IsEqualTo(pd))
                            tris.Add(new[] { Pt3(pa), Pt3(pc), Pt3(pd) });
                    }
                }
                // The transaction only read objects; committing ends it without changing the
                // drawing.
                tr.Commit();
            }
            return tris;
        }

        /// <summary>
        /// Converts a point to the [x, y, z] triple used for each triangle corner.
        /// </summary>
        private static double[] Pt3(Point3d p)
        {
            return new[] { p.X, p.Y, p.Z };
        }
    }
}
