using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Autodesk.AutoCAD.Geometry;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    // Visualizador de bubbles 360 do .E57 numa janela não-modal: fica num canto enquanto o CAD
    // continua usável por baixo. Por dentro é um WebView2; a página e seus recursos vêm da pasta
    // do viewer e os dados dos bubbles da pasta de dados, ambas servidas por hosts virtuais.
    //
    // A página pode mandar uma medição ("Salvar no desenho"), que vira polilinha 3D e círculos
    // numa camada própria no Model space, e a direção do olhar, mostrada como seta temporária.
    public class PaletaBolhas : Form
    {
        const string HostAssets = "appassets.geomun";
        const string HostData = "data.geomun";

        static PaletaBolhas _aberta;

        readonly Label _aviso = new Label();
        readonly Timer _vigia = new Timer { Interval = 25000 };   // se o core não inicializa, avisa
        WebView2 _navegador;
        readonly string _e57, _dataDir, _viewerDir;
        int _bubbleInicial;
        bool _pronto;

        // A seta da direção vive como transient — nunca num BlockTableRecord, senão cairia no .dwg.
        readonly System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.Entity> _transDir
            = new System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.Entity>();

        public static void Mostrar(string e57, string dataDir, string viewerDir, int bubbleInicial = -1)
        {
            // Only one window exists at a time; a second call reuses it rather than opening
            // another browser on the same profile folder.
            if (_aberta != null && !_aberta.IsDisposed)
            {
                // Alguém clicou noutro bubble: a página, que continua aberta, pula direto para ele
                _aberta._bubbleInicial = bubbleInicial;
                // Before the core is ready the index is only stored, and AoInicializar puts it in
                // the first URL; after that it is posted to the page as an "abrir" message.
                if (bubbleInicial >= 0 && _aberta._pronto)
                {
                    var core = _aberta._navegador?.CoreWebView2;
                    if (core != null) try { core.PostWebMessageAsString("{\"tipo\":\"abrir\",\"indice\":" + bubbleInicial + "}"); } catch { }
                }
                _aberta.BringToFront();
                _aberta.Activate();
                return;
            }
            _aberta = new PaletaBolhas(e57, dataDir, viewerDir, bubbleInicial);
            _aberta.Show();   // NÃO é modal: o CAD segue usável por baixo
        }

        PaletaBolhas(string e57, string dataDir, string viewerDir, int bubbleInicial)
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

            // Canto direito do monitor principal
            var area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - 20, area.Top + 80);

            _aviso.Dock = DockStyle.Fill;
            _aviso.ForeColor = Estilo.Texto;
            _aviso.BackColor = Estilo.Fundo;
            _aviso.Font = new Font("Segoe UI", 10F);
            _aviso.TextAlign = ContentAlignment.MiddleCenter;
            _aviso.Padding = new Padding(28);
            _aviso.Text = "Abrindo o visualizador de bubbles…";
            Controls.Add(_aviso);

            _vigia.Tick += (s, e) =>
            {
                _vigia.Stop();
                if (!_pronto) MostrarFalha("O motor do WebView2 não respondeu.");
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            IniciarNavegador();
        }

        void IniciarNavegador()
        {
            try
            {
                // O perfil do navegador mora na pasta local do usuário, fora do produto
                string perfil = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalmeRen", "VelbeLia", "webview");
                Directory.CreateDirectory(perfil);

                _navegador = new WebView2
                {
                    Dock = DockStyle.Fill,
                    CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = perfil },
                };
                _navegador.CoreWebView2InitializationCompleted += AoInicializar;
                Controls.Add(_navegador);
                // The label is raised above the browser so the "Abrindo" notice stays visible
                // until initialisation succeeds and hides it.
                _navegador.BringToFront();
                _aviso.BringToFront();

                // The watchdog starts before the async init so that an init that never completes
                // still ends in the failure notice after 25 s; AoInicializar stops it on either
                // outcome.
                _vigia.Start();
                _navegador.EnsureCoreWebView2Async();
            }
            catch (Exception ex)
            {
                MostrarFalha(ex.Message);
            }
        }

        void AoInicializar(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            _vigia.Stop();
            if (!e.IsSuccess)
            {
                MostrarFalha(e.InitializationException?.Message ?? "falha desconhecida");
                return;
            }

            // A página (bubble.html e seus recursos) vem da pasta do viewer
            try
            {
                var core = _navegador.CoreWebView2;
                core.SetVirtualHostNameToFolderMapping(HostAssets, _viewerDir,
                    CoreWebView2HostResourceAccessKind.Allow);

                // A página pede o E57 e os dados dos bubbles por este host
                core.SetVirtualHostNameToFolderMapping(HostData, _dataDir,
                    CoreWebView2HostResourceAccessKind.Allow);
                core.WebMessageReceived += AoReceberMensagem;

                // _pronto is set only after both hosts are mapped and the message handler is
                // attached, so Mostrar and the test helpers never post to a page that cannot
                // answer.
                _pronto = true;
                _aviso.Visible = false;

                string url = "https://" + HostAssets + "/bubble.html"
                    + "?data=https://" + HostData + "/";
                if (_bubbleInicial >= 0)
                    url += "&bubble=" + _bubbleInicial;
                core.Navigate(url);
            }
            catch (Exception ex)
            {
                MostrarFalha(ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Mensagens da página: salvar medição, direção do olhar, pedido de nuvem
        // ------------------------------------------------------------------
        void AoReceberMensagem(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string texto;
            // Messages posted as JSON rather than a string make TryGetWebMessageAsString throw, so
            // the raw JSON text is used instead.
            try { texto = e.TryGetWebMessageAsString(); }
            catch { try { texto = e.WebMessageAsJson; } catch { return; } }
            if (string.IsNullOrEmpty(texto)) return;

            JObject j = null;
            // Text that does not parse leaves j null, tipo becomes empty and the message is
            // ignored by every branch below.
            try { j = JObject.Parse(texto); } catch { }

            string tipo = j?["tipo"]?.ToString() ?? "";

            if (tipo == "salvar")
            {
                try { SalvarNoDesenho(j); }
                catch (Exception ex)
                {
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                            .MdiActiveDocument.Editor.WriteMessage("\n[Bubbles] falha ao salvar: " + ex.Message); }
                    catch { }
                }
                return;
            }
            if (tipo == "olhar")
            {
                // A página mandou a origem e a direção do olhar: a seta acompanha o bubble
                try { AtualizarDirecao(j); }
                catch { }
                return;
            }

            if (tipo != "need-cloud") return;
            // A missing, null or negative index ends here, so no cloud_-1.bin is ever requested.
            int idx = j?["indice"]?.Value<int?>() ?? -1;
            if (idx < 0) return;

            // Gera a nuvem do bubble num arquivo, fora da thread de UI
            string bin = Path.Combine(_dataDir, "cloud_" + idx + ".bin");
            System.Threading.Tasks.Task.Run(() =>
            {
                string erro = null;
                try
                {
                    // An existing file is reused as is, so a cloud is generated at most once per
                    // bubble index and data folder; a partial file left by an earlier failure
                    // would also be taken as done.
                    if (!File.Exists(bin))
                    {
                        // No máximo 300 mil pontos
                        GalmeRen.VelbeLia.Core.Formatos.E57Externo.Cloud(_e57, idx, bin, 300000);
                        Diag.M("GMFOTO: nuvem do bubble " + idx + " ok: "
                            + GalmeRen.VelbeLia.Core.Formatos.E57Externo.Diag);
                    }
                }
                catch (Exception ex)
                {
                    erro = ex.Message;
                    Diag.M("GMFOTO: falha na nuvem do bubble " + idx + ": "
                        + GalmeRen.VelbeLia.Core.Formatos.E57Externo.Diag);
                    string aviso = erro;
                    try { if (!IsDisposed) BeginInvoke(new Action(() => { try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                            .MdiActiveDocument?.Editor.WriteMessage("\n[Bubbles] " + aviso); } catch { } })); }
                    catch { }
                }

                try
                {
                    // This runs on a pool thread, so the reply must go back through BeginInvoke;
                    // if the window closed in between, BeginInvoke throws and the catch below
                    // swallows it.
                    if (IsDisposed) return;
                    BeginInvoke(new Action(() =>
                    {
                        // The page may have been replaced by a failure notice while the cloud was
                        // being built; MostrarFalha clears _pronto and drops the browser, so the
                        // reply is dropped instead of posted to a disposed control.
                        if (!_pronto || _navegador?.CoreWebView2 == null) return;
                        // Mesmo se a geração falhar, manda o aviso — nunca deixa a página na espera eterna.
                        string ok = (erro == null && System.IO.File.Exists(bin)) ? "true" : "false";
                        JObject msg = new JObject { ["tipo"] = "cloud-pronto", ["indice"] = idx, ["ok"] = (ok == "true") };
                        if (erro != null) msg["erro"] = erro;
                        _navegador.CoreWebView2.PostWebMessageAsString(msg.ToString(Formatting.None));
                    }));
                }
                catch { /* janela já foi fechada */ }
            });
        }

        static Autodesk.AutoCAD.GraphicsInterface.TransientManager TM =>
            Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;

        // Pontos da trajetória: [x,y,z] em metros do .e57
        static Point3d[] LerPontos(JObject j)
        {
            var arr = j["pontos"] as JArray;
            // A missing pontos array yields no points and the save is skipped; each item must hold
            // at least three numbers or the cast throws and the save is reported as failed.
            if (arr == null) return new Point3d[0];
            var p = new Point3d[arr.Count];
            for (int i = 0; i < arr.Count; i++)
            {
                var c = arr[i];
                p[i] = new Point3d((double)c[0], (double)c[1], (double)c[2]);
            }
            return p;
        }

        /// <summary>Botão "Salvar no desenho": a página mandou os pontos medidos (em metros do
        /// .e57). Convertidos para unidades do desenho, viram no Model space uma polilinha 3D pelos
        /// pontos (fechada para área; nenhuma para ponto) e um círculo em cada ponto, numa camada
        /// própria criada se faltar.</summary>
        void SalvarNoDesenho(JObject j)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            var pts = LerPontos(j);
            if (pts.Length == 0) return;
            // Any geo value other than "ponto" or "area" is drawn as an open line on the lines
            // layer.
            string geo = j["geo"]?.ToString() ?? "linha";
            double s = Comandos.EscalaMetros(doc.Database);

            // Points arrive in metres; with a drawing in millimetres s is 1000, so (1.2, 0, 3)
            // becomes (1200, 0, 3000).
            if (s != 1.0)
            {
                for (int i = 0; i < pts.Length; i++)
                    pts[i] = new Point3d(pts[i].X * s, pts[i].Y * s, pts[i].Z * s);
            }

            string layer;
            short cor;
            if (geo == "ponto") { layer = CamPontos; cor = 30; }
            else if (geo == "area") { layer = CamAreas; cor = 3; }
            else { layer = CamLinhas; cor = 5; }

            // The call comes from a browser event, not a command, so the document must be locked
            // before writing to its database.
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The layer is created in the same transaction, so it exists before the entities
                // are assigned to it and rolls back with them.
                GarantirCamada(doc.Database, tr, layer, cor);
                var md = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                    Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(doc.Database),
                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);

                // The radius scales with the drawing units: 0.25 m is 250 in a millimetre drawing,
                // giving 0.50 m across.
                double raio = 0.25 * s;        // ~0.50 m de diâmetro

                if (geo != "ponto")
                {
                    // UMA polilinha 3D pelos pontos, fechada quando é área
                    var col = new Point3dCollection();
                    foreach (var p in pts) col.Add(p);
                    var poly = new Autodesk.AutoCAD.DatabaseServices.Polyline3d(
                        Autodesk.AutoCAD.DatabaseServices.Poly3dType.SimplePoly, col, geo == "area");
                    md.AppendEntity(poly);
                    tr.AddNewlyCreatedDBObject(poly, true);
                    // Setting Layer after the entity is in the database; a failure leaves the
                    // entity on the current layer rather than aborting the save.
                    try { poly.Layer = layer; } catch { }
                }

                // Every point gets a circle, including the vertices of lines and areas, and a
                // "ponto" measurement gets circles only.
                foreach (var p in pts)
                {
                    var cil = new Autodesk.AutoCAD.DatabaseServices.Circle(
                        p, Vector3d.ZAxis, raio);
                    md.AppendEntity(cil);
                    tr.AddNewlyCreatedDBObject(cil, true);
                    try { cil.Layer = layer; } catch { }
                }
                tr.Commit();
            }

            doc.Editor.WriteMessage("\n[Bubbles] medição salva no desenho (" + geo + ").");
        }

        // ------------------------------------------------------------------
        // Direção da câmera: seta sólida temporária na origem do bubble, girada no rumo do olhar
        // ------------------------------------------------------------------
        void AtualizarDirecao(JObject j)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var oriT = j["origem"]; var dirT = j["dir"];
            if (oriT == null || dirT == null) return;

            // A origem vem em metros do .e57 e passa pelo fator do desenho
            double s = Comandos.EscalaMetros(doc.Database);
            var ori = new Point3d((double)oriT[0] * s, (double)oriT[1] * s, (double)oriT[2] * s);
            var dire = new Vector3d((double)dirT[0], (double)dirT[1], (double)dirT[2]);
            double hx = dire.X, hy = dire.Y;
            // Only the horizontal part of the direction sets the heading; when it is almost zero,
            // looking straight up or down, the previous arrow stays as it was.
            if (Math.Sqrt(hx * hx + hy * hy) < 1e-6) return;       // direção vertical — sem rumo
            double ang = Math.Atan2(hy, hx);
            double c = Math.Cos(ang), sn = Math.Sin(ang);

            // The old arrow is removed only once a new heading is known, so at most one arrow is
            // on screen.
            LimparTransDir();

            double CL = 0.46 * s;              // comprimento da seta
            double al = 0.18 * s;              // comprimento da ponta
            double aw = 0.14 * s;              // largura da ponta
            double st = 0.055 * s;             // largura da haste
            double e = 0.075 * s;              // espessura (extrusão)
            // Contorno da seta no plano, ao longo do eixo local x, centrado na origem
            double pz = CL / 2 - al, pzAnt = -CL / 2, pzPonta = CL / 2;
            var cont = new double[][]
            {
                new[] { pzAnt,   -st / 2 },
                new[] { pz,      -st / 2 },
                new[] { pz,      -aw / 2 },
                new[] { pzPonta,  0.0    },
                new[] { pz,       aw / 2 },
                new[] { pz,       st / 2 },
                new[] { pzAnt,    st / 2 },
            };

            var regiao = new Autodesk.AutoCAD.DatabaseServices.Polyline();

            for (int k = 0; k < cont.Length; k++)
            {
                // Standard 2D rotation by the heading angle, then translated to the bubble origin.
                double px = c * cont[k][0] - sn * cont[k][1];     // girado no rumo do olhar
                double py = sn * cont[k][0] + c * cont[k][1];
                regiao.AddVertexAt(k, new Point2d(ori.X + px, ori.Y + py), 0, 0, 0);
            }
            regiao.Closed = true;
            // The outline sits half a thickness below the origin, so the extruded solid is centred
            // vertically on it.
            regiao.Elevation = ori.Z - e / 2;
            regiao.Normal = Vector3d.ZAxis;

            Autodesk.AutoCAD.DatabaseServices.Entity alvo = null;    // Solid ou, em falha, a polilinha

            // Region.CreateFromCurves + Solid3d.Extrude
            try
            {
                var crvs = new Autodesk.AutoCAD.DatabaseServices.DBObjectCollection();
                crvs.Add(regiao);
                var regs = Autodesk.AutoCAD.DatabaseServices.Region.CreateFromCurves(crvs);
                if (regs.Count > 0)
                {
                    var r = (Autodesk.AutoCAD.DatabaseServices.Region)regs[0];
                    var sol = new Autodesk.AutoCAD.DatabaseServices.Solid3d();
                    sol.Extrude(r, e, 0.0);
                    r.Dispose();
                    alvo = sol;
                }
                regiao.Dispose();
            }
            catch { alvo = regiao; }   // fallback: a própria polilinha

            // No region came back from the outline, so nothing is drawn and the polyline is left
            // as it is.
            if (alvo == null) return;

            alvo.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(0, 0x7A, 0xFF);
            try
            {
                // DirectShortTerm transients are not stored in the drawing; keeping them in
                // _transDir is what lets LimparTransDir erase and dispose them later.
                TM.AddTransient(alvo,
                    Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectShortTerm,
                    128, new Autodesk.AutoCAD.Geometry.IntegerCollection());
                _transDir.Add(alvo);
            }
            catch { try { alvo.Dispose(); } catch { } }
        }

        // Tira cada transient da tela e depois libera
        void LimparTransDir()
        {
            // Erase and dispose are guarded separately, so a failure on one entity still lets the
            // rest be cleared and the list emptied.
            foreach (var en in _transDir)
            {
                try { TM.EraseTransient(en, new Autodesk.AutoCAD.Geometry.IntegerCollection()); } catch { }
                try { en.Dispose(); } catch { }
            }
            _transDir.Clear();
        }

        // Camadas das medições do Salvar no desenho
        const string CamLinhas = "Bubbles E57 - Linhas Medidas";
        const string CamAreas = "Bubbles E57 - Áreas Medidas";
        const string CamPontos = "Bubbles E57 - Pontos Medidos";

        static void GarantirCamada(Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr, string nome, short aci)
        {
            var lt = (Autodesk.AutoCAD.DatabaseServices.LayerTable)tr.GetObject(
                db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
            // An existing layer is kept as it is, including a colour the user changed.
            if (lt.Has(nome)) return;
            var rec = new Autodesk.AutoCAD.DatabaseServices.LayerTableRecord
            {
                Name = nome,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    Autodesk.AutoCAD.Colors.ColorMethod.ByAci, aci),
            };
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        // Teste: roda JS na página e devolve o retorno como texto
        internal static async System.Threading.Tasks.Task<string> TesteJs(string js)
        {
            var p = _aberta;
            // Returns null when there is no ready page, and "ERRO " plus the message when the
            // script fails.
            if (p == null || p.IsDisposed || !p._pronto || p._navegador?.CoreWebView2 == null) return null;
            try { return await p._navegador.CoreWebView2.ExecuteScriptAsync(js); }
            catch (Exception ex) { return "ERRO " + ex.Message; }
        }

        // Teste: Salvar no desenho sem clique
        internal static void TesteSalvar(JObject j)
        {
            if (_aberta != null && !_aberta.IsDisposed) _aberta.SalvarNoDesenho(j);
        }

        // Teste: fecha a janela, o que também tira os transients da tela
        internal static void TesteFechar()
        {
            try { if (_aberta != null && !_aberta.IsDisposed) _aberta.Close(); } catch { }
        }

        void MostrarFalha(string motivo)
        {
            // Clearing _pronto stops later posts from Mostrar and from pending cloud replies,
            // since the browser is disposed here.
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
            // Removing the handler first keeps repeated failures from attaching AbrirPasta more
            // than once.
            _aviso.Click -= AbrirPasta;
            _aviso.Click += AbrirPasta;
        }

        void AbrirPasta(object sender, EventArgs e)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_dataDir) { UseShellExecute = true }); }
            catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            _vigia.Stop();
            _vigia.Dispose();
            // Transients live outside the drawing, so they must be erased here or the arrow would
            // stay on screen after the window is gone.
            LimparTransDir();
            // Cleared only when it still points here, so the next Mostrar opens a fresh window.
            if (_aberta == this) _aberta = null;
        }
    }
}
