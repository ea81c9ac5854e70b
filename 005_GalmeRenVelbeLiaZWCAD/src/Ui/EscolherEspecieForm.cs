/*
 * Shows the given species as a list sorted by common name, with scientific name and size in
 * metres, and hands back the chosen one through Escolhida. The dialog closes with DialogResult.OK
 * only when a row is selected. Cancelar closes it with DialogResult.Cancel.
 */
using System.Globalization;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GalmeRen.VelbeLia.Core.Api;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>Escolher a espécie nova pras árvores plantadas.</summary>
    public class EscolherEspecieForm : FormularioMetalico
    {
        /// <summary>
        /// Stays null until the confirm button finds a selected row, so callers should read it only
        /// after an OK result.
        /// </summary>
        public EspecieServidor Escolhida { get; private set; }
        private readonly ListView _lv = new ListView
        {
            View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
            Font = new Font("Segoe UI", 10f), BorderStyle = BorderStyle.FixedSingle
        };

        public EscolherEspecieForm(List<EspecieServidor> especies)
            : base("Trocar as plantadas por", "A espécie nova fica no lugar de cada árvore plantada com o modelo apagado", 84)
        {
            ClientSize = new Size(620, 520);
            int top = Cabecalho.Height + 12;

            _lv.Columns.Add("Nome comum", 240);
            _lv.Columns.Add("Nome científico", 250);
            _lv.Columns.Add("Porte", 90);
            // Each row keeps its species object in Tag, so the click handler returns that object
            // rather than the shown text. Porte is formatted with at most one decimal in the
            // current culture: 12.0 shows as "12 m" and 7.5 as "7.5 m" (or "7,5 m" in a comma
            // culture).
            foreach (var sp in especies.OrderBy(x => x.NomeComum))
                _lv.Items.Add(new ListViewItem(new[] { sp.NomeComum, sp.NomeCientifico, sp.Porte.ToString("0.#", CultureInfo.CurrentCulture) + " m" }) { Tag = sp });
            // The list runs from below the header to 70 px above the bottom, which leaves room for
            // the button row at Height - 58.
            _lv.SetBounds(16, top, ClientSize.Width - 32, ClientSize.Height - top - 70);
            Controls.Add(_lv);

            var ok = new BotaoMetalico { Text = "Trocar" };
            ok.SetBounds(16, ClientSize.Height - 58, 140, 42);
            Controls.Add(ok);
            var nao = new BotaoMetalico { Text = "Cancelar" };
            nao.SetBounds(164, ClientSize.Height - 58, 140, 42);
            nao.UsarPrata();
            Controls.Add(nao);

            ok.Click += (s, e) =>
            {
                // With nothing selected, Escolhida is reset to null and the form stays open.
                Escolhida = _lv.SelectedItems.Count > 0 ? _lv.SelectedItems[0].Tag as EspecieServidor : null;
                if (Escolhida != null) { DialogResult = DialogResult.OK; Close(); }
            };
            // Double-clicking a row goes through the same selection check as the confirm button.
            _lv.DoubleClick += (s, e) => ok.PerformClick();
            nao.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        }
    }
}
