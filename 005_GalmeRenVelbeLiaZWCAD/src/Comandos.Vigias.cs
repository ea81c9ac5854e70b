/*
 * Watches the desktop UI from the inside. TbVigiaForms builds a report for a form: its visible
 * caption texts, the controls whose text looks clipped, and a saved screenshot. T3Vigia measures
 * how long the thread that called Iniciar takes to answer a posted no-op, and counts stalls longer
 * than 1.5 s. NvOlho polls a fixed screen rectangle on its own thread and timestamps every frame
 * whose pixels changed. T3Vigia keeps its counters in static fields guarded by _lk, and Iniciar
 * must run before NaThreadDoCad because that method uses _ui.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        static partial class TbVigiaForms
        {
            private static readonly HashSet<Form> _vistos = new HashSet<Form>();

            /// <summary>
            /// Gathers every visible control with text, skipping editable inputs so only fixed
            /// captions are listed. Writes two lines through Tb, then tries to save a PNG of the
            /// form's window.
            /// </summary>
            private static void Registrar(Form f)
            {
                var cort = new List<string>();
                var txts = new List<string>();
                foreach (Control c in TbTodos(f))
                {
                    if (!c.Visible || string.IsNullOrWhiteSpace(c.Text)) continue;
                    if (c is TextBoxBase || c is ComboBox || c is NumericUpDown) continue;
                    string t = c.Text.Replace("\r", " ").Replace("\n", " ").Trim();
                    // Long texts are shortened, so a 100-character caption becomes its first 70
                    // characters plus "…".
                    txts.Add(t.Length > 70 ? t.Substring(0, 70) + "…" : t);
                    if (Cortado(c)) cort.Add("'" + (t.Length > 40 ? t.Substring(0, 40) + "…" : t) + "' (" + c.GetType().Name + " " + c.Width + "x" + c.Height + ")");
                }
                Tb("FORM aberto '" + f.Text + "' classe=" + f.GetType().Name + " modal=" + f.Modal + " tamanho=" + f.Width + "x" + f.Height + " dpi=" + f.DeviceDpi + (cort.Count > 0 ? " CORTADO: " + string.Join("; ", cort) : " sem corte"));
                Tb("  textos: " + string.Join(" | ", txts.Take(40)));
                try
                {
                    // Any failure in capture or save is swallowed by the empty catch, so a missing
                    // screenshot never stops the report.
                    using (Bitmap bmp = FotoJanela(f.Handle))
                    {
                        // Keeps only letters, digits and spaces, and a null title becomes "form".
                        // For example, "Save: Layer 1?" gives "Save Layer 1".
                        string nome = new string((f.Text ?? "form").Where(ch => char.IsLetterOrDigit(ch) || ch == ' ').ToArray()).Trim();
                        // Falls back to the temp folder when _tbPasta is null. N is incremented
                        // before use, so each saved name gets a new number.
                        bmp.Save(Path.Combine(_tbPasta ?? Path.GetTempPath(), _tbCaso + "-" + (++N) + "-" + (nome.Length > 30 ? nome.Substring(0, 30) : nome) + ".png"));
                    }
                }
                catch { }
            }

            /// <summary>
            /// Heuristic for clipped text. Containers, list-like controls, auto-sized labels,
            /// auto-sized check or radio boxes, and tiny controls are never reported.
            /// </summary>
            private static bool Cortado(Control c)
            {
                if (c.Width <= 4 || c.Height <= 4 || c is Panel || c is GroupBox) return false;
                if (c is Label lb && lb.AutoSize) return false;
                if ((c is CheckBox cb && cb.AutoSize) || (c is RadioButton rb && rb.AutoSize)) return false;
                if (c is ListControl || c is DataGridView || c is ListView || c is TreeView || c is WebBrowser || c is TabControl || c is ToolStrip) return false;
                if (c.Controls.Count > 0 && !(c is ButtonBase)) return false;
                // Width subtracted from the control before measuring: 22 px for check and radio
                // boxes, 2 for labels, 10 otherwise.
                int ext = c is CheckBox || c is RadioButton ? 22 : c is Label ? 2 : 10;
                // Measures the text word-wrapped to the remaining width. Math.Max keeps that width
                // at least 1 for very narrow controls.
                Size alt = TextRenderer.MeasureText(c.Text, c.Font, new Size(Math.Max(1, c.Width - ext), int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                // Vertical clipping: the wrapped text is more than 2 px taller than the control.
                // For example, a 23 px button whose text wraps to 30 px is reported.
                if (alt.Height > c.Height + 2) return true;
                if (c is Label) return false;
                // For non-labels, checks horizontal overflow: the longest line is wider than the
                // usable width, while the wrapped result still fits in one line height.
                string maior = c.Text.Split('\n').OrderByDescending(x => x.Length).First();
                return TextRenderer.MeasureText(maior, c.Font).Width > c.Width - ext && alt.Height <= TextRenderer.MeasureText("X", c.Font).Height;
            }
        }

        /// <summary>
        /// Stall detector for the thread that owns the hidden control _ui.
        /// </summary>
        static class T3Vigia
        {
            private static readonly Stopwatch _sw = Stopwatch.StartNew();

            private static readonly object _lk = new object();

            private static readonly List<string> _lista = new List<string>();

            private static Control _ui;

            private static double _max;

            private static int _bloqueios;

            private static double _somaBloq;

            /// <summary>
            /// The control's handle belongs to the calling thread, and reading Handle forces its
            /// creation. Later calls return early once _ui exists.
            /// </summary>
            public static void Iniciar()
            {
                if (_ui != null) return;
                _ui = new Control();
                _ui.CreateControl();
                var h = _ui.Handle;
                new Thread(Laco) { IsBackground = true, Name = "T3Vigia" }.Start();
            }

            /// <summary>
            /// The task completes only after every message queued before it on _ui's thread has
            /// run.
            /// </summary>
            public static Task NaThreadDoCad()
            {
                var tcs = new TaskCompletionSource<bool>();
                _ui.BeginInvoke(new Action(() => tcs.SetResult(true)));
                return tcs.Task;
            }

            public static void Zerar()
            {
                lock (_lk)
                {
                    _max = 0;
                    _bloqueios = 0;
                    _somaBloq = 0;
                    _lista.Clear();
                }
            }

            /// <summary>
            /// Lists at most the first 12 recorded stalls.
            /// </summary>
            public static string Texto()
            {
                lock (_lk)
                {
                    return "bloqueiosUI>1.5s=" + _bloqueios + " somaBloq=" + (_somaBloq / 1000).ToString("0.0", T3Ci) + "s maiorBloq=" + (_max / 1000).ToString("0.0", T3Ci) + "s" + (_lista.Count > 0 ? " [" + string.Join(" ", _lista.Take(12)) + "]" : "");
                }
            }

            /// <summary>
            /// Probe loop: posts a callback, blocks until it runs, and times the round trip. The
            /// loop ends if BeginInvoke throws.
            /// </summary>
            private static void Laco()
            {
                while (true)
                {
                    double t0 = _sw.Elapsed.TotalMilliseconds;
                    var feito = new ManualResetEventSlim(false);
                    try
                    {
                        _ui.BeginInvoke(new Action(() => feito.Set()));
                    }
                    catch
                    {
                        break;
                    }

                    feito.Wait();
                    double dt = _sw.Elapsed.TotalMilliseconds - t0;
                    lock (_lk)
                    {
                        if (dt > _max) _max = dt;
                        if (dt > 1500)
                        {
                            _bloqueios++;
                            _somaBloq += dt;
                            // The entry records the stall's start time. A 2300 ms stall ending at
                            // 10:00:05 is logged as "10:00:02+2.3s".
                            _lista.Add(DateTime.Now.AddMilliseconds(-dt).ToString("HH:mm:ss") + "+" + (dt / 1000).ToString("0.0", T3Ci) + "s");
                        }
                    }

                    // Waits 100 ms between probes, so a responsive thread is checked about ten
                    // times a second.
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Samples a screen rectangle in a loop and records, in milliseconds since construction,
        /// each moment its content changed.
        /// </summary>
        sealed class NvOlho : IDisposable
        {
            private readonly Rectangle _faixa;

            private volatile bool _parar;

            private readonly Thread _t;

            private readonly Stopwatch _sw = Stopwatch.StartNew();

            private readonly List<double> _mudancas = new List<double>();

            public double Agora => _sw.Elapsed.TotalMilliseconds;

            /// <summary>
            /// Returns a copy taken under the lock, so callers can enumerate it while the sampling
            /// thread keeps adding.
            /// </summary>
            public List<double> Mudancas
            {
                get
                {
                    lock (_mudancas) return _mudancas.ToList();
                }
            }

            public NvOlho(Rectangle faixa)
            {
                _faixa = faixa;
                _t = new Thread(Laco) { IsBackground = true, Name = "NvOlho" };
                _t.Start();
            }

            private void Laco()
            {
                // The bitmap and buffer are allocated once and reused for every frame.
                using (var bmp = new Bitmap(_faixa.Width, _faixa.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
                using (var g = Graphics.FromImage(bmp))
                {
                    long anterior = 0;
                    int[] ant = new int[_faixa.Width * _faixa.Height];
                    while (!_parar)
                    {
                        try
                        {
                            // A failed screen capture is retried after 5 ms without recording
                            // anything.
                            g.CopyFromScreen(_faixa.Location, Point.Empty, _faixa.Size);
                        }
                        catch
                        {
                            Thread.Sleep(5);
                            continue;
                        }

                        var bd = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                        System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, ant, 0, ant.Length);
                        bmp.UnlockBits(bd);
                        long h = 1469598103934665603L;
                        // Folds every third pixel into a 64-bit xor-multiply hash. Frames are
                        // compared only by this hash, not pixel by pixel.
                        for (int i = 0; i < ant.Length; i += 3) h = unchecked((h ^ ant[i]) * 0x100000001b3L);
                        // anterior starts at 0, so the first captured frame is recorded unless its
                        // hash happens to be 0.
                        if (h != anterior)
                        {
                            lock (_mudancas)
                                _mudancas.Add(Agora);
                            anterior = h;
                        }
                    }
                }
            }

            /// <summary>
            /// Sets the stop flag, which the loop checks once per frame, then waits up to 2 s for
            /// the thread to finish.
            /// </summary>
            public void Dispose()
            {
                _parar = true;
                _t.Join(2000);
            }
        }

    }
}
