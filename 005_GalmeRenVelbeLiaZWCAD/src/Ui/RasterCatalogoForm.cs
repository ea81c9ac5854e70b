/*
 * Shows the server's raster datasets as a large-icon ListView and returns the one the user picks.
 * The constructor lays out fixed-position controls, and loading starts only once the form is
 * shown. CarregarAsync fills the items with a shared placeholder image and preselects one.
 * CarregarMiniaturasAsync then fetches each dataset's picture: the server thumbnail first, or else
 * a satellite crop of its bounding box. Each picture is letterboxed to 160×120 and swapped onto
 * its item. Selection changes enable the OK button and refresh the detail label, and Confirmar
 * stores the dataset in RasterEscolhido.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>Tela de rolagem dos rasters do servidor — estilo app de celular (ListView em modo ícone).</summary>
    public class RasterCatalogoForm : FormularioMetalico
    {
        /// <summary>
        /// Null unless the dialog closed through Confirmar with an item selected.
        /// </summary>
        public DatasetGeoNode RasterEscolhido { get; private set; }

        private readonly List<DatasetGeoNode> _rasters;
        private readonly string _palavraPreSelecao;
        private readonly string _rotuloSelecionar;
        private readonly ListView _grade = new ListView();
        private readonly ImageList _miniaturas = new ImageList();
        private readonly BotaoMetalico _ok = new BotaoMetalico(), _cancelar = new BotaoMetalico();
        private readonly Label _detalhe = new Label();

        public RasterCatalogoForm(List<DatasetGeoNode> rasters, string titulo = null, string subtitulo = null,
            string palavraPreSelecao = "orto", string rotuloSelecionar = "Selecionar")
            : base(titulo ?? "OrtoFoto e Raster",
                   subtitulo ?? $"{PluginApp.MunicipioAtual}  ·  escolha o raster do servidor", 88)
        {
            // A null list becomes empty, so the grid shows nothing and the OK button stays
            // disabled.
            _rasters = rasters ?? new List<DatasetGeoNode>();
            _palavraPreSelecao = palavraPreSelecao ?? "";
            _rotuloSelecionar = rotuloSelecionar ?? "Selecionar";
            ClientSize = new Size(880, 640);
            int top = Cabecalho.Height + 16;
            // Leaves 120 px below the grid for the detail label and the buttons. Example: a header
            // 88 px tall gives top = 104 and a grid 416 px high.
            int altGrade = 640 - top - 120;

            // Matches the 160×120 bitmaps made by Ajustar and Placeholder.
            _miniaturas.ImageSize = new Size(160, 120);
            _miniaturas.ColorDepth = ColorDepth.Depth32Bit;

            _grade.View = View.LargeIcon;
            _grade.LargeImageList = _miniaturas;
            _grade.MultiSelect = false;
            // Keeps the selected item highlighted while focus is on the buttons.
            _grade.HideSelection = false;
            _grade.BorderStyle = BorderStyle.FixedSingle;
            _grade.BackColor = Estilo.FundoClaro;
            _grade.ForeColor = Estilo.Texto;
            _grade.SetBounds(24, top, 832, altGrade);
            _grade.SelectedIndexChanged += (s, e) => AtualizarDetalhe();
            // Activating an item (double click or Enter) confirms it directly.
            _grade.ItemActivate += (s, e) => Confirmar();
            Controls.Add(_grade);

            int yDet = top + altGrade + 8;
            _detalhe.SetBounds(24, yDet, 512, 46);
            _detalhe.AutoSize = false;
            _detalhe.ForeColor = Estilo.TextoFraco;
            _detalhe.BackColor = Estilo.Fundo;
            _detalhe.Font = new Font("Segoe UI", 9.5f);
            Controls.Add(_detalhe);

            int yBotoes = 640 - 48 - 14;
            _cancelar.Text = "Cancelar";
            _cancelar.UsarPrata();
            _cancelar.SetBounds(726, yBotoes, 130, 48);
            _cancelar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(_cancelar);

            _ok.Text = _rotuloSelecionar;
            _ok.SetBounds(_cancelar.Left - 12 - 170, yBotoes, 170, 48);
            // Stays disabled until AtualizarDetalhe finds a selection.
            _ok.Enabled = false;
            _ok.Click += (s, e) => Confirmar();
            Controls.Add(_ok);

            AcceptButton = _ok;
            CancelButton = _cancelar;

            // Loading after Shown lets the window appear before any downloads start.
            Shown += async (s, e) => await CarregarAsync();
        }

        private async Task CarregarAsync()
        {
            // Every item starts with this shared "raster" key until its own thumbnail arrives.
            _miniaturas.Images.Add("raster", Placeholder());
            _grade.BeginUpdate();
            _grade.Items.Clear();
            foreach (var ds in _rasters)
            {
                // The Tag holds the dataset; Selecionado and the thumbnail step find items through
                // it.
                var item = new ListViewItem(ds.Titulo ?? ds.Alternate ?? "(sem nome)")
                {
                    Tag = ds,
                    ImageKey = "raster",
                    ToolTipText = ds.Alternate + (string.IsNullOrEmpty(TextoLimpo(ds.Abstract)) ? "" : "\n\n" + TextoLimpo(ds.Abstract))
                };
                _grade.Items.Add(item);
            }
            _grade.EndUpdate();
            _grade.ShowItemToolTips = true;

            // Já deixa marcado o que o usuário veio "selecionar" no mapa, senão o 1º da lista
            int pre = string.IsNullOrEmpty(_palavraPreSelecao) ? -1
                : _rasters.FindIndex(d => ((d.Titulo ?? "") + " " + (d.Alternate ?? "")).ToLowerInvariant().Contains(_palavraPreSelecao));
            // With no match, or no keyword, the first item is selected.
            if (pre < 0 && _grade.Items.Count > 0) pre = 0;
            if (pre >= 0 && pre < _grade.Items.Count) { _grade.Items[pre].Selected = true; _grade.Items[pre].Focused = true; }
            AtualizarDetalhe();

            // Thumbnails load after the list is already usable.
            await CarregarMiniaturasAsync();
        }

        private async Task CarregarMiniaturasAsync()
        {
            // Iterates over a copy and awaits each dataset in turn, so thumbnails arrive one at a
            // time in list order.
            foreach (var ds in _rasters.ToList())
            {
                byte[] bytes = null;
                // 1) o thumbnail que o próprio servidor serve
                if (!string.IsNullOrEmpty(ds.ThumbnailUrl) && ds.ThumbnailUrl.IndexOf("missing_thumb", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // A failed download leaves bytes null, so the satellite fallback is tried.
                    try { bytes = await PluginApp.Catalogo.BaixarMiniaturaAsync(ds); } catch { }
                }
                Image img = null;
                if (bytes != null && bytes.Length > 0)
                {
                    try
                    {
                        // Ajustar draws into a new bitmap, so the stream and the decoded original
                        // can be disposed here.
                        using (var ms = new MemoryStream(bytes))
                        using (var original = Image.FromStream(ms)) img = Ajustar(original);
                    }
                    catch { img = null; }
                }
                // 2) recorte de satélite real da área, se o servidor não tem thumbnail
                if (img == null && ds.BboxGeografico != null)
                {
                    try
                    {
                        using (var recorte = await MiniaturaSatelite.GerarAsync(ds.BboxGeografico, 320, 240))
                            if (recorte != null) img = Ajustar(recorte);
                    }
                    catch { img = null; }
                }
                if (img != null)
                {
                    try
                    {
                        // If this key is already in the list, the existing image is kept and the
                        // new one is not added.
                        string k = "img_" + ds.Pk + "_" + ds.Alternate;
                        if (!_miniaturas.Images.ContainsKey(k)) _miniaturas.Images.Add(k, img);
                        // Matches items by reference to their dataset.
                        foreach (ListViewItem it in _grade.Items)
                            if (ReferenceEquals(it.Tag, ds)) it.ImageKey = k;
                    }
                    catch { }
                    bytes = null; img = null;
                }
            }
            _grade.Refresh();
        }

        /// <summary>
        /// Strips tags, decodes entities, removes the phrase "Resumo não fornecido" and collapses
        /// whitespace. Example: "&lt;p&gt;Orto  &amp;amp; MDT&lt;/p&gt;" becomes "Orto &amp; MDT";
        /// null or blank gives "".
        /// </summary>
        private static string TextoLimpo(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return "";
            string semTags = Regex.Replace(html, "<[^>]+>", " ");     // tira as tags HTML
            string texto = WebUtility.HtmlDecode(semTags).Replace("Resumo não fornecido", " ");
            return Regex.Replace(texto, @"\s+", " ").Trim();          // colapsa espaços
        }

        /// <summary>
        /// Null when nothing is selected or the Tag is not a DatasetGeoNode.
        /// </summary>
        private DatasetGeoNode Selecionado()
            => _grade.SelectedItems.Count > 0 ? _grade.SelectedItems[0].Tag as DatasetGeoNode : null;

        private void AtualizarDetalhe()
        {
            var ds = Selecionado();
            _ok.Enabled = ds != null;
            _detalhe.Text = ds == null ? "Selecione um raster."
                : (ds.Titulo ?? ds.Alternate) + "\n" + (ds.Alternate) + (string.IsNullOrEmpty(TextoLimpo(ds.Abstract)) ? "" : "   ·   " + TextoLimpo(ds.Abstract));
        }

        private void Confirmar()
        {
            var ds = Selecionado();
            // Guards against activation or the OK button with no selection.
            if (ds == null) return;
            RasterEscolhido = ds;
            DialogResult = DialogResult.OK;
            Close();
        }

        // Letterbox: ajusta a imagem inteira no quadro 4:3 sem cortar (evita miniatura "amassada")
        private static Image Ajustar(Image original)
        {
            const int W = 160, H = 120;
            var dst = new Bitmap(W, H);
            using (var g = Graphics.FromImage(dst))
            {
                g.Clear(Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Scales to fit whole, centered on white. Example: 400×100 gives esc = min(0.4,
                // 1.2) = 0.4, so a 160×40 image is drawn at y = 40. A 320×240 image fills the
                // frame exactly.
                double esc = Math.Min((double)W / original.Width, (double)H / original.Height);
                int w = (int)(original.Width * esc), h = (int)(original.Height * esc);
                g.DrawImage(original, (W - w) / 2, (H - h) / 2, w, h);
                g.DrawRectangle(Pens.Gainsboro, 0, 0, W - 1, H - 1);
            }
            return dst;
        }

        /// <summary>
        /// A gray frame with an orange circle and a blue triangle, shown until a real thumbnail
        /// replaces it.
        /// </summary>
        private static Image Placeholder()
        {
            var bmp = new Bitmap(160, 120);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(238, 241, 246));
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(Color.FromArgb(200, 210, 225))) g.FillRectangle(b, 34, 26, 92, 68);
                using (var b = new SolidBrush(Estilo.Laranja)) g.FillEllipse(b, 54, 44, 20, 20);
                using (var b = new SolidBrush(Estilo.Azul)) g.FillPolygon(b, new[] { new Point(34, 94), new Point(76, 54), new Point(126, 94) });
                g.DrawRectangle(Pens.Gainsboro, 0, 0, 159, 119);
            }
            return bmp;
        }
    }
}
