/*
 * Measures how long the UI thread takes to service a posted message, so that stalls can be
 * counted. Iniciar must run first, because _ui stays null until then. It creates a hidden control
 * on the calling thread and starts a loop that posts a no-op about every 100 ms and times its
 * completion. Delays over 1500 ms are counted, summed and listed. Zerar and Texto reset and read
 * these figures under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD
{
public partial class Comandos
{
    // Vigia da UI: laço de 100ms que pinga a thread da UI e registra quem travar (bloqueio >1.5s).
    private static class T3Vigia
    {
        private static readonly Stopwatch _sw = Stopwatch.StartNew();
        private static readonly object _lk = new object();
        private static Control _ui;
        private static double _max;
        private static int _bloqueios;
        private static double _somaBloq;
        private static readonly List<string> _lista = new List<string>();
        public static void Iniciar()
        {
            if (_ui!=null) return;
            // Creating the handle here binds the control to the calling thread, so every
            // BeginInvoke from other threads runs on that thread.
            _ui=new Control(); _ui.CreateControl(); var hw=_ui.Handle;  // força o handle na thread chamadora
            new Thread(Laco){IsBackground=true,Name="T3Vigia"}.Start();
        }
        public static Task NaThreadDoCad()   // pinga a UI sem travar o comando
        { var tcs=new TaskCompletionSource<bool>(); _ui.BeginInvoke((Action)(()=>tcs.SetResult(true))); return tcs.Task; }
        public static void Zerar() { lock(_lk){ _max=0; _bloqueios=0; _somaBloq=0; _lista.Clear(); } }
        public static string Texto()
        {
            // Stalls of 2000 and 3000 ms give "bloqueiosUI>1.5s=2 somaBloq=5.0s maiorBloq=3.0s",
            // followed by at most the first 12 list entries.
            lock(_lk) return "bloqueiosUI>1.5s="+_bloqueios+" somaBloq="+(_somaBloq/1000).ToString("0.0",T3Ci)+"s maiorBloq="+(_max/1000).ToString("0.0",T3Ci)+"s"
                            +(_lista.Count>0?" ["+string.Join(" ",_lista.Take(12))+"]":"");
        }
        private static void Laco()
        {
            while (true)
            {
                double inicio=_sw.Elapsed.TotalMilliseconds;
                var feito=new ManualResetEventSlim(false);
                try { _ui.BeginInvoke((Action)(()=>feito.Set())); } catch { break; }  // controle descartado => encerra
                // Has no timeout, so a stall of any length is measured in full.
                feito.Wait();
                double atraso=_sw.Elapsed.TotalMilliseconds-inicio;   // tempo que a UI ficou sem bombear mensagem
                lock(_lk)
                {
                    if (atraso>_max) _max=atraso;
                    // The listed clock time is the stall's start, found by subtracting the delay
                    // from the current time.
                    if (atraso>1500)
                    { _bloqueios++; _somaBloq+=atraso; _lista.Add(DateTime.Now.AddMilliseconds(-atraso).ToString("HH:mm:ss")+"+"+(atraso/1000).ToString("0.0",T3Ci)+"s"); }
                }
                Thread.Sleep(100);
            }
        }
    }
}
}
