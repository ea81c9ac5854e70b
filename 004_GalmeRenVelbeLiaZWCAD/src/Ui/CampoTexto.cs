using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Campo de texto arredondado: a caixa de texto (Caixa) fica sem borda, centrada na
    /// vertical, dentro de um fundo pintado que acende em azul quando o campo tem o foco.
    /// senha esconde o que se digita; funda (o padrão) desenha o campo rebaixado, mais escuro
    /// que o fundo e com sombra na borda de cima; funda: false dá um campo liso, mais claro.
    /// </summary>
    public class CampoTexto : Control
    {
        private readonly bool _funda;

        /// <summary>A caixa de texto de verdade: Text, TextChanged, Select() etc.</summary>
        public TextBox Caixa { get; } = new TextBox();

        public CampoTexto(bool senha = false, bool funda = true)
        {
            _funda = funda;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Caixa.BorderStyle = BorderStyle.None;
            Caixa.BackColor = CorCampo;
            Caixa.ForeColor = Estilo.Texto;
            Caixa.Font = new Font("Segoe UI", 11f);
            Caixa.UseSystemPasswordChar = senha;
            Caixa.GotFocus += (s, e) => Invalidate();
            Caixa.LostFocus += (s, e) => Invalidate();
            // A new font changes the box height, so it is centred again.
            Caixa.SizeChanged += (s, e) => Posicionar();
            Controls.Add(Caixa);
            Size = new Size(240, 42);
            Cursor = Cursors.IBeam;
        }

        private Color CorCampo => _funda ? Estilo.Ajustar(Estilo.Fundo, -9) : Estilo.Ajustar(Estilo.FundoClaro, -6);

        private void Posicionar()
        {
            int h = Caixa.Height;
            Caixa.SetBounds(12, Math.Max(0, (Height - h) / 2), Math.Max(10, Width - 24), h);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Posicionar();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        /// <summary>Um clique na borda também põe o cursor na caixa.</summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Caixa.Select();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Caixa.Select();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var b = new SolidBrush(Estilo.FundoDe(this))) g.FillRectangle(b, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (r.Width <= 0 || r.Height <= 0) return;
            bool foco = Caixa.Focused;
            using (var caminho = Estilo.Arredondado(r, 7))
            {
                using (var f = new SolidBrush(Enabled ? CorCampo : Estilo.Ajustar(CorCampo, 6)))
                    g.FillPath(f, caminho);
                if (_funda)
                {
                    // Inner shadow along the top edge: the field looks sunk into the panel.
                    var estado = g.Save();
                    g.SetClip(caminho, CombineMode.Intersect);
                    using (var sombra = new LinearGradientBrush(new Rectangle(r.X, r.Y, r.Width, 8),
                               Color.FromArgb(110, 0, 0, 0), Color.FromArgb(0, 0, 0, 0), LinearGradientMode.Vertical))
                        g.FillRectangle(sombra, r.X, r.Y, r.Width, 7);
                    g.Restore(estado);
                }
                Color borda = foco ? Estilo.AzulClaro : Color.FromArgb(_funda ? 70 : 110, Estilo.TextoFraco);
                using (var p = new Pen(borda, foco ? 1.6f : 1f)) g.DrawPath(p, caminho);
            }
        }
    }
}
