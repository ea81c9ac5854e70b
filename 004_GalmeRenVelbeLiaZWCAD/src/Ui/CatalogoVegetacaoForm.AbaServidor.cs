using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Vegetacao;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Gerenciador de Plantas: as abas, a lista do Servidor (filtros, prévia, baixar e inserir),
    /// a leitura da biblioteca do PC e os pequenos auxiliares das listas e dos campos.
    /// </summary>
    public partial class CatalogoVegetacaoForm : FormularioMetalico
    {
        // ===== abas =====

        /// <summary>Mostra a aba pelo índice: 0 Servidor, 1 Biblioteca local, 2 Meus envios, 3 Enviar, 4 Catálogo do RS.
        /// Um índice fora disso abre a do Servidor.</summary>
        private void Aba(int i)
        {
            var paineis = new[] { _pServ, _pLocal, _pMeus, _pEnv, _pRs };
            var botoes = new[] { _abaServ, _abaLocal, _abaMeus, _abaEnv, _abaRs };
            if (i < 0 || i >= paineis.Length) i = 0;
            for (int k = 0; k < paineis.Length; k++)
            {
                paineis[k].Visible = k == i;
                if (k == i) botoes[k].UsarAzul(); else botoes[k].UsarPrata();
                botoes[k].Invalidate();
            }
            // A aba Enviar usa a lista do Flora e Funga nos nomes e na origem sugerida (carrega uma vez).
            if (i == 3) _ = CarregarFlora();
        }

        // ===== aba Servidor =====

        /// <summary>Lê o catálogo do portal (com cópia na pasta, para quando o portal não responde) e repinta a lista.</summary>
        private async Task CarregarServidor()
        {
            _stServ.Text = "Lendo o catálogo do servidor…";
            try
            {
                var lista = await _cli.CatalogoAsync(Path.Combine(_pasta, "_servidor"));
                if (IsDisposed) return;
                _servidor = lista;
                PintarServidor();
                if (_cli.ListaOffline) _stServ.Text = "Sem conexão com o portal: a lista é a da última vez. " + _stServ.Text;
            }
            catch (Exception ex) { if (!IsDisposed) _stServ.Text = "Não consegui ler o catálogo do servidor: " + ex.Message; }
        }

        /// <summary>Refaz a lista do Servidor com a busca e os filtros. As caixas de origem (nativas do RS, exóticas)
        /// valem uma ou outra, e as de uso (frutíferas, ornamentais) também.</summary>
        private void PintarServidor()
        {
            string busca = (_busca.Caixa.Text ?? "").Trim();
            var noPc = new HashSet<string>(LerLocal().Select(x => x.Id));
            string sel = (Sel(_lvServ) as EspecieServidor)?.Id;
            _lvServ.BeginUpdate(); _lvServ.Items.Clear();
            foreach (var e in _servidor.Where(PassaServidor).OrderBy(x => x.NomeComum, StringComparer.CurrentCulture))
            {
                if (busca.Length > 0 && (e.NomeComum ?? "").IndexOf(busca, StringComparison.CurrentCultureIgnoreCase) < 0
                    && (e.NomeCientifico ?? "").IndexOf(busca, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                var situacao = (e.Provisorio ? "modelo provisório" : e.Envio ? "enviada · " + e.Status : "catálogo")
                    + (noPc.Contains(e.Id) ? " · no PC" : "");
                var it = new ListViewItem(new[] { e.NomeComum, e.NomeCientifico, OrigemTexto(e.Origem), Num(e.Porte) + " m",
                    e.Categoria ?? "", situacao, e.BytesCad.HasValue ? (e.BytesCad.Value / 1048576.0).ToString("0.0") + " MB" : "" })
                    { Tag = e, ImageKey = "local:" + e.Id };
                _lvServ.Items.Add(it);
                if (e.Id == sel) it.Selected = true;
            }
            _lvServ.EndUpdate();
            _stServ.Text = _servidor.Count == 0
                ? "O catálogo do servidor está vazio ou não foi lido: clique em Atualizar lista."
                : _lvServ.Items.Count + " de " + _servidor.Count + " espécie(s) do portal. Escolha uma para a prévia; Baixar para o PC guarda na biblioteca local.";
        }

        private bool PassaServidor(EspecieServidor e)
        {
            bool nativaRs = FichaRsDe(e) is FichaRs f && f.Origem != "exotica";
            bool exotica = e.Origem == "exotica";
            if ((_fNatRs.Checked || _fExo.Checked) && !(_fNatRs.Checked && nativaRs || _fExo.Checked && exotica)) return false;
            bool Tem(string c) => e.Categoria == c || (e.Categorias ?? new string[0]).Contains(c);
            if ((_fFrut.Checked || _fOrn.Checked) && !(_fFrut.Checked && Tem("frutifera") || _fOrn.Checked && Tem("ornamental"))) return false;
            switch (_fPorte.SelectedIndex)
            {
                case 1: return e.Porte <= 3;
                case 2: return e.Porte > 3 && e.Porte <= 10;
                case 3: return e.Porte > 10;
                default: return true;
            }
        }

        /// <summary>Prévia 3D da espécie do servidor: a cópia do PC ou a da pasta de prévias; sem nenhuma, baixa.</summary>
        private async Task Previa(EspecieServidor e)
        {
            if (e == null) { _previa.Mostrar(null, "Escolha uma espécie para ver a prévia 3D"); return; }
            bool leve = Leve && !string.IsNullOrEmpty(e.UrlGlbCadLeve);
            _previa.Mostrar(null, "carregando a prévia 3D…");
            try
            {
                string noPc = Path.Combine(PastaDaEspecie(_pasta, e.Id), leve ? "modelo_cad_leve.glb" : "modelo_cad.glb");
                string cache = Path.Combine(_pasta, "_previas", e.Id + "-" + (e.GlbKb ?? "0") + (leve ? "-leve" : "") + ".glb");
                if (!File.Exists(cache) && !File.Exists(noPc))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cache));
                    File.WriteAllBytes(cache, await _cli.BaixarAsync(leve ? e.UrlGlbCadLeve : e.UrlGlbCad));
                }
                // Outra espécie escolhida (ou a janela fechada) durante o download: esta prévia já não vale.
                if (IsDisposed || !ReferenceEquals(Sel(_lvServ), e)) return;
                _previa.Mostrar(ConversorVegetacao.Ler(File.Exists(cache) ? cache : noPc, 'Y'), "sem a prévia");
            }
            catch (Exception ex) { if (!IsDisposed && ReferenceEquals(Sel(_lvServ), e)) _previa.Mostrar(null, "sem prévia: " + ex.Message); }
        }

        /// <summary>Guarda as espécies na biblioteca do PC (as que já estão em dia ficam como estão).</summary>
        private async Task Baixar(IList<EspecieServidor> lista)
        {
            int n = 0;
            var falhas = new List<string>();
            foreach (var e in lista)
            {
                _stServ.Text = "Baixando " + e.NomeComum + " (" + (n + falhas.Count + 1) + " de " + lista.Count + ")…";
                try { await ModeloNoPc(e); n++; }
                catch (Exception ex) { falhas.Add(e.NomeComum + ": " + ex.Message); }
                if (IsDisposed) return;
            }
            CarregarLocal();
            PintarServidor();
            _stServ.Text = n + " espécie(s) na biblioteca do PC." + (falhas.Count > 0 ? " Não baixou: " + string.Join("; ", falhas) : "");
        }

        /// <summary>Baixa para o PC todas as espécies que a lista mostra (com os filtros de agora).</summary>
        private async Task BaixarTodas()
        {
            var lista = _lvServ.Items.Cast<ListViewItem>().Select(i => i.Tag).OfType<EspecieServidor>().ToList();
            if (lista.Count == 0) { _stServ.Text = "A lista está vazia: nada para baixar."; return; }
            await Baixar(lista);
        }

        /// <summary>Insere a espécie do servidor, no porte dela, uma a uma: garante o modelo no PC e fecha a janela.</summary>
        private async Task InserirDoServidor()
        {
            if (!(Sel(_lvServ) is EspecieServidor e)) { _stServ.Text = "Escolha uma espécie na lista."; return; }
            EspecieVeg ch;
            try
            {
                _stServ.Text = "Preparando o modelo 3D (" + e.NomeComum + ")…";
                ch = await ModeloNoPc(e);
            }
            catch (Exception ex) { _stServ.Text = "Não baixou o modelo 3D: " + ex.Message; return; }
            if (IsDisposed) return;
            string dwg = Path.Combine(_pasta, ch.Arquivo.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(dwg)) { _stServ.Text = "O bloco do modelo não está na pasta: clique em Atualizar lista e tente de novo."; return; }
            Modo = Comandos.ModoPlantio.Pontos;
            Escolhida = ch;
            DwgEscolhido = DwgDaQualidade(dwg);
            AlturaEscolhida = ch.PorteM;
            LarguraEscolhida = ch.CopaM ?? 0;
            DialogResult = DialogResult.OK;
            Close();
        }

        // ===== Meus envios =====

        /// <summary>Apaga o envio do servidor, depois de perguntar. O que já está no catálogo (aprovada ou retirada)
        /// sai do catálogo de todos, e o aviso diz isso; as árvores já plantadas ficam.</summary>
        private async Task ApagarEnvio(string id, string nome, bool noCatalogo)
        {
            string texto = noCatalogo
                ? "Apagar " + nome + " do servidor?\n\nEla está no catálogo dos portais: sai do catálogo de todos. As árvores dela já plantadas nos mapas e nos desenhos continuam."
                : "Apagar " + nome + " do servidor?\n\nO envio e os arquivos dele saem do servidor; as plantas já inseridas no desenho continuam.";
            if (Mensagem.Mostrar(this, texto, "Apagar do servidor", noCatalogo ? Mensagem.Tipo.Aviso : Mensagem.Tipo.Pergunta, true) != DialogResult.Yes) return;
            await AcaoMeus(() => _cli.ApagarAsync(id, "manter"), nome + " foi apagada do servidor.");
        }

        /// <summary>Pergunta um texto curto; null quando a pessoa cancela.</summary>
        private string Pergunta(string texto, string padrao)
        {
            using (var f = new JanelaPergunta(texto, padrao))
                return f.ShowDialog(this) == DialogResult.OK ? f.Resposta : null;
        }

        private sealed class JanelaPergunta : FormularioMetalico
        {
            private readonly CampoTexto _campo = new CampoTexto();
            public string Resposta => (_campo.Caixa.Text ?? "").Trim();

            public JanelaPergunta(string texto, string padrao) : base("Gerenciador de Plantas", null, 62)
            {
                int y = Cabecalho.Height + 16;
                Controls.Add(new Label
                {
                    Text = texto, ForeColor = Estilo.Texto, BackColor = Color.Transparent,
                    Font = new Font("Segoe UI", 10.5f), AutoSize = false, Bounds = new Rectangle(28, y, 464, 44)
                });
                _campo.SetBounds(28, y + 48, 464, 42);
                _campo.Caixa.Text = padrao ?? "";
                Controls.Add(_campo);
                var ok = new BotaoMetalico { Text = "OK" };
                ok.SetBounds(382, y + 106, 110, 42);
                ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
                var cancelar = new BotaoMetalico { Text = "Cancelar" };
                cancelar.UsarPrata();
                cancelar.SetBounds(262, y + 106, 110, 42);
                cancelar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
                Controls.Add(ok); Controls.Add(cancelar);
                ClientSize = new Size(520, y + 168);
                AcceptButton = ok; CancelButton = cancelar;
            }
        }

        private async Task Miniatura(string chave, string url)
        {
            // Uma vez por chave; sem a imagem, a linha fica sem figura.
            if (_imgs.Images.ContainsKey(chave)) return;
            try
            {
                var bytes = await _cli.BaixarAsync(url);
                using var ms = new MemoryStream(bytes);
                using var im = Image.FromStream(ms);
                _imgs.Images.Add(chave, new Bitmap(im, 48, 48));
            }
            catch { }
        }

        // ===== auxiliares =====

        /// <summary>As espécies da biblioteca do PC; vazia quando a pasta ainda não tem catálogo.</summary>
        private List<EspecieVeg> LerLocal() => VegBiblioteca.Carregar(_pasta, out _)?.Especies ?? new List<EspecieVeg>();

        private static object Sel(ListView l) => l.SelectedItems.Count > 0 ? l.SelectedItems[0].Tag : null;

        private static JObject SelJ(ListView l) => Sel(l) as JObject;

        /// <summary>No máximo duas casas, na cultura do usuário (12,35 ou 12.35).</summary>
        private static string Num(double x) => x.ToString("0.##", CultureInfo.CurrentCulture);

        /// <summary>
        /// Vírgula ou ponto: "4,5" e "4.5" dão 4.5. Vazio, ilegível, zero ou negativo dá null (o campo
        /// em branco vale o porte da espécie).
        /// </summary>
        private static double? Ler(CampoTexto c) =>
            double.TryParse((c.Caixa.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) && v > 0 ? v : null;

        private static string OrigemTexto(string origem) =>
            origem == "nativa" ? "nativa" : origem == "exotica" ? "exótica" : origem ?? "";
    }
}
