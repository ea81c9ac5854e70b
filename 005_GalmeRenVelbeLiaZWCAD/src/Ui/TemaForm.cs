/*
 * Shows a borderless dialog listing the (tema, classe) pairs and preselects the row that matches
 * the suggested pair. Confirmar, run by double-click, Enter or the OK button, copies the selected
 * pair into Tema and Classe and closes with OK. The other button closes with Cancel. When
 * TesteAuto is set, the dialog confirms itself 1.5 s after it is shown, first saving a PNG
 * screenshot to that path if the path is not empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>Escolhe o TEMA (e, quando a camada pede, a CLASSE) dos objetos novos antes de enviar dados.</summary>
    public class TemaForm : FormularioMetalico
    {
        /// <summary>
        /// Rows are added in the same order as this list, so a selected row index is also an index
        /// into it.
        /// </summary>
        private readonly List<(string tema, string classe)> _pares;
        public string Tema { get; private set; }
        public string Classe { get; private set; }
        private readonly ListView _lista = new ListView();

        /// <summary>
        /// Null means normal use. An empty string auto-confirms without a screenshot, and any other
        /// value is also used as the screenshot path.
        /// </summary>
        internal static string TesteAuto;

        public TemaForm(string camada, string camadaCad, int quantos, string resumoGeometria,
                        List<(string tema, string classe)> pares, (string tema, string classe) sugerido)
            : base("Tema dos objetos novos", camada, 88)
        {
            FormBorderStyle = FormBorderStyle.None;
            _pares = pares;
            int y = Cabecalho.Height + 14;

            var txt = new Label
            {
                Text = $"{quantos} objeto(s) novo(s) ({resumoGeometria}) na camada do CAD {camadaCad}.\n" +
                       "Esta camada do portal separa os objetos pelo campo \"tema\". Escolha o tema/classe deles:",
                ForeColor = Estilo.Texto,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 9.5f),
                Location = new Point(22, y),
                MaximumSize = new Size(576, 0),
                AutoSize = true
            };
            Controls.Add(txt);
            // The label wraps at 576 px, so its wrapped height is measured to place the list 12 px
            // below the text.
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
                var it = new ListViewItem(pares[i].tema ?? "");
                // The Classe column shows "—" when the class is empty or equals the tema. For
                // example, ("Lote", "Lote") appears as Lote | —.
                it.SubItems.Add(string.IsNullOrEmpty(pares[i].classe) || pares[i].classe == pares[i].tema ? "—" : pares[i].classe);
                _lista.Items.Add(it);
                // The match ignores case and treats a null class as empty, so the suggestion
                // ("lote", null) selects the row ("Lote", "").
                if (string.Equals(pares[i].tema, sugerido.tema, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(pares[i].classe ?? "", sugerido.classe ?? "", StringComparison.OrdinalIgnoreCase))
                { it.Selected = true; it.Focused = true; }
            }
            _lista.DoubleClick += (s, e) => Confirmar();
            Controls.Add(_lista);

            // The height is the list top plus the 300 px list plus 80 px for the button row.
            ClientSize = new Size(620, y + 300 + 80);

            var naoEnviar = new BotaoMetalico { Text = "Não enviar estes", Size = new Size(170, 44) };
            naoEnviar.Location = new Point(428, ClientSize.Height - 58);
            naoEnviar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(naoEnviar);

            var ok = new BotaoMetalico { Text = "Usar este tema", Size = new Size(170, 44) };
            ok.Location = new Point(naoEnviar.Left - 10 - 170, naoEnviar.Top);
            ok.Click += (s, e) => Confirmar();
            Controls.Add(ok);

            AcceptButton = ok;
            CancelButton = naoEnviar;

            Shown += (s, e) =>
            {
                if (_lista.SelectedItems.Count > 0) _lista.SelectedItems[0].EnsureVisible();
                _lista.Focus();
                if (TesteAuto != null)
                {
                    var t = new Timer { Interval = 1500 };
                    t.Tick += (s2, e2) =>
                    {
                        t.Stop(); t.Dispose();
                        // Screenshot errors are ignored, so the automatic run still confirms.
                        try { if (TesteAuto.Length > 0) { using (var b = Comandos.FotoJanela(Handle)) b.Save(TesteAuto, System.Drawing.Imaging.ImageFormat.Png); } } catch { }
                        Confirmar();
                    };
                    t.Start();
                }
            };
        }

        private void Confirmar()
        {
            // With nothing selected, a warning is shown and the dialog stays open.
            if (_lista.SelectedIndices.Count == 0) { Mensagem.Mostrar(this, "Escolha um tema/classe na lista.", "Tema dos objetos novos", Mensagem.Tipo.Aviso, false); return; }
            var p = _pares[_lista.SelectedIndices[0]];
            Tema = p.tema; Classe = p.classe;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
