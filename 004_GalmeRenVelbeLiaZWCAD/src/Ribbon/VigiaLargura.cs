/*
 * Polls the host window every 700 ms on a WinForms timer and runs a caller-supplied check
 * callback. It also offers the helpers that check needs: the usable client width, single-line text
 * width in Segoe UI 9, and the screen DPI scale. NivelAgora combines these with
 * RibbonModelo.NivelPara to pick a level, and logs the estimate for every level when the choice
 * differs from NivelAtual. NivelAtual is only read here; the caller assigns it after rebuilding.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace GalmeRen.VelbeLia.ZWCAD.Ribbon
{
    /// <summary>
    /// Mede a janela do CAD e diz quanto a faixa pode usar. Usa a API do Windows
    /// (GetClientRect) e nao o runtime do ribbon.
    /// </summary>
    public static class VigiaLargura
    {
        /// <summary>
        /// Static state shared by every caller: one timer, the latest window provider and callback,
        /// a cached font, and a flag that blocks overlapping checks.
        /// </summary>
        private static Timer _t;
        private static Func<IntPtr> _janela;
        private static Action _conferir;
        private static Font _fonte;
        private static bool _ocupado;

        /// <summary>
        /// Field order matches the Win32 RECT: left, top, right, bottom.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int L, T, R, B; }

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr h, out RECT r);

        /// <summary>Nível em que a faixa está montada agora: 0 = tudo nominado.</summary>
        public static int NivelAtual
        {
            get;
            set;
        }

        /// <summary>
        /// Later calls replace the provider and callback but never start a second timer.
        /// </summary>
        public static void Iniciar(Func<IntPtr> janela, Action conferir)
        {
            _janela = janela;
            _conferir = conferir;
            if (_t != null) return;
            // A WinForms timer raises Tick on the UI thread, so the callback can touch controls
            // directly.
            _t = new Timer { Interval = 700 };
            _t.Tick += (a, b) => Conferir();
            _t.Start();
        }

        public static double LarguraUtil()
        {
            try
            {
                // With no provider, or a zero handle, the usable width is 0.
                IntPtr h = _janela != null ? _janela() : IntPtr.Zero;
                RECT r;
                if (h == IntPtr.Zero || !GetClientRect(h, out r)) return 0;
                // 24 px is held back as a margin. A client width of 1000 gives 976, and anything
                // under 24 wide gives 0.
                return Math.Max(0, (r.R - r.L) - 24);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Largura em pixels do texto numa linha so.
        /// </summary>
        public static double TextoPx(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            // The font is created on first use and kept for all later measurements.
            if (_fonte == null) _fonte = new Font("Segoe UI", 9f);
            // Size.Empty leaves the text unconstrained and NoPadding drops the side padding, so
            // the result is the bare width of one line.
            return TextRenderer.MeasureText(s, _fonte, Size.Empty,
                TextFormatFlags.NoPadding).Width;
        }

        public static double Escala()
        {
            try
            {
                // Uses the screen DC, so 96 dpi gives 1.0 and 144 dpi gives 1.5.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    return g.DpiX / 96.0;
            }
            catch { return 1; }
        }

        /// <summary>
        /// Escolhe o nível pelo mede→monta→mede (RibbonModelo.NivelPara), com as medidas
        /// multiplicadas pela escala de DPI da tela.
        /// </summary>
        public static int NivelAgora(bool liberada, string motivo, RibbonModelo.Medidas m)
        {
            double larg = LarguraUtil();
            // A failed measurement returns 0 and also lands here, keeping the current level.
            if (larg < 200) return NivelAtual;            // o painel ainda não tem janela
            double k = Escala();
            // Only the fixed pixel amounts are scaled; the factors are ratios, and text is already
            // measured in real pixels. At k = 1.5, Icone 32 becomes 48.
            RibbonModelo.Medidas em = new RibbonModelo.Medidas
            {
                Icone = m.Icone * k, FolgaBotao = m.FolgaBotao * k, FolgaPainel = m.FolgaPainel * k,
                FolgaTitulo = m.FolgaTitulo * k, Fator = m.Fator, FatorTexto = m.FatorTexto
            };
            int niv = RibbonModelo.NivelPara(larg, liberada, motivo,
                TextoPx, em);
            // The per-level estimates, 0 through NivelMaximo, are logged only when the level would
            // change, which keeps the 700 ms poll from flooding the log.
            if (niv != NivelAtual)
            {
                StringBuilder sb = new StringBuilder("Faixa: estimativas por nivel (px):");
                for (int i = 0; i <= RibbonModelo.NivelMaximo; i++)
                    sb.Append(" " + i + "=" + RibbonModelo.LarguraEstimada(
                        RibbonModelo.Montar(liberada, motivo, i),
                        TextoPx, em).ToString("F0"));
                Entidades.Diag.M(sb.ToString());
            }
            return niv;
        }

        private static void Conferir()
        {
            // Skips a tick while a previous check is still running or when no callback was given.
            if (_ocupado || _conferir == null) return;
            _ocupado = true;
            // Exceptions are logged and swallowed, so one failing check does not stop later ticks.
            try { _conferir(); }
            catch (Exception e) { Entidades.Diag.M("VigiaLargura: " + e.Message); }
            finally { _ocupado = false; }
        }
    }
}
