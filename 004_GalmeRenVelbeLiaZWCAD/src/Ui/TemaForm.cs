/*
 * Shows the received theme/class pairs in a single-select list and returns the one the user picks
 * through Tema and Classe, with DialogResult.OK, while "Não enviar estes" closes with Cancel. Rows
 * are added in the same order as the pairs, so a selected row index maps straight back into _pares
 * in Confirmar. A pair equal to the suggested one, compared case-insensitively, starts out
 * selected. When TesteAuto is set, Shown starts a timer that can save a screenshot and then
 * confirms on its own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// O usuário escolhe, entre os pares tema/classe recebidos, o que vale para os objetos
    /// novos desta camada.
    public class TemaForm : FormularioMetalico
    {
        private readonly ListView _lista = new ListView();
        /// <summary>
        /// Kept so Confirmar can return the original pair, including a null or repeated Classe that
        /// the list only shows as a dash.
        /// </summary>
        private readonly List<(string Tema, string Classe)> _pares;

        /// Se preenchido, o formulário se fecha confirmando sozinho após um instante e,
        /// quando o caminho não é vazio, salva nele uma foto desta janela.
        internal static string? TesteAuto;

        public string? Tema { get; private set; }
        public string? Classe { get; private set; }

        public TemaForm(string camada, string camadaCad, int quantos, string resumoGeometria,
                        List<(string Tema, string Classe)> pares, (string Tema, string Classe) sugerido)
            : base("Tema dos objetos novos", camada, 88)
        {
            FormBorderStyle = FormBorderStyle.None;

            _pares = pares;
            // Controls are stacked top to bottom: y starts 14 px below the header and grows after
            // each control.
            int y = Cabecalho.Height + 14;

            var lbl = new Label
            {
                Text = $"{quantos} objeto(s) novo(s) ({resumoGeometria}) na camada do CAD {camadaCad}.\n" +
                       $"Esta camada do portal separa os objetos pelo campo \"tema\". Escolha o " +
                       $"tema/classe deles:",
                ForeColor = Estilo.Texto, BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 9.5f),
                Location = new Point(22, y), MaximumSize = new Size(576, 0), AutoSize = true
            };
            Controls.Add(lbl);
            // The label wraps at 576 px, so measuring its text with WordBreak in that same width
            // gives the wrapped height; two lines of about 17 px move y by about 34 + 12.
            y += TextRenderer.MeasureText(lbl.Text, lbl.Font, new Size(576, 0),
                                          TextFormatFlags.WordBreak).Height + 12;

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
            // Row i is always built from pares[i], which is the index Confirmar reads back.
            for (int i = 0; i < pares.Count; i++)
            {
                var it = new ListViewItem(pares[i].Tema ?? "");
                // The Classe column shows a dash when the class is empty or repeats the theme. For
                // example, ("Lote", "Lote") shows as "Lote | —", but Classe still receives "Lote".
                it.SubItems.Add(string.IsNullOrEmpty(pares[i].Classe) || pares[i].Classe == pares[i].Tema
                                ? "—" : pares[i].Classe!);
                _lista.Items.Add(it);
                // A null Classe on either side counts as an empty string, so ("Rua", null) matches
                // a suggestion of ("rua", "").
                if (string.Equals(pares[i].Tema, sugerido.Tema, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(pares[i].Classe ?? "", sugerido.Classe ?? "",
                                     StringComparison.OrdinalIgnoreCase))
                {
                    it.Selected = true;
                    it.Focused = true;
                }
            }
            _lista.DoubleClick += (s, a) => Confirmar();
            Controls.Add(_lista);

            // The height is the stacked content, plus the 300 px list, plus 80 px for the button
            // strip.
            ClientSize = new Size(620, y + 300 + 80);

            var naoEnviar = new BotaoMetalico { Text = "Não enviar estes", Size = new Size(170, 44) };
            naoEnviar.Location = new Point(428, ClientSize.Height - 58);
            naoEnviar.Click += (s, a) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(naoEnviar);

            var ok = new BotaoMetalico { Text = "Usar este tema", Size = new Size(170, 44) };
            ok.Location = new Point(naoEnviar.Left - 10 - 170, naoEnviar.Top);
            ok.Click += (s, a) => Confirmar();
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = naoEnviar;

            Shown += (s, a) =>
            {
                // The preselected row may sit below the visible part of the list, so it is
                // scrolled into view once the form is shown.
                if (_lista.SelectedItems.Count > 0) _lista.SelectedItems[0].EnsureVisible();
                _lista.Focus();
                if (TesteAuto != null)
                {
                    // The 1.5 s delay lets the window finish painting before the screenshot is
                    // taken.
                    var t = new System.Windows.Forms.Timer { Interval = 1500 };
                    t.Tick += (s2, a2) =>
                    {
                        // Stopping and disposing on the first tick makes the automatic
                        // confirmation run only once.
                        t.Stop(); t.Dispose();
                        try
                        {
                            // An empty TesteAuto confirms without saving a screenshot; any failure
                            // while saving is ignored, so the confirmation still happens.
                            if (TesteAuto.Length > 0)
                                using (var bmp = Comandos.FotoJanela(Handle))
                                    bmp.Save(TesteAuto, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        catch { }
                        Confirmar();
                    };
                    t.Start();
                }
            };
        }

        private void Confirmar()
        {
            // Double-click, the OK button and the automatic timer all land here. With no row
            // selected, the method warns and returns without setting DialogResult, so the form
            // stays open.
            if (_lista.SelectedIndices.Count == 0)
            {
                Mensagem.Mostrar(this, "Escolha um tema/classe na lista.", "Tema dos objetos novos",
                                 Mensagem.Tipo.Aviso, false);
                return;
            }
            var p = _pares[_lista.SelectedIndices[0]];
            Tema = p.Tema;
            Classe = p.Classe;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
