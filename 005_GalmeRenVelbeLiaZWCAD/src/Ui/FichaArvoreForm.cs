/*
 * Edits a stored tree record given as a JSON object. It fills the fields from the record, suggests
 * an origin by matching the scientific name against the flora list, and lists past edits. On save
 * it sends only the fields that differ from the record through FichaAsync, keeps the reply in
 * Resultado and closes with OK. The flag _confirmada is shared by Sugerir, Confirmar and Salvar:
 * the origin boxes follow the suggestion until the user clicks one, and saving needs that
 * confirmation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>Editar a ficha de uma árvore do banco: nome, origem e porte
    /// (a árvore já plantada guarda o tamanho dela). Mostra o histórico de mudanças.</summary>
    public class FichaArvoreForm : FormularioMetalico
    {
        private readonly ArvoreFotoClient _cli;
        /// <summary>
        /// Original record, kept unchanged so Salvar can compare each field against it.
        /// </summary>
        private readonly JObject _p;
        private readonly List<EspecieFlora> _flora;

        /// <summary>
        /// Turns history keys into readable labels; keys missing here are shown by their raw name.
        /// </summary>
        private static readonly Dictionary<string, string> Rotulo = new Dictionary<string, string>
        {
            {"nome_comum", "nome comum"}, {"nome_cientifico", "nome científico"}, {"familia", "família"},
            {"origem_planta", "origem"}, {"altura_usada", "altura (m)"}, {"copa_usada", "largura da copa (m)"}
        };

        /// <summary>
        /// Server reply from a successful save; stays null when the dialog is cancelled or the save
        /// fails.
        /// </summary>
        public JObject Resultado { get; private set; }

        public FichaArvoreForm(ArvoreFotoClient cli, JObject pedido, List<EspecieFlora> flora)
            : base("Editar ficha", (string)pedido["nome_comum"] + " · " + (string)pedido["nome_cientifico"], 84)
        {
            _cli = cli;
            _p = pedido;
            // A null flora list becomes empty, so every lookup misses and the hint asks the user
            // to choose.
            _flora = flora ?? new List<EspecieFlora>();
            ClientSize = new Size(640, 560);

            // y is a running layout cursor that Linha advances by 50 px per field.
            int y = Cabecalho.Height + 16;
            Linha("Nome comum *", _nc, ref y);
            Linha("Nome científico *", _ns, ref y);
            Rot("Origem *", 16, y + 4);
            _orgN.SetBounds(200, y, 110, 28);
            _orgE.SetBounds(320, y, 120, 28);
            Controls.Add(_orgN);
            Controls.Add(_orgE);
            _sug.SetBounds(200, y + 30, 420, 36);
            Controls.Add(_sug);
            // The extra 72 px cover both the origin boxes and the hint label placed 30 px below
            // them.
            y += 72;
            Linha("Altura (m)", _alt, ref y);
            Linha("Largura da copa (m)", _cop, ref y);
            Rot("Mudar o nome ou o porte gera o modelo 3D de novo (o recorte é o mesmo). As árvores já plantadas mantêm o tamanho delas.", 16, y, true).MaximumSize = new Size(600, 0);
            y += 40;

            _salvar.SetBounds(16, y, 140, 42);
            _fechar.SetBounds(164, y, 120, 42);
            _fechar.UsarPrata();
            Controls.Add(_salvar);
            Controls.Add(_fechar);
            _st.SetBounds(296, y + 4, 330, 40);
            Controls.Add(_st);
            y += 54;

            // History entries are shown in reverse of their stored order, each turned into one
            // line by Historico.
            var mudou = ((_p["edicoes"] as JArray) ?? new JArray()).Reverse()
                .Select(Historico).Where(t => t.Length > 0).ToList();
            if (mudou.Count > 0)
            {
                Rot("Mudanças", 16, y);
                y += 24;
                var lb = new ListBox { Font = new Font("Segoe UI", 9f), BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false, HorizontalScrollbar = true };
                lb.Items.AddRange(mudou.ToArray());
                // The history list is at least 60 px tall, even if that runs past the bottom of
                // the client area.
                lb.SetBounds(16, y, 608, Math.Max(60, ClientSize.Height - y - 16));
                Controls.Add(lb);
            }

            _nc.Caixa.Text = (string)_p["nome_comum"];
            _ns.Caixa.Text = (string)_p["nome_cientifico"];
            _alt.Caixa.Text = Num((double?)_p["altura_usada"]);
            _cop.Caixa.Text = Num((double?)_p["copa_usada"]);
            var orgAtual = (string)_p["origem_planta"];
            // A stored origin of "nativa" or "exotica" counts as already confirmed, so Sugerir
            // will not overwrite it. Any other value leaves the boxes to the suggestion.
            if (orgAtual == "nativa" || orgAtual == "exotica")
            {
                _orgN.Checked = orgAtual == "nativa";
                _orgE.Checked = orgAtual == "exotica";
                _confirmada = true;
            }
            var nomes = new AutoCompleteStringCollection();
            nomes.AddRange(_flora.Select(f => f.Cientifico).ToArray());
            _ns.Caixa.AutoCompleteCustomSource = nomes;
            _ns.Caixa.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            _ns.Caixa.AutoCompleteSource = AutoCompleteSource.CustomSource;
            // The suggestion refreshes when focus leaves the scientific name box, not on each
            // keystroke.
            _ns.Caixa.Leave += (s, e) => Sugerir();
            _orgN.Click += (s, e) => Confirmar(_orgN);
            _orgE.Click += (s, e) => Confirmar(_orgE);
            _salvar.Click += async (s, e) => await Salvar();
            _fechar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            // Runs after the loaded values are in place, so the hint and any unconfirmed boxes
            // match the stored name.
            Sugerir();
        }

        private readonly CampoTexto _nc = new CampoTexto(false), _ns = new CampoTexto(false), _alt = new CampoTexto(false), _cop = new CampoTexto(false);
        private readonly CaixaMarcar _orgN = new CaixaMarcar { Text = "Nativa" };
        private readonly CaixaMarcar _orgE = new CaixaMarcar { Text = "Exótica" };
        private readonly Label _sug = new Label { ForeColor = Estilo.TextoFraco, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9f), AutoSize = false };
        private readonly Label _st = new Label { ForeColor = Estilo.Texto, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9.5f), AutoSize = false };
        private readonly BotaoMetalico _salvar = new BotaoMetalico { Text = "Salvar" };
        private readonly BotaoMetalico _fechar = new BotaoMetalico { Text = "Fechar" };

        /// <summary>Só vale a origem, sozinha, depois de a pessoa confirmar a Nativa ou a Exótica.</summary>
        private bool _confirmada;

        private Label Rot(string t, int x, int y, bool fraco = false)
        {
            var l = new Label { Text = t, ForeColor = fraco ? Estilo.TextoFraco : Estilo.Texto, BackColor = Color.Transparent, AutoSize = true, Font = new Font("Segoe UI", fraco ? 9f : 10f), Location = new Point(x, y) };
            Controls.Add(l);
            return l;
        }
        /// <summary>
        /// The label is offset 12 px so it sits level with the middle of the 42 px field.
        /// </summary>
        private void Linha(string rotulo, CampoTexto c, ref int y)
        {
            Rot(rotulo, 16, y + 12);
            c.SetBounds(200, y, 420, 42);
            Controls.Add(c);
            y += 50;
        }

        /// <summary>
        /// Null gives an empty box; 3.456 shows as "3.46" in the current culture.
        /// </summary>
        private static string Num(double? x) => x == null ? "" : x.Value.ToString("0.##", CultureInfo.CurrentCulture);
        /// <summary>
        /// A comma is turned into a dot before an invariant parse, so "3,5" and "3.5" both give
        /// 3.5. Blank, unparsable, zero or negative input gives null, and Salvar then leaves that
        /// size out.
        /// </summary>
        private static double? Ler(CampoTexto c)
        {
            var z = (c.Caixa.Text ?? "").Trim().Replace(',', '.');
            return double.TryParse(z, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && x > 0 ? x : (double?)null;
        }
        /// <summary>
        /// Null when neither box is checked. Confirmar and Sugerir keep at most one of them
        /// checked.
        /// </summary>
        private string Org() => _orgN.Checked ? "nativa" : _orgE.Checked ? "exotica" : null;
        private void Confirmar(CaixaMarcar qual)
        {
            // Makes the two boxes act as a pair: clicking one clears the other, even if the
            // clicked one had just been unchecked.
            _orgN.Checked = qual == _orgN;
            _orgE.Checked = qual == _orgE;
            _confirmada = true;
            Sugerir();
        }
        private void Sugerir()
        {
            // Matches the trimmed scientific name exactly, ignoring case. Origem "N" maps to
            // nativa and any other non-empty code maps to exotica.
            var f = _flora.FirstOrDefault(x => string.Equals(x.Cientifico, _ns.Caixa.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            var s = f == null || string.IsNullOrEmpty(f.Origem) ? null : f.Origem == "N" ? "nativa" : "exotica";
            // Before confirmation, the boxes mirror the suggestion, and both are cleared when no
            // match is found.
            if (!_confirmada) { _orgN.Checked = s == "nativa"; _orgE.Checked = s == "exotica"; }
            var t = s == null ? "Nome fora da lista do Flora e Funga: escolha você." :
                "Sugerido pelo Flora e Funga: " + (s == "nativa" ? "nativa" + (f.NativaRs ? " (nativa do RS)" : "") : "exótica (cultivada ou naturalizada)") + ".";
            if (_confirmada && Org() != null) t += " Escolhida: " + (Org() == "nativa" ? "Nativa" : "Exótica") + ".";
            else if (Org() != null) t += " Confirme clicando na opção.";
            _sug.Text = t;
        }

        private static string Valor(string k, JToken v)
        {
            // A missing token, a JSON null or an empty string all show as "(vazio)". For origin
            // keys, any other value than "nativa" shows as Exótica.
            if (v == null || v.Type == JTokenType.Null || (string)v == "") return "(vazio)";
            if (k == "origem_planta" || k == "origem_sugerida") return (string)v == "nativa" ? "Nativa" : "Exótica";
            if (v.Type == JTokenType.Float || v.Type == JTokenType.Integer) return ((double)v).ToString("0.##", CultureInfo.CurrentCulture);
            return (string)v;
        }
        private static string Historico(JToken h)
        {
            // quando is read as seconds since the Unix epoch, possibly fractional, and multiplied
            // into milliseconds (1.5 gives 1500). A missing value gives the epoch itself.
            var quando = DateTimeOffset.FromUnixTimeMilliseconds((long)(((double?)h["quando"] ?? 0) * 1000)).ToLocalTime()
                .ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
            // Each property of mudou holds an [old, new] pair, shown as "label old → new". Changes
            // to origem_sugerida are not listed.
            var mudou = (h["mudou"] as JObject)?.Properties().Where(x => x.Name != "origem_sugerida").Select(x =>
                (Rotulo.TryGetValue(x.Name, out var r) ? r : x.Name) + " " + Valor(x.Name, x.Value[0]) + " → " + Valor(x.Name, x.Value[1]));
            return quando + ", " + (string)h["quem"] + ": " + string.Join("; ", mudou ?? Enumerable.Empty<string>());
        }

        private async Task Salvar()
        {
            var nome = _nc.Caixa.Text.Trim();
            var ns = _ns.Caixa.Text.Trim();
            // Checks run in order: a common name of at least two characters, a scientific name of
            // at least two words, then a chosen and confirmed origin.
            if (nome.Length < 2) { _st.Text = "Escreva o nome comum."; return; }
            if (ns.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length < 2) { _st.Text = "Escreva o nome científico (gênero e espécie)."; return; }
            // Re-running the suggestion first makes the boxes and the hint match the name typed
            // now before the origin is checked.
            Sugerir();
            if (Org() == null) { _st.Text = "Escolha a origem: Nativa ou Exótica."; return; }
            if (!_confirmada) { _st.Text = "Confirme a origem clicando numa das opções."; return; }
            // The request holds only the differences from the record; if there are none, no call
            // is made.
            var pedido = new JObject();
            if (nome != (string)_p["nome_comum"]) pedido["nome_comum"] = nome;
            if (ns != (string)_p["nome_cientifico"])
            {
                pedido["nome_cientifico"] = ns;
                // The family comes from the flora match for the new name, or is an empty string
                // when the name is not in the list.
                pedido["familia"] = _flora.FirstOrDefault(x => string.Equals(x.Cientifico, ns, StringComparison.OrdinalIgnoreCase))?.Familia ?? "";
            }
            if (Org() != (string)_p["origem_planta"]) pedido["origem_planta"] = Org();
            var alt = Ler(_alt); var cop = Ler(_cop);
            // Sizes are sent as invariant-culture strings under altura and copa. A missing stored
            // value compares as 0, and a change of 0.001 or less is ignored: stored 4 with
            // "4,0004" typed sends nothing.
            if (alt != null && Math.Abs(alt.Value - ((double?)_p["altura_usada"] ?? 0)) > 0.001) pedido["altura"] = alt.Value.ToString(CultureInfo.InvariantCulture);
            if (cop != null && Math.Abs(cop.Value - ((double?)_p["copa_usada"] ?? 0)) > 0.001) pedido["copa"] = cop.Value.ToString(CultureInfo.InvariantCulture);
            if (!pedido.HasValues) { _st.Text = "Nada mudou."; return; }
            // The button stays disabled while the request runs. On an exception it is enabled
            // again and the message is shown in the status label.
            _salvar.Enabled = false;
            _st.Text = "Salvando…";
            try
            {
                Resultado = await _cli.FichaAsync((string)_p["id"], pedido);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { _st.Text = ex.Message; _salvar.Enabled = true; }
        }
    }
}
