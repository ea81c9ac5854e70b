/*
 * Sends CAD objects that have no portal id to the portal as inserts, and imports GIS or CAD files
 * into the drawing through an external GDAL process. For sending, EnviarNovasAsync takes the
 * portal types from the session, ColetarNovos finds unlinked model-space entities on the matching
 * layers, Converter turns them into world coordinates, and the user picks a tema and classe for
 * each drawing layer. Vincular then writes the returned ids into the entities' XData and the
 * session, so the next run skips them. For importing, ImportarDados runs Importar, which reads
 * file info through ComProgressoGdal, confirms the source and destination EPSG, converts the file
 * to a temporary GeoJSON and draws the features.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Edicao;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using Exception = System.Exception;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        // ---------------------------------------------------------------
        // Objetos novos: o que foi desenhado no CAD e ainda não existe no
        // portal (sem GmlId). Sobem por camada; o portal devolve os ids
        // reais e viram feições sincronizadas, vinculadas no desenho
        // (XData), para uma segunda rodada não inserir duplicado.
        // ---------------------------------------------------------------
        async Task<int> EnviarNovasAsync(SessaoEdicao sessao)
        {
            var georef = LerGeoref();
            // The portal types in play are the distinct, non-empty Camada values of the session's
            // features, compared without regard to case, so "Lote" and "LOTE" count as one type.
            var camadas = sessao.Features.Values.Select(f => f.Camada).Where(c => !string.IsNullOrEmpty(c))
                                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Without a georeference that has a positive EPSG, world coordinates cannot be built,
            // so nothing is collected and the count of saved objects is 0.
            if (camadas.Count == 0 || georef is null || georef.Epsg <= 0) return 0;
            var novos = ColetarNovos(camadas, georef);

            int gravados = 0;
            foreach (var tipo in camadas)
            {
                // Types for which the drawing holds no new objects are skipped before any request
                // to the portal.
                if (!novos.TryGetValue(tipo, out var lista) || lista.Count == 0) continue;
                DescricaoCamada desc;
                // A failure to describe one layer is reported and skips only that type; the loop
                // goes on with the others.
                try { desc = await PluginApp.Wfs.DescreverAsync(tipo); }
                catch (Exception ex) { Ed.WriteMessage($"\n{tipo}: {lista.Count} objeto(s) novo(s) não enviado(s) (não consegui ler a camada no portal: {ex.Message})."); continue; }
                // Only layers whose description has a tema and a geometry field take new objects;
                // the others leave theirs in the drawing with a message.
                if (!desc.TemTema || string.IsNullOrEmpty(desc.CampoGeometria))
                { Ed.WriteMessage($"\n{tipo}: {lista.Count} objeto(s) novo(s) ficaram só no desenho (o envio de objetos novos vale para camadas com o campo \"tema\")."); continue; }

                // temas e classes REAIS desta camada lá no portal: a gente só escolhe
                List<(string tema, string classe)> pares;
                try
                {
                    var atuais = await PluginApp.Wfs.DistintosAsync(tipo, new[] { "tema", "classe" });
                    // Rows with an empty tema are dropped, and classe may stay null. The list is
                    // sorted by tema and then by classe, with null treated as "", so the dialog
                    // offers the values that already exist on the portal.
                    pares = atuais.Where(v => !string.IsNullOrEmpty(v[0]))
                                  .Select(v => (tema: v[0], classe: v[1]))
                                  .OrderBy(p => p.tema, StringComparer.CurrentCultureIgnoreCase)
                                  .ThenBy(p => p.classe ?? "", StringComparer.CurrentCultureIgnoreCase).ToList();
                }
                catch (Exception ex) { Ed.WriteMessage($"\n{tipo}: {lista.Count} objeto(s) novo(s) não enviado(s) (não consegui ler os temas da camada: {ex.Message})."); continue; }
                if (pares.Count == 0)
                { Ed.WriteMessage($"\n{tipo}: a camada ainda não tem nenhum tema; objetos novos não enviados."); continue; }

                // um tema por grupo: agrupa pela camada do desenho, pergunta onde
                // cada grupo vai, e a classe vem junto (quando a camada tem o campo)
                var escolhidos = new List<ObjetoNovo>();
                // There is one dialog per drawing layer within the type. Cancelling it skips only
                // that group, through the continue inside the using block, which still disposes
                // the form.
                foreach (var g in lista.GroupBy(o => o.Camada, StringComparer.OrdinalIgnoreCase))
                {
                    var sugestao = GeoJsonFactory.TemaDaCamada(tipo, g.Key, pares);
                    // The summary counts each geometry kind, for example "3 polígono(s), 1
                    // linha(s)". Any kind other than Polygon or Line is counted as points.
                    var resumo = string.Join(", ", g.GroupBy(o => o.Feicao.Tipo).Select(x =>
                        x.Count() + " " + (x.Key == "Polygon" ? "polígono(s)" : x.Key == "Line" ? "linha(s)" : "ponto(s)")));
                    string tema, classe;
                    using (var f = new TemaForm(tipo, g.Key, g.Count(), resumo, pares, sugestao))
                    {
                        if (Application.ShowModalDialog(f) != System.Windows.Forms.DialogResult.OK)
                        { Ed.WriteMessage($"\n{g.Key}: {g.Count()} objeto(s) novo(s) não enviado(s) (escolha sua)."); continue; }
                        tema = f.Tema; classe = f.Classe;
                    }
                    foreach (var o in g)
                    {
                        // Each object is checked against the layer description for its geometry
                        // kind. A rejected object is reported by its handle in hex and left out of
                        // the insert.
                        var motivo = TransactionBuilder.Recusa(desc, o.Feicao.Tipo);
                        if (motivo != null) { Ed.WriteMessage($"\n  objeto {o.Handle:X}: não enviado ({motivo})."); continue; }
                        o.Feicao.Atributos["tema"] = tema;
                        if (desc.Campos.Contains("classe")) o.Feicao.Atributos["classe"] = classe;
                        escolhidos.Add(o);
                    }
                }
                // If every group was cancelled or rejected, no transaction is sent for this type.
                if (escolhidos.Count == 0) continue;

                // Builds one insert transaction for all chosen objects of the type, tagged with
                // the georef EPSG that their coordinates were converted to.
                var insercoes = TransactionBuilder.MontarInsercoes(desc, georef.Epsg, escolhidos.Select(o => o.Feicao));
                Diag.M($"GMENVIAR insert {tipo}: {escolhidos.Count} objeto(s)");
                var r = await PluginApp.Wfs.EnviarTransactionAsync(insercoes);
                Ed.WriteMessage($"\n{tipo}: {r.Inseridos} objeto(s) novo(s) gravado(s) no portal.");
                gravados += r.Inseridos;
                // The returned ids are paired with escolhidos in order, so this list must keep the
                // order in which the objects were sent.
                Vincular(sessao, tipo, escolhidos, r.IdsInseridos);
            }
            return gravados;
        }

        Dictionary<string, List<ObjetoNovo>> ColetarNovos(List<string> tipos, GeorefTransform georef)
        {
            var porTipo = new Dictionary<string, List<ObjetoNovo>>(StringComparer.OrdinalIgnoreCase);
            // Longer layer names are tried first. An entity on layer "LOTE_EDIF_A" matches both
            // "LOTE" and "LOTE_EDIF" through the prefix test, and this order makes "LOTE_EDIF"
            // win.
            var mapa = tipos.Select(t => (tipo: t, camada: GeoJsonFactory.CamadaPara(t)))
                            .OrderByDescending(b => b.camada.Length).ToList(); // camada mais específica primeiro
            var doc = Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Only model space is scanned; entities inside paper space or block definitions
                // are never collected.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity ent)) continue;
                    // os rótulos do anotador (camada <CAMADA>_ROTULOS) são
                    // derivados: nunca viram objeto novo no portal
                    if (ent.Layer.EndsWith("_ROTULOS", StringComparison.OrdinalIgnoreCase)) continue;
                    // A layer matches when it equals the type's layer or starts with that name
                    // plus "_".
                    var alvo = mapa.FirstOrDefault(x => string.Equals(ent.Layer, x.camada, StringComparison.OrdinalIgnoreCase)
                                                     || ent.Layer.StartsWith(x.camada + "_", StringComparison.OrdinalIgnoreCase));
                    // With no match, FirstOrDefault returns the default tuple, whose tipo is null.
                    if (alvo.tipo == null) continue;
                    // Entities that already carry a GmlId in XData are portal features, which
                    // keeps a second run from inserting them again.
                    if (XDataHelper.LerGmlId(ent) != null) continue;   // já é feição do portal
                    var feat = Converter(ent, georef);
                    if (feat == null) continue;
                    feat.Handle = ent.Handle.Value;
                    if (!porTipo.TryGetValue(alvo.tipo, out var lista)) porTipo[alvo.tipo] = lista = new List<ObjetoNovo>();
                    lista.Add(new ObjetoNovo { Handle = feat.Handle, Camada = ent.Layer, Feicao = feat });
                }
                // The transaction only reads; committing it simply closes it.
                tr.Commit();
            }
            return porTipo;
        }

        // desenho → mundo: cada vértice vira [x, y] no sistema do portal.
        static NovaFeicao Converter(Entity ent, GeorefTransform g)
        {
            // Each vertex is transformed with Z = 0 and only X and Y are kept, so elevation is
            // dropped.
            double[] P(double x, double y) { var (a, b, _) = g.DesenhoParaMundo(x, y, 0); return new[] { a, b }; }
            var f = new NovaFeicao();
            // Polylines with fewer than 2 vertices fall through all three tests and return null.
            if (ent is Polyline pl && pl.NumberOfVertices >= 2)
            {
                var pts = new List<double[]>();
                for (int i = 0; i < pl.NumberOfVertices; i++) { var p = pl.GetPoint2dAt(i); pts.Add(P(p.X, p.Y)); }
                // A closed polyline becomes a Polygon only with at least 3 vertices; a closed
                // 2-vertex polyline stays a Line.
                f.Tipo = pl.Closed && pts.Count >= 3 ? "Polygon" : "Line";
                f.Partes.Add(pts);
                return f;
            }
            if (ent is Line ln)
            {
                f.Tipo = "Line";
                f.Partes.Add(new List<double[]> { P(ln.StartPoint.X, ln.StartPoint.Y), P(ln.EndPoint.X, ln.EndPoint.Y) });
                return f;
            }
            if (ent is DBPoint dp)
            {
                f.Tipo = "Point";
                f.Partes.Add(new List<double[]> { P(dp.Position.X, dp.Position.Y) });
                return f;
            }
            return null; // outras entidades não viram objeto novo do portal
        }

        void Vincular(SessaoEdicao sessao, string tipo, List<ObjetoNovo> enviados, List<string> ids)
        {
            // A count mismatch is only logged. The loop below links the first min(enviados, ids)
            // objects by position, and any extra objects stay without an id.
            if (ids.Count != enviados.Count)
                Diag.M($"GMENVIAR insert {tipo}: {enviados.Count} enviados, {ids.Count} ids devolvidos");
            var doc = Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                for (int i = 0; i < enviados.Count && i < ids.Count; i++)
                {
                    var o = enviados[i];
                    // The linked feature starts as Sincronizado with a copy of the attributes that
                    // were sent, including the chosen tema and classe.
                    var f = new Feature
                    {
                        GmlId = ids[i], Camada = tipo, Municipio = PluginApp.MunicipioAtual,
                        Atributos = new System.Collections.Generic.Dictionary<string, object>(o.Feicao.Atributos),
                        TimestampDownload = DateTime.UtcNow, Estado = EstadoFeature.Sincronizado, EntityHandle = o.Handle,
                    };
                    // The hash is taken from those same attributes, so the snapshot matches what
                    // the portal received.
                    f.HashSnapshot = WfsClient.HashAtributos(f.Atributos);
                    try
                    {
                        // The entity is found again by its stored handle, because the earlier
                        // transaction in ColetarNovos is already closed.
                        var oid = doc.Database.GetObjectId(false, new Handle(o.Handle), 0);
                        var ent = (Entity)tr.GetObject(oid, OpenMode.ForWrite);
                        XDataHelper.AplicarXData(tr, ent, f);
                        // The entity moves to the layer derived from the new feature, and that
                        // layer is created first if the drawing lacks it.
                        var camadaAlvo = GeoJsonFactory.CamadaDaFeicao(f);
                        if (!string.Equals(ent.Layer, camadaAlvo, StringComparison.OrdinalIgnoreCase))
                        { EntityFactory.GarantirCamada(tr, doc.Database, camadaAlvo); ent.Layer = camadaAlvo; }
                    }
                    catch (Exception ex) { Diag.M($"GMENVIAR vincular {ids[i]}: {ex.Message}"); }
                    // The feature enters the session keyed by its GmlId even when the XData step
                    // above threw, since that catch only logs.
                    sessao.Features[f.GmlId] = f;
                }
                tr.Commit();
            }
        }

        // ---------------------------------------------------------------
        // Importar dados: um arquivo do GIS ou do CAD para o desenho, com o
        // GDAL, na viewport ativa, com a confirmação das coordenadas.
        // ---------------------------------------------------------------
        [CommandMethod("GMIMPORTAR")]
        public async void ImportarDados()
        {
            // As an async void command, any exception not caught here would escape the command, so
            // all errors are routed to Erro.
            try { await Importar(); }
            catch (Exception ex) { Erro(ex); }
        }

        async Task Importar()
        {
            // Without a valid license the command ends silently.
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            // Without the GDAL host executable, both reading and converting are impossible, so the
            // command stops with an error message.
            if (OgrExterno.CaminhoExe() == null)
            { Mensagem.Mostrar(null, "O motor de formatos (VelbeLia.GdalHost.exe) não foi encontrado na pasta do plugin. Reinstale o GeoMunicípios.", "Importar dados", Mensagem.Tipo.Erro); return; }
            var georef = LerGeoref();
            int epsgDst = georef.Epsg;     // destino: o georef da viewport ativa
            Diag.M("Importar: abrindo a escolha do arquivo");
            string arquivo;
            using (var dlg = new System.Windows.Forms.OpenFileDialog())
            {
                dlg.Title = "Importar dados espaciais";
                dlg.Filter = CatalogoFormatos.FiltroCompleto(true);
                dlg.CheckFileExists = true; dlg.Multiselect = false;
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                arquivo = dlg.FileName;
            }
            // Only the file size in KB is logged, not the path.
            Diag.M("Importar: arquivo escolhido (" + (new FileInfo(arquivo).Length / 1024) + " KB)");

            Ed.WriteMessage("\nGeoMunicípios · lendo " + Path.GetFileName(arquivo) + "...");
            InfoArquivo info;
            try
            {
                // a leitura roda num processo à parte, com barra e "Cancelar"
                info = await ComProgressoGdal("Importar dados", "lendo " + Path.GetFileName(arquivo),
                    "Lendo o arquivo (GDAL)", ct => OgrExterno.InfoAsync(arquivo, ct));
            }
            catch (OperationCanceledException)
            { Ed.WriteMessage("\nGeoMunicípios · importação cancelada.\n"); return; }
            catch (Exception ex) { Mensagem.Mostrar(null, ex.Message, "Importar dados", Mensagem.Tipo.Erro); return; }
            Diag.M("Importar: info lido (" + info.Feicoes + " feicoes, EPSG " + info.Epsg + ")");
            int epsgSrc = info.Epsg;
            // CRS names come from the catalog; an unknown code is shown as "?".
            var crsDst = CrsCatalog.Buscar(epsgDst);
            if (epsgSrc > 0)
            {
                var crsSrc = CrsCatalog.Buscar(epsgSrc);
                int escolha = Mensagem.Escolher(null,
                    $"Origem detectada no arquivo: EPSG:{epsgSrc} — {crsSrc?.Nome ?? "?"}\n" +
                    $"Destino (desenho): EPSG:{epsgDst} — {crsDst?.Nome ?? "?"}\n\n{info.Feicoes} feição(ões) · {info.Camadas} camada(s)" +
                    (string.IsNullOrEmpty(info.Geometria) ? "" : " · " + info.Geometria),
                    "Confirmar coordenadas", Mensagem.Tipo.Pergunta, new[] { "Confirmar", "Trocar origem", "Cancelar" });
                // Button 0 confirms and 1 opens the CRS picker; any other result, such as
                // Cancelar, ends the import.
                if (escolha == 1)
                {
                    epsgSrc = EscolherCrsOrigem(epsgSrc);
                    if (epsgSrc <= 0) return;
                }
                else if (escolha != 0) return;
            }
            else
            {
                Mensagem.Mostrar(null, "O arquivo não traz o sistema de coordenadas. Escolha o de ORIGEM na próxima janela.", "Coordenadas", Mensagem.Tipo.Aviso);
                // When the file has no CRS, the picker gets the destination EPSG, where the branch
                // above passes the detected one. A result of 0 or less means no choice was made
                // and ends the import.
                epsgSrc = EscolherCrsOrigem(epsgDst);
                if (epsgSrc <= 0) return;
            }
            // A unique temporary GeoJSON is used so parallel imports cannot collide; the finally
            // block at the end deletes it.
            var temp = Path.Combine(Path.GetTempPath(), "gm_import_" + Guid.NewGuid().ToString("N") + ".geojson");
            // The three stages are weighted 8, 2 and 3, so the conversion fills about 8/13 of the
            // bar.
            var pt = ProgressoTarefa.Iniciar("Importar dados",
                Path.GetFileName(arquivo) + $"  ·  EPSG:{epsgSrc} → EPSG:{epsgDst}", Ed.WriteMessage,
                ("Convertendo com o GDAL", 8), ("Lendo as feições", 2), ("Desenhando no CAD", 3));
            var ct = pt.PermitirCancelar("parando o GDAL…");
            try
            {
                // o GDAL roda num processo à parte: o CAD continua livre
                // enquanto ele termina.
                pt.Etapa(0, "processo externo (o CAD continua livre)");
                await OgrExterno.ImportarParaGeoJsonAsync(arquivo, epsgDst, temp, epsgSrc, ct);
                pt.Etapa(1, null);
                // Parsing runs off the UI thread without a token, so cancellation is checked right
                // after it instead.
                var features = await Task.Run(() => LerFeaturesGeoJson(temp, arquivo));
                ct.ThrowIfCancellationRequested();
                if (features.Count == 0)
                { pt.Falhar("Nenhuma feição no arquivo."); Mensagem.Mostrar(null, "Nenhuma feição foi encontrada no arquivo.", "Importar dados", Mensagem.Tipo.Aviso); return; }
                pt.Etapa(2, features.Count + " feição(ões)");
                int criadas = 0;
                var doc = Application.DocumentManager.MdiActiveDocument;
                // UNDO Begin and End around the drawing step turn every created entity into a
                // single undo step, and the finally block always closes the group.
                doc.SendStringToExecute("._UNDO _BE ", true, false, false);
                try
                {
                    await NoComando3d(() => { criadas = GeoJsonFactory.CriarVetores(features, georef, null); return true; }, false);
                    ZoomExtensao();
                }
                finally { doc.SendStringToExecute("._UNDO _E ", true, false, false); }
                pt.Concluir(criadas + " entidade(s)");
                Ed.WriteMessage($"\nGeoMunicípios · {features.Count} feição(ões), {criadas} entidade(s) importadas de {Path.GetFileName(arquivo)} (EPSG:{epsgSrc} → EPSG:{epsgDst}).\n");
            }
            catch (OperationCanceledException)
            { pt.Falhar("Cancelado: nada foi importado."); Ed.WriteMessage("\nGeoMunicípios · importação cancelada (nada entrou no desenho).\n"); }
            catch (Exception ex) { pt.Falhar(ex.Message); Mensagem.Mostrar(null, "Falha ao importar:\n" + ex.Message, "Importar dados", Mensagem.Tipo.Erro); }
            finally { pt.Dispose(); try { File.Delete(temp); } catch { } }
        }

        // ---------------------------------------------------------------
        // Passo do GDAL num processo à parte, com barra e Cancelar do nosso
        // comando. Se a operação termina rapidinho, nem mostra a barra (janela
        // que pisca) e devolve o resultado direto; se demora, vira um
        // ProgressoTarefa, fechado logo ao terminar.
        // ---------------------------------------------------------------
        static async Task<T> ComProgressoGdal<T>(string titulo, string subtitulo, string etapa,
            Func<System.Threading.CancellationToken, Task<T>> passo)
        {
            // The step runs with this token source, which is the only link between the progress
            // Cancel button and the GDAL process.
            using var cts = new System.Threading.CancellationTokenSource();
            var t = passo(cts.Token);
            // A step that ends within 1.5 s returns its result, or rethrows its exception, without
            // ever showing a progress window.
            if (await Task.WhenAny(t, Task.Delay(1500)) == t) return await t;
            var pt = ProgressoTarefa.Iniciar(titulo, subtitulo, Ed.WriteMessage, (etapa, 1));
            // From here on, pressing Cancel in the progress window cancels the step's token; the
            // registration is released when the method returns.
            using var reg = pt.PermitirCancelar("parando o GDAL…").Register(() => { try { cts.Cancel(); } catch { } });
            try
            {
                pt.Etapa(0, "processo externo (o CAD continua livre)");
                var r = await t;
                pt.Concluir(null);
                pt.FecharJa();
                // After the window closes, the method waits 350 ms before returning the result or
                // rethrowing, which gives the same delay on success, cancel and error.
                await Task.Delay(350);
                return r;
            }
            catch (OperationCanceledException) { pt.Falhar("Cancelado."); pt.FecharJa(); await Task.Delay(350); throw; }
            catch (Exception ex) { pt.Falhar(ex.Message); pt.FecharJa(); await Task.Delay(350); throw; }
            finally { pt.Dispose(); }
        }

        // ---------------------------------------------------------------
        // Exportar dados: do desenho para um arquivo.
        // ---------------------------------------------------------------
        [CommandMethod("GMEXPORTAR")]
        public async void ExportarDados()
        {
            // Same pattern as ImportarDados: the async void command catches every exception and
            // hands it to Erro.
            try { await Exportar(); }
            catch (Exception ex) { Erro(ex); }
        }
    }
}
