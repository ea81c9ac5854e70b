/*
 * Supplies the plugin's command-line commands and the helpers they share: turning exceptions into
 * user messages, making sure a login session and the dataset catalog exist, finding the
 * world-coordinate extent of each labelled layer, and writing queued measurements into model
 * space. Each command checks LicencaGuarda.Ok() first and stops when it returns false. State is
 * shared through PluginApp (Auth, Catalogo, Datasets), the FilaMedicoes queue and the
 * _dataAtual/_viewerAtual fields. GMFOTO only runs once GMBUBBLES has filled those two fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Paleta;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        // Conversao de excecao em mensagem amigavel (o usuario nao ve excecao de .Net — a mensagem
        // orienta o que fazer). 401/403 (sessao expirada ou sem permissao no recurso): pede para
        // conectar de novo. Falha de rede (servidor fora do ar): sugere tentar de novo e conferir a conexao.
        private static void Erro(Exception ex)
        {
            // Everything sits inside a try, so a failure while showing the message is only logged
            // and never escapes to the command that called Erro.
            try {
                Diag.M("Erro (mostrado ao usuario): " + ex);
                var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                // Only one level of AggregateException is unwrapped, which is the wrapper that
                // Task.Wait and Task.Result add; deeper nesting keeps the outer exception.
                var inner = ex is AggregateException ag && ag.InnerException != null ? ag.InnerException : ex;
                if (inner is AoiForaDoLimiteException ar) { AoiGrande(ar); return; }
                var titulo = "GeoMunicípios";
                string msg;
                var tipo = Mensagem.Tipo.Erro; // erro neutro; sessao/servidor = aviso
                // The HTTP status can be on the exception itself or on its direct inner exception,
                // so both are tried.
                var api = inner as ApiHttpException ?? inner.InnerException as ApiHttpException;
                // The two messages are joined so that a bare HttpRequestException, which has no
                // status field, can still be recognised as 401/403 from its text.
                var tudo = inner.Message + " " + inner.InnerException?.Message;
                // Branch order decides the result: access refused first, then lost job, timeout,
                // network failure or 5xx, and finally the raw message. For example, an
                // HttpRequestException whose text contains "403" gives the session message, while
                // one without it gives "servidor indisponível".
                if ((api != null && (api.Status == 401 || api.Status == 403))
                    || ((inner is HttpRequestException || inner.InnerException is HttpRequestException) && (tudo.Contains("401") || tudo.Contains("403"))))
                {
                    titulo = "GeoMunicípios — sessão expirada";
                    msg = "O servidor recusou o seu acesso (a sessão pode ter expirado ou você não tem permissão neste recurso).\n\n"
                        + "Clique em \"Conectar\" e entre de novo. Se continuar, confira com o administrador as permissões do recurso.";
                    tipo = Mensagem.Tipo.Aviso;
                }
                else if (inner is TrabalhoPerdidoException)
                {
                    msg = "O servidor parou de responder a este pedido e ele foi interrompido.\n\n"
                        + "Tente de novo em alguns minutos.";
                    tipo = Mensagem.Tipo.Aviso;
                }
                else if (inner is TaskCanceledException || inner is TimeoutException || inner.InnerException is TaskCanceledException) // operacao longa excedeu o tempo de espera
                {
                    msg = "O servidor não respondeu a tempo.\n\n"
                        + "Confira a conexão com a internet e tente de novo em alguns minutos.";
                    tipo = Mensagem.Tipo.Aviso;
                }
                else if (inner is HttpRequestException || inner.InnerException is HttpRequestException || (api != null && api.Status >= 500))
                {
                    titulo = "GeoMunicípios — servidor indisponível";
                    msg = "Não consegui falar com o servidor do GeoMunicípios.\n\n"
                        + "Confira a conexão com a internet. Se ela estiver ok, o servidor pode estar em manutenção: tente de novo em alguns minutos.";
                    tipo = Mensagem.Tipo.Aviso;
                }
                else msg = inner.Message;
                // Only the first line goes to the command line, while the dialog shows the full
                // text; for the timeout case the command line gets just "O servidor não respondeu
                // a tempo.".
                ed?.WriteMessage("\n✖ " + msg.Split('\n')[0] + "\n");
                Mensagem.Mostrar(null, msg, titulo, tipo);
            } catch (Exception uiEx) { Diag.M("Erro: falhou ao mostrar: " + uiEx); }
        }

        // A AoI ultrapassa o teto operacional do servidor — explica o limite
        // e pede para escolher uma area menor
        private static void AoiGrande(AoiForaDoLimiteException ex)
        {
            Mensagem.Mostrar(null,
                "A área selecionada excede o limite do servidor.\n\n" + ex.Message,
                "GeoMunicípios — área muito grande", Mensagem.Tipo.Aviso);
        }

        // Garante o catalogo de datasets antes do formulario de rasters (espera ate 30 s pelo servidor)
        private static void GarantirCatalogo()
        {
            var cat = PluginApp.Catalogo;
            // Returns at once if the datasets are already cached or there is no catalog client, so
            // repeated calls cost nothing.
            if (PluginApp.Datasets != null || cat == null) return;
            Ed.WriteMessage("\nlendo o catálogo do servidor...");
            try
            {
                // The async listing runs on the thread pool while this thread blocks for at most
                // 30 s. On timeout the result is discarded and Datasets stays null. A faulted task
                // throws from Wait, and that exception is caught and logged.
                var t = System.Threading.Tasks.Task.Run(() => cat.ListarDatasetsAsync());
                if (t.Wait(TimeSpan.FromSeconds(30))) PluginApp.GuardarDatasets(cat, t.Result);
            }
            catch (Exception ex) { Diag.M("GarantirCatalogo: " + ex.Message); }
            // Success is judged from PluginApp.Datasets afterwards, so a timeout and an exception
            // both print "sem resposta".
            Ed.WriteMessage(PluginApp.Datasets != null ? " ok\n" : " sem resposta\n");
        }

        /// <summary>
        /// Returns true only if a session exists after these steps: the existing session, then the
        /// session saved on disk, then a login dialog the user may decline. The final check decides
        /// the result, so cancelling the login returns false.
        /// </summary>
        private static bool Conferir()
        {
            // conectado? entao segue. Senao: tenta a sessao em disco e, se nao der, oferece o login
            if (PluginApp.Auth == null || !PluginApp.Auth.EstaConectado)
            {
                if (AutoConexao.TentarAgora()) return true; // conectou de novo com a sessao em disco: segue normal
                var r = Mensagem.Mostrar(null, "Você ainda não está conectado ao GeoMunicípios.\n\nDeseja conectar agora?",
                    "GeoMunicípios", Mensagem.Tipo.Pergunta, true);
                if (r == DialogResult.OK || r == DialogResult.Yes) { using (var f = new LoginForm()) { Application.ShowModalDialog(f); } }
            }
            return PluginApp.Auth != null && PluginApp.Auth.EstaConectado;
        }

        // Agrupa por camada as entidades etiquetadas (XData) do modelspace e retorna o bbox de cada
        // camada em coordenadas do mundo.
        private static Dictionary<string, (string descricao, Bbox bbox)> DetectarCamadasNoDesenho(GeorefTransform georef)
        {
            var resultado = new Dictionary<string, (string, Bbox)>();
            // Minimums start at double.MaxValue and maximums at double.MinValue, so the first
            // entity's extents replace them.
            var acumulador = new Dictionary<string, double[]>(); // layer -> [minX,minY,maxX,maxY] em coordenadas do desenho
            var descricoes = new Dictionary<string, string>(); // layer -> descricao
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return resultado;

            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                var msId = ((BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead));
                foreach (ObjectId id in msId)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                    var lida = XDataHelper.LerEtiqueta(e);
                    // Only entities whose label has both the layer key (Item2) and Item3 set are
                    // counted; all others are ignored.
                    if (lida.Item2 == null || lida.Item3 == null) continue;
                    Extents3d ext;
                    // Entities whose extents cannot be computed throw here and are left out of the
                    // box.
                    try { ext = e.GeometricExtents; } catch { continue; }
                    if (!acumulador.TryGetValue(lida.Item2, out var ac))
                    {
                        ac = new[] { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
                        acumulador[lida.Item2] = ac;
                        // The description kept for a layer is the one from the first entity found
                        // on it.
                        descricoes[lida.Item2] = lida.Item1;
                    }
                    ac[0] = Math.Min(ac[0], ext.MinPoint.X); ac[1] = Math.Min(ac[1], ext.MinPoint.Y);
                    ac[2] = Math.Max(ac[2], ext.MaxPoint.X); ac[3] = Math.Max(ac[3], ext.MaxPoint.Y);
                }
                tr.Commit();
            }

            // All four corners are mapped and the world box is their min/max, so it encloses the
            // mapped rectangle whatever the transform does to axis order; a layer with one 0..10
            // by 0..5 entity maps corners (0,0),(10,0),(10,5),(0,5).
            foreach (var kv in acumulador)
            {
                var (minX, minY, maxX, maxY) = (kv.Value[0], kv.Value[1], kv.Value[2], kv.Value[3]);
                var p1 = georef.DesenhoParaMundo(minX, minY, 0);
                var p2 = georef.DesenhoParaMundo(maxX, minY, 0);
                var p3 = georef.DesenhoParaMundo(maxX, maxY, 0);
                var p4 = georef.DesenhoParaMundo(minX, maxY, 0);
                var bb = new Bbox
                {
                    MinX = Math.Min(Math.Min(p1.Item1, p2.Item1), Math.Min(p3.Item1, p4.Item1)),
                    MinY = Math.Min(Math.Min(p1.Item2, p2.Item2), Math.Min(p3.Item2, p4.Item2)),
                    MaxX = Math.Max(Math.Max(p1.Item1, p2.Item1), Math.Max(p3.Item1, p4.Item1)),
                    MaxY = Math.Max(Math.Max(p1.Item2, p2.Item2), Math.Max(p3.Item2, p4.Item2))
                };
                resultado[kv.Key] = (descricoes[kv.Key], bb);
            }
            return resultado;
        }

        [CommandMethod("GMPALETA")]
        public void AbrirPaleta() { if (!LicencaGuarda.Ok()) return; PaletaVelbeLia.Mostrar(); }

        // Abre os atributos por comando digitado na linha
        [CommandMethod("GMMOSTRARTAB")]
        public void MostrarTab() { if (!LicencaGuarda.Ok()) return; PaletaVelbeLia.MostrarAtributos(); }

        [CommandMethod("GMGDALTESTE")]
        public void GdalTeste()
        {
            if (!LicencaGuarda.Ok()) return;
            // On success prints the number of OGR drivers reported by the external process and a
            // sample of their names.
            try { int d = OgrExterno.ContarDrivers(); Ed.WriteMessage($"\nGDAL OK (processo externo) — {d} drivers OGR disponíveis."); Ed.WriteMessage("\n  ex.: " + OgrExterno.ListarAlgunsDrivers() + "\n"); }
            catch (Exception ex)
            {
                Ed.WriteMessage("\n=== GDAL (externo) DIAGNÓSTICO ===");
                Ed.WriteMessage("\nExe: " + (OgrExterno.CaminhoExe() ?? "NÃO ENCONTRADO ao lado do plugin"));
                Ed.WriteMessage("\nDiag: " + OgrExterno.Diag);
                // Walks the whole InnerException chain, printing the type and message at each
                // level.
                for (var e = ex; e != null; e = e.InnerException) Ed.WriteMessage("\n> " + e.GetType().Name + ": " + e.Message);
                Ed.WriteMessage("\n");
            }
        }

        [CommandMethod("GMZOOMFEICAO", CommandFlags.UsePickSet)] // duplo clique numa linha da tabela
        public void ZoomFeicaoTabela()
        {
            if (!LicencaGuarda.Ok()) return;
            // Reads the GML ids selected in the attribute table and zooms the view to those
            // features.
            TabelaInterop.ZoomPara(TabelaInterop.LerSelecaoGmlIds());
        }

        // GMSALVARMED: salva no desenho as medicoes (linhas, areas, pontos) enfileiradas em
        // FilaMedicoes, nas camadas "Bubbles E57".
        [CommandMethod("GMSALVARMED")]
        public void SalvarMedicoes()
        {
            if (!LicencaGuarda.Ok()) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            // Every stored coordinate is multiplied by this factor; with a factor of 1000, a
            // queued point (2, 3, 1) is written at (2000, 3000, 1000).
            double esc = EscalaMetros(db);
            int n = 0;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // Drains the whole queue in one transaction. Items with null or empty point arrays
                // are dropped without being counted.
                while (FilaMedicoes.Count > 0)
                {
                    var item = FilaMedicoes.Dequeue();
                    var tipo = item.Item1;
                    var pts = item.Item2;
                    if (pts == null || pts.Length == 0) continue;
                    string camada; short aci;
                    // "ponto" goes to the points layer in colour 30, "area" to the areas layer in
                    // colour 3, and any other type string to the lines layer in colour 5.
                    if (tipo == "ponto") { camada = CamPontos; aci = 30; }
                    else if (tipo == "area") { camada = CamAreas; aci = 3; }
                    else { camada = CamLinhas; aci = 5; }
                    GarantirCamadaMed(db, tr, camada, aci);
                    if (tipo == "ponto")
                    {
                        // A point measurement uses only its first coordinate; any extra points are
                        // ignored.
                        var p = pts[0];
                        var db0 = new DBPoint(new Point3d(p.X * esc, p.Y * esc, p.Z * esc));
                        ms.AppendEntity(db0);
                        tr.AddNewlyCreatedDBObject(db0, true);
                        // If setting the layer throws, the error is swallowed and the entity stays
                        // on its default layer.
                        try { db0.Layer = camada; } catch { }
                    }
                    else
                    {
                        var col = new Point3dCollection();
                        foreach (var p in pts) col.Add(new Point3d(p.X * esc, p.Y * esc, p.Z * esc));
                        // Only areas are built as closed polylines; lines stay open.
                        var poly = new Polyline3d(Poly3dType.SimplePoly, col, tipo == "area");
                        ms.AppendEntity(poly);
                        tr.AddNewlyCreatedDBObject(poly, true);
                        try { poly.Layer = camada; } catch { }
                    }
                    n++;
                }
                tr.Commit();
            }
            // The count covers only items actually written, so queued entries with no points are
            // not included.
            doc.Editor.WriteMessage($"\n[Bubbles] {n} medição(ões) salva(s) no desenho.");
        }

        private static void GarantirCamadaMed(Database db, Transaction tr, string nome, short aci)
        {
            // The layer table is opened for write even when the layer already exists, inside the
            // caller's transaction.
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            // Reuses an existing layer with this name, so a second call for the same layer adds
            // nothing and its colour is left unchanged.
            if (lt.Has(nome)) return;
            var ltr = new LayerTableRecord { Name = nome, Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, aci) };
            lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
        }

        // ================ Fotos apos GMBUBBLES ================

        [CommandMethod("GMFOTO")]
        public void Foto()
        {
            if (!LicencaGuarda.Ok()) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Both the loaded E57 data and the viewer must already be set; otherwise the user is
            // told to run GMBUBBLES and nothing else happens.
            if (_dataAtual == null || _viewerAtual == null)
            {
                doc.Editor.WriteMessage("\nRode GMBUBBLES primeiro (para carregar as bolhas do E57).");
                return;
            }
            AbrirFotoLoop(doc);
        }
    }
}
