/*
 * Turns a .las point cloud into a cached .rcs by launching the ZwPointCloudConverter.exe that sits
 * next to the running executable and driving its dialogs through Win32 calls. ConverterAsync first
 * uses Pronto and file write times to reuse a cached result. Otherwise it clears that cloud's
 * cache subfolder, starts the converter hidden, and polls the process's top-level windows every
 * 250 ms. Each poll hides visible windows, reads their text and Button controls, and posts clicks
 * to buttons whose caption starts with convert, ok, sair or exit. A size-scaled time limit or
 * cancellation kills the process; DeCapAsync applies the same limit to a command-line import that
 * produces a .rcp and reads its redirected output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Converte a nuvem para .rcs.
    ///
    /// Corre o ConversorNuvemPontos do ZWCAD num processo à parte, de forma escondida, e devolve o
    /// caminho do .rcs resultante na pasta de cache.
    ///
    /// O conversor é um "wizard" gráfico (abre um diálogo de conversão), por isso não faz o trabalho só
    /// com linha de comandos: as janelas do processo são escondidas, clica-se sozinho em convert, e no
    /// fim em ok e em sair/exit, fechando a janela se não encontrar o botão.
    /// </summary>
    public static class ConversorRcs
    {
        /// <summary>Caminho do conversor de nuvens de pontos junto ao executável do ZWCAD, ou null se não
        /// existir.</summary>
        public static string ExeConversor()
        {
            try
            {
                // The folder of the current process's main module is searched, so the converter is
                // found only when this code runs inside a process whose executable lies beside it;
                // any exception here yields null.
                string pasta = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                string caminho = Path.Combine(pasta ?? "", "ZwPointCloudConverter.exe");
                return File.Exists(caminho) ? caminho : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Repeats the file lookup on every read, so it reflects whether the file exists at that
        /// moment.
        /// </summary>
        public static bool Disponivel => ExeConversor() != null;

        /// <summary>
        /// Um ficheiro de nuvem pronto a carregar: existe, tem tamanho, e se for .rcp tem a pasta de apoio
        /// com pelo menos um tile .rcs não vazio.
        /// </summary>
        public static bool Pronto(string caminho)
        {
            try
            {
                // A null or empty path, a missing file or a zero-byte file is never ready; any
                // file not ending in .rcp passes with only these checks.
                if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho) || new FileInfo(caminho).Length == 0)
                    return false;
                if (!caminho.EndsWith(".rcp", StringComparison.OrdinalIgnoreCase))
                    return true;
                // A .rcp needs a sibling folder named after it plus " Support", e.g. C:\x\scan.rcp
                // needs C:\x\scan Support.
                string suporte = Path.Combine(Path.GetDirectoryName(caminho),
                                              Path.GetFileNameWithoutExtension(caminho) + " Support");
                if (!Directory.Exists(suporte))
                    return false;
                // One non-empty tile is enough; an empty folder, or one holding only zero-byte
                // tiles, gives false.
                foreach (string tile in Directory.GetFiles(suporte, "*.rcs"))
                    if (new FileInfo(tile).Length > 0)
                        return true;
                return false;
            }
            catch
            {
                // Any I/O or path exception counts as not ready instead of propagating.
                return false;
            }
        }

        public static string CaminhoRcs(string las, string cacheDir)
        {
            string nome = Path.GetFileNameWithoutExtension(las);
            // Each cloud gets its own subfolder named after the file, e.g. D:\nuvens\obra.las with
            // cache C:\cache gives C:\cache\obra\obra.rcs; .las files with the same name in
            // different folders map to the same path.
            return Path.Combine(cacheDir, nome, nome + ".rcs");
        }

        /// Converte o .las em .rcs com o conversor do ZWCAD, escondendo e respondendo aos seus diálogos.
        /// Reutiliza o .rcs da cache quando não é mais antigo que o .las; caso contrário apaga a pasta
        /// antiga e converte de novo, com um tempo limite proporcional ao tamanho do .las.
        public static async Task<string> ConverterAsync(string las, string cacheDir,
            IProgress<string> progresso = null, CancellationToken ct = default)
        {
            string exe = ExeConversor();
            if (exe == null || !File.Exists(las)) return null;
            string rcs = CaminhoRcs(las, cacheDir);
            // The cache is reused only when the .rcs is ready and written no earlier than the
            // .las, so touching the .las forces a rebuild.
            if (Pronto(rcs) && File.GetLastWriteTimeUtc(rcs) >= File.GetLastWriteTimeUtc(las))
                return rcs;

            Directory.CreateDirectory(cacheDir);
            // Removing the old subfolder ensures later File.Exists checks see only new output;
            // delete errors are swallowed and conversion goes on.
            try { if (Directory.Exists(Path.GetDirectoryName(rcs))) Directory.Delete(Path.GetDirectoryName(rcs), true); } catch { }

            // The converter gets the cache root with trailing backslashes trimmed, while the
            // result is looked for at the CaminhoRcs subfolder path.
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = $"/pcpath \"{las}\" /cachedir \"{cacheDir.TrimEnd('\\')}\" "
                          + $"/company ZWSOFT /product ZWCAD /language pt-PT",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            // The limit is 120 s plus 2.5 s per whole MB, with at least 1 MB: a 400 MB cloud gets
            // 1120 s, and a 500 KB cloud rounds down to 0, is raised to 1, and gets 122.5 s.
            long mb = Math.Max(1L, new FileInfo(las).Length / 1048576L);
            TimeSpan limite = TimeSpan.FromSeconds(120 + mb * 2.5);
            var inicio = DateTime.UtcNow;
            // Written only by the polling loop: clicouConverter makes the convert click happen
            // once, while terminou and falhou record the result dialog so the exit button is
            // pressed later.
            bool clicouConverter = false, terminou = false, falhou = false;

            string resultado = await Task.Run(() =>
            {
                Process p;
                // A failed start returns null rather than faulting the task.
                try { p = Process.Start(psi); } catch { return null; }
                if (p == null) return null;
                try
                {
                    while (!p.HasExited)
                    {
                        // Checked at the top of each pass; the limit counts from before the
                        // process started, and on expiry the process is killed and null returned
                        // without inspecting its files.
                        if (ct.IsCancellationRequested || DateTime.UtcNow - inicio > limite)
                        {
                            try { p.Kill(); } catch { }
                            progresso?.Report(ct.IsCancellationRequested ? "cancelado" : "tempo esgotado");
                            return null;
                        }
                        Thread.Sleep(250);
                        // Windows are enumerated again on each pass because the wizard opens new
                        // dialogs as it advances.
                        foreach (IntPtr janela in JanelasDoProcesso(p.Id))
                        {
                            if (IsWindowVisible(janela)) ShowWindow(janela, SW_HIDE);
                            var botoes = Botoes(janela);
                            string texto = TextoDaJanela(janela).ToLowerInvariant();
                            // Text from the window and all its children is matched in lowercase,
                            // in Portuguese and English; success is tested first, so a window with
                            // both kinds of words counts as success.
                            if (texto.Contains("sucedida") || texto.Contains("succeeded"))
                            { terminou = true; Clicar(janela, botoes, "ok"); }
                            else if (texto.Contains("failed") || texto.Contains("falhou") || texto.Contains("error")
                                     || texto.Contains("erro") || texto.Contains("invalid") || texto.Contains("inválid"))
                            { falhou = true; Clicar(janela, botoes, "ok"); }
                            else
                            {
                                // Only windows without result text are offered the convert click,
                                // and only the first enabled match is clicked.
                                if (!clicouConverter && Clicar(janela, botoes, "convert"))
                                {
                                    clicouConverter = true;
                                    progresso?.Report("convertendo para .rcs...");
                                }
                                // Once a result has been seen in this or an earlier pass, other
                                // windows are closed through a sair or exit button, or with
                                // WM_CLOSE when neither is enabled; the loop ends only when the
                                // process exits.
                                if ((terminou || falhou) && !Clicar(janela, botoes, "sair") && !Clicar(janela, botoes, "exit"))
                                    PostMessage(janela, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                            }
                        }
                        // Reports the growing output size, e.g. 1572864 bytes shows as 2 MB with
                        // N0 rounding.
                        if (clicouConverter && File.Exists(rcs))
                            progresso?.Report($"convertendo para .rcs... {new FileInfo(rcs).Length / 1048576.0:N0} MB");
                    }
                }
                finally { try { p.Dispose(); } catch { } }
                // Returns the path only if no failure text was seen and the file exists with
                // content; seeing success text is not required.
                return (!falhou && File.Exists(rcs) && new FileInfo(rcs).Length > 0) ? rcs : null;
            }, ct).ConfigureAwait(false);

            return resultado;
        }

        /// <summary>
        /// Converte o .las em .rcp (com Support e tiles .rcs) com o ReCap, escondido e por linha de comandos.
        /// Devolve o caminho do .rcp, ou null se o ReCap não produziu tiles, foi cancelado ou esgotou o tempo.
        /// </summary>
        private static Task<string> DeCapAsync(string exe, string las, string rcp, IProgress<string> progresso, CancellationToken ct)
        {
            // Runs on a pool thread without a cache check, and an exception from Process.Start
            // faults the returned task instead of giving null.
            return Task.Run(() =>
            {
                string pasta = Path.GetDirectoryName(rcp);
                string nome = Path.GetFileNameWithoutExtension(rcp);
                Directory.CreateDirectory(pasta);
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = $"--importWithLicense \"{pasta}\" \"{nome}\" \"{las}\"",
                    UseShellExecute = false, CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = Path.GetDirectoryName(exe),
                };
                long mb = Math.Max(1L, new FileInfo(las).Length / 1048576L);
                TimeSpan limite = TimeSpan.FromSeconds(120 + mb * 2.5);
                progresso?.Report("convertendo para .rcs (ReCap)...");
                var inicio = DateTime.UtcNow;
                using (var p = Process.Start(psi))
                {
                    if (p == null) return null;
                    // Lines tagged [P] become progress messages; [F] lines are reported and passed
                    // to Diag.M, [E] lines only to Diag.M, and other lines are ignored.
                    p.OutputDataReceived += (s, e) =>
                    {
                        if (e.Data == null) return;
                        if (e.Data.StartsWith("[P]")) progresso?.Report(e.Data);
                        else if (e.Data.StartsWith("[F]") || e.Data.StartsWith("[E]"))
                        {
                            if (e.Data.StartsWith("[F]")) progresso?.Report("o ReCap não leu a nuvem " + e.Data);
                            Diag.M("DeCap " + Path.GetFileName(las) + ": " + e.Data);
                        }
                    };
                    p.BeginOutputReadLine();
                    // Standard error is read asynchronously with no handler, so it is drained
                    // without being inspected.
                    p.BeginErrorReadLine();
                    // Waits in 400 ms slices so that cancellation and the size-based limit are
                    // checked between them.
                    while (!p.WaitForExit(400))
                    {
                        if (ct.IsCancellationRequested || DateTime.UtcNow - inicio > limite)
                        {
                            try { p.Kill(); } catch { }
                            progresso?.Report(ct.IsCancellationRequested ? "cancelado" : "tempo esgotado");
                            return null;
                        }
                    }
                }
                // Success is decided only by Pronto on the .rcp, not by the exit code.
                return (Pronto(rcp)) ? rcp : null;
            });
        }

        /// <summary>
        /// Callback shape for EnumWindows and EnumChildWindows; returning true keeps the
        /// enumeration going.
        /// </summary>
        private delegate bool EnumProc(IntPtr h, IntPtr l);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc f, IntPtr l);
        [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumProc f, IntPtr l);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr h);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr h, uint msg, IntPtr w, StringBuilder l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr h, StringBuilder s, int n);

        private const int SW_HIDE = 0;
        private const uint WM_CLOSE = 0x0010;
        private const uint BM_CLICK = 0x00F5;
        private const uint WM_GETTEXT = 0x000D;
        private const uint WM_GETTEXTLENGTH = 0x000E;

        private static List<IntPtr> JanelasDoProcesso(int pid)
        {
            var lista = new List<IntPtr>();
            // Keeps every top-level window owned by the process id, visible or not, so dialogs
            // hidden on earlier passes are still scanned.
            EnumWindows((h, l) => { GetWindowThreadProcessId(h, out uint p); if (p == (uint)pid) lista.Add(h); return true; }, IntPtr.Zero);
            return lista;
        }

        private static string Texto(IntPtr h)
        {
            try
            {
                // Reads the length first and sizes the buffer with room for the terminator;
                // WM_GETTEXT takes that capacity, n + 1, as its wParam.
                int n = (int)SendMessage(h, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero);
                var sb = new StringBuilder(n + 2);
                SendMessage(h, WM_GETTEXT, (IntPtr)(n + 1), sb);
                return sb.ToString();
            }
            catch { return ""; }
        }

        private static string TextoDaJanela(IntPtr h)
        {
            var sb = new StringBuilder(Texto(h));
            // Joins the parent's text and each descendant's text, one per line; EnumChildWindows
            // also visits nested children.
            EnumChildWindows(h, (c, l) => { sb.Append('\n').Append(Texto(c)); return true; }, IntPtr.Zero);
            return sb.ToString();
        }

        private static List<KeyValuePair<IntPtr, string>> Botoes(IntPtr h)
        {
            var lista = new List<KeyValuePair<IntPtr, string>>();
            var cls = new StringBuilder(64);
            EnumChildWindows(h, (c, l) =>
            {
                // Only controls whose class is Button are kept, and their captions lose &
                // accelerator marks so "Con&vert" matches "convert".
                cls.Clear(); GetClassName(c, cls, 64);
                if (cls.ToString().Equals("Button", StringComparison.OrdinalIgnoreCase))
                    lista.Add(new KeyValuePair<IntPtr, string>(c, Texto(c).Replace("&", "").Trim().ToLowerInvariant()));
                return true;
            }, IntPtr.Zero);
            return lista;
        }

        private static bool Clicar(IntPtr janela, List<KeyValuePair<IntPtr, string>> botoes, string prefixo)
        {
            // Posts BM_CLICK to the first enabled button whose caption starts with the prefix, so
            // "ok" also matches "okay"; posting returns at once, and true only means a click was
            // queued.
            foreach (var b in botoes)
                if (b.Value.StartsWith(prefixo) && IsWindowEnabled(b.Key))
                { PostMessage(b.Key, BM_CLICK, IntPtr.Zero, IntPtr.Zero); return true; }
            return false;
        }
    }
}
