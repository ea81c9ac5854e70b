/*
 * Runs a non-modal WinForms window that hosts WebView2, loads a local bubble viewer page and turns
 * the page's postMessage messages into CAD actions. A static reference keeps one window open, so a
 * repeated Mostrar call reuses the open window. OnShown starts the browser and a 25 s watchdog
 * reports failure if initialization never completes. AoInicializar maps two virtual hosts to the
 * viewer and data folders, then navigates. A "salvar" message becomes a 3D polyline and circles in
 * model space, "olhar" draws a transient arrow, and "need-cloud" extracts a point cloud on a
 * worker thread and answers with "cloud-pronto".
 */
using System.Diagnostics;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using Bricscad.ApplicationServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.GraphicsInterface;
using Application = Bricscad.ApplicationServices.Application;
using BdColor = Teigha.Colors.Color;
using BdLayerTable = Teigha.DatabaseServices.LayerTable;
using BdLayerTableRecord = Teigha.DatabaseServices.LayerTableRecord;
using BdPolyline3d = Teigha.DatabaseServices.Polyline3d;
using BdSymbolUtil = Teigha.DatabaseServices.SymbolUtilityServices;
using Document = Bricscad.ApplicationServices.Document;
using Font = System.Drawing.Font;
using Point3d = Teigha.Geometry.Point3d;
using Polyline = Teigha.DatabaseServices.Polyline;
using Region = Teigha.DatabaseServices.Region;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    public class PaletaBolhas : Form
    {
        private const string HostAssets = "appassets.geomun";
        private const string HostData = "data.geomun";

        /// <summary>
        /// The single open window; OnFormClosed clears it only when it still points to the window
        /// being closed.
        /// </summary>
        private static PaletaBolhas? _aberta;
        private WebView2? _navegador;
        private readonly Label _aviso = new();
        /// <summary>
        /// One-shot watchdog; if the 25000 ms elapse before initialization sets _pronto, the
        /// failure message replaces the loading text.
        /// </summary>
        private readonly System.Windows.Forms.Timer _vigia = new() { Interval = 25000 };
        private readonly string _e57, _dataDir, _viewerDir;
        /// <summary>
        /// Index of the bubble to open first; -1 means none, and only values &gt;= 0 are added to
        /// the URL or posted to the page.
        /// </summary>
        private int _bubbleInicial;
        /// <summary>
        /// True only between a successful initialization and MostrarFalha; it gates every message
        /// posted to the page and the test helpers.
        /// </summary>
        private bool _pronto;

        /// <summary>
        /// Abre (ou traz pra frente) a janela do visualizador de bubbles E57. Fica como
        /// palheta não-modal: deixa o mouse de navegação do WebView2 livre e coexiste
        /// com o prompt de comando do CAD.
        /// </summary>
        public static void Mostrar(string e57, string dataDir, string viewerDir, int bubbleInicial = -1)
        {
            if (_aberta is not null && !_aberta.IsDisposed)
            {
                // Stored even when it can't be posted yet, so an initialization still in progress
                // picks it up when AoInicializar builds the URL.
                _aberta._bubbleInicial = bubbleInicial;
                if (bubbleInicial >= 0 && _aberta._pronto && _aberta._navegador?.CoreWebView2 is not null)
                {
                    try
                    {
                        // An already loaded page is told to switch bubble; for index 3 the message
                        // is {"tipo":"abrir","indice":3}. Posting errors are ignored.
                        _aberta._navegador.CoreWebView2.PostWebMessageAsString(
                            "{\"tipo\":\"abrir\",\"indice\":" + bubbleInicial + "}");
                    }
                    catch { }
                }
                _aberta.BringToFront();
                _aberta.Activate();
                return;
            }
            // The constructor is private, so this is the only place a window is created.
            _aberta = new PaletaBolhas(e57, dataDir, viewerDir, bubbleInicial);
            _aberta.Show();
        }

        private PaletaBolhas(string e57, string dataDir, string viewerDir, int bubbleInicial)
        {
            _e57 = e57;
            _dataDir = dataDir;
            _viewerDir = viewerDir;
            _bubbleInicial = bubbleInicial;

            Text = "GeoMunicípios — Bubbles (E57)";
            StartPosition = FormStartPosition.Manual;
            Size = new Size(1024, 780);
            MinimumSize = new Size(560, 420);
            BackColor = Estilo.Fundo;
            ShowInTaskbar = false;
            // encostada à direita da área útil, um pouco abaixo do topo
            var area = Screen.PrimaryScreen!.WorkingArea;
            // For a working area whose right edge is at 1920, the 1024-wide window gets X = 1920 -
            // 1024 - 20 = 876.
            Location = new Point(area.Right - Width - 20, area.Top + 80);

            _aviso.Dock = DockStyle.Fill;
            _aviso.ForeColor = Estilo.Texto;
            _aviso.BackColor = Estilo.Fundo;
            _aviso.Font = new Font("Segoe UI", 10f);
            _aviso.TextAlign = ContentAlignment.MiddleCenter;
            _aviso.Padding = new Padding(28);
            _aviso.Text = "Abrindo o visualizador de bubbles…";
            // The label fills the form and shows status text until the page is ready, or the
            // failure text later.
            Controls.Add(_aviso);

            _vigia.Tick += (s, e) =>
            {
                // Stopped first so the failure is shown only once.
                _vigia.Stop();
                if (!_pronto) MostrarFalha("O motor do WebView2 não respondeu.");
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The browser is created only after the form is shown, when its window handle exists.
            IniciarNavegador();
        }

        private void IniciarNavegador()
        {
            try
            {
                // WebView2 user data folder under the user's LocalApplicationData; it is created
                // if missing.
                var perfil = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "GalmeRen", "VelbeLia", "webview");
                Directory.CreateDirectory(perfil);

                _navegador = new WebView2
                {
                    Dock = DockStyle.Fill,
                    CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = perfil }
                };
                _navegador.CoreWebView2InitializationCompleted += AoInicializar;
                Controls.Add(_navegador);
                _navegador.BringToFront();
                // The browser goes in front, then the label in front of it, so the loading text
                // covers the blank browser until AoInicializar hides it.
                _aviso.BringToFront();
                _vigia.Start();
                // Not awaited; the result arrives through CoreWebView2InitializationCompleted,
                // which the watchdog guards.
                _navegador.EnsureCoreWebView2Async();
            }
            catch (Exception ex) { MostrarFalha(ex.Message); }
        }

        private void AoInicializar(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // Stopped whatever the outcome, so the watchdog can't override a later success or
            // failure.
            _vigia.Stop();
            if (!e.IsSuccess) { MostrarFalha(e.InitializationException?.Message ?? "falha desconhecida"); return; }
            try
            {
                var core = _navegador!.CoreWebView2;
                // Both mappings must exist before Navigate, or the page and its data URLs would
                // not resolve.
                core.SetVirtualHostNameToFolderMapping(HostAssets, _viewerDir,
                    CoreWebView2HostResourceAccessKind.Allow);
                core.SetVirtualHostNameToFolderMapping(HostData, _dataDir,
                    CoreWebView2HostResourceAccessKind.Allow);
                core.WebMessageReceived += AoReceberMensagem;
                // Set before navigating, so a Mostrar call from now on posts "abrir" straight to
                // the page.
                _pronto = true;
                _aviso.Visible = false;
                var url = "https://" + HostAssets + "/bubble.html?data=" + "https://" + HostData + "/";
                if (_bubbleInicial >= 0) url += "&bubble=" + _bubbleInicial;
                core.Navigate(url);
            }
            catch (Exception ex) { MostrarFalha(ex.Message); }
        }

        /// <summary>Mensagens do visualizador chegam pelo postMessage: salvar medição no
        ///  desenho, direção do olhar e pedido da nuvem de um bubble.</summary>
        private void AoReceberMensagem(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json;
            // TryGetWebMessageAsString throws when the page posted a non-string value; the raw
            // JSON is then used instead.
            try { json = e.TryGetWebMessageAsString(); }
            catch
            {
                try { json = e.WebMessageAsJson; }
                catch { return; }
            }
            if (string.IsNullOrEmpty(json)) return;
            JObject? j = null;
            // Invalid JSON leaves j null and tipo empty, so the message falls through every branch
            // and is ignored.
            try { j = JObject.Parse(json); } catch { }
            var tipo = j?["tipo"]?.ToString() ?? "";
            if (tipo == "salvar")
            {
                // j is non-null here because tipo could only be "salvar" after a successful parse.
                try { SalvarNoDesenho(j!); }
                catch (Exception ex)
                {
                    try { Application.DocumentManager.MdiActiveDocument.Editor
                        .WriteMessage("\n[Bubbles] falha ao salvar: " + ex.Message); } catch { }
                }
                return;
            }
            if (tipo == "olhar")
            {
                // o visualizador reportou a direção do olhar da bubble — desenha um
                // marcador transiente na posição, apontando pra onde ela estava olhando
                try { AtualizarDirecao(j!); } catch { }
                return;
            }
            if (tipo != "need-cloud") return;
            // A missing index gives -1 and the request is dropped.
            var idx = (int?)j?["indice"] ?? -1;
            if (idx < 0) return;
            // The cloud is cached per bubble in the data folder, so the page can fetch it through
            // the data host; an existing file is not extracted again.
            var bin = Path.Combine(_dataDir, "cloud_" + idx + ".bin");
            // Extraction runs off the UI thread; everything touching the form or the browser is
            // sent back with BeginInvoke.
            _ = Task.Run(() =>
            {
                string? erro = null;
                try
                {
                    if (!File.Exists(bin))
                    {
                        E57Externo.Cloud(_e57, idx, bin, 300000);
                        Diag.M("GMFOTO: nuvem do bubble " + idx + " ok: " + E57Externo.Diag);
                    }
                }
                catch (Exception ex)
                {
                    erro = ex.Message;
                    Diag.M("GMFOTO: falha na nuvem do bubble " + idx + ": " + E57Externo.Diag);
                    string aviso = erro;
                    // The error is also written to the command line of the active document, on the
                    // UI thread.
                    try { if (!IsDisposed) BeginInvoke(new Action(() => { try { Application.DocumentManager.MdiActiveDocument?.Editor
                        .WriteMessage("\n[Bubbles] " + aviso); } catch { } })); } catch { }
                }
                try
                {
                    // If the window closed while extracting, nothing is posted.
                    if (IsDisposed) return;
                    BeginInvoke(new Action(() =>
                    {
                        // Checked again on the UI thread, because the browser may have failed or
                        // been removed meanwhile.
                        if (!_pronto || _navegador?.CoreWebView2 is null) return;
                        // ok is true only when there was no error and the file exists; the page
                        // gets the error text when there is one.
                        var okj = (erro is null && File.Exists(bin)) ? "true" : "false";
                        var msg = new JObject
                        {
                            ["tipo"] = "cloud-pronto",
                            ["indice"] = idx,
                            ["ok"] = okj == "true"
                        };
                        if (erro is not null) msg["erro"] = erro;
                        _navegador.CoreWebView2.PostWebMessageAsString(msg.ToString(Newtonsoft.Json.Formatting.None));
                    }));
                }
                catch { }
            });
        }

        // ---------------------------------------------- TRANSIENT DA DIREÇÃO DO OLHAR ---

        /// <summary>transient manager do CAD — as linhas de medição ficam no desenho, mas
        ///  o marcador de direção é só orientação temporária, some quando o olhar muda.</summary>
        private static TransientManager TM => TransientManager.CurrentTransientManager;
        /// <summary>
        /// Arrow entities currently shown as transients; this window owns them, and LimparTransDir
        /// erases and disposes them.
        /// </summary>
        private readonly List<Entity> _transDir = new();

        /// <summary>
        /// Expects "pontos" as an array of [x, y, z] arrays; a missing array gives no points, while
        /// a malformed element throws to the caller.
        /// </summary>
        private static Point3d[] LerPontos(JObject j)
        {
            var arr = j["pontos"] as JArray;
            if (arr is null) return Array.Empty<Point3d>();
            var p = new Point3d[arr.Count];
            for (int i = 0; i < arr.Count; i++)
            {
                var t = arr[i];
                p[i] = new Point3d((double)t[0], (double)t[1], (double)t[2]);
            }
            return p;
        }

        /// <summary>Linha/área digitada no visualizador vira objeto REAL no desenho (Polyline3d),
        ///  na camada de medição correspondente. Pontos chegam em metros; o desenho/layout
        ///  do .dwg pode estar em metros, centímetros ou milímetros.</summary>
        private const string CamLinhas = "Bubbles E57 - Linhas Medidas";
        /// <summary>
        /// One layer per geometry type: lines, areas and points.
        /// </summary>
        private const string CamAreas = "Bubbles E57 - Áreas Medidas";
        private const string CamPontos = "Bubbles E57 - Pontos Medidos";

        private void SalvarNoDesenho(JObject j)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            var orig = LerPontos(j);
            if (orig.Length == 0) return;

            var geo = j["geo"]?.ToString() ?? "linha";
            // Points arrive in metres and are multiplied by the drawing's factor; with a factor of
            // 100, (1.5, 2, 0.3) becomes (150, 200, 30).
            var escala = Comandos.EscalaMetros(doc.Database); // m -> unidades do desenho
            if (escala != 1) for (int i = 0; i < orig.Length; i++) orig[i] = new(orig[i].X * escala, orig[i].Y * escala, orig[i].Z * escala);
            string camada;
            short cor;
            // Any geo other than "ponto" or "area" is saved as a line.
            if (geo == "ponto") { camada = CamPontos; cor = 30; } // laranja
            else if (geo == "area") { camada = CamAreas; cor = 3; } // verde
            else { camada = CamLinhas; cor = 5; } // azul
            // The document is locked because the change comes from a palette event, not from a
            // running command.
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The layer must exist before entities are assigned to it below.
                GarantirCamada(doc.Database, tr, camada, cor);
                var ms = (BlockTableRecord)tr.GetObject(
                    BdSymbolUtil.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                // Vertex marker radius is 0.25 m, converted to drawing units.
                var r = 0.25 * escala;
                if (geo != "ponto")
                {
                    var cp = new Point3dCollection();
                    foreach (var q in orig) cp.Add(q);
                    // The polyline is closed only for areas.
                    var poli = new BdPolyline3d(Poly3dType.SimplePoly, cp, geo == "area");
                    ms.AppendEntity(poli);
                    tr.AddNewlyCreatedDBObject(poli, true);
                    try { poli.Layer = camada; } catch { }
                }
                // Every point gets a circle; for "ponto" the circles are the only geometry saved.
                foreach (var p in orig)
                {
                    var c = new Circle(p, Vector3d.ZAxis, r);
                    ms.AppendEntity(c);
                    tr.AddNewlyCreatedDBObject(c, true);
                    try { c.Layer = camada; } catch { }
                }
                tr.Commit();
            }
            doc.Editor.WriteMessage("\n[Bubbles] medição salva no desenho (" + geo + ").");
        }

        /// <summary>Desenha uma flecha da posição da bubble na direção do olhar, como
        ///  transiente — some sozinha na próxima atualização do olhar.</summary>
        private void AtualizarDirecao(JObject j)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            var origem = j["origem"];
            var dir = j["dir"];
            if (origem is null || dir is null) return;

            var escala = Comandos.EscalaMetros(doc.Database);
            // Only the origin is scaled; the direction is used just for its angle.
            var o = new Point3d((double)origem[0] * escala, (double)origem[1] * escala, (double)origem[2] * escala);
            var d = new Vector3d((double)dir[0], (double)dir[1], (double)dir[2]); // já é unitário
            double dx = d.X, dy = d.Y;
            // A direction with almost no horizontal part returns before LimparTransDir, so the
            // previous arrow stays visible.
            if (Math.Sqrt(dx * dx + dy * dy) < 1e-6) return; // olhando reto pro alto — sem flecha útil

            // Heading in the XY plane; a direction of (0, 1, z) gives π/2, so the arrow points
            // along +Y.
            double ang = Math.Atan2(dy, dx);
            double c = Math.Cos(ang), s = Math.Sin(ang);

            // flecha em placa fina: perfil de 7 vértices, centrado na posição e girado
            // na direção do olhar
            LimparTransDir();
            double alcance = 0.46 * escala; // comprimento total da flecha
            double ponta = 0.18 * escala; // comprimento da ponta
            double o0 = 0.14 * escala; // largura da base da ponta
            double o1 = 0.055 * escala; // largura da haste
            double esp = 0.075 * escala;
            // The arrow is centred on the origin; with factor 1, x0 = -0.23, x1 = 0.05 and x2 =
            // 0.23, the tip.
            double x0 = -alcance / 2, x1 = alcance / 2 - ponta, x2 = alcance / 2;
            var forma = new[]
            {
                new[] { x0, -o1 / 2 }, new[] { x1, -o1 / 2 }, new[] { x1, -o0 / 2 },
                new[] { x2, 0.0 },
                new[] { x1,  o0 / 2 }, new[] { x1,  o1 / 2 }, new[] { x0,  o1 / 2 },
            };
            var perfil = new Polyline();
            for (int i = 0; i < forma.Length; i++)
            {
                // Each profile vertex is rotated by the heading and moved to the bubble position.
                var px = o.X + forma[i][0] * c - forma[i][1] * s;
                var py = o.Y + forma[i][0] * s + forma[i][1] * c;
                perfil.AddVertexAt(i, new Point2d(px, py), 0, 0, 0);
            }
            perfil.Closed = true;
            // The profile sits half a thickness below the origin, so the extruded plate is centred
            // on it vertically.
            perfil.Elevation = o.Z - esp / 2;
            perfil.Normal = Vector3d.ZAxis;

            // extruda o perfil em um Solid3d (placa fina); se falhar, fica o próprio perfil
            Entity? ent = null;
            try
            {
                var curvas = new DBObjectCollection { perfil };
                var regs = Region.CreateFromCurves(curvas);
                // If no region comes out, the profile is disposed, ent stays null and nothing is
                // drawn.
                if (regs.Count > 0)
                {
                    var reg = (Region)regs[0];
                    var solido = new Solid3d();
                    solido.Extrude(reg, esp, 0.0);
                    reg.Dispose();
                    ent = solido;
                }
                perfil.Dispose();
            }
            catch { ent = perfil; }

            if (ent is null) return;
            ent.Color = BdColor.FromRgb(0, 122, 255);
            try
            {
                // Drawn as a short-term transient, never added to the database, so it leaves no
                // trace in the drawing.
                TM.AddTransient(ent, TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection());
                _transDir.Add(ent);
            }
            catch { try { ((Teigha.Runtime.DisposableWrapper)ent!).Dispose(); } catch { } }
        }

        private void LimparTransDir()
        {
            foreach (var e in _transDir)
            {
                // Erase and dispose are guarded separately, so one failing entity doesn't keep the
                // rest from being cleared.
                try { TM.EraseTransient(e, new IntegerCollection()); } catch { }
                try { ((Teigha.Runtime.DisposableWrapper)e).Dispose(); } catch { }
            }
            _transDir.Clear();
        }

        private static void GarantirCamada(Database db, Transaction tr, string nome, short aci)
        {
            // An existing layer is left untouched, including its colour; only a missing one is
            // created with the given ACI colour.
            var lt = (BdLayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            if (lt.Has(nome)) return;
            var rec = new BdLayerTableRecord { Name = nome, Color = BdColor.FromColorIndex(Teigha.Colors.ColorMethod.ByAci, aci) };
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        /// <summary>Modo teste: executa um JS na página do visualizador.</summary>
        internal static async Task<string?> TesteJs(string js)
        {
            var w = _aberta;
            // Returns null when no window is ready; exceptions come back as text starting with
            // "ERRO ".
            if (w is null || w.IsDisposed || !w._pronto || w._navegador?.CoreWebView2 is null) return null;
            try { return await w._navegador.CoreWebView2.ExecuteScriptAsync(js); }
            catch (Exception ex) { return "ERRO " + ex.Message; }
        }

        /// <summary>Modo teste: simula a mensagem de "salvar no desenho" que o visualizador manda.</summary>
        internal static void TesteSalvar(JObject j)
        {
            // Runs the same save path as a "salvar" message, on the caller's thread.
            if (_aberta is not null && !_aberta.IsDisposed) _aberta.SalvarNoDesenho(j);
        }

        internal static void TesteFechar()
        {
            try { if (_aberta is not null && !_aberta.IsDisposed) _aberta.Close(); } catch { }
        }

        // ------------------------------------------------------------------- SEM RUNTIME ---

        private void MostrarFalha(string motivo)
        {
            // Cleared first so pending cloud replies and Mostrar stop posting to the browser that
            // is being removed.
            _pronto = false;
            if (_navegador is not null) { Controls.Remove(_navegador); try { _navegador.Dispose(); } catch { } _navegador = null; }
            _aviso.Visible = true;
            _aviso.BringToFront();
            _aviso.Text = "Não consegui abrir o visualizador aqui dentro.\n\n" + motivo +
                          "\n\nCostuma ser a ausência do runtime do WebView2 (Microsoft Edge)." +
                          "\n\nClique aqui para abrir a pasta dos bubbles.";
            _aviso.Cursor = Cursors.Hand;
            // Removing before adding keeps repeated failures from attaching the handler more than
            // once.
            _aviso.Click -= AbrirPasta;
            _aviso.Click += AbrirPasta;
        }

        private void AbrirPasta(object? sender, EventArgs e)
        {
            // The data folder is opened through the shell; errors are ignored.
            try { Process.Start(new ProcessStartInfo(_dataDir) { UseShellExecute = true }); } catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // The watchdog is disposed and the direction arrows are erased along with the window,
            // and the static reference is cleared only if it still points here.
            _vigia.Stop();
            _vigia.Dispose();
            LimparTransDir();
            if (ReferenceEquals(_aberta, this)) _aberta = null;
        }
    }
}
