/*
 * Dialog for a point cloud: the user either just attaches the cloud or classifies it into layers,
 * or toggles the visibility of class layers that already exist, and ticks which classes enter
 * switched on. The constructor lays controls out top to bottom with a running y cursor and sizes
 * the form from where it ends. A non-empty estado changes the explanatory text, preloads the
 * checkboxes and adds the visibility button. Every accept button goes through Fechar, which writes
 * Selecionadas and Modo before closing with OK, and the caller reads both after ShowDialog.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Classificação da nuvem: anexar só a nuvem ou classificar em camadas,
    /// escolhendo quais classes entram ligadas.
    /// </summary>
    public class ClassesForm : FormularioMetalico
    {
        /// <summary>
        /// Cancelar is set only by the cancel button; the other three are set only through Fechar.
        /// </summary>
        public enum Acao { Cancelar, Anexar, Classificar, Visibilidade }

        /// <summary>
        /// Each entry is id, label and whether it starts ticked when there is no previous state;
        /// this order is the order of the checkboxes and of the ids in Selecionadas.
        /// </summary>
        private static readonly (string id, string rotulo, bool padrao)[] _classes = new (string, string, bool)[]
        {
            ("solo",        "Solo / Terreno",        true),
            ("ruas",        "Ruas / Pavimento",      true),
            ("vegetacao",   "Vegetação",             true),
            ("edificacoes", "Edificações",            true),
            ("ruido",       "Ruído (pontos soltos)", false),
            ("outros",      "Outros",                false),
        };

        private readonly List<KeyValuePair<string, CaixaMarcar>> _caixas =
            new List<KeyValuePair<string, CaixaMarcar>>();

        /// <summary>Ação escolhida: Anexar (só a nuvem) ou Classificar (um comando por classe selecionada).</summary>
        public Acao Modo { get; private set; }

        /// <summary>Ids das classes marcadas para entrar ligadas.</summary>
        public List<string> Selecionadas { get; private set; } = new List<string>();

        /// <summary>
        /// Sem estado anterior = caixas nos padrões. Com estado (saída da
        /// visibilidade) = caixas refletem as classes JÁ ligadas, e surge o botão
        /// "Ligar/desligar classes" (aplica na hora, sem reclassificar os pontos).
        /// </summary>
        public ClassesForm(System.Collections.Generic.IDictionary<string, bool> estado = null)
            : base("Nuvem de Pontos", "anexar a nuvem ou classificar em camadas", 88)
        {
            int y = Cabecalho.Height + 20;

            var lbl = new Label { Text = "A classificação separa a nuvem em TODAS as classes automaticamente.\nMarque abaixo só as que devem entrar LIGADAS (visíveis) — as demais\nentram como camada, porém desligadas (você liga depois quando quiser).",
                AutoSize = false, ForeColor = Estilo.TextoFraco, BackColor = Estilo.Fundo, Font = new Font("Segoe UI", 9.5f) };
            lbl.SetBounds(40, y, 560, 66); Controls.Add(lbl);
            y += 74;

            var lblC = new Label { Text = "Classes ligadas ao classificar:", AutoSize = true, ForeColor = Estilo.Texto,
                BackColor = Estilo.Fundo, Font = new Font("Segoe UI Semibold", 10f), Location = new Point(40, y) };
            Controls.Add(lblC);
            y += 30;

            // An empty dictionary is treated like null: default ticks, the plain explanatory text
            // and no visibility button.
            bool jaClasse = estado != null && estado.Count > 0;
            if (jaClasse)
                lbl.Text = "Este desenho JÁ tem camadas de classe. \"Ligar/desligar\" só aplica as caixas\nabaixo às camadas existentes (instantâneo). \"Classificar nova área\" pede outra\nárea e junta as classes dela NAS MESMAS camadas (um recorte por cima do outro).";

            foreach (var cl in _classes)
            {
                // The && is evaluated before ?:, so a class missing from estado falls back to its
                // default; for example estado {"solo": false} leaves Solo unticked and Ruas ticked
                // by default.
                bool marcado = estado != null && estado.TryGetValue(cl.id, out bool lig) ? lig : cl.padrao;
                var cb = new CaixaMarcar { Text = cl.rotulo, Checked = marcado };
                cb.SetBounds(48, y, 552, 30);
                Controls.Add(cb);
                _caixas.Add(new KeyValuePair<string, CaixaMarcar>(cl.id, cb));
                y += 40;
            }
            y += 16;

            if (jaClasse)
            {
                var bAplicar = new BotaoMetalico { Text = "Ligar/desligar classes" };
                bAplicar.UsarPrata();
                bAplicar.SetBounds(340, y, 260, 44);
                bAplicar.Click += (s, e) => Fechar(Acao.Visibilidade);
                Controls.Add(bAplicar);
                y += 56;
            }

            var bOk = new BotaoMetalico { Text = jaClasse ? "Classificar nova área" : "Classificar" };
            // Right-aligned on x = 600: with no state, the 175-wide button starts at 425, "Apenas
            // anexar" sits 12 px to its left at 253, and Cancelar starts at 121.
            bOk.SetBounds(600 - (jaClasse ? 215 : 175), y, jaClasse ? 215 : 175, 50);
            bOk.Click += (s, e) => Fechar(Acao.Classificar);
            Controls.Add(bOk);

            var bAnexar = new BotaoMetalico { Text = "Apenas anexar" };
            bAnexar.UsarPrata();
            bAnexar.SetBounds(bOk.Left - 12 - 160, y, 160, 50);
            bAnexar.Click += (s, e) => Fechar(Acao.Anexar);
            Controls.Add(bAnexar);

            var bCancel = new BotaoMetalico { Text = "Cancelar" };
            bCancel.UsarPrata();
            bCancel.SetBounds(bAnexar.Left - 12 - 120, y, 120, 50);
            // Cancel skips Fechar, so Selecionadas stays as it was, normally the empty initial
            // list.
            bCancel.Click += (s, e) => { Modo = Acao.Cancelar; DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(bCancel);

            y += 76;
            ClientSize = new Size(640, y);
            // Enter normally triggers the Classificar path, and Esc triggers the cancel button.
            AcceptButton = bOk;
            CancelButton = bCancel;
        }

        private void Fechar(Acao a)
        {
            // Anexar is accepted with no class ticked; only Classificar and Visibilidade are
            // refused, which shows a message and leaves the dialog open.
            var marcadas = new List<string>();
            foreach (var par in _caixas) if (par.Value.Checked) marcadas.Add(par.Key);
            // classificar com TODAS as caixas desmarcadas seria indistinguível do "Apenas
            // anexar" pra quem escolheu os botões — bloqueia e avisa
            if ((a == Acao.Classificar || a == Acao.Visibilidade) && marcadas.Count == 0)
            { System.Windows.Forms.MessageBox.Show("Marque ao menos uma classe para entrar ligada.", "GeoMunicípios", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information); return; }
            // Selecionadas and Modo are replaced only once the choice is accepted.
            Selecionadas = marcadas;
            Modo = a;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
