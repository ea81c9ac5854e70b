using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ribbon;

namespace GalmeRen.VelbeLia.ZWCAD.Ribbon
{
    /// <summary>
    /// Vigia a faixa do ZWCAD e reajusta os encolhimentos quando a largura disponível muda
    /// — confere em um timer. Trava para não reagir ao próprio reajuste.
    /// </summary>
    public static class VigiaLargura
    {
        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int L, T, R, B; }

        [DllImport("user32.dll")]
        static extern bool GetClientRect(IntPtr h, out RECT r);

        static Timer _t;
        static Func<IntPtr> _janela;
        static Action _conferir;
        static System.Drawing.Font _fonte;
        static bool _ocupado;

        /// <summary>Nível de encolhimento da faixa atualmente aplicada (0 = completa).</summary>
        public static int NivelAtual { get; set; }

        public static void Iniciar(Func<IntPtr> janela, Action conferir)
        {
            _janela = janela;
            _conferir = conferir;
            // A second call only swaps the window provider and the callback, so only one timer
            // ever exists.
            if (_t != null) return;
            // The width is polled every 700 ms instead of on resize events.
            _t = new Timer { Interval = 700 };
            _t.Tick += new EventHandler((_, e) => Conferir());
            _t.Start();
        }

        /// <summary>Largura aproveitável da janela do ZWCAD (já desconta rolagem e folga).</summary>
        public static double LarguraUtil()
        {
            try
            {
                IntPtr h = _janela == null ? IntPtr.Zero : _janela();
                RECT r;
                // A missing handle or a failed call returns 0, which NivelAgora reads as "unknown"
                // and keeps the current level.
                if (h == IntPtr.Zero || !GetClientRect(h, out r)) return 0;
                // Barras de rolagem/margens da faixa.
                return Math.Max(0, (r.R - r.L) - 24);
            }
            catch { return 0; }
        }

        /// <summary>Largura do texto na fonte da faixa, em pixels da tela.</summary>
        public static double TextoPx(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            // The font is created once and kept for the whole session.
            if (_fonte == null) _fonte = new System.Drawing.Font("Segoe UI", 9f);
            // NoPadding together with Size.Empty measures the bare single-line text, which matches
            // the unpadded sum in LarguraEstimada.
            return TextRenderer.MeasureText(s, _fonte, System.Drawing.Size.Empty, TextFormatFlags.NoPadding).Width;
        }

        /// <summary>Fator de escala do monitor (DPI 96 = 1) para converter as medidas para pixels de tela.</summary>
        public static double Escala()
        {
            try { using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96.0; }
            catch { return 1.0; }
        }

        /// <summary>Nível que cabe na largura atual.</summary>
        public static int NivelAgora(bool liberada, string motivo, RibbonModelo.Medidas m)
        {
            double util = LarguraUtil();
            // Sem informação confiável da janela, não assume "cabe tudo": mantém o estado atual.
            if (util < 200) return NivelAtual;
            // A worked example: at 144 DPI the factor is 1.5, so a 32 px icon becomes 48 px on
            // screen. TextoPx already measures in screen pixels, so the text is not scaled.
            double fator = Escala(); // converte as medidas para pixels de tela
            var mm = new RibbonModelo.Medidas
            {
                Icone = m.Icone * fator,
                FolgaBotao = m.FolgaBotao * fator,
                FolgaPainel = m.FolgaPainel * fator,
                FolgaTitulo = m.FolgaTitulo * fator,
                Fator = m.Fator, FatorTexto = m.FatorTexto,
            };
            int n = RibbonModelo.NivelPara(util, liberada, motivo, TextoPx, mm);
            // The estimate for every level is logged only when the level changes, so the log does
            // not grow on every tick.
            if (n != NivelAtual)
            {
                StringBuilder sb = new StringBuilder("Faixa: estimativas por nivel (px):");
                for (int i = 0; i <= RibbonModelo.NivelMaximo; i++)
                    sb.Append(" " + i + "=" + RibbonModelo.LarguraEstimada(RibbonModelo.Montar(liberada, motivo, i), TextoPx, mm).ToString("F0"));
                Diag.M(sb.ToString());
            }
            return n;
        }

        static void Conferir()
        {
            // _ocupado drops any tick that arrives while _conferir is still running. Applying a
            // new level can pump messages and re-enter this method.
            if (_ocupado || _conferir == null) return;
            _ocupado = true;
            try { _conferir(); }
            catch (Exception e) { Diag.M("VigiaLargura: " + e.Message); }
            finally { _ocupado = false; }
        }
    }
}
