/*
 * Downloads a support mesh and a dense point cloud for an area, colours the mesh from the cloud,
 * inserts it into the drawing and attaches the cloud; the file also holds rectangle helpers and a
 * command that plants image billboards. The main flow has three ways to get its files. It can crop
 * a larger cached pair that already contains the area. It can crop an overlapping cached pair and
 * download only the strips that are missing. Otherwise it downloads the whole area, fetching mesh
 * and cloud in parallel. Every download is registered in the cache under the dataset namespace and
 * a parameter key, so later runs can reuse it. Insertion runs inside one grouped undo; a flag
 * records whether that group is open so the finally block can close it after a failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD {
    public partial class Comandos {
        /// <summary>
        /// Baixa a malha de apoio e a nuvem densa da área (reaproveitando o cache), insere a malha colorida pela nuvem
        /// e anexa a nuvem de pontos.
        /// </summary>
        internal async Task<bool> Modelo3DNuvemExecutar(DatasetGeoNode ds, GalmeRen.VelbeLia.ZWCAD.Entidades.AoiHelper.Aoi aoi, string munNuvem, GeorefTransform georef) {
            // Every cache lookup, path and registration below uses this namespace, so mesh and
            // cloud files from one dataset are found together.
            string ns3d = CacheNs(ds);
            // Only for EPSG 31982 is the cloud municipality looked up from the area; a null result
            // keeps the munNuvem that was passed in.
            if (georef.Epsg == 31982) {
                string junt3d = await MunicipioNuvemNoLocal(aoi.Bbox, true, true);
                munNuvem = junt3d ?? munNuvem;
            }
            // The timer is reset here so that Cronometro.Resumo at the end covers only this run.
            Cronometro.Zerar();
            const string rotulo = "Modelo 3D + Nuvem";
            string detIni = $"área de {aoi.Bbox.AreaHa:F2} ha  ·  malha de apoio + nuvem densa";
            // The stage weights 2, 58, 22, 14 and 4 add up to 100, and the Etapa(0) to Etapa(4)
            // calls below refer to these stages in this order.
            var pt = ProgressoTarefa.Iniciar(rotulo, detIni, Ed.WriteMessage, ("Preparando a área e o cache", 2), ("Servidor: malha de apoio + nuvem densa (em paralelo)", 58), ("Cor pela nuvem e inserção da malha", 22), ("Anexando a nuvem de pontos", 14), ("Ajustando a vista (Realista)", 4));
            // Interlocked.Increment is used because the mesh and cloud lambdas can run at the same
            // time; each counter numbers the parts in its own progress label.
            int nTrM = 0, nTrN = 0;   // índice dos trechos pedidos em cada frente
            bool undoNpAberto = false;   // o undo em grupo aberto antes das inserções
            try {
                pt.Etapa(0);
                Ed.WriteMessage("\nMalha (superficie, sem cor)...");
                int epsg = georef.Epsg;
                const double gradeMalhaApoio = 1.0;
                // With invariant culture, 1.0 formats as "1", so the key is "det=g1-cinza"; this
                // key tells cached meshes of this grid apart from others.
                string paramMalha = "det=g" + gradeMalhaApoio.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-cinza";
                string paramNuvem = ParamNuvem(munNuvem);
                string tmp = Path.Combine(PluginApp.Cache.Raiz, "_recorte");
                string chave = ChaveAoi(aoi);
                // For each block, a cached file covering it is returned first; otherwise a DXF
                // mesh job is requested and polled every 1500 ms. The result is downloaded into
                // the cache path and registered, so the next lookup finds it.
                Func<Bbox, Task<List<string>>> baixarMalha = (area0) => BaixarEmBlocos("malha", area0, 4.5, async (b) => {
                    string emCache = PluginApp.Cache.BuscarCobertura(ns3d, "mesh", b, paramMalha);
                    if (emCache != null) return emCache;
                    Job job = await PluginApp.Api.RecorteMeshAsync(PluginApp.MunicipioAtual, b, "dxf", "media", false, null, epsg, "padrao", ds.Pk, gradeMalhaApoio, true, false);
                    job = await PluginApp.Api.AguardarJobAsync(job.JobId, Progresso("Malha de apoio · parte " + System.Threading.Interlocked.Increment(ref nTrM)), System.Threading.CancellationToken.None, 1500, VigiaJobMs);
                    string dest = PluginApp.Cache.CaminhoPara(ns3d, "mesh", b, ".dxf");
                    await PluginApp.Api.BaixarAsync(job, dest, System.Threading.CancellationToken.None);
                    PluginApp.Cache.Registrar(ns3d, dest, b, "mesh", paramMalha);
                    return dest;
                });
                // Same pattern as the mesh, but for a LAS cloud keyed by paramNuvem; ComNuvem
                // marks the destination path with the cloud municipality.
                Func<Bbox, Task<List<string>>> baixarNuvem = (area0) => BaixarEmBlocos("nuvem densa", area0, 5.0, async (b) => {
                    string emCache = PluginApp.Cache.BuscarCobertura(ns3d, "nuvem", b, paramNuvem);
                    if (emCache != null) return emCache;
                    Job job = await PluginApp.Api.RecorteNuvemAsync(munNuvem, b, "laz");
                    job = await PluginApp.Api.AguardarJobAsync(job.JobId, Progresso("Nuvem densa · parte " + System.Threading.Interlocked.Increment(ref nTrN)), System.Threading.CancellationToken.None, 1500, VigiaJobMs);
                    string dest = ComNuvem(PluginApp.Cache.CaminhoPara(ns3d, "nuvem", b, ".las"), munNuvem);
                    await BaixarNuvemAsync(job, dest);
                    PluginApp.Cache.Registrar(ns3d, dest, b, "nuvem", paramNuvem);
                    return dest;
                });
                // Reuso de um recorte maior já baixado antes e, na falta de um par exato, do melhor par sobreposto
                // (o que falta é baixado sob demanda).
                var par = PluginApp.Cache.BuscarParContida(ns3d, aoi.Bbox, "mesh", paramMalha, "nuvem", paramNuvem);
                // This starts as all nulls, so the hybrid branch cannot be chosen when the overlap
                // search is skipped because a contained pair was found.
                var sob = ((string)null, (string)null, (Bbox)null);
                List<Bbox> resto = null; double fracDisco = 0;
                if (par.Item1 == null) {
                    sob = PluginApp.Cache.BuscarMelhorParSobreposto(ns3d, aoi.Bbox, "mesh", paramMalha, "nuvem", paramNuvem);
                    if (sob.Item3 != null) {
                        resto = SubtrairRetangulo(aoi.Bbox, sob.Item3);
                        // Example: AOI 100×100 (10000) and overlap 60×100 (6000) give fracDisco
                        // 0.6, with one 40×100 strip left to fetch; Math.Max(1.0, …) avoids
                        // dividing by zero for a degenerate AOI.
                        fracDisco = AreaSobreposta(sob.Item3, aoi.Bbox) / Math.Max(1.0, AreaBbox(aoi.Bbox));
                    }
                }
                List<string> dxfs, lass;
                // Reuse needs both files of the pair. If a crop returns null, the uncropped cached
                // file is used in its place.
                if (par.Item1 != null && par.Item2 != null) {
                    Ed.WriteMessage("\n  [reuso] recorte maior já baixado cobre a área — recortando os arquivos à sua geometria...");
                    string mCrop = await RecortarDxfMeshFora(par.Item1, aoi.VerticesMundo, Path.Combine(tmp, "mesh_" + chave + ".dxf"));
                    string nCrop = await RecortarLasFora(par.Item2, aoi.VerticesMundo, ComNuvem(Path.Combine(tmp, "nuvem_" + chave + ".las"), munNuvem));
                    dxfs = new List<string>() { mCrop ?? par.Item1 };
                    lass = new List<string>() { nCrop ?? par.Item2 };
                    Ed.WriteMessage($"\n  [reuso] malha {new FileInfo(dxfs[0]).Length / 1048576.0:F1} MB, nuvem {new FileInfo(lass[0]).Length / 1048576.0:F1} MB (já recortadas)");
                } else if (sob.Item1 != null && fracDisco >= 0.15 && resto != null && resto.Count <= 6) {
                    Ed.WriteMessage($"\n  [híbrido] reaproveitando {fracDisco * 100:F0}% do disco e baixando {resto.Count} pedaço(s) faltante(s)...");
                    dxfs = new List<string>(); lass = new List<string>();
                    string mCrop = await RecortarDxfMeshFora(sob.Item1, aoi.VerticesMundo, Path.Combine(tmp, "mesh_" + chave + "_loc.dxf"));
                    string nCrop = await RecortarLasFora(sob.Item2, aoi.VerticesMundo, ComNuvem(Path.Combine(tmp, "nuvem_" + chave + "_loc.las"), munNuvem));
                    if (mCrop != null) dxfs.Add(mCrop);
                    if (nCrop != null) lass.Add(nCrop);
                    // ri is shared by the mesh and cloud crops, so each temporary file name stays
                    // unique across all pieces.
                    int ri = 0;
                    foreach (var r in resto) {
                        pt.Etapa(1, "pedindo os pedaços que faltam ao servidor");
                        // The mesh and cloud for one missing piece download in parallel, but the
                        // pieces themselves are handled one after another.
                        var t1 = baixarMalha(r); var t2 = baixarNuvem(r);
                        await Task.WhenAll(t1, t2);
                        foreach (var d in t1.Result) {
                            // Mesh blocks are cropped to the polygon only when the AOI is not a
                            // plain rectangle, while cloud blocks are always cropped; a null crop
                            // drops the block.
                            string m = AoiRetangular(aoi.VerticesMundo, aoi.Bbox) ? d : await RecortarDxfMeshFora(d, aoi.VerticesMundo, Path.Combine(tmp, "mesh_" + chave + $"_r{ri++}.dxf"));
                            if (m != null) dxfs.Add(m);
                        }
                        foreach (var d in t2.Result) {
                            string c = await RecortarLasFora(d, aoi.VerticesMundo, ComNuvem(Path.Combine(tmp, "nuvem_" + chave + $"_r{ri++}.las"), munNuvem));
                            if (c != null) lass.Add(c);
                        }
                    }
                    Ed.WriteMessage($"\n  [híbrido] montado: {dxfs.Count} malha(s) + {lass.Count} nuvem(ns)");
                } else {
                    pt.Etapa(1, "pedindo a malha e a nuvem ao servidor");
                    Ed.WriteMessage("\n  [etapa] baixando malha (cinza) e nuvem em paralelo...");
                    // Fallback: the whole bbox is requested, with mesh and cloud in parallel.
                    Task<List<string>> tMesh = baixarMalha(aoi.Bbox), tNuv = baixarNuvem(aoi.Bbox);
                    await Task.WhenAll(tMesh, tNuv);
                    dxfs = tMesh.Result; lass = tNuv.Result;
                }

                // A cor sai da nuvem (a malha vem sem cor); a grade de cor é montada uma vez só.
                pt.Etapa(2, "montando a cor a partir da nuvem");
                Ed.WriteMessage("\n  [cor] montando a cor a partir da nuvem...");
                // The colour grid is built once from every LAS file on a worker thread and then
                // shared by all mesh pieces.
                var grade = await Task.Run(() => ColoracaoNuvem.MontarGrade(lass, 0.75));
            Ed.WriteMessage($"\n  [etapa] inserindo {dxfs.Count} DXF(s) da malha...");
            // Total mesh size in MB, used only in the messages after insertion.
            double mbDxf = 0; foreach (var d in dxfs) mbDxf += new FileInfo(d).Length / 1048576.0;
            // The pieces are prepared off the editor thread, and their warnings are written
            // afterwards from this thread.
            var pecas = await Task.Run(() => PrepararPecas3d(dxfs, grade, georef, tmp, chave));
            foreach (var p in pecas) foreach (var av in p.Avisos) Ed.WriteMessage(av);
            // Um item de desfazer só para tudo que o plugin acrescenta ao desenho (malha + anexos da nuvem).
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("._UNDO _BE ", true, false, false);
            undoNpAberto = true;
            // On each callback, faseNp 0 inserts a batch and returns null while Lote reports
            // false. Once Lote returns true, the material or grey is applied and
            // FinalizarModelo3D(0) runs. A later call in phase 1 runs FinalizarModelo3D(1) and
            // returns ins.Colorida.
            var ins = new Insercao3d(pecas, georef, pt); int faseNp = 0;
            await NoComando3d(() => {
                if (faseNp == 1) { FinalizarModelo3D(1); return ins.Colorida; }
                if (!ins.Lote()) return null;
                faseNp = 1;
                // A coloured mesh gets the materials taken from its colours; an uncoloured one is
                // gathered into the layer and painted grey 190.
                if (ins.Colorida) {
                    var (nAplic, nCores) = MaterialCores.Aplicar("Modelo 3D Georreferenciado");
                    Ed.WriteMessage($"\n  ✔ malha COLORIDA pela nuvem em \"Modelo 3D Georreferenciado\" ({mbDxf:F0} MB, " +
                        (nCores > 0 ? $"{nCores} cor(es) em {nAplic} objeto(s)" : "cor por vértice") + ").");
                } else {
                    int nMsh = MalhaCamada.Consolidar("GEOM_MESH", "Modelo 3D Georreferenciado");
                    int nCinza = MaterialCores.ForcarCinza("Modelo 3D Georreferenciado", 190);
                    Ed.WriteMessage($"\n  malha cinza reunida em \"Modelo 3D Georreferenciado\" ({mbDxf:F0} MB, {nMsh} objeto(s), cinza em {nCinza})");
                }
                FinalizarModelo3D(0);   // a malha está na planta
                return null;
            }, false);
            pt.Etapa(3, lass.Count + " bloco(s) de nuvem");
            Ed.WriteMessage($"\n  [etapa] anexando {lass.Count} bloco(s) de nuvem (.las)...");
            double mbNuv = 0;
            // Pct uses integer division; with 3 blocks it reports 0, 33 and 66. When
            // AnexarNuvemAutoAsync returns true the loop stops, and the blocks left over are
            // neither attached nor counted in mbNuv.
            for (int i = 0; i < lass.Count; i++) {
                mbNuv += new FileInfo(lass[i]).Length / 1048576.0;
                pt.Pct(100 * i / Math.Max(1, lass.Count));
                pt.Detalhe($"bloco {i + 1} de {lass.Count}  ·  convertendo/anexando");
                if (await AnexarNuvemAutoAsync(lass[i], munNuvem, aoi.Bbox, false)) break;
            }
            // Enquadra a área antes de ajustar a vista.
            var p3 = georef.MundoParaDesenho(aoi.Bbox.MinX, aoi.Bbox.MinY, 0.0);
            var p4 = georef.MundoParaDesenho(aoi.Bbox.MaxX, aoi.Bbox.MaxY, 0.0);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(
                "._ZOOM _W " + PontoCmd(p3.Item1, p3.Item2) + " " + PontoCmd(p4.Item1, p4.Item2) + " ", true, false, false);
            Ed.WriteMessage($"\n  nuvem densa ({mbNuv:F0} MB em {lass.Count} bloco(s))");
            pt.Etapa(4);
            // A failure to set the variable is ignored so that the view change still goes ahead.
            try { Application.SetSystemVariable("VSMATERIALMODE", (short)2); } catch { }   // acende o material já pintado
            EntrarNoRealista(true);
            // Fecha o undo em grupo aberto antes da inserção.
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("._UNDO _E ", true, false, false);
            undoNpAberto = false;
            Ed.WriteMessage(Cronometro.Resumo());
            Ed.WriteMessage("\n  (malha e nuvem baixam em paralelo: a soma das etapas pode passar de 100%)");
            Ed.WriteMessage("\nPronto. Malha para cortar e apoiar, nuvem para ler e desenhar.");
            Ed.WriteMessage("\n  ative o OSNAP de nuvem de pontos para desenhar sobre ela.\n");
            pt.Concluir(); return true;
            } catch (AoiForaDoLimiteException ex) { pt.Falhar("Área acima do limite do servidor"); if (SemJanelas) Diag.M("Modelo3DNuvem ERRO " + ex); else AoiGrande(ex); }
            catch (Exception ex) { pt.Falhar(ex.Message); if (SemJanelas) Diag.M("Modelo3DNuvem ERRO " + ex); else Erro(ex);
                Ed.WriteMessage($"\n  A malha e a nuvem saem do modelo 3D escolhido (pk {ds.Pk}): confira se ele está publicado e visível para você no portal.\n"); }
            finally { pt.Dispose();
                // O _UNDO _BE fica aberto se algo falhar antes do _UNDO _E.
                if (undoNpAberto) Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("._UNDO _E ", true, false, false);
            }
            // Reached only after one of the catch blocks has run.
            return false;
        }

        /// <summary>Primeira linha da mensagem de erro, cortada em 120 caracteres.</summary>
        private static string Resumo1(string msg) {
            // Null or empty gives "(sem detalhe)". Example: a first line of 150 characters is
            // returned as its first 120 characters plus "…".
            if (string.IsNullOrEmpty(msg)) return "(sem detalhe)";
            string t = msg.Split('\n')[0].Trim();
            return t.Length <= 120 ? t : t.Substring(0, 120) + "…";
        }

        /// <summary>Área de um bbox (mundo).</summary>
        private static double AreaBbox(Bbox b) =>
            Math.Max(0.0, b.MaxX - b.MinX) * Math.Max(0.0, b.MaxY - b.MinY);

        /// <summary>Área da sobreposição de dois bbox.</summary>
        private static double AreaSobreposta(Bbox a, Bbox b) {
            // A negative width or height means the boxes do not meet, and boxes that only touch
            // along an edge also give 0.
            double w = Math.Min(a.MaxX, b.MaxX) - Math.Max(a.MinX, b.MinX);
            double h = Math.Min(a.MaxY, b.MaxY) - Math.Max(a.MinY, b.MinY);
            return (w <= 0 || h <= 0) ? 0.0 : w * h;
        }

        /// <summary>
        /// Lê a cobertura de um par já baixado: um retângulo "x;y;X;Y" por linha, em mundo.
        /// </summary>
        private static List<Bbox> LerCobertura(string path) {
            // A missing file or a read error gives an empty or partial list. Lines with fewer than
            // four fields or an unparsable number are skipped, and invariant culture matches what
            // GravarCobertura writes.
            var L = new List<Bbox>();
            try {
                if (!File.Exists(path)) return L;
                var ci = CultureInfo.InvariantCulture;
                foreach (var l in File.ReadAllLines(path)) {
                    var f = l.Split(';');
                    if (f.Length >= 4 && double.TryParse(f[0], NumberStyles.Float, ci, out double a)
                        && double.TryParse(f[1], NumberStyles.Float, ci, out double b)
                        && double.TryParse(f[2], NumberStyles.Float, ci, out double c)
                        && double.TryParse(f[3], NumberStyles.Float, ci, out double d)) L.Add(new Bbox { MinX = a, MinY = b, MaxX = c, MaxY = d });
                }
            } catch { }
            return L;
        }

        /// <summary>
        /// Writes one "MinX;MinY;MaxX;MaxY" line per box in invariant culture, replacing the file,
        /// after creating its folder. Any error is swallowed, so a failed write leaves no trace.
        /// </summary>
        private static void GravarCobertura(string path, List<Bbox> lista) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var ci = CultureInfo.InvariantCulture; var sb = new StringBuilder();
                foreach (var c in lista) sb.AppendLine(string.Format(ci, "{0};{1};{2};{3}", c.MinX, c.MinY, c.MaxX, c.MaxY));
                System.IO.File.WriteAllText(path, sb.ToString());
            } catch { }
        }

        /// <summary>Interseção de dois bbox (null se não se cruzam).</summary>
        private static Bbox InterBbox(Bbox a, Bbox b) {
            double x0 = Math.Max(a.MinX, b.MinX), y0 = Math.Max(a.MinY, b.MinY);
            double x1 = Math.Min(a.MaxX, b.MaxX), y1 = Math.Min(a.MaxY, b.MaxY);
            // Strict comparisons mean that boxes sharing only an edge or a corner give null.
            return (x1 <= x0 || y1 <= y0) ? null : new Bbox { MinX = x0, MinY = y0, MaxX = x1, MaxY = y1 };
        }

        /// <summary>
        /// Retângulos do que sobra de <paramref name="outer"/> quando se tira <paramref name="inner"/>: faixas à esquerda e
        /// à direita na altura inteira, e faixas de baixo/cima na largura da sobreposição.
        /// </summary>
        private static List<Bbox> SubtrairRetangulo(Bbox outer, Bbox inner) {
            var plages = new List<Bbox>();
            // Overlap and strips thinner than 0.5 world units are ignored. Example: outer X 0–100,
            // inner X 30–80, full height gives a left strip 0–30 and a right strip 80–100. The top
            // and bottom strips only span the overlap width, so no two strips overlap. An inner
            // box covering the whole outer box gives an empty list.
            double xi0 = Math.Max(outer.MinX, inner.MinX), yi0 = Math.Max(outer.MinY, inner.MinY);
            double xi1 = Math.Min(outer.MaxX, inner.MaxX), yi1 = Math.Min(outer.MaxY, inner.MaxY);
            if (xi1 - xi0 < 0.5 || yi1 - yi0 < 0.5) {
                plages.Add(outer);                      // sem sobreposição: o retângulo inteiro
                return plages;
            }
            if (xi0 - outer.MinX > 0.5)
                plages.Add(new Bbox { MinX = outer.MinX, MinY = outer.MinY, MaxX = xi0, MaxY = outer.MaxY });
            if (outer.MaxX - xi1 > 0.5)
                plages.Add(new Bbox { MinX = xi1, MinY = outer.MinY, MaxX = outer.MaxX, MaxY = outer.MaxY });
            if (yi0 - outer.MinY > 0.5)
                plages.Add(new Bbox { MinX = xi0, MinY = outer.MinY, MaxX = xi1, MaxY = yi0 });
            if (outer.MaxY - yi1 > 0.5)
                plages.Add(new Bbox { MinX = xi0, MinY = yi1, MaxX = xi1, MaxY = outer.MaxY });
            return plages;
        }

        /// <summary>Chave do recorte: bbox, número de vértices e um hash dos vértices (mesmo bbox com vértices diferentes dá chave diferente).</summary>
        private static string ChaveAoi(GalmeRen.VelbeLia.ZWCAD.Entidades.AoiHelper.Aoi aoi) {
            var b = aoi.Bbox;
            // A rolling ×31 hash over the coordinates rounded to hundredths, so a change of 0.01
            // gives a different key; only the low 32 bits are printed, in hex. The bbox values are
            // truncated to integers by the long cast.
            long h = 17;
            foreach (var p in aoi.VerticesMundo) { h = h * 31 + (long)Math.Round(p.X * 100); h = h * 31 + (long)Math.Round(p.Y * 100); }
            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}_{3}_{4}_{5:X}", (long)b.MinX, (long)b.MinY, (long)b.MaxX, (long)b.MaxY, aoi.VerticesMundo.Count, h & 0xFFFFFFFFL);
        }

        // ============================================================================================
        // Vegetação 3D — comando GMPLANTA: plantas como BILLBOARD.
        // A pasta plantas\ do cache guarda fotos .PNG (fundo transparente); "nome__hAltura.png" define a altura da imagem.
        // ============================================================================================
        private static string PastaPlantas() {
            // The folder is created so the message can point the user to it; a failure to create
            // it is ignored.
            string p = Path.Combine(PluginApp.Cache.Raiz, "plantas");
            try { Directory.CreateDirectory(p); } catch { }
            return p;
        }

        /// <summary>Altura-alvo do billboard pelo sufixo "__h&lt;altura&gt;" no nome do arquivo (fallback <paramref name="padrao"/>).</summary>
        private static double AlturaDoNome(string caminho, double padrao) {
            // The last "__h" counts. Example: "ipe__h8.png" gives "8", which is 8; "ipe__h2,5"
            // gives 2.5 after the comma is replaced. A value that cannot be parsed or is not
            // positive falls back to padrao.
            string nome = Path.GetFileNameWithoutExtension(caminho);
            int i = nome.LastIndexOf("__h", StringComparison.OrdinalIgnoreCase);
            double h;
            if (i >= 0 && double.TryParse(nome[(i + 3)..].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out h) && h > 0)
                return h;
            return padrao;
        }

        /// <summary>
        /// Planta vegetação 3D: billboards de uma foto PNG com fundo transparente, na camada GEOM_VEGETACAO.
        /// Usa a primeira foto da pasta e a altura do sufixo __h&lt;altura&gt; do arquivo; insere clicando, Enter/Esc encerra.
        /// </summary>
        [Teigha.Runtime.CommandMethod("GMPLANTA")]
        public void PlantarVegetacao() {
            // Without a valid licence, the command returns without a message.
            if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
            string p = PastaPlantas();
            // Only PNG files directly in the folder are listed; subfolders are not searched.
            var pngs = Directory.GetFiles(p, "*.png");
            if (pngs.Length == 0) {
                Ed.WriteMessage($"\nGeoMunicípios · vegetação: coloque fotos de plantas (PNG com fundo transparente) em:\n  {p}\n  Nome no padrão  nome__hAltura.png  (ex.: ipe__h8.png).\n");
                return;
            }
            // Which file is first depends on the order GetFiles returns, and that order is not
            // guaranteed to be sorted.
            string foto = pngs[0];                       // primeira foto = padrão
            double altura = AlturaDoNome(foto, 6.0);   // fallback 6 m
            Ed.WriteMessage($"\nVegetação: \"{Path.GetFileName(foto)}\" (~{altura:F1} m). Clique onde plantar; Enter/Esc encerra.");
            Ed.WriteMessage("\n  dica: deixe o OSNAP de nuvem de pontos ligado para a planta pousar no chão.\n");
            int n = 0;
            while (true) {
                PromptPointResult ppr = Ed.GetPoint("\nPonto para plantar (Enter/Esc encerra): ");
                // Enter, Esc or any other status that is not OK ends the loop.
                if (ppr.Status != PromptStatus.OK) break;
                // A failed insertion is reported and the loop goes on; n counts only the
                // successful insertions.
                try { EntityFactory.InserirBillboard(foto, ppr.Value, altura, "GEOM_VEGETACAO"); n++; }
                catch (Exception ex) { Ed.WriteMessage($"\n  ⚠ {ex.Message}"); }
            }
            if (n > 0) {
                Ed.WriteMessage($"\n✔ {n} planta(s) inserida(s) na camada GEOM_VEGETACAO.\n");
                // The realistic shade mode is switched on only when at least one plant was
                // inserted.
                Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
            }
        }
    }
}
