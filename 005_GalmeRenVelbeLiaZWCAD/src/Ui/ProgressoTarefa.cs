using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core;
using Timer = System.Windows.Forms.Timer;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Janela sempre em cima, que não rouba o foco, e que mostra o andamento detalhado de uma ferramenta:
    /// etapa atual, barra de progresso por etapa, tempo total e log rolante.
    /// <para>
    /// A janela roda numa thread WinForms dedicada (com <see cref="ProgressoTarefa.Atual"/> para os ouvintes do Core),
    /// de modo que o trabalho pesado na thread do comando não a congela.</para>
    /// </summary>
    public sealed class ProgressoTarefa : IDisposable
    {
        private static ProgressoTarefa _atual;

        public static ProgressoTarefa Atual { get { lock (_lk) { return _atual; } } }

        /// <summary>
        /// Inicia o acompanhamento listando as <b>etapas</b> ( (<b>nome</b>, <b>peso</b>) ) — desenhadas como
        /// lista com o tempo de cada uma (○ pendente → ▶ em curso → ✔ concluída).
        /// O peso é o tempo <b>esperado</b>: etapas mais lentas têm peso maior e a barra avança em <em>tempo</em>,
        /// não em número de etapas. Sem etapas, a tarefa ganha uma única etapa com o próprio título.
        /// O <paramref name="console"/> recebe as linhas de etapa, de log e os marcos das trilhas.
        /// A janela aparece logo, antes do trabalho pesado começar.
        /// </summary>
        public static ProgressoTarefa Iniciar(string titulo, string subtitulo, Action<string> console,
            params (string Nome, int Peso)[] etapas)
        {
            ProgressoTarefa antigo;
            // Take the previous instance out under the lock, then dispose it outside the lock:
            // Dispose takes _lk again and may call Concluir, so it is never run while _lk is held.
            // Its failures are swallowed so a broken old window never blocks the new task.
            lock (_lk) { antigo = _atual; _atual = null; }
            try { antigo?.Dispose(); } catch { /* nada */ }

            var t = new ProgressoTarefa(titulo, subtitulo, console, etapas);
            lock (_lk) { _atual = t; }
            // Opened only after _atual is set, so listeners looking at Atual already see this
            // instance while the window thread starts. AbrirJanela waits up to 3 s for the handle
            // before returning.
            t.AbrirJanela();
            return t;
        }

        private readonly object _est = new object();
        private readonly string _titulo, _subtitulo;
        private readonly Action<string> _console;
        private readonly List<EtapaInfo> _etapas = new List<EtapaInfo>();
        private readonly List<TrilhaInfo> _trilhas = new List<TrilhaInfo>();
        private readonly List<string> _log = new List<string>();
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        private readonly Action<string, double> _ouvinte;
        private int _idx = -1, _sub = -1;                // etapa atual / sub-progresso da etapa atual
        private string _detalhe = "";                    // detalhe da etapa atual
        private bool _fim, _falhou, _disposed;
        private bool _pendente;                          // Invoke já enfileirado — evita acumular redesenhos
        private string _msgFinal;                        // "Concluído em …" ou a mensagem do erro
        private JanelaProgresso _jan;
        private Thread _thread;

        /// <summary>Cancelamento: só existe se quem chama pedir via <see cref="PermitirCancelar"/>; sem isso a janela
        /// segue sem o botão.</summary>
        private CancellationTokenSource _cts;
        private bool _podeCancelar;
        private string _rotuloCancelando = "Cancelando…";

        private ProgressoTarefa(string titulo, string subtitulo, Action<string> console, (string Nome, int Peso)[] etapas)
        {
            _titulo = titulo; _subtitulo = subtitulo; _console = console;
            if (etapas != null)
                foreach (var e in etapas) _etapas.Add(new EtapaInfo { Nome = e.Nome, Peso = Math.Max(1, e.Peso) });
            if (_etapas.Count == 0) _etapas.Add(new EtapaInfo { Nome = titulo, Peso = 1 });

            // cada tempo medido pelo cronômetro do Core vira uma linha no log da janela
            _ouvinte = (nome, ms) => LogJanela("✔ " + nome.Trim() + "  (" + Fmt(ms) + ")");
            try { Cronometro.AoAdicionar += _ouvinte; } catch { /* nada */ }
        }

        /// <summary>Habilita o botão "Cancelar" e devolve o token. O rótulo, se vier, entra na linha de log do
        /// pedido de cancelamento.</summary>
        public CancellationToken PermitirCancelar(string rotuloCancelando = null)
        {
            lock (_est)
            {
                _podeCancelar = true;
                if (rotuloCancelando != null) _rotuloCancelando = rotuloCancelando;
                // Calling this more than once reuses the same source, so every caller gets the
                // same token.
                if (_cts == null) _cts = new CancellationTokenSource();
            }
            Empurrar();
            // _cts is read outside the lock, but it is never replaced once created, so the read is
            // stable.
            return _cts.Token;
        }

        public bool Cancelado { get { lock (_est) { return _cts != null && _cts.IsCancellationRequested; } } }

        public void Cancelar()
        {
            CancellationTokenSource c;
            lock (_est)
            {
                c = _cts;
                // Checked under the lock so a cancel after Concluir or Falhar does nothing.
                if (c == null || c.IsCancellationRequested || _fim) return;   // sem botão, já pedido ou já terminado
            }
            try { c.Cancel(); } catch { /* nada */ }
            Log("✖ cancelamento pedido — " + _rotuloCancelando);
        }

        /// <summary>Título da tarefa.</summary>
        public string Titulo { get { return _titulo; } }

        /// <summary>Já terminou? (Concluir/Falhar acionados.)</summary>
        public bool Terminou { get { lock (_est) return _fim; } }

        /// <summary>Há trabalho ativo: não terminou, tem mais de uma etapa e começou há menos de 60 minutos.</summary>
        public bool Bloqueante { get { lock (_est) return !_fim && _etapas.Count > 1 && _sw.Elapsed.TotalMinutes < 60.0; } }

        // ---- API de progresso (segura de qualquer thread; desenha em background) ----

        /// <summary>Avança/reinicia para a etapa <paramref name="indice"/>. O detalhe (se informado) aparece em cima
        /// da barra daquela etapa.</summary>
        public void Etapa(int indice, string detalhe = null)
        {
            string lin;
            lock (_est)
            {
                if (indice < 0) indice = 0;
                if (indice >= _etapas.Count) indice = _etapas.Count - 1;
                // Calling again for the step already running only updates the detail. It keeps its
                // timer and sub-progress and adds no log line.
                if (_idx == indice && _etapas[indice].Estado == 1)
                { if (detalhe != null) _detalhe = detalhe; lin = null; }   // mesma etapa em curso — só o detalhe
                else
                {
                    // Jumping ahead marks the skipped steps as skipped. Going back to an earlier
                    // index closes nothing and just restarts that step's timer.
                    FecharAtual_(indice);
                    _idx = indice; _sub = -1; _detalhe = detalhe ?? "";
                    var e = _etapas[indice];
                    e.Estado = 1; e.Sw = Stopwatch.StartNew();
                    lin = string.Format("  ▸ [{0}/{1}] {2}", indice + 1, _etapas.Count, e.Nome);
                }
            }
            if (lin == null) { Empurrar(); return; }
            Console_(lin);
            LogJanela("▶ " + _etapas[indice].Nome);
            Empurrar();
        }
        /// <summary>Idem, mas casa a etapa pelo nome (primeiro o nome igual, senão o primeiro item cujo nome
        /// <b>começa</b> com o texto). Se não existir, é <b>acrescentada</b> no fim.</summary>
        public void Etapa(string nome, string detalhe = null)
        {
            int q;
            lock (_est)
            {
                q = _etapas.FindIndex(e => string.Equals(e.Nome, nome, StringComparison.OrdinalIgnoreCase));
                // Falls back to the first name that starts with the text, so "Baixar" matches
                // "Baixar dados". A name that matches nothing becomes a new step at the end with
                // weight 1.
                if (q < 0) q = _etapas.FindIndex(e => e.Nome.StartsWith(nome, StringComparison.OrdinalIgnoreCase));
                if (q < 0) { _etapas.Add(new EtapaInfo { Nome = nome, Peso = 1 }); q = _etapas.Count - 1; }
            }
            Etapa(q, detalhe);
        }
        // Encerra as etapas anteriores a <paramref name="proximo"/>: as abertas ficam concluídas com o tempo medido,
        // as que nem começaram ficam puladas.
        private void FecharAtual_(int proximo)
        {
            for (int i = 0; i < _etapas.Count && i < proximo; i++)
            {
                var e = _etapas[i];
                if (e.Estado == 1) { e.Ms = e.Sw != null ? e.Sw.Elapsed.TotalMilliseconds : 0; e.Estado = 2; }   // 2 = concluída
                else if (e.Estado == 0) e.Estado = 3;                                                            // 3 = pulada
            }
        }

        /// <summary>Texto do detalhe da etapa atual (sem registrar no log — use <see cref="Log"/> para isso).</summary>
        public void Detalhe(string texto)
        {
            lock (_est) _detalhe = texto ?? "";
            Empurrar();
        }

        /// <summary>Progresso (0–100) dentro da etapa atual, quando o tamanho do trabalho é conhecido.
        /// Chame <see cref="Etapa"/> de novo para voltar a indeterminado.</summary>
        public void Pct(int p)
        {
            lock (_est) _sub = Math.Max(0, Math.Min(100, p));
            Empurrar();
        }

        /// <summary>Registra uma linha no log da janela e no console.</summary>
        public void Log(string msg)
        {
            Console_("  " + msg);
            LogJanela(msg);
        }

        /// <summary>Percentual (0–100) na barra da etapa atual, como <see cref="Pct"/>.</summary>
        public void Barra(int p) => Pct(p);

        /// <summary>Fração (0–1) da etapa atual; 0,98 vira 98 %.</summary>
        public void Progresso(double fracao) => Pct((int)Math.Round(fracao * 100));

        /// <summary>Espera sem tamanho conhecido (a vez na fila do servidor): barra da etapa indeterminada e o
        /// texto no detalhe.</summary>
        public void Aguardar(string texto)
        {
            lock (_est) { _sub = -1; _detalhe = texto ?? ""; }
            Empurrar();
        }

        /// <summary>Aviso que não para a tarefa: linha marcada no log da janela e no console.</summary>
        public void Aviso(string msg) => Log("⚠ " + msg);

        private long _fatia = -1;

        /// <summary>Andamento de um download em bytes: <paramref name="inicio"/> quando ainda não chegou nada,
        /// <paramref name="andamento"/> uma vez a cada MB recebido (não a cada pedaço).</summary>
        public void Fatia(long recebidos, Action andamento, Action inicio)
        {
            long f = recebidos / 1048576;
            lock (_est)
            {
                if (recebidos > 0 && f == _fatia) return;
                _fatia = recebidos > 0 ? f : -1;
            }
            (recebidos > 0 ? andamento : inicio)?.Invoke();
        }

        // ---- trilhas simultâneas ----
        // Trabalhos rodando ao mesmo tempo, cada um com o próprio percentual. O log recebe uma linha
        // por marco (10/20/…) por trilha, não uma por arquivo.

        /// <summary>Trilha paralela: percentual próprio (0-100); ao chegar a 100 fica marcada como concluída.
        /// Pode ser atualizada de qualquer thread.</summary>
        private sealed class TrilhaInfo { public string Nome; public int Pct; public bool Fim; public int UltimoMarco = -1; public int Etapa = -1; }

        public sealed class EtapaInfo { public string Nome; public int Estado; public double Ms; internal Stopwatch Sw; public int Peso = 1; }

        public IProgress<int> Trilha(string nome)
        {
            TrilhaInfo tr;
            lock (_est) { tr = new TrilhaInfo { Nome = nome, Etapa = _idx }; _trilhas.Add(tr); }
            Empurrar();
            return new Reporter(this, tr);
        }

        private void AtualizarTrilha(TrilhaInfo tr, int p)
        {
            p = Math.Max(0, Math.Min(100, p));
            string lin = null;
            lock (_est)
            {
                // Progress never goes back, except for an explicit 0, which resets the track. A
                // report of 30 after 70 stays at 70.
                if (p < tr.Pct && p != 0) p = tr.Pct;          // nunca volta
                tr.Pct = p;
                if (p >= 100) tr.Fim = true;

                // log: um marco a cada 10%, e o 100 sempre — não um por arquivo
                int marco = p >= 100 ? 100 : (p / 10) * 10;
                // The check against UltimoMarco logs each milestone at most once. Marco 0 only
                // moves UltimoMarco from -1 and writes no line, so a fresh track stays silent
                // until 10%.
                if (marco > tr.UltimoMarco && (marco % 10) == 0)
                {
                    tr.UltimoMarco = marco;
                    if (marco == 100) lin = "  [" + tr.Nome + "] ✔ pronto";
                    else if (marco > 0) lin = "  [" + tr.Nome + "] " + marco + "%";
                }
            }
            if (lin != null) Console_(lin);
            Empurrar();
        }

        private sealed class Reporter : IProgress<int>
        {
            private readonly ProgressoTarefa _t; private readonly TrilhaInfo _tr;
            public Reporter(ProgressoTarefa t, TrilhaInfo tr) { _t = t; _tr = tr; }
            public void Report(int p) => _t.AtualizarTrilha(_tr, p);
        }

        /// <summary>Encerra: marca a última etapa como concluída e deixa a janela aberta por ~1,4 s.</summary>
        public void Concluir(string mensagem = null)
        {
            lock (_est)
            {
                if (_fim) return;
                // Passing Count closes every step: the open ones become concluded with their
                // measured time, and those never started become skipped.
                FecharAtual_(_etapas.Count);
                foreach (var e in _etapas) if (e.Estado == 1) { e.Ms = e.Sw != null ? e.Sw.Elapsed.TotalMilliseconds : 0; e.Estado = 2; }
                _fim = true;
                _msgFinal = mensagem ?? ("Concluído em " + Fmt(_sw.Elapsed.TotalMilliseconds));
            }
            Empurrar();
            FecharJanelaDepois(1400);
        }

        /// <summary>Fecha a janela quase na hora, sem marcar o fim da tarefa — para quando o trabalho segue
        /// interativo na linha de comando do ZWCAD.</summary>
        public void FecharJa()
        {
            FecharJanelaDepois(50);
        }

        /// <summary>Encerra com erro: exibe a mensagem em vermelho no lugar da etapa atual.</summary>
        public void Falhar(string mensagem)
        {
            lock (_est)
            {
                if (_fim) return;
                _fim = true; _falhou = true; _msgFinal = mensagem ?? "Falhou";
            }
            Empurrar();
            FecharJanelaDepois(2500);
        }

        /// <summary>Se ninguém chamou Concluir/Falhar, conclui sozinho.</summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { Cronometro.AoAdicionar -= _ouvinte; } catch { /* nada */ }
            bool fimAgora;
            // Clears Atual only if it still points to this instance, so disposing an old task
            // never removes the newer one Iniciar has just installed.
            lock (_lk) { if (ReferenceEquals(_atual, this)) _atual = null; }
            lock (_est) fimAgora = _fim;
            // An unfinished task is closed as concluded, which also schedules the close. A
            // completed task gets a shorter 200 ms close. After Falhar, no close is scheduled
            // here, so the 2500 ms close Falhar scheduled stays in charge.
            if (!fimAgora) Concluir();
            else if (!_falhou) FecharJanelaDepois(200);
        }

        // ---- internos -------------------------------------------------------

        private void Console_(string s) { try { _console?.Invoke("\n" + s); } catch { /* nunca derruba */ } }

        private void LogJanela(string s)
        {
            lock (_est)
            {
                _log.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + s);
                // The list is capped: past 400 lines, the oldest 100 are dropped, so it keeps
                // between 300 and 400 lines.
                if (_log.Count > 400) _log.RemoveRange(0, 100);
            }
            Empurrar();
        }

        // Pede um redesenho. Se já tem Invoke enfileirado, não põe outro — assim muitas atualizações
        // seguidas não viram um passe de pintura cada.
        private void Empurrar()
        {
            var j = _jan;
            if (j == null) return;
            // Only one BeginInvoke is queued at a time. The flag is cleared inside the posted
            // delegate before the redraw, so an update arriving during the redraw schedules
            // another one and is not lost.
            lock (_est) { if (_pendente) return; _pendente = true; }
            try
            {
                // Before the handle exists, no BeginInvoke is possible. The flag is cleared so the
                // next update can try again, and the 500 ms clock will still repaint.
                if (j.IsHandleCreated) j.BeginInvoke(new Action(() => { lock (_est) _pendente = false; j.Redesenhar(); }));
                else lock (_est) _pendente = false;
            }
            catch { lock (_est) _pendente = false; /* janela já fechou/descartada */ }
        }

        private void FecharJanelaDepois(int ms)
        {
            var j = _jan;
            if (j == null) return;
            try
            {
                if (!j.IsHandleCreated) return;
                j.BeginInvoke(new Action(() =>
                {
                    // A WinForms Timer is created on the window thread inside BeginInvoke, so its
                    // Tick runs on that same thread. The interval is never shorter than 50 ms.
                    var tm = new Timer { Interval = Math.Max(50, ms) };
                    // PermitirFechar must come before Close. Otherwise the FormClosing handler
                    // turns the close into Hide, and the message loop, and with it the thread,
                    // stays alive.
                    tm.Tick += (s, e) => { tm.Stop(); tm.Dispose(); j.PermitirFechar(); try { j.Close(); } catch { } };
                    tm.Start();
                }));
            }
            catch { /* nada */ }
        }

        private void AbrirJanela()
        {
            try
            {
                // dono: a janela principal do ZWCAD, lida aqui na thread do comando; a janela de progresso
                // roda numa thread STA própria.
                IntPtr dono = IntPtr.Zero; try { dono = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { /* nada */ }

                var pronto = new ManualResetEventSlim(false);
                _thread = new Thread(() =>
                {
                    try
                    {
                        var f = new JanelaProgresso(this, _titulo, _subtitulo, dono);
                        _jan = f;
                        f.HandleCreated += (s, e) => pronto.Set();
                        System.Windows.Forms.Application.Run(f);     // message loop desta thread até a janela fechar
                    }
                    catch { /* tela de progresso nunca pode derrubar o comando */ }
                    finally { pronto.Set(); }
                });
                _thread.IsBackground = true; _thread.Name = "GM-Progresso";
                // WinForms controls and RichTextBox need an STA thread with their own message
                // loop. Running it in the background keeps it from holding the CAD process open.
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Start();
                // Waits until the handle exists, or until the thread ends, because finally also
                // sets the event. After 3 s the command goes on anyway. Updates made before the
                // handle exists are dropped and later picked up by the clock.
                pronto.Wait(3000);              // janela na tela antes do trabalho começar
            }
            catch { _jan = null; /* sem UI — o comando segue, só com o console */ }
        }

        public static string Fmt(double ms)
        {
            if (ms < 950) return Math.Round(ms) + " ms";
            double s = ms / 1000.0;
            if (s < 60) return s.ToString("0.0") + " s";
            // Past one minute, seconds are cut down, not rounded: 125400 ms gives "2 min 05 s".
            // Below 950 ms, rounded ms are shown, so 949.6 ms shows as "950 ms" and not "1.0 s".
            int min = (int)(s / 60), seg = (int)(s - min * 60);
            return min + " min " + seg.ToString("00") + " s";
        }

        private static readonly object _lk = new object();

        // ---- snapshot lido pela janela -------------------------------------

        internal sealed class Foto
        {
            public string Titulo, Detalhe, Final, EtapaAtual;
            public List<(string Nome, int Estado, double Ms)> Etapas = new List<(string, int, double)>();
            public List<(string Nome, int Pct, bool Fim)> Trilhas = new List<(string, int, bool)>();
            public int SubEtapa = -1;
            public double Geral;                    // 0‑1000
            public bool Fim, Falhou, PodeCancelar, Cancelando;
            public double Ms;
            public int NLog;
            public List<string> LogNovo;            // linhas acrescentadas desde a última foto
        }

        internal Foto Tirar()
        {
            lock (_est)
            {
                var f = new Foto { Titulo = _titulo, Detalhe = _detalhe, Final = _msgFinal, Fim = _fim, Falhou = _falhou,
                    Ms = _sw.Elapsed.TotalMilliseconds, PodeCancelar = _podeCancelar,
                    Cancelando = _cts != null && _cts.IsCancellationRequested };
                double pesoTotal = 0, feito = 0;
                foreach (var e in _etapas)
                {
                    pesoTotal += e.Peso;
                    if (e.Estado == 2 || e.Estado == 3) feito += e.Peso;
                    double ms = e.Estado == 1 && e.Sw != null ? e.Sw.Elapsed.TotalMilliseconds : e.Ms;
                    f.Etapas.Add((e.Nome, e.Estado, ms));
                }
                // percentual em tempo: os concluídos + a fração da etapa que está rodando (pelo % informado, se houver)
                double frac = -1;
                // Only tracks created while this step was current count toward it and are shown.
                // Tracks from earlier steps stay in the list but drop out of the display.
                var tres = _trilhas.Where(t => t.Etapa == _idx).ToList();
                if (_sub >= 0) frac = _sub / 100.0;
                else if (tres.Count > 0) frac = tres.Average(t => t.Pct) / 100.0;   // trilhas paralelas ponderam a etapa
                f.SubEtapa = frac < 0 ? -1 : (int)Math.Round(frac * 100.0);
                if (_idx >= 0 && _idx < _etapas.Count && !_fim)
                {
                    f.EtapaAtual = _etapas[_idx].Nome;
                    if (frac >= 0) feito += _etapas[_idx].Peso * frac;   // etapa em curso conta pela sua fração
                }
                // Weighted by Peso, on a 0–1000 scale for finer bar steps. With weights 1, 3, 1,
                // step 1 done and step 2 at 50%: (1 + 1.5) / 5 = 0.5, so 500. At the end it is
                // always 1000.
                f.Geral = _fim ? 1000 : (pesoTotal > 0 ? Math.Min(1000, 1000.0 * feito / pesoTotal) : 0);
                foreach (var t in tres) f.Trilhas.Add((t.Nome, t.Pct, t.Fim));
                // Each snapshot takes only the log lines added since the last one, so the
                // RichTextBox gets only new lines. This breaks once LogJanela trims the list,
                // because _logVisto is an index into the trimmed list.
                f.LogNovo = _log.Skip(_logVisto).ToList();
                _logVisto = _log.Count;
                return f;
            }
        }
        private int _logVisto;

        // ===========================================================================
        // Janela: popup com o ZWCAD como dono, que não ativa (a cmdline mantém o foco),
        // rodando numa thread WinForms própria e redesenhada por Invoke e por um relógio.
        private sealed class JanelaProgresso : FormularioMetalico
        {
            private readonly ProgressoTarefa _t;
            private readonly IntPtr _dono;
            private bool _permitirFechar;
            private const int L = 700, Mx = 32;
            private int _nTrilhasVis = -1, _yTrilhas = 0, _yLog = 0, _alturaTotal = 0;

            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
            private static extern IntPtr SetWindowLongPtr64(IntPtr h, int i, IntPtr v);
            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
            private static extern int SetWindowLong32(IntPtr h, int i, int v);
            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)] private struct RECT { public int L, T, R, B; }
            [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);

            private readonly Label _lblEtapa = new Label();
            private readonly BarraProgresso _geral = new BarraProgresso();        // total (0-1000)
            private readonly Label _lblInfo = new Label();
            private readonly BarraProgresso _barraEtapa = new BarraProgresso(); // etapa atual: indeterminada / %
            private readonly ListaEtapas _lista = new ListaEtapas();
            private readonly Label _lblParalelo = new Label();
            private readonly Label[] _trNomes = new Label[4];
            private readonly BarraProgresso[] _trBarras = new BarraProgresso[4];
            private readonly RichTextBox _log = new RichTextBox();
            private readonly BotaoMetalico _ocultar = new BotaoMetalico();
            private readonly BotaoMetalico _cancelar = new BotaoMetalico();
            /// <summary>
            /// Also repaints updates that came in before the handle existed or while _pendente
            /// blocked them.
            /// </summary>
            private readonly Timer _relogio = new Timer { Interval = 500 };        // atualiza o tempo decorrido mesmo se o worker travar

            public JanelaProgresso(ProgressoTarefa t, string titulo, string subtitulo, IntPtr dono)
                : base(titulo, string.IsNullOrEmpty(subtitulo) ? "processando — acompanhe as etapas abaixo" : subtitulo, 88)
            {
                _t = t; _dono = dono;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;

                int wi = L - Mx * 2;
                int y = Cabecalho.Height + 18;

                // etapa atual (grande)
                _lblEtapa.SetBounds(Mx, y, wi, 26); _lblEtapa.Font = new Font("Segoe UI Semibold", 12); _lblEtapa.ForeColor = Estilo.Texto;
                _lblEtapa.BackColor = Estilo.Fundo; _lblEtapa.AutoEllipsis = true; Controls.Add(_lblEtapa); y += 30;

                _geral.SetBounds(Mx, y, wi, 30); _geral.Maximum = 1000; Controls.Add(_geral); y += 36;
                _lblInfo.SetBounds(Mx, y, wi, 20); _lblInfo.Font = new Font("Segoe UI", 9.5f); _lblInfo.ForeColor = Estilo.TextoFraco; _lblInfo.BackColor = Estilo.Fundo; _lblInfo.AutoEllipsis = true; Controls.Add(_lblInfo); y += 26;
                _barraEtapa.SetBounds(Mx, y, wi, 16);
                _barraEtapa.Style = ProgressBarStyle.Marquee; Controls.Add(_barraEtapa); y += 24;

                // lista de etapas + painel das trilhas paralelas
                int nEt = Math.Max(1, t.Tirar().Etapas.Count);
                _lista.SetBounds(Mx, y, wi, nEt * 24 + 12); Controls.Add(_lista); y += _lista.Height + 8;
                _lblParalelo.SetBounds(Mx, y, wi, 20); _lblParalelo.Font = new Font("Segoe UI Semibold", 9.5f); _lblParalelo.ForeColor = Estilo.TextoFraco; _lblParalelo.BackColor = Estilo.Fundo; _lblParalelo.Text = "Em paralelo no servidor"; _lblParalelo.Visible = false; Controls.Add(_lblParalelo);
                _yTrilhas = y + 22;
                for (int i = 0; i < 4; i++)
                {
                    _trNomes[i] = new Label { Font = new Font("Segoe UI", 9), ForeColor = Estilo.Texto, BackColor = Estilo.Fundo, AutoEllipsis = true, Visible = false };
                    _trBarras[i] = new BarraProgresso { Visible = false };
                    Controls.Add(_trNomes[i]); Controls.Add(_trBarras[i]);
                }
                _yLog = _yTrilhas;
                _log.ReadOnly = true; _log.BorderStyle = BorderStyle.None; _log.BackColor = Estilo.Painel; _log.ForeColor = Estilo.TextoFraco;
                _log.Font = new Font("Consolas", 8.75f); _log.DetectUrls = false; Controls.Add(_log);

                _ocultar.Text = "Ocultar"; _ocultar.UsarPrata(); _ocultar.Size = new Size(110, 34); _ocultar.Click += (s, e) => Hide(); Controls.Add(_ocultar);
                _cancelar.Text = "Cancelar"; _cancelar.Size = new Size(150, 34); _cancelar.Visible = false;
                _cancelar.Click += (s, e) => _t.Cancelar(); Controls.Add(_cancelar);

                Layout_(0);
                ClientSize = new Size(L, _alturaTotal);

                Load += (s, e) => Posicionar();
                HandleCreated += (s, e) => PrenderAoDono();
                _relogio.Tick += (s, e) => Redesenhar(); _relogio.Start();
                // The user's close only hides the window, so the task and its thread stay alive.
                // Only FecharJanelaDepois, through PermitirFechar, really closes it.
                FormClosing += (s, e) => { if (!_permitirFechar && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
            }

            /// <summary>Organiza a janela conforme o número de trilhas em paralelo.</summary>
            private void Layout_(int nTrilhas)
            {
                int wi = L - Mx * 2, y = _yTrilhas;
                _lblParalelo.Visible = nTrilhas > 0;
                for (int i = 0; i < 4; i++)
                {
                    bool v = i < nTrilhas;
                    _trNomes[i].Visible = v; _trBarras[i].Visible = v;
                    if (v) { _trNomes[i].SetBounds(Mx, y, wi, 18); _trBarras[i].SetBounds(Mx, y + 19, wi, 14); y += 40; }
                }
                // With no tracks, the log moves up into the space of the "Em paralelo" label.
                if (nTrilhas == 0) y = _lblParalelo.Top; else y += 4;
                _log.SetBounds(Mx, y, wi, 120); y += 120 + 14;
                _ocultar.Location = new Point(L - 32 - _ocultar.Width, y);
                _cancelar.Location = new Point(_ocultar.Left - 10 - _cancelar.Width, y);
                y += _ocultar.Height + 20;
                _alturaTotal = y;
            }

            public void PermitirFechar() { _permitirFechar = true; }

            protected override bool ShowWithoutActivation { get { return true; } }
            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams cp = base.CreateParams;
                    // Together with ShowWithoutActivation, so the window appears without taking
                    // focus from the command line.
                    cp.ExStyle |= 0x08000000;       // WS_EX_NOACTIVATE — a cmdline do ZWCAD nunca perde o foco
                    cp.ExStyle |= 0x0080;           // WS_EX_TOOLWINDOW — fora do Alt+Tab e da barra de tarefas
                    return cp;
                }
            }
            private void PrenderAoDono()
            {
                try
                {
                    if (_dono != IntPtr.Zero)
                    {
                        // Index -8 is GWLP_HWNDPARENT. It sets the owner across threads, so the
                        // window stays above the CAD window and hides with it. TopMost is used
                        // only when there is no owner or the call throws.
                        if (IntPtr.Size == 8) SetWindowLongPtr64(Handle, -8, _dono); else SetWindowLong32(Handle, -8, _dono.ToInt32());
                        return;
                    }
                }
                catch { /* nada */ }
                TopMost = true;
            }
            private void Posicionar()
            {
                try
                {
                    if (_dono != IntPtr.Zero && GetWindowRect(_dono, out var rc))
                    {
                        int cx = (rc.L + rc.R) / 2, cy = (rc.T + rc.B) / 2;
                        // Centered on the owner, 40 px above the middle, and clamped so it never
                        // starts at negative coordinates.
                        Location = new Point(Math.Max(0, cx - Width / 2), Math.Max(0, cy - Height / 2 - 40));
                        return;
                    }
                }
                catch { /* nada */ }
                var wa = Screen.PrimaryScreen.WorkingArea;
                // Without an owner, the window goes in the upper third of the primary screen's
                // working area.
                Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 3);
            }

            public void Redesenhar()
            {
                if (IsDisposed) return;
                var f = _t.Tirar();
                _lblEtapa.Text = f.Fim ? (f.Falhou ? "✖ " + (f.Final ?? "Falhou") : "✔ " + (f.Final ?? "Concluído")) : (f.EtapaAtual ?? "Preparando…");
                _lblEtapa.ForeColor = f.Falhou ? Color.FromArgb(240, 110, 110) : Estilo.Texto;
                _geral.Value = (int)f.Geral;
                string info = "tempo " + ProgressoTarefa.Fmt(f.Ms);
                if (!string.IsNullOrEmpty(f.Detalhe)) info += "   ·   " + f.Detalhe;
                _lblInfo.Text = info;
                // The step bar is indeterminate while there is no known percentage. At the end it
                // is always full.
                if (f.SubEtapa < 0 && !f.Fim) _barraEtapa.Style = ProgressBarStyle.Marquee;
                else { _barraEtapa.Style = ProgressBarStyle.Continuous; _barraEtapa.Maximum = 100; _barraEtapa.Value = f.Fim ? 100 : f.SubEtapa; }

                _lista.Definir(f.Etapas);
                bool podeP = f.PodeCancelar && !f.Fim; if (_cancelar.Visible != podeP) _cancelar.Visible = podeP;   // botão só com quem pediu
                // Disabled only once. The button text stays "Cancelando…" no matter what
                // _rotuloCancelando holds.
                if (f.Cancelando && _cancelar.Enabled) { _cancelar.Enabled = false; _cancelar.Text = "Cancelando…"; }

                // OrderBy is stable, so running tracks come first in creation order. Finished
                // tracks only fill whatever of the 4 slots remain.
                f.Trilhas = f.Trilhas.OrderBy(x => x.Fim).Take(4).ToList();     // em curso primeiro (até 4)
                int nt = f.Trilhas.Count;
                // The window is rebuilt only when the number of visible tracks changes, not on
                // every redraw.
                if (nt != _nTrilhasVis)
                {
                    _nTrilhasVis = nt;
                    SuspendLayout(); Layout_(nt); ClientSize = new Size(L, _alturaTotal); ResumeLayout(true);
                    Invalidate(true);                        // repinta a janela inteira após o novo layout
                    Update();
                }
                for (int i = 0; i < nt; i++)
                {
                    var tr = f.Trilhas[i];
                    _trNomes[i].Text = (tr.Fim ? "✔ " : "▶ ") + tr.Nome + "  —  " + tr.Pct + "%";
                    _trBarras[i].Maximum = 100; _trBarras[i].Value = tr.Pct;
                }
                if (f.LogNovo != null && f.LogNovo.Count > 0)
                {
                    // Under Mono, scrolling the box from this window's own thread can freeze the
                    // process: its X11 driver waits for an event that the main thread's loop takes
                    // There the box gets the newest lines that fit, with no scroll.
                    if (Type.GetType("Mono.Runtime") != null)
                    {
                        var linhas = _log.Text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Concat(f.LogNovo).ToList();
                        _log.Text = string.Join("\n", linhas.Skip(Math.Max(0, linhas.Count - _log.Height / _log.Font.Height + 1)));
                        return;
                    }
                    _log.AppendText(string.Join("\n", f.LogNovo) + "\n");
                    _log.SelectionStart = _log.TextLength; _log.ScrollToCaret();
                }
            }
        }

        // ---- lista de etapas: ○ pendente / ▶ em curso / ✔ concluída / – pulada e o tempo, em cada uma ----
        private sealed class ListaEtapas : Control
        {
            private List<(string Nome, int Estado, double Ms)> _it = new List<(string, int, double)>();
            public ListaEtapas() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Estilo.Painel; }
            public void Definir(List<(string Nome, int Estado, double Ms)> it) { _it = it; Invalidate(); }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (var path = Estilo.Arredondado(new Rectangle(0, 0, Width - 1, Height - 1), 8))
                { using (var b = new SolidBrush(Estilo.Painel)) g.FillPath(b, path); using (var p = new Pen(Color.FromArgb(70, 120, 140, 175), 1f)) g.DrawPath(p, path); }
                using (var f = new Font("Segoe UI", 10f)) using (var fb = new Font("Segoe UI Semibold", 10f))
                {
                    int y = 6;
                    foreach (var ee in _it)
                    {
                        string marca; Color cor; Font ff = f;
                        switch (ee.Estado)
                        {
                            case 2: marca = "✔"; cor = Estilo.Sucesso; break;
                            case 1: marca = "▶"; cor = Estilo.LaranjaClaro; ff = fb; break;
                            case 3: marca = "–"; cor = Estilo.TextoFraco; break;
                            default: marca = "○"; cor = Estilo.TextoFraco; break;
                        }
                        using (var b = new SolidBrush(cor)) g.DrawString(marca, ff, b, 12f, y);
                        using (var b = new SolidBrush(ee.Estado == 2 ? Estilo.Texto : (ee.Estado == 1 ? Estilo.Texto : Estilo.TextoFraco)))
                            g.DrawString(ee.Nome, ff, b, 36f, y);
                        if (ee.Estado == 1 || ee.Estado == 2)
                        {
                            string tms = ProgressoTarefa.Fmt(ee.Ms);
                            var sz = g.MeasureString(tms, f);
                            using (var b = new SolidBrush(Estilo.TextoFraco)) g.DrawString(tms, f, b, Width - sz.Width - 14, y);
                        }
                        y += 24;
                    }
                }
            }
        }
    }
}
