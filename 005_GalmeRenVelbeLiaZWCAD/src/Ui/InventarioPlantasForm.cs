/*
 * Shows a per-species plant inventory in a list with a bold total row, and lets the user export
 * it. The rows come in ready-made, and the form only formats them with the current culture. The
 * export buttons call caller-supplied delegates with a path built from BaseArquivo. Salvar reports
 * the result in a status label and remembers the last written path, which "Abrir a pasta" then
 * selects in Explorer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Inventário de plantas do projeto: lista, por espécie, a quantidade e as
    /// médias de altura e largura, com uma linha de total, e oferece "Exportar"
    /// em CSV ou GeoJSON.
    /// </summary>
    public class InventarioPlantasForm : FormularioMetalico
    {
        /// <summary>
        /// Called with the target path; the CSV button gives no detail text for the status line.
        /// </summary>
        public Action<string?>? ExportarCsv;
        /// <summary>
        /// Called with the target path; a non-null result is appended to the status text after "·".
        /// </summary>
        public Func<string, string?>? ExportarGeoJson;
        /// <summary>
        /// Set only after a successful export.
        /// </summary>
        private string? _ultimo;

        /// <summary>
        /// A path prefix, not a file: "-inventario.csv" or "-plantas.geojson" is appended to it
        /// when exporting.
        /// </summary>
        public string BaseArquivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "plantas");

        // linhas: (nome_comum, nome_cientifico, origem, qtd, altura_media, largura_media)
        public InventarioPlantasForm(List<(string nome, string sci, string? origem, int qtd, double h, double w)> linhas)
            : base("Inventário de plantas", "As plantas do desenho com ficha, por espécie", 92)
        {
            ClientSize = new Size(900, 560);
            // Places the list just below the header provided by the base form.
            int top = Cabecalho.Height + 12;

            var lv = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                Font = new Font("Segoe UI", 10f),
                BorderStyle = BorderStyle.FixedSingle
            };
            lv.SetBounds(16, top, this.ClientSize.Width - 32, 380);
            foreach (var c in new[] { ("Nome comum", 210), ("Nome científico", 230), ("Origem", 90), ("Quantidade", 100), ("Altura média", 110), ("Largura média", 110) })
                lv.Columns.Add(c.Item1, c.Item2);

            var ci = CultureInfo.CurrentCulture;
            foreach (var l in linhas)
                lv.Items.Add(new ListViewItem(new[]
                {
                    l.nome, l.sci, l.origem ?? "",
                    l.qtd.ToString(ci), l.h.ToString("0.0", ci) + " m", l.w.ToString("0.0", ci) + " m"
                }));
            // Sums the quantities of all rows, e.g. rows of 3 and 5 give "2 espécie(s)" and 8.
            lv.Items.Add(new ListViewItem(new[]
            {
                "TOTAL", linhas.Count.ToString() + " espécie(s)", "",
                linhas.Sum(x => x.qtd).ToString(ci), "", ""
            })
            {
                Font = new Font("Segoe UI", 10f, FontStyle.Bold)
            });

            this.Controls.Add(lv);

            int rowY = top + 380 + 12;
            var btnCsv = new BotaoMetalico { Text = "Exportar CSV" };
            btnCsv.SetBounds(16, rowY, 200, 42);
            this.Controls.Add(btnCsv);
            var btnGeo = new BotaoMetalico { Text = "Exportar GeoJSON" };
            btnGeo.SetBounds(224, rowY, 220, 42);
            this.Controls.Add(btnGeo);
            var btnFechar = new BotaoMetalico { Text = "Fechar" };
            btnFechar.UsarPrata();
            btnFechar.SetBounds(this.ClientSize.Width - 176, rowY, 160, 42);
            this.Controls.Add(btnFechar);

            // _st is declared below the constructor, but field initializers run before the
            // constructor body, so it already exists here.
            _st.SetBounds(16, rowY + 50, this.ClientSize.Width - 32, 40);
            this.Controls.Add(_st);
            var btnAbrir = new BotaoMetalico { Text = "Abrir a pasta" };
            btnAbrir.UsarPrata();
            btnAbrir.SetBounds(452, rowY, 180, 42);
            this.Controls.Add(btnAbrir);

            // The CSV delegate returns nothing, so it is wrapped to fit Salvar's signature with a
            // null detail.
            btnCsv.Click += (s, e) => Salvar(BaseArquivo + "-inventario.csv", arq => { ExportarCsv?.Invoke(arq); return null; });
            btnGeo.Click += (s, e) => Salvar(BaseArquivo + "-plantas.geojson", arq => ExportarGeoJson?.Invoke(arq));
            // The /select switch opens Explorer with the file highlighted; before any export it
            // points at BaseArquivo.
            btnAbrir.Click += (s, e) => { try { Process.Start("explorer.exe", "/select,\"" + (_ultimo ?? BaseArquivo) + "\""); } catch { } };
            btnFechar.Click += (s, e) => Close();
        }

        private readonly Label _st = new Label { ForeColor = Estilo.TextoFraco, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9.5f), AutoSize = false };

        private void Salvar(string arq, Func<string, string?> gravar)
        {
            try
            {
                // If the delegate throws, _ultimo keeps its earlier value and the status shows the
                // error message instead.
                string detalhe = gravar(arq);
                _ultimo = arq;
                _st.Text = "Gravado: " + arq + (detalhe != null ? " · " + detalhe : "");
            }
            catch (Exception ex) { _st.Text = "Não gravou: " + ex.Message; }
        }
    }
}
