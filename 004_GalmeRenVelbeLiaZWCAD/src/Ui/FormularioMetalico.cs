using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Base das janelas do GeoMunicípios: sem a moldura do sistema, com cabeçalho metálico
    /// próprio (título, subtítulo, filete colorido embaixo e botão de fechar). Arrastar o
    /// cabeçalho move a janela. As filhas posicionam o conteúdo abaixo de Cabecalho.Height.
    /// </summary>
    public class FormularioMetalico : Form
    {
        /// <summary>Cabeçalho encaixado no topo (Dock = Top), com a altura dada no construtor.</summary>
        protected PainelCabecalho Cabecalho { get; }

        public FormularioMetalico(string titulo, string subtitulo, int alturaCabecalho)
        {
            Text = titulo ?? "";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Estilo.Fundo;
            ForeColor = Estilo.Texto;
            Font = new Font("Segoe UI", 9.75f);
            DoubleBuffered = true;

            Cabecalho = new PainelCabecalho(this, titulo, subtitulo) { Dock = DockStyle.Top, Height = alturaCabecalho };
            Controls.Add(Cabecalho);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // With no system frame, a thin outline keeps the window apart from what is behind it.
            using (var p = new Pen(Estilo.Ajustar(Estilo.FundoClaro, 24)))
                e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Invalidate();
        }

        /// <summary>Cabeçalho pintado: degradê metálico, título, subtítulo, filete e "×".</summary>
        protected sealed class PainelCabecalho : Control
        {
            private readonly Form _janela;
            private readonly string _titulo;
            private readonly string _subtitulo;
            private Color _filete = Estilo.Laranja;
            private bool _sobreFechar;
            private Point? _arraste;

            internal PainelCabecalho(Form janela, string titulo, string subtitulo)
            {
                _janela = janela;
                _titulo = titulo ?? "";
                _subtitulo = subtitulo;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
                BackColor = Estilo.AzulEscuro;
            }

            /// <summary>Cor da faixa fina na base do cabeçalho (laranja por padrão).</summary>
            public Color Filete
            {
                get => _filete;
                set { _filete = value; Invalidate(); }
            }

            /// <summary>Área do botão de fechar, no canto superior direito.</summary>
            private Rectangle AreaFechar => new Rectangle(Width - 44, 8, 34, 30);

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var r = ClientRectangle;
                if (r.Width <= 0 || r.Height <= 0) return;
                using (var caminho = new GraphicsPath())
                {
                    caminho.AddRectangle(r);
                    Estilo.PintarMetal(g, r, caminho, Estilo.Ajustar(Estilo.FundoClaro, 10), Estilo.AzulEscuro, 36);
                }
                // The accent line along the bottom edge.
                using (var b = new SolidBrush(_filete))
                    g.FillRectangle(b, 0, Height - 3, Width, 3);

                using (var fTitulo = new Font("Segoe UI Semibold", 15f))
                using (var fSub = new Font("Segoe UI", 9.75f))
                {
                    int hTit = TextRenderer.MeasureText(g, "Ag", fTitulo).Height;
                    int hSub = string.IsNullOrEmpty(_subtitulo) ? 0 : TextRenderer.MeasureText(g, "Ag", fSub).Height;
                    // Title and subtitle are centred as one block above the accent line.
                    int y = Math.Max(4, (Height - 3 - hTit - hSub) / 2);
                    var larg = Width - 24 - 56;
                    TextRenderer.DrawText(g, _titulo, fTitulo, new Rectangle(24, y, larg, hTit), Estilo.Texto,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                    if (hSub > 0)
                        TextRenderer.DrawText(g, _subtitulo, fSub, new Rectangle(25, y + hTit, larg, hSub), Estilo.TextoFraco,
                            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }

                var x = AreaFechar;
                if (_sobreFechar)
                    using (var p = Estilo.Arredondado(x, 6))
                    using (var b = new SolidBrush(Color.FromArgb(200, 196, 60, 50)))
                        g.FillPath(b, p);
                using (var pen = new Pen(_sobreFechar ? Color.White : Estilo.TextoFraco, 1.8f))
                {
                    int cx = x.X + x.Width / 2, cy = x.Y + x.Height / 2;
                    g.DrawLine(pen, cx - 6, cy - 6, cx + 6, cy + 6);
                    g.DrawLine(pen, cx - 6, cy + 6, cx + 6, cy - 6);
                }
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button != MouseButtons.Left || AreaFechar.Contains(e.Location)) return;
                _arraste = e.Location;
                Capture = true;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                bool sobre = AreaFechar.Contains(e.Location);
                if (sobre != _sobreFechar) { _sobreFechar = sobre; Invalidate(AreaFechar); }
                // Dragging the header moves the window by how far the pointer went from the
                // point where the button was pressed.
                if (_arraste.HasValue && _janela.WindowState == FormWindowState.Normal)
                    _janela.Location = new Point(_janela.Left + e.X - _arraste.Value.X, _janela.Top + e.Y - _arraste.Value.Y);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                bool eraArraste = _arraste.HasValue;
                _arraste = null;
                Capture = false;
                if (!eraArraste && e.Button == MouseButtons.Left && AreaFechar.Contains(e.Location))
                    _janela.Close();
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                if (_sobreFechar) { _sobreFechar = false; Invalidate(AreaFechar); }
            }
        }
    }
}
