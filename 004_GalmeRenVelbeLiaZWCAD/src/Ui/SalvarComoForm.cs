/*
 * Runs a save dialog where the user types a full file path and can open that path's folder in
 * Explorer. On Save, the trimmed path is stored in Caminho and the dialog closes with OK. The
 * open-folder action and the confirm step both try to create the target directory first, so
 * Explorer gets an existing folder and the caller usually finds the folder ready. PastaPadrao is
 * static and builds the suggested default folder without needing an instance.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// "Salvar em..." no estilo do ZWCAD: digita o nome do arquivo e tem um botão
    /// que abre a pasta onde está no Explorer (pra pessoa ver as coisas lá dentro).
    /// </summary>
    public class SalvarComoForm : FormularioMetalico
    {
        /// <summary>
        /// Set only in Confirmar, so it stays null when the dialog is cancelled or closed any other
        /// way; read it only after DialogResult.OK.
        /// </summary>
        public string Caminho { get; private set; }

        private readonly CampoTexto _destino = new CampoTexto(false);
        private readonly BotaoMetalico _procurar = new BotaoMetalico();

        public SalvarComoForm(string titulo, string subtitulo, string caminhoSugerido)
            : base(titulo, subtitulo, 88)
        {
            // Row layout width: the path field spans x 130 to 590 (width b - 132 = 460), and the
            // folder button starts at 130 + 592 - 120 = 602 and ends at 722, leaving a 12 px gap.
            const int b = 592;
            var fonte = new Font("Segoe UI", 10F);
            int h = TextRenderer.MeasureText("Ag", fonte).Height + 6; // alt. natural - não corta
            // The first row starts 26 px below the header that the base form places at the top.
            int y0 = Cabecalho.Height + 26;

            // Moved 12 px down so the label sits near the middle of the 44 px field.
            Rotulo("Salvar em", 38, y0 + 12);
            _destino.SetBounds(130, y0, b - 132, 44);      // a caixa interna (com picture) define a altura
            _destino.Caixa.Text = caminhoSugerido;
            Controls.Add(_destino);

            _procurar.Text = "Abrir pasta";
            _procurar.UsarPrata();
            _procurar.SetBounds(130 + b - 120, y0, 120, 44);
            _procurar.Click += (s, e) => AbrirPasta();
            Controls.Add(_procurar);

            y0 += 70;

            var salvar = new BotaoMetalico { Text = "Salvar" };
            // Save ends at 572 + 150 = 722, the same right edge as the folder button. Cancel is
            // placed at 722 - 150 - 12 - 130 = 430 and ends at 560.
            salvar.SetBounds(572, y0, 150, 50);
            salvar.Click += (s, e) => Confirmar();
            Controls.Add(salvar);

            var cancelar = new BotaoMetalico { Text = "Cancelar" };
            cancelar.UsarPrata();
            cancelar.SetBounds(salvar.Left - 12 - 130, y0, 130, 50);
            cancelar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancelar);

            y0 += 78;
            // Final client height is the header plus 26 + 70 + 78 = 174 px, which leaves a 28 px
            // margin below the 50 px buttons.
            ClientSize = new Size(760, y0);
            // Enter runs Confirmar through the Save button, and Esc runs the Cancel handler.
            AcceptButton = salvar;
            CancelButton = cancelar;
        }

        private void Rotulo(string texto, int x, int y)
        {
            Controls.Add(new Label
            {
                Text = texto,
                AutoSize = true,
                ForeColor = Estilo.Texto,
                BackColor = Estilo.Fundo,
                Font = new Font("Segoe UI Semibold", 10F),
                Location = new Point(x, y)
            });
        }

        /// <summary>
        /// Takes only the directory part of the typed path; a bare file name or empty text gives no
        /// directory, and nothing happens. Any exception (bad path characters, denied access) is
        /// swallowed so the dialog stays open.
        /// </summary>
        private void AbrirPasta()
        {
            try
            {
                string pasta = Path.GetDirectoryName(_destino.Caixa.Text);
                if (string.IsNullOrEmpty(pasta)) return;
                Directory.CreateDirectory(pasta);
                // The folder is quoted so a path with spaces reaches Explorer as a single
                // argument.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + pasta + "\"");
            }
            catch { }
        }

        /// <summary>
        /// Empty or whitespace-only text leaves the dialog open. A failed directory creation (for a
        /// bare name, GetDirectoryName returns empty and CreateDirectory throws) is ignored, so the
        /// path is still accepted.
        /// </summary>
        private void Confirmar()
        {
            string c = _destino.Caixa.Text.Trim();
            if (c.Length == 0) return;
            try { Directory.CreateDirectory(Path.GetDirectoryName(c)); } catch { }
            Caminho = c;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>Pasta padrão dos arquivos que a gente exporta e salva por aí — na pasta do município.</summary>
        public static string PastaPadrao(string sub)
        {
            string downloads;
            try
            {
                // Prefers Downloads under the user profile and falls back to My Documents when
                // that folder is missing or the lookup throws. For example, sub "export" resolves
                // to <profile>\Downloads\VelbeLia\<municipality>\export; the folder is not created
                // here.
                downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (!Directory.Exists(downloads)) downloads = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            catch { downloads = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
            // With no current municipality the files go under "geopdg", e.g.
            // Downloads\VelbeLia\geopdg\<sub>.
            return Path.Combine(downloads, "VelbeLia", PluginApp.MunicipioAtual ?? "geopdg", sub);
        }
    }
}
