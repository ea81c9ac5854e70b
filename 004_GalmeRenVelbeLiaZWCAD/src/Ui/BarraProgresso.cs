using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Barra de progresso arredondada com preenchimento laranja metálico. Value/Maximum como
    /// no ProgressBar (Value fica sempre entre 0 e Maximum); Style = Marquee mostra um trecho
    /// que corre de um lado a outro enquanto a barra está visível.
    /// </summary>
    public class BarraProgresso : Control
    {
        private int _valor;
        private int _maximo = 100;
        private ProgressBarStyle _estilo = ProgressBarStyle.Blocks;
        private readonly Timer _relogio = new Timer { Interval = 30 };
        private float _fase;   // marquee: where the moving stretch starts, 0..1

        public BarraProgresso()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Size = new Size(200, 22);
            _relogio.Tick += (s, e) =>
            {
                _fase += 0.015f;
                // Subtracting 1.35 brings the phase back to -0.35, so the stretch re-enters from
                // beyond the left edge. A pass from -0.35 to 1 takes 90 ticks of 30 ms, about 2.7
                // s.
                if (_fase > 1f) _fase -= 1.35f;
                Invalidate();
            };
        }

        public int Value
        {
            get => _valor;
            set
            {
                int v = Math.Max(0, Math.Min(_maximo, value));
                if (v == _valor) return;
                _valor = v;
                Invalidate();
            }
        }

        public int Maximum
        {
            get => _maximo;
            set
            {
                // Maximum is at least 1, so the fill never divides by zero, and Value is pulled
                // down to stay within the new maximum.
                _maximo = Math.Max(1, value);
                if (_valor > _maximo) _valor = _maximo;
                Invalidate();
            }
        }

        public ProgressBarStyle Style
        {
            get => _estilo;
            set
            {
                _estilo = value;
                Animar();
                Invalidate();
            }
        }

        /// <summary>O relógio do marquee só corre com a barra visível e com janela criada.</summary>
        private void Animar()
        {
            bool correr = _estilo == ProgressBarStyle.Marquee && Visible && IsHandleCreated && !IsDisposed;
            // Starting at -0.35 puts the stretch off the left edge at first. The clip to the track
            // keeps anything outside it unpainted.
            if (correr && !_relogio.Enabled) { _fase = -0.35f; _relogio.Start(); }
            else if (!correr && _relogio.Enabled) _relogio.Stop();
        }

        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); Animar(); }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Animar(); }
        /// <summary>
        /// Stopping here keeps the timer off whenever there is no window, the same rule Animar
        /// applies.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e) { _relogio.Stop(); base.OnHandleDestroyed(e); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _relogio.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var b = new SolidBrush(Estilo.FundoDe(this))) g.FillRectangle(b, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            // A control of 3 px or less in width or height gets only the background fill.
            if (r.Width <= 2 || r.Height <= 2) return;
            // The radius is at most half the height. The default 22 px control gives a 21 px track
            // and a radius of 7.
            int raio = Math.Min(7, r.Height / 2);
            using (var trilho = Estilo.Arredondado(r, raio))
            {
                using (var f = new SolidBrush(Estilo.Ajustar(Estilo.Fundo, -9))) g.FillPath(f, trilho);

                Rectangle cheio;
                if (_estilo == ProgressBarStyle.Marquee)
                {
                    // The stretch is 30% of the width but never shorter than the height. A 199×21
                    // track gives a 59 px stretch.
                    int w = Math.Max(r.Height, (int)(r.Width * 0.3f));
                    cheio = new Rectangle(r.X + (int)(_fase * r.Width), r.Y, w, r.Height);
                }
                else
                    cheio = new Rectangle(r.X, r.Y, (int)((long)r.Width * _valor / _maximo), r.Height);

                if (cheio.Width > 0)
                {
                    // The fill is clipped to the track, so it keeps the rounded ends.
                    var estado = g.Save();
                    g.SetClip(trilho, CombineMode.Intersect);
                    using (var parte = new GraphicsPath())
                    {
                        parte.AddRectangle(cheio);
                        Estilo.PintarMetal(g, cheio, parte, Estilo.LaranjaClaro, Estilo.LaranjaEscuro, 80);
                    }
                    g.Restore(estado);
                }
                using (var p = new Pen(Color.FromArgb(90, Estilo.TextoFraco))) g.DrawPath(p, trilho);
            }
        }
    }
}
