/*
 * Sends drawing objects that have no portal id to the WFS portal as inserts, and imports external
 * spatial files into the drawing. For sending, EnviarNovasAsync reads the georeference and gets
 * candidates per session feature type from ColetarNovos, which turns each entity into world
 * coordinates through Converter. It then reads the layer description and the tema+classe pairs
 * already in use, asks for one pair per drawing layer, and posts one insert transaction per type.
 * Vincular then stamps the returned ids on the entities and records them in the session. Import
 * runs an external GDAL process to read the file, confirms the source CRS, converts to a temporary
 * GeoJSON in the drawing's CRS and draws it inside one undo group.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Credentials;
using GalmeRen.VelbeLia.Core.Diff;
using GalmeRen.VelbeLia.Core.Edicao;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Modelos3d;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Modelos3d;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;
using Acad = ZwSoft.ZwCAD;
using DrawColor = System.Drawing.Color;
using Exception = System.Exception;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Grava no portal os objetos do desenho que NÃO vieram do portal — geometria
        /// traçada pelo técnico que precisa constar da cidade. Cada camada aceita UM par
        /// tema+classe; um desenho com mais de uma camada de município pede o par de cada
        /// uma numa janela própria. Objetos de geometria que a camada recusa ficam de fora.
        /// Depois da gravação, o gml:id devolvido é vinculado ao handle do objeto.
        /// </summary>
        private async Task<int> EnviarNovasAsync(SessaoEdicao sessao)
        {
            // The georeference supplies both the EPSG written into the insert and the
            // drawing-to-world conversion used by Converter.
            GeorefTransform g = LerGeoref();
            // Types are the distinct layers of the session's features, compared
            // case-insensitively, so "ALO_LOTE" and "alo_lote" count as one type.
            List<string> tipos = sessao.Features.Values
                .Select(f => f.Camada).Where(c => !string.IsNullOrEmpty(c))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Returns 0 without reading the drawing when the session has no typed features or the
            // drawing has no usable EPSG.
            if (tipos.Count == 0 || g == null || g.Epsg <= 0) return 0;
            // Candidatos a objeto novo: os do desenho, nas camadas dos tipos da sessão,
            // que ainda não têm gml:id (os que já têm vieram do portal ou já foram gravados).
            Dictionary<string, List<ObjetoNovo>> novos = ColetarNovos(tipos, g);
            // Sums the counts the portal reports as inserted, which can differ from the number of
            // objects chosen.
            int gravados = 0;
            foreach (string tipo in tipos)
            {
                // Types with no new objects never reach the portal, so no describe or
                // distinct-values request is made for them.
                if (!novos.TryGetValue(tipo, out List<ObjetoNovo> lista) || lista.Count == 0) continue;
                DescricaoCamada desc;
                // A failed describe skips only this type; the remaining types are still processed.
                try { desc = await PluginApp.Wfs.DescreverAsync(tipo); }
                catch (Exception e)
                {
                    Ed.WriteMessage($"\n{tipo}: {lista.Count} objeto(s) novo(s) não enviado(s) " +
                                    $"(não consegui ler a camada no portal: {e.Message}).");
                    continue;
                }
                // Inserts need both a tema field and a geometry field; without either, the objects
                // stay only in the drawing.
                if (!desc.TemTema || string.IsNullOrEmpty(desc.CampoGeometria))
                {
                    Ed.WriteMessage($"\n{tipo}: {lista.Count} objeto(s) novo(s) ficaram só no desenho " +
                                    $"(o envio de objetos novos vale para camadas com o campo \"tema\").");
                    continue;
                }

                // Os temas POSSÍVEIS desta camada, lidos do portal: pares tema+classe já
                // usados. Sem uso nenhum não sabemos o par → o objeto fica de fora.
                List<(string Tema, string Classe)> pares;
                try
                {
                    // Pairs with an empty tema are dropped; the rest are sorted by tema then
                    // classe, case-insensitively, with a null classe sorting as empty text.
                    pares = (await PluginApp.Wfs.DistintosAsync(tipo, new[] { "tema", "classe" }))
                        .Where(v => !string.IsNullOrEmpty(v[0]))
                        .Select(v => (v[0], v[1]))
                        .OrderBy(p => p.Item1, StringComparer.CurrentCultureIgnoreCase)
                        .ThenBy(p => p.Item2 ?? "", StringComparer.CurrentCultureIgnoreCase).ToList();
                }
                catch (Exception e)
                {
                    Ed.WriteMessage($"\n{tipo}: {lista.Count} objeto(s) novo(s) não enviado(s) " +
                                    $"(não consegui ler os temas da camada: {e.Message}).");
                    continue;
                }
                if (pares.Count == 0)
                {
                    Ed.WriteMessage($"\n{tipo}: a camada ainda não tem nenhum tema; " +
                                    "objetos novos não enviados.");
                    continue;
                }

                // UMA janela por camada do desenho: cada camada aceita apenas um tema e uma
                // classe. Escolher e continuar com o mesmo valor mandaria objetos de temas
                // DIFERENTES para o mesmo tema.
                var escolhidos = new List<ObjetoNovo>();
                // Groups by the entity's own layer name, so under type ALO_LOTE the layers
                // ALO_LOTE_PRIO and ALO_LOTE_SEC each get their own dialog.
                foreach (IGrouping<string, ObjetoNovo> grupo in lista
                    .GroupBy(o => o.Camada, StringComparer.OrdinalIgnoreCase))
                {
                    (string Tema, string Classe) temaPadrao = GeoJsonFactory.TemaDaCamada(tipo, grupo.Key, pares);
                    // Builds the dialog summary, e.g. three closed polylines and one line give "3
                    // polígono(s), 1 linha(s)"; any type other than Polygon or Line is counted as
                    // points.
                    string resumo = string.Join(", ",
                        grupo.GroupBy(o => o.Feicao.Tipo)
                             .Select(g => $"{g.Count()} " + (g.Key == "Polygon" ? "polígono(s)"
                                   : g.Key == "Line" ? "linha(s)" : "ponto(s)")));
                    string tema, classe;
                    // The dialog starts on the default pair that TemaDaCamada derives from the
                    // type, the layer name and the known pairs.
                    using (var dlg = new TemaForm(tipo, grupo.Key, grupo.Count(), resumo, pares, temaPadrao))
                    {
                        // Cancelling skips only this drawing layer; the inner continue moves on to
                        // the next group of the same type.
                        if (Acad.ApplicationServices.Application.ShowModalDialog(dlg) != DialogResult.OK)
                        { Ed.WriteMessage($"\n{grupo.Key}: {grupo.Count()} objeto(s) novo(s) não enviado(s) (escolha sua)."); continue; }
                        tema = dlg.Tema; classe = dlg.Classe;
                    }
                    foreach (ObjetoNovo o in grupo)
                    {
                        // Recusa returns a reason when the portal layer does not accept this
                        // geometry type and null when it does; refused objects are reported by
                        // their handle in hex.
                        string recusa = TransactionBuilder.Recusa(desc, o.Feicao.Tipo);
                        if (recusa != null)
                        { Ed.WriteMessage($"\n  objeto {o.Handle:X}: não enviado ({recusa})."); continue; }
                        // Tema is always set, but classe is written only when the layer actually
                        // has a classe field.
                        o.Feicao.Atributos["tema"] = tema;
                        if (desc.Campos.Contains("classe")) o.Feicao.Atributos["classe"] = classe;
                        escolhidos.Add(o);
                    }
                }
                // If every group was cancelled or refused, no transaction is sent for this type.
                if (escolhidos.Count == 0) continue;

                // All chosen objects of a type go in one transaction, already in world coordinates
                // of g.Epsg.
                string insert = TransactionBuilder.MontarInsercoes(
                    desc, g.Epsg, escolhidos.Select(o => o.Feicao));
                Entidades.Diag.M($"GMENVIAR insert {tipo}: {escolhidos.Count} objeto(s)");
                // Exceptions from the transaction are not caught here, so they leave this method
                // and the types after this one are not sent.
                WfsTransactionResult r = await PluginApp.Wfs.EnviarTransactionAsync(insert);
                Ed.WriteMessage($"\n{tipo}: {r.Inseridos} objeto(s) novo(s) gravado(s) no portal.");
                gravados += r.Inseridos;
                // Returned ids are paired with escolhidos by position, so the insert order built
                // from escolhidos must match the order the portal returns ids.
                Vincular(sessao, tipo, escolhidos, r.IdsInseridos);
            }
            return gravados;
        }

        /// <summary>
        /// Maps each session type, case-insensitively, to the model-space entities on its layers
        /// that have no gml:id and whose geometry Converter can handle.
        /// </summary>
        private Dictionary<string, List<ObjetoNovo>> ColetarNovos(
            List<string> tipos, GeorefTransform g)
        {
            var porCamada = new Dictionary<string, List<ObjetoNovo>>(StringComparer.OrdinalIgnoreCase);
            // Casa pelo prefixo mais longo de "ALO_CAMADA_SUFIXO" (ALO_LOTE_PRIO → ALO_LOTE).
            var tiposPorPrefixo = tipos
                .Select(t => (Tipo: t, Prefixo: GeoJsonFactory.CamadaPara(t)))
                .OrderByDescending(b => b.Prefixo.Length).ToList();

            // Only model space of the active document is scanned, so entities inside blocks or in
            // paper space are never candidates.
            Acad.ApplicationServices.Document doc = Acad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Label layers ending in _ROTULOS are skipped even when their prefix matches a
                    // type.
                    if (ent == null || ent.Layer.EndsWith("_ROTULOS", StringComparison.OrdinalIgnoreCase)) continue;
                    // Matches the exact layer or the prefix followed by an underscore, so
                    // ALO_LOTEX does not match ALO_LOTE; the longest prefix is tried first because
                    // of the descending sort.
                    var b = tiposPorPrefixo.FirstOrDefault(x =>
                        string.Equals(ent.Layer, x.Prefixo, StringComparison.OrdinalIgnoreCase) ||
                        ent.Layer.StartsWith(x.Prefixo + "_", StringComparison.OrdinalIgnoreCase));
                    // With no match FirstOrDefault yields the default tuple, whose Tipo is null.
                    if (b.Tipo == null) continue;
                    // Objeto do PORTAL (tem gml:id): nunca gravar outra vez.
                    if (XDataHelper.LerGmlId(ent) != null) continue;
                    // Entities Converter cannot handle come back as null and are left out without
                    // a message.
                    NovaFeicao f = Converter(ent, g);
                    if (f == null) continue;
                    // The handle lets Vincular reopen the same entity after the insert.
                    f.Handle = ent.Handle.Value;
                    if (!porCamada.TryGetValue(b.Tipo, out List<ObjetoNovo> l))
                        porCamada[b.Tipo] = l = new List<ObjetoNovo>();
                    l.Add(new ObjetoNovo { Handle = f.Handle, Camada = ent.Layer, Feicao = f });
                }
                tr.Commit();
            }
            return porCamada;
        }

        /// <summary>
        /// Converts a lightweight polyline, line or point to 2D world coordinates; Z is passed as 0
        /// and the world Z is discarded.
        /// </summary>
        private static NovaFeicao Converter(Entity ent, GeorefTransform g)
        {
            // Every vertex goes through the georeference, so the parts are in the drawing's EPSG.
            double[] P(double x, double y)
            {
                (double mx, double my, _) = g.DesenhoParaMundo(x, y, 0);
                return new[] { mx, my };
            }
            var f = new NovaFeicao();
            // Polylines with fewer than two vertices fall through the later type checks and return
            // null.
            if (ent is Polyline pl && pl.NumberOfVertices >= 2)
            {
                var ring = new List<double[]>();
                // Only vertices are read, so bulges (arc segments) become straight segments.
                for (int i = 0; i < pl.NumberOfVertices; i++)
                { Point2d p = pl.GetPoint2dAt(i); ring.Add(P(p.X, p.Y)); }
                // A closed polyline needs at least three vertices to be a polygon; a closed
                // two-vertex polyline becomes a line.
                f.Tipo = pl.Closed && ring.Count >= 3 ? "Polygon" : "Line";
                f.Partes.Add(ring);
                return f;
            }
            if (ent is Line ln)
            {
                f.Tipo = "Line";
                f.Partes.Add(new List<double[]> { P(ln.StartPoint.X, ln.StartPoint.Y),
                                                  P(ln.EndPoint.X, ln.EndPoint.Y) });
                return f;
            }
            if (ent is DBPoint dp)
            {
                f.Tipo = "Point";
                f.Partes.Add(new List<double[]> { P(dp.Position.X, dp.Position.Y) });
                return f;
            }
            // Any other entity, such as a circle, text, Polyline2d or Polyline3d, is not
            // convertible.
            return null;
        }

        /// <summary>
        /// Carimba o XData do contrato (gml:id + tema + snapshot) no objeto recém-gravado
        /// no portal e guarda tudo na sessão — o próximo GMENVIAR enxerga o que acabou de
        /// ser enviado e não grava de novo. A camada do objeto passa a ser a da CLASSE.
        /// </summary>
        private void Vincular(SessaoEdicao sessao, string tipo, List<ObjetoNovo> enviados, List<string> ids)
        {
            // A count mismatch is only logged; the loop pairs items up to the shorter list, so
            // extra objects stay unlinked.
            if (ids.Count != enviados.Count)
                Entidades.Diag.M($"GMENVIAR insert {tipo}: {enviados.Count} enviados, {ids.Count} ids devolvidos");
            Acad.ApplicationServices.Document doc = Acad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                for (int i = 0; i < enviados.Count && i < ids.Count; i++)
                {
                    ObjetoNovo o = enviados[i];
                    // The feature is marked unchanged with a fresh snapshot hash, so the next
                    // comparison sees no edit to send.
                    var f = new Feature
                    {
                        GmlId = ids[i],
                        Camada = tipo,
                        Municipio = PluginApp.MunicipioAtual,
                        Atributos = new Dictionary<string, object>(o.Feicao.Atributos),
                        TimestampDownload = DateTime.UtcNow,
                        Estado = EstadoFeature.Inalterado,
                        EntityHandle = o.Handle
                    };
                    f.HashSnapshot = WfsClient.HashAtributos(f.Atributos);
                    try
                    {
                        // A handle that no longer resolves throws, which is logged; the feature is
                        // still added to the session below.
                        ObjectId oid = doc.Database.GetObjectId(false, new Handle(o.Handle), 0);
                        var ent = (Entity)tr.GetObject(oid, OpenMode.ForWrite);
                        XDataHelper.AplicarXData(tr, ent, f);
                        // The final layer is derived from the feature's class, and the layer is
                        // created if the drawing lacks it.
                        string camadaFinal = GeoJsonFactory.CamadaDaFeicao(f);  // a da CLASSE
                        if (!string.Equals(ent.Layer, camadaFinal, StringComparison.OrdinalIgnoreCase))
                        { EntityFactory.GarantirCamada(tr, doc.Database, camadaFinal); ent.Layer = camadaFinal; }
                    }
                    catch (Exception e) { Entidades.Diag.M("GMENVIAR vincular " + ids[i] + ": " + e.Message); }
                    // The session is keyed by gml:id, so a repeated id overwrites the earlier
                    // entry.
                    sessao.Features[f.GmlId] = f;
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// The command is async void, so every exception is caught here and passed to Erro instead
        /// of escaping the command.
        /// </summary>
        [CommandMethod("GMIMPORTAR")]
        public async void ImportarDados()
        {
            try { await Importar(); }
            catch (Exception ex) { Erro(ex); }
        }

        private async Task Importar()
        {
            // Without a valid license the command ends silently here.
            if (!LicencaGuarda.Ok()) return;
            // Import depends entirely on the external GDAL host; without it nothing is read.
            if (OgrExterno.CaminhoExe() == null)
            {
                Mensagem.Mostrar(null,
                    "O motor de formatos (VelbeLia.GdalHost.exe) não foi encontrado na pasta do plugin. " +
                    "Reinstale o GeoMunicípios.",
                    "Importar dados", Mensagem.Tipo.Erro);
                return;
            }
            GeorefTransform g = LerGeoref();
            int epsgDst = g.Epsg;   // destino sempre = CRS do desenho atual (regra do GMDESENHO)

            Entidades.Diag.M("Importar: abrindo a escolha do arquivo");
            string arquivo;
            using (var dlg = new OpenFileDialog
            {
                Title = "Importar dados espaciais",
                Filter = CatalogoFormatos.FiltroCompleto(true),
                CheckFileExists = true,
                Multiselect = false
            })
                if (dlg.ShowDialog() != DialogResult.OK) return;
                else arquivo = dlg.FileName;
            // Integer division reports whole KB, e.g. a 1500-byte file logs as 1 KB.
            Entidades.Diag.M("Importar: arquivo escolhido (" + (new FileInfo(arquivo).Length / 1024) + " KB)");

            Ed.WriteMessage($"\nGeoMunicípios · lendo {Path.GetFileName(arquivo)}...");
            InfoArquivo info;
            try
            {
                // Reading runs with a progress window; cancelling it ends the import with a
                // message and no dialog.
                info = await ComProgressoGdal("Importar dados", "lendo " + Path.GetFileName(arquivo), "Lendo o arquivo (GDAL)",
                    ct => OgrExterno.InfoAsync(arquivo, ct));
            }
            catch (OperationCanceledException)
            { Ed.WriteMessage("\nGeoMunicípios · importação cancelada.\n"); return; }
            catch (Exception e)
            { Mensagem.Mostrar(null, e.Message, "Importar dados", Mensagem.Tipo.Erro); return; }
            Entidades.Diag.M("Importar: info lido (" + info.Feicoes + " feicoes, EPSG " + info.Epsg + ")");

            // Confirma a origem (detectada no arquivo) OU lista os sistemas suportados.
            int epsgSrc = info.Epsg;
            Crs destCrs = CrsCatalog.Buscar(epsgDst);
            // An EPSG above zero means the file declared its CRS.
            if (epsgSrc > 0)
            {
                Crs src = CrsCatalog.Buscar(epsgSrc);
                // Detectado: Confirmar, ou trocar (a lista mostra os que o GDAL transforma)
                var r = Mensagem.Escolher(null,
                    $"Origem detectada no arquivo: EPSG:{epsgSrc} — {src?.Nome ?? "?"}\n" +
                    $"Destino (desenho): EPSG:{epsgDst} — {destCrs?.Nome ?? "?"}\n\n" +
                    $"{info.Feicoes} feição(ões) · {info.Camadas} camada(s)" +
                    (string.IsNullOrEmpty(info.Geometria) ? "" : " · " + info.Geometria),
                    "Confirmar coordenadas", Mensagem.Tipo.Pergunta,
                    "Confirmar", "Trocar origem", "Cancelar");
                // Button 0 confirms, button 1 opens the CRS list preset to the detected code, and
                // any other result, including closing the box, aborts.
                if (r == 1) { epsgSrc = EscolherCrsOrigem(epsgSrc); if (epsgSrc <= 0) return; }
                else if (r != 0) return;
            }
            else
            {
                Mensagem.Mostrar(null,
                    "O arquivo não traz o sistema de coordenadas. Escolha o de ORIGEM na próxima janela.",
                    "Coordenadas", Mensagem.Tipo.Aviso);
                // With no declared CRS, the list starts on the drawing's CRS; a result of 0 or
                // less means the user gave up.
                epsgSrc = EscolherCrsOrigem(epsgDst);
                if (epsgSrc <= 0) return;
            }

            // A GUID-based name keeps concurrent imports from sharing a temporary file.
            string temp = Path.Combine(Path.GetTempPath(), "gm_import_" + Guid.NewGuid().ToString("N") + ".geojson");
            // The weights 8, 2 and 3 make the GDAL conversion take most of the progress bar.
            ProgressoTarefa prog = ProgressoTarefa.Iniciar("Importar dados", Path.GetFileName(arquivo) + $"  ·  EPSG:{epsgSrc} → EPSG:{epsgDst}",
                m => Ed.WriteMessage(m),
                ("Convertendo com o GDAL", 8), ("Lendo as feições", 2), ("Desenhando no CAD", 3));
            var ct = prog.PermitirCancelar("parando o GDAL…");
            try
            {
                prog.Etapa(0, "processo externo (o CAD continua livre)");
                await OgrExterno.ImportarParaGeoJsonAsync(arquivo, epsgDst, temp, epsgSrc, ct);
                prog.Etapa(1);
                // Parsing runs on a worker thread; it takes no token, so cancellation is checked
                // right after it.
                List<Feature> features = await Task.Run(() => LerFeaturesGeoJson(temp, arquivo));
                ct.ThrowIfCancellationRequested();
                if (features.Count == 0)
                { prog.Falhar("Nenhuma feição no arquivo."); Mensagem.Mostrar(null, "Nenhuma feição foi encontrada no arquivo.", "Importar dados", Mensagem.Tipo.Aviso); return; }

                prog.Etapa(2, features.Count + " feição(ões)");
                int criadas = 0;
                Acad.ApplicationServices.Document doc = Acad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The begin and end undo marks wrap the drawing step, so the whole import undoes
                // as one step; finally queues the end mark even if drawing fails.
                doc.SendStringToExecute("._UNDO _BE ", true, false, false);
                try
                {
                    // Entities are created through NoComando3d, and criadas counts the entities
                    // made, which can differ from the feature count.
                    await NoComando3d(() => { criadas = GeoJsonFactory.CriarVetores(features, g); return true; });
                    ZoomExtensao();
                }
                finally { doc.SendStringToExecute("._UNDO _E ", true, false, false); }
                prog.Concluir($"{criadas} entidade(s)");
                Ed.WriteMessage($"\nGeoMunicípios · {features.Count} feição(ões), {criadas} entidade(s) importadas de " +
                                $"{Path.GetFileName(arquivo)} (EPSG:{epsgSrc} → EPSG:{epsgDst}).\n");
            }
            catch (OperationCanceledException)
            { prog.Falhar("Cancelado: nada foi importado."); Ed.WriteMessage("\nGeoMunicípios · importação cancelada (nada entrou no desenho).\n"); }
            catch (Exception ex)
            { prog.Falhar(ex.Message); Mensagem.Mostrar(null, "Falha ao importar:\n" + ex.Message, "Importar dados", Mensagem.Tipo.Erro); }
            finally { prog.Dispose(); try { File.Delete(temp); } catch { } }
        }

        /// <summary>
        /// Like GMIMPORTAR, the async void wrapper routes exceptions from Exportar to Erro.
        /// </summary>
        [CommandMethod("GMEXPORTAR")]
        public async void ExportarDados()
        {
            try { await Exportar(); }
            catch (Exception ex) { Erro(ex); }
        }
    }
}
