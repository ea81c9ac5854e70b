/*
 * Lets the user pick a folder of 360° photos and reports how many JPG/JPEG files it holds,
 * including subfolders if the checkbox is ticked. Typing in the path box and toggling the checkbox
 * only restart a 450 ms debounce timer. AtualizarResumo runs once typing pauses, so the folder is
 * not scanned on every keystroke. Confirmar returns the folder, plus whether the user only wants
 * to open photos that are already mapped. It requires an existing folder unless that "open only"
 * path was chosen. The timer is stopped and disposed when the form closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>Tour Virtual Local: escolher a pasta das fotos 360° (JPG com GPS EXIF) e montar o tour
    /// fora do ar. Tudo local — nenhum byte de foto sai do computador.</summary>
    public class TourLocalForm : FormularioMetalico
    {
        private readonly CampoTexto _pasta = new CampoTexto(false);
        private readonly BotaoMetalico _procurar = new BotaoMetalico();
        private readonly CaixaMarcar _subpastas = new CaixaMarcar();
        private readonly Label _resumo = new Label();
        /// <summary>
        /// Each AgendarResumo restarts this timer, so its tick fires only 450 ms after the last
        /// change.
        /// </summary>
        private readonly Timer _debounce = new Timer { Interval = 450 };

        public string Pasta { get; private set; }
        public bool IncluirSubpastas => _subpastas.Checked;
        public bool SoAbrirMapeadas { get; private set; }

        public TourLocalForm(string pastaSugerida, bool temMapeadas, string resumoMapeadas)
            : base("Tour Virtual Local", "Fotos 360° (equirretangulares com GPS) de uma pasta do seu computador", 88)
        {
            // All right edges line up at 742 px: the path box runs 150–610, Procurar runs 622–742,
            // and the hint and OK button also end at 742.
            const int X = 592;
            int y = Cabecalho.Height + 26;

            Rotulo("Pasta das fotos", 38, y + 12);
            _pasta.SetBounds(150, y, X - 132, 44);
            _pasta.Caixa.Text = pastaSugerida ?? "";
            Controls.Add(_pasta);
            _procurar.Text = "Procurar…";
            _procurar.UsarPrata();
            _procurar.SetBounds(150 + X - 120, y, 120, 44);
            _procurar.Click += (s, e) => Procurar();
            Controls.Add(_procurar);
            y += 60;

            _subpastas.Text = "Incluir as subpastas";
            _subpastas.Checked = true;
            _subpastas.SetBounds(150, y, 300, 26);
            _subpastas.CheckedChanged += (s, e) => AgendarResumo();
            Controls.Add(_subpastas);
            y += 38;

            _resumo.AutoSize = false;
            _resumo.ForeColor = Estilo.TextoFraco;
            _resumo.BackColor = Estilo.Fundo;
            _resumo.Font = new Font("Segoe UI", 9.5f);
            _resumo.SetBounds(150, y, X, 44);
            Controls.Add(_resumo);
            y += 50;

            var dica = new Label
            {
                AutoSize = false,
                ForeColor = Estilo.TextoFraco,
                BackColor = Estilo.Fundo,
                Font = new Font("Segoe UI", 9f),
                Text = "Cada foto vira uma bolha laranja no desenho, na posição do GPS, ligadas por uma linha de rota. " +
                       "Clique numa bolha para ver a foto 360° e navegar para as vizinhas. Tudo local — nada é enviado."
            };
            dica.SetBounds(38, y, 704, 44);
            Controls.Add(dica);
            y += 58;

            var ok = new BotaoMetalico { Text = "Mapear e abrir" };
            ok.SetBounds(552, y, 190, 50);
            ok.Click += (s, e) => Confirmar(false);
            Controls.Add(ok);

            int xDireita = ok.Left;
            // The optional button sits 12 px left of OK, at x=340, which pushes Cancel to x=208.
            // Without it, Cancel sits at x=420.
            if (temMapeadas)
            {
                var abrir = new BotaoMetalico { Text = "Abrir já mapeadas" };
                abrir.UsarPrata();
                abrir.SetBounds(xDireita - 12 - 200, y, 200, 50);
                abrir.Click += (s, e) => Confirmar(true);
                Controls.Add(abrir);
                xDireita = abrir.Left;
                // This text is shown in the summary whenever the path box is empty.
                if (!string.IsNullOrEmpty(resumoMapeadas)) _resumoMapeadas = resumoMapeadas;
            }

            var cancelar = new BotaoMetalico { Text = "Cancelar" };
            cancelar.UsarPrata();
            cancelar.SetBounds(xDireita - 12 - 120, y, 120, 50);
            cancelar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancelar);

            y += 78;
            ClientSize = new Size(780, y);
            AcceptButton = ok;
            CancelButton = cancelar;

            // The tick stops the timer first, so the summary is computed once per pause, not
            // repeatedly.
            _debounce.Tick += (s, e) => { _debounce.Stop(); AtualizarResumo(); };
            _pasta.Caixa.TextChanged += (s, e) => AgendarResumo();
            // Computes the summary for the suggested folder as soon as the form appears.
            Shown += (s, e) => AtualizarResumo();
        }

        private string _resumoMapeadas;

        private void Rotulo(string texto, int x, int y)
        {
            Controls.Add(new Label
            {
                Text = texto,
                AutoSize = true,
                ForeColor = Estilo.Texto,
                BackColor = Estilo.Fundo,
                Font = new Font("Segoe UI Semibold", 10f),
                Location = new Point(x, y)
            });
        }

        private void AgendarResumo() { _debounce.Stop(); _debounce.Start(); }

        private void AtualizarResumo()
        {
            string p = _pasta.Caixa.Text.Trim();
            if (p.Length == 0) { _resumo.Text = _resumoMapeadas ?? ""; return; }
            // The colour is reset here because an earlier Confirmar may have turned the summary
            // red.
            if (!Directory.Exists(p)) { _resumo.ForeColor = Estilo.TextoFraco; _resumo.Text = "Pasta não encontrada."; return; }
            try
            {
                var opt = _subpastas.Checked ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                // Files are filtered by extension without regard to case, and the count stops at
                // 200000 to bound the scan on huge trees. Errors during enumeration, such as
                // denied access, land in the catch below.
                int n = Directory.EnumerateFiles(p, "*.*", opt)
                    .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                    .Take(200000).Count();
                _resumo.ForeColor = n > 0 ? Estilo.Sucesso : Estilo.TextoFraco;
                _resumo.Text = n > 0
                    ? n.ToString() + " foto(s) JPG encontrada(s). O GPS de cada uma será lido ao mapear."
                    : "Nenhuma foto JPG nessa pasta.";
            }
            catch (Exception ex) { _resumo.Text = "Não consegui ler a pasta: " + ex.Message; }
        }

        private void Procurar()
        {
            var f = new FolderBrowserDialog { Description = "Escolha a pasta com as fotos 360° (equirretangulares, JPG com GPS)", ShowNewFolderButton = false };
            // The current path is offered as the start folder only if it exists.
            f.SelectedPath = Directory.Exists(_pasta.Caixa.Text.Trim()) ? _pasta.Caixa.Text.Trim() : "";
            using (var d = f) { if (d.ShowDialog(this) == DialogResult.OK) _pasta.Caixa.Text = d.SelectedPath; }
        }

        private void Confirmar(bool soAbrir)
        {
            string p = _pasta.Caixa.Text.Trim();
            // "Open already mapped" skips the folder check, so Pasta can then be empty or point to
            // a folder that does not exist.
            if (!soAbrir && (p.Length == 0 || !Directory.Exists(p)))
            {
                _resumo.ForeColor = Color.FromArgb(255, 150, 120);
                _resumo.Text = "Escolha uma pasta que exista no computador.";
                return;
            }
            Pasta = p;
            SoAbrirMapeadas = soAbrir;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stopping and disposing the timer keeps a pending tick from running AtualizarResumo
            // after the form has closed.
            _debounce.Stop();
            _debounce.Dispose();
            base.OnFormClosed(e);
        }
    }
}
