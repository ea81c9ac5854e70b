using System;
using System.IO;

namespace GalmeRen.VelbeLia.ZWCAD;

/// <summary>
/// Log em arquivo, SEM risco: só grava, nunca interage com o CAD. Chamem
/// <see cref="M"/> à vontade; depois olhem o arquivo.
///
/// TEM LIMITE de linhas: depois do teto só entram as linhas de AUTOTESTE e AVISO.
/// </summary>
public static class Diag
{
    private static readonly string Arq = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "VelbeLia", "diag-bricscad.log");

    private static readonly object _lk = new();
    private static bool _ini;
    private static int _n;
    [ThreadStatic] private static bool _dentro;

    // No teste automatizado (GM_AUTOTESTE=1) o teto é maior.
    private static readonly int Teto = System.Environment.GetEnvironmentVariable("GM_AUTOTESTE") == "1"
        ? 200000 : 50000;

    public static void M(string msg)
    {
        try
        {
            lock (_lk)
            {
                // _n counts every call, including those that are dropped. With Teto 50000, call
                // number 50002 and later keep only AUTOTESTE and AVISO lines.
                if (_n++ > Teto && !msg.StartsWith("AUTOTESTE", System.StringComparison.Ordinal)
                    && !msg.StartsWith("AVISO", System.StringComparison.Ordinal)) return;
                // Recreating the folder on every write keeps logging working if the folder is
                // deleted while the CAD is running.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Arq));
                System.IO.File.AppendAllText(Arq,
                    System.DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg +
                    (VistaHelper.EmVista && !msg.StartsWith("SetCurrentView")
                     && !msg.Contains("[DURANTE")
                        ? "   <<dentro do SetCurrentView>>" : "") +
                    System.Environment.NewLine);
            }
        }
        catch { }
    }

    /// <summary>
    /// Idempotente. Registra toda exceção não tratada, toda exceção de task não
    /// observada e as exceções de primeira chance cujo stack passa pelo nosso código.
    /// </summary>
    public static void Iniciar()
    {
        // This guard is not under the lock, so two threads that call at the same moment could both
        // attach the handlers.
        if (_ini) return;
        _ini = true;
        M("==== sessao iniciada (" + System.Environment.Version + ") ====");
        try
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                M("NAO TRATADA: " + e.ExceptionObject);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
                M("TASK NAO OBSERVADA: " + e.Exception);
            AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
            {
                if (_dentro) return;
                try
                {
                    _dentro = true;
                    var st = new System.Diagnostics.StackTrace(e.Exception, true).ToString();
                    // Keeps only exceptions that pass through a GalmeRen frame, judged by both the
                    // captured trace and the exception's own trace. Without this filter,
                    // first-chance exceptions from the CAD itself would flood the capped log.
                    if (st.IndexOf("GalmeRen.", System.StringComparison.Ordinal) < 0 &&
                        (e.Exception.StackTrace ?? "").IndexOf("GalmeRen.", System.StringComparison.Ordinal) < 0)
                        return;
                    M("EXCECAO: " + e.Exception.GetType().FullName + ": " + e.Exception.Message
                      + System.Environment.NewLine + st);
                }
                catch { }
                finally { _dentro = false; }
            };
        }
        catch { }
    }
}
