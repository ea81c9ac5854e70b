using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GalmeRen.VelbeLia.ZWCAD.Paleta
{
    /// <summary>
    /// Ícones de traço da barra da tabela de atributos, desenhados em vetor (sem arquivos):
    /// atualizar, salvar, copiar, excluir, seltudo, colunas, busca, desfazer, refazer, zoom,
    /// topo e compactar. escuro = traço escuro, para ícone sobre fundo ouro.
    /// </summary>
    public static class IconesTabela
    {
        public static void Desenhar(Graphics g, string nome, RectangleF r, bool escuro)
        {
            if (g == null || r.Width <= 0 || r.Height <= 0) return;
            var estado = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Every icon is drawn on a 24 x 24 grid scaled into r.
                g.TranslateTransform(r.X, r.Y);
                g.ScaleTransform(r.Width / 24f, r.Height / 24f);
                Color cor = escuro ? Cor.IcoDark : Cor.IcoAcoClaro;
                using (var p = new Pen(cor, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                using (var b = new SolidBrush(cor))
                    Tracar(g, (nome ?? "").ToLowerInvariant(), p, b);
            }
            finally
            {
                g.Restore(estado);
            }
        }

        private static void Tracar(Graphics g, string nome, Pen p, Brush b)
        {
            switch (nome)
            {
                case "atualizar":
                    g.DrawArc(p, 4, 4, 16, 16, -60, 300);
                    g.FillPolygon(b, new[] { new PointF(14.5f, 2.5f), new PointF(20.5f, 5.5f), new PointF(15f, 9.5f) });
                    break;
                case "salvar":
                    g.DrawPolygon(p, new[] { new PointF(4, 4), new PointF(17, 4), new PointF(20, 7), new PointF(20, 20), new PointF(4, 20) });
                    g.DrawRectangle(p, 8, 4, 7, 5);
                    g.DrawRectangle(p, 7, 13, 10, 7);
                    break;
                case "copiar":
                    g.DrawRectangle(p, 8, 8, 12, 13);
                    g.DrawLines(p, new[] { new PointF(5, 16), new PointF(4, 16), new PointF(4, 3), new PointF(16, 3), new PointF(16, 5) });
                    break;
                case "excluir":
                    g.DrawLine(p, 4, 6, 20, 6);
                    g.DrawLines(p, new[] { new PointF(9, 6), new PointF(9, 3), new PointF(15, 3), new PointF(15, 6) });
                    g.DrawPolygon(p, new[] { new PointF(6, 6), new PointF(7, 21), new PointF(17, 21), new PointF(18, 6) });
                    g.DrawLine(p, 10, 10, 10, 17);
                    g.DrawLine(p, 14, 10, 14, 17);
                    break;
                case "seltudo":
                    using (var tracejado = (Pen)p.Clone())
                    {
                        tracejado.DashStyle = DashStyle.Dash;
                        tracejado.Width = 1.6f;
                        g.DrawRectangle(tracejado, 3, 3, 18, 18);
                    }
                    g.DrawLines(p, new[] { new PointF(7.5f, 12), new PointF(10.5f, 15.5f), new PointF(16.5f, 8.5f) });
                    break;
                case "colunas":
                    g.DrawRectangle(p, 3, 4, 18, 16);
                    g.DrawLine(p, 9, 4, 9, 20);
                    g.DrawLine(p, 15, 4, 15, 20);
                    g.DrawLine(p, 3, 8, 21, 8);
                    break;
                case "busca":
                    g.DrawEllipse(p, 3, 3, 12, 12);
                    g.DrawLine(p, 13.5f, 13.5f, 20.5f, 20.5f);
                    break;
                case "zoom":
                    g.DrawEllipse(p, 3, 3, 13, 13);
                    g.DrawLine(p, 14.5f, 14.5f, 21, 21);
                    g.DrawLine(p, 6.5f, 9.5f, 12.5f, 9.5f);
                    g.DrawLine(p, 9.5f, 6.5f, 9.5f, 12.5f);
                    break;
                case "desfazer":
                case "refazer":
                    var estado = g.Save();
                    // Redo is undo mirrored left to right.
                    if (nome == "refazer") { g.TranslateTransform(24, 0); g.ScaleTransform(-1, 1); }
                    g.DrawArc(p, 5, 7, 15, 12, 270, 180);
                    g.DrawLine(p, 12.5f, 19, 8, 19);
                    g.DrawLine(p, 12.5f, 7, 5, 7);
                    g.FillPolygon(b, new[] { new PointF(3, 7), new PointF(8, 3), new PointF(8, 11) });
                    g.Restore(estado);
                    break;
                case "topo":
                    g.DrawLine(p, 4, 4, 20, 4);
                    g.DrawLine(p, 12, 8, 12, 21);
                    g.DrawLines(p, new[] { new PointF(6.5f, 13.5f), new PointF(12, 8), new PointF(17.5f, 13.5f) });
                    break;
                case "compactar":
                    g.DrawLines(p, new[] { new PointF(6, 5), new PointF(12, 10), new PointF(18, 5) });
                    g.DrawLines(p, new[] { new PointF(6, 19), new PointF(12, 14), new PointF(18, 19) });
                    g.DrawLine(p, 4, 12, 20, 12);
                    break;
                default:
                    // An unknown name still shows that there is a button here.
                    g.DrawRectangle(p, 5, 5, 14, 14);
                    break;
            }
        }
    }
}
