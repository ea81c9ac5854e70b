/*
 * Builds a fixed-width dialog that summarizes a connection profile: the user name, the access
 * level and four layer counts. The content sits in a two-column table, with uppercase captions on
 * the left and content on the right. One accent colour, chosen by whether the profile can edit,
 * tints the access panel, the access title and the editable-layer count. The content panel is
 * measured at width 760 before it is added, and the client height becomes the header height plus
 * that measured height, so the window fits its content. The single button closes the dialog with
 * DialogResult OK.
 */
using GalmeRen.VelbeLia.Core.Auth;

namespace GalmeRen.VelbeLia.ZWCAD.Ui;

/// <summary>
/// Tela exibida após a conexão: identidade do usuário, perfil de acesso e contagem de camadas.
/// </summary>
public class ConexaoResultadoForm : FormularioMetalico
{
    /// <summary>
    /// Every profile field is read once while the controls are built. Nothing refreshes later, so a
    /// changed profile needs a new form.
    /// </summary>
    public ConexaoResultadoForm(PerfilAcesso perfil, string url)
        : base("Conexão estabelecida", url, 96)
    {
        Cabecalho.Filete = Estilo.Sucesso;

        // Sucesso when editing is allowed, Laranja otherwise. The same value colours the status
        // panel, the access title and the "editáveis" count, so these three always agree.
        var acento = perfil.PodeEditar ? Estilo.Sucesso : Estilo.Laranja;

        var painel = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            BackColor = Estilo.Fundo,
            ColumnCount = 2,
            Padding = new System.Windows.Forms.Padding(34, 24, 34, 24),
            AutoSize = true,
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
        };
        // The first column autosizes to its widest caption and the second takes the remaining 100
        // percent. Controls added to the table fill cells left to right, so each section must add
        // its caption first and then its content, in pairs.
        painel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        painel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));

        // Identidade
        painel.Controls.Add(Rotulo("Usuário"));
        // Stacks the user name and an optional note top-down. WrapContents false keeps the note
        // under the name instead of beside it.
        var coluna = new System.Windows.Forms.FlowLayoutPanel
        {
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            BackColor = Estilo.Fundo,
            AutoSize = true,
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 18),
            WrapContents = false,
        };
        coluna.Controls.Add(new System.Windows.Forms.Label
        {
            Text = perfil.Usuario,
            Font = new System.Drawing.Font("Segoe UI Semibold", 14f),
            ForeColor = System.Drawing.Color.White,
            BackColor = System.Drawing.Color.Transparent,
            AutoSize = true,
            Margin = new System.Windows.Forms.Padding(0),
        });
        // The note appears only when the server did not confirm the identity. In that case the
        // name shown is the one typed at login.
        if (!perfil.IdentidadeConfirmada)
            coluna.Controls.Add(new System.Windows.Forms.Label
            {
                Text = "nome informado no login — o servidor não expõe o endpoint de identidade",
                Font = new System.Drawing.Font("Segoe UI", 8f),
                ForeColor = Estilo.TextoFraco,
                BackColor = System.Drawing.Color.Transparent,
                AutoSize = true,
                Margin = new System.Windows.Forms.Padding(2, 4, 0, 0),
            });
        painel.Controls.Add(coluna);

        // Acesso
        painel.Controls.Add(Rotulo("Acesso"));
        // Fixed height of 84. The panel paints its own rounded, tinted background; see
        // PainelAcesso.
        var status = new PainelAcesso(acento) { Dock = System.Windows.Forms.DockStyle.Fill, Height = 84,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 20), Padding = new System.Windows.Forms.Padding(22, 12, 16, 12) };
        var dentro = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            BackColor = Estilo.Fundo,
            WrapContents = false,
            AutoSize = true,
        };
        // Superuser is tested first, so it wins over PodeEditar. For example, EhSuperusuario true
        // with PodeEditar false shows "Administrador" in the orange accent.
        dentro.Controls.Add(new System.Windows.Forms.Label
        {
            Text = perfil.EhSuperusuario ? "Administrador"
                 : perfil.PodeEditar ? "Leitura e edição" : "Somente leitura",
            Font = new System.Drawing.Font("Segoe UI Semibold", 12.5f),
            ForeColor = acento,
            BackColor = System.Drawing.Color.Transparent,
            AutoSize = true,
            Margin = new System.Windows.Forms.Padding(0),
        });
        dentro.Controls.Add(new System.Windows.Forms.Label
        {
            Text = perfil.PodeEditar
                ? "Você pode baixar camadas e enviar alterações (WFS-T)."
                : "Você pode baixar e visualizar, mas não enviar alterações.",
            Font = new System.Drawing.Font("Segoe UI", 9f),
            ForeColor = Estilo.TextoFraco,
            BackColor = System.Drawing.Color.Transparent,
            AutoSize = true,
            Margin = new System.Windows.Forms.Padding(0, 6, 0, 0),
        });
        status.Controls.Add(dentro);
        painel.Controls.Add(status);

        // Camadas
        painel.Controls.Add(Rotulo("Camadas"));
        var numeros = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            BackColor = Estilo.Fundo,
            ColumnCount = 4,
            RowCount = 1,
            AutoSize = true,
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 16),
        };
        // Four equal 25 percent columns, one per count.
        for (int i = 0; i < 4; i++)
            numeros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25));
        // The order of these additions sets the column order: total, vector, raster, editable.
        // Only the editable count follows the accent colour.
        numeros.Controls.Add(Numero(perfil.TotalCamadas, "publicadas", System.Drawing.Color.White));
        numeros.Controls.Add(Numero(perfil.CamadasVetoriais, "vetoriais", Estilo.Texto));
        numeros.Controls.Add(Numero(perfil.CamadasRaster, "raster", Estilo.Texto));
        numeros.Controls.Add(Numero(perfil.CamadasEditaveis, "editáveis", acento));
        painel.Controls.Add(numeros);

        // A zero-size label fills the left cell, so the hint below lands in the right-hand column.
        painel.Controls.Add(new System.Windows.Forms.Label { Width = 0, Height = 0, Margin = System.Windows.Forms.Padding.Empty });
        painel.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Use \"Camadas de Mapa\" na faixa GeoMunicípios para trazer as camadas.",
            ForeColor = Estilo.TextoFraco,
            Font = new System.Drawing.Font("Segoe UI", 9f),
            BackColor = System.Drawing.Color.Transparent,
            AutoSize = true,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 14),
        });

        // Botão do rodapé
        var rodape = new System.Windows.Forms.FlowLayoutPanel
        {
            FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
            BackColor = Estilo.Fundo,
            Dock = System.Windows.Forms.DockStyle.Fill,
            AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
            WrapContents = false,
        };
        var ok = new BotaoMetalico { Text = "Começar", Size = new System.Drawing.Size(170, 46) };
        // DialogResult is set before Close so the caller of ShowDialog receives OK.
        ok.Click += (s, e) => { DialogResult = System.Windows.Forms.DialogResult.OK; Close(); };
        rodape.Controls.Add(ok);

        // Same zero-size spacer, which keeps the footer button under the content column.
        painel.Controls.Add(new System.Windows.Forms.Label { Width = 0, Height = 0, Margin = System.Windows.Forms.Padding.Empty });
        painel.Controls.Add(rodape);

        // Dimensiona para o conteúdo
        int alturaConteudo = painel.GetPreferredSize(new System.Drawing.Size(760, 0)).Height;
        // The panel is sized for a width of 760 and the header height is added on top. For
        // example, a header of 80 and content of 420 give a client area of 760 by 500.
        ClientSize = new System.Drawing.Size(760, Cabecalho.Height + alturaConteudo);

        // The panel is added only after the measurement. BringToFront moves it to the top of the
        // z-order, and WinForms docks back-most siblings first, so the Fill panel takes the space
        // they leave.
        Controls.Add(painel);
        painel.BringToFront();
        // Enter triggers the "Começar" button's Click, which gives the same OK-and-close path.
        AcceptButton = ok;
    }

    /// <summary>
    /// Builds a caption. The text is uppercased with invariant culture, and the caption is anchored
    /// top-left so it stays level with the top of a taller content cell.
    /// </summary>
    private static System.Windows.Forms.Label Rotulo(string texto) => new()
    {
        Text = texto.ToUpperInvariant(),
        Font = new System.Drawing.Font("Segoe UI Semibold", 8.5f),
        ForeColor = Estilo.TextoFraco,
        BackColor = System.Drawing.Color.Transparent,
        AutoSize = true,
        Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left,
        Margin = new System.Windows.Forms.Padding(0, 10, 24, 0),
    };

    /// <summary>
    /// Returns a small top-down column with the number above its caption. The value is formatted
    /// with plain int ToString.
    /// </summary>
    private static System.Windows.Forms.Control Numero(int valor, string legenda, System.Drawing.Color cor)
    {
        var col = new System.Windows.Forms.FlowLayoutPanel
        {
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            BackColor = Estilo.Fundo,
            AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = new System.Windows.Forms.Padding(0, 0, 12, 0),
        };
        col.Controls.Add(new System.Windows.Forms.Label
        {
            Text = valor.ToString(),
            Font = new System.Drawing.Font("Segoe UI Semibold", 19f),
            ForeColor = cor, BackColor = System.Drawing.Color.Transparent,
            AutoSize = true, Margin = new System.Windows.Forms.Padding(0),
        });
        col.Controls.Add(new System.Windows.Forms.Label
        {
            Text = legenda, Font = new System.Drawing.Font("Segoe UI", 8.5f),
            ForeColor = Estilo.TextoFraco, BackColor = System.Drawing.Color.Transparent,
            AutoSize = true, Margin = new System.Windows.Forms.Padding(2, 2, 0, 0),
        });
        return col;
    }

    /// <summary>
    /// A panel that does all of its own painting: a rounded gradient fill, a border and a solid bar
    /// on the left, all in the accent colour.
    /// </summary>
    private class PainelAcesso : System.Windows.Forms.Panel
    {
        private readonly System.Drawing.Color _acento;
        public PainelAcesso(System.Drawing.Color acento)
        {
            _acento = acento;
            // With UserPaint and AllPaintingInWmPaint, OnPaint does all the drawing. Double
            // buffering avoids flicker, and ResizeRedraw repaints the whole panel on resize,
            // because the gradient depends on the size.
            SetStyle(System.Windows.Forms.ControlStyles.AllPaintingInWmPaint
                   | System.Windows.Forms.ControlStyles.UserPaint
                   | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer
                   | System.Windows.Forms.ControlStyles.ResizeRedraw
                   | System.Windows.Forms.ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Estilo.Fundo;
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // One pixel smaller than the control so the right and bottom edges of the 1.2-wide
            // border stay inside the visible area.
            var r = new System.Drawing.Rectangle(0, 0, Width - 1, Height - 1);

            // Clears the panel with the form background first, so the corners outside the rounded
            // path match their surroundings.
            using (var fundo = new System.Drawing.SolidBrush(Estilo.Fundo))
                g.FillRectangle(fundo, ClientRectangle);

            using (var caminho = Estilo.Arredondado(r, 10))
            {
                // A vertical gradient (90 degrees) from alpha 70 at the top to alpha 20 at the
                // bottom of the accent colour.
                using (var pincel = new System.Drawing.Drawing2D.LinearGradientBrush(r,
                           System.Drawing.Color.FromArgb(70, _acento),
                           System.Drawing.Color.FromArgb(20, _acento), 90f))
                    g.FillPath(pincel, caminho);
                using (var borda = new System.Drawing.Pen(System.Drawing.Color.FromArgb(110, _acento), 1.2f))
                    g.DrawPath(borda, caminho);
            }
            // A 5-pixel bar inset 8 pixels top and bottom. With Height 84 it spans y 8 to 76.
            using (var barra = new System.Drawing.SolidBrush(_acento))
                g.FillRectangle(barra, 0, 8, 5, Height - 16);
        }
    }
}
