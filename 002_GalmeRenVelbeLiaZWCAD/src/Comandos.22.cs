using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bricscad.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Application = Bricscad.ApplicationServices.Application;
using Exception = System.Exception;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Teste de diagnostico do SetCurrentView "a frio": cada variante prepara o
        /// desenho de um jeito, mede a troca de vista e imprime o relatorio.
        /// </summary>
        [CommandMethod("GMVISTATESTE")]
        public async void VistaTeste()
        {
            var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            string versao = "";
            try
            {
                // The version text is informational only; if a variable cannot be read the whole
                // string stays empty and the test goes on.
                versao = "BricsCAD " + Bricscad.ApplicationServices.Application.Version
                    + " | ACADVER=" + Bricscad.ApplicationServices.Application.GetSystemVariable("ACADVER")
                    + " | _VERNUM=" + Bricscad.ApplicationServices.Application.GetSystemVariable("_VERNUM")
                    + " | NET " + Environment.Version;
            }
            catch { }
            Diag.M("VistaTeste: " + versao);
            ed.WriteMessage("\n" + versao);
            var pr = ed.GetString("\nDigite o numero da variante (1 a 15) e Enter: ");
            if (pr.Status != PromptStatus.OK) return;
            // Only the number's range is checked by the switch; values outside 1 to 15 fall
            // through to "Variante invalida".
            if (!int.TryParse(pr.StringResult.Trim(), out int variante))
            {
                ed.WriteMessage("\nDigite so o numero, de 1 a 15.");
                return;
            }
            Diag.M("VistaTeste: ==== variante " + variante + " (a frio) ====");

            // variante 2: variaveis de exibicao do desenho (salva/restaura).
            var salvasVar = new[] { "GRIDMODE", "SNAPMODE", "ORTHOMODE", "UCSICON" };
            var salvosValor = new object[salvasVar.Length];

            // A vista fria em si.
            System.Action direto = () =>
            {
                ViewTableRecord v = ed.GetCurrentView();
                v.CenterPoint = new Point2d(VtX, VtY);
                v.Width = VtW;
                v.Height = VtH;
                ed.SetCurrentView(v);
            };

            long ms;
            switch (variante)
            {
                case 1: // a frio (referencia)
                    ms = VtMedir(ed, direto);
                    break;

                case 2: // zera as variaveis de exibicao antes da vista, restaura depois.
                    for (int i = 0; i < salvasVar.Length; i++)
                    {
                        try
                        {
                            // Each value is saved before it is zeroed, so the restore below writes
                            // back only variables that were actually read.
                            salvosValor[i] = Bricscad.ApplicationServices.Application.GetSystemVariable(salvasVar[i]);
                            Bricscad.ApplicationServices.Application.SetSystemVariable(salvasVar[i], 0);
                        }
                        catch { }
                    }
                    ms = VtMedir(ed, direto);
                    for (int i = 0; i < salvasVar.Length; i++)
                    {
                        // Restored even if the measured view change failed inside VtMedir, because
                        // null entries are skipped.
                        try { if (salvosValor[i] != null) Bricscad.ApplicationServices.Application.SetSystemVariable(salvasVar[i], salvosValor[i]); }
                        catch { }
                    }
                    break;

                case 3: // variar em etapas (interpola da vista atual ate a alvo, 8 etapas).
                    ms = VtMedir(ed, () =>
                    {
                        ViewTableRecord v = ed.GetCurrentView();
                        double ix = v.CenterPoint.X, iy = v.CenterPoint.Y, iw = v.Width, ih = v.Height;
                        for (int k = 1; k <= 8; k++)
                        {
                            // p goes 1/8, 2/8 … 1, so the eighth step lands exactly on the target
                            // view; for example step 4 is the midpoint.
                            double p = k / 8.0;
                            v.CenterPoint = new Point2d(ix + (VtX - ix) * p, iy + (VtY - iy) * p);
                            v.Width = iw + (VtW - iw) * p;
                            v.Height = ih + (VtH - ih) * p;
                            var sw = System.Diagnostics.Stopwatch.StartNew();
                            ed.SetCurrentView(v);
                            Diag.M("VistaTeste: etapa " + k + " " + sw.ElapsedMilliseconds + " ms");
                        }
                    });
                    break;

                case 4: // pre-aquecimento: uma vista pequena antes da alvo.
                    long fraca = VtMedir(ed, () =>
                    {
                        ViewTableRecord v = ed.GetCurrentView();
                        v.Width *= 0.99; v.Height *= 0.99;
                        ed.SetCurrentView(v);
                    });
                    VtRelatar(ed, "4a aquecimento pequeno", fraca);
                    ms = VtMedir(ed, direto);
                    break;

                case 5: // enquadrar em vista planta antes.
                    ms = VtMedir(ed, () =>
                    {
                        ViewTableRecord v = ed.GetCurrentView();
                        v.ViewDirection = new Vector3d(0, 0, 1);
                        v.Target = new Point3d(VtX, VtY, 0);
                        // In plan view the view is positioned by Target, so the center becomes 0,0
                        // relative to it.
                        v.CenterPoint = new Point2d(0, 0);
                        v.ViewTwist = 0;
                        v.Width = VtW;
                        v.Height = VtH;
                        ed.SetCurrentView(v);
                    });
                    break;

                case 6: // ZOOM _W disparado pelo CAD via SendStringToExecute.
                    // The invariant culture gives a dot decimal separator, so the ZOOM coordinates
                    // are read correctly in locales that use a comma.
                    System.Globalization.CultureInfo cultLoc = System.Globalization.CultureInfo.InvariantCulture;
                    Diag.M("VistaTeste: 6 ZOOM _W disparado");
                    doc.SendStringToExecute(
                        "_.ZOOM _W " + (VtX - VtW / 2).ToString("F1", cultLoc) + "," + (VtY - VtH / 2).ToString("F1", cultLoc)
                        + " " + (VtX + VtW / 2).ToString("F1", cultLoc) + "," + (VtY + VtH / 2).ToString("F1", cultLoc)
                        + " ", true, false, false);
                    ed.WriteMessage("\n6: _ZOOM disparado; veja se demora/da aviso.");
                    // Returns without a report: the ZOOM runs after this command ends, so its time
                    // cannot be measured here.
                    return;

                case 7: // troca de unidade e IMAGEFRAME com o documento travado, depois a vista.
                    VtVoltar(ed);
                    // INSUNITS is first set to 4 so the change to 6 inside the measurement is a
                    // real change.
                    try { Bricscad.ApplicationServices.Application.SetSystemVariable("INSUNITS", (short)4); } catch { }
                    ms = VtMedir(ed, () =>
                    {
                        using (doc.LockDocument())
                        {
                            try { Bricscad.ApplicationServices.Application.SetSystemVariable("INSUNITS", (short)6); } catch { }
                            try { Bricscad.ApplicationServices.Application.SetSystemVariable("IMAGEFRAME", (short)0); } catch { }
                        }
                        direto();
                    });
                    break;

                case 8: // dialogo modal com um form vazio antes da vista.
                    VtVoltar(ed);
                    using (var falso = new Form { Text = "Teste", Width = 700, Height = 500, StartPosition = FormStartPosition.CenterScreen })
                    {
                        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                        falso.Controls.Add(ok); falso.AcceptButton = ok;
                        Application.ShowModalDialog(falso);
                    }
                    ms = VtMedir(ed, direto);
                    break;

                case 9: // espera fora do contexto do comando antes da vista.
                    VtVoltar(ed);
                    ed.WriteMessage("\nAguardando (fora do contexto do comando)...");
                    // ConfigureAwait(true) resumes on the CAD's UI thread, which the editor calls
                    // that follow need.
                    await Task.Delay(500).ConfigureAwait(true);
                    ms = VtMedir(ed, direto);
                    break;

                case 10: // troca de unidade, espera e vista aplicada pela VistaHelper.
                    VtVoltar(ed);
                    try { Bricscad.ApplicationServices.Application.SetSystemVariable("INSUNITS", (short)4); } catch { }
                    await Task.Delay(500).ConfigureAwait(true);
                    using (doc.LockDocument())
                    {
                        try { Bricscad.ApplicationServices.Application.SetSystemVariable("INSUNITS", (short)6); } catch { }
                        try { Bricscad.ApplicationServices.Application.SetSystemVariable("IMAGEFRAME", (short)0); } catch { }
                    }
                    ms = VtMedir(ed, () =>
                    {
                        var v = ed.GetCurrentView();
                        v.CenterPoint = new Point2d(VtX, VtY);
                        v.Width = VtW;
                        v.Height = VtH;
                        VistaHelper.Aplicar(ed, v);
                    });
                    break;

                case 11: // a vista dentro de ExecuteInCommandContextAsync.
                    VtVoltar(ed);
                    ed.WriteMessage("\nAguardando e entrando no contexto de comando...");
                    await Task.Delay(500).ConfigureAwait(true);
                    Diag.M("VistaTeste 11: CommandInProgress='" + doc.CommandInProgress + "' IsApplicationContext=" + Application.DocumentManager.IsApplicationContext);
                    try
                    {
                        long ms11 = 0;
                        // The measurement runs inside the command context; the report is written
                        // only after that call completes, so ms11 is already filled.
                        await Application.DocumentManager.ExecuteInCommandContextAsync(async o =>
                        {
                            Diag.M("VistaTeste 11 (dentro): CommandInProgress='" + doc.CommandInProgress + "'");
                            ms11 = VtMedir(ed, direto);
                            await Task.CompletedTask;
                        }, null);
                        VtRelatar(ed, "11 ExecuteInCommandContextAsync", ms11);
                    }
                    catch (Exception e11)
                    {
                        Diag.M("VistaTeste 11 excecao: " + e11.Message);
                        ed.WriteMessage("\n11 falhou: " + e11.Message);
                    }
                    return;

                case 12: // a vista num comando proprio (GMVISTAJUMP) disparado por SendStringToExecute.
                    VtVoltar(ed);
                    ed.WriteMessage("\nAguardando e disparando comando GMVISTAJUMP...");
                    await Task.Delay(500).ConfigureAwait(true);
                    // The view is measured in GMVISTAJUMP, which writes its own report, so this
                    // variant returns without one.
                    doc.SendStringToExecute("GMVISTAJUMP ", true, false, false);
                    return;

                case 13: // CacheForm aberto, vista medida antes de fechar o dialogo.
                    VtVoltar(ed);
                    ms = 0;
                    using (var cf = new CacheForm())
                    {
                        Application.ShowModalDialog(cf);
                        // Measured while still inside the using block, so the form is disposed
                        // only after the view change.
                        ms = VtMedir(ed, direto);
                    }
                    break;

                case 14: // CacheForm fechado antes da vista.
                    VtVoltar(ed);
                    using (var cf = new CacheForm())
                    {
                        Application.ShowModalDialog(cf);
                    }
                    ms = VtMedir(ed, direto);
                    break;

                case 15: // MapaFundoForm aberto, vista medida antes de fechar o dialogo.
                    VtVoltar(ed);
                    ms = 0;
                    using (var mf = new MapaFundoForm(null))
                    {
                        Application.ShowModalDialog(mf);
                        ms = VtMedir(ed, direto);
                    }
                    break;

                default:
                    ed.WriteMessage("\nVariante invalida.");
                    return;
            }
            VtRelatar(ed, variante + " (a frio)", ms);
        }

        /// <summary>Subcomando da variante 12 do VistaTeste.</summary>
        [CommandMethod("GMVISTAJUMP")]
        public void VistaJump()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            Diag.M("VistaTeste 12: CommandInProgress='" + doc.CommandInProgress + "'");
            long ms = VtMedir(ed, () =>
            {
                ViewTableRecord v = ed.GetCurrentView();
                v.CenterPoint = new Point2d(VtX, VtY);
                v.Width = VtW;
                v.Height = VtH;
                ed.SetCurrentView(v);
            });
            VtRelatar(ed, "12 via comando (SendStringToExecute)", ms);
        }

        /// <summary>Inicia o teste de botoes no proximo Idle do CAD.</summary>
        [CommandMethod("GMTESTEBOTOES")]
        public void TesteBotoes()
        {
            Application.Idle += TesteBotoesIdle;
        }

        /// <summary>Disparo para os testes sem intervencao: com GM_TESTE3D=1 ou GM_TESTEBOTOES=1
        /// no ambiente, agenda o teste correspondente assim que houver documento ativo.</summary>
        public static void AgendarTesteBotoes()
        {
            try
            {
                if (Environment.GetEnvironmentVariable("GM_TESTE3D") == "1")
                {
                    // The variable is cleared before scheduling so the test is not scheduled a
                    // second time in this process.
                    Environment.SetEnvironmentVariable("GM_TESTE3D", null);
                    var tm = new System.Windows.Forms.Timer { Interval = 1000 };
                    int prontos = 0;
                    tm.Tick += (s, e) =>
                    {
                        if (Application.DocumentManager.MdiActiveDocument == null) return;
                        // Waits for five consecutive one-second ticks with an active document,
                        // about five seconds, before starting, so the CAD has time to finish
                        // opening; ticks with no document return before counting.
                        if (++prontos < 5) return;
                        tm.Stop(); tm.Dispose();
                        T3("inicio pelo GM_TESTE3D=1 (sem script de abertura)");
                        T3Vigia.Iniciar();
                        new Comandos().Teste3DRodar();
                    };
                    tm.Start();
                    return;
                }

                if (Environment.GetEnvironmentVariable("GM_TESTEBOTOES") != "1") return;
                // Cleared first for the same reason: the button test starts at most once per
                // process.
                Environment.SetEnvironmentVariable("GM_TESTEBOTOES", null);
                Application.Idle += TesteBotoesQuandoPronto;
            }
            catch { }
        }

        private static void TesteBotoesQuandoPronto(object s, System.EventArgs e)
        {
            if (Application.DocumentManager.MdiActiveDocument == null) return;
            // Unsubscribes before running so later Idle events do not start the test again.
            Application.Idle -= TesteBotoesQuandoPronto;
            Tb("inicio pelo GM_TESTEBOTOES=1 (sem script de abertura)");
            TesteBotoesIdle(s, e);
        }

        private static void TesteBotoesIdle(object s, System.EventArgs e)
        {
            // Idle fires repeatedly; removing the handler first makes the test run once per
            // GMTESTEBOTOES.
            Application.Idle -= TesteBotoesIdle;
            T3Vigia.Iniciar();
            TbVigiaForms.Iniciar();
            new Comandos().TesteBotoesRodar();
        }

        private static void Tb(string m)
        {
            Diag.M("BOTOES " + m);
        }

        /// <summary>Roda a lista de passos de teste-botoes.txt, registrando cada passo no log,
        /// e encerra o processo ao fim.</summary>
        private async void TesteBotoesRodar()
        {
            try
            {
                var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelbeLia");
                var linhas = File.ReadAllLines(Path.Combine(pasta, "teste-botoes.txt"));
                // A "pasta=" line overrides the output folder, and only the first such line
                // counts; with none, a folder under Documents is used.
                _tbPasta = linhas.Where(l => l.StartsWith("pasta=")).Select(l => l.Substring(6).Trim()).FirstOrDefault()
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "VelbeLia", "_teste_botoes", "BricsCAD");
                Directory.CreateDirectory(_tbPasta);
                Tb("inicio cad=BricsCAD pasta=" + _tbPasta + " thread=" + Environment.CurrentManagedThreadId);

                // Only the first meaningful line may be a "desenho" step; comments, blank lines
                // and "pasta=" lines are skipped when looking for it.
                var prim = linhas.Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0 && !x.StartsWith("#") && !x.StartsWith("pasta="));
                if (prim != null && prim.StartsWith("desenho "))
                {
                    // Only the first space-separated word after "desenho " is used as the drawing
                    // argument, so "desenho a b" passes "a".
                    await T3PrepararDesenho(prim.Substring(8).Split(new[] { ' ' }, 2)[0], new GeorefTransform { Epsg = 31982 });
                    Tb("desenho " + Application.DocumentManager.MdiActiveDocument.Name);
                    // Removes the desenho line, and any other line equal to it, so the step loop
                    // does not run it again.
                    linhas = linhas.Where(x => x.Trim() != prim).ToArray();
                }

                // The current context and thread are saved before a different synchronization
                // context is installed, so later awaits resume through TbContexto.
                _tbContexto = System.Threading.SynchronizationContext.Current;
                _tbThread = Environment.CurrentManagedThreadId;
                System.Threading.SynchronizationContext.SetSynchronizationContext(TbContexto.Instalar());

                // The trailing backslash is appended because the value is used as a folder.
                try { Application.SetSystemVariable("LOGFILEPATH", _tbPasta + "\\"); } catch { }
                await TbCmd("._LOGFILEON\n");
                try { Tb("LOGFILE " + Application.GetSystemVariable("LOGFILENAME")); } catch (Exception e) { Tb("LOGFILE ? " + e.Message); }

                foreach (var raw in linhas)
                {
                    var l = raw.Trim();
                    if (l.Length == 0 || l.StartsWith("#") || l.StartsWith("pasta=")) continue;
                    // A line is split at its first space: the word before is the operation, the
                    // rest, possibly with more spaces, is its argument; with no space, the
                    // argument is empty.
                    int sp = l.IndexOf(' ');
                    string op = sp < 0 ? l : l.Substring(0, sp);
                    string arg = sp < 0 ? "" : l.Substring(sp + 1);
                    // A step that returns false ends the run; a step that throws is logged and the
                    // run goes on to the next line.
                    try { if (!await TbPasso(op, arg)) break; }
                    catch (Exception e) { Tb("ERRO no passo '" + l + "': " + e.GetType().Name + ": " + e.Message); }
                }
            }
            catch (Exception e) { Tb("ERRO " + e); }
            Tb("FIM " + T3Vigia.Texto());
            // The process is always killed at the end, even after an exception, so an unattended
            // run closes the CAD without a save prompt; every log line must be written before this
            // point.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        private static System.Threading.Tasks.Task TbEsperar(int ms) { return System.Threading.Tasks.Task.Delay(ms); }

        /// <summary>Envia o texto ao CAD e espera o comando terminar (ate 20 s).</summary>
        private static async Task TbCmd(string s)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            doc.SendStringToExecute(s, true, false, false);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The first 200 ms gives the CAD time to start the command before CommandInProgress is
            // polled; checking at once could see it still empty.
            await TbEsperar(200);
            // Polls every 50 ms until no command is in progress, giving up after 20 s without an
            // error, so a stuck command only delays the run.
            while (!string.IsNullOrEmpty(doc.CommandInProgress) && sw.ElapsedMilliseconds < 20000)
                await TbEsperar(50);
            // A further 300 ms pause after the command ends, before the next step.
            await TbEsperar(300);
        }

        private static string TbTexto(string s)
        {
            // Turns the escapes "\n" and "\e" from the script file into a newline and an ESC
            // character, for example "ok\n" becomes "ok" followed by a line break.
            return s.Replace("\\n", "\n").Replace("\\e", "\u001B");
        }

        /// <summary>Acha uma caixa de dialogo nativa (#32770) visivel deste processo, opcionalmente pelo titulo.</summary>
        private static IntPtr TbNativa(string titulo = null)
        {
            IntPtr achada = IntPtr.Zero;
            uint eu = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            TbEnumWindows((h, l) =>
            {
                NvPid(h, out uint pid);
                if (pid != eu || !TbVisivel(h)) return true;
                var cls = new System.Text.StringBuilder(64);
                TbClasse(h, cls, 64);
                // "#32770" is the Win32 class name of standard dialog boxes; the title test is a
                // case-insensitive substring match.
                if (cls.ToString() == "#32770"
                    && (titulo == null || TbTituloJanela(h).IndexOf(titulo, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    achada = h;
                    // Returning false stops EnumWindows, so the first matching window found is
                    // returned.
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return achada;
        }

        private static string TbTituloJanela(IntPtr h)
        {
            var sb = new System.Text.StringBuilder(256);
            TbTextoJanela(h, sb, 256);
            return sb.ToString();
        }

        private static bool TbIgual(string a, string b)
        {
            // Ampersands (access-key markers) and line breaks in a are ignored and only a is
            // cleaned, so "&Salvar\nTudo" matches "salvar tudo"; a null a is never equal.
            return a != null && string.Equals(a.Replace("&", "").Replace("\n", " ").Replace("\r", "").Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerable<Control> TbTodos(Control c)
        {
            foreach (Control x in c.Controls)
            {
                yield return x;
                // Recursion yields each control before its children, in depth-first order.
                foreach (var d in TbTodos(x)) yield return d;
            }
        }

        private static Control TbAchar(Form f, Func<Control, bool> cond)
        {
            return TbTodos(f).FirstOrDefault(cond);
        }

        /// <summary>Conta as nuvens de pontos no espaco do modelo.</summary>
        private static int TbContarNuvens(Database db)
        {
            int n = 0;
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var modelo = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in modelo)
                        if (id.ObjectClass != null && id.ObjectClass.Name.IndexOf("PointCloud", StringComparison.OrdinalIgnoreCase) >= 0) n++;
                    // Aborted because the transaction only reads.
                    tr.Abort();
                }
            }
            catch { }
            return n;
        }

        private static string TbAtivarAba()
        {
            try
            {
                // The ribbon's ComponentManager is found by reflection in any loaded assembly
                // whose namespace ends in ".Windows"; assemblies whose types cannot be loaded are
                // skipped.
                var rigAll = System.AppDomain.CurrentDomain.GetAssemblies().Select(a =>
                    { try { return a.GetTypes().FirstOrDefault(t => t.Name == "ComponentManager" && t.Namespace != null && t.Namespace.EndsWith(".Windows")); } catch { return null; } })
                    .FirstOrDefault(t => t != null && t.GetProperty("Ribbon", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public) != null);
                var rig = rigAll?.GetProperty("Ribbon", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.GetValue(null);
                if (rig == null) return "faixa NAO achada";
                object cam = null;
                foreach (var x in (System.Collections.IEnumerable)rig.GetType().GetProperty("Tabs").GetValue(rig))
                    if (x.GetType().GetProperty("Id")?.GetValue(x) as string == "GEOMUN_TAB") cam = x;
                if (cam == null) return "aba GEOMUN_TAB NAO achada";
                var pi = cam.GetType().GetProperty("IsActive");
                // Prefers setting IsActive on the tab; when that property is missing or read-only,
                // ActiveTab on the ribbon is used.
                if (pi != null && pi.CanWrite) pi.SetValue(cam, true);
                else rig.GetType().GetProperty("ActiveTab")?.SetValue(rig, cam);
                var rec = new List<string>();
                foreach (var p in (System.Collections.IEnumerable)cam.GetType().GetProperty("Panels").GetValue(cam))
                {
                    var col = p.GetType().GetProperty("IsCollapsed")?.GetValue(p);
                    // Collects the titles of collapsed panels, with "?" when a panel has no
                    // Source.
                    if ((col is bool b && b)) rec.Add(p.GetType().GetProperty("Source")?.GetValue(p) is var s && s != null ? s.GetType().GetProperty("Title")?.GetValue(s) as string : "?");
                }
                return "ativa (" + rigAll.Namespace + "); recolhidos: " + (rec.Count == 0 ? "nenhum" : string.Join(", ", rec));
            }
            catch (Exception e) { return "erro " + e.Message; }
        }

        /// <summary>Descreve o botao da aba GEOMUN_TAB cujo CommandParameter contem o comando.</summary>
        private static string TbBotaoFaixa(string comando)
        {
            try
            {
                var rigAll = System.AppDomain.CurrentDomain.GetAssemblies().Select(a =>
                    { try { return a.GetTypes().FirstOrDefault(t => t.Name == "ComponentManager" && t.Namespace != null && t.Namespace.EndsWith(".Windows")); } catch { return null; } })
                    .FirstOrDefault(t => t != null && t.GetProperty("Ribbon", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public) != null);
                var rig = rigAll?.GetProperty("Ribbon", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.GetValue(null);
                if (rig == null) return "faixa NAO achada";
                foreach (var x in (System.Collections.IEnumerable)P(rig, "Tabs"))
                {
                    if (P(x, "Id") as string != "GEOMUN_TAB") continue;
                    foreach (var p in (System.Collections.IEnumerable)P(x, "Panels"))
                    {
                        var src = P(p, "Source");
                        var fila = new System.Collections.Generic.Stack<object>();
                        // Items are walked depth-first with a stack, so buttons nested in split
                        // buttons or rows are also found.
                        foreach (var i in (P(src, "Items") as System.Collections.IEnumerable) ?? new object[0]) fila.Push(i);
                        while (fila.Count > 0) { var i = fila.Pop();
                            foreach (var f in (P(i, "Items") as System.Collections.IEnumerable) ?? new object[0]) fila.Push(f);
                            // The first item whose CommandParameter contains the command text,
                            // case-insensitively, is returned, so a short name can match a longer
                            // command.
                            if ((P(i, "CommandParameter")?.ToString() ?? "").IndexOf(comando, StringComparison.OrdinalIgnoreCase) >= 0)
                                return "'" + ((P(i, "Text") as string) ?? "").Replace("\n", "\\n") + "' | dica: " + (P(i, "ToolTip")?.ToString() ?? "(sem)") + " | ícone " + (P(i, "LargeImage") != null || P(i, "Image") != null ? "sim" : "NAO") + " | painel " + (P(src, "Title") as string); }
                    }
                    // Only the first GEOMUN_TAB is searched; if the button is not there the search
                    // stops.
                    return "botão NAO achado na aba";
                }
                return "aba GEOMUN_TAB NAO achada";
            }
            catch (Exception e) { return "erro " + e.Message; }
            // Local helper: a missing property, a null object or a getter that throws all give
            // null, so the walk never stops on a missing member.
            object P(object o, string n) { try { return o?.GetType().GetProperty(n)?.GetValue(o); } catch { return null; } }
        }

        /// <summary>Ultimo form visivel aberto (so os modais, se pedido).</summary>
        private static Form TbTopo(bool modal = false)
        {
            Form topo = null;
            foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray())
                if (f.Visible && (!modal || f.Modal)) topo = f ?? topo;
            return topo;
        }

        private static Form TbForm(string titulo)
        {
            // Returns the first visible form whose title contains the text, case-insensitively.
            foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray()) if (f.Visible && (f.Text ?? "").IndexOf(titulo, StringComparison.OrdinalIgnoreCase) >= 0) return f;
            return null;
        }
    }
}
