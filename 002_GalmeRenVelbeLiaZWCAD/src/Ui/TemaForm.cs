/*
 * Modal dialog in which the user picks one (Tema, Classe) pair from a list to apply to new
 * objects. The pair matching sugerido is preselected by a case-insensitive comparison. Confirmar
 * copies the selected pair into Tema and Classe and closes with OK, while the other button closes
 * with Cancel. When the static TesteAuto is set, the dialog confirms itself 1.5 s after it is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui;

// Escolha do tema/classe dos objetos novos de uma camada do portal que separa os objetos
// pelo campo tema.
public class TemaForm : FormularioMetalico
{
    /// <summary>
    /// Kept in the same order as the list rows, so a selected row index maps straight to its pair.
    /// </summary>
    private readonly List<(string Tema, string Classe)> _pares;
    /// <summary>
    /// When null, nothing automatic happens. When empty, the dialog only confirms automatically.
    /// When it holds a path, a PNG of the window is also saved there before confirming.
    /// </summary>
    internal static string? TesteAuto;

    /// <summary>
    /// Tema and Classe are assigned only by Confirmar, so they are meaningful only after an OK
    /// result.
    /// </summary>
    public string Tema { get; private set; }
    public string Classe { get; private set; }

    private readonly ListView _lista = new();

    public TemaForm(string camada, string camadaCad, int quantos, string resumoGeometria,
        List<(string Tema, string Classe)> pares, (string Tema, string Classe) sugerido)
        : base("Tema dos objetos novos", camada, 88)
    {
        FormBorderStyle = FormBorderStyle.None;
        _pares = pares;

        int y = Cabecalho.Height + 14;
        var txt = new Label
        {
            Text = $"{quantos} objeto(s) novo(s) ({resumoGeometria}) na camada do CAD {camadaCad}.\n"
                   + "Esta camada do portal separa os objetos pelo campo \"tema\". Escolha o tema/classe deles:",
            ForeColor = Estilo.Texto, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9.5f),
            Location = new Point(22, y), MaximumSize = new Size(576, 0), AutoSize = true
        };
        Controls.Add(txt);
        // Advances y by the measured height of the wrapped text, so the list always starts 12 px
        // below the label, whether it spans one line or several.
        y += TextRenderer.MeasureText(txt.Text, txt.Font, new Size(576, 0), TextFormatFlags.WordBreak).Height + 12;

        _lista.View = View.Details;
        _lista.FullRowSelect = true;
        _lista.MultiSelect = false;
        _lista.HideSelection = false;
        _lista.BorderStyle = BorderStyle.None;
        _lista.BackColor = Color.FromArgb(250, 251, 253);
        _lista.ForeColor = Estilo.Azul;
        _lista.Font = new Font("Segoe UI", 9.5f);
        _lista.Columns.Add("Tema", 260);
        _lista.Columns.Add("Classe", 270);
        _lista.SetBounds(22, y, 576, 300);
        for (int i = 0; i < pares.Count; i++)
        {
            var item = new ListViewItem(pares[i].Tema ?? "");
            // Shows a dash when Classe is empty or equal to Tema, so ("Lote","Lote") is displayed
            // as "Lote | —".
            item.SubItems.Add(string.IsNullOrEmpty(pares[i].Classe) || pares[i].Classe == pares[i].Tema ? "—" : pares[i].Classe);
            _lista.Items.Add(item);
            // A null Classe on either side is compared as "", so (X, null) matches a suggestion of
            // (X, "").
            if (string.Equals(pares[i].Tema, sugerido.Tema, StringComparison.OrdinalIgnoreCase)
                && string.Equals(pares[i].Classe ?? "", sugerido.Classe ?? "", StringComparison.OrdinalIgnoreCase))
            {
                item.Selected = true; item.Focused = true;
            }
        }
        _lista.DoubleClick += (_, _) => Confirmar();
        Controls.Add(_lista);

        // The height is the list's top position, plus its 300 px, plus 80 px for the button row.
        ClientSize = new Size(620, y + 300 + 80);

        var nao = new BotaoMetalico { Text = "N\u00e3o enviar estes", Size = new Size(170, 44) };
        // The buttons are anchored to the right. The cancel button spans x 428 to 598, and the OK
        // button sits 10 px to its left, at 248 to 418.
        nao.Location = new Point(428, ClientSize.Height - 58);
        nao.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(nao);
        var ok = new BotaoMetalico { Text = "Usar este tema", Size = new Size(170, 44) };
        ok.Location = new Point(nao.Left - 10 - 170, nao.Top);
        ok.Click += (_, _) => Confirmar();
        Controls.Add(ok);
        AcceptButton = ok;
        CancelButton = nao;

        Shown += (_, _) =>
        {
            if (_lista.SelectedItems.Count > 0) _lista.SelectedItems[0].EnsureVisible();
            _lista.Focus();
            if (TesteAuto is not null)
            {
                var t = new System.Windows.Forms.Timer { Interval = 1500 };
                t.Tick += (_, _) =>
                {
                    t.Stop(); t.Dispose();
                    // Screenshot errors are ignored and Confirmar still runs. With no row
                    // selected, Confirmar shows the warning instead of closing.
                    try { if (TesteAuto.Length > 0) using (var f = Comandos.FotoJanela(Handle)) f.Save(TesteAuto, System.Drawing.Imaging.ImageFormat.Png); } catch { }
                    Confirmar();
                };
                t.Start();
            }
        };
    }

    private void Confirmar()
    {
        // A row must be selected. Otherwise the user is warned and the dialog stays open.
        if (_lista.SelectedIndices.Count == 0)
        {
            Mensagem.Mostrar(this, "Escolha um tema/classe na lista.", "Tema dos objetos novos",
                Mensagem.Tipo.Aviso);
            return;
        }
        var par = _pares[_lista.SelectedIndices[0]];
        Tema = par.Tema; Classe = par.Classe;
        DialogResult = DialogResult.OK;
        Close();
    }
}
