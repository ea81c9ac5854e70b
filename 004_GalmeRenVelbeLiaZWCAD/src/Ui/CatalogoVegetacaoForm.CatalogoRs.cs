/*
 * Drives the RS vegetation catalogue tab. MontarRs places the controls on _pRs and wires their
 * events, nearly all of which end in PintarRs, which reads the controls into _rsF, asks
 * _rs.Filtrar for the matching entries with each one's percentage for _rsMu, and rebuilds _lvRs.
 * AbrirRs loads the PC copy and paints, and AtualizarRsSeVelho refreshes it from the portal when
 * it is stale. Selecting a row fills the default sizes and the warnings panel and loads the 3D
 * preview, downloading the model into a _previas cache when it is not already on disk. The shared
 * _rsMontando flag makes PintarRs return at once while controls are being set from code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Vegetacao;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>Catálogo de Vegetação do RS: filtra as espécies, põe em ordem de adaptação ao município
    /// escolhido, mostra a prévia 3D e a ficha, e insere os modelos 3D no desenho.</summary>
    public partial class CatalogoVegetacaoForm : FormularioMetalico
    {
        /// <summary>True quando o usuário pediu para identificar o município pelo desenho ("Pelo desenho…").</summary>
        public bool PedePonto { get; private set; }

        /// <summary>Slug do município escolhido (ou identificado pelo desenho) quando a janela fecha.</summary>
        public string MunicipioEscolhido => _rsMu?.Slug;

        // === montagem ===

        private void MontarRs()
        {
            Panel p = _pRs;
            int largura = W(p), altura = H(p);
            // While _rsMontando is true, the SelectedIndexChanged and Click handlers wired below
            // call PintarRs, which returns immediately. The flag is cleared at the end of the
            // method.
            _rsMontando = true;

            // 1ª linha: busca e a escolha das listas.
            Rot(p, "Buscar", 8, 14, false, AnchorStyles.Top | AnchorStyles.Left);
            Ponha(p, _rsBusca, 74, 4, 230, 42, AnchorStyles.Top | AnchorStyles.Left);
            // Every keystroke in the search box repaints, so the list narrows as the user types.
            _rsBusca.Caixa.TextChanged += (s, e) => PintarRs();

            Bot(p, _rsInd, 314, 4, 240, false, AnchorStyles.Top | AnchorStyles.Left);
            Bot(p, _rsTodas, 562, 4, 90, true, AnchorStyles.Top | AnchorStyles.Left);
            // Indicadas only takes effect when a municipality is set, because PintarRs uses
            // Indicadas && _rsMu != null.
            _rsInd.Click += (s, e) => { _rsF.Indicadas = true; PintarRs(); };
            _rsTodas.Click += (s, e) => { _rsF.Indicadas = false; PintarRs(); };

            Rot(p, "Município", 662, 14, false, AnchorStyles.Top | AnchorStyles.Left);
            Ponha(p, _rsMun, 742, 11, 160, 28, AnchorStyles.Top | AnchorStyles.Left);
            // BeginInvoke defers the change until the combo finishes committing. A null
            // SelectedItem reaches MudarMunicipio, which reports the municipality as not found.
            _rsMun.SelectionChangeCommitted += (s, e) => BeginInvoke(() => MudarMunicipio(_rsMun.SelectedItem as MunicipioRs));
            _rsMun.KeyDown += RsMunTecla;
            _rsMun.Leave += RsMunMudou;

            var desenho = Bot(p, new BotaoMetalico { Text = "Pelo desenho…" }, 910, 4, 150, true, AnchorStyles.Top | AnchorStyles.Left);
            // The Retry result together with PedePonto lets the caller tell this close apart from
            // OK or Cancel.
            desenho.Click += (s, e) => { PedePonto = true; DialogResult = DialogResult.Retry; Close(); };

            // 2ª linha: os filtros, um atrás do outro.
            int fx = 8;
            (ComboBox cb, int w)[] filtros = { (_rsTipo, 150), (_rsPorte, 190), (_rsMes, 170), (_rsCor, 170), (_rsFol, 180) };
            // Each combo is placed after the previous one with an 8-pixel gap: x = 8, 166, 364,
            // 542, 720. The "Limpar filtros" button then lands at 908.
            foreach (var (cb, w) in filtros) { Ponha(p, cb, fx, 56, w, 28, AnchorStyles.Top | AnchorStyles.Left); cb.SelectedIndexChanged += (s, e) => PintarRs(); fx += w + 8; }
            var limpar = Bot(p, new BotaoMetalico { Text = "Limpar filtros" }, fx, 50, 150, true, AnchorStyles.Top | AnchorStyles.Left);
            limpar.Click += (s, e) => LimparFiltrosRs();

            // 3ª linha: as caixas de marcar.
            fx = 8;
            foreach (var c in new[] { _rsFrut, _rsFauna, _rsGeada, _rsAmeaca })
            {
                // The width is estimated from the label length at 9 px per character plus 34 for
                // the box, so a 10-character label gets 124 px.
                int w = c.Text.Length * 9 + 34;
                Ponha(p, c, fx, 94, w, 28, AnchorStyles.Top | AnchorStyles.Left);
                c.Click += (s, e) => PintarRs(); fx += w + 8;
            }
            // The 44 px added to fx reserve room for the "Uso:" label before the use checkboxes.
            Rot(p, "Uso:", fx + 6, 98, true, AnchorStyles.Top | AnchorStyles.Left); fx += 44;
            foreach (var u in _rsUsos)
            {
                int w = u.cb.Text.Length * 9 + 34;
                Ponha(p, u.cb, fx, 94, w, 28, AnchorStyles.Top | AnchorStyles.Left);
                u.cb.Click += (s, e) => PintarRs(); fx += w + 8;
            }

            // The list fills the area below RsTopoLista. It leaves 300 px on the right for the
            // warnings panel and 210 px at the bottom for the insertion controls, and its four
            // anchors make it grow with the window.
            Ponha(p, _lvRs, 8, RsTopoLista, largura - 300, altura - RsTopoLista - 210, AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom);
            Ponha(p, _rsAvisos, largura - 284, 356, 276, altura - RsTopoLista - 228 - 210, AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom);
            _rsAvisos.ForeColor = Estilo.Texto;
            // The insertion block sits in rows at y, y + 50 and y + 96 from the bottom, anchored
            // to Bottom so it follows resizing.
            int y = altura - 200;
            Rot(p, "Altura (m)", 8, y + 12, false, AnchorStyles.Bottom | AnchorStyles.Left);
            Ponha(p, _rsAlt, 100, y, 100, 42, AnchorStyles.Bottom | AnchorStyles.Left);
            Rot(p, "Largura da copa (m)", 214, y + 12, false, AnchorStyles.Bottom | AnchorStyles.Left);
            Ponha(p, _rsLarg, 370, y, 100, 42, AnchorStyles.Bottom | AnchorStyles.Left);
            Rot(p, "em branco: o porte adulto médio da ficha", 482, y + 14, true, AnchorStyles.Bottom | AnchorStyles.Left);
            Rot(p, "Qualidade", 744, y + 12, false, AnchorStyles.Bottom | AnchorStyles.Left);
            Ponha(p, _rsQual, 830, y + 8, 150, 28, AnchorStyles.Bottom | AnchorStyles.Left);
            _rsQual.SelectedIndexChanged += (s, e) => TrocouQualidade(_rsQual);
            y += 50;
            Rot(p, "Como inserir", 8, y + 6, false, AnchorStyles.Bottom | AnchorStyles.Left);
            Ponha(p, _rsModo, 120, y + 2, 360, 28, AnchorStyles.Bottom | AnchorStyles.Left);
            Rot(p, "Espaçamento (m)", 496, y + 6, false, AnchorStyles.Bottom | AnchorStyles.Left);
            // The spacing starts at 5 m.
            Ponha(p, _rsEsp, 630, y - 6, 90, 42, AnchorStyles.Bottom | AnchorStyles.Left); _rsEsp.Caixa.Text = "5";
            Ponha(p, _rsGiro, 740, y + 4, 200, 28, AnchorStyles.Bottom | AnchorStyles.Left);
            y += 46;
            var inserir = Bot(p, new BotaoMetalico { Text = "Inserir no desenho" }, 8, y, 200, false, AnchorStyles.Bottom | AnchorStyles.Left);
            var ficha = Bot(p, new BotaoMetalico { Text = "Ficha" }, 216, y, 120, false, AnchorStyles.Bottom | AnchorStyles.Left);
            var atualizar = Bot(p, new BotaoMetalico { Text = "Atualizar" }, 344, y, 140, true, AnchorStyles.Bottom | AnchorStyles.Left);
            var abrirPasta = Bot(p, new BotaoMetalico { Text = "Abrir a pasta" }, 492, y, 150, true, AnchorStyles.Bottom | AnchorStyles.Left);
            Ponha(p, _stRs, 8, altura - 56, largura - 16, 52, AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);

            inserir.Click += async (s, e) => await InserirRs();
            // Both the button and a double click open the sheet through BeginInvoke. This defers
            // the modal dialog until the current event handler returns.
            ficha.Click += (s, e) => BeginInvoke(AbrirFichaSelecionadaRs);
            _lvRs.DoubleClick += (s, e) => BeginInvoke(AbrirFichaSelecionadaRs); // duplo clique, como num catálogo
            atualizar.Click += async (s, e) => await AtualizarRs(true);
            // The directory is created first so that Explorer can open it before anything has been
            // downloaded. Any failure here is swallowed.
            abrirPasta.Click += (s, e) => { try { string d = CatalogoRs.DirDe(_pasta); Directory.CreateDirectory(d); System.Diagnostics.Process.Start("explorer.exe", d); } catch { } };
            // This handler is async void, so exceptions are caught and logged to Diag instead of
            // escaping to the UI thread.
            _lvRs.SelectedIndexChanged += async (s, e) => { try { await SelecionouRs(); } catch (Exception ex) { Diag.M("Catálogo do RS, prévia: " + ex.Message); } };
            _rsMontando = false;
        }

        // === dados ===

        /// <summary>A cópia do PC aparece na hora; sem ela, avisa que o catálogo está sendo baixado do portal.</summary>
        private void AbrirRs()
        {
            // An unreadable copy leaves _rs null. The tab still opens with an empty list, and the
            // cause goes to Diag.
            try { _rs = CatalogoRs.Ler(_pasta); } catch (Exception e) { _rs = null; Diag.M("Catálogo do RS: cópia do PC ilegível: " + e.Message); }
            PreencherMunicipios();
            // MunicipioInicial is used only when no municipality has been chosen yet and the
            // catalogue is loaded.
            if (_rs != null && _rsMu == null && !string.IsNullOrEmpty(MunicipioInicial)) _rsMu = _rs.MunicipioDe(MunicipioInicial);
            PintarRs();
            // This status is set after PintarRs, which only writes _stRs when _rs is present, so
            // the message is not overwritten.
            if (_rs == null) _stRs.Text = "O Catálogo do RS ainda não está no PC: baixando do portal conectado…";
        }

        /// <summary>Os municípios do RS, por nome.</summary>
        private void PreencherMunicipios()
        {
            _rsMun.BeginUpdate(); _rsMun.Items.Clear();
            // Names are sorted with the current culture so accented names order as the user's
            // locale expects.
            if (_rs != null) foreach (MunicipioRs m in _rs.Municipios.Values.OrderBy(m => m.Nome, StringComparer.CurrentCulture)) _rsMun.Items.Add(m);
            _rsMun.EndUpdate();
            // After a refill, _rsMu is looked up again by slug in the new catalogue. The combo
            // then selects the instance that is actually in Items.
            if (_rsMu != null && _rs != null) { _rsMu = _rs.MunicipioDe(_rsMu.Slug); _rsMun.SelectedItem = _rsMu; }
        }

        private void MudarMunicipio(MunicipioRs m)
        {
            // A null value arrives when the typed text matches no list entry.
            if (m == null) { _stRs.Text = "Município não encontrado: escolha na lista (os 497 do RS)."; return; }
            // Choosing a municipality switches back to the "indicated" list for it.
            _rsMu = m; MunicipioOrigem = "escolhido na lista"; _rsF.Indicadas = true; PintarRs();
        }

        /// <summary>Atualiza o Catálogo do RS quando a cópia do PC tem mais de um dia ou veio de outro portal;
        /// havendo cópia, atualiza calado.</summary>
        private async Task AtualizarRsSeVelho()
        {
            // Returns without refreshing only when a copy exists, it has a download time, that
            // time is under 24 hours old, and it came from the same portal (case-insensitive). A
            // copy from 23 hours ago is kept; one from 25 hours ago is refreshed.
            if (_rs != null && _rs.Baixado.HasValue && (DateTime.Now - _rs.Baixado.Value).TotalHours < 24 && string.Equals(_rs.Portal, _portal, StringComparison.OrdinalIgnoreCase)) return;
            await AtualizarRs(_rs == null || AbaInicial == 4, _rs != null);
        }

        /// <summary>
        /// Provisional species never map to a sheet. Otherwise the slug in FichaRs is tried first,
        /// then the scientific name.
        /// </summary>
        private FichaRs FichaRsDe(EspecieServidor e) => _rs != null && e != null && !e.Provisorio ? _rs.FichaPorSlug(e.FichaRs) ?? _rs.FichaDe(e.NomeCientifico) : null;

        /// <summary>
        /// Null when nothing is selected or the row's Tag is not a FichaRs.
        /// </summary>
        private FichaRs SelRs() => Sel(_lvRs) as FichaRs;

        // === filtros e lista ===

        private void LerFiltrosRs()
        {
            _rsF.Busca = _rsBusca.Caixa.Text ?? "";
            // Index 0 in these combos means "any", so index - 1 selects the entry in the matching
            // catalogue table. The combo items must therefore keep the table's order; index 3, for
            // example, picks the third key.
            _rsF.Tipo = _rsTipo.SelectedIndex > 0 ? CatalogoRs.Tipos.Keys.ElementAt(_rsTipo.SelectedIndex - 1) : "";
            _rsF.Porte = _rsPorte.SelectedIndex > 0 ? CatalogoRs.Portes[_rsPorte.SelectedIndex - 1].Item1 : "";
            // The month keeps the index itself, with 0 meaning any month. A SelectedIndex of -1 is
            // clamped to 0.
            _rsF.Mes = Math.Max(0, _rsMes.SelectedIndex);
            _rsF.Cor = _rsCor.SelectedIndex > 0 ? CatalogoRs.Cores[_rsCor.SelectedIndex - 1] : "";
            _rsF.Folhagem = _rsFol.SelectedIndex > 0 ? CatalogoRs.Folhagens.Keys.ElementAt(_rsFol.SelectedIndex - 1) : "";
            _rsF.Frutifera = _rsFrut.Checked; _rsF.Fauna = _rsFauna.Checked; _rsF.Geada = _rsGeada.Checked; _rsF.Ameacada = _rsAmeaca.Checked;
            _rsF.Usos = _rsUsos.Where(u => u.cb.Checked).Select(u => u.uso).ToList();
        }

        private void LimparFiltrosRs()
        {
            // The flag stops each reset from repainting on its own, so the list is rebuilt once at
            // the end.
            _rsMontando = true;
            foreach (var cb in new[] { _rsTipo, _rsPorte, _rsMes, _rsCor, _rsFol }) cb.SelectedIndex = 0;
            foreach (var c in new[] { _rsFrut, _rsFauna, _rsGeada, _rsAmeaca }.Concat(_rsUsos.Select(u => u.cb))) c.Checked = false;
            _rsMontando = false; PintarRs();
        }

        private static string Pct(double? x) => x == null ? "—" : CatalogoRs.Pct(x.Value);

        private void PintarRs()
        {
            if (_rsMontando) return;
            LerFiltrosRs();
            _rsInd.Text = _rsMu != null ? "Indicadas para " + _rsMu.Nome : "Indicadas (sem município)";
            _rsInd.Enabled = _rsMu != null;
            bool indic = _rsF.Indicadas && _rsMu != null;
            if (indic) { _rsInd.UsarAzul(); _rsTodas.UsarPrata(); }
            else { _rsInd.UsarPrata(); _rsTodas.UsarAzul(); }
            _rsInd.Invalidate(); _rsTodas.Invalidate();
            if (_rsMu != null && _rsMun.SelectedItem != _rsMu && _rsMun.Items.Contains(_rsMu)) _rsMun.SelectedItem = _rsMu;
            // The selected slug is saved before the list is cleared, so the same species is
            // selected again when its row is re-added.
            string sel = SelRs()?.Slug;
            _lvRs.BeginUpdate(); _lvRs.Items.Clear();
            if (_rs != null)
            {
                var lista = _rs.Filtrar(_rsF, _rsMu);
                foreach (var (f, pct) in lista)
                {
                    var done = _rs.ModeloPara(f);
                    // AchouSinonimo gives the synonym that matched the search, or null. A match is
                    // shown after the common name as "(sin. …)".
                    string busca = CatalogoRs.AchouSinonimo(f, _rsF.Busca);
                    // gr holds the alerts whose Alerta flag (Item2) is set. They take precedence
                    // in the column with a ⚠ prefix and a count of the rest, so three flagged
                    // alerts show "⚠ first +2". Without flagged alerts, the first plain alert is
                    // shown the same way.
                    var gr = f.Alertas.Where(a => CatalogoRs.Alerta(a).Item2).ToList();
                    string avisos = gr.Count > 0 ? "⚠ " + CatalogoRs.Alerta(gr[0]).Item1 + (gr.Count > 1 ? " +" + (gr.Count - 1) : "")
                        : f.Alertas.Length > 0 ? CatalogoRs.Alerta(f.Alertas[0]).Item1 + (f.Alertas.Length > 1 ? " +" + (f.Alertas.Length - 1) : "") : "";
                    // "meaçada" matches both "Ameaçada" and "ameaçada", so the tag is only added
                    // when no alert text already says so.
                    if (f.Ameacada && !avisos.Contains("meaçada")) avisos = (avisos.Length > 0 ? avisos + " · " : "") + "ameaçada";
                    // Exotic species show "exótica". Natives show their percentage, marked
                    // "(fora)" when below _rs.IndicadaMin. Without a municipality they show a
                    // dash.
                    string pct2 = f.Origem == "exotica" ? "exótica" : (_rsMu != null ? Pct(pct) + (pct != null && pct < _rs.IndicadaMin ? " (fora)" : "") : "—");
                    var it = new ListViewItem(new[]
                    {
                        f.NomeComum + (busca != null ? " (sin. " + busca + ")" : ""), f.Binomial,
                        (CatalogoRs.Tipos.TryGetValue(f.Tipo ?? "", out string t) ? t : f.Tipo) + " · " + CatalogoRs.FaixaTexto(f.AlturaMin, f.AlturaMax, " m"),
                        pct2, done.Especie == null ? "sem modelo" : done.Substituto ? (done.Provisorio ? "modelo provisório" : "modelo parecido") : "próprio", avisos
                    }) { Tag = f };
                    // Per-column colours only apply once UseItemStyleForSubItems is false.
                    if (gr.Count > 0) it.UseItemStyleForSubItems = false;
                    if (gr.Count > 0) it.SubItems[5].ForeColor = Color.FromArgb(139, 26, 18);
                    // Rows whose model is borrowed from another species get a purple model column.
                    if (done.Substituto) { it.UseItemStyleForSubItems = false; it.SubItems[4].ForeColor = Color.FromArgb(0x4A, 0x2C, 0x82); }
                    _lvRs.Items.Add(it);
                    if (f.Slug == sel) it.Selected = true;
                }
                // While _rsBaixando is set, the status line is left alone so the download messages
                // stay visible.
                if (!_rsBaixando) _stRs.Text = lista.Count + " espécie(s)" + (indic ? " indicadas para " + _rsMu.Nome + " (" + (MunicipioOrigem ?? "município do desenho") + "), da mais adaptada à região para a menos" : "") + (_rsMu == null ? ". Sem o município do desenho: escolha na lista ou clique em Pelo desenho…" : "") + (lista.Count == 0 ? ". Nenhuma espécie com esses filtros." : ". Clique numa espécie para a prévia; Ficha (ou duplo clique) para a ficha completa.");
            }
            _lvRs.EndUpdate();
        }

        private void SelecionarRs(string slug)
        {
            if (_rs == null) return;
            // When the target species is not in the current list, search, "indicated" mode and all
            // filters are cleared so that it appears.
            if (!_lvRs.Items.Cast<ListViewItem>().Any(i => (i.Tag as FichaRs)?.Slug == slug)) { _rsBusca.Caixa.Text = ""; _rsF.Indicadas = false; LimparFiltrosRs(); }
            _lvRs.SelectedItems.Clear();
            foreach (ListViewItem i in _lvRs.Items) if ((i.Tag as FichaRs)?.Slug == slug) { i.Selected = true; i.EnsureVisible(); }
        }

        private async Task SelecionouRs()
        {
            var f = SelRs(); if (f == null || _rs == null) return;
            // A blank field stands for the sheet's average adult size, as the label beside it
            // says.
            _rsAlt.Caixa.Text = f.AlturaMedia != null ? Num(f.AlturaMedia.Value) : "";
            _rsLarg.Caixa.Text = f.CopaMedia != null ? Num(f.CopaMedia.Value) : "";
            var done = _rs.ModeloPara(f);
            var av = _rs.Avisos(f, _rsMu);
            var txt = new List<string>();
            if (done.Especie == null) txt.Add("Sem modelo 3D no portal para esta espécie (nem o provisório genérico).");
            else if (done.Substituto) txt.Add("Modelo provisório: " + f.NomeComum + " ainda não tem modelo 3D próprio. A árvore é gravada como " + f.NomeComum + " (" + f.Binomial + "), com a aparência de \"" + (string)done.Especie["nome_comum"] + "\".");
            foreach (var a in av.Avisos) txt.Add("⚠ " + a.Texto);
            if (f.Alertas.Length > 0) txt.Add("Atenção: " + string.Join(", ", f.Alertas.Select(a => CatalogoRs.Alerta(a).Item1)) + ".");
            txt.Add("Ao inserir: os avisos de altitude e geada saem pela cota do ponto no desenho.");
            _rsAvisos.Text = string.Join("\n", txt);
            // The text turns amber when there are warnings or the model is a substitute.
            _rsAvisos.ForeColor = av.Avisos.Count > 0 || done.Substituto ? Color.FromArgb(0x7A, 0x4A, 0x00) : Estilo.Texto;
            if (done.Especie == null) { _previa.Mostrar(null, "sem modelo 3D"); return; }
            // glb_kb acts as the version part of the cache file name, defaulting to "0" when
            // missing.
            string id = (string)done.Especie["id"], ver = (string)done.Especie["glb_kb"] ?? "0";
            string rel = (string)done.Especie["glb_cad"];
            // The light model is used only when Leve is on and the entry has a glb_cad_leve path.
            var leve = Leve && !string.IsNullOrEmpty((string)done.Especie["glb_cad_leve"]);
            if (leve) rel = (string)done.Especie["glb_cad_leve"];
            _previa.Mostrar(null, "carregando a prévia 3D…");
            try
            {
                var noPc = Path.Combine(_pasta, id, leve ? "modelo_cad_leve.glb" : "modelo_cad.glb");
                // For id "x", glb_kb "812" and the light model, the cache is
                // _previas/x-812-leve.glb. A different glb_kb gives a new file name, so an older
                // cached file is never reused.
                string cache = Path.Combine(_pasta, "_previas", id + "-" + ver + (leve ? "-leve" : "") + ".glb");
                // Downloads only when neither the cached preview nor the installed model exists
                // and the entry has a path.
                if (!File.Exists(cache) && !File.Exists(noPc) && !string.IsNullOrEmpty(rel))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cache));
                    var dest = cache;
                    var bytes = await _cli.BaixarAsync(UrlVeg(rel));
                    File.WriteAllBytes(dest, bytes);
                }
                // During the await the form may have closed or another row may have been selected.
                // The stale result is then dropped, though the downloaded file stays in the cache.
                if (IsDisposed || SelRs() != f) return;
                // The cached preview is preferred over the installed model. If neither exists, the
                // fallback message is shown.
                string no = File.Exists(cache) ? cache : noPc;
                _previa.Mostrar(File.Exists(no) ? ConversorVegetacao.Ler(no, 'Y') : null, "sem a prévia (sem internet e sem o modelo no PC)");
            }
            catch (Exception e) { if (!IsDisposed && SelRs() == f) _previa.Mostrar(null, "sem prévia: " + e.Message); }
        }

        private string UrlVeg(string rel)
        {
            // Absolute URLs are returned unchanged.
            if (rel.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || rel.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return rel;
            int q = rel.IndexOf('?'); string p = q >= 0 ? rel.Substring(0, q) : rel, qs = q >= 0 ? rel.Substring(q) : ""; // sem escapar o ? do cache-buster
            // Each path segment is escaped on its own so the slashes survive, and the query is
            // reattached unescaped. For example, "/a b/x.glb?v=2" becomes portal +
            // "/vegetacao/a%20b/x.glb?v=2".
            return _portal + "/vegetacao/" + string.Join("/", p.TrimStart('/').Split('/').Select(Uri.EscapeDataString)) + qs;
        }

        /// <summary>
        /// An async void wrapper so the method can be passed to BeginInvoke. Any exception is
        /// logged, not rethrown.
        /// </summary>
        private async void AbrirFichaSelecionadaRs() { try { if (!IsDisposed) await FichaSelecionadaRs(); } catch (Exception e) { Diag.M("Catálogo do RS, ficha: " + e); } }

        private async Task FichaSelecionadaRs()
        {
            var f = SelRs();
            if (f == null) { _stRs.Text = "Escolha uma espécie na lista."; return; }
            // The sheet returns true when the user asks to insert from it, and insertion then runs
            // with the current form settings.
            if (MostrarFichaRs(f, _rs.ModeloPara(f).Substituto)) await InserirRs();
        }

        /// <summary>A ficha do RS. Devolve true se o usuário pediu para inserir.</summary>
        private bool MostrarFichaRs(FichaRs f, bool provisorio)
        {
            if (_rs == null || f == null) return false;
            // The dialog is modal on this form and disposed by the using block. Only an OK result
            // counts as a request to insert.
            try { using (var d = new FichaRsForm(_rs, f, _rsMu, provisorio, _portal, true)) return d.ShowDialog(this) == DialogResult.OK; }
            catch (Exception e) { Diag.M("Ficha do RS: " + e); _stRs.Text = "A ficha não abriu: " + e.Message; return false; }
        }
    }
}
