/*
 * Lets the operator review vegetation model files before conversion. The constructor reads each
 * file with ConversorVegetacao.Ler using Y as the up axis and renders a thumbnail. It fills
 * default names from the file name, then overwrites them with entries from a catalog JSON found
 * next to the first file. Each Especie becomes one grid row, linked through the row's Tag.
 * Changing the up-axis cell re-reads that model and redraws its thumbnail, and Confirmar copies
 * the edited cells back, makes ids unique and fills Selecionados before closing with OK. Files
 * that fail to read keep a row but are never selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Painel de importação de vegetação: mostra a miniatura realmente renderizada de cada
    /// modelo e deixa o operador conferir nome comum/científico, categoria e porte sugerido.
    /// Quando o arquivo vem do catálogo do geoportal, esses campos já vêm preenchidos.
    /// </summary>
    public class ImportadorVegetacaoForm : FormularioMetalico
    {
        /// <summary>
        /// One row's data; a null Modelo marks a file that could not be read, and Erro then holds
        /// the reason shown in its tooltip.
        /// </summary>
        public class Especie
        {
            public string Caminho;
            public GalmeRen.VelbeLia.ZWCAD.Entidades.ConversorVegetacao.Modelo Modelo;
            public string Id, NomeComum, NomeCientifico, Categoria;
            public double Porte;
            public Image Thumb;
            public string Erro;
            public char EixoUp = 'Y';
        }

        /// <summary>
        /// Filled by Confirmar, and non-empty only when the form closes with OK.
        /// </summary>
        public List<Especie> Selecionados { get; } = new List<Especie>();
        private readonly List<Especie> _itens = new List<Especie>();
        private readonly DataGridView _grade = new DataGridView();

        public ImportadorVegetacaoForm(IEnumerable<string> arquivos) : base("Importar vegetação", "revise e ajuste antes de converter", 92)
        {
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(920, 560);
            MinimumSize = new Size(700, 400);
            Cursor = Cursors.WaitCursor;

            var listaArgs = arquivos.ToList();
            // The catalog is looked up only in the folder of the first file; files from other
            // folders are matched against it by file name alone.
            var catalogo = CatalogoPortal(listaArgs.Count > 0 ? Path.GetDirectoryName(listaArgs[0]) : null);

            foreach (var f in listaArgs)
            {
                var esp = new Especie { Caminho = f, EixoUp = 'Y' };
                try
                {
                    // Every file is first read with Y as the up axis, matching the default EixoUp
                    // and the initial value of the axis cell.
                    esp.Modelo = GalmeRen.VelbeLia.ZWCAD.Entidades.ConversorVegetacao.Ler(f, 'Y');
                    esp.Categoria = esp.Modelo.CategoriaSugerida;
                    esp.Porte = esp.Modelo.PorteSugerido;
                    esp.Thumb = GalmeRen.VelbeLia.ZWCAD.Entidades.ConversorVegetacao.Miniatura(esp.Modelo, 128, 35d);
                }
                catch (Exception ex)
                {
                    // An unreadable file still gets a row, with default values (tree, 6 m) and an
                    // error placeholder instead of a thumbnail.
                    esp.Categoria = "arvore";
                    esp.Porte = 6;
                    esp.Modelo = null;
                    // Prefers the inner exception's message, so a wrapped error shows its actual
                    // cause.
                    esp.Erro = (ex.InnerException ?? ex).Message;
                    esp.Thumb = Placeholder("erro");
                }
                // Names are derived from the file name, e.g. "ipe_amarelo-01" gives the common
                // name "Ipe amarelo 01" and the id "ipe_amarelo_01".
                esp.NomeComum = Bonito(Path.GetFileNameWithoutExtension(f));
                esp.NomeCientifico = "";
                esp.Id = Sanitizar(Path.GetFileNameWithoutExtension(f));

                // Enriquece com nome/categoria/porte vindos do catálogo do geoportal quando possível.
                if (catalogo.TryGetValue(Path.GetFileName(f), out var c))
                {
                    // A missing or null JSON field converts to a null string, so the value derived
                    // from the file name is kept.
                    esp.NomeComum = (string)c["nome_comum"] ?? esp.NomeComum;
                    esp.NomeCientifico = (string)c["nome_cientifico"] ?? "";
                    var cat = (string)c["categoria"];
                    // Only a category from CATS is accepted; anything else keeps the model's
                    // suggestion, so the combo cell always holds one of its items.
                    if (CATS.Contains(cat)) esp.Categoria = cat;
                    // A missing size gives null, and null > 0 is false, so only a positive catalog
                    // size replaces the suggested one.
                    var porte = (double?)c["porte_m"];
                    if (porte > 0) esp.Porte = porte.Value;
                }
                _itens.Add(esp);
            }

            Cursor = Cursors.Default;

            MontarGrade();

            var corpo = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Estilo.Fundo, ColumnCount = 1, RowCount = 2, Padding = new Padding(14, 12, 14, 12) };
            corpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            corpo.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            corpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            corpo.Controls.Add(_grade, 0, 0);

            var botoes = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, BackColor = Estilo.Fundo, AutoSize = true, WrapContents = false, Margin = new Padding(0, 10, 0, 0) };
            var conv = new BotaoMetalico { Text = "Converter " + _itens.Count + " espécie(s)", Size = new Size(220, 44) };
            conv.Click += (s, e) => Confirmar();
            var canc = new BotaoMetalico { Text = "Cancelar", Size = new Size(120, 44) };
            canc.UsarPrata();
            canc.Margin = new Padding(10, 0, 0, 0);
            // Cancel leaves Selecionados empty.
            canc.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            botoes.Controls.Add(conv);
            botoes.Controls.Add(canc);
            corpo.Controls.Add(botoes, 0, 1);

            Controls.Add(corpo);
            corpo.BringToFront();
            AcceptButton = conv;
        }

        private void MontarGrade()
        {
            _grade.Dock = DockStyle.Fill;
            _grade.AllowUserToAddRows = false;
            _grade.AllowUserToDeleteRows = false;
            _grade.RowHeadersVisible = false;
            _grade.AutoGenerateColumns = false;
            _grade.BackgroundColor = Estilo.Painel;
            _grade.BorderStyle = BorderStyle.None;
            _grade.EnableHeadersVisualStyles = false;
            _grade.GridColor = Estilo.AzulEscuro;
            // Tall rows give room for the 128-pixel thumbnails, which the image column shrinks
            // with Zoom.
            _grade.RowTemplate.Height = 84;
            _grade.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grade.ColumnHeadersDefaultCellStyle.BackColor = Estilo.AzulEscuro;
            _grade.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _grade.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _grade.ColumnHeadersHeight = 32;
            _grade.DefaultCellStyle.BackColor = Estilo.Painel;
            _grade.DefaultCellStyle.ForeColor = Estilo.Texto;
            _grade.DefaultCellStyle.SelectionBackColor = Estilo.FundoClaro;
            _grade.DefaultCellStyle.SelectionForeColor = Color.White;

            var colImg = new DataGridViewImageColumn { HeaderText = "", Width = 92, ImageLayout = DataGridViewImageCellLayout.Zoom, Name = "thumb" };
            var colArq = new DataGridViewTextBoxColumn { HeaderText = "Arquivo", Width = 150, ReadOnly = true, Name = "arq" };
            var colNome = new DataGridViewTextBoxColumn { HeaderText = "Nome comum", Width = 170, Name = "nome" };
            var colSci = new DataGridViewTextBoxColumn { HeaderText = "Nome científico", Width = 170, Name = "sci" };
            var colCat = new DataGridViewComboBoxColumn { HeaderText = "Categoria", Width = 110, Name = "cat", FlatStyle = FlatStyle.Flat };
            colCat.Items.AddRange(CATS);
            var colPor = new DataGridViewTextBoxColumn { HeaderText = "Porte (m)", Width = 80, Name = "porte" };
            var colEixo = new DataGridViewComboBoxColumn { HeaderText = "Eixo↑", Width = 60, Name = "eixo", FlatStyle = FlatStyle.Flat };
            colEixo.Items.AddRange(EIXOS);
            _grade.Columns.AddRange(new DataGridViewColumn[] { colImg, colArq, colNome, colSci, colCat, colPor, colEixo });

            foreach (var esp in _itens)
            {
                var i = _grade.Rows.Add();
                var r = _grade.Rows[i];
                r.Cells["thumb"].Value = esp.Thumb;
                r.Cells["arq"].Value = Path.GetFileName(esp.Caminho);
                // The tooltip explains either the read error or a mesh reduction, e.g. "12,000
                // faces no arquivo → simplificado para 3,000" with the current culture's
                // separators.
                if (esp.Erro != null)
                    r.Cells["arq"].ToolTipText = r.Cells["thumb"].ToolTipText = "Não foi possível ler: " + esp.Erro;
                else if (esp.Modelo != null && esp.Modelo.FacesOriginais > esp.Modelo.Faces)
                    r.Cells["arq"].ToolTipText = string.Format("{0:N0} faces no arquivo → simplificado para {1:N0}",
                                                               esp.Modelo.FacesOriginais, esp.Modelo.Faces);
                r.Cells["nome"].Value = esp.NomeComum;
                r.Cells["sci"].Value = esp.NomeCientifico;
                r.Cells["cat"].Value = esp.Categoria;
                // Formatted with the current culture, so the decimal mark may be a comma;
                // Confirmar turns commas back into dots when parsing.
                r.Cells["porte"].Value = esp.Porte.ToString("0.#");
                r.Cells["eixo"].Value = esp.EixoUp.ToString();
                // The Tag ties the row back to its Especie for the value-change handler and for
                // Confirmar.
                r.Tag = esp;
            }
            // Grava a edição do ComboBox na hora (sem isso a combo fecharia e o dado se perderia).
            _grade.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (_grade.IsCurrentCellDirty && _grade.CurrentCell is DataGridViewComboBoxCell)
                    _grade.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // Only the axis column acts at once; the other edited cells are read back only in
            // Confirmar.
            _grade.CellValueChanged += (s, e) =>
            {
                // Index −1 is the header row, which has no Especie.
                if (e.RowIndex < 0) return;
                var esp = _grade.Rows[e.RowIndex].Tag as Especie;
                if (esp == null) return;
                if (_grade.Columns[e.ColumnIndex].Name == "eixo")
                    Reorientar(e.RowIndex, esp);
            };
            // Cancelling silently keeps the grid from showing its default error dialog, e.g. for a
            // value that is not among a combo's items.
            _grade.DataError += (s, e) => { e.Cancel = true; };
        }

        /// <summary>Re-lê o modelo na convenção escolhida e atualiza a miniatura da linha.</summary>
        private void Reorientar(int rowIndex, Especie esp)
        {
            // An empty cell counts as Y; only the first character is passed to the reader.
            var valor = (_grade.Rows[rowIndex].Cells["eixo"].Value ?? "Y").ToString();
            var eixoModelo = valor.Length > 0 ? valor[0] : 'Y';
            // Rows that were never read have nothing to re-orient, so for them the axis choice has
            // no effect.
            if (esp.Modelo == null) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                esp.EixoUp = eixoModelo;
                // If reading or rendering throws, the empty catch keeps the old thumbnail in the
                // cell; the failure is not reported.
                esp.Modelo = GalmeRen.VelbeLia.ZWCAD.Entidades.ConversorVegetacao.Ler(esp.Caminho, eixoModelo);
                // The previous thumbnail is disposed only once the new one exists, so a failure
                // leaves the cell on a live image; GDI bitmaps do not pile up on repeated changes.
                var nova = GalmeRen.VelbeLia.ZWCAD.Entidades.ConversorVegetacao.Miniatura(esp.Modelo, 128, 35d);
                esp.Thumb?.Dispose();
                esp.Thumb = nova;
                _grade.Rows[rowIndex].Cells["thumb"].Value = esp.Thumb;
            }
            catch { }
            finally { Cursor = Cursors.Default; }
        }

        private void Confirmar()
        {
            // Ends any edit still in progress so the last typed value is in the cell before it is
            // read.
            _grade.EndEdit();
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow r in _grade.Rows)
            {
                // Unreadable rows are skipped, so they never reach Selecionados.
                if (!(r.Tag is Especie esp) || esp.Modelo == null) continue;
                esp.NomeComum = (r.Cells["nome"].Value ?? "").ToString().Trim();
                esp.NomeCientifico = (r.Cells["sci"].Value ?? "").ToString().Trim();
                esp.Categoria = (r.Cells["cat"].Value ?? "arvore").ToString();
                // Commas become dots before an invariant parse, so "7,5" and "7.5" both give 7.5;
                // text that does not parse, or a value of 0 or less, keeps the previous size.
                if (double.TryParse((r.Cells["porte"].Value ?? "").ToString().Replace(',', '.'),
                                    System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out var porte) && porte > 0)
                    esp.Porte = porte;
                var baseId = string.IsNullOrEmpty(esp.Id) ? Sanitizar(esp.NomeComum) : esp.Id;
                // Ids are unique within a confirmation, compared without regard to case: if three
                // rows yield "ipe", they become "ipe", "ipe_2" and "ipe_3". Ids come from file
                // names, not from the edited common names.
                var id = baseId; int k = 2;
                while (ids.Contains(id)) id = baseId + "_" + k++;
                ids.Add(id); esp.Id = id;
                Selecionados.Add(esp);
            }
            // With nothing valid, the form stays open and lists each unreadable file with its
            // reason.
            if (Selecionados.Count == 0)
            {
                var det = new System.Text.StringBuilder("Nenhuma espécie válida para converter.");
                foreach (var esp in _itens)
                    if (esp.Modelo == null)
                        det.Append("\n\n• ").Append(Path.GetFileName(esp.Caminho)).Append(": ")
                           .Append(string.IsNullOrEmpty(esp.Erro) ? "não foi possível ler o modelo" : esp.Erro);
                Mensagem.Mostrar(this, det.ToString(), "Vegetação",
                    Mensagem.Tipo.Aviso, false);
                return;
            }
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// Shared by the catalog check and the category combo, so both accept the same four values.
        /// </summary>
        private static readonly string[] CATS = { "arvore", "palmeira", "arbusto", "ornamental" };

        /// <summary>
        /// Same 128 × 128 size as real thumbnails, so rows keep their layout; "erro" gets a prompt
        /// to hover for the tooltip, any other text gets a no-preview label.
        /// </summary>
        private static Image Placeholder(string txt)
        {
            var bmp = new Bitmap(128, 128);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(60, 30, 30));
                TextRenderer.DrawText(g, txt == "erro" ? "erro ao ler\n(passe o mouse)" : "sem\nprévia",
                                      new Font("Segoe UI", 8f), new Rectangle(0, 0, 128, 128), Color.Silver,
                                      TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            return bmp;
        }

        /// <summary>
        /// Maps file names, without regard to case, to catalog entries; the empty dictionary
        /// returned for a missing or unreadable file turns the lookup into a no-op.
        /// </summary>
        private static Dictionary<string, Newtonsoft.Json.Linq.JToken> CatalogoPortal(string pasta)
        {
            var d = new Dictionary<string, Newtonsoft.Json.Linq.JToken>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var arq = pasta == null ? null : Path.Combine(pasta, "catalogo-servidor.json");
                if (arq == null || !File.Exists(arq)) return d;
                // Without an "especies" key the loop runs over an empty array.
                var especies = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(arq))["especies"] ?? new Newtonsoft.Json.Linq.JArray();
                foreach (var e in especies)
                    foreach (string chave in new[] { "glb", "glb_longe", "glb_cad" })
                    {
                        string file = (string)e[chave];
                        // An entry is indexed under each of its three model files, so any of them
                        // finds the same names; if two entries list the same file name, the later
                        // one wins.
                        if (!string.IsNullOrEmpty(file)) d[Path.GetFileName(file)] = e;
                    }
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Turns underscores and hyphens into spaces and capitalizes only the first letter; empty
        /// or blank input gives "Espécie".
        /// </summary>
        private static string Bonito(string s)
        {
            if (string.IsNullOrEmpty(s)) return "Espécie";
            s = s.Replace('_', ' ').Replace('-', ' ').Trim();
            return s.Length == 0 ? "Espécie" : char.ToUpper(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Lowercases and replaces every character that is not a letter or digit with '_', keeping
        /// the length, e.g. "Ipê Roxo" gives "ipê_roxo"; empty input gives "especie".
        /// </summary>
        private static string Sanitizar(string s)
        {
            if (string.IsNullOrEmpty(s)) return "especie";
            var c = s.ToLowerInvariant().ToCharArray();
            for (int i = 0; i < c.Length; i++) if (!char.IsLetterOrDigit(c[i])) c[i] = '_';
            return new string(c);
        }

        /// <summary>
        /// Up-axis choices for the combo; Y comes first and is the default everywhere.
        /// </summary>
        private static readonly string[] EIXOS = { "Y", "Z", "X" };
    }
}
