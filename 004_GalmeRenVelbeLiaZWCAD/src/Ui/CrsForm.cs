/*
 * Lets the user pick a coordinate reference system from a recents list or a searchable list of
 * results. The two lists share one selection: selecting in one clears the other, and Atual reads
 * the results list first and then the recents. Typing restarts a 220 ms timer. Both the timer tick
 * and a type change call Recarregar, which filters the catalog to at most 4000 entries, swaps
 * _resultado and resizes the virtual list. Confirmar stores the choice in Selecionado, registers
 * its code with CrsRecentes and closes with OK. The vertical layout is computed from the measured
 * height of a caption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Crs;

namespace GalmeRen.VelbeLia.ZWCAD.Ui;

/// <summary>
/// Escolha do sistema de coordenadas a partir do <b>catálogo EPSG completo</b>, com os últimos
/// usados, filtro por tipo e busca. A lista de resultados é *virtual*: o WinForms só desenha as
/// linhas visíveis, então mesmo milhares de itens saem instantâneos.
/// </summary>
public class CrsForm : FormularioMetalico
{
    /// <summary>
    /// Assigned only in Confirmar, so it holds a value only after the dialog returns OK.
    /// </summary>
    public Crs Selecionado { get; private set; }

    private readonly ListView _recentes = new();
    private readonly CampoTexto _busca = new(funda: false);
    private readonly ListView _lista = new();
    private readonly ComboBox _tipo = new();
    private readonly BotaoMetalico _ok = new();
    private readonly Label _contagem = new();
    private readonly System.Windows.Forms.Timer _debounce = new() { Interval = 220 };

    /// <summary>Resultado atual da busca — o manipulador da <see cref="_lista"/> virtual lê daqui.</summary>
    private List<Crs> _resultado = new();

    /// <summary>
    /// The default codigoAtual of 0 means no current code. CarregarRecentes inserts nothing for
    /// values of 0 or below.
    /// </summary>
    public CrsForm(int codigoAtual = 0) : base("Sistemas de coordenadas", "catálogo EPSG completo", 88)
    {
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;

        // The caption height is measured with the same font that Rotulo uses, so the positions
        // computed below match the captions as drawn.
        int altLabel;
        using (var fonte = new System.Drawing.Font("Segoe UI Semibold", 8.5f))
            altLabel = TextRenderer.MeasureText("ÚLTIMOS USADOS", fonte).Height;

        // Each position stacks on the previous one. For example, a header of 100 and a caption
        // height of 15 give pY 114, yRec 135, yRotTipo 257, yBusca 278, yDica 318 and yLista 345,
        // for a client height of 345 + 250 + 84 = 679.
        int pY = Cabecalho.Height + 14;                       // rótulo "ÚLTIMOS USADOS"
        int yRec = pY + altLabel + 6;
        int hRec = 104;
        int yRotTipo = yRec + hRec + 18;
        int yBusca = yRotTipo + altLabel + 6;
        int yDica = yBusca + 36 + 4;
        int yLista = yDica + altLabel + 12;

        ClientSize = new System.Drawing.Size(900, yLista + 250 + 84);
        // The minimum size equals the starting size, so the window can only grow. The anchored
        // lists and search box stretch as it grows.
        MinimumSize = ClientSize;

        // 856 pixels, which leaves a 22-pixel margin on each side.
        int LW = 900 - 2 * 22;

        Controls.Add(Rotulo("Últimos usados", 22, pY));
        Preparar(_recentes);
        _recentes.SetBounds(22, yRec, LW, hRec);
        _recentes.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        // Selecting a recent item clears the results selection, so Atual falls through to the
        // recents.
        _recentes.SelectedIndexChanged += (s, e) =>
        { if (_recentes.SelectedItems.Count > 0) _lista.SelectedIndices.Clear(); AtualizarBotao(); };
        _recentes.DoubleClick += (s, e) => Confirmar();
        Controls.Add(_recentes);

        // Filtros
        Controls.Add(Rotulo("Tipo", 22, yRotTipo));
        _tipo.DropDownStyle = ComboBoxStyle.DropDownList;
        _tipo.FlatStyle = FlatStyle.Flat;
        _tipo.Items.AddRange(new object?[] { "Todos", "Projetado", "Geografico" });
        _tipo.SelectedIndex = 1; // só projetados por padrão
        _tipo.SetBounds(22, yRotTipo + 5, 150, 26);
        _tipo.BackColor = System.Drawing.Color.White;
        // A type change reloads at once, without going through the debounce timer.
        _tipo.SelectedIndexChanged += (s, e) => Recarregar();
        Controls.Add(_tipo);

        Controls.Add(Rotulo("Buscar", 190, yRotTipo));
        _busca.SetBounds(190, yBusca, 900 - 190 - 22, 36);
        _busca.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        // Cada tecla reinicia o temporizador: a busca só roda quando a digitação pausa.
        _busca.Caixa.TextChanged += (s, e) => { _debounce.Stop(); _debounce.Start(); };
        Controls.Add(_busca);
        // Stopping the timer first makes it fire once per pause in typing rather than repeatedly.
        _debounce.Tick += (s, e) => { _debounce.Stop(); Recarregar(); };

        var dica = new Label
        {
            Text = "código EPSG, nome ou país/cidade",
            ForeColor = Estilo.TextoFraco, Font = new System.Drawing.Font("Segoe UI", 8.5f),
            BackColor = System.Drawing.Color.Transparent, AutoSize = true,
            Location = new System.Drawing.Point(190, yDica),
        };
        Controls.Add(dica);

        Preparar(_lista);
        _lista.VirtualMode = true;                           // desenha só as linhas visíveis
        // A new item is built from _resultado on every request. This relies on Recarregar keeping
        // VirtualListSize equal to _resultado.Count.
        _lista.RetrieveVirtualItem += (s, e) => e.Item = Item(_resultado[e.ItemIndex]);
        _lista.SetBounds(22, yLista, LW, 250);
        _lista.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
        _lista.SelectedIndexChanged += (s, e) =>
        { if (_lista.SelectedIndices.Count > 0) _recentes.SelectedItems.Clear(); AtualizarBotao(); };
        _lista.DoubleClick += (s, e) => Confirmar();
        Controls.Add(_lista);

        _contagem.SetBounds(22, ClientSize.Height - 52, 460, 22);
        _contagem.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        _contagem.ForeColor = Estilo.TextoFraco;
        _contagem.BackColor = System.Drawing.Color.Transparent;
        Controls.Add(_contagem);

        var cancelar = new BotaoMetalico { Text = "Cancelar", Size = new System.Drawing.Size(120, 44) };
        cancelar.UsarPrata();
        // x = 900 - 22 - 120 = 758, so the button's right edge lines up with the lists.
        cancelar.Location = new System.Drawing.Point(758, ClientSize.Height - 58);
        cancelar.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        cancelar.Click += (s, e) => { DialogResult = System.Windows.Forms.DialogResult.Cancel; Close(); };
        Controls.Add(cancelar);

        _ok.Text = "Selecionar";
        // Sits 10 pixels left of Cancel, at x 608.
        _ok.SetBounds(cancelar.Left - 10 - 140, cancelar.Top, 140, 44);
        _ok.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        _ok.Click += (s, e) => Confirmar();
        Controls.Add(_ok);

        CancelButton = cancelar;
        AcceptButton = _ok;

        CarregarRecentes(codigoAtual);
        Recarregar();
    }

    private static Label Rotulo(string texto, int x, int y) => new()
    {
        Text = texto.ToUpperInvariant(),
        Font = new System.Drawing.Font("Segoe UI Semibold", 8.5f),
        ForeColor = Estilo.TextoFraco,
        BackColor = System.Drawing.Color.Transparent,
        AutoSize = true, Location = new System.Drawing.Point(x, y),
    };

    private static void Preparar(ListView lv)
    {
        lv.View = View.Details;
        lv.FullRowSelect = true;
        lv.MultiSelect = false;
        lv.HideSelection = false;
        lv.GridLines = false;
        lv.BorderStyle = BorderStyle.None;
        lv.BackColor = System.Drawing.Color.FromArgb(250, 251, 253);
        lv.ForeColor = Estilo.Azul;
        lv.Font = new System.Drawing.Font("Segoe UI", 9.5f);
        lv.Columns.Add("Código", 82);
        lv.Columns.Add("Tipo", 92);
        lv.Columns.Add("Nome", 300);
        lv.Columns.Add("Área de uso", 370);
    }

    /// <summary>Carrega os últimos usados, com o CRS atual do desenho no topo.</summary>
    private void CarregarRecentes(int codigoAtual)
    {
        // The result is modified in place below by Insert and Add.
        var recentes = CrsRecentes.Ler();
        // o CRS que o desenho já usa entra no topo se ainda não estiver na lista
        if (codigoAtual > 0 && recentes.All(c => c.Codigo != codigoAtual))
        {
            // For example, with recents [4326] and a drawing code of 31983 found in the catalog,
            // the list becomes [31983, 4326]. A code the catalog does not find is skipped.
            var doDesenho = CrsCatalog.Buscar(codigoAtual);
            if (doDesenho != null) recentes.Insert(0, doDesenho);
        }
        // primeiro uso: sugestões padrão (EPSG 31982 e 4326)
        if (recentes.Count == 0)
        {
            // Each lookup can return null and is then left out, so the recents list may still end
            // up empty.
            var sirgas = CrsCatalog.Buscar(CrsCatalog.CodigoPadrao);
            if (sirgas != null) recentes.Add(sirgas);
            var wgs = CrsCatalog.Buscar(4326);
            if (wgs != null) recentes.Add(wgs);
        }
        foreach (var c in recentes) _recentes.Items.Add(Item(c));
        // Preselecting the first recent item enables the Selecionar button from the start.
        if (_recentes.Items.Count > 0) _recentes.Items[0].Selected = true;
    }

    private void Recarregar()
    {
        // Busca no catálogo completo, limitada a 4000 resultados.
        var itens = CrsCatalog.Filtrar(_busca.Caixa.Text, _tipo.SelectedItem as string, 4000).ToList();
        // The old selection is cleared first, and _resultado is replaced before VirtualListSize
        // changes, so the retrieval handler never indexes a stale list.
        _lista.SelectedIndices.Clear();
        _resultado = itens;
        _lista.VirtualListSize = itens.Count;
        // A single result is selected automatically so Enter confirms it directly.
        if (itens.Count == 1) _lista.SelectedIndices.Add(0);
        _lista.Invalidate();
        _contagem.Text = $"{itens.Count} sistema(s) · {CrsCatalog.Todos.Count} no catálogo EPSG";
        AtualizarBotao();
    }

    private static ListViewItem Item(Crs c)
    {
        var it = new ListViewItem(new[] { c.Codigo.ToString(), c.Tipo, c.Nome, c.Area });
        it.Tag = c;
        return it;
    }

    private Crs? Atual()
    {
        // The results list wins over the recents. The bound check keeps a stale selected index
        // from reading past _resultado.
        if (_lista.SelectedIndices.Count > 0 && _lista.SelectedIndices[0] < _resultado.Count)
            return _resultado[_lista.SelectedIndices[0]];
        if (_recentes.SelectedItems.Count > 0) return (Crs)_recentes.SelectedItems[0].Tag!;
        return null;
    }

    private void AtualizarBotao()
    {
        _ok.Enabled = Atual() != null;
    }

    private void Confirmar()
    {
        var c = Atual();
        // With nothing selected, for example after a double-click on empty space, the dialog stays
        // open.
        if (c == null) return;
        Selecionado = c;
        // The code is registered before closing, and 8 is passed along with it.
        CrsRecentes.Registrar(c.Codigo, 8);
        DialogResult = System.Windows.Forms.DialogResult.OK;
        Close();
    }
}
