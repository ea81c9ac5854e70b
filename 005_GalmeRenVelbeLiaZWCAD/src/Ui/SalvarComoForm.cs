/*
 * Shows a fixed-size save dialog: one path field filled with the caller's suggested path, an
 * "Abrir pasta" button, and Salvar/Cancelar buttons, all placed by absolute coordinates below the
 * inherited header. Salvar trims the text and tries to create its folder. It then stores the path
 * in Caminho and closes with OK, while an empty field keeps the dialog open. The static
 * PastaPadrao builds a default folder under Downloads that callers can use to form the suggested
 * path.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>"Salvar como" padrão do app: visual metálico/grafite, caixa de texto com largura real e botões para escolher
    /// o nome e abrir a pasta. Devolve o caminho completo em <see cref="Caminho"/>.</summary>
    public class SalvarComoForm : FormularioMetalico
    {
        /// <summary>
        /// Set only by Confirmar, so it stays null when the dialog is cancelled or closed.
        /// </summary>
        public string Caminho { get; private set; }

        private readonly CampoTexto _destino = new CampoTexto(false);
        private readonly BotaoMetalico _procurar = new BotaoMetalico();

        public SalvarComoForm(string titulo, string subtitulo, string caminhoSugerido)
            : base(titulo, subtitulo, 88)
        {
            int larguraTrab = 592;
            var fonte = new Font("Segoe UI", 10f);
            TextRenderer.MeasureText("Ag", fonte);
            int hTexto = 44;
            // Every row is placed relative to y0, which starts 26 px below the header.
            int y0 = Cabecalho.Height + 26;

            // Centres the label on the 44 px field: y0 + 22 - 10 = y0 + 12.
            Rotulo("Salvar em", 38, y0 + hTexto / 2 - 10);
            // The field runs from x 130 to 590 (width 592 - 132 = 460).
            _destino.SetBounds(130, y0, larguraTrab - 132, hTexto);
            _destino.Caixa.Text = caminhoSugerido;
            Controls.Add(_destino);

            _procurar.Text = "Abrir pasta";
            _procurar.UsarPrata();
            // Starts at x 602, leaving a 12 px gap after the field, and ends at 722, which leaves
            // 38 px to the 760 px client edge, the same as the label's left margin.
            _procurar.SetBounds(130 + larguraTrab - 120, y0, 120, hTexto);
            _procurar.Click += delegate { AbrirPasta(); };
            Controls.Add(_procurar);

            y0 += hTexto + 26;
            // Spans x 572 to 722, so its right edge lines up with "Abrir pasta".
            var salvar = new BotaoMetalico { Text = "Salvar" }; salvar.SetBounds(572, y0, 150, 50);
            salvar.Click += delegate { Confirmar(); }; Controls.Add(salvar);
            var cancelar = new BotaoMetalico { Text = "Cancelar" }; cancelar.UsarPrata();
            // Sits 12 px left of Salvar: 572 - 12 - 130 = 430.
            cancelar.SetBounds(salvar.Left - 12 - 130, y0, 130, 50);
            cancelar.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancelar);

            y0 += 78;
            ClientSize = new Size(760, y0);
            // Enter triggers Salvar and Esc triggers Cancelar.
            AcceptButton = salvar; CancelButton = cancelar;
        }

        private void Rotulo(string texto, int x, int y)
        {
            Controls.Add(new Label
            {
                Text = texto, AutoSize = true, ForeColor = Estilo.Texto, BackColor = Estilo.Fundo,
                Font = new Font("Segoe UI Semibold", 10f), Location = new Point(x, y)
            });
        }

        private void AbrirPasta()
        {
            try
            {
                // A bare file name gives an empty directory, so nothing opens.
                string dir = Path.GetDirectoryName(_destino.Caixa.Text);
                if (string.IsNullOrEmpty(dir)) return;
                // The folder is created first so Explorer has a target; any exception from a bad
                // path is swallowed and the dialog stays open.
                Directory.CreateDirectory(dir);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\""); // abre SEMPRE no Explorer
            }
            catch { }
        }

        private void Confirmar()
        {
            string c = _destino.Caixa.Text.Trim();
            if (c.Length == 0) return;
            // A failure to create the folder is ignored, and the path is still returned.
            try { Directory.CreateDirectory(Path.GetDirectoryName(c)); } catch { }
            Caminho = c;
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>Pasta `VelbeLia\&lt;municipio&gt;\&lt;sub&gt;` em Downloads.</summary>
        public static string PastaPadrao(string sub)
        {
            // Falls back to the Personal folder when Downloads is missing or the lookup throws.
            string dl;
            try
            {
                dl = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (!Directory.Exists(dl)) dl = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            catch { dl = Environment.GetFolderPath(Environment.SpecialFolder.Personal); }
            // With no current municipality and sub "dxf", this gives
            // ...\Downloads\VelbeLia\geopdg\dxf. The folder itself is not created here.
            return System.IO.Path.Combine(dl, "VelbeLia", PluginApp.MunicipioAtual ?? "geopdg", sub);
        }
    }
}
