/*
 * Finds helper programs that ship beside the loaded assemblies and runs them, collecting their
 * output. Pastas lists candidate folders: this assembly's folder, the folders of other loaded
 * assemblies whose names start with "GalmeRen.VelbeLia", and finally the application base
 * directory. Achar checks those folders for the first file that exists. RodarAsync starts the
 * program it found, quoting the arguments with Aspas, and under Mono it runs an .exe through mono.
 * Each stdout line is stored and passed to the callback as it arrives, while stderr is gathered
 * into Erro; cancellation or a timeout kills the process before the exception is raised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalmeRen.VelbeLia.Core.Formatos
{
    /// <summary>
    /// Programas auxiliares que andam ao lado do plug-in (GdalHost, leitor de E57): onde achar e
    /// como rodar, juntando a saída linha a linha.
    /// </summary>
    internal static class ProcessoExterno
    {
        /// <summary>Pastas onde procurar: a do Core, a do plug-in que o carregou e a da aplicação.</summary>
        internal static IEnumerable<string> Pastas()
        {
            // Folders reached through several assemblies are yielded only once, compared without
            // case.
            var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var asms = new List<Assembly> { typeof(ProcessoExterno).Assembly };
            try
            {
                // If enumerating assemblies fails, the search continues with the Core assembly
                // alone; dynamic assemblies are skipped.
                asms.AddRange(AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => !a.IsDynamic && (a.GetName().Name ?? "").StartsWith("GalmeRen.VelbeLia", StringComparison.OrdinalIgnoreCase)));
            }
            catch { }
            foreach (Assembly a in asms)
            {
                string d = null;
                // Assemblies with an empty Location give no folder and are skipped.
                try { d = string.IsNullOrEmpty(a.Location) ? null : Path.GetDirectoryName(a.Location); } catch { }
                if (d != null && vistas.Add(d)) yield return d;
            }
            string b = AppDomain.CurrentDomain.BaseDirectory;
            // The trailing separator is trimmed only for the duplicate check, because
            // GetDirectoryName returns folders without one; b itself is yielded as it is.
            if (!string.IsNullOrEmpty(b) && vistas.Add(b.TrimEnd(Path.DirectorySeparatorChar))) yield return b;
        }

        /// <summary>Primeiro arquivo com o nome numa das pastas; null se não há.</summary>
        internal static string Achar(params string[] nomes)
        {
            // Folder order comes before name order, so any listed name in an earlier folder wins
            // over the first name in a later folder.
            foreach (string d in Pastas())
                foreach (string n in nomes)
                {
                    string p = Path.Combine(d, n);
                    if (File.Exists(p)) return p;
                }
            return null;
        }

        /// <summary>
        /// The Mono.Runtime type resolves only when running on Mono.
        /// </summary>
        internal static bool NoMono => Type.GetType("Mono.Runtime") != null;

        internal sealed class Resultado
        {
            public int Codigo;
            public List<string> Saida = new List<string>();
            public string Erro = "";
        }

        /// <summary>
        /// Roda o programa (.exe .NET; no Mono, pelo próprio mono) e espera. Cada linha da saída
        /// vai a <paramref name="aoLer"/> enquanto chega. Cancelar mata o processo.
        /// </summary>
        internal static async Task<Resultado> RodarAsync(string exe, IEnumerable<string> args, Action<string> aoLer,
            CancellationToken ct, int timeoutMs = 0)
        {
            var psi = new ProcessStartInfo
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            string linhaArgs = string.Join(" ", args.Select(Aspas));
            bool net = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            // On Mono an .exe becomes the first argument of mono, e.g. mono "x.exe" args.
            if (NoMono && net) { psi.FileName = "mono"; psi.Arguments = Aspas(exe) + " " + linhaArgs; }
            else { psi.FileName = exe; psi.Arguments = linhaArgs; }

            var r = new Resultado();
            var erro = new StringBuilder();
            // Continuations run asynchronously, so code awaiting the result never runs on the
            // process's event thread.
            var fim = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (var p = new Process { StartInfo = psi, EnableRaisingEvents = true })
            {
                var fimSaida = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var fimErro = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                p.OutputDataReceived += (s, e) =>
                {
                    // Null Data marks the end of the stream and releases the final drain wait.
                    if (e.Data == null) { fimSaida.TrySetResult(true); return; }
                    lock (r.Saida) r.Saida.Add(e.Data);
                    // Callback exceptions are swallowed so that reading of output continues.
                    try { aoLer?.Invoke(e.Data); } catch { }
                };
                p.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data == null) { fimErro.TrySetResult(true); return; }
                    lock (erro) erro.AppendLine(e.Data);
                };
                p.Exited += (s, e) => fim.TrySetResult(true);
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Cancellation cancels fim, which makes the await below throw.
                using (ct.Register(() => fim.TrySetCanceled()))
                {
                    Task espera = fim.Task;
                    // WhenAny returns whichever task finished first; if the delay wins, espera
                    // differs from fim.Task.
                    if (timeoutMs > 0) espera = await Task.WhenAny(fim.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
                    try
                    {
                        await espera.ConfigureAwait(false);
                        // The seconds are an integer division, so timeoutMs 2500 is reported as "2
                        // s".
                        if (espera != fim.Task) throw new TimeoutException(Path.GetFileName(exe) + " não terminou em " + timeoutMs / 1000 + " s");
                    }
                    catch
                    {
                        // Cancellation and timeout both land here; the process is killed, and a
                        // cancelled token turns the exception into OperationCanceledException.
                        try { if (!p.HasExited) p.Kill(); } catch { }
                        if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                        throw;
                    }
                }
                // WaitForExit runs before ExitCode is read; late stdout and stderr lines get up to
                // 5 s more.
                p.WaitForExit();
                // As últimas linhas podem chegar depois do fim do processo.
                await Task.WhenAny(Task.WhenAll(fimSaida.Task, fimErro.Task), Task.Delay(5000)).ConfigureAwait(false);
                r.Codigo = p.ExitCode;
            }
            r.Erro = erro.ToString().Trim();
            return r;
        }

        /// <summary>Argumento com aspas quando precisa, nas regras de linha de comando do Windows/Mono.</summary>
        static string Aspas(string a)
        {
            // Null becomes an empty quoted argument, so it still counts as one argument.
            if (a == null) return "\"\"";
            // Non-empty text with no space, tab or quote is passed as it is.
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            var sb = new StringBuilder("\"");
            int barras = 0;
            foreach (char c in a)
            {
                if (c == '\\') { barras++; continue; }
                // Barras antes de aspas dobram, e a aspa ganha a sua.
                if (c == '"') { sb.Append('\\', barras * 2 + 1); barras = 0; sb.Append('"'); continue; }
                sb.Append('\\', barras); barras = 0; sb.Append(c);
            }
            // Backslashes before the closing quote are doubled, e.g. C:\my dir\ becomes "C:\my
            // dir\\".
            sb.Append('\\', barras * 2).Append('"');
            return sb.ToString();
        }
    }
}
