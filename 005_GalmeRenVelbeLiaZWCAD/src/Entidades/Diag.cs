using System;
using System.IO;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using zm = ZwSoft.ZwCAD;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Registrador de diagnóstico mínimo e permanente (diag-zwcad.log em
    /// LocalApplicationData\VelbeLia) + handlers de exceção. Nunca lança
    /// — diagnóstico não pode derrubar o comando.
    /// </summary>
    public static class Diag
    {
        /// <summary>
        /// The log file is per user and per machine, and all sessions append to the same file
        /// without rotation.
        /// </summary>
        private static readonly string Arq = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VelbeLia", "diag-zwcad.log");

        /// <summary>
        /// This flag is not read or written under the lock, so only calls to Iniciar from one
        /// thread are guaranteed to hook the handlers just once.
        /// </summary>
        private static bool _ini;
        private static int _n;
        [ThreadStatic] private static bool _dentro;
        private static readonly object _lk = new object();

        /// <summary>
        /// Registra uma mensagem no diag-zwcad.log. Nunca lança (diag não pode derrubar o comando). Teto de cerca de 3000 registros por sessão — excesso é descartado silenciosamente.
        /// </summary>
        public static void M(string msg)
        {
            try
            {
                lock (_lk)
                {
                    // The counter is checked after incrementing, so messages 0 through 3000 are
                    // written, which is 3001 lines, and everything after that is dropped.
                    if (_n++ > 3000) return;
                    // The folder is created on every call so that a folder deleted during the
                    // session does not stop logging.
                    Directory.CreateDirectory(Path.GetDirectoryName(Arq));
                    File.AppendAllText(Arq,
                        DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>Handlers: exceções do appdomain + tarefas + first-chance do GalmeRen.</summary>
        public static void Iniciar()
        {
            // This guard keeps the handlers from being hooked twice, which would duplicate every
            // log line.
            if (_ini) return; _ini = true;
            M("==== sessao iniciada (" + Environment.Version + ") ====");
            try
            {
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                    M("NAO TRATADA: " + e.ExceptionObject);
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
                    M("TASK NAO OBSERVADA: " + e.Exception);
                // First-chance: só exceções que passam pelo código do GalmeRen.
                AppDomain.CurrentDomain.FirstChanceException += (s, e) =>
                {
                    if (_dentro) return;
                    try
                    {
                        _dentro = true;
                        // The stack trace is taken with file information, and it is built before
                        // the filter because the same text is reused in the message.
                        var st = new System.Diagnostics.StackTrace(e.Exception, true).ToString();
                        // Framework exceptions that never pass through GalmeRen code are skipped
                        // so they do not use up the 3000-line cap.
                        if (st.IndexOf("GalmeRen.", StringComparison.Ordinal) < 0
                            && (e.Exception.StackTrace ?? "").IndexOf("GalmeRen.", StringComparison.Ordinal) < 0)
                            return;
                        // Exceptions thrown inside M are swallowed by its own catch. The outer
                        // catch here protects against failures while building the trace.
                        M("EXCECAO: " + e.Exception.GetType().FullName + ": " + e.Exception.Message
                          + Environment.NewLine + st);
                    }
                    catch { }
                    finally { _dentro = false; }
                };
            }
            catch { }
        }
    }
}
