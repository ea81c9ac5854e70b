/*
 * Shows a table with one row per plant species: common name, scientific name, origin, count, and
 * mean height and width. A bold total row goes at the bottom. The list is written to disk through
 * two delegates that the caller assigns. Each export button hands a fixed path built from
 * BaseArquivo to Salvar. Salvar runs the delegate, remembers the path for the open-folder button,
 * and reports the path or the exception message in the status label.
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
    /// <summary>Lista as plantas do desenho que têm ficha, agrupadas por espécie,
    /// e exporta a lista em CSV ou GeoJSON.</summary>
    public class InventarioPlantasForm : FormularioMetalico
    {
        /// <summary>Recebe o caminho do CSV.</summary>
        public Action<string> ExportarCsv;
        /// <summary>Caminho do GeoJSON; devolve o resumo da exportação.</summary>
        public Func<string, string> ExportarGeoJson;

        /// <summary>
        /// This is a file prefix, not a folder, because the suffixes are appended directly. For
        /// example, Documents\plantas becomes Documents\plantas-inventario.csv. The click handlers
        /// read it at click time, so a caller may change it after construction.
        /// </summary>
        public string BaseArquivo = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "plantas");
        /// <summary>
        /// Holds the last path that Salvar wrote without an exception. It stays null until then,
        /// and in that case the open-folder button selects BaseArquivo instead.
        /// </summary>
        private string _ultimo;
        /// <summary>
        /// AutoSize is off so that a long path wraps inside the fixed 868×40 area set below instead
        /// of widening the label.
        /// </summary>
        private readonly Label _st = new Label { ForeColor = Estilo.TextoFraco,
            BackColor = Color.Transparent, Font = new Font("Segoe UI", 9.5f), AutoSize = false };

        public InventarioPlantasForm(List<(string NomeComum, string NomeLatino, string Origem,
            int Qtd, double AlturaMedia, double LarguraMedia)> linhas)
            : base("Inventário de plantas", "As plantas do desenho com ficha, por espécie", 92)
        {
            ClientSize = new Size(900, 560);
            int y = Cabecalho.Height + 12;

            var lv = new ListView { View = View.Details, FullRowSelect = true,
                Font = new Font("Segoe UI", 10f), BorderStyle = BorderStyle.FixedSingle };
            lv.SetBounds(16, y, 868, 380);
            foreach (var c in new (string, int)[] { ("Nome comum", 210), ("Nome científico", 230),
                ("Origem", 90), ("Quantidade", 100), ("Altura média", 110), ("Largura média", 110) })
                lv.Columns.Add(c.Item1, c.Item2);
            // Numbers follow the user's culture. For example, 2.35 with format "0.0" shows as "2,4
            // m" under pt-BR.
            var cp = CultureInfo.CurrentCulture;
            foreach (var l in linhas)
                lv.Items.Add(new ListViewItem(new[] { l.NomeComum, l.NomeLatino, l.Origem ?? "",
                    l.Qtd.ToString(cp), l.AlturaMedia.ToString("0.0", cp) + " m",
                    l.LarguraMedia.ToString("0.0", cp) + " m" }));
            // The total row is appended after the species rows, so it is always last. Two species
            // with 3 and 5 plants give "2 espécie(s)" and 8, and an empty list gives 0 and 0.
            lv.Items.Add(new ListViewItem(new[] { "TOTAL", linhas.Count + " espécie(s)", "",
                linhas.Sum(x => x.Qtd).ToString(cp), "", "" }) { Font = new Font("Segoe UI", 10f, FontStyle.Bold) });
            Controls.Add(lv);

            var csv = new BotaoMetalico { Text = "Exportar CSV" };
            csv.SetBounds(16, y + 392, 200, 42);
            Controls.Add(csv);
            var json = new BotaoMetalico { Text = "Exportar GeoJSON" };
            json.SetBounds(16 + 208, y + 392, 220, 42);
            Controls.Add(json);
            var fechar = new BotaoMetalico { Text = "Fechar" };
            fechar.UsarPrata();
            fechar.SetBounds(16 + 708, y + 392, 160, 42);
            Controls.Add(fechar);
            _st.SetBounds(16, y + 442, 868, 40);
            Controls.Add(_st);
            var abrir = new BotaoMetalico { Text = "Abrir a pasta" };
            abrir.UsarPrata();
            abrir.SetBounds(16 + 436, y + 392, 180, 42);
            Controls.Add(abrir);

            // The CSV delegate returns nothing, so this lambda adapts it to the Func signature by
            // returning null, and Salvar then adds no summary to the status text.
            csv.Click += (s, e) => Salvar(BaseArquivo + "-inventario.csv",
                a => { ExportarCsv?.Invoke(a); return null; });
            json.Click += (s, e) => Salvar(BaseArquivo + "-plantas.geojson",
                a => ExportarGeoJson?.Invoke(a));
            abrir.Click += (s, e) =>
            {
                // The /select switch opens the folder with the file highlighted. The quotes keep
                // paths with spaces intact, and any failure to start the process is ignored.
                try { Process.Start("explorer.exe", "/select,\"" + (_ultimo ?? BaseArquivo) + "\""); }
                catch { }
            };
            fechar.Click += (s, e) => Close();
        }

        /// <summary>
        /// Runs the writer and records arq in _ultimo only if the writer returns normally. On an
        /// exception, the previous _ultimo is kept and only the message is shown.
        /// </summary>
        private void Salvar(string arq, Func<string, string> gravar)
        {
            try
            {
                string r = gravar(arq);
                _ultimo = arq;
                _st.Text = "Gravado: " + arq + (r != null ? " · " + r : "");
            }
            catch (Exception ex) { _st.Text = "Não gravou: " + ex.Message; }
        }
    }
}
