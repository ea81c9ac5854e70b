/*
 * Samples a fixed screen rectangle on a background thread and records the moments its pixels
 * change, in milliseconds since construction. The constructor starts the thread at once. Laco
 * copies the region, hashes it and appends a timestamp whenever the hash differs from the previous
 * one. Mudancas hands out a locked copy of those timestamps, and Dispose stops the loop. The first
 * successful capture always counts as a change, because the previous hash starts at zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace GalmeRen.VelbeLia.ZWCAD
{
public partial class Comandos
{
    // Olho de poll da faixa de feições vizinhas da nuvem:
    // thread de fundo amostra a faixa com CopyFromScreen e registra os instantes das mudanças
    // de conteúdo — marca o início real da renderização das vizinhas.
    private sealed class NvOlho : IDisposable
    {
        private readonly Rectangle _faixa;
        /// <summary>
        /// Volatile so the loop sees the flag set by Dispose without taking a lock.
        /// </summary>
        private volatile bool _parar;
        private readonly Thread _t;
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        private readonly List<double> _mudancas = new List<double>();

        public NvOlho(Rectangle faixa)
        {
            _faixa = faixa;
            _t = new Thread(Laco) { IsBackground = true, Name = "NvOlho" };
            _t.Start();
        }
        public double Agora => _sw.Elapsed.TotalMilliseconds;

        public List<double> Mudancas
        {
            // Returns a copy made under the lock, so callers can enumerate it while the thread
            // keeps appending.
            get { lock (_mudancas) return _mudancas.ToList(); }
        }

        private void Laco()
        {
            using (var bmp = new Bitmap(_faixa.Width, _faixa.Height, PixelFormat.Format32bppRgb))
            using (var g = Graphics.FromImage(bmp))
            {
                long hashAnt = 0;
                var px = new int[_faixa.Width * _faixa.Height];
                while (!_parar)
                {
                    // A failed capture sleeps 5 ms and retries without recording anything.
                    try { g.CopyFromScreen(_faixa.Location, Point.Empty, _faixa.Size); }
                    catch { Thread.Sleep(5); continue; }
                    var bd = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                    Marshal.Copy(bd.Scan0, px, 0, px.Length);
                    bmp.UnlockBits(bd);
                    long h = 1469598103934665603L;
                    // Only every third pixel is hashed: a 300x100 region has 30000 pixels, of
                    // which 10000 are hashed. A change confined to the skipped pixels goes
                    // unrecorded.
                    for (int i = 0; i < px.Length; i += 3) h = (h ^ px[i]) * 1099511628211L;
                    if (h != hashAnt)
                    {
                        lock (_mudancas) _mudancas.Add(Agora);
                        hashAnt = h;
                    }
                }
            }
        }

        public void Dispose()
        {
            _parar = true;
            // Waits at most 2 s, so Dispose returns even if a capture is stuck.
            _t.Join(2000);
        }
    }
}
}
