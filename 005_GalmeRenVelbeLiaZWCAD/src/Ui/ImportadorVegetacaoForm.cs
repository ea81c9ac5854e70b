/*
 * Shows a review grid for a batch of vegetation model files before they are converted. The
 * constructor reads each file with ConversorVegetacao using Y as the up axis and builds its
 * thumbnail. It fills the names from the file name and, when a catalogo-servidor.json sits in the
 * first file's folder, takes names, category and size from that catalogue. Files that fail to read
 * stay in the list, marked with their error. Each grid row keeps its Especie in Tag, and changing
 * the axis combo rereads that model. Confirmar copies the edited cells back into the Especie
 * objects, gives each a unique id, fills Selecionados and closes with OK only when at least one
 * model was read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Tela pra conferir/ajustar o lote de espécies ANTES de converter:
    /// nome comum (pré-preenchido a partir do catálogo do servidor, se esse
    /// arquivo estiver ao lado dos modelos, ou do nome do arquivo), nome
    /// científico, categoria, porte e eixo, com miniatura de cada modelo.
    /// Trocar o eixo vertical relê o modelo e atualiza a miniatura.
    /// </summary>
    public class ImportadorVegetacaoForm : FormularioMetalico
    {
        /// <summary>
        /// Filled only by Confirmar, in grid order, and only with rows whose model was read; it
        /// stays empty if the dialog is cancelled.
        /// </summary>
        public List<Especie> Selecionados { get; } = new List<Especie>();  // só os que leram OK

        /// <summary>
        /// The fixed values of the category combo; a catalogue category outside this list is
        /// ignored.
        /// </summary>
        private static readonly string[] CATS = { "arvore", "palmeira", "arbusto", "ornamental" };
        private static readonly string[] EIXOS = { "Y", "Z", "X" };

        public class Especie
        {
            public string Caminho;
            /// <summary>
            /// Set again by Reorientar when the axis changes; Confirmar skips any Especie whose
            /// Modelo is null.
            /// </summary>
            public ConversorVegetacao.Modelo? Modelo;   // null = erro ao ler (mostra o motivo)
            public string Id, NomeComum, NomeCientifico, Categoria;
            public double Porte;
            /// <summary>
            /// Holds the first letter of the axis combo value, one of EIXOS.
            /// </summary>
            public char EixoUp = 'Y';
            public Image? Thumb;
            public string? Erro;
        }

        private readonly List<Especie> _itens = new List<Especie>();
        private readonly DataGridView _grade = new DataGridView();

        public ImportadorVegetacaoForm(IEnumerable<string> arquivos) : base("Importar vegetação", "revise e ajuste antes de converter", 92)
        {
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(920, 560);
            MinimumSize = new Size(700, 400);
            Cursor = Cursors.WaitCursor;  // leitura/miniatura pode levar um momento pra lote grande

            var lista = arquivos.ToList();
            // Only the folder of the first file is searched for the catalogue, so files picked
            // from other folders get no catalogue data.
            var catalogo = CatalogoPortal(lista.Count > 0 ? Path.GetDirectoryName(lista[0]) : null);

            foreach (var f in lista)
            {
                var e = new Especie { Caminho = f, EixoUp = 'Y' };
                try
                {
                    // The initial read always uses Y as the up axis, which matches the default
                    // shown in the axis column.
                    e.Modelo = ConversorVegetacao.Ler(f, 'Y');
                    e.Categoria = e.Modelo.CategoriaSugerida;
                    e.Porte = e.Modelo.PorteSugerido;
                    e.Thumb = ConversorVegetacao.Miniatura(e.Modelo, 128, 35);
                }
                catch (Exception ex)
                {
                    // Não some do lote: aparece marcado com o erro, sem miniatura,
                    // e fica de fora na gravação (Selecionados só recebe os OK).
                    e.Categoria = "arvore"; e.Porte = 6;
                    e.Modelo = null;
                    // The inner exception is preferred because it usually carries the concrete
                    // cause of the read failure.
                    e.Erro = (ex.InnerException ?? ex).Message;
                    e.Thumb = Placeholder("erro");
                }
                // Defaults come from the file name: "ipe_amarelo.glb" gives the name "Ipe amarelo"
                // and the id "ipe_amarelo". The catalogue can override the names, category and
                // size below, but never the id.
                e.NomeComum = Bonito(Path.GetFileNameWithoutExtension(f));
                e.NomeCientifico = "";
                e.Id = Sanitizar(Path.GetFileNameWithoutExtension(f));
                // Matched by bare file name, ignoring case, against the map built by
                // CatalogoPortal.
                if (catalogo.TryGetValue(Path.GetFileName(f), out var info))
                {
                    // A missing catalogue name keeps the file-derived one, but a missing
                    // scientific name leaves it empty.
                    e.NomeComum = (string?) info["nome_comum"] ?? e.NomeComum;
                    e.NomeCientifico = (string?) info["nome_cientifico"] ?? "";
                    var cat = (string?) info["categoria"];
                    if (CATS.Contains(cat)) e.Categoria = cat!;          // catálogo vence heurística
                    // The size is taken only when it is present and positive; a zero or negative
                    // porte_m keeps the model's suggested size.
                    if (info["porte_m"] is JToken pp && (double?) pp > 0) e.Porte = (double) pp;
                }
                _itens.Add(e);
            }
            Cursor = Cursors.Default;

            MontarGrade();

            // Grade em cima, barra de botões embaixo.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Estilo.Fundo, ColumnCount = 1, RowCount = 2,
                                                 Padding = new Padding(14, 12, 14, 12) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(_grade, 0, 0);

            var rod = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
                                             BackColor = Estilo.Fundo, AutoSize = true, WrapContents = false,
                                             Margin = new Padding(0, 10, 0, 0) };
            var btnConverter = new BotaoMetalico { Text = "Converter " + _itens.Count + " espécie(s)", Size = new Size(220, 44) };
            btnConverter.Click += (s, e) => Confirmar();
            var btnCancelar = new BotaoMetalico { Text = "Cancelar", Size = new Size(120, 44) };
            btnCancelar.UsarPrata();
            btnCancelar.Margin = new Padding(10, 0, 0, 0);
            // The cancel path leaves Selecionados empty.
            btnCancelar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            rod.Controls.Add(btnConverter);
            rod.Controls.Add(btnCancelar);
            layout.Controls.Add(rod, 0, 1);

            Controls.Add(layout);
            layout.BringToFront();
            // Enter runs Confirmar through the convert button.
            AcceptButton = btnConverter;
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
            // Tall rows give the zoomed thumbnails room to show.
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

            // Zoom scales the 128-pixel bitmaps down to the 92-pixel column and keeps their
            // proportions.
            var colThumb = new DataGridViewImageColumn { HeaderText = "", Width = 92, ImageLayout = DataGridViewImageCellLayout.Zoom, Name = "thumb" };
            var colArq = new DataGridViewTextBoxColumn { HeaderText = "Arquivo", Width = 150, ReadOnly = true, Name = "arq" };
            var colNome = new DataGridViewTextBoxColumn { HeaderText = "Nome comum", Width = 170, Name = "nome" };
            var colSci = new DataGridViewTextBoxColumn { HeaderText = "Nome científico", Width = 170, Name = "sci" };
            var colCat = new DataGridViewComboBoxColumn { HeaderText = "Categoria", Width = 110, Name = "cat", FlatStyle = FlatStyle.Flat };
            colCat.Items.AddRange(CATS.Cast<object>().ToArray());
            var colPorte = new DataGridViewTextBoxColumn { HeaderText = "Porte (m)", Width = 80, Name = "porte" };
            var colEixo = new DataGridViewComboBoxColumn { HeaderText = "Eixo↑", Width = 60, Name = "eixo", FlatStyle = FlatStyle.Flat };
            colEixo.Items.AddRange(EIXOS.Cast<object>().ToArray());
            _grade.Columns.AddRange(new DataGridViewColumn[] { colThumb, colArq, colNome, colSci, colCat, colPorte, colEixo });

            foreach (var e in _itens)
            {
                int i = _grade.Rows.Add();
                var row = _grade.Rows[i];
                row.Cells["thumb"].Value = e.Thumb;
                row.Cells["arq"].Value = Path.GetFileName(e.Caminho);
                if (e.Erro != null)
                    row.Cells["arq"].ToolTipText = row.Cells["thumb"].ToolTipText = "Não foi possível ler: " + e.Erro;
                else if (e.Modelo != null && e.Modelo.FacesOriginais > e.Modelo.Faces)
                    // Modelos pesados são simplificados na leitura; o aviso mostra quanto.
                    row.Cells["arq"].ToolTipText = string.Format("{0:N0} faces no arquivo → simplificado para {1:N0}", e.Modelo.FacesOriginais, e.Modelo.Faces);
                row.Cells["nome"].Value = e.NomeComum;
                row.Cells["sci"].Value = e.NomeCientifico;
                row.Cells["cat"].Value = e.Categoria;
                // Formatted with the current culture, e.g. 6 gives "6" and 6.24 gives "6.2"; the
                // decimal comma that some cultures produce is turned back into a dot in Confirmar.
                row.Cells["porte"].Value = e.Porte.ToString("0.#");
                row.Cells["eixo"].Value = e.EixoUp.ToString();
                // The Tag links the row to its Especie, and CellValueChanged and Confirmar both
                // depend on it.
                row.Tag = e;
            }

            // Combo edits are committed at once, so CellValueChanged fires as soon as an axis is
            // picked rather than when the cell loses focus.
            _grade.CurrentCellDirtyStateChanged += (s, e) => { if (_grade.IsCurrentCellDirty && _grade.CurrentCell is DataGridViewComboBoxCell) _grade.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            _grade.CellValueChanged += (s, e) =>
            {
                // A negative row index is the header row, which has no Especie.
                if (e.RowIndex < 0) return;
                var esp = _grade.Rows[e.RowIndex].Tag as Especie;
                if (esp == null) return;
                // Only the axis column triggers work here; text, category and size edits are read
                // later by Confirmar.
                if (_grade.Columns[e.ColumnIndex].Name == "eixo")
                    Reorientar(e.RowIndex, esp);
            };
            // Cancelling the error stops the grid from raising its default error dialog when a
            // combo cell holds a value that is not in its list.
            _grade.DataError += (s, e) => { e.Cancel = true; };   // ignora combo com valor em branco
        }

        private void Reorientar(int rowIndex, Especie esp)
        {
            // A null or empty value falls back to Y.
            var txt = (_grade.Rows[rowIndex].Cells["eixo"].Value ?? "Y").ToString();
            char eixo = txt.Length > 0 ? txt[0] : 'Y';
            // This return comes before EixoUp is assigned, so rows that failed to read keep Y.
            if (esp.Modelo == null) return;   // arquivo com erro de leitura: não tem o que reler
            try
            {
                Cursor = Cursors.WaitCursor;
                // If Ler or Miniatura throws, EixoUp already holds the new axis while the cell
                // keeps the previous thumbnail.
                esp.EixoUp = eixo;
                esp.Modelo = ConversorVegetacao.Ler(esp.Caminho, eixo);
                // The old bitmap is disposed only after the new thumbnail is in the cell. If
                // thumbnail creation fails, the cell keeps the previous image.
                var novaThumb = ConversorVegetacao.Miniatura(esp.Modelo, 128, 35);
                var antigaThumb = esp.Thumb;
                esp.Thumb = novaThumb;
                _grade.Rows[rowIndex].Cells["thumb"].Value = esp.Thumb;
                antigaThumb?.Dispose();
            }
            catch { /* mantém a miniatura anterior se gerar erro */ }
            finally { Cursor = Cursors.Default; }
        }

        private void Confirmar()
        {
            // Commits any cell still being edited so its value is read below.
            _grade.EndEdit();
            // Garante categorias/nomes válidos e ids únicos (a grade é a fonte da verdade).
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in _grade.Rows)
            {
                // The same test used in the constructor: rows without a model are neither given an
                // id nor added to the selection.
                if (!(row.Tag is Especie esp) || esp.Modelo == null) continue;   // erro de leitura fica de fora
                esp.NomeComum = ((row.Cells["nome"].Value ?? "") + "").Trim();
                esp.NomeCientifico = ((row.Cells["sci"].Value ?? "") + "").Trim();
                // An empty category cell becomes arvore; otherwise the value is one of CATS from
                // the combo.
                esp.Categoria = ((row.Cells["cat"].Value ?? "arvore") + "");
                double porte;
                // "2,5" becomes "2.5" and parses to 2.5. Text that does not parse, or a value of
                // zero or less, keeps the previous size.
                if (double.TryParse((((row.Cells["porte"].Value ?? "") + "")).Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out porte) && porte > 0)
                    esp.Porte = porte;
                // Id is normally already set from the file name in the constructor; the common
                // name is used only if it is empty.
                var baseId = string.IsNullOrEmpty(esp.Id) ? Sanitizar(esp.NomeComum) : esp.Id;
                var id = baseId; int i = 2;
                while (usados.Contains(id)) id = baseId + "_" + i++;
                usados.Add(id); esp.Id = id;
                Selecionados.Add(esp);
            }
            // With nothing valid, the form stays open and lists each failed file with its reason.
            if (Selecionados.Count == 0)
            {
                var falhas = new System.Text.StringBuilder("Nenhuma espécie válida para converter.");
                foreach (var f in _itens)
                    if (f.Modelo == null) falhas.Append("\n\n• ").Append(Path.GetFileName(f.Caminho)).Append(": ").Append(string.IsNullOrEmpty(f.Erro) ? "não foi possível ler o modelo" : f.Erro);
                Mensagem.Mostrar(this, falhas.ToString(), "Vegetação", Mensagem.Tipo.Aviso, false);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>Miniatura escura com o texto, usada quando o modelo não foi lido.</summary>
        private static Image Placeholder(string txt)
        {
            // Same 128-pixel size as the real thumbnails, so the rows look uniform.
            var bmp = new Bitmap(128, 128);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(60, 30, 30));
                // Any text other than "erro" draws the "sem prévia" label.
                TextRenderer.DrawText(g, txt == "erro" ? "erro ao ler\n(passe o mouse)" : "sem\nprévia", new Font("Segoe UI", 8f),
                    new Rectangle(0, 0, 128, 128), Color.Silver, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            return bmp;
        }

        // Mapeia {nome_arquivo → ficha do catálogo} independente de qual chave de
        // caminho (glb/glb_longe/glb_cad) bateu com o nome do arquivo escolhido.
        private static Dictionary<string, JToken> CatalogoPortal(string? pasta)
        {
            var r = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var cat = pasta == null ? null : Path.Combine(pasta, "catalogo-servidor.json");
                // With no folder or no catalogue file, an empty map is returned and the file-name
                // defaults stand.
                if (cat == null || !File.Exists(cat)) return r;
                var jo = JObject.Parse(File.ReadAllText(cat));
                // A missing "especies" array gives no entries. Any parse error is swallowed by the
                // catch below, which also leaves the map empty.
                foreach (var e in (JArray) (jo["especies"] ?? new JArray()))
                    foreach (var ch in new[] { "glb", "glb_longe", "glb_cad" })
                    {
                        var v = (string?) e[ch];
                        // Keys are the bare file names of the paths, so a file matches whatever
                        // subfolder the catalogue names. When two entries share a file name, the
                        // later one wins.
                        if (!string.IsNullOrEmpty(v)) r[Path.GetFileName(v)] = e;
                    }
            } catch { }
            return r;
        }
        private static string Bonito(string s)
        {
            if (string.IsNullOrEmpty(s)) return "Espécie";
            s = s.Replace('_', ' ').Replace('-', ' ').Trim();
            // A name made only of separators, such as "__", trims to nothing and also gets the
            // default.
            if (s.Length == 0) return "Espécie";
            return char.ToUpper(s[0]) + s.Substring(1);
        }
        private static string Sanitizar(string s)
        {
            if (string.IsNullOrEmpty(s)) return "especie";
            var ch = s.ToLowerInvariant().ToCharArray();
            // Every character that is not a letter or digit becomes an underscore, and accented
            // letters are kept: "Ipê Amarelo-2" gives "ipê_amarelo_2".
            for (int i = 0; i < ch.Length; i++) if (!char.IsLetterOrDigit(ch[i])) ch[i] = '_';
            return new string(ch);
        }
    }
}
