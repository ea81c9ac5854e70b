/*
 * Records a diagnostic trail through Diag.M, but only when the GM_GRAVADOR environment variable is
 * "1". It logs system variable changes, the start, end, cancel or failure of each command, and
 * database objects that are appended, modified, erased or unerased. Iniciar subscribes once to
 * application-wide events and wires each open document, and each one later created or activated,
 * through Ligar. Ligar accepts a document only once. Database events pass through Banco, which
 * tags those raised while VistaHelper.EmVista is set. Gpu separately lists the video-related
 * modules loaded in the process.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    public static class Gravador
    {
        /// <summary>
        /// Set before subscribing, so a second Iniciar call, or a call after a failed attempt, does
        /// nothing.
        /// </summary>
        private static bool _ini;
        /// <summary>
        /// Documents already wired. A document can arrive from the initial loop, from
        /// DocumentCreated and from DocumentActivated, so without this set it would get duplicate
        /// handlers.
        /// </summary>
        private static readonly HashSet<Document> _docs = new HashSet<Document>();

        public static void Iniciar()
        {
            if (_ini || Environment.GetEnvironmentVariable("GM_GRAVADOR") != "1") return;
            _ini = true;
            try
            {
                // BricsCAD nao tem SystemVariableChanging: usa o Changed e filtra as voláteis que dão spam.
                Autodesk.AutoCAD.ApplicationServices.Application.SystemVariableChanged += (s, e) =>
                {
                    try
                    {
                        if (Ignorar.Contains(e.Name)) return;
                        // The value is formatted with invariant culture. If reading it throws, an
                        // empty value is logged.
                        var v = ""; try { v = Convert.ToString(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable(e.Name), System.Globalization.CultureInfo.InvariantCulture); } catch { }
                        // Long values are cut: a 120-character path logs only its first 80
                        // characters.
                        if (v.Length > 80) v = v.Substring(0, 80);
                        Diag.M("SYSVAR " + e.Name + "=" + v);
                    }
                    catch { }
                };
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.DocumentCreated += (s, e) => Ligar(e.Document);
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.DocumentActivated += (s, e) => Ligar(e.Document);
                foreach (Document d in Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager) Ligar(d);
                Diag.M("Gravador: ligado");
            }
            catch (Exception ex) { Diag.M("Gravador: falhou ao ligar: " + ex.Message); }
        }

        static void Ligar(Document d)
        {
            // HashSet.Add returns false for a document seen before, so repeated activations attach
            // no new handlers.
            if (d == null || !_docs.Add(d)) return;
            d.CommandWillStart += (s, e) => Diag.M("CMD inicio " + e.GlobalCommandName);
            // If database subscription fails, the failure is logged and the command-end events
            // below are still attached.
            try
            {
                var db = d.Database;
                db.ObjectAppended += (s, e) => Banco("+", e.DBObject);
                db.ObjectModified += (s, e) => Banco("~", e.DBObject);
                // The same event reports both erasing and unerasing, and e.Erased tells them
                // apart.
                db.ObjectErased += (s, e) => Banco(e.Erased ? "-" : "+(unerase)", e.DBObject);
            }
            catch (Exception ex) { Diag.M("Gravador: eventos do banco falharam: " + ex.Message); }
            d.CommandEnded += (s, e) => Diag.M("CMD fim " + e.GlobalCommandName);
            d.CommandCancelled += (s, e) => Diag.M("CMD cancelado " + e.GlobalCommandName);
            d.CommandFailed += (s, e) => Diag.M("CMD falhou " + e.GlobalCommandName);
        }

        static void Banco(string op, DBObject o)
        {
            try { Diag.M("DB " + op + " " + (o == null ? "?" : o.GetType().Name) + (VistaHelper.EmVista ? " [DURANTE SetCurrentView]" : "")); } catch { }
        }

        // Só GPU: nomes dos módulos de vídeo carregados no processo.
        public static string Gpu()
        {
            try
            {
                // Module names are lowercased before prefix matching, then deduplicated and
                // sorted, giving a stable comma-separated list. On error, the exception message is
                // returned prefixed by "?".
                var nv = System.Diagnostics.Process.GetCurrentProcess().Modules.Cast<System.Diagnostics.ProcessModule>().Select(m => m.ModuleName.ToLowerInvariant())
                    .Where(n => n.StartsWith("nv") || n.StartsWith("igd") || n.StartsWith("igx") || n.StartsWith("ig9") || n.StartsWith("ig1") || n.StartsWith("opengl") || n.StartsWith("d3d") || n.StartsWith("dxgi") || n.StartsWith("vulkan"))
                    .Distinct().OrderBy(n => n);
                return string.Join(",", nv);
            }
            catch (Exception ex) { return "?" + ex.Message; }
        }

        // Variáveis voláteis que mudam a cada comando e só poluem o registro.
        static readonly HashSet<string> Ignorar = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "LASTPOINT", "CMDACTIVE", "CMDNAMES", "LASTPROMPT", "DBMOD", "UNDOCTL", "ERRNO", "CMDECHO", "DIASTAT", "NOMUTT" };
    }
}
