/*
 * Runs one non-modal WinForms window that hosts a WebView2 page and turns the page's messages into
 * drawing changes in the active ZWCAD document. The browser is created only after the window is
 * shown. A 25-second watchdog reports a failure if the engine never finishes starting. Once it is
 * ready, two virtual hosts are mapped onto the viewer folder and the data folder, and the page
 * bubble.html is loaded. A "salvar" message writes a 3D polyline and circles to a layer, and
 * "olhar" redraws a transient extruded arrow. A "need-cloud" message builds cloud_N.bin on a
 * background task and replies "cloud-pronto".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.ApplicationServices.Core;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.GraphicsInterface;
using GalmeRen.VelbeLia.Core.Formatos;
using Application = ZwSoft.ZwCAD.ApplicationServices.Core.Application;
using Color = ZwSoft.ZwCAD.Colors.Color;
using Polyline = ZwSoft.ZwCAD.DatabaseServices.Polyline;
using Region = ZwSoft.ZwCAD.DatabaseServices.Region;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Visualizador de bubbles E57 dentro do ZWCAD, num painel flutuante
    /// não-modal, ao lado do desenho. O JavaScript captura pontos na imagem,
    /// que aqui viram objetos do desenho.
    ///
    /// Navegação sem servidor: os ficheiros do visualizador e a pasta dos bubbles
    /// são mapeados em hosts virtuais do WebView2.
    /// </summary>
    public class PaletaBolhas : Form
    {
        /// <summary>
        /// These names are used both in the folder mappings and in the URL built in AoInicializar,
        /// so the two places must stay in step.
        /// </summary>
        private const string HostAssets = "appassets.geomun";
        private const string HostData = "data.geomun";

        /// <summary>
        /// Holds the single live instance. Mostrar reuses it while it is not disposed, and
        /// OnFormClosed clears it only if it still points at this form.
        /// </summary>
        private static PaletaBolhas _aberta;
        private WebView2 _navegador;
        private readonly Label _aviso = new Label();
        /// <summary>
        /// Watchdog started just before EnsureCoreWebView2Async and stopped by AoInicializar. If it
        /// ticks while _pronto is still false, the window switches to the failure message.
        /// </summary>
        private readonly System.Windows.Forms.Timer _vigia = new System.Windows.Forms.Timer { Interval = 25000 };
        /// <summary>
        /// Transient arrow entities currently on screen, owned by this form. LimparTransDir erases
        /// and disposes each one.
        /// </summary>
        private readonly List<Entity> _transDir = new List<Entity>();

        private readonly string _e57;        // ficheiro E57
        private readonly string _dataDir;    // pasta dos bubbles
        private readonly string _viewerDir;  // ficheiros do visualizador
        /// <summary>
        /// A value of -1 means no initial bubble; only values of 0 or more are added to the URL or
        /// posted to the page.
        /// </summary>
        private int _bubbleInicial;
        /// <summary>
        /// Becomes true only after the host mappings and the message handler are set up, and
        /// MostrarFalha resets it. It gates every post to the page.
        /// </summary>
        private bool _pronto;

        private const string CamLinhas = "Bubbles E57 - Linhas Medidas";
        private const string CamAreas = "Bubbles E57 - Áreas Medidas";
        private const string CamPontos = "Bubbles E57 - Pontos Medidos";

        /// <summary>Abre o visualizador, ou o traz à frente.</summary>
        public static void Mostrar(string e57, string dataDir, string viewerDir, int bubbleInicial = -1)
        {
            // A disposed form falls through to building a new one, so a closed window is never
            // reused.
            if (_aberta != null && !_aberta.IsDisposed)
            {
                _aberta._bubbleInicial = bubbleInicial;
                // When the page is live, bubble 7 is sent as {"tipo":"abrir","indice":7}. If the
                // page is not ready yet, the stored _bubbleInicial is picked up when AoInicializar
                // builds the URL.
                if (bubbleInicial >= 0 && _aberta._pronto && _aberta._navegador?.CoreWebView2 != null)
                {
                    try { _aberta._navegador.CoreWebView2.PostWebMessageAsString("{\"tipo\":\"abrir\",\"indice\":" + bubbleInicial + "}"); } catch { }
                }
                _aberta.BringToFront();
                _aberta.Activate();
                return;
            }
            // The constructor only builds the loading label; the browser starts later, in OnShown.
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

            // Places the window 20 px in from the right edge of the primary screen's working area
            // and 80 px below its top.
            Rectangle t = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(t.Right - Width - 20, t.Top + 80);

            _aviso.Dock = DockStyle.Fill;
            _aviso.ForeColor = Estilo.Texto;
            _aviso.BackColor = Estilo.Fundo;
            _aviso.Font = new Font("Segoe UI", 10F);
            _aviso.TextAlign = ContentAlignment.MiddleCenter;
            _aviso.Padding = new Padding(28);
            _aviso.Text = "Abrindo o visualizador de bubbles…";
            Controls.Add(_aviso);

            // One-shot timer: it stops itself on the first tick, so a failure is reported at most
            // once by this path.
            _vigia.Tick += delegate
            {
                _vigia.Stop();
                if (!_pronto) MostrarFalha("O motor do WebView2 não respondeu.");
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting the browser here means the watchdog counts from the moment the window is
            // visible.
            IniciarNavegador();
        }

        private void IniciarNavegador()
        {
            try
            {
                // Perfil de utilizador do WebView2. Tem de ser um caminho com
                // permissão de escrita — %LOCALAPPDATA% serve.
                string perfil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                             "GalmeRen", "VelbeLia", "webview");
                // The WebView2 user-data folder must exist and be writable; CreateDirectory leaves
                // an existing folder as it is.
                Directory.CreateDirectory(perfil);

                _navegador = new WebView2
                {
                    Dock = DockStyle.Fill,
                    CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = perfil }
                };
                _navegador.CoreWebView2InitializationCompleted += AoInicializar;
                Controls.Add(_navegador);
                // The browser is brought forward first and then the label, so the loading text
                // covers the browser until AoInicializar hides it.
                _navegador.BringToFront();
                _aviso.BringToFront();

                _vigia.Start();
                // This call is not awaited; its result arrives through
                // CoreWebView2InitializationCompleted. Only exceptions thrown synchronously reach
                // the catch below.
                _navegador.EnsureCoreWebView2Async();
            }
            catch (Exception e)
            {
                MostrarFalha(e.Message);
            }
        }

        private void AoInicializar(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // The watchdog is stopped for both success and failure, so a slow but failed start is
            // reported once, with the real exception message.
            _vigia.Stop();
            if (!e.IsSuccess)
            {
                MostrarFalha(e.InitializationException?.Message ?? "falha desconhecida");
                return;
            }

            try
            {
                CoreWebView2 web = _navegador.CoreWebView2;

                // Os ficheiros do visualizador ficam mapeados em appassets.geomun.
                CoreWebView2HostResourceAccessKind Permitir = CoreWebView2HostResourceAccessKind.Allow;
                web.SetVirtualHostNameToFolderMapping(HostAssets, _viewerDir, Permitir);
                // A pasta dos bubbles fica mapeada em data.geomun.
                web.SetVirtualHostNameToFolderMapping(HostData, _dataDir, Permitir);

                // The handler is attached before Navigate, so messages posted by the page during
                // its first load are not lost.
                web.WebMessageReceived += AoReceberMensagem;
                _pronto = true;
                _aviso.Visible = false;

                string url = "https://" + HostAssets + "/bubble.html"
                           + "?data=https://" + HostData + "/";
                if (_bubbleInicial >= 0) url += "&bubble=" + _bubbleInicial;
                web.Navigate(url);
            }
            catch (Exception ex)
            {
                MostrarFalha(ex.Message);
            }
        }

        // --- o JavaScript fala com o desenho --------------------------------

        private void AoReceberMensagem(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string msg;
            // If the page posted a non-string value, the raw JSON text is used instead; if both
            // reads fail, the message is dropped.
            try { msg = e.TryGetWebMessageAsString(); }
            catch
            {
                try { msg = e.WebMessageAsJson; }
                catch { return; }
            }
            if (string.IsNullOrEmpty(msg)) return;

            JObject j = null;
            // Text that is not a JSON object leaves j null, so tipo is empty and the message is
            // ignored.
            try { j = JObject.Parse(msg); } catch { }
            string tipo = j?["tipo"]?.ToString() ?? "";

            // Gravar a medição no desenho.
            if (tipo == "salvar")
            {
                // A failed save is reported on the active document's command line; a failure while
                // reporting is also swallowed.
                try { SalvarNoDesenho(j); }
                catch (Exception ex)
                {
                    try { Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n[Bubbles] falha ao salvar: " + ex.Message); }
                    catch { }
                }
                return;
            }

            // A seta da direção do olhar no desenho.
            if (tipo == "olhar")
            {
                // Arrow errors are ignored, so a bad "olhar" message leaves the previous arrow
                // unchanged or cleared.
                try { AtualizarDirecao(j); } catch { }
                return;
            }

            // Pedido da nuvem de pontos de um bubble.
            if (tipo != "need-cloud") return;

            // A missing or null indice gives -1, which is ignored.
            int idx = j?["indice"]?.ToObject<int?>() ?? -1;
            if (idx < 0) return;
            // The cloud file is cached per bubble: when cloud_<idx>.bin already exists, it is
            // reused without calling E57Externo again.
            string bin = Path.Combine(_dataDir, "cloud_" + idx + ".bin");

            // File generation runs off the UI thread. The editor and the WebView2 are reached only
            // through BeginInvoke back onto the form's thread.
            Task.Run(() =>
            {
                string erro = null;
                try
                {
                    if (!File.Exists(bin))
                    {
                        E57Externo.Cloud(_e57, idx, bin, 300000);
                        Entidades.Diag.M("GMFOTO: nuvem do bubble " + idx + " ok: " + E57Externo.Diag);
                    }
                }
                catch (Exception ex)
                {
                    erro = ex.Message;
                    Entidades.Diag.M("GMFOTO: falha na nuvem do bubble " + idx + ": " + E57Externo.Diag);
                    string aviso = erro;
                    try { if (!IsDisposed) BeginInvoke(new Action(() => { try { Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n[Bubbles] " + aviso); } catch { } })); }
                    catch { }
                }

                try
                {
                    // BeginInvoke on a form that closed meanwhile throws; the outer catch absorbs
                    // that, and no reply is sent.
                    if (IsDisposed) return;
                    BeginInvoke(new Action(() =>
                    {
                        // Checked again on the UI thread, because the browser may have failed or
                        // closed while the cloud was being built.
                        if (!_pronto || _navegador?.CoreWebView2 == null) return;
                        // ok is true only when no exception was raised and the file exists
                        // afterwards. For example, {"tipo":"cloud-pronto","indice":4,"ok":true} is
                        // sent on success, and an "erro" field is added on failure.
                        string ok = erro == null && File.Exists(bin) ? "true" : "false";
                        JObject resp = new JObject { ["tipo"] = "cloud-pronto", ["indice"] = idx, ["ok"] = ok == "true" };
                        if (erro != null) resp["erro"] = erro;
                        _navegador.CoreWebView2.PostWebMessageAsString(resp.ToString(Formatting.None));
                    }));
                }
                catch { }
            });
        }

        // --- seta da direção no CAD -----------------------------------------

        private static TransientManager TM
            => TransientManager.CurrentTransientManager;

        // --- gravar a medição no desenho ------------------------------------

        private static Point3d[] LerPontos(JObject j)
        {
            // Each item of "pontos" is read as [x, y, z]. A missing list gives an empty array,
            // which makes SalvarNoDesenho return without touching the drawing.
            JArray lista = j?["pontos"] as JArray;
            if (lista == null) return new Point3d[0];
            Point3d[] p = new Point3d[lista.Count];
            for (int k = 0; k < lista.Count; k++)
            {
                JToken t = lista[k];
                p[k] = new Point3d((double)t[0], (double)t[1], (double)t[2]);
            }
            return p;
        }

        private void SalvarNoDesenho(JObject j)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Point3d[] pontos = LerPontos(j);
            if (pontos.Length == 0) return;

            // A missing geo is treated as "linha".
            string geo = j?["geo"]?.ToString() ?? "linha";
            // Os pontos vêm em metros; aplica a escala das unidades do desenho.
            double k = Comandos.EscalaMetros(doc.Database);
            // Points arrive in metres. With k = 1000, (1.5, 2, 0) becomes (1500, 2000, 0); when k
            // is 1 the loop is skipped.
            if (k != 1.0)
                for (int q = 0; q < pontos.Length; q++)
                    pontos[q] = new Point3d(pontos[q].X * k, pontos[q].Y * k, pontos[q].Z * k);

            string camada; short cor;
            // "ponto" goes to CamPontos with ACI 30 and "area" to CamAreas with ACI 3. Any other
            // value, including "linha", goes to CamLinhas with ACI 5.
            switch (geo)
            {
                case "ponto": camada = CamPontos; cor = 30; break;
                case "area": camada = CamAreas; cor = 3; break;
                default: camada = CamLinhas; cor = 5; break;
            }

            // The document is locked because this runs from a form event rather than from a
            // command. If anything throws before Commit, the transaction is disposed uncommitted
            // and nothing is written.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The layer must exist before entities are assigned to it below.
                GarantirCamada(doc.Database, tr, camada, cor);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);

                // Marker radius is 0.25 m in drawing units; with k = 1000 it is 250.
                double raio = 0.25 * k;
                if (geo != "ponto")
                {
                    Point3dCollection vertices = new Point3dCollection();
                    foreach (Point3d p in pontos) vertices.Add(p);
                    // The polyline is closed only for "area". Each point also gets a circle below,
                    // so lines and areas carry vertex markers too.
                    Polyline3d poli = new Polyline3d(Poly3dType.SimplePoly, vertices, geo == "area");
                    ms.AppendEntity(poli);
                    tr.AddNewlyCreatedDBObject(poli, true);
                    // Layer is set after the entity joins the database. A failure is ignored, and
                    // the entity stays in the drawing.
                    try { poli.Layer = camada; } catch { }
                }
                foreach (Point3d p in pontos)
                {
                    Circle c = new Circle(p, Vector3d.ZAxis, raio);
                    ms.AppendEntity(c);
                    tr.AddNewlyCreatedDBObject(c, true);
                    try { c.Layer = camada; } catch { }
                }
                tr.Commit();
            }
            doc.Editor.WriteMessage("\n[Bubbles] medição salva no desenho (" + geo + ").");
        }

        private void AtualizarDirecao(JObject j)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // origem is a metre-based [x, y, z] scaled by k. Only the X and Y of dir are used, so
            // the arrow always lies flat.
            JToken pontoT = j["origem"];
            JToken dirT = j["dir"];
            if (pontoT == null || dirT == null) return;

            double k = Comandos.EscalaMetros(doc.Database);

            Point3d pontoFoto = new Point3d((double)pontoT[0] * k, (double)pontoT[1] * k, (double)pontoT[2] * k);
            Vector3d d = new Vector3d((double)dirT[0], (double)dirT[1], 0.0);
            double mod = Math.Sqrt(d.X * d.X + d.Y * d.Y);
            // A direction with almost no horizontal part returns here, before LimparTransDir, so
            // the previous arrow stays on screen.
            if (mod < 1e-6) return;

            // The angle is in radians, measured counterclockwise from +X.
            double rumo = Math.Atan2(d.Y, d.X);
            double ca = Math.Cos(rumo), sa = Math.Sin(rumo);

            // Sizes in metres: total length, head length, width at the head's base
            // (LarguraCanudo), shaft width (LarguraWedge) and thickness. Each is scaled by k
            // below.
            const double CompM = 0.46;
            const double PontaM = 0.18;
            const double LarguraCanudo = 0.14;
            const double LarguraWedge = 0.055;
            const double AltM = 0.075;

            // The old arrow is removed before the new one is built, so a later failure leaves no
            // arrow at all.
            LimparTransDir();

            double comp = CompM * k, ponta = PontaM * k;
            double lc = LarguraCanudo * k, lw = LarguraWedge * k, alt = AltM * k;

            // The arrow is centred on the point. With k = 1: the tail is at -0.23, the head starts
            // at 0.05 and the tip is at 0.23.
            double xA = -comp / 2.0, xFciWedge = comp / 2.0 - ponta, xPonta = comp / 2.0;
            // Seven outline vertices in a local frame whose x axis is the viewing direction: the
            // tail corners, the shaft corners at the head, the head base corners and the tip.
            double[][] v = new double[][]
            {
                new double[] { xA,       -lw / 2.0 },
                new double[] { xFciWedge, -lw / 2.0 },
                new double[] { xFciWedge, -lc / 2.0 },
                new double[] { xPonta,    0         },
                new double[] { xFciWedge, lc / 2.0  },
                new double[] { xFciWedge, lw / 2.0  },
                new double[] { xA,        lw / 2.0  }
            };

            // Fechamos o contorno como Region e extrudamos.
            Polyline pl = new Polyline();
            for (int ver = 0; ver < v.Length; ver++)
            {
                // Each local vertex is rotated by rumo, then moved onto the point's X and Y.
                double mx = pontoFoto.X + v[ver][0] * ca - v[ver][1] * sa;
                double my = pontoFoto.Y + v[ver][0] * sa + v[ver][1] * ca;
                pl.AddVertexAt(ver, new Point2d(mx, my), 0.0, 0.0, 0.0);
            }
            pl.Closed = true;
            // The outline is lowered by half the thickness, so after extrusion by alt the solid is
            // centred vertically on the point.
            pl.Elevation = pontoFoto.Z - alt / 2.0;
            pl.Normal = Vector3d.ZAxis;

            Entity seta = null;
            try
            {
                DBObjectCollection curvas = new DBObjectCollection();
                curvas.Add(pl);
                // The first region is extruded by alt with no taper. If CreateFromCurves returns
                // nothing, seta stays null and nothing is drawn.
                DBObjectCollection regions = Region.CreateFromCurves(curvas);
                if (regions.Count > 0)
                {
                    Region reg = (Region)regions[0];
                    Solid3d solido = new Solid3d();
                    solido.Extrude(reg, alt, 0.0);
                    reg.Dispose();
                    seta = solido;
                }
                pl.Dispose();
            }
            catch
            {
                // If region or solid creation throws, the flat closed polyline is shown instead.
                seta = pl;
            }
            if (seta == null) return;

            seta.Color = Color.FromRgb(0x00, 0x7A, 0xFF);
            try
            {
                // The arrow is tracked in _transDir only after AddTransient succeeds. Otherwise it
                // is disposed here, since nothing else refers to it.
                TM.AddTransient(seta, TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection());
                _transDir.Add(seta);
            }
            catch { try { seta.Dispose(); } catch { } }
        }

        private void LimparTransDir()
        {
            foreach (Entity ent in _transDir)
            {
                // Each entity is erased from the display and then disposed; failures are ignored,
                // so the list is always emptied.
                try { TM.EraseTransient(ent, new IntegerCollection()); } catch { }
                try { ent.Dispose(); } catch { }
            }
            _transDir.Clear();
        }

        private static void GarantirCamada(Database db, Transaction tr, string nome, short aci)
        {
            // The table is opened for write even when the layer already exists.
            LayerTable tabela = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            // An existing layer is left as it is, including its colour.
            if (tabela.Has(nome)) return;
            LayerTableRecord camada = new LayerTableRecord { Name = nome, Color = Color.FromColorIndex(ColorMethod.ByAci, aci) };
            tabela.Add(camada);
            tr.AddNewlyCreatedDBObject(camada, true);
        }

        // --- gancho de teste ------------------------------------------------
        // Executa JS na página viva e devolve o resultado.

        internal static async Task<string> TesteJs(string js)
        {
            PaletaBolhas p = _aberta;
            // Returns null when no window is live or the page is not ready. A script failure comes
            // back as "ERRO " followed by the message, not as an exception.
            if (p == null || p.IsDisposed || !p._pronto || p._navegador?.CoreWebView2 == null) return null;
            try { return await p._navegador.CoreWebView2.ExecuteScriptAsync(js); }
            catch (Exception e) { return "ERRO " + e.Message; }
        }

        internal static void TesteSalvar(JObject j)
        {
            // Unlike the message path, exceptions from SalvarNoDesenho are not caught here and
            // reach the caller.
            if (_aberta != null && !_aberta.IsDisposed) _aberta.SalvarNoDesenho(j);
        }

        internal static void TesteFechar()
        {
            try { if (_aberta != null && !_aberta.IsDisposed) _aberta.Close(); } catch { }
        }

        // --- falha ----------------------------------------------------------

        private void MostrarFalha(string motivo)
        {
            // Clearing _pronto stops later cloud replies and "abrir" posts to the discarded
            // browser.
            _pronto = false;
            if (_navegador != null)
            {
                Controls.Remove(_navegador);
                try { _navegador.Dispose(); } catch { }
                _navegador = null;
            }
            _aviso.Visible = true;
            _aviso.BringToFront();
            _aviso.Text =
                "Não consegui abrir o visualizador aqui dentro.\n\n" + motivo +
                "\n\nCostuma ser a ausência do runtime do WebView2 (Microsoft Edge).\n\n" +
                "Clique aqui para abrir a pasta dos bubbles.";
            _aviso.Cursor = Cursors.Hand;
            // The handler is removed before it is added, so repeated failures leave exactly one
            // AbrirPasta subscription.
            _aviso.Click -= AbrirPasta;
            _aviso.Click += AbrirPasta;
        }

        private void AbrirPasta(object sender, EventArgs e)
        {
            // The data folder is opened through the shell; any error is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_dataDir) { UseShellExecute = true }); }
            catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // The watchdog is stopped and disposed, and the arrow is removed from the drawing view
            // when the window closes.
            _vigia.Stop();
            _vigia.Dispose();
            LimparTransDir();
            // The identity check keeps a newer window's reference from being cleared by an older
            // one closing; after this, Mostrar builds a new window.
            if (_aberta == this) _aberta = null;
        }
    }
}
