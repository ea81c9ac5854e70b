/*
 * Implements the ZWCAD commands that edit the current TIN surface, group and cut the georeferenced
 * 3D mesh, and test 3D file import, plus helpers for the point-cloud download and 3D catalog
 * lookups. The surface commands take SuperficieBuilder.Atual, change its points, and redraw it on
 * the GEOM_SUPERFICIE layer. The mesh commands hand the layer "Modelo 3D Georreferenciado" to
 * MalhaEdicao and then reapply the per-colour materials. NuvemColoridaDaMalha asks the server API
 * for a job, waits for it, downloads the LAZ into the cache and attaches it. Ladrilhar and
 * ExtrairLimiteHa split an area into tiles using a hectare limit read from a server message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;
using Application = ZwSoft.ZwCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Loops letting the user pick vertices near clicked points and retype their elevation,
        /// redrawing after each change, until Enter or Esc is given at the point prompt or the
        /// elevation prompt is cancelled.
        /// </summary>
        [CommandMethod("GMSUPCOTA")]
        public void ModificarCotaSup()
        {
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // GarantirSuperficieAtual must succeed before SuperficieBuilder.Atual is read,
                // otherwise there is no surface to edit.
                if (!GarantirSuperficieAtual(doc))
                {
                    Ed.WriteMessage("\n⚠ Não achei superfície. Rode \"Nova Superfície\" primeiro.\n");
                    return;
                }
                var sup = SuperficieBuilder.Atual;
                var modificadas = 0;
                while (true)
                {
                    var opPt = new PromptPointOptions("\nClique perto do vértice (Enter/Esc encerra): ");
                    opPt.AllowNone = true;
                    var resPt = Ed.GetPoint(opPt);
                    if (resPt.Status != PromptStatus.OK) break;
                    // A negative index means no vertex was found, so the loop just asks for
                    // another point instead of ending.
                    var idx = sup.VerticeMaisProximo(resPt.Value.X, resPt.Value.Y);
                    if (idx < 0) continue;
                    var cota = sup.Pontos[idx][2];
                    var opZ = new PromptDoubleOptions(PromptPadrao(string.Format("\nNova cota do vértice <{0:0.###}>: ", cota)));
                    opZ.AllowNegative = true;
                    opZ.AllowZero = true;
                    // The current elevation is the default, so pressing Enter here returns OK with
                    // the unchanged value and still counts as a modification.
                    opZ.DefaultValue = cota;
                    opZ.UseDefaultValue = true;
                    var resZ = Ed.GetDouble(opZ);
                    if (resZ.Status != PromptStatus.OK) break;
                    // Points are stored as [x, y, z] arrays; only index 2 is written, and
                    // RecalcularZ must follow so the surface reflects the new elevation before
                    // redrawing.
                    sup.Pontos[idx][2] = resZ.Value;
                    sup.RecalcularZ();
                    SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                    // Regen failures are ignored so one display error does not stop the editing
                    // loop.
                    try { doc.Editor.Regen(); } catch { }
                    modificadas++;
                }
                // Rendering and the reminder to regenerate contours only happen when at least one
                // elevation was entered.
                if (modificadas > 0)
                {
                    MaterialCores.ForcarRenderizacao();
                    Ed.WriteMessage(string.Format("\n✔ {0} cota(s) modificada(s). Regere as curvas.\n", modificadas));
                }
            }
            catch (Exception ex) { Erro(ex); }
        }

        /// <summary>
        /// Thins the surface by keeping one point per square grid cell and rebuilding the TIN from
        /// the survivors.
        /// </summary>
        [CommandMethod("GMSUPSIMPLIFICAR")]
        public void SimplificarSup()
        {
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                if (!GarantirSuperficieAtual(doc))
                {
                    Ed.WriteMessage("\n⚠ Não achei superfície. Rode \"Nova Superfície\" primeiro.\n");
                    return;
                }
                var sup = SuperficieBuilder.Atual;
                var celula = PedirDouble("\nTamanho da célula de simplificação (m) <2>: ", 2d);
                var antes = sup.Pontos.Count;
                // Uma célula por chave de grade: fica o ponto de menor cota.
                var porCelula = new Dictionary<long, double[]>();
                foreach (var p in sup.Pontos)
                {
                    var cx = (long)Math.Floor(p[0] / celula);
                    var cy = (long)Math.Floor(p[1] / celula);
                    // The two cell indices are combined into one long key; points whose keys match
                    // compete for the same slot.
                    var chave = cx * 73856093L ^ cy * 19349663L;
                    // Within a slot the point with the smaller Z replaces the one stored, so the
                    // result follows the low points of the terrain.
                    if (!porCelula.TryGetValue(chave, out var atual) || p[2] < atual[2])
                        porCelula[chave] = p;
                }
                var pontos = new List<double[]>(porCelula.Values);
                // With fewer than 3 points no triangle can be built, so the command stops and
                // SuperficieBuilder.Atual is left untouched.
                if (pontos.Count < 3)
                {
                    Ed.WriteMessage("\n⚠ Célula grande demais — sobrariam menos de 3 pontos.\n");
                    return;
                }
                // The new TIN replaces the current surface object, so later commands see the
                // simplified points.
                var nova = SuperficieTin.Construir(pontos, 0d);
                SuperficieBuilder.Atual = nova;
                SuperficieBuilder.Redesenhar(doc, "GEOM_SUPERFICIE");
                MaterialCores.ForcarRenderizacao();
                Ed.WriteMessage(string.Format("\n✔ Simplificada: {0} → {1} pontos, {2} triângulos. Regere as curvas.\n",
                    antes, nova.Pontos.Count, nova.Triangulos.Count));
            }
            catch (Exception ex) { Erro(ex); }
        }

        /// <summary>
        /// parte selects the stages: 0 only merges the mesh layers, 1 only groups, and the default
        /// -1 does both; each stage reports its own error and never throws.
        /// </summary>
        private static void FinalizarModelo3D(int parte = -1)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (parte != 1)
            {
                try
                {
                    var reunidos = MalhaCamada.Consolidar("GEOM_MESH", "Modelo 3D Georreferenciado");
                    Ed.WriteMessage("\n  ✔ malha numa camada só: \"Modelo 3D Georreferenciado\"" +
                                    (reunidos > 0 ? string.Format(" ({0} objeto(s) reunidos)", reunidos) : ""));
                }
                catch (Exception ex)
                {
                    Ed.WriteMessage("\n  ⚠ não consegui reunir as camadas da malha: " + ex.Message);
                }
            }
            if (parte == 0) return;
            try
            {
                // Group selection and the forced layer are applied only when grouping produced at
                // least one output mesh.
                var res = MalhaEdicao.Agrupar(doc, "Modelo 3D Georreferenciado");
                if (res.MalhasSaida > 0)
                {
                    LigarSelecaoPorGrupo();
                    Ed.WriteMessage(string.Format("\n  ✔ {0} malha(s) agrupadas automaticamente ({1})", res.MalhasEntrada, res.Mensagem));
                    var ajustadas = MalhaEdicao.ForcarCamadaDoGrupo(doc, "Modelo 3D Georreferenciado");
                    Ed.WriteMessage("\n  ✔ grupo inteiro na camada \"Modelo 3D Georreferenciado\"" +
                                    (ajustadas > 0 ? string.Format(" ({0} malha(s) ajustada(s))", ajustadas) : ""));
                }
            }
            catch (Exception ex)
            {
                Ed.WriteMessage("\n  ⚠ não consegui agrupar as malhas: " + ex.Message);
            }
        }

        // Liga o bit de seleção por grupo em PICKSTYLE, preservando os demais.
        private static void LigarSelecaoPorGrupo()
        {
            try
            {
                short pick = 1;
                try { pick = Convert.ToInt16(Application.GetSystemVariable("PICKSTYLE")); } catch { }
                Application.SetSystemVariable("PICKSTYLE", (short)(pick | 1));
            }
            catch { }
        }

        private static void EntrarNoRealista(bool alternarAntes = false)
        {
            try
            {
                Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(
                    "\u0003\u0003" + (alternarAntes ? "._SHADEMODE\n_2\n" : "") + "._SHADEMODE\n_R\n",
                    true, false, true);
            }
            catch { }
        }

        /// <summary>
        /// Groups the meshes of the georeferenced model layer on demand and turns on group picking
        /// so one click selects the whole group.
        /// </summary>
        [CommandMethod("GM3DAGRUPAR")]
        public void AgruparModelo3D()
        {
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                var res = MalhaEdicao.Agrupar(doc, "Modelo 3D Georreferenciado");
                // Zero output meshes means nothing was grouped, and the message from MalhaEdicao
                // explains why.
                if (res.MalhasSaida == 0)
                {
                    Ed.WriteMessage("\n⚠ " + res.Mensagem + "\n");
                    return;
                }
                LigarSelecaoPorGrupo();
                Ed.WriteMessage(string.Format(
                    "\n✔ Modelo 3D agrupado: {0} malhas num grupo — {1}.\n  Clique numa malha para selecionar o GRUPO todo (seleção por grupo ligada). Para desagrupar temporariamente, tecle Shift+Ctrl+A.\n",
                    res.MalhasEntrada, res.Mensagem));
            }
            catch (Exception ex) { Erro(ex); }
        }

        /// <summary>
        /// Asks for a cutting outline, either a picked polyline or one drawn by clicks, then asks
        /// for a mode and cuts the meshes on the georeferenced model layer with it.
        /// </summary>
        [CommandMethod("GM3DCORTAR")]
        public void CortarModelo3D()
        {
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                var contorno = new List<Point2d>();

                var opOrigem = new PromptKeywordOptions("\nContorno de corte — [Selecionar/Desenhar] <Selecionar>: ");
                opOrigem.Keywords.Add("Selecionar");
                opOrigem.Keywords.Add("Desenhar");
                opOrigem.Keywords.Default = "Selecionar";
                opOrigem.AllowNone = true;
                var resOrigem = Ed.GetKeywords(opOrigem);
                // Enter gives PromptStatus.None, which falls through to the default Selecionar
                // branch; any other non-OK status such as Esc cancels the command.
                if (resOrigem.Status != PromptStatus.OK && resOrigem.Status != PromptStatus.None) return;

                if (resOrigem.Status == PromptStatus.OK && resOrigem.StringResult == "Desenhar")
                {
                    var pts = AoiHelper.PoligonalInterativa(Ed, "\nPrimeiro canto do contorno de corte: ", "canto");
                    if (pts == null) return;
                    foreach (var p in pts) contorno.Add(new Point2d(p.X, p.Y));
                    // A poligonal desenhada fica no desenho, numa camada própria.
                    try
                    {
                        // The document lock is needed because the database is written from a
                        // command that may run outside the document context.
                        using (doc.LockDocument())
                        using (var tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            EntityFactory.GarantirCamada(tr, doc.Database, "Poligonal de Corte - OrtoImagem Georreferenciada", null);
                            var pl = new Polyline { Closed = true };
                            for (var i = 0; i < pts.Count; i++)
                                pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0d, 0d, 0d);
                            var ms = (BlockTableRecord)tr.GetObject(
                                SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                            ms.AppendEntity(pl);
                            tr.AddNewlyCreatedDBObject(pl, true);
                            try { pl.Layer = "Poligonal de Corte - OrtoImagem Georreferenciada"; } catch { }
                            tr.Commit();
                        }
                    }
                    catch { }
                }
                else
                {
                    var opEnt = new PromptEntityOptions("\nSelecione a polilinha FECHADA do contorno de corte: ");
                    opEnt.SetRejectMessage("\nPrecisa ser uma polilinha (desenhe o contorno com POL/PLINE).");
                    // The true argument accepts only the exact Polyline class, so other polyline
                    // kinds are rejected with the message above.
                    opEnt.AddAllowedClass(typeof(Polyline), true);
                    var resEnt = Ed.GetEntity(opEnt);
                    if (resEnt.Status != PromptStatus.OK) return;
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        if (tr.GetObject(resEnt.ObjectId, OpenMode.ForRead) is Polyline pl)
                        {
                            // Only vertex positions are read, so the outline is the
                            // straight-segment polygon through them and arc bulges are not
                            // followed.
                            for (var i = 0; i < pl.NumberOfVertices; i++)
                            {
                                var v = pl.GetPoint2dAt(i);
                                contorno.Add(new Point2d(v.X, v.Y));
                            }
                        }
                        tr.Commit();
                    }
                }

                // This also catches a picked object that was not a Polyline, because contorno then
                // stays empty.
                if (contorno.Count < 3)
                {
                    Ed.WriteMessage("\n⚠ Contorno com menos de 3 vértices.\n");
                    return;
                }

                var opModo = new PromptKeywordOptions("\nModo de corte: ");
                opModo.Keywords.Add("Extrair");
                opModo.Keywords.Add("Dentro");
                opModo.Keywords.Add("Buraco");
                opModo.Keywords.Default = "Extrair";
                opModo.AllowNone = true;
                var resModo = Ed.GetKeywords(opModo);
                if (resModo.Status != PromptStatus.OK && resModo.Status != PromptStatus.None) return;
                // Extrair is the default for both Enter and an unrecognised keyword; only Dentro
                // and Buraco change it.
                var modo = MalhaEdicao.ModoCorte.Extrair;
                if (resModo.Status == PromptStatus.OK)
                {
                    if (resModo.StringResult == "Dentro") modo = MalhaEdicao.ModoCorte.ManterDentro;
                    else if (resModo.StringResult == "Buraco") modo = MalhaEdicao.ModoCorte.Buraco;
                }

                var res = MalhaEdicao.Cortar(doc, "Modelo 3D Georreferenciado", contorno, modo);
                if (res.MalhasEntrada == 0)
                {
                    Ed.WriteMessage("\n⚠ " + res.Mensagem + "\n");
                    return;
                }
                // When the cut touched only photo meshes, materials are not reapplied and
                // rendering is not forced.
                if (!res.SoFoto)
                {
                    try
                    {
                        var (objGeo, coresGeo) = MaterialCores.Aplicar("Modelo 3D Georreferenciado");
                        var (objRec, coresRec) = MaterialCores.Aplicar("Modelo 3D Recorte");
                        Ed.WriteMessage(string.Format("\n  materiais por cor reaplicados: {0} objeto(s), {1} cor(es).",
                            objGeo + objRec, Math.Max(coresGeo, coresRec)));
                    }
                    catch (Exception exM)
                    {
                        Ed.WriteMessage("\n  ⚠ materiais: " + exM.Message);
                    }
                    MaterialCores.ForcarRenderizacao();
                }

                string descricao;
                switch (modo)
                {
                    case MalhaEdicao.ModoCorte.ManterDentro:
                        descricao = string.Format("mantidas {0} faces de dentro", res.FacesDentro);
                        break;
                    case MalhaEdicao.ModoCorte.Extrair:
                        descricao = string.Format("pedaço extraído para a camada \"{0}\" ({1} faces)", "Modelo 3D Recorte", res.FacesDentro);
                        break;
                    // The default branch covers Buraco, the only remaining mode.
                    default:
                        descricao = string.Format("removidas {0} faces (buraco)", res.FacesDentro);
                        break;
                }
                Ed.WriteMessage(string.Format("\n✔ Corte concluído: {0}. Faces dentro/fora: {1}/{2}.\n",
                    descricao, res.FacesDentro, res.FacesFora));
            }
            catch (Exception ex) { Erro(ex); }
        }

        /// <summary>
        /// Checks that AssimpNet can read a 3D file by importing it and printing mesh, vertex, face
        /// and material counts.
        /// </summary>
        [CommandMethod("GMASSIMPTESTE")]
        public void TesteAssimp()
        {
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            var caminho = "C:\\GeoPDG\\Arvore2\\source\\Tree test.fbx";
            // Only when the fixed path is missing does it ask for one; surrounding whitespace and
            // quotes are stripped so a pasted quoted path works.
            if (!File.Exists(caminho))
            {
                var resCaminho = Ed.GetString("\nCaminho do arquivo 3D (glb/obj/fbx): ");
                if (resCaminho.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(resCaminho.StringResult)) return;
                caminho = resCaminho.StringResult.Trim().Trim('"');
                if (!File.Exists(caminho))
                {
                    Ed.WriteMessage("\n⚠ Arquivo não encontrado.");
                    return;
                }
            }
            try
            {
                using (var ctx = new Assimp.AssimpContext())
                {
                    var cena = ctx.ImportFile(caminho,
                        Assimp.PostProcessSteps.Triangulate | Assimp.PostProcessSteps.JoinIdenticalVertices);
                    var vertices = 0;
                    var faces = 0;
                    foreach (var m in cena.Meshes)
                    {
                        vertices += m.VertexCount;
                        faces += m.FaceCount;
                    }
                    Ed.WriteMessage(string.Format("\n✔ AssimpNet leu \"{0}\": {1} malhas, {2} vértices, {3} faces, {4} materiais.\n",
                        Path.GetFileName(caminho), cena.MeshCount, vertices, faces, cena.MaterialCount));
                }
            }
            catch (Exception ex)
            {
                Ed.WriteMessage("\n⚠ AssimpNet falhou: " + ex.Message);
            }
        }

        /// <summary>
        /// Requests a coloured point cloud sampled from the textured mesh within bbox, waits for
        /// the server job, downloads the LAZ into the cache and attaches it to the drawing.
        /// </summary>
        private async Task NuvemColoridaDaMalha(Bbox bbox, GeorefTransform georef)
        {
            var resEsp = Ed.GetDouble("\nEspaçamento entre pontos em metros <0.02>: ");
            // A cancelled prompt or a non-positive value falls back to 0.02 m.
            var espac = resEsp.Status == PromptStatus.OK && resEsp.Value > 0d ? resEsp.Value : 0.02;
            // Example: 1 ha at 0.02 m gives 10000 / 0.0004 = 25 million points, under the 3e7
            // threshold; 2 ha gives 50 million and triggers the confirmation.
            var estimados = bbox.AreaHa * 10000d / (espac * espac);
            if (estimados > 3e7 &&
                System.Windows.Forms.MessageBox.Show(
                    string.Format("Com {0:F3} m nesta área a nuvem teria cerca de ", espac) +
                    string.Format("{0:F0} milhões de pontos.\n\n", estimados / 1e6) +
                    "O servidor vai afrouxar o espaçamento para caber no limite.\n\nContinuar?",
                    "GeoMunicípios - nuvem muito densa",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Exclamation) != System.Windows.Forms.DialogResult.Yes)
                return;

            // The three steps are weighted 75, 15 and 10; Passo(0), Passo(1) and Passo(2) below
            // advance through them in that order.
            ProgressoTarefa tarefa = Tarefa("Nuvem colorida do modelo 3D", "amostrando a malha texturizada no servidor", new (string, int)[]
            {
                ("Servidor: amostrando o modelo", 75),
                ("Baixando a nuvem", 15),
                ("Anexando no desenho", 10)
            });
            try
            {
                Ed.WriteMessage("\nGerando nuvem colorida a partir do modelo 3D " + string.Format("(espaçamento {0:F3} m)...", espac));
                Passo(0, string.Format("espaçamento {0:F3} m", espac));
                Job job = await PluginApp.Api.RecorteMeshAsync(PluginApp.MunicipioAtual, bbox, "laz", "media", false,
                    espac, georef.Epsg, "maximo", null, null, false, false);
                job = await PluginApp.Api.AguardarJobAsync(job.JobId, Progresso("Nuvem do modelo"),
                    CancellationToken.None, 1500, VigiaJobMs);
                // The cache path is keyed by municipality, the "nuvem3d" kind and bbox, and
                // Registrar records the file under the same keys after download.
                var destino = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "nuvem3d", bbox, ".laz");
                Passo(1, null);
                await PluginApp.Api.BaixarAsync(job, destino, CancellationToken.None);
                PluginApp.Cache.Registrar(PluginApp.MunicipioAtual, destino, bbox, null, null);
                // File length in bytes divided by 1,048,576 gives the size in mebibytes.
                var mb = new FileInfo(destino).Length / 1.048576e6;
                Ed.WriteMessage(string.Format("\n? nuvem pronta ({0:F1} MB)", mb));
                Ed.WriteMessage("\n  " + destino);
                Passo(2, null);
                await AnexarNuvemAutoAsync(destino, null, bbox, true);
            }
            catch (AoiForaDoLimiteException exLim)
            {
                // tarefa is dereferenced with ?. throughout, so a null from Tarefa does not break
                // error handling.
                tarefa?.Falhar("Área acima do limite do servidor");
                AoiGrande(exLim);
            }
            catch (Exception ex)
            {
                tarefa?.Falhar(Resumo1(ex.Message));
                Erro(ex);
            }
            finally
            {
                tarefa?.Dispose();
            }
        }

        // Divide a área em ladrilhos de no máximo limiteHa (grade quase quadrada).
        private static List<Bbox> Ladrilhar(Bbox b, double limiteHa)
        {
            var lista = new List<Bbox>();
            // A zero or negative limit, as returned by ExtrairLimiteHa when no limit is found,
            // means no split at all.
            if (limiteHa <= 0d || b.AreaHa <= limiteHa)
            {
                lista.Add(b);
                return lista;
            }
            var total = (int)Math.Ceiling(b.AreaHa / limiteHa);
            var colunas = (int)Math.Ceiling(Math.Sqrt(total));
            // Rounding up both dimensions can give more tiles than total; with total 5 there are 3
            // columns and 2 rows, so 6 tiles each holding a sixth of the area, which stays within
            // the limit.
            var linhas = (int)Math.Ceiling((double)total / colunas);
            var dx = (b.MaxX - b.MinX) / colunas;
            var dy = (b.MaxY - b.MinY) / linhas;
            // Tiles are emitted column by column, with the rows inside each column running from
            // MinY upward.
            for (var c = 0; c < colunas; c++)
                for (var l = 0; l < linhas; l++)
                    lista.Add(new Bbox
                    {
                        MinX = b.MinX + c * dx,
                        MinY = b.MinY + l * dy,
                        MaxX = b.MinX + (c + 1) * dx,
                        MaxY = b.MinY + (l + 1) * dy
                    });
            return lista;
        }

        private static double ExtrairLimiteHa(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return 0d;
            // Matches text such as "limite de 12,5 ha" and captures 12,5; the match is
            // case-sensitive and takes the first occurrence.
            var m = Regex.Match(msg, "limite de\\s*([0-9]+(?:[.,][0-9]+)?)\\s*ha");
            // The comma is swapped for a dot before parsing with the invariant culture, so 12,5
            // becomes 12.5; a failed parse returns 0.
            if (m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Any,
                    CultureInfo.InvariantCulture, out var limite))
                return limite;
            return 0d;
        }

        /// <summary>
        /// Classifies a dataset as a point cloud by the published-cloud flag or by keywords in its
        /// title and alternate name.
        /// </summary>
        private static bool EhNuvemDePontos(DatasetGeoNode d)
        {
            if (d != null && d.EhNuvemPublicada) return true;
            // With a null dataset the text is just a space, so every test fails and the result is
            // false.
            var texto = (d?.Titulo + " " + d?.Alternate).ToLowerInvariant();
            if (texto.Contains("nuvem") || texto.Contains("pontos") || texto.Contains("point") || texto.Contains("cloud") ||
                texto.Contains("copc") || texto.Contains(".laz") || texto.Contains(".las") || texto.Contains("pnts"))
                return true;
            // "np" is tested as a whole token after splitting on separators, so words that merely
            // contain those letters do not match.
            foreach (var token in texto.Split(new[] { ' ', '_', '-', '.', ':', '/', '\\', '(', ')' },
                         StringSplitOptions.RemoveEmptyEntries))
                if (token == "np") return true;
            return false;
        }

        /// <summary>
        /// Returns the 3D tile datasets from the catalog merged with local datasets flagged as 3D
        /// tiles or published clouds, and records any catalog failure in _falhaTiles3d.
        /// </summary>
        private async Task<List<DatasetGeoNode>> BuscarTiles3dAsync()
        {
            var tiles3d = new List<DatasetGeoNode>();
            // The failure field is cleared at the start, so after the call it holds only the
            // exception from this lookup.
            _falhaTiles3d = null;
            try
            {
                if (PluginApp.Catalogo != null)
                    tiles3d = await PluginApp.Catalogo.ListarTiles3dAsync() ?? tiles3d;
            }
            catch (Exception ex)
            {
                _falhaTiles3d = ex;
                Diag.M("BuscarTiles3dAsync: " + ex?.ToString());
                Ed.WriteMessage("\n⚠ não consegui ler os recursos 3D do servidor: " + ex.Message);
            }
            // Local datasets are added only when no entry with the same Pk is already present, so
            // catalog entries take precedence and duplicates are not listed.
            foreach (var d in (PluginApp.Datasets ?? new List<DatasetGeoNode>()).Where(x => x.EhTiles3d || x.EhNuvemPublicada))
                if (!tiles3d.Any(t => t.Pk == d.Pk))
                    tiles3d.Add(d);
            return tiles3d;
        }

        private static string PortalNome()
        {
            // Falls back to a generic portal description when there is no catalog or no base URL.
            return PluginApp.Catalogo?.BaseUrl ?? "o portal conectado";
        }
    }
}
