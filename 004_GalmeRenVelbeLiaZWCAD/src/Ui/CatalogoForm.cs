/*
 * Modal picker that shows the municipality's vector datasets as a thumbnail grid and hands the
 * checked ones back through Selecionados. The constructor only builds the layout. On Shown,
 * CarregarAsync reuses or fetches the dataset list, Filtrar fills the grid with placeholder icons,
 * and CarregarMiniaturasAsync then fetches each thumbnail in turn, falling back to a satellite
 * image. As each thumbnail arrives it is swapped into the matching items. Typing in the search box
 * is debounced 200 ms before Filtrar rebuilds the items, and _indiceImagem lets rebuilt items keep
 * thumbnails that have already arrived. Checked items take priority over highlighted ones, and
 * Confirmar closes with OK only when at least one dataset is chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui;

/// <summary>
/// Catálogo das camadas do município, com a miniatura de cada uma na tela — como na plataforma online
/// (pastas de imagem + nome embaixo). Na primeira vez baixa as miniaturas e guarda na máquina; nas
/// seguintes abre na hora.
/// </summary>
public class CatalogoForm : FormularioMetalico
{
    private readonly ListView _grade = new();
    private readonly ImageList _miniaturas = new();
    private readonly CampoTexto _busca = new(false);
    private readonly Label _info = new();
    private readonly Label _detalhe = new();
    private readonly BotaoMetalico _adicionar = new();
    private readonly BarraProgresso _progresso = new();
    /// <summary>
    /// Restarted on every keystroke, so Tick fires only after 200 ms without typing.
    /// </summary>
    private readonly System.Windows.Forms.Timer _debounce = new() { Interval = 200 };
    private readonly CaixaMarcar _estilos = new();
    /// <summary>
    /// Holds only the vector datasets after loading. Until then it is empty and Filtrar shows
    /// nothing.
    /// </summary>
    private List<DatasetGeoNode> _todos = new();
    /// <summary>
    /// Maps a dataset's Alternate to its thumbnail index. Filtrar checks only whether the key is
    /// present, then uses the image key "img_" + Alternate.
    /// </summary>
    private readonly Dictionary<string, int> _indiceImagem = new();

    /// <summary>
    /// Filled by Confirmar and meant to be read after the dialog returns OK.
    /// </summary>
    public List<DatasetGeoNode> Selecionados { get; private set; } = new();
    /// <summary>
    /// Returns Wmts whatever was selected.
    /// </summary>
    public GalmeRen.VelbeLia.ZWCAD.Entidades.FonteMapa Fonte => GalmeRen.VelbeLia.ZWCAD.Entidades.FonteMapa.Wmts;
    /// <summary>
    /// Mirrors the checkbox, which starts checked.
    /// </summary>
    public bool TrazerEstilos => _estilos.Checked;

    public CatalogoForm() : base(
        "Camadas de mapa",
        PluginApp.MunicipioAtual + "  ·  " + PluginApp.UrlAtual, 88)
    {
        ClientSize = new System.Drawing.Size(940, 660);
        Font = new System.Drawing.Font("Segoe UI", 9f);

        // ---- busca
        var topo = new Panel { Dock = DockStyle.Top, Size = new System.Drawing.Size(ClientSize.Width, 60), BackColor = Estilo.Fundo };
        topo.Controls.Add(new Label
        {
            Text = "Buscar:",
            AutoSize = true,
            Location = new System.Drawing.Point(22, 20),
            ForeColor = Estilo.TextoFraco,
            BackColor = Estilo.Fundo,
            Font = new System.Drawing.Font("Segoe UI Semibold", 9.5f)
        });
        _busca.SetBounds(90, 12, 430, 36);
        _busca.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        _busca.Caixa.TextChanged += (_, _) => { _debounce.Stop(); _debounce.Start(); };
        topo.Controls.Add(_busca);

        // Stops the timer before filtering so one pause in typing runs Filtrar once.
        _debounce.Tick += (_, _) => { _debounce.Stop(); Filtrar(); };

        _info.SetBounds(680, 20, 240, 22);
        _info.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        _info.ForeColor = Estilo.TextoFraco;
        _info.BackColor = Estilo.Fundo;
        _info.Text = "carregando...";
        topo.Controls.Add(_info);

        Controls.Add(topo);

        // ---- rodapé: detalhe + progresso + ação
        var rodape = new Panel { Dock = DockStyle.Bottom, Size = new System.Drawing.Size(ClientSize.Width, 116), BackColor = Estilo.Fundo };
        _detalhe.SetBounds(22, 10, 560, 42);
        _detalhe.ForeColor = Estilo.TextoFraco;
        _detalhe.BackColor = Estilo.Fundo;
        rodape.Controls.Add(_detalhe);

        _progresso.SetBounds(22, 52, 560, 24);
        _progresso.Style = ProgressBarStyle.Marquee;
        _progresso.Visible = false;
        rodape.Controls.Add(_progresso);

        _estilos.Text = "Trazer rótulos e estilos do servidor";
        _estilos.Checked = true;
        _estilos.SetBounds(22, 70, 420, 30);
        rodape.Controls.Add(_estilos);

        var fechar = new BotaoMetalico { Text = "Fechar", Size = new System.Drawing.Size(110, 44) };
        fechar.UsarPrata();
        fechar.Location = new System.Drawing.Point(ClientSize.Width - 22 - 110, 60);
        fechar.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        fechar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        rodape.Controls.Add(fechar);
        CancelButton = fechar;

        _adicionar.Text = "Selecionar";
        // Sits 10 px left of Fechar at the same height. It stays disabled until AtualizarSelecao
        // finds a choice.
        _adicionar.SetBounds(fechar.Left - 10 - 150, fechar.Top, 150, 44);
        _adicionar.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        _adicionar.Enabled = false;
        _adicionar.Click += (_, _) => Confirmar();
        rodape.Controls.Add(_adicionar);

        Controls.Add(rodape);

        // ---- grade com miniaturas
        _miniaturas.ImageSize = new System.Drawing.Size(160, 120);
        _miniaturas.ColorDepth = ColorDepth.Depth32Bit;

        _grade.Dock = DockStyle.Fill;
        _grade.View = View.LargeIcon;
        _grade.LargeImageList = _miniaturas;
        _grade.MultiSelect = true;
        _grade.CheckBoxes = true;
        _grade.HideSelection = false;
        _grade.BorderStyle = BorderStyle.None;
        _grade.BackColor = System.Drawing.Color.FromArgb(248, 249, 251);
        _grade.SelectedIndexChanged += (_, _) => AtualizarSelecao();
        _grade.ItemChecked += (_, _) => AtualizarSelecao();
        // Double-click or Enter on an item confirms immediately, using the same rule as the
        // Selecionar button.
        _grade.ItemActivate += (_, _) => Confirmar();
        Controls.Add(_grade);

        // WinForms docks controls from the back of the z-order first. Sending the header, search
        // bar and footer back lets them claim their edges, and the Fill grid takes the remaining
        // space.
        _grade.BringToFront();
        rodape.SendToBack();
        topo.SendToBack();
        Cabecalho.SendToBack();

        // Loading waits for Shown so the window appears before the network call. CarregarAsync
        // catches its own exceptions, so none escape this async handler.
        Shown += async (_, _) => await CarregarAsync();
    }

    private async Task CarregarAsync()
    {
        try
        {
            // A lista já carregada fica em memória e é reaproveitada nas próximas aberturas.
            var datasets = PluginApp.Datasets;
            // A list already held by PluginApp is reused without any network call. Otherwise it is
            // fetched and stored through GuardarDatasets for later openings.
            if (datasets == null)
            {
                var cli = PluginApp.Catalogo
                    ?? throw new InvalidOperationException("Sem conexão com o GeoMunicípios. Use \"Conectar\" na faixa e abra de novo.");
                // Task.Run + limite de tempo: sem isto, a chamada pode ficar pendurada para sempre.
                var tarefa = Task.Run(() => cli.ListarDatasetsAsync());
                // WhenAny only races the fetch against a 60000 ms delay. On timeout the fetch is
                // not cancelled; its result is simply ignored.
                var completou = await Task.WhenAny(tarefa, Task.Delay(60000));
                if (completou != tarefa)
                    throw new TimeoutException("O servidor não devolveu a lista de camadas em 60 s. Feche e abra de novo em instantes.");
                datasets = await tarefa;
                PluginApp.GuardarDatasets(cli, datasets);
            }

            // Non-vector datasets are dropped here, so the grid, count and thumbnail loop cover
            // vector layers only.
            var vetores = datasets.Where(d => d.EhVetor).ToList();
            _todos = vetores;
            _info.Text = $"{vetores.Count} camadas vetoriais";

            // Placeholders are registered under fixed keys before Filtrar, so every item has an
            // image from the start.
            _miniaturas.Images.Add("vetor", Placeholder(true));
            _miniaturas.Images.Add("raster", Placeholder(false));

            Filtrar();
            await CarregarMiniaturasAsync();
        }
        catch (Exception e)
        {
            Diag.M("CatalogoForm.Carregar: " + e);
            _info.Text = "erro ao carregar";
            Mensagem.Mostrar(this, "Não consegui carregar a lista de camadas.\n\n" + e.Message,
                "Camadas de mapa", Mensagem.Tipo.Aviso, false);
        }
    }

    private async Task CarregarMiniaturasAsync()
    {
        _progresso.Visible = true;
        // Kept at least 1 so an empty list still gives a valid progress range.
        _progresso.Maximum = Math.Max(1, _todos.Count);
        _progresso.Value = 0;

        // Iterates a copy of the list.
        foreach (var ds in _todos.ToList())
        {
            byte[] bytes = null;
            // An empty URL, or one containing "missing_thumb", skips the download and goes
            // straight to the satellite fallback.
            if (!string.IsNullOrEmpty(ds.ThumbnailUrl) && ds.ThumbnailUrl.IndexOf("missing_thumb", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // Any download failure becomes null and falls through to the satellite fallback.
                try { bytes = await PluginApp.Catalogo.BaixarMiniaturaAsync(ds); } catch { bytes = null; }
            }

            System.Drawing.Image img = null;
            if (bytes != null && bytes.Length > 0)
            {
                try
                {
                    using var ms = new MemoryStream(bytes);
                    using var original = System.Drawing.Image.FromStream(ms);
                    // Ajustar draws into a new bitmap, so the decoded image and its stream can be
                    // disposed here.
                    img = Ajustar(original);
                }
                catch { img = null; }
            }

            // Sem miniatura no servidor? A própria plataforma usa o satélite da localidade nesse caso.
            if (img == null && ds.BboxGeografico != null)
            {
                try
                {
                    // Requested at 320×240 and shrunk by Ajustar to 160×120. The using disposes
                    // the source after copying.
                    using var sat = await MiniaturaSatelite.GerarAsync(ds.BboxGeografico, 320, 240);
                    if (sat != null) img = Ajustar(sat);
                }
                catch { img = null; }
            }

            if (img != null)
            {
                try
                {
                    // Records the index so later Filtrar rebuilds pick up the thumbnail, then
                    // scans the current items to swap the image into any that are already shown.
                    var chave = "img_" + ds.Alternate;
                    _miniaturas.Images.Add(chave, img);
                    _indiceImagem[ds.Alternate] = _miniaturas.Images.IndexOfKey(chave);

                    // atualiza o item se ele já estiver visível
                    foreach (ListViewItem it in _grade.Items)
                    {
                        if (((DatasetGeoNode)it.Tag).Alternate == ds.Alternate)
                            it.ImageKey = chave;
                    }
                }
                catch { /* sem imagem: fica o ícone genérico */ }
            }

            // Guard keeps Value from exceeding Maximum.
            if (_progresso.Value < _progresso.Maximum)
                _progresso.Value++;

            bytes = null;
            img = null;
        }

        _progresso.Visible = false;
        _grade.Refresh();
    }

    private void Filtrar()
    {
        // Lowercases the search text and splits it on spaces, and every word must appear somewhere
        // in the title, Alternate or abstract. For example, "lote urb" matches the title "Lotes
        // Urbanos". Empty text matches everything.
        var termo = _busca.Caixa.Text.Trim();
        var lista = _todos.Where(d =>
        {
            if (termo.Length == 0) return true;
            var alvo = (d.Titulo + " " + d.Alternate + " " + d.Abstract).ToLowerInvariant();
            return termo.ToLowerInvariant()
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .All(t => alvo.Contains(t));
        }).ToList();

        _grade.BeginUpdate();
        _grade.Items.Clear();
        foreach (var ds in lista)
        {
            var item = new ListViewItem(ds.Titulo ?? ds.Alternate) { Tag = ds };
            // Uses the downloaded thumbnail when one exists, otherwise the placeholder for the
            // dataset's type.
            item.ImageKey = _indiceImagem.ContainsKey(ds.Alternate) ? "img_" + ds.Alternate : (ds.EhVetor ? "vetor" : "raster");
            item.ToolTipText = ds.Alternate + "\n" + (ds.EhVetor ? "Vetor" : "Raster") + (string.IsNullOrEmpty(ds.Abstract) ? "" : "\n\n" + ds.Abstract);
            _grade.Items.Add(item);
        }
        _grade.EndUpdate();
        _grade.ShowItemToolTips = true;
        // Shows the total when nothing is filtered out, otherwise for example "12 de 340 camadas".
        _info.Text = lista.Count == _todos.Count ? $"{_todos.Count} camadas vetoriais" : $"{lista.Count} de {_todos.Count} camadas";

        // Clearing the items drops any checks and selection, so the button and detail text are
        // recalculated.
        AtualizarSelecao();
    }

    private List<DatasetGeoNode> Escolhidas()
    {
        // Prioriza o que foi marcado; se nada marcado, usa o item destacado (clique simples).
        var marcados = _grade.CheckedItems.Cast<ListViewItem>().Select(i => (DatasetGeoNode)i.Tag).ToList();
        // Checked items win. The highlighted selection is used only when nothing is checked.
        if (marcados.Count > 0) return marcados;
        return _grade.SelectedItems.Cast<ListViewItem>().Select(i => (DatasetGeoNode)i.Tag).ToList();
    }

    private void AtualizarSelecao()
    {
        var escolhidas = Escolhidas();
        // The button is enabled exactly when Confirmar would have something to return.
        _adicionar.Enabled = escolhidas.Count > 0;

        if (escolhidas.Count == 0)
        {
            _detalhe.Text = "Marque as camadas que deseja trazer (pode marcar várias). Elas entram como entidades editáveis, com atributos.";
            return;
        }

        if (escolhidas.Count == 1)
        {
            var ds = escolhidas[0];
            _detalhe.Text = ds.Titulo + "\n" + ds.Alternate + "  ·  " + (ds.EhVetor ? "Vetor (WFS)" : "Raster (WMS)");
            return;
        }

        _detalhe.Text = escolhidas.Count + " camadas selecionadas  ·  "
                      + escolhidas.Count(d => d.EhVetor) + " vetor(es), "
                      + escolhidas.Count(d => !d.EhVetor) + " raster(es)";
    }

    private void Confirmar()
    {
        // Does nothing when nothing is chosen, which can happen through ItemActivate.
        Selecionados = Escolhidas();
        if (Selecionados.Count == 0) return;
        DialogResult = DialogResult.OK;
        Close();
    }

    private static readonly System.Drawing.Color Laranja = Estilo.Laranja;
    private static readonly System.Drawing.Color Azul = Estilo.Azul;

    /// <summary>Deixa a miniatura dentro do quadro, com fundo claro, sem esticar.</summary>
    private static System.Drawing.Image Ajustar(System.Drawing.Image original)
    {
        // Fits the image inside the 160×120 frame with a single scale factor. For example, 320×240
        // scales by 0.5 to fill the frame, while 400×100 scales by min(0.4, 1.2) = 0.4 to 160×40,
        // centred at y 40. Smaller images are enlarged, so 80×60 doubles.
        var bmp = new System.Drawing.Bitmap(160, 120);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.Clear(System.Drawing.Color.White);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            var escala = Math.Min(160.0 / original.Width, 120.0 / original.Height);
            var w = (int)(original.Width * escala);
            var h = (int)(original.Height * escala);
            g.DrawImage(original, (160 - w) / 2, (120 - h) / 2, w, h);

            // 159×119 keeps the outline inside the bitmap, because DrawRectangle also paints the
            // right and bottom edges.
            g.DrawRectangle(System.Drawing.Pens.Gainsboro, 0, 0, 159, 119);
        }
        return bmp;
    }

    /// <summary>Um símbolo simples enquanto a miniatura não vem — não fica um quadro em branco.</summary>
    private static System.Drawing.Image Placeholder(bool vetor)
    {
        // For vector datasets, draws a blue quadrilateral with orange squares on its four corners.
        // Otherwise, draws a pale rectangle with an orange sun and a blue triangle. CarregarAsync
        // stores the results under the keys "vetor" and "raster".
        var bmp = new System.Drawing.Bitmap(160, 120);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.Clear(System.Drawing.Color.FromArgb(238, 241, 246));
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        if (vetor)
        {
            using var lapis = new System.Drawing.Pen(Azul, 3f);
            g.DrawPolygon(lapis, new[]
            {
                new System.Drawing.Point(40, 34),
                new System.Drawing.Point(112, 26),
                new System.Drawing.Point(126, 78),
                new System.Drawing.Point(58, 94)
            });
            using var brasa = new System.Drawing.SolidBrush(Laranja);
            foreach (var p in new[] { new System.Drawing.Point(40, 34), new System.Drawing.Point(112, 26), new System.Drawing.Point(126, 78), new System.Drawing.Point(58, 94) })
                g.FillRectangle(brasa, p.X - 4, p.Y - 4, 8, 8);
        }
        else
        {
            using var papel = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(200, 210, 225));
            g.FillRectangle(papel, 34, 26, 92, 68);
            using var sol = new System.Drawing.SolidBrush(Laranja);
            g.FillEllipse(sol, 54, 44, 20, 20);
            using var tempo = new System.Drawing.SolidBrush(Azul);
            g.FillPolygon(tempo, new[]
            {
                new System.Drawing.Point(34, 94),
                new System.Drawing.Point(76, 54),
                new System.Drawing.Point(126, 94)
            });
        }

        // Same frame border as Ajustar, so placeholders and thumbnails line up.
        g.DrawRectangle(System.Drawing.Pens.Gainsboro, 0, 0, 159, 119);
        return bmp;
    }
}
