/*
 * Asks for a local folder of photos and whether to include its subfolders, shows a live count of
 * the JPG files found, and returns the choice through Pasta, IncluirSubpastas and SoAbrirMapeadas
 * with DialogResult.OK. Typing in the folder box or toggling the checkbox restarts a 450 ms timer,
 * and only its tick runs AtualizarResumo, so a burst of changes costs one scan. "Mapear e abrir"
 * requires an existing folder. "Abrir já mapeadas" appears only when temMapeadas is true and skips
 * that check. The timer is stopped and disposed when the form closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Monta o Tour Virtual a partir de uma pasta de fotos 360° do computador do usuário
    /// (sem Drive, sem upload — tudo local). Cada foto equirretangular vira uma bolha na
    /// posição GPS do EXIF, ligada às vizinhas por uma linha de rota.
    /// </summary>
    public class TourLocalForm : FormularioMetalico
    {
        public string? Pasta { get; private set; }
        /// <summary>
        /// Read from the checkbox each time it is accessed, rather than copied in Confirmar.
        /// </summary>
        public bool IncluirSubpastas => _subpastas.Checked;

        private readonly CampoTexto _pasta = new CampoTexto(false);
        private readonly BotaoMetalico _procurar = new BotaoMetalico();
        private readonly CaixaMarcar _subpastas = new CaixaMarcar();
        private readonly Label _resumo = new Label();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so AtualizarResumo can update the label
        /// directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer _debounce = new System.Windows.Forms.Timer { Interval = 450 };
        /// <summary>
        /// Set only when earlier mappings exist and come with a non-empty summary; it is shown
        /// while the folder box is empty.
        /// </summary>
        private string? _resumoMapeadas;

        /// Quando true, só abre o que já está mapeado, sem reescanear/refazer o GPS.
        public bool SoAbrirMapeadas { get; private set; }

        public TourLocalForm(string? pastaSugerida, bool temMapeadas, string? resumoMapeadas) : base("Tour Virtual Local", "Fotos 360° (equirretangulares com GPS) de uma pasta do seu computador", 88)
        {
            int conteudoW = 592, esq = 38;
            int y = Cabecalho.Height + 26;

            Rotulo("Pasta das fotos", esq, y + 12);
            // The box is 592 − 120 − 12 = 460 px wide, ending at 610. After a 12 px gap the 120 px
            // button sits at 622 and ends at 742, the same right edge as the OK button (552 +
            // 190).
            _pasta.SetBounds(150, y, conteudoW - 120 - 12, 44);
            _pasta.Caixa.Text = pastaSugerida ?? "";
            Controls.Add(_pasta);

            _procurar.Text = "Procurar…"; _procurar.UsarPrata();
            _procurar.SetBounds(150 + conteudoW - 120, y, 120, 44);
            _procurar.Click += (s, a) => Procurar();
            Controls.Add(_procurar);
            y += 60;

            _subpastas.Text = "Incluir as subpastas";
            _subpastas.Checked = true;
            _subpastas.SetBounds(150, y, 300, 26);
            // Toggling subfolders changes what gets counted, so it schedules a new summary.
            _subpastas.CheckedChanged += (s, a) => AgendarResumo();
            Controls.Add(_subpastas);
            y += 38;

            _resumo.AutoSize = false;
            _resumo.ForeColor = Estilo.TextoFraco;
            _resumo.BackColor = Estilo.Fundo;
            _resumo.Font = new Font("Segoe UI", 9.5f);
            _resumo.SetBounds(150, y, conteudoW, 44);
            Controls.Add(_resumo);
            y += 50;

            // explicação
            var ajuda = new Label
            {
                AutoSize = false, ForeColor = Estilo.TextoFraco, BackColor = Estilo.Fundo,
                Font = new Font("Segoe UI", 9f),
                Text = "Cada foto vira uma bolha laranja no desenho, na posição do GPS, ligadas por " +
                       "uma linha de rota. Clique numa bolha para ver a foto 360° e navegar para as " +
                       "vizinhas. Tudo local — nada é enviado."
            };
            ajuda.SetBounds(esq, y, 704, 44);
            Controls.Add(ajuda);
            y += 58;

            var ok = new BotaoMetalico { Text = "Mapear e abrir" };
            ok.SetBounds(552, y, 190, 50);
            ok.Click += (s, a) => Confirmar(false);
            Controls.Add(ok);
            // x tracks the left edge of the leftmost button as buttons are placed right to left
            // with 12 px gaps. Without the second button, Cancelar lands at 552 − 12 − 120 = 420;
            // with it, "Abrir já mapeadas" lands at 340 and Cancelar at 208.
            int x = ok.Left;

            if (temMapeadas)
            {
                var soAbrir = new BotaoMetalico { Text = "Abrir já mapeadas" };
                soAbrir.UsarPrata();
                soAbrir.SetBounds(x - 12 - 200, y, 200, 50);
                soAbrir.Click += (s, a) => Confirmar(true);
                Controls.Add(soAbrir);
                x = soAbrir.Left;
                if (!string.IsNullOrEmpty(resumoMapeadas))
                    _resumoMapeadas = resumoMapeadas;
            }

            var cancel = new BotaoMetalico { Text = "Cancelar" };
            cancel.UsarPrata();
            cancel.SetBounds(x - 12 - 120, y, 120, 50);
            cancel.Click += (s, a) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);

            y += 78;
            ClientSize = new Size(780, y);

            AcceptButton = ok; CancelButton = cancel;

            // Roda 450 ms depois da última tecla — contar 20 mil arquivos de uma subpasta
            // por troca de pasta era o formulário travado à toa.
            _debounce.Tick += (s, a) => { _debounce.Stop(); AtualizarResumo(); };
            _pasta.Caixa.TextChanged += (s, a) => AgendarResumo();
            // Shown runs the summary at once, without waiting for the timer, so a suggested folder
            // is counted as soon as the form appears.
            Shown += (s, a) => AtualizarResumo();
        }

        private void Rotulo(string t, int x, int y)
        {
            Controls.Add(new Label
            {
                Text = t, AutoSize = true, ForeColor = Estilo.Texto, BackColor = Estilo.Fundo,
                Font = new Font("Segoe UI Semibold", 10f), Location = new Point(x, y)
            });
        }

        private void AgendarResumo()
        {
            // Stopping and then starting restarts the 450 ms countdown, so only the last change in
            // a burst triggers the scan.
            _debounce.Stop();
            _debounce.Start();
        }

        /// Resumo com o que há na pasta (sem ler EXIF ainda — isso o mapeamento faz).
        private void AtualizarResumo()
        {
            string pasta = _pasta.Caixa.Text.Trim();
            // An empty box shows the summary of the earlier mapping instead of a count, or nothing
            // if there is none.
            if (pasta.Length == 0) { _resumo.Text = _resumoMapeadas ?? ""; return; }
            if (!Directory.Exists(pasta))
            {
                _resumo.ForeColor = Estilo.TextoFraco; _resumo.Text = "Pasta não encontrada."; return;
            }
            try
            {
                SearchOption so = _subpastas.Checked ? SearchOption.AllDirectories
                                                     : SearchOption.TopDirectoryOnly;
                // Only names ending in .jpg or .jpeg count, in any letter case. Take caps the lazy
                // enumeration at 200,000 files. An unreadable subfolder can throw partway through
                // the count and is reported by the catch below.
                int qt = Directory.EnumerateFiles(pasta, "*.*", so)
                    .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                             || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                    .Take(200000).Count();
                _resumo.ForeColor = qt > 0 ? Estilo.Sucesso : Estilo.TextoFraco;
                _resumo.Text = qt > 0
                    ? $"{qt} foto(s) JPG encontrada(s). O GPS de cada uma será lido ao mapear."
                    : "Nenhuma foto JPG nessa pasta.";
            }
            catch (Exception ex) { _resumo.Text = "Não consegui ler a pasta: " + ex.Message; }
        }

        private void Procurar()
        {
            // The dialog starts at the typed path only when that path is an existing folder.
            using var dlg = new FolderBrowserDialog
            {
                Description = "Escolha a pasta com as fotos 360° (equirretangulares, JPG com GPS)",
                ShowNewFolderButton = false,
                SelectedPath = Directory.Exists(_pasta.Caixa.Text.Trim()) ? _pasta.Caixa.Text.Trim() : ""
            };
            // Setting the text fires TextChanged, so the count refreshes through the timer.
            if (dlg.ShowDialog(this) == DialogResult.OK)
                _pasta.Caixa.Text = dlg.SelectedPath;
        }

        private void Confirmar(bool soAbrir)
        {
            string pasta = _pasta.Caixa.Text.Trim();

            // Opening already-mapped photos skips this check, so Pasta can then be empty or point
            // to a missing folder.
            if (!soAbrir && (pasta.Length == 0 || !Directory.Exists(pasta)))
            {
                _resumo.ForeColor = System.Drawing.Color.FromArgb(255, 150, 120);
                _resumo.Text = "Escolha uma pasta que exista no computador.";
                return;
            }

            // Pasta receives the trimmed text, the same value that was validated.
            Pasta = pasta;
            SoAbrirMapeadas = soAbrir;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer is stopped and disposed here, so a tick still pending cannot run after the
            // form has closed.
            _debounce.Stop();
            _debounce.Dispose();
            base.OnFormClosed(e);
        }
    }
}
