/*
 * Keeps a local vegetation block catalog and the drawing in step with the portal, and runs a
 * scripted test harness that drives the host's dialogs, ribbon and command line. The catalog
 * helpers merge portal entries with an existing library and erase earlier imports by layer. They
 * also read loose attribute values and find the municipality under the drawing's centre, mapping
 * that centre through the georeference and an inverse UTM projection. Tests start from commands or
 * from environment variables checked by AgendarTesteBotoes, and each waits on Idle or a timer
 * until a document is active. The button test reads a script file line by line, logs each step
 * through Diag and ends by killing the host process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Builds the catalog only from portal entries whose block file pasta\&lt;id&gt;\bloco.dwg
        /// already exists, so entries without a downloaded block are left out. Each kept entry is
        /// filed as category "arvore". Its size is 8 when "porte_m" is missing or null. Its block
        /// and thumbnail paths are the relative id/bloco.dwg and id/thumb.png.
        /// </summary>
        private static void EscreverCatalogoLocal(string pasta, JArray cat)
        {
            List<EspecieVeg> lista = new List<EspecieVeg>();
            foreach (JToken d in cat)
            {
                string id = (string)d["id"];
                if (System.IO.File.Exists(System.IO.Path.Combine(pasta, id, "bloco.dwg")))
                {
                    lista.Add(new EspecieVeg
                    {
                        Id = id,
                        NomeComum = (string)d["nome_comum"],
                        NomeCientifico = (string)d["nome_cientifico"],
                        Categoria = "arvore",
                        PorteM = ((double?)d["porte_m"]).GetValueOrDefault(8d),
                        Arquivo = id + "/bloco.dwg",
                        Thumbnail = id + "/thumb.png",
                        Credito = "catálogo do portal (/vegetacao)"
                    });
                }
            }
            string erro;
            // Loads the library already in the folder. The error text is not used, and a null
            // result just means no older species are carried over.
            VegBiblioteca existente = VegBiblioteca.Carregar(pasta, out erro);
            // Keeps an older species only when no fresh entry has the same Id, so a portal entry
            // replaces the local one. Example: fresh {B, C} and old {A, B} end as {B, C, A}, with
            // B taken from the portal.
            List<EspecieVeg> antigas = existente == null
                ? null
                : existente.Especies.Where(x => lista.All(l => l.Id != x.Id)).ToList();
            if (antigas == null)
            {
                antigas = new List<EspecieVeg>();
            }
            lista.AddRange(antigas);
            // Nothing is written when both lists are empty, which leaves any existing catalog file
            // as it was.
            if (lista.Count > 0)
            {
                VegBiblioteca.EscreverCatalogo(pasta, lista);
            }
        }

        /// <summary>Apaga os blocos importados antes (por layer) — reimportar substitui, nunca duplica.</summary>
        private static int ApagarImportacaoAnterior(Document doc)
        {
            int n = 0;
            // The document is locked because entities are erased from this context. The count
            // returned covers only erased block references.
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    // Matches by layer prefix, ignoring case, so every layer whose name begins
                    // with LayerVegPortal counts. Other entity types on those layers are left
                    // alone.
                    if (br != null && br.Layer.StartsWith(LayerVegPortal, StringComparison.OrdinalIgnoreCase))
                    {
                        // References are opened for read and upgraded only when they match, so
                        // non-matching entities are never opened for write.
                        br.UpgradeOpen();
                        br.Erase();
                        n++;
                    }
                }
                tr.Commit();
            }
            return n;
        }

        /// <summary>
        /// Returns null when the dictionary is null, the key is missing or its value is null. Other
        /// values become text with the invariant culture, so a boxed 2.5 gives "2.5" whatever the
        /// machine locale.
        /// </summary>
        private static string Texto(IDictionary<string, object> a, string k)
        {
            object v;
            if (a == null || !a.TryGetValue(k, out v) || v == null)
            {
                return null;
            }
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Goes through Texto, so a missing key gives null rather than zero. With the invariant
        /// culture and Float style, "12.5" and "1e3" parse to 12.5 and 1000, while "12,5" fails and
        /// yields null.
        /// </summary>
        private static double? Numero(IDictionary<string, object> a, string k)
        {
            double v;
            if (!double.TryParse(Texto(a, k), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v))
            {
                return null;
            }
            return v;
        }

        /// <summary>
        /// Returns null if no entity has measurable extents or the projected point can't be
        /// inverted for this EPSG code. Otherwise the centre's longitude and latitude go to
        /// VegetacaoClient.MunicipioEm to choose among muns.
        /// </summary>
        private static MunicipioVeg MunicipioDoDesenho(List<MunicipioVeg> muns, GeorefTransform georef, int epsg)
        {
            Point2d? centro = CentroDoDesenho();
            if (!centro.HasValue)
            {
                return null;
            }
            // The centre is mapped at elevation 0, and only Item1 and Item2 of the world point are
            // inverted as planar coordinates.
            var mundo = georef.DesenhoParaMundo(centro.Value.X, centro.Value.Y, 0d);
            double lon, lat;
            if (!ProjecaoUtm.TentarInverter(epsg, mundo.Item1, mundo.Item2, out lon, out lat))
            {
                return null;
            }
            return VegetacaoClient.MunicipioEm(muns, lon, lat);
        }

        /// <summary>
        /// Centre of the bounding box of model-space entities in the active document; extents from
        /// (0,0) to (100,50) give (50,25). Returns null when no entity yields extents.
        /// </summary>
        private static Point2d? CentroDoDesenho()
        {
            Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            int n = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    // Stops once 20000 entities with extents have been merged, so on larger
                    // drawings the centre comes from the first 20000 in model-space order.
                    if (n >= 20000)
                    {
                        break;
                    }
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null)
                    {
                        continue;
                    }
                    Extents3d ext;
                    // Entities whose extents can't be computed throw here. They are skipped and
                    // don't count toward n or the 20000 cap.
                    try
                    {
                        ext = ent.GeometricExtents;
                    }
                    catch
                    {
                        continue;
                    }
                    minX = Math.Min(minX, ext.MinPoint.X);
                    minY = Math.Min(minY, ext.MinPoint.Y);
                    maxX = Math.Max(maxX, ext.MaxPoint.X);
                    maxY = Math.Max(maxY, ext.MaxPoint.Y);
                    n++;
                }
                tr.Commit();
            }
            if (n == 0)
            {
                return null;
            }
            return new Point2d((minX + maxX) / 2d, (minY + maxY) / 2d);
        }

        // ===================== Teste de automação do diálogo 3D =====================

        [CommandMethod("GMTESTEBOTOES")]
        public void TesteBotoes()
        {
            // Subscribing to Idle delays the run until the host is idle after the command.
            // TesteBotoesIdle removes itself on its first call, so the test runs once.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += new EventHandler(TesteBotoesIdle);
        }

        /// <summary>
        /// GM_TESTE3D=1 takes precedence over GM_TESTEBOTOES=1. Each variable is cleared before
        /// use, so its test starts once per process. Any exception is swallowed so startup goes on.
        /// </summary>
        public static void AgendarTesteBotoes()
        {
            try
            {
                if (Environment.GetEnvironmentVariable("GM_TESTE3D") == "1")
                {
                    Environment.SetEnvironmentVariable("GM_TESTE3D", null);
                    // The timer ticks every second, but only ticks with an active document count.
                    // On the fifth counted tick (at least about five seconds) the timer is stopped
                    // and disposed, and then the 3D test starts.
                    System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer { Interval = 1000 };
                    int prontos = 0;
                    tm.Tick += (s, e) =>
                    {
                        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
                        {
                            return;
                        }
                        prontos++;
                        if (prontos < 5)
                        {
                            return;
                        }
                        tm.Stop();
                        tm.Dispose();
                        T3("inicio pelo GM_TESTE3D=1 (sem script de abertura)");
                        Comandos.T3Vigia.Iniciar();
                        new Comandos().Teste3DRodar();
                    };
                    tm.Start();
                    return;
                }
                if (Environment.GetEnvironmentVariable("GM_TESTEBOTOES") != "1")
                {
                    return;
                }
                Environment.SetEnvironmentVariable("GM_TESTEBOTOES", null);
                // Unlike the 3D branch, this waits on Idle events for an active document instead
                // of using a timer.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += new EventHandler(TesteBotoesQuandoPronto);
            }
            catch { }
        }

        /// <summary>
        /// Runs on every Idle event until a document is active, and only then unsubscribes. Earlier
        /// calls just return.
        /// </summary>
        private static void TesteBotoesQuandoPronto(object s, EventArgs e)
        {
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
            {
                return;
            }
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= new EventHandler(TesteBotoesQuandoPronto);
            Tb("inicio pelo GM_TESTEBOTOES=1 (sem script de abertura)");
            // TesteBotoesIdle removes its own handler, which was never added on this path;
            // removing an unsubscribed delegate has no effect.
            TesteBotoesIdle(s, e);
        }

        private static void TesteBotoesIdle(object s, EventArgs e)
        {
            // Unsubscribing first keeps the handler one-shot even while TesteBotoesRodar yields
            // back to the message loop.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= new EventHandler(TesteBotoesIdle);
            Comandos.T3Vigia.Iniciar();
            Comandos.TbVigiaForms.Iniciar();
            new Comandos().TesteBotoesRodar();
        }

        private static void Tb(string m)
        {
            Diag.M("BOTOES " + m);
        }

        /// <summary>
        /// Async void, so callers don't wait for it. Any failure before the step loop, such as a
        /// missing teste-botoes.txt, is logged as ERRO, and the run still reaches FIM and the
        /// process kill.
        /// </summary>
        private async void TesteBotoesRodar()
        {
            try
            {
                string base_ = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelbeLia");
                string[] linhas = System.IO.File.ReadAllLines(System.IO.Path.Combine(base_, "teste-botoes.txt"));
                // The first "pasta=" line picks the output folder. Without one, the folder is
                // VelbeLia\_teste_botoes\ZWCAD under My Documents.
                _tbPasta = linhas.Where(l => l.StartsWith("pasta=")).Select(l => l.Substring(6).Trim()).FirstOrDefault()
                    ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "VelbeLia", "_teste_botoes", "ZWCAD");
                System.IO.Directory.CreateDirectory(_tbPasta);
                Tb("inicio cad=ZWCAD pasta=" + _tbPasta + " thread=" + Thread.CurrentThread.ManagedThreadId.ToString());
                // Only the first meaningful line (not blank, not "#", not "pasta=") may be a
                // drawing directive. For "desenho teste.dwg resto", only "teste.dwg" is opened.
                string prim = linhas.Select(x => x.Trim())
                    .FirstOrDefault(x => x.Length > 0 && !x.StartsWith("#") && !x.StartsWith("pasta="));
                if (prim != null && prim.StartsWith("desenho "))
                {
                    // The drawing is prepared with a georeference whose EPSG code is 31982.
                    await T3PrepararDesenho(prim.Substring(8).Split(new[] { ' ' }, 2)[0], new GeorefTransform { Epsg = 31982 });
                    Tb("desenho " + Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name);
                    // Every line that trims to the directive's text is dropped, so the loop below
                    // doesn't replay it.
                    linhas = linhas.Where(x => x.Trim() != prim).ToArray();
                }
                // The original context and thread id are saved in _tbContexto and _tbThread before
                // TbContexto.Instalar replaces the current SynchronizationContext. Continuations
                // of the following awaits then run through the installed context.
                _tbContexto = SynchronizationContext.Current;
                _tbThread = Thread.CurrentThread.ManagedThreadId;
                SynchronizationContext.SetSynchronizationContext(Comandos.TbContexto.Instalar());
                // LOGFILEPATH gets a trailing backslash so the command-line log lands in the
                // output folder. A failure to set it is ignored.
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("LOGFILEPATH", _tbPasta + "\\"); } catch { }
                await TbCmd("._LOGFILEON\n");
                try { Tb("LOGFILE " + Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("LOGFILENAME")?.ToString()); } catch (System.Exception e3) { Tb("LOGFILE ? " + e3.Message); }
                foreach (string linha in linhas)
                {
                    string l = linha.Trim();
                    if (l.Length == 0 || l.StartsWith("#") || l.StartsWith("pasta="))
                    {
                        continue;
                    }
                    // Splits at the first space: "clicar Salvar agora" gives op "clicar" and arg
                    // "Salvar agora". A line with no space is all op, with an empty arg.
                    int sp = l.IndexOf(' ');
                    string op = sp < 0 ? l : l.Substring(0, sp);
                    string arg = sp < 0 ? "" : l.Substring(sp + 1);
                    try
                    {
                        // A step that returns false ends the script. A step that throws is logged
                        // with its line, and the next line still runs.
                        if (!await TbPasso(op, arg))
                        {
                            break;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Tb("ERRO no passo '" + l + "': " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Tb("ERRO " + ex);
            }
            Tb("FIM " + Comandos.T3Vigia.Texto());
            // The host process is killed right after the FIM line, so control never returns to the
            // session.
            Process.GetCurrentProcess().Kill();
        }

        private static Task TbEsperar(int ms)
        {
            return Task.Delay(ms);
        }

        /// <summary>
        /// Sends the text to the active document's command line without echo and waits 200 ms for
        /// the command to start. It then polls CommandInProgress every 50 ms until it is empty or
        /// 20 s have passed, and settles 300 ms more. Each call lasts at least about 0.5 s and
        /// returns after the timeout even if a command is still running.
        /// </summary>
        private static async Task TbCmd(string s)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            doc.SendStringToExecute(s, true, false, false);
            Stopwatch sw = Stopwatch.StartNew();
            await TbEsperar(200);
            while (!string.IsNullOrEmpty(doc.CommandInProgress) && sw.ElapsedMilliseconds < 20000)
            {
                await TbEsperar(50);
            }
            await TbEsperar(300);
        }

        /// <summary>
        /// Turns the two-character escapes \n and \e written in the script into a real newline and
        /// the ESC character.
        /// </summary>
        private static string TbTexto(string s)
        {
            return s.Replace("\\n", "\n").Replace("\\e", "\u001B");
        }

        /// <summary>
        /// Finds a visible top-level window of this process whose class is "#32770" and, when
        /// titulo is given, whose caption contains it, ignoring case. Returns the first match in
        /// enumeration order, or IntPtr.Zero.
        /// </summary>
        private static IntPtr TbNativa(string titulo = null)
        {
            IntPtr achada = IntPtr.Zero;
            uint eu = (uint)Process.GetCurrentProcess().Id;
            TbEnumWindows(delegate (IntPtr h, IntPtr l) {
                uint pid;
                NvPid(h, out pid);
                // Returning true keeps enumerating. Returning false at a match stops the
                // enumeration with achada already set.
                if (pid != eu || !TbVisivel(h))
                {
                    return true;
                }
                var cls = new System.Text.StringBuilder(64);
                TbClasse(h, cls, 64);
                if (cls.ToString() != "#32770")
                {
                    return true;
                }
                if (titulo == null || TbTituloJanela(h).IndexOf(titulo, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    achada = h;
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

        /// <summary>
        /// Compares a control caption with expected text. Ampersands are dropped, newlines become
        /// spaces, CR is removed, both sides are trimmed and case is ignored.
        /// "&amp;Salvar\r\narquivo" therefore matches "salvar arquivo". A null a gives false.
        /// </summary>
        private static bool TbIgual(string a, string b)
        {
            return a != null && string.Equals(
                a.Replace("&", "").Replace("\n", " ").Replace("\r", "").Trim(),
                b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Depth-first preorder: each control is yielded before its descendants. The root itself is
        /// not yielded.
        /// </summary>
        private static IEnumerable<Control> TbTodos(Control c)
        {
            foreach (Control x in c.Controls)
            {
                yield return x;
                foreach (Control d in TbTodos(x))
                {
                    yield return d;
                }
            }
        }

        /// <summary>
        /// First control under f, in TbTodos order, that satisfies f2, or null.
        /// </summary>
        private static Control TbAchar(Form f, Func<Control, bool> f2)
        {
            return TbTodos(f).FirstOrDefault(f2);
        }
        /// <summary>
        /// Counts model-space objects whose runtime class name contains "PointCloud" by reading
        /// ObjectId.ObjectClass, without opening them. On an exception, the count reached so far is
        /// returned.
        /// </summary>
        private static int TbContarNuvens(Database db)
        {
            int n = 0;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId idE in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                    {
                        if (idE.ObjectClass != null && idE.ObjectClass.Name.IndexOf("PointCloud", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            n++;
                        }
                    }
                    // Aborting is enough because nothing is modified.
                    tr.Abort();
                }
            }
            catch { }
            return n;
        }

        // Ativa a aba GEOMUN_TAB e lista os painéis recolhidos.
        private static string TbAtivarAba()
        {
            try
            {
                // ComponentManager is looked up by reflection in any loaded assembly, under a
                // namespace ending in ".Windows", with a public static Ribbon property. Assemblies
                // whose types can't be listed are skipped.
                Type ctl = AppDomain.CurrentDomain.GetAssemblies()
                        .Select(a => { try { return a.GetTypes().FirstOrDefault(t => t.Name == "ComponentManager" && t.Namespace != null && t.Namespace.EndsWith(".Windows")); } catch { return null; } })
                        .FirstOrDefault(t => t != null && t.GetProperty("Ribbon", BindingFlags.Public | BindingFlags.Static) != null);
                object rib = ctl?.GetProperty("Ribbon", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (rib == null)
                {
                    return "faixa NAO achada";
                }
                object tab = null;
                // There is no break, so if several tabs had Id GEOMUN_TAB the last one would be
                // used.
                foreach (object t in (IEnumerable)rib.GetType().GetProperty("Tabs").GetValue(rib))
                {
                    if (t.GetType().GetProperty("Id")?.GetValue(t) as string == "GEOMUN_TAB")
                    {
                        tab = t;
                    }
                }
                if (tab == null)
                {
                    return "aba GEOMUN_TAB NAO achada";
                }
                // Activates the tab through a writable IsActive when there is one, otherwise by
                // assigning the ribbon's ActiveTab.
                PropertyInfo iq = tab.GetType().GetProperty("IsActive");
                if (iq != null && iq.CanWrite)
                {
                    iq.SetValue(tab, true);
                }
                else
                {
                    rib.GetType().GetProperty("ActiveTab")?.SetValue(rib, tab);
                }
                // Collects titles of collapsed panels, with "?" when a panel has no Source. With
                // none collapsed, the result ends in "recolhidos: nenhum".
                List<string> r = new List<string>();
                foreach (object p in (IEnumerable)tab.GetType().GetProperty("Panels").GetValue(tab))
                {
                    object q = p.GetType().GetProperty("IsCollapsed")?.GetValue(p);
                    if (q is bool && (bool)q)
                    {
                        object s = p.GetType().GetProperty("Source")?.GetValue(p);
                        r.Add(s != null ? s.GetType().GetProperty("Title")?.GetValue(s) as string : "?");
                    }
                }
                return "ativa (" + ctl.Namespace + "); recolhidos: " + (r.Count == 0 ? "nenhum" : string.Join(", ", r));
            }
            catch (System.Exception ex)
            {
                return "erro " + ex.Message;
            }
        }

        // Descreve o botão da faixa cujo comando contém o texto dado.
        private static string TbBotaoFaixa(string comando)
        {
            // Uses the same reflective ribbon lookup as TbAtivarAba. ComProp turns a missing
            // property or a throwing getter into null.
            try
            {
                Type ctl = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => { try { return a.GetTypes().FirstOrDefault(t => t.Name == "ComponentManager" && t.Namespace != null && t.Namespace.EndsWith(".Windows")); } catch { return null; } })
                    .FirstOrDefault(t => t != null && t.GetProperty("Ribbon", BindingFlags.Public | BindingFlags.Static) != null);
                object ribbon = ctl?.GetProperty("Ribbon", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (ribbon == null)
                {
                    return "faixa NAO achada";
                }
                object ComProp(object o, string nm)
                {
                    try { return o?.GetType().GetProperty(nm)?.GetValue(o); } catch { return null; }
                }
                foreach (object tab in (IEnumerable)ComProp(ribbon, "Tabs"))
                {
                    if ((ComProp(tab, "Id") as string) != "GEOMUN_TAB")
                    {
                        continue;
                    }
                    foreach (object panel in (IEnumerable)ComProp(tab, "Panels"))
                    {
                        object source = ComProp(panel, "Source");
                        // The explicit stack walks nested Items, so buttons at any depth are
                        // checked. Popping reverses order, so later items are looked at before
                        // earlier ones, and the first match in that order wins.
                        var pilha = new System.Collections.Generic.Stack<object>();
                        foreach (object it in ComProp(source, "Items") as IEnumerable ?? new object[0])
                        {
                            pilha.Push(it);
                        }
                        while (pilha.Count > 0)
                        {
                            object it = pilha.Pop();
                            foreach (object sub in ComProp(it, "Items") as IEnumerable ?? new object[0])
                            {
                                pilha.Push(sub);
                            }
                            // The match is a case-insensitive substring of CommandParameter, so a
                            // shorter command name also matches longer ones that contain it.
                            string ep = ComProp(it, "CommandParameter")?.ToString() ?? "";
                            if (ep.IndexOf(comando, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return "'" + ((ComProp(it, "Text") as string) ?? "").Replace("\n", "\\n")
                                    + "' | dica: " + (ComProp(it, "ToolTip")?.ToString() ?? "(sem)")
                                    + " | ícone " + (ComProp(it, "LargeImage") != null || ComProp(it, "Image") != null ? "sim" : "NAO")
                                    + " | painel " + (ComProp(source, "Title") as string);
                            }
                        }
                    }
                    // Only the first GEOMUN_TAB tab is searched; if the button isn't found there,
                    // the search ends.
                    return "botão NAO achado na aba";
                }
                return "aba GEOMUN_TAB NAO achada";
            }
            catch (System.Exception ex)
            {
                return "erro " + ex.Message;
            }
        }

        /// <summary>
        /// Returns the last visible form in OpenForms order, limited to modal forms when modal is
        /// true, or null if there is none.
        /// </summary>
        private static Form TbTopo(bool modal = false)
        {
            Form tb = null;
            foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray())
            {
                if (f.Visible && (!modal || f.Modal))
                {
                    tb = f;
                }
            }
            return tb;
        }

        /// <summary>
        /// Returns the first visible form whose Text contains titulo, ignoring case. A null Text
        /// counts as empty.
        /// </summary>
        private static Form TbForm(string titulo)
        {
            foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray())
            {
                if (f.Visible && (f.Text ?? "").IndexOf(titulo, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return f;
                }
            }
            return null;
        }

        [CommandMethod("GMTESTEMAPA")]
        public void TesteMapaCarga()
        {
            // Deferred to Idle like GMTESTEBOTOES. TesteMapaIdle removes itself before starting
            // T3Vigia and TesteMapa.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += new EventHandler(TesteMapaIdle);
        }

        private static void TesteMapaIdle(object s, EventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= new EventHandler(TesteMapaIdle);
            Comandos.T3Vigia.Iniciar();
            new Comandos().TesteMapa();
        }

        private static void Tm(string m)
        {
            Diag.M("TESTEMAPA " + m);
        }

        /// <summary>
        /// Turns the wheel n notches over the main window: +120 per notch for positive n, -120 for
        /// negative n, and zero only moves the pointer. The point is the horizontal middle at 45%
        /// of the height, so a window at (0,0)-(1920,1080) gives (960,486).
        /// </summary>
        private static async Task TmRoda(int n)
        {
            IntPtr principal = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            NvTrazerParaFrente(principal);
            await T3Esperar(300);
            RECT r = new RECT();
            NvGetWindowRect(principal, out r);
            int x = (r.L + r.R) / 2, y = r.T + (r.B - r.T) * 45 / 100;
            // Moves and the 80/90 ms sleeps run on a pool thread, keeping Thread.Sleep off the UI
            // thread while the wheel events arrive.
            await Task.Run(() =>
            {
                NvMouseAbs(x, y, 0, 0);
                System.Threading.Thread.Sleep(80);
                for (int i = 0; i < Math.Abs(n); i++)
                {
                    NvMouseAbs(x, y, MeRoda, n > 0 ? 120 : -120);
                    System.Threading.Thread.Sleep(90);
                }
            });
            await T3Esperar(300);
        }

        /// <summary>
        /// Returns the share of the most common colour among pixels sampled from the centre of a
        /// main-window capture. The result is 0 when that share is at most 0.03, and -1 on any
        /// failure. When png is given, the capture is saved there first.
        /// </summary>
        private static double TmVazio(string png)
        {
            try
            {
                using (Bitmap fp = FotoJanela(Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle))
                {
                    if (png != null)
                    {
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(png));
                        fp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    Dictionary<int, int> cores = new Dictionary<int, int>();
                    // Samples every third pixel of the box from 30% to 70% of the width and 28% to
                    // 68% of the height. A 1000x800 capture gives 134 by 107 = 14338 samples.
                    int x0 = fp.Width * 30 / 100, x1 = fp.Width * 70 / 100, z0 = fp.Height * 28 / 100, z1 = fp.Height * 68 / 100;
                    int total = 0;
                    for (int y = z0; y < z1; y += 3)
                    {
                        for (int x = x0; x < x1; x += 3)
                        {
                            Color c = fp.GetPixel(x, y);
                            // Keeps 5 bits per channel packed into a 15-bit key, so close shades
                            // share a bucket. RGB (255,255,255) gives 31·1024 + 31·32 + 31 =
                            // 32767.
                            int k = ((((c.R >> 3) << 10)) + ((c.G >> 3) << 5)) + (c.B >> 3);
                            int n;
                            cores[k] = cores.TryGetValue(k, out n) ? n + 1 : 1;
                            total++;
                        }
                    }
                    // If 10000 of 14338 samples fall in one bucket, the result is about 0.697.
                    double real = (double)cores.Values.Max() / Math.Max(1, total);
                    return real <= 0.03 ? 0 : real;
                }
            }
            catch
            {
                return -1;
            }
        }

        [CommandMethod("GMTESTE3D")]
        public void Teste3D()
        {
            // Same deferral: Teste3DIdle runs once, starts T3Vigia and then Teste3DRodar.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += new EventHandler(Teste3DIdle);
        }

        private static void Teste3DIdle(object s, EventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= new EventHandler(Teste3DIdle);
            Comandos.T3Vigia.Iniciar();
            new Comandos().Teste3DRodar();
        }

        private static void T3(string m)
        {
            Diag.M("TESTE3D " + m);
        }

        /// <summary>
        /// Formats with up to three decimals and drops trailing zeros, using T3Ci: 1.23456 becomes
        /// 1.235 and 2.0 becomes 2, with the separator taken from T3Ci.
        /// </summary>
        private static string T3F(double v)
        {
            return v.ToString("0.###", T3Ci);
        }
    }
}
