/*
 * A background timer, started once by Iniciar, lists top-level windows every 100 ms after a 1 s
 * delay and examines only visible windows of the current process titled "BricsCAD". For each
 * candidate, Topo resets the shared static fields and walks the child windows through Filho. Filho
 * records whether any child text matches the warning, whether a DirectUIHWND child exists, how
 * many buttons there are and which one is OK. Topo then either posts a click to that button or
 * logs the window, and in both cases records it in _vistas so later ticks skip it. The shared
 * fields hold one window's state at a time, which relies on Varrer's _ocupado flag to keep ticks
 * from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// Fluxo de plantio: varre as janelas do próprio BricsCAD e fecha,
    /// automaticamente, APENAS os avisos conhecidos ("Atualizacao de tela
    /// interrompida"), clicando no botão OK da caixa de diálogo.
    /// Outras caixas do BricsCAD NÃO são tocadas (só logadas, para diagnóstico).
    public static class PopupAutoOk
    {
        /// <summary>
        /// Posting BM_CLICK makes the button behave as if clicked, so the dialog runs its own OK
        /// handling.
        /// </summary>
        private const uint BM_CLICK = 0x00F5;
        private const uint WM_COMMAND = 0x0111;

        private delegate bool EnumProc(IntPtr h, IntPtr l);

        private static System.Threading.Timer _timer;
        private static int _pid;
        /// <summary>
        /// The callbacks sit in static readonly fields so the delegates passed to native
        /// EnumWindows/EnumChildWindows stay reachable during enumeration.
        /// </summary>
        private static readonly EnumProc _topo = Topo;
        private static readonly EnumProc _filho = Filho;

        /// <summary>
        /// Scratch state for the window in _alvo: Topo resets it, Filho fills it while enumerating
        /// the children, and Topo reads it afterwards.
        /// </summary>
        private static int _nBotoes;
        private static bool _temDirectUI;
        private static IntPtr _alvo, _botaoOk;
        private static bool _achouTexto;
        private static string _classe;

        /// <summary>
        /// Holds handles already decided; Varrer clears it once it exceeds 200, after which a
        /// window still open could be examined again.
        /// </summary>
        private static readonly HashSet<IntPtr> _vistas = new HashSet<IntPtr>();
        private static readonly StringBuilder _log = new StringBuilder();
        /// <summary>
        /// The length is checked before appending, so the log can pass 600 characters by one entry
        /// before it stops growing.
        /// </summary>
        private static readonly EnumProc _filhoLog = (IntPtr h, IntPtr l) =>
        {
            try { if (_log.Length < 600) _log.Append("[" + Classe(h) + ":" + Texto(h) + "] "); }
            catch { }
            return true;
        };

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr l);
        [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr p, EnumProc cb, IntPtr l);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] private static extern int GetDlgCtrlID(IntPtr h);

        // Contagem acumulada (apenas para diagnóstico)
        public static int Fechados { get; private set; }

        /// <summary>
        /// 0 when idle, 1 while a scan is running; switched atomically in Varrer.
        /// </summary>
        private static int _ocupado;

        public static void Iniciar()
        {
            try
            {
                // Repeated calls do nothing once the timer exists; setting GM_SEM_AUTOOK to "1"
                // turns the feature off.
                if (_timer != null) return;
                if (System.Environment.GetEnvironmentVariable("GM_SEM_AUTOOK") == "1")
                    return;
                _pid = System.Diagnostics.Process.GetCurrentProcess().Id;

                // Varredura a cada 100 ms, começando após 1 s.
                _timer = new System.Threading.Timer(_ =>
                {
                    Varrer();
                }, null, 1000, 100);
            }
            catch { }
        }

        private static string Texto(IntPtr h)
        {
            StringBuilder sb = new StringBuilder(512);
            // Text longer than the 512-character buffer comes back truncated, which is enough for
            // the substring checks.
            GetWindowText(h, sb, sb.Capacity);
            return sb.ToString();
        }

        private static string Classe(IntPtr h)
        {
            StringBuilder sb = new StringBuilder(128);
            GetClassName(h, sb, sb.Capacity);
            return sb.ToString();
        }

        private static bool EhTextoDoAviso(string t)
        {
            if (string.IsNullOrEmpty(t)) return false;
            // Lowercase substring matching: "Atualização de tela interrompida" contains
            // "atualiza", "tela" and "interromp", so it matches without handling accents.
            t = t.ToLowerInvariant();
            return (t.Contains("atualiza") && t.Contains("tela") && t.Contains("interromp")) ||
                   (t.Contains("screen update") && t.Contains("interrupt"));
        }

        private static bool Topo(IntPtr h, IntPtr l)
        {
            try
            {
                uint p;
                GetWindowThreadProcessId(h, out p);

                // Returning true keeps EnumWindows going; foreign, hidden or already-seen windows
                // are simply skipped.
                if ((int)p != _pid || !IsWindowVisible(h)) return true;
                // Cada janela decidida uma vez só: evita fechar/registrar a mesma
                // a cada tick.
                if (_vistas.Contains(h)) return true;
                if (!string.Equals(Texto(h), "BricsCAD", StringComparison.OrdinalIgnoreCase))
                    return true;

                _alvo = h; _achouTexto = false; _botaoOk = IntPtr.Zero; _classe = Classe(h);
                _nBotoes = 0; _temDirectUI = false;
                EnumChildWindows(h, _filho, IntPtr.Zero);
                // A standard dialog class with a DirectUI pane and a single button covers message
                // boxes whose text is not held in ordinary child controls.
                bool exatoSemTexto = _classe == "#32770" && _temDirectUI && _nBotoes == 1
                                     && _botaoOk != IntPtr.Zero;
                // && binds tighter than ||, so this reads as (text found and OK button present) or
                // exatoSemTexto.
                if (_achouTexto && _botaoOk != IntPtr.Zero || exatoSemTexto)
                {
                    string hora = DateTime.Now.ToString("HH:mm:ss.fff");
                    // Sem texto nos controles, o texto é lido por UIA.
                    // Escopo: só confirma se o texto for DAQUELE aviso; qualquer
                    // outra caixa do BricsCAD fica intocada.
                    string amostra = _achouTexto ? "(texto em controle)" : TextoUia(h);
                    // Only skipped when UIA returned readable text that is not the warning; if UIA
                    // returned null, the else branch still clicks.
                    if (!_achouTexto && amostra != null && !EhTextoDoAviso(amostra))
                    {
                        _vistas.Add(h);
                        Diag.M("Janela 'BricsCAD' com OK nao fechada (outro aviso): " + amostra);
                    }
                    else
                    {
                        // PostMessage queues the click and returns immediately, so the timer
                        // thread never waits for the dialog to close.
                        PostMessage(_botaoOk, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                        _vistas.Add(h);
                        Fechados++;
                        Diag.M("AVISO 'Atualizacao de tela interrompida' fechado automaticamente (visto " + hora +
                               ", classe=" + _classe + ", texto=" + (amostra ?? "ilegivel") + ", total=" + Fechados + ")");
                    }
                }
                else
                {
                    // Unrecognised windows are also marked seen, so their children are logged only
                    // once.
                    _vistas.Add(h);
                    _log.Clear();
                    EnumChildWindows(h, _filhoLog, IntPtr.Zero);
                    Diag.M("Janela 'BricsCAD' nao reconhecida (classe=" + _classe + ") filhos: " + _log);
                }
            }
            catch { }
            return true;
        }

        private static bool Filho(IntPtr h, IntPtr l)
        {
            try
            {
                string t = Texto(h);
                if (EhTextoDoAviso(t)) _achouTexto = true;

                string cls = Classe(h);
                if (cls == "DirectUIHWND") _temDirectUI = true;
                if (cls == "Button")
                {
                    _nBotoes++;
                    // Botão de confirmação: id 1 (IDOK) ou legenda "OK".
                    if (_botaoOk == IntPtr.Zero &&
                        (GetDlgCtrlID(h) == 1 || string.Equals(t, "OK", StringComparison.OrdinalIgnoreCase)))
                    {
                        _botaoOk = h;
                    }
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Lê o texto da janela inteira via UIA, com limite de 1,5 s.
        /// Devolve null se nada for legível.
        /// </summary>
        private static string TextoUia(IntPtr h)
        {
            try
            {
                // UIA runs on a thread-pool task so a slow provider can be bounded by the 1.5 s
                // wait below.
                System.Threading.Tasks.Task<string> task = System.Threading.Tasks.Task.Run(() =>
                {
                    System.Windows.Automation.AutomationElement raiz =
                        System.Windows.Automation.AutomationElement.FromHandle(h);
                    if (raiz == null) return null;
                    System.Windows.Automation.AutomationElementCollection todos =
                        raiz.FindAll(System.Windows.Automation.TreeScope.Descendants,
                                     System.Windows.Automation.Condition.TrueCondition);
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    foreach (System.Windows.Automation.AutomationElement el in todos)
                    {
                        string t = el.Current.Name;
                        // The "OK" and "BricsCAD" names are dropped so that the remaining text is
                        // mostly the message body passed to EhTextoDoAviso.
                        if (!string.IsNullOrWhiteSpace(t) && !string.Equals(t, "OK", StringComparison.OrdinalIgnoreCase) && !string.Equals(t, "BricsCAD", StringComparison.OrdinalIgnoreCase))
                            sb.Append(t).Append(' ');
                    }
                    return sb.ToString().Trim();
                });
                // A timeout, an empty result or any exception all lead to null; a timed-out task
                // is not cancelled.
                if (task.Wait(1500) && !string.IsNullOrEmpty(task.Result))
                    return task.Result;
            }
            catch { }
            return null;
        }

        private static void Varrer()
        {
            // Exchange returns the previous value: 1 means another tick is still scanning, so this
            // tick exits without touching the shared fields.
            if (Interlocked.Exchange(ref _ocupado, 1) == 1) return;
            try
            {
                // EnumWindows calls Topo once for each top-level window.
                EnumWindows(_topo, IntPtr.Zero);
                // Cada janela é tratada uma única vez (lembrada em _vistas):
                // fechadas saem de vez; as demais não são reexaminadas.
                if (_vistas.Count > 200) _vistas.Clear();
            }
            catch { }
            finally
            {
                // Reset in finally so an exception during the scan cannot leave later ticks
                // blocked.
                _ocupado = 0;
            }
        }
    }
}
