/*
 * Dialog for choosing how a point cloud enters the drawing: attach it as is, classify it into
 * class layers, or, when class layers already exist, switch those layers on or off. The
 * constructor builds the layout from top to bottom by moving a running y coordinate, with one
 * check box for each entry of the static class table. A non-empty state dictionary changes the
 * texts, the initial checks and the buttons shown. Every action button except Cancel goes through
 * Fechar, which collects the checked class ids into Selecionadas and sets Modo, and callers read
 * both after the dialog closes with OK.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    public class ClassesForm : FormularioMetalico
    {

        /// <summary>
        /// Fixed class table, in on-screen order: the id is what ends up in Selecionadas, the name
        /// is the check box text, and padrao is the initial check when no existing state is given.
        /// </summary>
        private static readonly (string id, string nome, bool padrao)[] _classes =
        {
            ("solo", "Solo / Terreno", true),
            ("ruas", "Ruas / Pavimento", true),
            ("vegetacao", "Vegetação", true),
            ("edificacoes", "Edificações", true),
            ("ruido", "Ruído (pontos soltos)", false),
            ("outros", "Outros", false),
        };
        /// <summary>
        /// Chosen action; until a button sets it, it holds the enum default Cancelar, the first
        /// member.
        /// </summary>
        public Acao Modo { get; private set; }
        /// <summary>
        /// Each class id paired with its check box, in table order, so Fechar can map checked boxes
        /// back to ids.
        /// </summary>
        private readonly List<KeyValuePair<string, CaixaMarcar>> _caixas = new List<KeyValuePair<string, CaixaMarcar>>();

        /// <summary>
        /// Ids of the checked classes, set only by a successful Fechar; Cancel leaves it untouched.
        /// </summary>
        public List<string> Selecionadas { get; private set; } = new List<string>();

        /// <summary>
        /// <paramref name="estado"/> (id da classe → ligada?) quando o desenho já TEM
        /// camadas de classe: aí o usuário pode simplesmente ligar/desligar o que já
        /// existe (<see cref="Acao.Visibilidade"/>, instantâneo) ou cortar uma NOVA
        /// área e adicioná-la por cima (<see cref="Acao.Classificar"/>).
        /// </summary>
        public ClassesForm(IDictionary<string, bool> estado = null)
            : base("Nuvem de Pontos", "anexar a nuvem ou classificar em camadas", 88)
        {
            // Running vertical position: each control is placed at y, then y moves past its height
            // plus a gap.
            int y = Cabecalho.Height + 20;
            var oculta = new Label
            {
                Text = "A classificação separa a nuvem em TODAS as classes automaticamente.\n" +
                       "Marque abaixo só as que devem entrar LIGADAS (visíveis) — as demais\n" +
                       "entram como camada, porém desligadas (você liga depois quando quiser).",
                AutoSize = false,
                ForeColor = Estilo.TextoFraco,
                BackColor = Estilo.Fundo,
                Font = new System.Drawing.Font("Segoe UI", 9.5f)
            };
            oculta.SetBounds(40, y, 560, 66);
            Controls.Add(oculta);
            y += 74;
            var sub = new Label { Text = "Classes ligadas ao classificar:", AutoSize = true, ForeColor = Estilo.Texto, BackColor = Estilo.Fundo, Font = new System.Drawing.Font("Segoe UI Semibold", 10f), Location = new System.Drawing.Point(40, y) };
            Controls.Add(sub);
            y += 30;

            // A null dictionary and an empty one are treated alike, as a first classification with
            // default checks.
            bool temEstado = estado != null && estado.Count > 0;
            if (temEstado)
            {
                oculta.Text =
                    "Este desenho JÁ tem camadas de classe. \"Ligar/desligar\" só aplica as caixas\n" +
                    "abaixo às camadas existentes (instantâneo). \"Classificar nova área\" pede outra\n" +
                    "área e junta as classes dela NAS MESMAS camadas (um recorte por cima do outro).";
            }
            foreach (var c in _classes)
            {
                // Quando o desenho já tem estado, mostra o estado ATUAL de cada classe
                // em vez do "padrão".
                bool marcada = temEstado && estado.TryGetValue(c.id, out var ligadaAhora) ? ligadaAhora : c.padrao;
                var cb = new CaixaMarcar { Text = c.nome, Checked = marcada };
                cb.SetBounds(48, y, 552, 30);
                Controls.Add(cb);
                _caixas.Add(new KeyValuePair<string, CaixaMarcar>(c.id, cb));
                y += 40;
            }
            y += 16;

            // The visibility button exists only when there are class layers to toggle, and it
            // pushes the button row down by 56.
            if (temEstado)
            {
                var visib = new BotaoMetalico { Text = "Ligar/desligar classes" };
                visib.UsarPrata();
                visib.SetBounds(340, y, 260, 44);
                visib.Click += (s, e) => Fechar(Acao.Visibilidade);
                Controls.Add(visib);
                y += 56;
            }

            var classif = new BotaoMetalico { Text = temEstado ? "Classificar nova área" : "Classificar" };
            // Buttons are right-aligned at x=600 and laid out right to left: classify is 215 wide
            // with state or 175 without, so it starts at 385 or 425, and each next button sits 12
            // px to the left of the previous one.
            classif.SetBounds(600 - (temEstado ? 215 : 175), y, temEstado ? 215 : 175, 50);
            classif.Click += (s, e) => Fechar(Acao.Classificar);
            Controls.Add(classif);

            var anexar = new BotaoMetalico { Text = "Apenas anexar" };
            anexar.UsarPrata();
            anexar.SetBounds(classif.Left - 12 - 160, y, 160, 50);
            anexar.Click += (s, e) => Fechar(Acao.Anexar);
            Controls.Add(anexar);

            var cancelar = new BotaoMetalico { Text = "Cancelar" };
            cancelar.UsarPrata();
            cancelar.SetBounds(anexar.Left - 12 - 120, y, 120, 50);
            // Cancel bypasses Fechar, so no check-box validation runs and Selecionadas keeps its
            // previous value.
            cancelar.Click += (s, e) => { Modo = Acao.Cancelar; DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancelar);

            y += 76;
            // The final y becomes the client height, so the window is 56 px taller when the
            // visibility button is present.
            ClientSize = new System.Drawing.Size(640, y);
            AcceptButton = classif;
            CancelButton = cancelar;
        }

        /// <summary>
        /// Closes with OK only after validation; on failure it shows a message and returns, leaving
        /// the dialog open so the user can adjust the boxes.
        /// </summary>
        private void Fechar(Acao a)
        {
            var marcadas = new List<string>();
            foreach (var kv in _caixas)
            {
                if (kv.Value.Checked)
                {
                    marcadas.Add(kv.Key);
                }
            }
            // Classificar ou ligar/desligar exigem ao menos UMA classe marcada.
            if ((a == Acao.Classificar || a == Acao.Visibilidade) && marcadas.Count == 0)
            {
                MessageBox.Show("Marque ao menos uma classe para entrar ligada.", "GeoMunicípios",
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // Attach passes validation even with nothing checked, in which case Selecionadas is an
            // empty list.
            Selecionadas = marcadas;
            Modo = a;
            DialogResult = DialogResult.OK;
            Close();
        }
        public enum Acao
        {
            Cancelar,
            Anexar,
            Classificar,
            Visibilidade
        }
    }
}
