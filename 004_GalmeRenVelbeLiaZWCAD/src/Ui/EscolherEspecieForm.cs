/*
 * Shows the server's species in a single-select list sorted by common name, and returns the chosen
 * one through Escolhida when the dialog closes with OK. Each row keeps its species object in Tag,
 * so the selection maps straight back to the object without a lookup. Trocar and a double-click on
 * a row go through the same handler, and Cancel closes without setting Escolhida.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Api;

namespace GalmeRen.VelbeLia.ZWCAD.Ui;

/// <summary>
/// Trocar a espécie das árvores plantadas com o modelo apagado: escolhe-se um nome do
/// servidor, que fica no lugar de cada uma delas.
/// </summary>
public class EscolherEspecieForm : FormularioMetalico
{
    public EspecieServidor Escolhida { get; private set; }

    readonly ListView _lv = new()
    {
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false,
        Font = new Font("Segoe UI", 10F),
        BorderStyle = BorderStyle.FixedSingle
    };

    public EscolherEspecieForm(List<EspecieServidor> especies)
        : base("Trocar as plantadas por", "A espécie nova fica no lugar de cada árvore plantada com o modelo apagado", 84)
    {
        ClientSize = new Size(620, 520);
        var y = Cabecalho.Height + 12;
        _lv.Columns.Add("Nome comum", 240);
        _lv.Columns.Add("Nome científico", 250);
        _lv.Columns.Add("Porte", 90);
        // Porte is shown with at most one decimal in the user's culture, so 8 becomes "8 m" and
        // 4.5 becomes "4,5 m" under a comma-decimal culture.
        foreach (var e in especies.OrderBy(x => x.NomeComum))
            _lv.Items.Add(new ListViewItem(new[]
            {
                e.NomeComum, e.NomeCientifico, e.Porte.ToString("0.#", CultureInfo.CurrentCulture) + " m"
            }) { Tag = e });
        // The list stops 70 pixels above the bottom so the buttons, placed 58 pixels up and 42
        // tall, fit beneath it.
        _lv.SetBounds(16, y, 588, ClientSize.Height - y - 70);
        Controls.Add(_lv);

        var ok = new BotaoMetalico { Text = "Trocar" };
        ok.SetBounds(16, ClientSize.Height - 58, 140, 42);
        var cancelar = new BotaoMetalico { Text = "Cancelar" };
        cancelar.SetBounds(164, ClientSize.Height - 58, 140, 42);
        cancelar.UsarPrata();
        Controls.Add(ok);
        Controls.Add(cancelar);
        ok.Click += (s, e) =>
        {
            // With nothing selected, Escolhida becomes null and the dialog stays open, so an OK
            // result always carries a species.
            Escolhida = _lv.SelectedItems.Count > 0 ? _lv.SelectedItems[0].Tag as EspecieServidor : null;
            if (Escolhida is not null) { DialogResult = DialogResult.OK; Close(); }
        };
        _lv.DoubleClick += (s, e) => ok.PerformClick();
        cancelar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
    }
}
