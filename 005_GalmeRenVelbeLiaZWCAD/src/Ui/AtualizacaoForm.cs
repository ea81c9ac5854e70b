/*
 * Builds a dialog that lists versions of the plug-in and prepares the chosen one for the next time
 * ZWCAD opens. Preencher merges three sources into Linha rows sorted newest first: the server
 * manifest, the versions found on disk and the factory version passed in. Each selection change
 * runs AoSelecionar, which fills the release notes and sets the action button's text and enabled
 * state. The button runs Aplicar, which downloads and extracts a version not on disk, records it
 * through AtualizacaoClient's pointer and then calls Preencher again so the rows reflect the new
 * pointer. The shared _ocupado flag blocks a second run and closing while work is under way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Api;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Escolha de versão do GeoMunicípios CAD.
    ///
    /// Fluxo:
    ///   1. o manifesto do servidor traz as versões publicadas; as já instaladas entram também;
    ///   2. a do instalador aparece mesmo se não estiver na lista (ela veio com o programa);
    ///   3. escolher na lista NÃO troca nada — o botão faz;
    ///   4. o que é baixado é conferido por SHA-256 e extraído;
    ///   5. a troca só vale na próxima abertura do ZWCAD, e dá para voltar para outra versão.
    /// </summary>
    public class AtualizacaoForm : FormularioMetalico
    {
        /// <summary>
        /// May be null; Preencher then lists only installed and factory versions.
        /// </summary>
        private readonly Manifesto _manifesto;
        private readonly string _emUso;
        /// <summary>
        /// Null or empty means no factory row is added.
        /// </summary>
        private readonly string _fabrica;   // versão que o instalador colocou na pasta, se diferente

        /// <summary>
        /// Set while Aplicar runs; Fechar ignores clicks and AoSelecionar keeps the action button
        /// disabled while it is true.
        /// </summary>
        private bool _ocupado;
        private CancellationTokenSource _cts;

        private readonly AtualizacaoClient _cli = new AtualizacaoClient();
        private readonly ListView _lista = new ListView();
        private readonly RichTextBox _novidades = new RichTextBox();
        private readonly Label _resumo = new Label();
        private readonly Label _status = new Label();
        private readonly BarraProgresso _progresso = new BarraProgresso();
        private readonly BotaoMetalico _acao = new BotaoMetalico();
        private readonly Label _dica = new Label();
        private readonly BotaoMetalico _fechar = new BotaoMetalico();

        public AtualizacaoForm(Manifesto manifesto, string versaoEmUso, string versaoFabrica = null)
            : base("Atualizações do GeoMunicípios", "versão em uso " + versaoEmUso +
                   "  ·  publicadas em atualizacoes.example", 88)
        {
            _manifesto = manifesto;
            _emUso = versaoEmUso;
            _fabrica = versaoFabrica;

            // Controls are stacked by advancing y after each one, and its final value sets the
            // client height.
            int w = 804, x = 38, y = base.Cabecalho.Height + 22;

            _resumo.SetBounds(x, y, w, 26);
            _resumo.ForeColor = Estilo.Texto; _resumo.BackColor = Estilo.Fundo;
            _resumo.Font = new Font("Segoe UI Semibold", 10.5f);
            Controls.Add(_resumo); y += 38;

            _lista.View = View.Details; _lista.FullRowSelect = true; _lista.MultiSelect = false;
            _lista.HideSelection = false; _lista.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            _lista.BorderStyle = BorderStyle.None; _lista.BackColor = Estilo.Painel; _lista.ForeColor = Estilo.Texto;
            _lista.Font = new Font("Segoe UI", 10f);
            _lista.Columns.Add("Versão", 120); _lista.Columns.Add("Data", 130);
            // The third column takes the remaining width: 804 - 120 - 130 - 24 = 530 pixels.
            _lista.Columns.Add("Situação", w - 120 - 130 - 24);
            _lista.SetBounds(x, y, w, 150);
            _lista.SelectedIndexChanged += delegate { AoSelecionar(); };
            Controls.Add(_lista); y += 156;

            _dica.Text = "Selecione uma versão e use o botão: mais nova = atualizar, mais antiga = voltar. As já instaladas trocam na hora; as outras são baixadas. A troca vale na próxima abertura do ZWCAD.";
            _dica.SetBounds(x, y, w, 40);
            _dica.ForeColor = Estilo.TextoFraco; _dica.BackColor = Estilo.Fundo;
            _dica.Font = new Font("Segoe UI", 9f);
            Controls.Add(_dica); y += 48;

            Rotulo("O que há de novo", x, y); y += 26;
            _novidades.ReadOnly = true; _novidades.BorderStyle = BorderStyle.None;
            _novidades.BackColor = Estilo.Painel; _novidades.ForeColor = Estilo.Texto;
            _novidades.Font = new Font("Segoe UI", 10f);
            _novidades.ScrollBars = RichTextBoxScrollBars.Vertical; _novidades.WordWrap = true;
            _novidades.SetBounds(x, y, w, 230);
            Controls.Add(_novidades); y += 244;

            _progresso.SetBounds(x, y, w, 14); _progresso.Maximum = 1000; _progresso.Visible = false;
            Controls.Add(_progresso); y += 20;

            _status.SetBounds(x, y, w, 22);
            _status.ForeColor = Estilo.TextoFraco; _status.BackColor = Estilo.Fundo;
            _status.Font = new Font("Segoe UI", 9.5f);
            Controls.Add(_status); y += 36;

            _fechar.Text = "Fechar"; _fechar.UsarPrata();
            _fechar.SetBounds(712, y, 130, 50);
            // Closing is ignored while a version is being prepared, so the dialog cannot go away
            // in the middle of a download or extraction.
            _fechar.Click += delegate { if (!_ocupado) { DialogResult = DialogResult.Cancel; Close(); } };
            Controls.Add(_fechar);

            _acao.SetBounds(_fechar.Left - 12 - 260, y, 260, 50);
            // Aplicar has its own busy guard, so a second click during a run returns at once.
            _acao.Click += async delegate { await Aplicar(); };
            Controls.Add(_acao);
            y += 78;

            ClientSize = new Size(880, y);
            CancelButton = _fechar;

            // Filled only after every control exists, because Preencher ends by calling
            // AoSelecionar, which writes to _novidades and _acao.
            Preencher();
        }

        /// <summary>
        /// Monta a lista com as versões publicadas, as já instaladas e a do instalador,
        /// da mais nova para a mais antiga, e escreve o resumo.
        /// </summary>
        private void Preencher()
        {
            // May be null, which every comparison below allows; it is read again on each fill so a
            // change made by Aplicar shows up.
            string ponteiro = AtualizacaoClient.LerPonteiro();
            HashSet<string> instaladas = new HashSet<string>(
                AtualizacaoClient.VersoesInstaladas(), StringComparer.OrdinalIgnoreCase);
            System.Version vEmUso = AtualizacaoClient.Parse(_emUso);

            // Keys compare ignoring case, so one version coming from both the manifest and the
            // disk merges into a single row; a version repeated in the manifest keeps its last
            // entry.
            Dictionary<string, Linha> linhas = new Dictionary<string, Linha>(StringComparer.OrdinalIgnoreCase);
            foreach (VersaoPublicada p in _manifesto?.Versoes ?? new List<VersaoPublicada>())
            {
                // Manifest entries without a version string are skipped.
                if (!string.IsNullOrEmpty(p.Versao))
                    linhas[p.Versao] = new Linha { Versao = p.Versao, Pub = p, Local = instaladas.Contains(p.Versao) };
            }
            // O que há no disco entra mesmo que o manifesto não tenha vindo (não há rede, por exemplo).
            foreach (string v in instaladas)
                if (!linhas.ContainsKey(v)) linhas[v] = new Linha { Versao = v, Pub = null, Local = true };

            // A do instalador aparece sempre, mesmo se tiver sido tirada da lista depois.
            if (!string.IsNullOrEmpty(_fabrica))
            {
                // A factory version found nowhere else gets a row with no package and Local false,
                // which Aplicar handles by only clearing the pointer.
                if (!linhas.ContainsKey(_fabrica)) linhas[_fabrica] = new Linha { Versao = _fabrica, Pub = null };
                linhas[_fabrica].Fabrica = true;
            }

            // Rows whose version does not parse have a null key, which the default comparer orders
            // below every real version, so they end up last.
            List<Linha> ordenadas = linhas.Values.OrderByDescending(l => AtualizacaoClient.Parse(l.Versao)).ToList();

            _lista.BeginUpdate();
            _lista.Items.Clear();
            ListViewItem aSelecionar = null;
            foreach (Linha l in ordenadas)
            {
                System.Version v = AtualizacaoClient.Parse(l.Versao);
                string situa;
                // The first matching case wins, in this order: in use, recorded pointer, factory,
                // already on disk, then newer or older. With 2.1 in use, a published 2.3 not on
                // disk shows as a new version and a downloaded 1.9 shows as ready to use.
                if (string.Equals(l.Versao, _emUso, StringComparison.OrdinalIgnoreCase)) situa = "em uso";
                else if (ponteiro != null && string.Equals(l.Versao, ponteiro, StringComparison.OrdinalIgnoreCase))
                    situa = "selecionada — ativa na próxima abertura do ZWCAD";
                else if (l.Fabrica) situa = "instalada pelo instalador (versão de fábrica) — troca sem baixar";
                else if (l.Local) situa = "baixada (pronta para usar) — troca sem baixar";
                else if (v != null && vEmUso != null && v > vEmUso) situa = "nova versão disponível";
                else situa = "versão anterior (disponível para voltar)";

                // The Linha is kept in Tag so Selecionada can recover it; rows without a manifest
                // entry show a dash as the date.
                ListViewItem it = new ListViewItem(new[] { l.Versao, l.Pub?.Data ?? "—", situa }) { Tag = l };
                _lista.Items.Add(it);
                // Padrão: a primeira (mais nova) acima da versão em uso.
                if (aSelecionar == null && v != null && vEmUso != null && v > vEmUso) aSelecionar = it;
            }
            _lista.EndUpdate();

            // Only the manifest's newest entry is compared with the version in use; if either is
            // missing or it is not newer, the summary says the user is up to date.
            VersaoPublicada maisNova = _manifesto?.MaisNova;
            if (maisNova != null && vEmUso != null && maisNova.Numero > vEmUso)
                _resumo.Text = "Há uma versão nova: " + maisNova.Versao + " (" + maisNova.Data + "). Você está na " + _emUso + ".";
            else
                _resumo.Text = "Você está na versão mais recente (" + _emUso + ").";

            // When no version is newer, the row of the version in use is chosen, or else the first
            // row.
            if (aSelecionar == null && _lista.Items.Count > 0)
            {
                aSelecionar = _lista.Items.Cast<ListViewItem>()
                    .FirstOrDefault(i => string.Equals(((Linha)i.Tag).Versao, _emUso, StringComparison.OrdinalIgnoreCase))
                    ?? _lista.Items[0];
            }
            if (aSelecionar != null)
            {
                aSelecionar.Selected = true;
                aSelecionar.Focused = true;
            }

            // Also runs when the list is empty, so the notes are cleared and the button disabled.
            AoSelecionar();
        }

        /// <summary>
        /// Null when no row is selected; MultiSelect is off, so at most one row can be.
        /// </summary>
        private Linha Selecionada
            => _lista.SelectedItems.Count > 0 ? _lista.SelectedItems[0].Tag as Linha : null;

        private void AoSelecionar()
        {
            Linha l = Selecionada;
            if (l == null) { _novidades.Text = ""; _acao.Enabled = false; _acao.Text = "Selecione uma versão"; return; }

            // As novidades vêm em Markdown — tira os ** # ` que apareceriam crus na tela.
            _novidades.Text = l.Pub != null && !string.IsNullOrWhiteSpace(l.Pub.Changelog)
                ? TextoDoChangelog(l.Pub.Changelog)
                : "(sem notas publicadas para esta versão)";

            string ponteiro = AtualizacaoClient.LerPonteiro();
            System.Version vSel = AtualizacaoClient.Parse(l.Versao);
            System.Version vEmUso = AtualizacaoClient.Parse(_emUso);

            // Early returns in order: neither the version in use nor the one already recorded for
            // the next start can be applied again.
            if (string.Equals(l.Versao, _emUso, StringComparison.OrdinalIgnoreCase))
            { _acao.Text = "Esta é a versão em uso"; _acao.Enabled = false; return; }
            if (ponteiro != null && string.Equals(l.Versao, ponteiro, StringComparison.OrdinalIgnoreCase))
            { _acao.Text = "Já selecionada — reabra o ZWCAD"; _acao.Enabled = false; return; }
            // A row needs a package, a local copy or the factory flag to be applied.
            if (l.Pub == null && !l.Local && !l.Fabrica)
            { _acao.Text = "Indisponível"; _acao.Enabled = false; return; }

            // If either version fails to parse, sobe is false and the button reads as going back.
            bool sobe = vSel != null && vEmUso != null && vSel > vEmUso;
            bool consta = l.Local || l.Fabrica;
            // With 2.1 in use and a published 2.3 not on disk, the text becomes "Atualizar para
            // 2.3  (baixar)".
            _acao.Text = (sobe ? "Atualizar para " : "Voltar para ") + l.Versao + (consta ? "" : "  (baixar)");
            // Aplicar's finally clears _ocupado before it calls Preencher, so the button comes
            // back enabled afterwards.
            _acao.Enabled = !_ocupado;
        }

        /// <summary>
        /// Prepara a versão escolhida: a de fábrica só limpa a seleção; a que não está no disco é
        /// baixada, conferida e extraída. A escolha é gravada e vale na próxima abertura do ZWCAD.
        /// </summary>
        private async Task Aplicar()
        {
            Linha l = Selecionada;
            if (l == null || _ocupado) return;
            // Both buttons stay disabled for the whole run; the finally block restores Fechar, and
            // Preencher restores the action button.
            _ocupado = true; _acao.Enabled = false; _fechar.Enabled = false;
            _cts = new CancellationTokenSource();

            try
            {
                // A factory version that is not also on disk is selected by removing the recorded
                // pointer rather than by writing one.
                if (l.Fabrica && !l.Local)
                {
                    AtualizacaoClient.LimparPonteiro();
                    _status.Text = "Versão " + l.Versao + " (de fábrica) selecionada.";
                    Mensagem.Mostrar(this, "A versão " + l.Versao + " está selecionada.\n\nFeche e abra o ZWCAD para usá-la.",
                        "Atualizações", Mensagem.Tipo.Sucesso, false);
                    // Returning here still runs the finally block, which resets the busy state and
                    // refreshes the list.
                    return;
                }

                if (!l.Local)
                {
                    // Nothing is on disk and there is no package to download; the general catch
                    // reports this.
                    if (l.Pub == null) throw new InvalidOperationException("Versão sem pacote publicado.");

                    _progresso.Visible = true; _progresso.Value = 0;
                    // The size is in bytes: 15728640 / 1048576 shows as 15.0 MB.
                    _status.Text = "Baixando " + l.Pub.Arquivo + " (" + (l.Pub.Tamanho / 1048576.0).ToString("F1") + " MB)...";
                    // Progress<T> posts to the UI context it was created on, so the bar can be set
                    // safely during the download; a fraction of 1 maps to the bar's Maximum of
                    // 1000.
                    IProgress<double> prog = new Progress<double>(p => _progresso.Value = (int)(p * 1000));
                    string zip = await _cli.BaixarAsync(l.Pub, prog, _cts.Token);
                    _status.Text = "Conferido (SHA-256). Extraindo...";
                    // Extraction runs on a worker thread so the dialog keeps responding.
                    await Task.Run(() => AtualizacaoClient.Extrair(zip, l.Versao));
                }

                // The pointer is written only after the files are in place; versions already on
                // disk come straight here.
                AtualizacaoClient.GravarPonteiro(l.Versao);
                _progresso.Visible = false;
                _status.Text = "Versão " + l.Versao + " pronta.";
                Mensagem.Mostrar(this, "A versão " + l.Versao + " está pronta.\n\nFeche e abra o ZWCAD para usá-la. Se não gostar, volte aqui e escolha outra versão — a troca é imediata.",
                    "Atualizações", Mensagem.Tipo.Sucesso, false);
            }
            catch (OperationCanceledException) { _status.Text = "Cancelado."; }
            catch (Exception ex)
            {
                // A failure raised before GravarPonteiro leaves the recorded pointer as it was.
                _progresso.Visible = false;
                _status.Text = "Falhou: " + ex.Message;
                Mensagem.Mostrar(this, "Não consegui preparar a versão " + l.Versao + ".\n\n" + ex.Message,
                    "Atualizações", Mensagem.Tipo.Erro, false);
            }
            finally { _ocupado = false; _fechar.Enabled = true; Preencher(); }
        }

        private void Rotulo(string texto, int x, int y)
        {
            Controls.Add(new Label
            {
                Text = texto, AutoSize = true, ForeColor = Estilo.Texto, BackColor = Estilo.Fundo,
                Font = new Font("Segoe UI Semibold", 10f), Location = new Point(x, y)
            });
        }

        /// <summary>
        /// Tira a sintaxe de Markdown do bloco de notas, porque ele mostraria os caracteres crus
        /// em vez do texto: títulos viram caixa alta, itens viram marcadores e ** e ` somem.
        /// </summary>
        internal static string TextoDoChangelog(string md)
        {
            System.Text.StringBuilder n = new System.Text.StringBuilder();
            string atual = null;
            void Fecha() { if (atual != null) { n.AppendLine(atual); atual = null; } }
            // Carriage returns are dropped so CRLF and LF text split the same way; null input
            // gives an empty result.
            foreach (string l in (md ?? "").Replace("\r", "").Split('\n'))
            {
                string t = l.TrimEnd();
                // A heading gets a blank line before it unless it is the first output, so "##
                // Novo" becomes "NOVO".
                if (t.StartsWith("#")) { Fecha(); string cab = t.TrimStart('#').Trim(); if (n.Length > 0) n.AppendLine(); n.AppendLine(cab.ToUpperInvariant()); }
                else if (t.StartsWith("- ") || t.StartsWith("* ")) { Fecha(); atual = "  •  " + t.Substring(2).Trim(); }
                else if (t.Length > 0 && char.IsWhiteSpace(t[0]) && atual != null) { atual = atual + " " + t.Trim(); }
                else if (t.Length == 0) { Fecha(); }
                else { Fecha(); n.AppendLine(t); }
            }
            // Writes out a bullet item that is still open when the text ends.
            Fecha();
            // Markers are removed after joining, so "- **Mapa** novo" followed by the indented
            // line "  mais rápido" gives "  •  Mapa novo mais rápido".
            string limpo = n.ToString().Replace("**", "").Replace("`", "");
            return limpo.TrimEnd();
        }

        /// <summary>
        /// One row of the list: the manifest, disk and factory data for a single version string.
        /// </summary>
        private class Linha
        {
            public string Versao;
            /// <summary>
            /// Null when the version is not in the manifest.
            /// </summary>
            public VersaoPublicada Pub;
            /// <summary>
            /// True when the version is among the installed ones.
            /// </summary>
            public bool Local;
            public bool Fabrica;
        }
    }
}
