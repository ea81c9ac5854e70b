using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Caixa de marcar no visual escuro: quadrado arredondado (laranja com o "✓" quando
    /// marcada) e o texto ao lado. Comporta-se como um CheckBox.
    /// </summary>
    public class CaixaMarcar : CheckBox
    {
        private const int Lado = 18;
        private bool _sobre;

        public CaixaMarcar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            ForeColor = Estilo.Texto;
            Font = new Font("Segoe UI", 10f);
            Cursor = Cursors.Hand;
        }

        public override Size GetPreferredSize(Size proposto)
        {
            // The box, an 8 px gap, then the text on one line.
            var t = TextRenderer.MeasureText(Text ?? "", Font);
            return new Size(Lado + 8 + t.Width + 2, Math.Max(Lado + 4, t.Height + 4));
        }

        protected override void OnMouseEnter(EventArgs e) { _sobre = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _sobre = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // A transparent BackColor shows the colour of the first opaque parent.
            using (var b = new SolidBrush(BackColor.A == 255 ? BackColor : Estilo.FundoDe(this)))
                g.FillRectangle(b, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            var caixa = new Rectangle(1, Math.Max(0, (Height - Lado) / 2), Lado, Lado);
            using (var caminho = Estilo.Arredondado(caixa, 4))
            {
                if (Checked)
                    Estilo.PintarMetal(g, caixa, caminho,
                        Enabled ? Estilo.LaranjaClaro : Estilo.FundoClaro,
                        Enabled ? Estilo.LaranjaEscuro : Estilo.Ajustar(Estilo.FundoClaro, -14), 50);
                else
                    using (var f = new SolidBrush(Estilo.Ajustar(Estilo.Fundo, -8)))
                        g.FillPath(f, caminho);
                Color borda = Checked ? Estilo.Ajustar(Estilo.LaranjaEscuro, -20)
                    : (_sobre && Enabled ? Estilo.LaranjaClaro : Estilo.TextoFraco);
                using (var p = new Pen(borda, 1.2f)) g.DrawPath(p, caminho);
            }
            if (Checked)
                using (var p = new Pen(Color.White, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(p, new[]
                    {
                        new PointF(caixa.X + 4.5f, caixa.Y + 9.5f),
                        new PointF(caixa.X + 7.8f, caixa.Y + 13f),
                        new PointF(caixa.X + 13.8f, caixa.Y + 5.5f),
                    });

            var areaTexto = new Rectangle(Lado + 9, 0, Math.Max(0, Width - Lado - 9), Height);
            TextRenderer.DrawText(g, Text, Font, areaTexto, Enabled ? ForeColor : Estilo.TextoFraco,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (Focused && ShowFocusCues)
                using (var p = new Pen(Color.FromArgb(110, Estilo.AzulClaro)) { DashStyle = DashStyle.Dot })
                    g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }
}
