/*
 * Turns a closed outline into a cut of the georeferenced 3D model, generates a colored point cloud
 * from the textured mesh through a server job, and finds and lists the 3D resources and point
 * clouds published on the server. The cut command gets its vertices by drawing or by picking, asks
 * for a mode, and passes both to MalhaEdicao.Cortar before reapplying color materials.
 * BuscarTiles3dAsync records any catalog failure in _falhaTiles3d, and Escolher3d reads that field
 * right after the call, so the two must stay in that order. NuvensPublicadas keeps the server's
 * cloud list in _nuvensPub for five minutes, tied to the Api instance that fetched it.
 * MunicipioNuvemDoRecurso and GMNUVENS both read the clouds through that cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using Core = GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.Core.Net;
using GalmeRen.VelbeLia.Core.Scale;
using GalmeRen.VelbeLia.ZWCAD.Codigos;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Application = Bricscad.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// GM3DCORTAR — recorta o modelo 3D georreferenciado com uma polilinha fechada (selecionada ou desenhada).
        /// Pergunta o modo (Extrair / Dentro / Buraco) e, no fim, relata as faces dentro/fora.
        /// </summary>
        [CommandMethod("GM3DCORTAR")]
        public void CortarModelo3D()
        {
            // Every failure after the license check goes to Erro rather than escaping the command
            // handler.
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;

                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // Both input paths fill this list with 2D vertices only, so any Z on the drawn
                // points is dropped.
                var poligono = new List<Point2d>();

                // ── Contorno de corte: draw one, or pick a closed poly that's already there ──
                var kwCorte = new PromptKeywordOptions("\nContorno de corte — [Selecionar/Desenhar] <Selecionar>: ");
                kwCorte.Keywords.Add("Selecionar");
                kwCorte.Keywords.Add("Desenhar");
                kwCorte.Keywords.Default = "Selecionar";
                // With AllowNone, Enter returns status None. Only OK plus "Desenhar" leads to
                // drawing, so Enter falls through to the selection branch, which matches the
                // default.
                kwCorte.AllowNone = true;
                var rKw = Ed.GetKeywords(kwCorte);
                if (rKw.Status != PromptStatus.OK && rKw.Status != PromptStatus.None) return;

                if (rKw.Status == PromptStatus.OK && rKw.StringResult == "Desenhar")
                {
                    // A null result means the user cancelled the interactive outline, so the
                    // command ends with nothing cut.
                    var pontos = AoiHelper.PoligonalInterativa(Ed, "\nPrimeiro canto do contorno de corte: ", "canto");
                    if (pontos == null) return;
                    foreach (var p in pontos) poligono.Add(new Point2d(p.X, p.Y));

                    // grava a polilinha para documentar
                    try
                    {
                        // Writing the record polyline needs the document lock. The selection
                        // branch below only reads and opens no lock.
                        using (doc.LockDocument())
                        using (var tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            // The layer is ensured in the same transaction before the new polyline
                            // is moved onto it.
                            EntityFactory.GarantirCamada(tr, doc.Database, "Poligonal de Corte - OrtoImagem Georreferenciada");
                            var pl = new Polyline { Closed = true };
                            // Bulge and both widths are 0, so every segment is a straight line of
                            // zero width.
                            for (int i = 0; i < pontos.Count; i++) pl.AddVertexAt(i, new Point2d(pontos[i].X, pontos[i].Y), 0, 0, 0);
                            ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite)).AppendEntity(pl);
                            tr.AddNewlyCreatedDBObject(pl, true);
                            // If the layer assignment throws, the polyline stays on its default
                            // layer and the commit still runs.
                            try { pl.Layer = "Poligonal de Corte - OrtoImagem Georreferenciada"; } catch { }
                            tr.Commit();
                        }
                    }
                    catch { /* decorativo, não falha */ }
                }
                else
                {
                    var peo = new PromptEntityOptions("\nSelecione a polilinha FECHADA do contorno de corte: ");
                    peo.SetRejectMessage("\nPrecisa ser uma polilinha (desenhe o contorno com POL/PLINE).");
                    // The true flag asks for an exact class match, so only Polyline entities can
                    // be picked.
                    peo.AddAllowedClass(typeof(Polyline), true);
                    var peR = Ed.GetEntity(peo);
                    if (peR.Status != PromptStatus.OK) return;

                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // If the cast gives null, no vertices are added and the count check below
                        // ends the command.
                        var pl = tr.GetObject(peR.ObjectId, OpenMode.ForRead) as Polyline;
                        if (pl != null)
                        {
                            for (int i = 0; i < pl.NumberOfVertices; i++)
                            {
                                var p = pl.GetPoint2dAt(i);
                                poligono.Add(new Point2d(p.X, p.Y));
                            }
                        }
                        tr.Commit();
                    }
                }

                // Both branches arrive here. A picked polyline with two vertices, for example,
                // leaves two points and stops with this warning.
                if (poligono.Count < 3)
                {
                    Ed.WriteMessage("\n⚠ Contorno com menos de 3 vértices.\n");
                    return;
                }

                // ── Modo: Extrair (vira pedaço isolado), Manter só o de dentro ou Buraco ──
                var kw = new PromptKeywordOptions("\nModo de corte: ");
                kw.Keywords.Add("Extrair");
                kw.Keywords.Add("Dentro");
                kw.Keywords.Add("Buraco");
                kw.Keywords.Default = "Extrair";
                kw.AllowNone = true;
                var kwR = Ed.GetKeywords(kw);
                if (kwR.Status != PromptStatus.OK && kwR.Status != PromptStatus.None) return;

                // Pressing Enter leaves status None, which keeps the Extrair default.
                MalhaEdicao.ModoCorte modo = MalhaEdicao.ModoCorte.Extrair;
                if (kwR.Status == PromptStatus.OK)
                {
                    if (kwR.StringResult == "Dentro") modo = MalhaEdicao.ModoCorte.ManterDentro;
                    else if (kwR.StringResult == "Buraco") modo = MalhaEdicao.ModoCorte.Buraco;
                }

                // The cut always targets the "Modelo 3D Georreferenciado" layer. When no meshes
                // were found, MalhasEntrada is zero and Mensagem carries the reason shown to the
                // user.
                var r = MalhaEdicao.Cortar(doc, "Modelo 3D Georreferenciado", poligono, modo);
                if (r.MalhasEntrada == 0) { Ed.WriteMessage("\n⚠ " + r.Mensagem + "\n"); return; }

                // Color materials are reapplied only when the result is not photo-only. Extraction
                // places new objects on "Modelo 3D Recorte", so both layers are processed.
                if (!r.SoFoto)
                {
                    // reaplica as cores em modelo (não em foto) para os novos objetos do "Modelo 3D Recorte"
                    try
                    {
                        var ap = MaterialCores.Aplicar("Modelo 3D Georreferenciado");
                        var art = MaterialCores.Aplicar("Modelo 3D Recorte");
                        // Object counts from the two layers are added together, while the color
                        // count shows the larger of the two.
                        Ed.WriteMessage($"\n  materiais por cor reaplicados: {ap.objetos + art.objetos} objeto(s), {Math.Max(ap.cores, art.cores)} cor(es).");
                    }
                    catch (System.Exception exMat) { Ed.WriteMessage("\n  ⚠ materiais: " + exMat.Message); }
                    // Rendering is forced even when Aplicar threw, because the catch above only
                    // reports the error.
                    MaterialCores.ForcarRenderizacao();
                }

                // Every mode reports FacesDentro. In Buraco mode those inside faces are the ones
                // removed.
                string resumo;
                if (modo == MalhaEdicao.ModoCorte.ManterDentro)
                    resumo = string.Format("mantidas {0} faces de dentro", r.FacesDentro);
                else if (modo == MalhaEdicao.ModoCorte.Extrair)
                    resumo = string.Format("pedaço extraído para a camada \"{0}\" ({1} faces)", "Modelo 3D Recorte", r.FacesDentro);
                else
                    resumo = string.Format("removidas {0} faces (buraco)", r.FacesDentro);

                // For example, Dentro with 120 inside and 80 outside faces prints "mantidas 120
                // faces de dentro. Faces dentro/fora: 120/80".
                Ed.WriteMessage(string.Format("\n✔ Corte concluído: {0}. Faces dentro/fora: {1}/{2}.\n",
                    resumo, r.FacesDentro, r.FacesFora));
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>QAssimp — lê o OBJ/FBX de teste e relata malhas/vértices/faces (valida o AssimpNet)</summary>
        [CommandMethod("GMASSIMPTESTE")]
        public void TesteAssimp()
        {
            if (!Licenciamento.LicencaGuarda.Ok()) return;

            // The fixed file is tried first. The user is prompted for a path only when it does not
            // exist.
            string caminho = @"C:\GeoPDG\Arvore2\source\Tree test.fbx";
            if (!File.Exists(caminho))
            {
                var r = Ed.GetString("\nCaminho do arquivo 3D (glb/obj/fbx): ");
                if (r.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(r.StringResult)) return;
                // Surrounding quotes are stripped so a path pasted with quotes still resolves.
                caminho = r.StringResult.Trim().Trim('"');
                if (!File.Exists(caminho)) { Ed.WriteMessage("\n⚠ Arquivo não encontrado."); return; }
            }

            try
            {
                using (var ctx = new Assimp.AssimpContext())
                {
                    // Triangulate makes FaceCount count triangles, and JoinIdenticalVertices
                    // merges repeated vertices before VertexCount is read.
                    var scene = ctx.ImportFile(caminho,
                        Assimp.PostProcessSteps.Triangulate | Assimp.PostProcessSteps.JoinIdenticalVertices);

                    int verts = 0, faces = 0;
                    // Vertex and face totals are summed over every mesh in the scene.
                    foreach (var m in scene.Meshes) { verts += m.VertexCount; faces += m.FaceCount; }

                    Ed.WriteMessage(string.Format(
                        "\n✔ AssimpNet leu \"{0}\": {1} malhas, {2} vértices, {3} faces, {4} materiais.\n",
                        Path.GetFileName(caminho), scene.MeshCount, verts, faces, scene.MaterialCount));
                }
            }
            catch (System.Exception ex)
            {
                // Import errors are only printed here and are not passed to Erro.
                Ed.WriteMessage("\n⚠ AssimpNet falhou: " + ex.Message);
            }
        }

        /// <summary>Gera uma nuvem de pontos com COR a partir da malha 3D texturizada</summary>
        private async Task NuvemColoridaDaMalha(Bbox bbox, GeorefTransform georef)
        {
            // A cancelled prompt or a value of zero or less falls back to 0.02 m.
            var rE = Ed.GetDouble("\nEspaçamento entre pontos em metros <0.02>: ");
            double espac = (rE.Status == PromptStatus.OK && rE.Value > 0) ? rE.Value : 0.02;

            // Estimate is area divided by spacing squared. For 3 ha, 30000 m² / 0.0004 =
            // 75,000,000 points, which is over the 30 million threshold, so the confirmation
            // appears.
            double areaM2 = bbox.AreaHa * 10000.0;
            double pontosPrev = areaM2 / (espac * espac);
            if (pontosPrev > 30000000)
            {
                var resposta = MessageBox.Show($"Com {espac:F3} m nesta área a nuvem teria cerca de {pontosPrev / 1e6:F0} milhões de pontos.\n\n"
                    + "O servidor vai afrouxar o espaçamento para caber no limite.\n\nContinuar?",
                    "GeoMunicípios - nuvem muito densa", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (resposta != DialogResult.Yes) return;
            }

            // Step weights 75/15/10 add to 100 and map to the Passo(0), Passo(1) and Passo(2)
            // calls below.
            var esc1 = Tarefa("Nuvem colorida do modelo 3D", "amostrando a malha texturizada no servidor",
                ("Servidor: amostrando o modelo", 75), ("Baixando a nuvem", 15), ("Anexando no desenho", 10));
            try
            {
                Ed.WriteMessage("\nGerando nuvem colorida a partir do modelo 3D "
                    + $"(espaçamento {espac:F3} m)...");
                Passo(0, $"espaçamento {espac:F3} m");

                // Asks the server for a LAZ cloud over the bbox, not clipped, with the chosen
                // spacing and the drawing's EPSG as the input system.
                var job = await PluginApp.Api.RecorteMeshAsync(
                    PluginApp.MunicipioAtual, bbox,
                    formatoSaida: "laz",
                    preset: "media",
                    recortar: false,
                    espacamento: espac,
                    epsgEntrada: georef.Epsg,
                    amostragem: "maximo");
                // Waits for the job to finish and reports progress, polling with a 1500 interval
                // and no cancellation token.
                job = await PluginApp.Api.AguardarJobAsync(job.JobId, Progresso("Nuvem do modelo"), default, 1500, VigiaJobMs);

                // The cache path is keyed by municipality, the "nuvem3d" kind and the bbox. The
                // file is registered only after the download completes.
                string destino = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "nuvem3d", bbox, ".laz");
                Passo(1); // baixando a nuvem
                await PluginApp.Api.BaixarAsync(job, destino);
                PluginApp.Cache.Registrar(PluginApp.MunicipioAtual, destino, bbox);

                // Bytes divided by 1048576 gives MB for the message.
                double mb = new FileInfo(destino).Length / 1048576.0;
                Ed.WriteMessage($"\n? nuvem pronta ({mb:F1} MB)");
                Ed.WriteMessage("\n  " + destino);
                Passo(2); // anexando no desenho
                // Attaches the downloaded file silently, passing the same bbox.
                await AnexarNuvemAutoAsync(destino, null, bbox, silencioso: true);
            }
            catch (AoiForaDoLimiteException aoi)
            {
                // An area-limit rejection marks the task as failed and hands the details to
                // AoiGrande instead of Erro.
                esc1?.Falhar("Área acima do limite do servidor");
                AoiGrande(aoi);
                return;
            }
            catch (System.Exception ex)
            {
                // Any other failure gets a shortened message on the task and the full error
                // through Erro.
                esc1?.Falhar(Resumo1(ex.Message));
                Erro(ex);
            }
            finally { esc1?.Dispose(); }
        }

        /// <summary>
        /// Splits a bbox into an equal grid whose cells are each at most limiteHa. A limit of zero
        /// or less, or an area already within it, returns the box unchanged.
        /// </summary>
        private static List<Bbox> Ladrilhar(Bbox b, double limiteHa)
        {
            var fatias = new List<Bbox>();
            if (limiteHa <= 0 || b.AreaHa <= limiteHa) { fatias.Add(b); return fatias; }
            // Example: 25 ha with a 10 ha limit gives n = 3, cols = 2 and linhas = 2, so four
            // cells of 6.25 ha. cols × linhas is always at least n, so no cell exceeds the limit.
            int n = (int)Math.Ceiling(b.AreaHa / limiteHa);
            int cols = (int)Math.Ceiling(Math.Sqrt(n));
            int linhas = (int)Math.Ceiling((double)n / cols);
            double w = (b.MaxX - b.MinX) / cols, h = (b.MaxY - b.MinY) / linhas;
            for (int cx = 0; cx < cols; cx++)
                for (int cy = 0; cy < linhas; cy++)
                    fatias.Add(new Bbox {
                        MinX = b.MinX + cx * w, MinY = b.MinY + cy * h,
                        MaxX = b.MinX + (cx + 1) * w, MaxY = b.MinY + (cy + 1) * h });
            return fatias;
        }

        /// <summary>
        /// Reads the number between "limite de" and "ha" in a server message. Comma or dot decimals
        /// both work, so "limite de 12,5 ha" gives 12.5. A case-sensitive miss returns 0, which
        /// makes Ladrilhar keep the box whole.
        /// </summary>
        private static double ExtrairLimiteHa(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return 0;
            var m = System.Text.RegularExpressions.Regex.Match(msg, @"limite de\s*([0-9]+(?:[.,][0-9]+)?)\s*ha");
            double v;
            return m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// The EhNuvemPublicada flag decides first. Otherwise the lowercased title and alternate
        /// name are searched for point-cloud words. A null node leaves a blank string and returns
        /// false.
        /// </summary>
        private static bool EhNuvemDePontos(DatasetGeoNode d)
        {
            // O campo do portal é a fonte primária; as heurísticas de nome ficam de rede de segurança.
            if (d != null && d.EhNuvemPublicada) return true;
            string blob = ((d?.Titulo) + " " + (d?.Alternate)).ToLowerInvariant();
            if (blob.Contains("nuvem") || blob.Contains("pontos") || blob.Contains("point") ||
                blob.Contains("cloud") || blob.Contains("copc") || blob.Contains(".laz") || blob.Contains(".las") ||
                blob.Contains("pnts")) /* 3D Tiles de pontos */ return true;
            // "np" is checked only as a whole token, so "lote_np" matches but a word merely
            // containing "np" does not.
            foreach (var w in blob.Split(new[] { ' ', '_', '-', '.', ':', '/', '\\', '(', ')' }, StringSplitOptions.RemoveEmptyEntries))
                if (w == "np") return true;
            return false;
        }

        /// <summary>
        /// Resets _falhaTiles3d on every call so Escolher3d only sees an error from this fetch.
        /// </summary>
        private async Task<List<DatasetGeoNode>> BuscarTiles3dAsync()
        {
            var tiles3d = new List<DatasetGeoNode>();
            _falhaTiles3d = null;
            try
            {
                // A null catalog result keeps the empty list instead of replacing it with null.
                if (PluginApp.Catalogo != null) tiles3d = await PluginApp.Catalogo.ListarTiles3dAsync() ?? tiles3d;
            }
            catch (System.Exception ex)
            {
                _falhaTiles3d = ex;
                Entidades.Diag.M("BuscarTiles3dAsync: " + ex);
                Ed.WriteMessage("\n⚠ não consegui ler os recursos 3D do servidor: " + ex.Message);
            }
            // Local datasets flagged as 3D Tiles or published clouds are merged in. A Pk already
            // in the list is skipped, so catalog entries win over duplicates.
            foreach (var d in (PluginApp.Datasets ?? new List<DatasetGeoNode>()).Where(d => d.EhTiles3d || d.EhNuvemPublicada))
                if (!tiles3d.Any(t => t.Pk == d.Pk)) tiles3d.Add(d);
            return tiles3d;
        }

        /// <summary>Nome do serviço para a mensagem (o portal conectado).</summary>
        private static string PortalNome()
        {
            // Falls back to generic text when no catalog is connected.
            return PluginApp.Catalogo?.BaseUrl ?? "o portal conectado";
        }

        /// <summary>
        /// nuvem picks one side of the classification. True keeps only point clouds, false keeps
        /// only the other 3D resources.
        /// </summary>
        private async Task<DatasetGeoNode> Escolher3d(string titulo, string subtitulo, bool nuvem = false)
        {
            var tiles3d = (await BuscarTiles3dAsync()).Where(d => EhNuvemDePontos(d) == nuvem).ToList();
            // An empty list caused by a failed fetch is reported as that error rather than as
            // "nothing published".
            if (tiles3d.Count == 0 && _falhaTiles3d != null) { Erro(_falhaTiles3d); return null; }

            if (tiles3d.Count == 0)
            {
                string msg = nuvem
                    ? "Não há nuvens de pontos publicadas em " + PortalNome()
                      + ".\n\nPublique uma nuvem (Cesium 3D Tiles) no portal GeoMunicípios para usar este recurso."
                    : "Não há modelos 3D publicados em " + PortalNome() + ".";
                Ui.Mensagem.Mostrar(null, msg,
                    "GeoMunicípios — " + titulo, Ui.Mensagem.Tipo.Aviso, falha: false);
                return null;
            }
            using (var form = new RasterCatalogoForm(tiles3d, titulo, subtitulo,
                       modo: nuvem ? "nuvem" : "3d",
                       textoUsar: nuvem ? "Usar esta nuvem" : "Usar este modelo"))
            {
                // Cancelling the dialog returns null, just like the empty cases above.
                if (Application.ShowModalDialog(form) != DialogResult.OK) return null;
                var ds = form.RasterEscolhido;
                if (ds != null) Ed.WriteMessage($"\n{(nuvem ? "nuvem de pontos" : "modelo 3D")}: {ds.Titulo ?? ds.Alternate}  (pk {ds.Pk})");
                return ds;
            }
        }

        // ------------------------------------------------------------------
        // GMNUVENS / nuvens de pontos publicadas no servidor
        // ------------------------------------------------------------------
        private async Task<List<NuvemPublicada>> NuvensPublicadas()
        {
            // The cache is reused only if it is non-null, came from this same Api instance, and is
            // under five minutes old. A replaced Api forces a new request.
            var api = PluginApp.Api;
            if (_nuvensPub != null && ReferenceEquals(_nuvensPubDe, api)
                && (DateTime.UtcNow - _nuvensPubEm).TotalMinutes < 5)
                return _nuvensPub;
            try
            {
                _nuvensPub = await api.NuvensAsync(PluginApp.MunicipioAtual);
                _nuvensPubDe = api;
                _nuvensPubEm = DateTime.UtcNow;
            }
            catch (System.Exception ex) { _nuvensPub = null; Ed.WriteMessage("\n  [nuvem] não consegui listar as nuvens do servidor: " + ex.Message); }
            return _nuvensPub ?? new List<NuvemPublicada>();
        }

        /// <summary>Minúsculas, sem acento e só letras/dígitos — para comparar nomes de município.</summary>
        private static string ChaveNome(string x)
        {
            // FormD splits accented letters into a base letter plus a combining mark, and only
            // letters and digits are kept. "São José" becomes "saojose", and null becomes "".
            var sb = new StringBuilder();
            foreach (char c in (x ?? "").Normalize(NormalizationForm.FormD))
                if (char.IsLetterOrDigit(c) && char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        /// <summary>O município da NUVEM correspondente ao recurso escolhido (pelo nome dele).</summary>
        private async Task<string> MunicipioNuvemDoRecurso(DatasetGeoNode ds)
        {
            // Keys shorter than 4 characters are dropped so short names cannot match by loose
            // containment.
            if (ds == null) return null;
            var nuvens = await NuvensPublicadas();
            var chaves = new[] { ChaveNome(ds.Titulo), ChaveNome(ds.Alternate) }.Where(k => k.Length >= 4).ToList();
            // Matches on the cloud's municipality or its file name without extension, by equality
            // or containment in either direction. The first match in server order is returned.
            foreach (var n in nuvens)
            {
                var mc = ChaveNome(n.Municipio);
                var ac = ChaveNome(Path.GetFileNameWithoutExtension(n.Arquivo ?? ""));
                foreach (var k in chaves)
                    if ((mc.Length >= 4 && (mc == k || k.Contains(mc) || mc.Contains(k))) ||
                        (ac.Length >= 4 && (ac == k || k.Contains(ac) || ac.Contains(k))))
                    {
                        Ed.WriteMessage($"\n  [nuvem] recurso \"{ds.Titulo ?? ds.Alternate}\" -> pasta \"{n.Municipio}\"");
                        return n.Municipio;
                    }
            }
            return null;
        }

        /// <summary>
        /// Returns true when the candidate should replace the current one. Example: 0.52 beats
        /// 0.50. 0.50 against 0.495 is a tie within 0.01, so the smaller extent wins.
        /// </summary>
        private static bool Melhor(double frac, NuvemPublicada n, double fracAtual, NuvemPublicada atual)
        {
            if (atual == null) return frac > 0; // sem candidato ainda, aceita qualquer sobreposição
            // cobre mais da área; o empate vai para a área FOCADA (extent menor)
            if (frac > fracAtual + 0.01) return true;
            if (frac >= fracAtual - 0.01) return AreaBbox(n.Extent) < AreaBbox(atual.Extent);
            return false;
        }

        [CommandMethod("GMNUVENS")]
        public async void NuvensNoLocal()
        {
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            // Runs only when the license check and Conferir both pass. The method is async void,
            // so every error is caught inside.
            if (!Conferir()) return;
            try
            {
                _nuvensPub = null; // força reconsulta
                var nuvens = await NuvensPublicadas();
                var georef = LerGeoref();
                Bbox area = null;
                try
                {
                    // The view rectangle comes from the center and width/height. If that fails,
                    // area stays null and coverage is not checked.
                    using (var vw = Ed.GetCurrentView())
                    {
                        double cx = vw.CenterPoint.X, cy = vw.CenterPoint.Y;
                        area = new Bbox { MinX = cx - vw.Width / 2, MaxX = cx + vw.Width / 2,
                                          MinY = cy - vw.Height / 2, MaxY = cy + vw.Height / 2 };
                    }
                }
                catch { }

                Ed.WriteMessage($"\n\n=== Nuvens de pontos publicadas no servidor: {nuvens.Count} ===");
                // The view box is compared with cloud extents only when the drawing's EPSG is
                // 31982.
                if (georef == null || georef.Epsg != 31982)
                    Ed.WriteMessage("\n  (desenho sem georreferência SIRGAS 2000 / UTM 22S — não dá para conferir a cobertura da vista)");
                int cobrem = 0;
                foreach (var n in nuvens)
                {
                    Ed.WriteMessage($"\n\n  • \"{n.Municipio}\"  —  {n.Arquivo}");
                    // A cloud without an extent is listed but skipped before any coverage test.
                    if (n.Extent == null) { Ed.WriteMessage("\n      (sem extensão: cabeçalho não lido)"); continue; }
                    Ed.WriteMessage($"\n      E {n.Extent.MinX:N0} – {n.Extent.MaxX:N0}   N {n.Extent.MinY:N0} – {n.Extent.MaxY:N0}   ({n.Extent.AreaHa:N1} ha)");
                    Ed.WriteMessage($"\n      {n.Pontos:N0} pontos · {n.Tamanho/1048576.0:N0} MB · formato de ponto {n.Formato} · cor RGB: {(n.TemRgb ? "SIM (colore a malha)" : "NÃO (só geometria/intensidade — não colore a malha)")}");
                    if (area != null && georef != null && georef.Epsg == 31982)
                    {
                        bool sob = BoxsSobrepoem(area, n.Extent);
                        if (sob)
                        {
                            cobrem++;
                            // The covered fraction is measured against the view area, and Max
                            // keeps a zero-area view from dividing by zero. For example, a 25 ha
                            // overlap of a 100 ha view prints 25%.
                            double frac = AreaSobreposta(area, n.Extent) / Math.Max(1e-9, AreaBbox(area));
                            Ed.WriteMessage($"\n      ✔ cobre {frac:P0} da vista atual");
                        }
                        else Ed.WriteMessage("\n      – fora da vista atual");
                    }
                }
                // The summary line uses the same georeference condition as the per-cloud test, so
                // cobrem is only reported when it was actually counted.
                if (area != null && georef != null && georef.Epsg == 31982)
                    Ed.WriteMessage(cobrem == 0
                        ? "\n\n  ⚠ Nenhuma nuvem publicada cobre a vista atual."
                        : $"\n\n  {cobrem} nuvem(ns) cobre(m) a vista atual.");
                Ed.WriteMessage("\n  (F2 para ver tudo)\n");
            }
            catch (System.Exception ex) { Ed.WriteMessage("\n  ⚠ [nuvens] " + ex.Message); }
        }
    }
}
