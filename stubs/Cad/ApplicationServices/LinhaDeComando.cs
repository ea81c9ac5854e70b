// Stands in for the host CAD's command line: the text the user types (and what SendStringToExecute feeds in),
// and the text the CAD prints back. The host program fills it; prompts and messages read and write it.
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Autodesk.AutoCAD.ApplicationServices
{
    internal static class LinhaDeComando
    {
        // Typing this line stands for pressing Esc.
        public const string Cancelar = "*cancel*";

        private static readonly BlockingCollection<string> _digitadas = new BlockingCollection<string>();
        private static readonly ConcurrentQueue<string> _enviadas = new ConcurrentQueue<string>();
        private static readonly object _travaSaida = new object();
        private static int _esperando;
        private static int _threadUi = -1;

        public static TextWriter Saida { get; set; } = System.Console.Out;

        // True while a prompt waits for its answer; the host then takes no line as a command.
        public static bool EsperandoResposta => Volatile.Read(ref _esperando) > 0;

        // Input has ended and everything typed has been read.
        public static bool Encerrada => _digitadas.IsCompleted && _enviadas.IsEmpty;

        public static bool HaEntrada => !_enviadas.IsEmpty || _digitadas.Count > 0;

        // The thread that runs the message loop; prompts asked there keep the windows responsive while they wait.
        public static void DefinirThreadUi() => _threadUi = Thread.CurrentThread.ManagedThreadId;

        public static void Digitar(string linha) => _digitadas.Add(linha);

        public static void EncerrarEntrada() => _digitadas.CompleteAdding();

        // Text sent by code goes ahead of what the user typed next: each newline or space submits
        // what came before it, ESC and Ctrl+C cancel.
        public static void Enviar(string texto)
        {
            var atual = new System.Text.StringBuilder();
            foreach (char c in texto ?? "")
            {
                if (c == '\x1B' || c == '\x03')
                {
                    atual.Clear();
                    _enviadas.Enqueue(Cancelar);
                }
                else if (c == '\n' || c == '\r' || c == ' ')
                {
                    _enviadas.Enqueue(atual.ToString());
                    atual.Clear();
                }
                else atual.Append(c);
            }
            if (atual.Length > 0) _enviadas.Enqueue(atual.ToString());
        }

        public static bool TentarLer(out string linha)
        {
            if (_enviadas.TryDequeue(out linha)) return true;
            return _digitadas.TryTake(out linha);
        }

        // The answer to a prompt; null once input has ended.
        public static string LerResposta()
        {
            Interlocked.Increment(ref _esperando);
            try
            {
                bool naUi = Thread.CurrentThread.ManagedThreadId == _threadUi;
                while (true)
                {
                    if (_enviadas.TryDequeue(out string linha)) return linha;
                    if (_digitadas.TryTake(out linha, naUi ? 10 : 50)) return linha;
                    if (_digitadas.IsCompleted) return null;
                    if (naUi) System.Windows.Forms.Application.DoEvents();
                }
            }
            finally { Interlocked.Decrement(ref _esperando); }
        }

        public static void Escrever(string texto)
        {
            lock (_travaSaida)
            {
                Saida.Write(texto);
                Saida.Flush();
            }
        }
    }
}
