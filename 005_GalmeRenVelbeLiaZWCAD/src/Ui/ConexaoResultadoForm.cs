/*
 * Summary dialog shown after a connection, with the server URL as the header subtitle and the user
 * name, access level and layer counts from a PerfilAcesso. The content is a two-column
 * TableLayoutPanel filled in pairs, caption then value, so the order of the Controls.Add calls
 * decides which cell each control lands in. Zero-size labels fill the caption column in rows that
 * have no caption. An accent colour chosen from edit permission is shared by the access panel, its
 * title and the editable-layers count. The window height comes from the grid's preferred size at
 * the fixed 760 px width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Auth;
namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    public class ConexaoResultadoForm : FormularioMetalico
    {
        public ConexaoResultadoForm(PerfilAcesso perfil, string url)
            : base("Conexão estabelecida", url, 96)
        {
            Cabecalho.Filete = Estilo.Sucesso;
            // Green when the profile can edit and orange when read-only; reused below so that all
            // permission cues match.
            Color acento = perfil.PodeEditar ? Estilo.Sucesso : Estilo.Laranja;

            // Grade de duas colunas: o rótulo fica travado na célula dele,
            // sempre alinhado ao lado do bloco.
            var grade = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Estilo.Fundo,
                ColumnCount = 2,
                Padding = new Padding(34, 24, 34, 24),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            // The first column sizes to the widest caption and the second takes all the remaining
            // width.
            grade.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grade.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // ── Usuário ──
            grade.Controls.Add(Rotulo("Usuário"));
            // Stacks the user name and an optional note in a single value cell, so the row stays a
            // caption–value pair.
            var coluna = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                BackColor = Estilo.Fundo,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 18),
                WrapContents = false
            };
            coluna.Controls.Add(new Label
            {
                Text = perfil.Usuario,
                Font = new Font("Segoe UI Semibold", 14f),
                ForeColor = System.Drawing.Color.White,
                BackColor = System.Drawing.Color.Transparent,
                AutoSize = true,
                Margin = new Padding(0)
            });
            // The note appears only when IdentidadeConfirmada is false, that is, when the name
            // shown was typed at login rather than returned by the server.
            if (!perfil.IdentidadeConfirmada)
            {
                coluna.Controls.Add(new Label
                {
                    Text = "nome informado no login — o servidor não expõe o endpoint de identidade",
                    Font = new Font("Segoe UI", 8f),
                    ForeColor = Estilo.TextoFraco,
                    BackColor = System.Drawing.Color.Transparent,
                    AutoSize = true,
                    Margin = new Padding(2, 4, 0, 0)
                });
            }
            grade.Controls.Add(coluna);

            // ── Acesso ──
            grade.Controls.Add(Rotulo("Acesso"));
            // Fixed 84 px box; the left padding of 22 keeps the texts clear of the accent stripe
            // painted by PainelAcesso.
            var painelAcesso = new PainelAcesso(acento)
            {
                Dock = DockStyle.Fill,
                Height = 84,
                Margin = new Padding(0, 0, 0, 20),
                Padding = new Padding(22, 12, 16, 12)
            };
            var textos = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                BackColor = Estilo.Fundo,
                WrapContents = false,
                AutoSize = true
            };
            // Superuser is checked first, so an administrator reads "Administrador" whatever
            // PodeEditar says; otherwise PodeEditar alone picks the title.
            textos.Controls.Add(new Label
            {
                Text = perfil.EhSuperusuario ? "Administrador" : perfil.PodeEditar ? "Leitura e edição" : "Somente leitura",
                Font = new Font("Segoe UI Semibold", 12.5f),
                ForeColor = acento,
                BackColor = System.Drawing.Color.Transparent,
                AutoSize = true,
                Margin = new Padding(0)
            });
            // This line depends only on PodeEditar, so it can differ from an administrator title
            // above it.
            textos.Controls.Add(new Label
            {
                Text = perfil.PodeEditar
                    ? "Você pode baixar camadas e enviar alterações (WFS-T)."
                    : "Você pode baixar e visualizar, mas não enviar alterações.",
                Font = new Font("Segoe UI", 9f),
                ForeColor = Estilo.TextoFraco,
                BackColor = System.Drawing.Color.Transparent,
                AutoSize = true,
                Margin = new Padding(0, 6, 0, 0)
            });
            painelAcesso.Controls.Add(textos);
            grade.Controls.Add(painelAcesso);

            // ── Camadas ──
            grade.Controls.Add(Rotulo("Camadas"));
            // Four equal 25% columns in a single row, so the four Numero calls fill the columns
            // from left to right.
            var numeros = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Estilo.Fundo,
                ColumnCount = 4,
                RowCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 16)
            };
            for (int i = 0; i < 4; i++) numeros.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            // Total in white and the editable count in the accent colour, so a read-only profile
            // shows its editable count in orange.
            numeros.Controls.Add(Numero(perfil.TotalCamadas, "publicadas", Color.White));
            numeros.Controls.Add(Numero(perfil.CamadasVetoriais, "vetoriais", Estilo.Texto));
            numeros.Controls.Add(Numero(perfil.CamadasRaster, "raster", Estilo.Texto));
            numeros.Controls.Add(Numero(perfil.CamadasEditaveis, "editáveis", acento));
            grade.Controls.Add(numeros);

            // Zero-size spacer that takes the caption cell, so the hint text lands in the value
            // column of a new row.
            grade.Controls.Add(new Label { Width = 0, Height = 0, Margin = Padding.Empty });
            grade.Controls.Add(new Label
            {
                Text = "Use \"Camadas de Mapa\" na faixa GeoMunicípios para trazer as camadas.",
                ForeColor = Estilo.TextoFraco,
                Font = new Font("Segoe UI", 9f),
                BackColor = System.Drawing.Color.Transparent,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 14)
            });

            // ── Botão, no próprio fluxo da grade ──
            var rodape = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                BackColor = Estilo.Fundo,
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false
            };
            // The right-to-left flow puts this single button at the right edge of the value
            // column; clicking it closes the form with OK.
            var ok = new BotaoMetalico { Text = "Começar", Size = new Size(170, 46) };
            ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            rodape.Controls.Add(ok);
            // Same spacer approach for the footer row.
            grade.Controls.Add(new Label { Width = 0, Height = 0, Margin = Padding.Empty });
            grade.Controls.Add(rodape);

            // Altura preferida para CONTER todas as linhas.
            int alturaNecessaria = grade.GetPreferredSize(new Size(760, 0)).Height;
            // The header height is added to the grid's preferred height so that every row fits
            // below the header; the measurement must come after all rows have been added.
            ClientSize = new Size(760, Cabecalho.Height + alturaNecessaria);
            Controls.Add(grade);
            // WinForms docks controls in reverse z-order, so bringing the Fill-docked grid to the
            // front lets it take only the space the other docked controls leave.
            grade.BringToFront();
            AcceptButton = ok;
        }
        /// <summary>
        /// Caption for the left column: uppercased, anchored to the top-left of its cell, pushed
        /// down 10 px and kept 24 px from the value column.
        /// </summary>
        private static Label Rotulo(string texto)
        {
            return new Label
            {
                Text = texto.ToUpperInvariant(),
                Font = new Font("Segoe UI Semibold", 8.5f),
                ForeColor = Estilo.TextoFraco,
                BackColor = System.Drawing.Color.Transparent,
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(0, 10, 24, 0)
            };
        }
        /// <summary>
        /// Builds one counter cell with the number in large type above a small caption, for example
        /// 12 over "vetoriais"; the value is printed as is, including zero.
        /// </summary>
        private static Control Numero(int valor, string legenda, Color cor)
        {
            var caixa = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                BackColor = Estilo.Fundo,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 0, 12, 0)
            };
            caixa.Controls.Add(new Label
            {
                Text = valor.ToString(),
                Font = new Font("Segoe UI Semibold", 19f),
                ForeColor = cor,
                BackColor = System.Drawing.Color.Transparent,
                AutoSize = true,
                Margin = new Padding(0)
            });
            caixa.Controls.Add(new Label
            {
                Text = legenda,
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Estilo.TextoFraco,
                BackColor = System.Drawing.Color.Transparent,
                AutoSize = true,
                Margin = new Padding(2, 2, 0, 0)
            });
            return caixa;
        }
        /// <summary>
        /// Panel that paints itself as a rounded box filled with a vertical gradient of the accent
        /// colour, with a solid accent stripe on its left edge.
        /// </summary>
        private class PainelAcesso : Panel
        {
            private readonly Color _acento;

            public PainelAcesso(Color acento)
            {
                _acento = acento;
                // UserPaint with AllPaintingInWmPaint and double buffering puts all drawing in
                // OnPaint without flicker, and ResizeRedraw repaints the whole panel on resize so
                // the gradient and corners follow the new size.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Estilo.Fundo;
            }

            /// <summary>
            /// Drawing order matters: background, then gradient fill, then outline, then the stripe
            /// on top; the stripe is 5 px wide and inset 8 px at top and bottom, so it is 68 px
            /// tall in the 84 px panel.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // One pixel smaller than the client area so the outline is not clipped at the
                // right and bottom edges.
                Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
                // The background is filled first so the corners outside the rounded path show the
                // form colour rather than old pixels.
                using (SolidBrush fundo = new SolidBrush(Estilo.Fundo)) g.FillRectangle(fundo, ClientRectangle);
                using (System.Drawing.Drawing2D.GraphicsPath p = Estilo.Arredondado(r, 10))
                {
                    // A 90° angle runs the gradient from top to bottom, fading the accent from
                    // alpha 70 to 20; the outline uses alpha 110.
                    using (System.Drawing.Drawing2D.LinearGradientBrush b = new System.Drawing.Drawing2D.LinearGradientBrush(r, Color.FromArgb(70, _acento), Color.FromArgb(20, _acento), 90f))
                        g.FillPath(b, p);
                    using (Pen pen = new Pen(Color.FromArgb(110, _acento), 1.2f)) g.DrawPath(pen, p);
                }
                // Faixa vertical de destaque à esquerda.
                using (SolidBrush faixa = new SolidBrush(_acento)) g.FillRectangle(faixa, 0, 8, 5, Height - 16);
            }
        }
    }
}
