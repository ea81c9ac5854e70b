/*
 * Edits the record of one planted-tree request held in a JObject. It fills the fields from that
 * object and checks the input, then sends only the fields that differ to the server through
 * FichaAsync and keeps the reply in Resultado. The origin (native or exotic) is tied to a species
 * list: Sugerir looks the scientific name up in it, pre-ticks the suggested origin and explains
 * it. The _confirmada flag records whether a stored value or the user has settled that origin. A
 * read-only list below shows past edits, newest first, built by Historico and Valor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;

namespace GalmeRen.VelbeLia.ZWCAD.Ui;

/// <summary>
/// Editar a ficha de uma árvore: nome, origem e tamanho.
/// </summary>
public class FichaArvoreForm : FormularioMetalico
{
    /// <summary>
    /// Left null unless the save succeeds; then it holds whatever FichaAsync returned.
    /// </summary>
    public JObject Resultado { get; private set; }  // os campos que mudaram

    readonly ArvoreFotoClient _cli;
    readonly JObject _p;
    readonly List<EspecieFlora> _flora;

    readonly CampoTexto _nc = new(), _ns = new(), _alt = new(), _cop = new();
    readonly CaixaMarcar _orgN = new() { Text = "Nativa" };
    readonly CaixaMarcar _orgE = new() { Text = "Exótica" };
    readonly Label _sug = new()
        { ForeColor = Estilo.TextoFraco, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9F), AutoSize = false };
    readonly Label _st = new()
    { ForeColor = Estilo.Texto, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9.5F), AutoSize = false };
    readonly BotaoMetalico _salvar = new() { Text = "Salvar" };
    readonly BotaoMetalico _fechar = new() { Text = "Fechar" };
    /// <summary>
    /// True once the origin was already stored as nativa or exotica, or once the user clicked one
    /// of the boxes. While it is false, Sugerir may overwrite the boxes and Salvar refuses to save.
    /// </summary>
    bool _confirmada;

    public FichaArvoreForm(ArvoreFotoClient cli, JObject pedido, List<EspecieFlora> flora)
        : base("Editar ficha", (string)pedido["nome_comum"] + " · " + (string)pedido["nome_cientifico"], 84)
    {
        _cli = cli;
        _p = pedido;
        // A null list is treated as empty, so lookup, autocomplete and suggestion still work and
        // every name counts as unknown.
        _flora = flora ?? new List<EspecieFlora>();
        ClientSize = new Size(640, 560);

        var y = Cabecalho.Height + 16;
        Linha("Nome comum *", _nc, ref y);
        Linha("Nome científico *", _ns, ref y);
        Rot("Origem *", 16, y + 4);
        _orgN.SetBounds(200, y, 110, 28);
        _orgE.SetBounds(320, y, 120, 28);
        Controls.Add(_orgN);
        Controls.Add(_orgE);
        _sug.SetBounds(200, y + 30, 420, 36);
        Controls.Add(_sug);
        // Skips the origin row plus the two-line suggestion label placed 30 pixels under it.
        y += 72;
        Linha("Altura (m)", _alt, ref y);
        Linha("Largura da copa (m)", _cop, ref y);
        var aviso = Rot(
            "Mudar o nome ou o porte gera o modelo 3D de novo (o recorte é o mesmo). " +
            "As árvores já plantadas mantêm o tamanho delas.", 16, y, true);
        aviso.MaximumSize = new Size(600, 0);
        y += 40;
        _salvar.SetBounds(16, y, 140, 42);
        _fechar.SetBounds(164, y, 120, 42);
        _fechar.UsarPrata();
        Controls.Add(_salvar);
        Controls.Add(_fechar);
        _st.SetBounds(296, y + 4, 330, 40);
        Controls.Add(_st);
        y += 54;

        // Quem mudou e o quê, da edição mais recente à mais antiga.
        var edicoes = (pedido["edicoes"] as JArray) ?? new JArray();
        var linhas = edicoes.Reverse().Select(Historico).Where(t => t.Length > 0).ToList();
        if (linhas.Count > 0)
        {
            Rot("Mudanças", 16, y);
            y += 24;
            var lb = new ListBox
            {
                Font = new Font("Segoe UI", 9F),
                BorderStyle = BorderStyle.FixedSingle,
                IntegralHeight = false,
                HorizontalScrollbar = true
            };
            lb.Items.AddRange(linhas.ToArray());
            // Fills the remaining height down to 16 pixels above the bottom, but never shorter
            // than 60 pixels, even if that runs past the form.
            lb.SetBounds(16, y, 608, Math.Max(60, ClientSize.Height - y - 16));
            Controls.Add(lb);
        }

        _nc.Caixa.Text = (string)_p["nome_comum"];
        _ns.Caixa.Text = (string)_p["nome_cientifico"];
        _alt.Caixa.Text = Num((double?)_p["altura_usada"]);
        _cop.Caixa.Text = Num((double?)_p["copa_usada"]);

        // Origem atual (a que o usuário já escolheu ou que o Flora sugeriu).
        var atual = (string)_p["origem_planta"];
        // Only these two values count as a settled choice; any other value or a missing one leaves
        // both boxes to the suggestion.
        if (atual == "nativa" || atual == "exotica")
        {
            _orgN.Checked = atual == "nativa";
            _orgE.Checked = atual == "exotica";
            _confirmada = true;
        }
        var auto = new AutoCompleteStringCollection();
        auto.AddRange(_flora.Select(f => f.Cientifico).ToArray());
        _ns.Caixa.AutoCompleteCustomSource = auto;
        _ns.Caixa.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _ns.Caixa.AutoCompleteSource = AutoCompleteSource.CustomSource;
        // The suggestion is refreshed when the scientific-name box loses focus, not on each
        // keystroke.
        _ns.Caixa.Leave += (s, e) => Sugerir();
        _orgN.Click += (s, e) => Confirmar(_orgN);
        _orgE.Click += (s, e) => Confirmar(_orgE);

        _salvar.Click += async (s, e) => await Salvar();
        _fechar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
        // Runs once at the end so the label, and the boxes for an unsettled origin, match the
        // loaded name.
        Sugerir();
    }

    Label Rot(string t, int x, int y, bool fraco = false)
    {
        var l = new Label
        {
            Text = t,
            ForeColor = fraco ? Estilo.TextoFraco : Estilo.Texto,
            BackColor = Color.Transparent,
            AutoSize = true,
            Font = new Font("Segoe UI", fraco ? 9F : 10F),
            Location = new Point(x, y)
        };
        Controls.Add(l);
        return l;
    }

    void Linha(string rotulo, CampoTexto c, ref int y)
    {
        Rot(rotulo, 16, y + 12);
        c.SetBounds(200, y, 420, 42);
        Controls.Add(c);
        y += 50;
    }

    static string Num(double? x) =>
        x is null ? "" : x.Value.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// Accepts a comma or a dot as decimal separator by turning commas into dots and parsing
    /// invariantly: "2,5" gives 2.5. Empty text, unparsable text such as "1.200,5" (which becomes
    /// "1.200.5"), zero and negatives all give null, which Salvar treats as no change.
    /// </summary>
    static double? Ler(CampoTexto c) =>
        double.TryParse((c.Caixa.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) && v > 0 ? v : null;

    /// <summary>
    /// Nativa wins if both boxes are ticked; null when neither is.
    /// </summary>
    string Org() => _orgN.Checked ? "nativa" : _orgE.Checked ? "exotica" : null;

    /// <summary>
    /// Makes the two boxes act as a radio pair: whatever the click did to the box itself, the
    /// clicked box ends up ticked and the other unticked.
    /// </summary>
    void Confirmar(CaixaMarcar qual)
    {
        _orgN.Checked = ReferenceEquals(qual, _orgN);
        _orgE.Checked = ReferenceEquals(qual, _orgE);
        _confirmada = true;
        Sugerir();
    }

    void Sugerir()
    {
        var flora = _flora.FirstOrDefault(x =>
            string.Equals(x.Cientifico, _ns.Caixa.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        // An origin code of "N" means native and any other non-empty code is taken as exotic. A
        // name not in the list, or one with no code, gives no suggestion.
        var sugerida = flora?.Origem is string s && !string.IsNullOrEmpty(s)
            ? (s == "N" ? "nativa" : "exotica") : null;
        // Only an unsettled origin follows the suggestion; with no suggestion both boxes are
        // cleared.
        if (!_confirmada)
        {
            _orgN.Checked = sugerida == "nativa";
            _orgE.Checked = sugerida == "exotica";
        }
        var txt = sugerida is null
            ? "Nome fora da lista do Flora e Funga: escolha você."
            : "Sugerido pelo Flora e Funga: "
              + (sugerida == "nativa" ? "nativa" + (flora.NativaRs ? " (nativa do RS)" : "")
                                      : "exótica (cultivada ou naturalizada)") + ".";
        // After the explanation, the label either states the settled choice or asks the user to
        // click to confirm a pre-ticked box.
        if (_confirmada && Org() != null) txt += " Escolhida: " + (Org() == "nativa" ? "Nativa" : "Exótica") + ".";
        else if (Org() != null) txt += " Confirme clicando na opção.";
        _sug.Text = txt;
    }

    static readonly Dictionary<string, string> Rotulo = new()
    {
        ["nome_comum"] = "nome comum",
        ["nome_cientifico"] = "nome científico",
        ["familia"] = "família",
        ["origem_planta"] = "origem",
        ["altura_usada"] = "altura (m)",
        ["copa_usada"] = "largura da copa (m)"
    };

    static string Valor(string k, JToken v)
    {
        // Null tokens and empty strings both print as "(vazio)".
        if (v is null || v.Type == JTokenType.Null || (string)v == "") return "(vazio)";
        // Prints Nativa only for "nativa"; any other origin value prints as Exótica.
        if (k is "origem_planta" or "origem_sugerida") return (string)v == "nativa" ? "Nativa" : "Exótica";
        // Numbers use up to two decimals in the user's culture, so 3.456 prints as 3.46, or 3,46
        // under a comma culture.
        return v.Type is JTokenType.Float or JTokenType.Integer
            ? ((double)v).ToString("0.##", CultureInfo.CurrentCulture)
            : (string)v;
    }

    /// <summary>Uma linha do histórico, em português: quando, quem e o que mudou.</summary>
    static string Historico(JToken h)
    {
        // Reads quando as Unix seconds, drops the fraction, then scales to milliseconds: 90.7
        // becomes 90 and then 90000 ms. A missing value gives the Unix epoch.
        var quando = DateTimeOffset.FromUnixTimeMilliseconds(
            (long)((double?)h["quando"] ?? 0) * 1000).ToLocalTime()
            .ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
        // Each entry in mudou is read as an [old, new] pair. The field name is shown through
        // Rotulo when known and as it stands otherwise. A missing mudou leaves nothing after the
        // colon.
        var mudou = (h["mudou"] as JObject)?.Properties()
            .Where(x => x.Name != "origem_sugerida")   // sugestão não é mudança do usuário
            .Select(x => (Rotulo.TryGetValue(x.Name, out var r) ? r : x.Name) + " "
                + Valor(x.Name, x.Value[0]) + " → " + Valor(x.Name, x.Value[1]))
            ?? Enumerable.Empty<string>();
        return quando + ", " + (string)h["quem"] + ": " + string.Join("; ", mudou);
    }

    async System.Threading.Tasks.Task Salvar()
    {
        // Checks run in order and stop at the first failure, putting the reason on the status
        // label. They require a common name of at least two characters, a scientific name of at
        // least two space-separated words, a ticked origin, and a confirmed origin.
        var nome = _nc.Caixa.Text.Trim();
        var cienti = _ns.Caixa.Text.Trim();
        if (nome.Length < 2) { _st.Text = "Escreva o nome comum."; return; }
        if (cienti.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length < 2)
        {
            _st.Text = "Escreva o nome científico (gênero e espécie)."; return;
        }
        // Refreshes the suggestion first, so a name typed without leaving the box still updates
        // unsettled boxes before the origin is checked.
        Sugerir();
        if (Org() == null) { _st.Text = "Escolha a origem: Nativa ou Exótica."; return; }
        if (!_confirmada)
        {
            _st.Text = "Confirme a origem clicando numa das opções."; return;
        }

        var cambios = new JObject();
        // Compares against the loaded values and adds only changed fields, so an untouched form
        // ends with "Nada mudou." and makes no server call.
        if (nome != (string)_p["nome_comum"]) cambios["nome_comum"] = nome;
        if (cienti != (string)_p["nome_cientifico"])
        {
            cambios["nome_cientifico"] = cienti;
            // Família também vem do Flora quando o nome muda.
            cambios["familia"] = _flora.FirstOrDefault(x =>
                string.Equals(x.Cientifico, cienti, StringComparison.OrdinalIgnoreCase))?.Familia ?? "";
        }
        if (Org() != (string)_p["origem_planta"]) cambios["origem_planta"] = Org();
        var a = Ler(_alt);
        var c = Ler(_cop);
        // Sizes are sent as invariant-culture text under altura and copa, not under the *_usada
        // keys they were read from. A difference within 0.001 m counts as unchanged, a stored null
        // compares as 0, and a blank or invalid field is never sent.
        if (a is double x2 && Math.Abs(x2 - ((double?)_p["altura_usada"] ?? 0)) > 0.001)
            cambios["altura"] = x2.ToString(CultureInfo.InvariantCulture);
        if (c is double y2 && Math.Abs(y2 - ((double?)_p["copa_usada"] ?? 0)) > 0.001)
            cambios["copa"] = y2.ToString(CultureInfo.InvariantCulture);
        if (!cambios.HasValues)
        {
            _st.Text = "Nada mudou."; return;
        }

        // Disabling the button blocks a second save while the request is pending; it is re-enabled
        // only on failure, because success closes the form.
        _salvar.Enabled = false;
        _st.Text = "Salvando…";
        try
        {
            Resultado = await _cli.FichaAsync((string)_p["id"], cambios);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // On any exception the message stays on the status label and the form stays open for
            // another try.
            _st.Text = ex.Message;
            _salvar.Enabled = true;
        }
    }
}
