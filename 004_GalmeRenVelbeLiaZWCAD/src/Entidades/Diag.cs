namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Log de diagnóstico em %LOCALAPPDATA%\VelbeLia\diag-autocad.log: exceções não tratadas, de Task não
/// observadas e as que passam pelo código do plugin.</summary>
public static class Diag
{
    private static readonly string Arq = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelbeLia", "diag-autocad.log");
    private static readonly object _lk = new();
    private static bool _ini;
    private static int _n;
    [ThreadStatic] private static bool _dentro;

    public static void M(string msg)
    {
        try
        {
            lock (_lk)
            {
                // Once the counter passes 3000, every later message is dropped for the rest of the
                // session.
                if (_n++ > 3000) return; // trava: um loop de exceção não pode encher o disco
                Directory.CreateDirectory(Path.GetDirectoryName(Arq)!);
                // The timestamp has only the time of day, so the log file keeps growing across
                // sessions.
                File.AppendAllText(Arq, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + Environment.NewLine);
            }
        }
        catch
        {
            /* diagnóstico nunca derruba o appload */
        }
    }

    public static void Iniciar()
    {
        // The handlers are added only once, so calling this again would not duplicate log lines.
        if (_ini) return;
        _ini = true;
        M("==== sessao iniciada (" + Environment.Version + ") ====");
        try
        {
            // Exceção não tratada no domínio.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => M("NAO TRATADA: " + e.ExceptionObject);
            // Exceção de Task não observada.
            TaskScheduler.UnobservedTaskException += (_, e) => M("TASK NAO OBSERVADA: " + e.Exception);
            // Primeira chance de TODA exceção. Filtra as que não passam no nosso código,
            // senão o log vira ruído de XmlSerializer/COM.
            AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
            {
                if (_dentro) return;
                try
                {
                    _dentro = true;
                    var pilha = new System.Diagnostics.StackTrace(e.Exception, true).ToString();
                    // An exception is logged only if the "GalmeRen." namespace appears in the
                    // captured trace or in its own StackTrace. This keeps out the noise of
                    // exceptions the host raises and handles itself.
                    if (pilha.IndexOf("GalmeRen.", StringComparison.Ordinal) < 0
                        && (e.Exception.StackTrace ?? "").IndexOf("GalmeRen.", StringComparison.Ordinal) < 0) return;
                    M("EXCECAO: " + e.Exception.GetType().FullName + ": " + e.Exception.Message + Environment.NewLine + pilha);
                }
                catch
                {
                }
                finally { _dentro = false; }
            };
        }
        catch
        {
        }
    }
}
