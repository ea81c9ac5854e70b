/*
 * Shows the server's vector layers as a grid of checkable thumbnails and returns the ones the user
 * picks. When the form is shown, the layer list is taken from the PluginApp cache or fetched with
 * a 60-second limit, and only vector datasets are kept in _todos. The grid is then filled with
 * placeholder images, and each thumbnail is downloaded in turn, falling back to a satellite image
 * of the layer's extent. The search box re-filters after a 200 ms pause, and rebuilding the grid
 * reuses thumbnails already recorded in _indiceImagem. Checked items take priority over
 * highlighted ones, and confirming copies them into Selecionados and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Api;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Catálogo de camadas do servidor, em miniaturas (estilo QGIS).
    /// Uma caixa com as camadas vetoriais, checkbox em cada miniatura
    /// pra escolher varias, e uma barra mostrando o quanto ja baixou
    /// das miniaturas — a lista vem rapido mas as figurinhas vem
    /// chegando uma a uma, com o usuario sabendo que esta indo.
    /// </summary>
    public class CatalogoForm : FormularioMetalico
    {
        readonly ListView _grade = new ListView();
        readonly ImageList _miniaturas = new ImageList();
        readonly CampoTexto _busca = new CampoTexto(false);
        readonly Label _info = new Label();
        readonly Label _detalhe = new Label();
        readonly BotaoMetalico _adicionar = new BotaoMetalico();
        readonly BarraProgresso _progresso = new BarraProgresso();
        readonly System.Windows.Forms.Timer _debounce = new System.Windows.Forms.Timer { Interval = 200 };
        readonly CaixaMarcar _estilos = new CaixaMarcar();
        List<DatasetGeoNode> _todos = new List<DatasetGeoNode>();
        /// <summary>
        /// Keys are dataset Alternate names that already have a downloaded thumbnail in
        /// _miniaturas. Filtrar checks this so that rebuilt items get "img_" + Alternate instead of
        /// a placeholder.
        /// </summary>
        readonly Dictionary<string, int> _indiceImagem = new Dictionary<string, int>();

        public List<DatasetGeoNode> Selecionados { get; private set; } = new List<DatasetGeoNode>();
        /// <summary>
        /// Fixed value, independent of anything chosen in the form.
        /// </summary>
        public Entidades.FonteMapa Fonte => Entidades.FonteMapa.Wmts;
        /// <summary>
        /// Read by the caller after the dialog closes and reflects the checkbox at that moment,
        /// which starts checked.
        /// </summary>
        public bool TrazerEstilos => _estilos.Checked;

        public CatalogoForm() : base("Camadas de mapa",
            PluginApp.MunicipioAtual + "  ·  " + PluginApp.UrlAtual, 88)
        {
            ClientSize = new Size(940, 660);
            Font = new Font("Segoe UI", 9f);

            // ---- busca ----
            var topo = new Panel { Dock = DockStyle.Top, Size = new Size(ClientSize.Width, 60), BackColor = Estilo.Fundo };
            topo.Controls.Add(new Label
            {
                Text = "Buscar:", AutoSize = true,
                Location = new Point(22, 20), ForeColor = Estilo.TextoFraco, BackColor = Estilo.Fundo,
                Font = new Font("Segoe UI Semibold", 9.5f)
            });
            _busca.SetBounds(90, 12, 430, 36);
            _busca.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Each keystroke restarts the 200 ms timer, so typing "rio" quickly triggers one
            // Filtrar instead of three.
            _busca.Caixa.TextChanged += (s, e) => { _debounce.Stop(); _debounce.Start(); };
            topo.Controls.Add(_busca);
            // Stopping inside Tick makes the timer fire once per pause, not repeatedly every 200
            // ms.
            _debounce.Tick += (s, e) => { _debounce.Stop(); Filtrar(); };

            _info.SetBounds(680, 20, 240, 22);
            _info.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _info.ForeColor = Estilo.TextoFraco; _info.BackColor = Estilo.Fundo;
            _info.Text = "carregando...";
            topo.Controls.Add(_info);
            Controls.Add(topo);

            // ---- rodape: fixo dos dois lados, so o meio e espremido ----
            var rodape = new Panel { Dock = DockStyle.Bottom, Size = new Size(ClientSize.Width, 116), BackColor = Estilo.Fundo };
            _detalhe.SetBounds(22, 10, 560, 42);
            _detalhe.ForeColor = Estilo.TextoFraco; _detalhe.BackColor = Estilo.Fundo;
            rodape.Controls.Add(_detalhe);
            _progresso.SetBounds(22, 52, 560, 24);
            _progresso.Style = ProgressBarStyle.Continuous;
            _progresso.Visible = false;
            rodape.Controls.Add(_progresso);

            // estilos do servidor: liga/desliga
            _estilos.Text = "Trazer rótulos e estilos do servidor";
            _estilos.Checked = true;
            _estilos.SetBounds(22, 70, 420, 30);
            rodape.Controls.Add(_estilos);

            var fechar = new BotaoMetalico { Text = "Fechar", Size = new Size(110, 44) };
            fechar.UsarPrata();
            fechar.Location = new Point(ClientSize.Width - 22 - 110, 60);
            fechar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            fechar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            rodape.Controls.Add(fechar);
            // Lets Esc close the form with Cancel, the same as clicking Fechar.
            CancelButton = fechar;

            _adicionar.Text = "Selecionar";
            // Placed 10 px to the left of Fechar and at the same height, with the same right and
            // bottom anchoring, so both buttons move together when the form is resized.
            _adicionar.SetBounds(fechar.Left - 10 - 150, fechar.Top, 150, 44);
            _adicionar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _adicionar.Enabled = false;
            _adicionar.Click += (s, e) => Confirmar();
            rodape.Controls.Add(_adicionar);

            Controls.Add(rodape);

            // ---- grade de miniaturas ----
            _miniaturas.ImageSize = new Size(160, 120);
            _miniaturas.ColorDepth = ColorDepth.Depth32Bit;

            _grade.Dock = DockStyle.Fill;
            _grade.View = View.LargeIcon;
            _grade.LargeImageList = _miniaturas;
            _grade.MultiSelect = true;
            _grade.CheckBoxes = true;                         // as "tiles" (checkbox em cada camada)
            _grade.HideSelection = false;
            _grade.BorderStyle = BorderStyle.None;
            _grade.BackColor = Color.FromArgb(248, 249, 251);
            _grade.SelectedIndexChanged += (s, e) => AtualizarSelecao();
            _grade.ItemChecked += (s, e) => AtualizarSelecao();
            _grade.ItemActivate += (s, e) => Confirmar();      // duplo clique = confirmar
            Controls.Add(_grade);

            // Docking is laid out from the back of the z-order forward. The Fill grid must be
            // frontmost so the header, top and bottom panels claim their edges first and the grid
            // gets only the space that remains.
            _grade.BringToFront();
            rodape.SendToBack();
            topo.SendToBack();
            Cabecalho.SendToBack();

            // Loading starts once the form is visible, so the "carregando..." text is on screen
            // while the list is fetched.
            Shown += async (s, e) => await CarregarAsync();
        }

        async Task CarregarAsync()
        {
            try
            {
                // A non-null cached list skips the network call entirely. Only the first opening
                // pays for the fetch.
                var lista = PluginApp.Datasets;
                if (lista == null)
                {
                    var catalogo = PluginApp.Catalogo
                        ?? throw new InvalidOperationException("Sem conexão com o GeoMunicípios. Use \"Conectar\" na faixa e abra de novo.");
                    // The list call runs on the thread pool. After each await, execution resumes
                    // on the UI thread, so the labels and grid below can be updated directly.
                    var tarefa = Task.Run(() => catalogo.ListarDatasetsAsync());
                    // If the 60 s delay finishes first, this throws and the catch below reports
                    // it. The fetch task itself is not stopped and is no longer awaited here.
                    if (await Task.WhenAny(tarefa, Task.Delay(60000)) != tarefa)
                        throw new TimeoutException("O servidor não devolveu a lista de camadas em 60 s. Feche e abra de novo em instantes.");
                    lista = await tarefa;
                    // Stores the fetched list so later openings of the form take the cached branch
                    // above.
                    PluginApp.GuardarDatasets(catalogo, lista);
                }
                // so vetor
                _todos = lista.Where(d => d.EhVetor).ToList();
                _info.Text = _todos.Count + " camadas vetoriais";

                // as duas imagens padrao, usadas enquanto a miniatura nao chega
                _miniaturas.Images.Add("vetor", Placeholder(true));
                _miniaturas.Images.Add("raster", Placeholder(false));
                Filtrar();

                await CarregarMiniaturasAsync();
            }
            catch (Exception ex)
            {
                // Any failure, including the timeout or a missing connection, is logged and shown
                // to the user. The form stays open with "erro ao carregar" in the info label.
                Entidades.Diag.M("CatalogoForm.Carregar: " + ex);
                _info.Text = "erro ao carregar";
                Mensagem.Mostrar(this, "Não consegui carregar a lista de camadas.\n\n" + ex.Message,
                    "Camadas de mapa", Mensagem.Tipo.Aviso, false);
            }
        }

        /// <summary>Baixa as miniaturas uma a uma, com a barra avancando.</summary>
        async Task CarregarMiniaturasAsync()
        {
            _progresso.Visible = true;
            // With an empty list, Maximum stays at 1 instead of 0, and the loop below adds
            // nothing.
            _progresso.Maximum = Math.Max(1, _todos.Count);
            _progresso.Value = 0;

            // baixa sequencial
            foreach (var ds in _todos.ToList())
            {
                byte[] bytes = null;
                // An empty URL, or one containing "missing_thumb" in any letter case, skips the
                // download, and the dataset goes straight to the satellite fallback.
                if (!string.IsNullOrEmpty(ds.ThumbnailUrl) &&
                    ds.ThumbnailUrl.IndexOf("missing_thumb", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // A failed download leaves bytes null, which routes this dataset to the
                    // satellite attempt instead of ending the loop.
                    try { bytes = await PluginApp.Catalogo!.BaixarMiniaturaAsync(ds); } catch { }
                }
                Image imagem = null;
                if (bytes != null && bytes.Length > 0)
                {
                    try
                    {
                        // Ajustar redraws the decoded image into a new bitmap, so the stream and
                        // the decoded image can both be disposed here.
                        using (var ms = new System.IO.MemoryStream(bytes))
                        using (var img = Image.FromStream(ms))
                            imagem = Ajustar(img);
                    }
                    catch { imagem = null; }
                }
                // sem miniatura propria (ou ela eh o placeholder de 'sem thumbnail')
                // -> tenta o satelite da extensao.
                if (imagem == null && ds.BboxGeografico != null)
                {
                    try
                    {
                        // Requests a 320x240 image and reduces it through Ajustar to the grid's
                        // 160x120 size.
                        using (var sat = await Entidades.MiniaturaSatelite.GerarAsync(ds.BboxGeografico, 320, 240))
                            if (sat != null) imagem = Ajustar(sat);
                    }
                    catch { imagem = null; }
                }
                if (imagem != null)
                {
                    try
                    {
                        var chave = "img_" + ds.Alternate;
                        _miniaturas.Images.Add(chave, imagem);
                        _indiceImagem[ds.Alternate] = _miniaturas.Images.IndexOfKey(chave);
                        // Only items currently shown get the new key. Items hidden by the search
                        // pick it up from _indiceImagem the next time Filtrar runs.
                        foreach (ListViewItem item in _grade.Items)
                            if (((DatasetGeoNode)item.Tag!).Alternate == ds.Alternate)
                                item.ImageKey = chave;
                    }
                    catch { }
                }
                // The bar moves one step per dataset, whether or not an image was found, and the
                // guard keeps Value within Maximum.
                if (_progresso.Value < _progresso.Maximum) _progresso.Value++;
                bytes = null;
                imagem = null;
            }
            _progresso.Visible = false;
            _grade.Refresh();
        }

        void Filtrar()
        {
            var termo = _busca.Caixa.Text.Trim();
            // Every space-separated word must appear in the lowercased title, Alternate and
            // abstract. For example, "Rio Norte" matches only datasets whose text contains both
            // "rio" and "norte". An empty search matches everything.
            var filtrados = _todos.Where(d =>
            {
                if (termo.Length == 0) return true;
                var alvo = (d.Titulo + " " + d.Alternate + " " + d.Abstract).ToLowerInvariant();
                return termo.ToLowerInvariant()
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .All(t => alvo.Contains(t));
            }).ToList();

            _grade.BeginUpdate();
            // Clearing the items also discards every check and selection, so the user's choices do
            // not survive a new search.
            _grade.Items.Clear();
            foreach (var ds in filtrados)
            {
                // A dataset without a title is shown under its Alternate name. Tag holds the
                // dataset so Escolhidas can read it back from the item.
                var item = new ListViewItem(ds.Titulo ?? ds.Alternate) { Tag = ds };
                item.ImageKey = _indiceImagem.ContainsKey(ds.Alternate) ? "img_" + ds.Alternate : (ds.EhVetor ? "vetor" : "raster");
                item.ToolTipText = ds.Alternate + "\n" + (ds.EhVetor ? "Vetor" : "Raster") +
                                   (string.IsNullOrEmpty(ds.Abstract) ? "" : "\n\n" + ds.Abstract);
                _grade.Items.Add(item);
            }
            _grade.EndUpdate();
            _grade.ShowItemToolTips = true;
            // Shows "12 de 40 camadas" when 12 of 40 datasets match, and the full count when
            // nothing is filtered out.
            _info.Text = filtrados.Count == _todos.Count
                ? _todos.Count + " camadas vetoriais"
                : filtrados.Count + " de " + _todos.Count + " camadas";
            // Recomputes the button state and the detail text, because the items were just
            // replaced.
            AtualizarSelecao();
        }

        /// <summary>Os marcados com checkbox; se nenhum, o que esta destacado. Assim as duas formas de escolher funcionam.</summary>
        List<DatasetGeoNode> Escolhidas()
        {
            // Checks win over highlighting. With two items checked and a third highlighted, only
            // the two checked items are returned.
            var marcados = _grade.CheckedItems.Cast<ListViewItem>().Select(i => (DatasetGeoNode)i.Tag!).ToList();
            if (marcados.Count > 0) return marcados;
            return _grade.SelectedItems.Cast<ListViewItem>().Select(i => (DatasetGeoNode)i.Tag!).ToList();
        }

        void AtualizarSelecao()
        {
            var escolhidas = Escolhidas();
            // The Selecionar button is enabled only when at least one layer is checked or
            // highlighted.
            _adicionar.Enabled = escolhidas.Count > 0;
            if (escolhidas.Count == 0)
                _detalhe.Text = "Marque as camadas que deseja trazer (pode marcar várias). Elas entram como entidades editáveis, com atributos.";
            else if (escolhidas.Count == 1)
            {
                var ds = escolhidas[0];
                _detalhe.Text = ds.Titulo + "\n" + ds.Alternate + "  ·  " + (ds.EhVetor ? "Vetor (WFS)" : "Raster (WMS)");
            }
            else
                _detalhe.Text = escolhidas.Count + " camadas selecionadas  ·  " +
                    escolhidas.Count(d => d.EhVetor) + " vetor(es), " + escolhidas.Count(d => !d.EhVetor) + " raster(es)";
        }

        void Confirmar()
        {
            Selecionados = Escolhidas();
            // With nothing chosen, the dialog stays open and DialogResult is left unchanged.
            if (Selecionados.Count == 0) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        static Image Ajustar(Image original)
        {
            var area = new Bitmap(160, 120);
            using (var g = Graphics.FromImage(area))
            {
                g.Clear(Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // The image is scaled to fit 160x120 without distortion. For a 400x100 source the
                // scale is min(0.4, 1.2) = 0.4, giving 160x40 drawn at y = 40, with white bands
                // above and below.
                double escala = Math.Min(160.0 / original.Width, 120.0 / original.Height);
                int w = (int)(original.Width * escala), h = (int)(original.Height * escala);
                g.DrawImage(original, (160 - w) / 2, (120 - h) / 2, w, h);
                // moldura fina pra miniatura nao "sumir" sobre o branco da lista
                g.DrawRectangle(Pens.Gainsboro, 0, 0, 159, 119);
            }
            return area;
        }

        static Image Placeholder(bool vetor)
        {
            var area = new Bitmap(160, 120);
            using (var g = Graphics.FromImage(area))
            {
                g.Clear(Color.FromArgb(238, 241, 246));
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Vector: an outlined quadrilateral with small squares at its four corners.
                // Raster: a filled band with a circle and a triangle in front of it.
                if (vetor)
                {
                    using (var azul = new Pen(Azul, 3))
                        g.DrawPolygon(azul, new[] { new Point(40, 34), new Point(112, 26), new Point(126, 78), new Point(58, 94) });
                    using (var vertice = new SolidBrush(Laranja))
                        foreach (var p in new[] { new Point(40, 34), new Point(112, 26), new Point(126, 78), new Point(58, 94) })
                            g.FillRectangle(vertice, p.X - 4, p.Y - 4, 8, 8);
                }
                else
                {
                    using (var banda = new SolidBrush(Color.FromArgb(200, 210, 225)))
                        g.FillRectangle(banda, 34, 26, 92, 68);
                    using (var sol = new SolidBrush(Laranja))
                        g.FillEllipse(sol, 54, 44, 20, 20);
                    using (var montanha = new SolidBrush(Azul))
                        g.FillPolygon(montanha, new[] { new Point(34, 94), new Point(76, 54), new Point(126, 94) });
                }
                g.DrawRectangle(Pens.Gainsboro, 0, 0, 159, 119);
            }
            return area;
        }

        /// <summary>
        /// Copied from Estilo once, when the class is first used, and shared by both placeholder
        /// drawings.
        /// </summary>
        static readonly Color Laranja = Estilo.Laranja;
        static readonly Color Azul = Estilo.Azul;
    }
}
