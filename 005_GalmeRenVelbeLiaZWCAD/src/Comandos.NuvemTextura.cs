/*
 * Holds the ZWCAD commands for orthophoto textures and for point clouds. GMTEXTURA sizes a WMS
 * orthophoto request with TamanhoTextura, downloads it, builds a material and applies it to the
 * GEOM_MESH layer. GMNUVEM lets the user choose a server cloud, resolves its server folder and
 * shows the cloud limit, then runs the class dialog. That dialog either just switches class
 * visibility or stores the choice per document in _nuvemPorDesenho and queues GMNUVEMANEXAR or
 * GMNUVEMCLASSIFICAR. GMNUVEMANEXAR reads that stored state, asks for the area and hands it to
 * AnexarDensa. BaixarEmBlocos tiles a large area and re-splits tiles when the server rejects them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.IO;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.Core.Wizard;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Runtime;
using CoreColors = GalmeRen.VelbeLia.Core.Colors;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        // =====================================================================
        //  Download em blocos
        // =====================================================================

        /// <summary>Baixa a área em blocos; se a área desenhada for maior que o limite, divide sozinho.</summary>
        private async Task<List<string>> BaixarEmBlocos(string rotulo, Bbox area, double limiteHint,
                                                        Func<Bbox,Task<string>> baixarUm)
        {
            // Only non-null paths returned by baixarUm are kept, in the order the blocks finish.
            var arquivos = new List<string>();
            // Starts with the tiles from Ladrilhar. Sub-blocks from a split go to the back of the
            // queue, so they run after the blocks already waiting.
            var fila = new Queue<Bbox>(Ladrilhar(area, limiteHint));
            // total grows when a block is split. feito counts downloaded, discarded and refused
            // blocks alike, so progress can reach total.
            int total = fila.Count, feito = 0;
            if (total > 1) Ed.WriteMessage($"\n  {rotulo}: area dividida em {total} bloco(s) (limite do servidor).");
            while (fila.Count > 0)
            {
                var b = fila.Dequeue();
                // Blocks under 0.5 m on either side are counted as done without a server call.
                if (b.MaxX - b.MinX < 0.5 || b.MaxY - b.MinY < 0.5)
                {                           // bloco fininho demais: não vale baixar
                    Ed.WriteMessage($"\n  {rotulo}: bloco desprezado (fino demais: {b.MaxX-b.MinX:F2} x {b.MaxY-b.MinY:F2} m).");
                    feito++; continue;
                }
                try
                {
                    // Any exception other than AoiForaDoLimiteException leaves the method, and
                    // files already downloaded are not returned.
                    var caminho = await baixarUm(b);
                    if (caminho != null) arquivos.Add(caminho);
                    feito++;
                    if (total > 1) Ed.WriteMessage($"\n  {rotulo}: bloco {feito}/{total} ok.");
                }
                catch (AoiForaDoLimiteException e)
                {
                    // O servidor recusa blocos degenerados/vazios: subdividir um bloco fino
                    // gera sub-blocos iguais a ele → loop infinito. Bloco inválido: pula.
                    var emsg = e.Message ?? "";
                    // Refusals whose message contains "degenerado" or "nula" (any case) are
                    // skipped instead of split, because splitting cannot make them valid.
                    if (emsg.IndexOf("degenerado", StringComparison.OrdinalIgnoreCase) >= 0
                        || emsg.IndexOf("nula", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Ed.WriteMessage($"\n  {rotulo}: bloco {b} recusado pelo servidor ({emsg}) - pulado.");
                        feito++; continue;
                    }
                    // Uses the limit parsed from the message with a 10% margin, or else a quarter
                    // of the block's own area. Example: a 100 ha limit gives a 90 ha target, and a
                    // 400 ha block with no parsable limit gets a 100 ha target.
                    double limite = ExtrairLimiteHa(emsg);
                    var sub = Ladrilhar(b, limite > 0 ? limite * 0.9 : b.AreaHa / 4);
                    // If tiling cannot produce at least two pieces, the original exception is
                    // rethrown to the caller with its stack intact.
                    if (sub.Count <= 1) throw;
                    foreach (var s in sub) fila.Enqueue(s);
                    // One block is replaced by sub.Count blocks. Example: total 3, with one block
                    // split into 4, becomes 6.
                    total += sub.Count - 1;
                    Ed.WriteMessage($"\n  {rotulo}: bloco grande — subdividido em {sub.Count}.");
                }
            }
            return arquivos;
        }

        /// <summary>
        /// Matches .rcs or .rcp in any case, and a null path gives false.
        /// </summary>
        private static bool EhRcs(string caminho) =>
            caminho != null && (caminho.EndsWith(".rcs", StringComparison.OrdinalIgnoreCase)
                             || caminho.EndsWith(".rcp", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Prepara a nuvem (conversão para .rcs quando possível) e anexa ao desenho.
        /// </summary>
        private static async Task<bool> AnexarNuvemAutoAsync(string las, string munNuvem, Bbox area,
                                                             bool enquadrar = true)
        {
            // A null result from PrepararNuvemAsync means the preparation was cancelled, so
            // nothing is attached.
            string arquivo = await PrepararNuvemAsync(las);
            if (arquivo == null) return false;   // cancelada: não anexa a parcial
            AnexarNuvem(arquivo, enquadrar);
            return false;
        }

        /// <param name="enquadrar">
        /// false para quem vai anexar mais nuvens em sequência: o usuário enquadra no fim.
        /// </param>
        private static void AnexarNuvem(string caminho, bool enquadrar = true)
        {
            // Works on the active document, and with no document open it does nothing.
            var doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            bool rcs = EhRcs(caminho);
            var db = doc.Database;
            Diag.M("NUVEM attach " + caminho + " doc=" + doc.Name);
            Ed.WriteMessage(rcs
                ? "\n  anexando o índice .rcs ao desenho...\n"
                : "\n  anexando ao desenho (o ZWCAD indexa o arquivo na primeira vez)...\n");
            // Pasta do cache dos índices definida explicitamente.
            try { string cacheNuvem = Path.Combine(PluginApp.Cache.Raiz, "indice_nuvem"); Directory.CreateDirectory(cacheNuvem);
                  ZwSoft.ZwCAD.ApplicationServices.Core.Application.SetSystemVariable("POINTCLOUDCACHEFOLDER", cacheNuvem); } catch { }
            // Camada-alvo das nuvens: garante que ela exista e seja a corrente no momento do anexo.
            try
            {
                // The document is locked while the layer table is changed and the current layer is
                // set.
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                    ObjectId id;
                    if (lt.Has("Nuvem de Pontos Georreferenciada")) id = lt["Nuvem de Pontos Georreferenciada"];
                    else
                    {
                        var r = new LayerTableRecord { Name = "Nuvem de Pontos Georreferenciada" };
                        id = lt.Add(r); tr.AddNewlyCreatedDBObject(r, true);
                    }
                    // The attach runs later as a queued command and places the cloud on the
                    // current layer, so the layer must be current before the command runs.
                    db.Clayer = id;                                  // CORRENTE antes do attach
                    tr.Commit();
                }
            }
            catch { }
            // The path is wrapped in quotes so spaces in it do not end the prompt answer.
            // RespostasAnexoNuvem supplies the answers to the remaining prompts.
            string seq = "._-POINTCLOUDATTACH\n\"" + caminho + "\"\n" + RespostasAnexoNuvem(caminho);
            // ZOOM Extents is added only when enquadrar is true. Callers attaching several clouds
            // pass false and zoom once at the end.
            if (enquadrar) seq += "._ZOOM\n_E\n";
            // The string is queued and runs after the current command returns, not during this
            // call.
            doc.SendStringToExecute(seq, true, false, true);
        }

        // =====================================================================
        //  Comandos
        // =====================================================================

        private async Task TexturizarComOrto(Bbox bbox, GeorefTransform georef)
        {
            // With no raster dataset it only reports that the mesh stays untextured. Download or
            // material errors become a warning and are not thrown to the caller.
            var ds = EscolherOrtofoto();
            if (ds == null) { Ed.WriteMessage("\n  (sem camada de ortofoto no catálogo - malha sem textura)"); return; }
            try
            {
                var (tw, th) = TamanhoTextura(bbox);
                Ed.WriteMessage($"\n  baixando a ortofoto para a textura ({tw}x{th})...");
                var url = PluginApp.Catalogo.UrlWms(ds.Alternate, bbox, georef.Epsg, tw, th);
                var img = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "textura", bbox, ".png");
                await PluginApp.Catalogo.BaixarWmsAsync(url, img);
                // The orientation flag is fixed to true here, while GMTEXTURA takes it from the
                // user's Normal/Invertida answer.
                MaterialOrto.Criar("GeoMun_Ortofoto", img, bbox, georef, true, false);
                // n is the number of objects on GEOM_MESH that received the material.
                int n = MaterialOrto.AplicarNaCamada("GEOM_MESH", "GeoMun_Ortofoto");
                Ed.WriteMessage($"\n  ? ortofoto projetada sobre {n} objeto(s)");
            }
            catch (Exception e) { Ed.WriteMessage("\n  aviso: não consegui aplicar a textura (" + e.Message + ")"); }
        }

        /// <summary>Textura com no máximo 2048 pixels por lado, na proporção da área.</summary>
        private static (int w, int h) TamanhoTextura(Bbox bbox)
        {
            double largura = bbox.MaxX - bbox.MinX;
            double altura = bbox.MaxY - bbox.MinY;
            // The width is floored at 1e-9 to avoid dividing by zero. Example: 1000 x 500 m gives
            // prop 0.5 and a 2048 x 1024 texture, and 500 x 1000 m gives h 4096, which is capped
            // to 2048 x 1024.
            double prop = altura / Math.Max(1e-9, largura);   // h/w
            // Neither side goes below 64 px. Example: a 1000 x 10 m strip gives h 20, which is
            // raised to 64.
            int w = 2048, h = Math.Max(64, (int)(2048 * prop));
            if (h > 2048) { h = 2048; w = Math.Max(64, (int)(2048 / prop)); }
            return (w, h);
        }

        private static DatasetGeoNode EscolherOrtofoto()
        {
            // A null catalogue and a catalogue with only vector datasets both return null.
            var rasters = PluginApp.Datasets?.Where(d => !d.EhVetor).ToList();
            if (rasters == null || rasters.Count == 0) return null;
            // Picks the first raster whose title or alternate name contains "orto" in any case,
            // and falls back to the first raster.
            return rasters.FirstOrDefault(d => (d.Titulo ?? "").IndexOf("orto", StringComparison.OrdinalIgnoreCase) >= 0
                                            || (d.Alternate ?? "").IndexOf("orto", StringComparison.OrdinalIgnoreCase) >= 0)
                   ?? rasters[0];
        }

        [CommandMethod("GMTEXTURA")]
        public async void Texturizar()
        {
            // The license and Conferir checks run first. The ortho layer limit is shown before the
            // area is asked, so the user can see where data exists.
            if (!ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
            if (!Conferir()) return;
            var georef = LerGeoref();
            Ed.WriteMessage("\nGeoMunicípios · textura - informe a área que a malha ocupa.");
            var ds0 = EscolherOrtofoto();
            if (ds0 != null) MostrarLimiteRecurso(ds0, georef);

            var aoi = AoiHelper.Pedir(Ed, georef, false);
            if (aoi == null) return;

            // Normal is the default, and cancelling the prompt ends the command.
            var optsInv = new PromptKeywordOptions("\nOrientação vertical [Normal/Invertida]: ", "Normal Invertida");
            optsInv.Keywords.Default = "Normal";
            var inv = Ed.GetKeywords(optsInv);
            if (inv.Status != PromptStatus.OK) return;

            var ds = EscolherOrtofoto();
            if (ds == null) { Ed.WriteMessage("\nSem camada raster no catálogo.\n"); return; }
            try
            {
                var (tw, th) = TamanhoTextura(aoi.Bbox);
                var url = PluginApp.Catalogo.UrlWms(ds.Alternate, aoi.Bbox, georef.Epsg, tw, th);
                var img = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "textura", aoi.Bbox, ".png");
                await PluginApp.Catalogo.BaixarWmsAsync(url, img);
                // The answer "Normal" maps to true for the orientation argument, and any other
                // answer maps to false.
                MaterialOrto.Criar("GeoMun_Ortofoto", img, aoi.Bbox, georef,
                                   inv.StringResult == "Normal",
                                   false);
                int n = MaterialOrto.AplicarNaCamada("GEOM_MESH", "GeoMun_Ortofoto");
                Ed.WriteMessage($"\n? textura reaplicada em {n} objeto(s).\n");
            }
            catch (Exception e) { Erro(e); }
        }

        // ---------------------------------------------------------------------
        //  Nuvem de pontos
        // ---------------------------------------------------------------------

        /// <summary>
        /// Estado da nuvem escolhida para o desenho (dataset, pasta e classes visíveis),
        /// ou null se o desenho ainda não tem escolha.
        /// </summary>
        private static EstadoNuvem NuvemDoDesenho(Document doc)
        {
            // The map is keyed by Document, so each open drawing keeps its own cloud choice. A
            // null document gives null.
            if (doc == null) return null;
            return _nuvemPorDesenho.TryGetValue(doc, out var e) ? e : null;
        }

        /// <summary>
        /// Identidade da nuvem: município atual + pasta que o servidor escolheu.
        /// </summary>
        private static string ParamNuvem(string pasta) => $"nuvem=copc|{PluginApp.MunicipioAtual}|{pasta}";

        /// <summary>
        /// Caminho do arquivo com a pasta da nuvem no nome (até 40 caracteres, só letras,
        /// dígitos e '-'), para cada nuvem ter o seu arquivo.
        /// </summary>
        private static string ComNuvem(string caminho, string pasta)
        {
            // A null or empty folder leaves the path unchanged. Example: folder "Porto Alegre" and
            // path a.las give a__porto_alegre.las, with the cleaned name cut to 40 characters.
            if (string.IsNullOrEmpty(pasta)) return caminho;
            string limpo = new string(pasta.ToLowerInvariant()
                .Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_').ToArray());
            if (limpo.Length > 40) limpo = limpo.Substring(0, 40);
            return Path.Combine(Path.GetDirectoryName(caminho),
                                Path.GetFileNameWithoutExtension(caminho) + "__" + limpo + Path.GetExtension(caminho));
        }

        /// <summary>
        /// A área desenhada precisa TER pontos da nuvem: fora da extensão da nuvem
        /// escolhida, avisa e recusa; cobertura parcial só é informada.
        /// </summary>
        private async Task<bool> AreaNaNuvemEscolhida(string pasta, Bbox area)
        {
            // Finds the published cloud whose Municipio equals the folder, ignoring case.
            var lista = await NuvensPublicadas();
            var nuv = lista.FirstOrDefault(x => string.Equals(x.Municipio, pasta, StringComparison.OrdinalIgnoreCase));
            // When the cloud extent or the area is unknown, the area is accepted.
            if (nuv?.Extent == null || area == null) return true;       // sem extensão conhecida: segue
            // When the boxes do not overlap at all, the user gets a warning dialog and the command
            // is refused.
            if (!BoxsSobrepoem(area, nuv.Extent))
            {
                Diag.M("NUVEM area fora da nuvem escolhida " + pasta);
                ZWCAD.Ui.Mensagem.Mostrar(null,
                    "A área desenhada fica fora da nuvem escolhida (" + pasta + ").\n\n" +
                    "Desenhe a área dentro do contorno da nuvem, que o botão mostra no desenho, " +
                    "ou escolha outra nuvem.",
                    "GeoMunicípios — Nuvem de Pontos", ZWCAD.Ui.Mensagem.Tipo.Aviso);
                return false;
            }
            // Coverage is the overlap area divided by the area, with the divisor floored at 1e-9.
            // Example: 80 ha of overlap on a 100 ha area gives 80%, which is warned but accepted.
            double cobertura = AreaSobreposta(area, nuv.Extent) / Math.Max(1e-9, AreaBbox(area));
            if (cobertura < 0.99)
                Ed.WriteMessage($"\n  ⚠ [nuvem] a nuvem escolhida cobre {cobertura:P0} da área; o resto fica sem pontos.");
            return true;
        }

        [CommandMethod("GMNUVEM")]
        public async void Nuvem()
        {
            try
            {
                if (!ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
                if (!Conferir()) return;
                var doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                var db = doc.Database;
                var georef = LerGeoref();

                // Nuvem NUNCA é escolhida sozinha: mostra a lista do servidor e o usuário
                // decide.
                var dsNuvem = await Escolher3d("Nuvem de Pontos",
                    PluginApp.MunicipioAtual + "  ·  escolha a nuvem de pontos do servidor",
                    permitirVazio: true);
                // A null result ends the command with no message.
                if (dsNuvem == null) return;

                // Pasta da nuvem no servidor: pelo recurso ou, sem ele, pela localização.
                string munNuvem = await MunicipioNuvemDoRecurso(dsNuvem)
                               ?? await MunicipioNuvemNoLocal(Bbox4326Para31982(dsNuvem.BboxGeografico));
                // If neither lookup finds a folder, the cached list _nuvensPub is cleared and both
                // lookups are retried once.
                if (string.IsNullOrEmpty(munNuvem))
                    { _nuvensPub = null;   // a lista pode ter sido publicada agora: refaz
                      munNuvem = await MunicipioNuvemDoRecurso(dsNuvem)
                              ?? await MunicipioNuvemNoLocal(Bbox4326Para31982(dsNuvem.BboxGeografico)); }
                if (string.IsNullOrEmpty(munNuvem))
                {
                    // Sem o arquivo da nuvem no servidor não há o que anexar: avisa claro.
                    ZWCAD.Ui.Mensagem.Mostrar(null,
                        "Não encontrei no servidor o arquivo desta nuvem (" + (dsNuvem.Titulo ?? dsNuvem.Alternate) + ").\n\n" +
                        "Se ela foi publicada agora, aguarde 2 a 5 minutos (o servidor converte o .laz para COPC automaticamente) e tente de novo. " +
                        "Use GMNUVENS para ver o que já está pronto.",
                        "GeoMunicípios — Nuvem de Pontos", ZWCAD.Ui.Mensagem.Tipo.Aviso);
                    return;
                }

                // Enquadra no LIMITE DA NUVEM escolhida: sem ela na frente, o usuário
                // desenha a área sem saber onde a nuvem começa e termina.
                try { MostrarLimiteMundo(await PluginApp.Api.NuvemExtentAsync(munNuvem), georef, "da nuvem"); }
                catch { MostrarLimiteRecurso(dsNuvem, georef); }

                // Nuvens classificadas fora da camada da classe voltam para ela.
                int realoc = NormalizarCamadasNuvem(db);
                if (realoc > 0) Ed.WriteMessage($"\n♻ {realoc} nuvem(ns) classificada(s) realocada(s) para a camada da classe.");

                // Estado atual das classes no desenho.
                var jaExiste = EstadoClasses(db);
                _ = jaExiste.Count;
                System.Collections.Generic.List<string> selecionadas;
                ZWCAD.Ui.ClassesForm.Acao modo;
                using (var dlg = new ZWCAD.Ui.ClassesForm(jaExiste))
                {
                    // Any result other than OK ends the command without changes.
                    if (ZwSoft.ZwCAD.ApplicationServices.Application.ShowModalDialog(dlg) != System.Windows.Forms.DialogResult.OK) return;
                    modo = dlg.Modo;
                    selecionadas = dlg.Selecionadas;
                }

                // Visibility mode only switches the classes and regenerates. It stores no state
                // and queues no command.
                if (modo == ZWCAD.Ui.ClassesForm.Acao.Visibilidade)
                {
                    AplicarVisibilidade(db, selecionadas);
                    Ed.WriteMessage($"\n exibindo {selecionadas.Count} classe(s); as demais ficam desligadas.\n");
                    try { doc.Editor.Regen(); } catch {}
                    return;
                }

                Diag.M($"NUVEM escolhida '{dsNuvem.Titulo ?? dsNuvem.Alternate}' pk={dsNuvem.Pk} -> pasta {munNuvem} modo={modo} doc={doc.Name}");
                // Cada desenho guarda a própria escolha, que o comando posterior retoma.
                _nuvemPorDesenho.Remove(doc);
                _nuvemPorDesenho.Add(doc, new EstadoNuvem { Ds = dsNuvem, Pasta = munNuvem, Visiveis = selecionadas });
                // Decide o anexo pela escolha da janela.
                doc.SendStringToExecute(modo == ZWCAD.Ui.ClassesForm.Acao.Anexar ? "GMNUVEMANEXAR " : "GMNUVEMCLASSIFICAR ", true, false, true);
            }
            catch (Exception e) { Erro(e); }
        }

        /// <summary>
        /// Anexa a nuvem escolhida pelo GMNUVEM na área que o usuário delimita.
        /// </summary>
        [CommandMethod("GMNUVEMANEXAR")]
        public async void NuvemAnexar()
        {
            try
            {
                if (!ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
                if (!Conferir()) return;
                var doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The state comes only from GMNUVEM in this same document, and without it the user
                // is sent back to that command.
                var est = NuvemDoDesenho(doc);
                if (est?.Ds == null || string.IsNullOrEmpty(est.Pasta))
                { Ed.WriteMessage("\nEscolha a nuvem pelo botão Nuvem de Pontos (GMNUVEM).\n"); return; }
                var ds = est.Ds; var munNuvem = est.Pasta;

                var georef = LerGeoref();
                Ed.WriteMessage("\nVelbeLia - Nuvem de Pontos - delimite a area.");
                // A null result means the area prompt was abandoned.
                var aoiD = AoiHelper.Pedir(Ed, georef, true);
                if (aoiD == null) return;
                Ed.WriteMessage($"\nÁrea: {aoiD.Bbox.AreaHa:F2} ha  ({aoiD.Bbox.MaxX-aoiD.Bbox.MinX:F0} × {aoiD.Bbox.MaxY-aoiD.Bbox.MinY:F0} m)");
                try
                {
                    var pasta = munNuvem;
                    Diag.M($"NUVEM anexar: pasta={pasta} area={aoiD.Bbox.MinX:F0},{aoiD.Bbox.MinY:F0},{aoiD.Bbox.MaxX:F0},{aoiD.Bbox.MaxY:F0} poligono={aoiD.EhPoligono} doc={doc.Name}");
                    // Em UTM, confere se a área cai dentro da nuvem escolhida.
                    if (georef.Epsg == 31982 && !await AreaNaNuvemEscolhida(pasta, aoiD.Bbox)) return;
                    await AnexarDensa(aoiD, ds, georef.Epsg, pasta);
                }
                catch (AoiForaDoLimiteException e) { AoiGrande(e); }
                catch (Exception e) { Erro(e); }
            }
            catch (Exception e) { Erro(e); }
        }
    }
}
