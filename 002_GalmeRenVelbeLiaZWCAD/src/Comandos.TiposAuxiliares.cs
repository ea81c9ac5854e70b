/*
 * Supports the extension's commands with helper members and small nested types. An end-to-end
 * insertion test draws a square, sends it to the WFS portal, reads it back, checks the drawing
 * entity and deletes the feature again. Other helpers log drawing summaries and screenshots, and
 * planting helpers share one EstadoPlantio passed by ref, so the species file chosen in UsarDwg is
 * what PlantarEm plants. Insercao3d.Lote is called repeatedly and resumes from its saved position
 * until it returns true. TbContexto and TbVigiaForms use WinForms timers to run queued
 * continuations and record forms on the UI thread.
 */
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Bricscad.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Edicao;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Malha;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Tour;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>Comandos da extensão: nuvem de pontos, cadastro, testes e malhas.</summary>
    public partial class Comandos
    {
        /// <summary>
        /// Lote do teste de inserção: desenha um quadrado de 12 m no centro dos dados, grava no
        /// portal, confere a feição criada e depois a apaga no portal.
        /// </summary>
        private async System.Threading.Tasks.Task TesteVetorInserir(
            GalmeRen.VelbeLia.Core.Api.DatasetGeoNode ds,
            GalmeRen.VelbeLia.Core.Georef.GeorefTransform georef,
            string temaClasse,
            double[] det,
            string tela)
        {
            // tema|classe da fonte.
            var cl = temaClasse.Split('|');
            // The layer comes from CamadaDaFeicao applied to a throwaway Feature holding the
            // dataset name and the split temaClasse; "A|B" gives tema A and classe B, while a
            // string without '|' leaves classe null.
            string layer = GalmeRen.VelbeLia.ZWCAD.Entidades.GeoJsonFactory.CamadaDaFeicao(new GalmeRen.VelbeLia.Core.Models.Feature
            {
                Camada = ds.Alternate,
                Atributos = new Dictionary<string, object> { ["tema"] = cl[0], ["classe"] = cl.Length > 1 ? cl[1] : null }
            });
            // Centro: o ponto dado ou o meio da extensão dos dados.
            var bbox = PluginApp.Capabilities.Extensao(ds.Alternate, georef.Epsg);
            // When det is given, its first two values are the centre. Otherwise the bbox midpoint
            // is used, e.g. MinX 100 and MaxX 300 give dcx 200.
            double dcx = det != null ? det[0] : (bbox.MinX + bbox.MaxX) / 2, dcy = det != null ? det[1] : (bbox.MinY + bbox.MaxY) / 2;
            // Etapa A: quadrado de 12 m de lado em coords de desenho.
            long handle;
            // The document lock and transaction enclose every write, and the layer is ensured
            // before the polyline is assigned to it.
            var doc = Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                GalmeRen.VelbeLia.ZWCAD.Entidades.EntityFactory.GarantirCamada(tr, doc.Database, layer);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                var pl = new Polyline { Layer = layer, Closed = true };
                int i = 0;
                // Offsets of ±6 around the centre are applied in world coordinates, giving a 12 m
                // side, and each corner is then converted to drawing coordinates with Z discarded.
                // For example, centre (200, 500) makes the first corner world (194, 494).
                foreach (var (dx, dy) in new[] { (-6.0, -6.0), (6.0, -6.0), (6.0, 6.0), (-6.0, 6.0) })
                {
                    var (dxx, dyy, _) = georef.MundoParaDesenho(dcx + dx, dcy + dy, 0);
                    pl.AddVertexAt(i++, new Point2d(dxx, dyy), 0, 0, 0);
                }
                // The polyline is appended and registered with the transaction before its handle
                // is read. That handle is the only link used later to find the session feature and
                // to reopen the entity after the awaits.
                ms.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                handle = pl.Handle.Value;
                tr.Commit();
            }
            // The handle is logged in hexadecimal.
            Tv("inserir: desenhado quadrado " + handle.ToString("X") + " em " + layer);
            // Etapa B: grava as novas feições no portal.
            GalmeRen.VelbeLia.ZWCAD.Ui.TemaForm.TesteAuto = tela != null ? tela + "-tema.png" : "";
            int n;
            // n is the count EnviarNovasAsync returns, and it is only logged.
            try { n = await EnviarNovasAsync(PluginApp.Sessao); }
            finally { GalmeRen.VelbeLia.ZWCAD.Ui.TemaForm.TesteAuto = null; }
            // Sempre na thread do CAD antes de mexer no banco.
            await T3Vigia.NaThreadDoCad();
            // A feição gravada traz o gmlId do portal.
            var nova = PluginApp.Sessao.Features.Values.FirstOrDefault(f => f.EntityHandle == handle);
            Tv("inserir: gravados=" + n + " gmlId=" + (nova?.GmlId));
            // If no session feature carries the square's handle, the test stops here, with nothing
            // read back or deleted.
            if (nova == null) return;
            // Lê a feição criada de volta do portal.
            string gf = PluginApp.Wfs.WfsUrl + "?service=WFS&version=2.0.0&request=GetFeature&outputFormat=application/json" +
                        "&srsName=EPSG:31982&typeNames=" + Uri.EscapeDataString(ds.Alternate) + "&featureID=" + Uri.EscapeDataString(nova.GmlId);
            // The portal read is an authenticated GET built from the WFS URL, the dataset name and
            // the new gmlId, both URI-escaped. The null-conditional chain lets absent properties
            // print as empty instead of throwing.
            using (var http = new System.Net.Http.HttpClient())
            {
                var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, gf);
                PluginApp.Auth.Autenticar(req);
                var o = Newtonsoft.Json.Linq.JObject.Parse(await (await http.SendAsync(req)).Content.ReadAsStringAsync());
                var f0 = o["features"]?[0];
                Tv("inserir: no portal tema=" + f0?["properties"]?["tema"] + " classe=" + f0?["properties"]?["classe"] +
                    " geom=" + f0?["geometry"]?["type"] + " 1o vertice=" + f0?["geometry"]?["coordinates"]?[0]?[0]?[0]?.ToString(Newtonsoft.Json.Formatting.None));
            }
            // Camada e XData da entidade no desenho.
            await T3Vigia.NaThreadDoCad();
            // The entity is reopened by its saved handle, and GetObjectId is called with
            // createIfNotFound false. Its layer and the gmlId stored in its XData are logged so
            // they can be compared with the portal copy.
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var eid = doc.Database.GetObjectId(false, new Handle(handle), 0);
                var e = (Entity)tr.GetObject(eid, OpenMode.ForRead);
                Tv("inserir: no desenho camada=" + e.Layer + " xdata=" + XDataHelper.LerGmlId(e));
                tr.Commit();
            }
            // Etapa D: apaga no portal a feição de teste.
            string excl = TransactionBuilder.MontarPorCamada(ds.Alternate, null, null, new[] { nova });
            var r = await PluginApp.Wfs.EnviarTransactionAsync(excl);
            Tv("inserir: objeto de teste apagado no portal: " + r.Excluidos);
        }

        /// <summary>
        /// Walks model space and counts, per layer starting with prefixo (case-insensitive), the
        /// non-text entities, the DBText entities and the entities with their own ByColor colour.
        /// SortedDictionary keeps the log lines in alphabetical layer order.
        /// </summary>
        static void Resumo(Document doc, string prefixo)
        {
            // Using declarations dispose the transaction, then the lock, when the method ends.
            using var _ = doc.LockDocument();
            using var tr = doc.Database.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
            var stats = new SortedDictionary<string, int[]>();   // camada → ents, textos, corPropria
            var rot = new List<string>();
            var cores = new HashSet<string>();
            foreach (ObjectId id in ms)
            {
                Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null || !e.Layer.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase)) continue;
                if (!stats.TryGetValue(e.Layer, out var v)) stats[e.Layer] = v = new int[3];
                // Only the first three rotated texts are kept, with the angle converted from
                // radians to degrees; a rotation of 0.5236 logs as "30". Rotations within 0.01 rad
                // of zero count as unrotated.
                if (e is DBText t) { v[1]++; if (Math.Abs(t.Rotation) > 0.01 && rot.Count < 3) rot.Add(t.TextString + "@" + (t.Rotation * 180 / Math.PI).ToString("0.#")); }
                else v[0]++;
                // The layer prefix is cut off in the colour key, so layer "GEOM_RIO" with prefix
                // "GEOM_" gives "RIO:255,0,0". The HashSet drops repeats, and only six entries are
                // printed.
                if (e.Color.ColorMethod == Teigha.Colors.ColorMethod.ByColor) { v[2]++; cores.Add(e.Layer.Substring(prefixo.Length) + ":" + e.Color.ColorValue.R + "," + e.Color.ColorValue.G + "," + e.Color.ColorValue.B); }
            }
            var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
            foreach (var kv in stats)
            {
                // lt[kv.Key] exists because each key came from an entity on that layer. The logged
                // colour is the layer's own, for comparison with the per-entity colours.
                var ly = (LayerTableRecord)tr.GetObject(lt[kv.Key], OpenMode.ForRead);
                Tv("camada " + kv.Key + " entidades=" + kv.Value[0] + " textos=" + kv.Value[1] + " corPropria=" + kv.Value[2] +
                    " cor=" + ly.Color.ColorValue.R + "," + ly.Color.ColorValue.G + "," + ly.Color.ColorValue.B);
            }
            Tv("rotulos girados: " + string.Join(" | ", rot) + " ; cores proprias: " + string.Join(" ", cores.Take(6)));
            tr.Commit();
        }

        /// <summary>
        /// Creates the folder, captures the main CAD window through FotoJanela and saves a PNG. Any
        /// failure is logged with an ERRO prefix instead of being thrown, so a test run goes on.
        /// </summary>
        static void Foto(string png)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(png));
                using (var bmp = FotoJanela(Application.MainWindow.Handle)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                Tv("print " + png);
            }
            catch (Exception ex) { Tv("ERRO print " + ex.Message); }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the system locale is, and
        /// "0.###" drops trailing zeros. For example, (1.5, 2.12345) gives "1.5,2.123".
        /// </summary>
        internal static string FormatarXy(double x, double y) => x.ToString("0.###", CultureInfo.InvariantCulture) + "," + y.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Null becomes empty, and the text is trimmed, lower-cased and split on spaces with empty
        /// parts dropped. "  Ipê  Amarelo Roxo" gives "ipê amarelo".
        /// </summary>
        internal static string DuasPalavras(string s) =>
            string.Join(" ", (s ?? "").Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(2));

        /// <summary>
        /// Returns 0 unless random rotation is enabled, and otherwise a value in [0, 360). The
        /// shared rnd advances on each call.
        /// </summary>
        static double GiroDaPlanta(ref EstadoPlantio estado)
        {
            if (!estado.giroAleatorio) return 0;
            return estado.rnd.NextDouble() * 360;
        }

        /// <summary>
        /// Only the file name is compared, case-insensitively, so any folder matches; a null path
        /// gives false.
        /// </summary>
        internal static bool EhBlocoLeve(string arq) =>
            string.Equals(Path.GetFileName(arq ?? ""), "bloco-leve.dwg", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The previous PlantioArvore is disposed before it is replaced. The "__leve" suffix gives
        /// the light file a block name different from the full-quality block of the same species.
        /// </summary>
        static void UsarDwg(string arq, ref EstadoPlantio estado)
        {
            estado.plantio?.Dispose();
            estado.plantio = new PlantioArvore(arq, VegBiblioteca.BlocoDe(estado.esp) + (EhBlocoLeve(arq) ? "__leve" : "")) { Ficha = estado.ficha };
            estado.dwg = arq;
        }

        /// <summary>
        /// Only more than 30 plants trigger the check, so 30 does nothing and 31 does, and it is
        /// skipped when the light file is already in use. If the light DWG is absent, a warning is
        /// printed and the current file stays.
        /// </summary>
        static void SugerirLeve(int nPlantas, ref EstadoPlantio estado)
        {
            if (nPlantas <= 30 || EhBlocoLeve(estado.dwg)) return;
            string leve = CatalogoVegetacaoForm.DwgLeve(estado.dwg);
            if (!File.Exists(leve))
            {
                Ed.WriteMessage($"\n  ⚠ São {nPlantas} plantas na qualidade Fotorrealista (~20 mil faces cada): o desenho pode ficar pesado para girar. " +
                    "A qualidade Leve desta espécie ainda não está no portal.");
                return;
            }
            var opc = new PromptKeywordOptions($"\nSão {nPlantas} plantas: usar a qualidade Leve (~4 mil faces cada, gira mais leve)?") { AllowNone = true };
            opc.Keywords.Add("Sim");
            opc.Keywords.Add("Nao");
            opc.Keywords.Default = "Sim";
            // "Sim" is the default, so pressing Enter returns None and switches to the light file
            // just like answering Sim.
            var res = Ed.GetKeywords(opc);
            if (res.Status == PromptStatus.OK && res.StringResult == "Nao")
            {
                Ed.WriteMessage("\n  Fica a Fotorrealista.");
                return;
            }
            // Cancel or any other non-OK, non-None status leaves the current file unchanged.
            if (res.Status != PromptStatus.OK && res.Status != PromptStatus.None) return;
            UsarDwg(leve, ref estado);
            Ed.WriteMessage("\n  Qualidade Leve.");
        }

        /// <summary>
        /// The optional avisosNoPonto callback is evaluated for each point. Its exceptions go to
        /// Diag and count as no warnings, and each distinct warning is printed once per planting
        /// session because avisados.Add is false for repeats.
        /// </summary>
        static void PlantarEm(Point3d p, ref EstadoPlantio estado)
        {
            try
            {
                if (estado.avisosNoPonto != null)
                {
                    List<string> avisos = null;
                    try { avisos = estado.avisosNoPonto.Invoke(p); }
                    catch (Exception ex) { Diag.M("avisos do Catálogo do RS: " + ex.Message); }
                    // The joined warnings, or null when there are none, are stored in the ficha
                    // before Plantar runs for this point.
                    estado.ficha.Avisos = avisos == null || avisos.Count == 0 ? null : string.Join(" ", avisos);
                    foreach (var aviso in avisos ?? new List<string>())
                        if (estado.avisados.Add(aviso)) Ed.WriteMessage("\n  ⚠ " + aviso);
                }
                // The planting uses horizontal scale kxy on X and Y and kz on Z on layer
                // GEOM_VEGETACAO. n is incremented only when Plantar does not throw, and any
                // exception is printed without stopping the caller's loop.
                estado.plantio.Plantar(estado.doc, p, new Scale3d(estado.kxy, estado.kxy, estado.kz), GiroDaPlanta(ref estado), "GEOM_VEGETACAO");
                estado.n++;
            }
            catch (Exception ex) { Ed.WriteMessage("\n  ⚠ " + ex.Message); }
        }

        /// <summary>
        /// Uses the same "0.###" format as FormatarXy, but with the T3Ci culture.
        /// </summary>
        internal static string T3Xy(double x, double y) => x.ToString("0.###", T3Ci) + "," + y.ToString("0.###", T3Ci);

        /// <summary>Uma peça do modelo: DXF com a geometria e, se colorida por vértice, a malha preparada.</summary>
        class Peca3d
        {
            /// <summary>
            /// The DXF path is used for insertion only when Vertice is null.
            /// </summary>
            public string Dxf;
            public MalhaVertice.Preparada Vertice;  // não nulo = modelo colorido por vértice
            public bool Colorida;                   // a peça tem foto
            public readonly List<string> Avisos = new List<string>();
        }

        /// <summary>
        /// Insere as peças de um modelo 3D em lotes limitados por OrcamentoLote3dMs; cada chamada
        /// retoma de onde a anterior parou.
        /// </summary>
        class Insercao3d
        {
            readonly List<Peca3d> _pecas;
            readonly Core.Georef.GeorefTransform _georef;
            readonly ProgressoTarefa _pt;
            int _k;          // próxima peça
            int _pos;        // próxima sub-malha da peça corrente
            public bool Colorida;

            public Insercao3d(List<Peca3d> pecas, Core.Georef.GeorefTransform georef, ProgressoTarefa pt)
            { _pecas = pecas; _georef = georef; _pt = pt; }

            /// <summary>Insere até o orçamento; retorna false se ainda faltar peça.</summary>
            public bool Lote()
            {
                // The stopwatch restarts on each call, and the budget is checked only before a
                // piece. Because of that, the first piece of a call always starts, and a DXF piece
                // can run past the budget.
                var w = System.Diagnostics.Stopwatch.StartNew();
                while (_k < _pecas.Count)
                {
                    if (w.ElapsedMilliseconds >= OrcamentoLote3dMs) return false;
                    var p = _pecas[_k];
                    int total = p.Vertice != null ? p.Vertice.Pecas.Count : 1;
                    // Progress counts finished pieces plus the fraction of sub-meshes done. For
                    // example, _k=2, _pos=5, total=10 and 4 pieces give (2+0.5)/4, which is 62%.
                    _pt?.Pct((int)(100.0 * (_k + (double)_pos / total) / _pecas.Count));
                    _pt?.Detalhe($"peça {_k + 1} de {_pecas.Count}  ·  inserindo no BricsCAD");
                    if (p.Vertice != null)
                    {
                        if (_pos == 0) Ed.WriteMessage($"\n  [malha] inserindo {_k + 1}/{_pecas.Count} (cor por vértice, {total} malhas)...");
                        // MalhaVertice.Inserir receives the time left in the budget and advances
                        // _pos by ref, so the next call resumes at the first uninserted sub-mesh.
                        int n = MalhaVertice.Inserir(p.Vertice, "Modelo 3D Georreferenciado", ref _pos, OrcamentoLote3dMs - w.ElapsedMilliseconds);
                        // Colorida só se colocou alguma malha.
                        if (n > 0 && p.Colorida) Colorida = true;
                        if (_pos < total) return false;     // orçamento esgotado no meio da peça
                        _pos = 0; _k++;
                    }
                    else
                    {
                        Ed.WriteMessage($"\n  [malha] inserindo {_k + 1}/{_pecas.Count}...");
                        // A DXF piece is inserted whole in one step, so it has no partial position
                        // to save.
                        EntityFactory.InserirDxf(p.Dxf, _georef, "Modelo 3D Georreferenciado", true);
                        Colorida |= p.Colorida;
                        _k++;
                    }
                }
                // True means every piece is done, and later calls return true at once because _k
                // already equals the count.
                return true;
            }
        }

        /// <summary>Estado da nuvem sobreposta em um documento.</summary>
        sealed class EstadoNuvem
        {
            public DatasetGeoNode Ds;
            public string Pasta;
            public List<string> Visiveis;
        }

        /// <summary>Repassa o progresso e conclui a tarefa ao chegar a 100%.</summary>
        sealed class ProgressoAuto : IProgress<int>
        {
            private readonly ProgressoTarefa _t;
            private readonly IProgress<int> _tr;
            public ProgressoAuto(ProgressoTarefa t, IProgress<int> tr) { _t = t; _tr = tr; }
            /// <summary>
            /// Every value is forwarded first, and any value of 100 or more concludes the task with
            /// null; repeated reports at 100 call Concluir again.
            /// </summary>
            public void Report(int p) { _tr.Report(p); if (p >= 100) _t.Concluir(null); }
        }

        /// <summary>Resumo das malhas do desenho atual e das suas fotos.</summary>
        sealed class MalhasDoDesenho
        {
            public int Malhas, ComFoto, ComCorPorVertice, CorUnica;
            public int FotosFaltando;
            public double AreaHa;
            public long Triangulos;
            public List<PecaMalha> Pecas = new List<PecaMalha>();
            public Dictionary<string, byte[]> Fotos = new Dictionary<string, byte[]>();
        }

        /// <summary>Objeto desenhado, sua camada e a feição nova correspondente.</summary>
        class ObjetoNovo { public long Handle; public string Camada; public NovaFeicao Feicao; }

        /// <summary>Triângulo com seus vértices e uma cor.</summary>
        sealed class TriCor
        {
            public Point3d A, B, C;
            public System.Drawing.Color Cor;
        }

        /// <summary>Planta no desenho: ficha, ponto de inserção e dimensões.</summary>
        sealed class PlantaDesenho
        {
            public ObjectId Id;
            public FichaPlanta Ficha;
            public Point3d Ponto;
            public double Altura, Copa, GiroGraus;
            public string Camada;
        }

        /// <summary>Uma linha do inventário, agrupado por espécie.</summary>
        sealed class LinhaInventario
        {
            public string Especie, NomeComum, NomeCientifico, Origem;
            public int N;
            public double AlturaMedia, CopaMedia;
        }

        /// <summary>Árvore lida do portal: atributos e coordenadas.</summary>
        sealed class ArvoreWeb
        {
            public IDictionary<string, object> Atributos;
            public double E, N;
        }

        /// <summary>
        /// SynchronizationContext próprio: as continuações entram numa fila drenada na thread da
        /// interface, por BeginInvoke num controle oculto ou pelo timer.
        /// </summary>
        private sealed class TbContexto : System.Threading.SynchronizationContext
        {
            // Fila FIFO com o instante de entrada de cada continuação.
            private readonly System.Collections.Generic.Queue<System.ValueTuple<long, System.Threading.SendOrPostCallback, object>> _fila =
                new System.Collections.Generic.Queue<System.ValueTuple<long, System.Threading.SendOrPostCallback, object>>();
            /// <summary>
            /// These static fields are shared by every use, so all posting goes through one queue,
            /// one hidden control and one timer.
            /// </summary>
            private static TbContexto _eu;
            private static System.Windows.Forms.Control _ui;
            private static System.Windows.Forms.Timer _timer;

            public static TbContexto Instalar()
            {
                // Repeated calls return the same instance without creating another control or
                // timer.
                if (_eu != null) return _eu;
                _eu = new TbContexto();
                _ui = new System.Windows.Forms.Control();   // nunca exibido: é só âncora de execução
                // Creating the control and reading Handle forces its window handle to exist on the
                // installing thread, which is the thread BeginInvoke later runs on.
                _ui.CreateControl();
                _ = _ui.Handle;
                // Every 40 ms the timer drains the queue. With no target window, only items queued
                // 1.5 s ago or earlier run; at clock 10000, an item from 8400 runs and one from
                // 9000 waits.
                _timer = new System.Windows.Forms.Timer { Interval = 40 };
                _timer.Tick += (s, e) =>
                {
                    // Com janela alvo presente drena tudo; senão só o que espera há mais de 1,5 s.
                    _eu.Drenar(TbTopo(true) != null || TbNativa(null) != IntPtr.Zero ? long.MaxValue : _tbRelogio.ElapsedMilliseconds - 1500);
                };
                _timer.Start();
                return _eu;
            }

            public override void Post(System.Threading.SendOrPostCallback d, object state)
            {
                // Each item is stamped with the shared clock under the lock, since Post can be
                // called from any thread.
                lock (_fila) _fila.Enqueue(new System.ValueTuple<long, System.Threading.SendOrPostCallback, object>(Comandos._tbRelogio.ElapsedMilliseconds, d, state));
                try
                {
                    // BeginInvoke asks for a full drain on the UI thread, and its failure is
                    // swallowed because the timer still drains the queue.
                    _ui.BeginInvoke(new System.Action(() => Drenar(long.MaxValue)));
                }
                catch { }   // sem handle: o timer drena a fila depois
            }

            public override void Send(System.Threading.SendOrPostCallback d, object state)
            {
                // On the UI thread the callback runs inline; from any other thread Invoke blocks
                // until it has run there.
                if (!_ui.InvokeRequired) d(state);
                else _ui.Invoke(d, state);
            }

            /// <summary>
            /// Copies return this same instance, so they share the queue.
            /// </summary>
            public override System.Threading.SynchronizationContext CreateCopy() => this;

            /// <summary>
            /// Items are dequeued under the lock but run outside it, so a callback can Post again.
            /// Because the queue is FIFO, the first item newer than ate holds back all the items
            /// behind it.
            /// </summary>
            void Drenar(long ate)
            {
                while (true)
                {
                    System.ValueTuple<long, System.Threading.SendOrPostCallback, object> t;
                    lock (_fila)
                    {
                        if (_fila.Count == 0 || _fila.Peek().Item1 > ate) break;
                        t = _fila.Dequeue();
                    }
                    var prev = System.Threading.SynchronizationContext.Current;
                    // Current is set to this during the callback, so awaits inside it post back
                    // here, and the previous context is restored afterwards. An exception is
                    // logged and the drain continues with the next item.
                    System.Threading.SynchronizationContext.SetSynchronizationContext(this);
                    try { t.Item2(t.Item3); }
                    catch (Exception ex) { Tb("ERRO na continuacao: " + ex.GetType().Name + ": " + ex.Message); }
                    finally { System.Threading.SynchronizationContext.SetSynchronizationContext(prev); }
                }
            }
        }

        private static partial class TbVigiaForms
        {
            private static System.Windows.Forms.Timer _t;
            public static int N;

            public static void Iniciar()
            {
                // Registra cada formulário que aparece e o seu fechamento.
                _t = new System.Windows.Forms.Timer { Interval = 300 };
                // Every 300 ms, OpenForms is copied to an array so that handlers attached during
                // the loop cannot change the collection being iterated.
                _t.Tick += (s, e) =>
                {
                    try
                    {
                        var fs = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToArray();
                        for (int i = 0; i < fs.Length; i++)
                        {
                            var f = fs[i];
                            // _vistos ensures each visible form is registered only once. Removing
                            // a form when it closes lets the same form object be registered again
                            // if it reappears, and the close is logged with its DialogResult.
                            if (!f.Visible || _vistos.Contains(f)) continue;
                            _vistos.Add(f);
                            f.FormClosed += (s2, e2) => { _vistos.Remove(f); Tb("FORM fechado '" + f.Text + "' resultado=" + f.DialogResult); };
                            Registrar(f);
                        }
                    }
                    catch (Exception ex) { Tb("vigia de formularios: " + ex.Message); }
                };
                _t.Start();
            }
        }
    }
}
