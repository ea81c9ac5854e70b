/*
 * A dialog for choosing a raster layer and a download quality, which then produces a local .gm
 * package for the area passed in by the caller. The constructor lays out the controls top to
 * bottom and picks an initial raster. When the form is shown, and whenever the raster changes, the
 * resolution list is rebuilt from the layer's native resolution and the WMTS tile matrices; each
 * rebuild refreshes the suggested file name and the size estimate. Baixar first tries to reuse a
 * package already on disk that covers the area at the same or finer resolution, and only otherwise
 * downloads with progress and cancellation. A successful result is read by the caller from
 * CaminhoGm, TituloEscolhido, AreaFinal and Qualidade after DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Escolhe a ortofoto, a área e a qualidade, acompanha o download em barra de progresso e
    /// volta com o pacote pronto para colocar no mapa. Fechar com o download em curso cancela.
    /// </summary>
    public class OrtofotoForm : FormularioMetalico
    {
        private readonly WmtsClient _wmts;
        private readonly List<DatasetGeoNode> _rasters;
        private readonly Func<string, Bbox> _extensaoDe;
        private readonly int _epsg;
        private readonly Bbox _areaDefinida;
        private readonly List<PacoteGm.PontoGm> _poligono;
        /// <summary>
        /// Non-null only while a download is running; BaixarAsync, Fechar and AtualizarEstimativa
        /// all use it as the "busy" flag.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set when the user edits the destination text, so AtualizarDestino stops replacing it
        /// with the suggested name.
        /// </summary>
        private bool _destinoPersonalizado;
        /// <summary>
        /// Stays false until the constructor has built every control, so the update methods called
        /// by events during setup return early instead of touching half-built state.
        /// </summary>
        private bool _pronto;
        private double _resNativa;
        /// <summary>
        /// Static, so the value is shared by every instance of the form in the process and survives
        /// closing the dialog; Lembrar writes it.
        /// </summary>
        private static int _resLembrada = 1;
        private static string _rasterLembrado;

        public string CaminhoGm { get; private set; }
        public string TituloEscolhido { get; private set; }
        public Bbox AreaFinal { get; private set; }
        public List<PacoteGm.PontoGm> Poligono => _poligono;
        public QualidadeOrtofoto Qualidade { get; private set; }

        private QualidadeOrtofoto[] Opcoes(double nativa)
        {
            // Builds the quality choices from the resolution of each tile-matrix level the server
            // offers for the current raster in the drawing's EPSG. The level list is null when no
            // raster is selected or no matrix set exists for that EPSG; Montar receives it
            // together with the native resolution.
            var ds = RasterAtual();
            var matrizes = ds == null ? null : _wmts.ConjuntoPara(ds.Alternate, _epsg);
            var niveis = matrizes?.Niveis.Select(n => n.Resolucao()).ToList();
            return QualidadeOrtofoto.Montar(niveis, nativa).ToArray();
        }

        private readonly ListBox _camada = new ListBox();
        private readonly ComboBox _resolucao = new ComboBox();
        private readonly Label _estimativa = new Label();
        private readonly CampoTexto _destino = new CampoTexto(false);
        private readonly BotaoMetalico _procurar = new BotaoMetalico();
        private readonly BarraProgresso _progresso = new BarraProgresso();
        private readonly Label _status = new Label();
        private readonly BotaoMetalico _baixar = new BotaoMetalico();
        private readonly BotaoMetalico _fechar = new BotaoMetalico();

        public OrtofotoForm(WmtsClient wmts, List<DatasetGeoNode> rasters, Func<string, Bbox> extensaoDe,
            int epsg, Bbox areaDefinida, string descricaoArea, List<PacoteGm.PontoGm> poligono)
            : base("Ortofoto e rasters", "baixe uma vez e trabalhe em velocidade de arquivo local", 88)
        {
            _wmts = wmts; _rasters = rasters; _extensaoDe = extensaoDe; _epsg = epsg;
            _areaDefinida = areaDefinida; _poligono = poligono;
            const int campoX = 172, campoW = 570;
            var fonte = new Font("Segoe UI", 10f);
            // The pixel height of a line of text in this font serves as the unit for row heights
            // and control spacing below.
            int altura = TextRenderer.MeasureText("Ag", fonte).Height;
            int y = Cabecalho.Height + 20;

            Rotulo("Raster", 38, y + 4);
            _camada.BorderStyle = BorderStyle.FixedSingle;
            _camada.BackColor = Color.White;
            _camada.Font = fonte;
            _camada.IntegralHeight = false;
            foreach (var d in rasters) _camada.Items.Add(new ItemRaster { Ds = d });
            // o último raster usado volta selecionado; sem ele, o primeiro que pareça ortofoto
            int indiceUltimo = rasters.FindIndex(d => d.Alternate == _rasterLembrado);
            if (indiceUltimo < 0) indiceUltimo = rasters.FindIndex(d =>
                (d.Titulo + " " + d.Alternate).ToLowerInvariant().Contains("orto"));
            // The list shows between 3 and 7 rows whatever the number of rasters. For example, 10
            // rasters with a text height of 19 give 7 × 25 + 8 = 183 px.
            int alturaLista = Math.Max(3, Math.Min(7, rasters.Count)) * (altura + 6) + 8;
            _camada.SetBounds(campoX, y, campoW, alturaLista);
            Controls.Add(_camada);
            y += alturaLista + 20;

            Rotulo("Área", 38, y + 2);
            var area = new Label
            {
                Text = string.IsNullOrEmpty(descricaoArea) ? "Inteiro — extensão total do raster" : descricaoArea,
                AutoSize = false, ForeColor = Estilo.TextoFraco, BackColor = Estilo.Fundo, Font = fonte
            };
            area.SetBounds(campoX, y, campoW, altura + 6); Controls.Add(area);
            y += altura + 22;

            Rotulo("Resolução", 38, y + 4);
            _resolucao.DropDownStyle = ComboBoxStyle.DropDownList;
            _resolucao.FlatStyle = FlatStyle.Flat; _resolucao.BackColor = Color.White; _resolucao.Font = fonte;
            _resolucao.SetBounds(campoX, y, 380, altura + 12); Controls.Add(_resolucao);
            y += altura + 24;

            _estimativa.ForeColor = Estilo.TextoFraco; _estimativa.BackColor = Estilo.Fundo; _estimativa.AutoSize = false;
            _estimativa.SetBounds(campoX, y, campoW, altura + 6); Controls.Add(_estimativa);
            y += altura + 20;

            Rotulo("Salvar em", 38, y + 12);
            _destino.SetBounds(campoX, y, campoW - 132, 44); Controls.Add(_destino);
            _procurar.Text = "Abrir pasta";
            _procurar.UsarPrata(); _procurar.SetBounds(campoX + campoW - 120, y, 120, 44);
            _procurar.Click += (s, e) => AbrirPasta();
            Controls.Add(_procurar);
            y += 62;

            _progresso.Maximum = 1000; _progresso.Style = ProgressBarStyle.Continuous;
            _progresso.Visible = false; _progresso.SetBounds(campoX, y, campoW, 26); Controls.Add(_progresso);
            y += 42;

            _status.ForeColor = Estilo.TextoFraco; _status.BackColor = Estilo.Fundo; _status.AutoSize = false;
            _status.SetBounds(campoX, y, campoW, altura + 6); Controls.Add(_status);
            y += altura + 20;

            _fechar.Text = "Cancelar"; _fechar.UsarPrata(); _fechar.SetBounds(780 - 38 - 130, y, 130, 50);
            _fechar.Click += (s, e) => Fechar();
            Controls.Add(_fechar);
            _baixar.Text = "Baixar"; _baixar.SetBounds(_fechar.Left - 12 - 180, y, 180, 50);
            _baixar.Click += async (s, e) => await BaixarAsync();
            Controls.Add(_baixar);
            y += 78;
            ClientSize = new Size(780, y);
            AcceptButton = _baixar; CancelButton = _fechar;

            // This falls back to index 0 when neither search matched. The selection is set before
            // the handler on the next line is attached, so it does not start a load; the first
            // load comes from the Shown handler.
            if (_camada.Items.Count > 0) _camada.SelectedIndex = Math.Max(0, indiceUltimo);
            _camada.SelectedIndexChanged += async (s, e) => await CarregarResolucoesAsync();
            _resolucao.SelectedIndexChanged += (s, e) => { AtualizarDestino(); AtualizarEstimativa(); };
            // AtualizarDestino also raises this event when it writes its own suggestion, which is
            // why it clears the flag again right after writing.
            _destino.Caixa.TextChanged += (s, e) => _destinoPersonalizado = true;
            _pronto = true;
            Shown += async (s, e) => await CarregarResolucoesAsync();
            AtualizarDestino();
            AtualizarEstimativa();
        }

        private void Rotulo(string texto, int x, int y)
        {
            Controls.Add(new Label
            {
                Text = texto, AutoSize = true, ForeColor = Estilo.Texto, BackColor = Estilo.Fundo,
                Font = new Font("Segoe UI Semibold", 10f), Location = new Point(x, y)
            });
        }

        private DatasetGeoNode RasterAtual() => (_camada.SelectedItem as ItemRaster)?.Ds;

        /// <summary>Interseção entre a área selecionada e o raster escolhido.</summary>
        private Bbox AreaEscolhida()
        {
            var ds = RasterAtual();
            if (ds == null) return null;
            Bbox limite = _extensaoDe(ds.Alternate);
            if (_areaDefinida == null) return limite;
            if (limite == null) return _areaDefinida;
            var r = new Bbox
            {
                MinX = Math.Max(_areaDefinida.MinX, limite.MinX), MinY = Math.Max(_areaDefinida.MinY, limite.MinY),
                MaxX = Math.Min(_areaDefinida.MaxX, limite.MaxX), MaxY = Math.Min(_areaDefinida.MaxY, limite.MaxY)
            };
            return r.MaxX > r.MinX && r.MaxY > r.MinY ? r : null;
        }

        private void Lembrar()
        {
            // The index is stored only when something is selected; the raster name is stored even
            // when null.
            if (_resolucao.SelectedIndex >= 0) _resLembrada = _resolucao.SelectedIndex;
            _rasterLembrado = RasterAtual()?.Alternate;
        }

        private static string NomeCurto(string alternate)
        {
            string n = alternate ?? "raster";
            int p = n.LastIndexOf(':');
            if (p >= 0) n = n.Substring(p + 1);
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n;
        }

        /// <summary>
        /// The user's Downloads folder is used, or Documents if Downloads is missing or cannot be
        /// resolved, with a VelbeLia/municipality subfolder added.
        /// </summary>
        private static string PastaPadrao()
        {
            string d;
            try
            {
                d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (!Directory.Exists(d)) d = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            catch { d = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
            // cada município no seu nome: pacotes de prefeituras diferentes não se misturam numa pasta só
            return Path.Combine(d, "VelbeLia", PluginApp.MunicipioAtual ?? "zenralin");
        }

        /// <summary>
        /// The name encodes the raster, the resolution in whole centimetres and the rounded area
        /// bounds, for example "orto_4cm_1000_2000_1500_2600.gm" for 0.04 at that area.
        /// Reaproveitar relies on this layout to find candidate files by prefix.
        /// </summary>
        private string NomeArquivo(DatasetGeoNode ds, double res, Bbox area)
        {
            int cm = (int)Math.Round(res * 100);
            string regiao = area == null ? "inteiro"
                : $"{(long)Math.Round(area.MinX)}_{(long)Math.Round(area.MinY)}_{(long)Math.Round(area.MaxX)}_{(long)Math.Round(area.MaxY)}";
            return Path.Combine(PastaPadrao(), $"{NomeCurto(ds?.Alternate)}_{cm}cm_{regiao}.gm");
        }

        private async System.Threading.Tasks.Task CarregarResolucoesAsync()
        {
            var ds = RasterAtual();
            if (ds == null) return;
            _resolucao.Enabled = false;
            double nativa;
            try { nativa = await _wmts.ResolucaoNativaAsync(ds.Alternate); }
            catch { nativa = 0; }
            _resNativa = nativa;
            var opcoes = Opcoes(nativa);
            _resolucao.BeginUpdate();
            _resolucao.Items.Clear();
            _resolucao.Items.AddRange(opcoes);
            // Selecting the first option also raises SelectedIndexChanged, which refreshes the
            // destination and the estimate.
            _resolucao.SelectedIndex = 0;
            _resolucao.EndUpdate();
            _resolucao.Enabled = true;
            AtualizarDestino();
            AtualizarEstimativa();
        }

        private void AtualizarDestino()
        {
            if (!_pronto) return;
            // A non-empty path typed by the user is kept; an emptied box gets a suggestion again.
            if (_destinoPersonalizado && _destino.Caixa.Text.Length > 0) return;
            // With no selected quality, the fixed 4 cm fallback is used to name the file.
            var q = _resolucao.SelectedItem as QualidadeOrtofoto ?? PadraoFallback;
            _destino.Caixa.Text = NomeArquivo(RasterAtual(), q.ResDownload, AreaEscolhida());
            _destinoPersonalizado = false;
        }

        private void AtualizarEstimativa()
        {
            if (!_pronto) return;
            try
            {
                var ds = RasterAtual();
                Bbox area = AreaEscolhida();
                // The message depends on the cause: a defined area that misses this raster, or no
                // area at all. In both cases downloading is blocked.
                if (ds == null || area == null)
                {
                    _estimativa.Text = ds != null && _areaDefinida != null
                        ? "a área desenhada fica fora deste raster: escolha outro raster na lista"
                        : "defina a área no desenho ou escolha Inteiro";
                    _baixar.Enabled = false;
                    return;
                }
                if (_wmts.ConjuntoPara(ds.Alternate, _epsg) == null)
                {
                    _estimativa.Text = $"este raster ainda não tem blocos em EPSG:{_epsg} no servidor";
                    _baixar.Enabled = false;
                    return;
                }
                var sel = _resolucao.SelectedItem as QualidadeOrtofoto;
                if (sel == null) { _estimativa.Text = ""; return; }

                // The tile count comes from PacoteGm for this layer, EPSG, area and resolution;
                // hectares treat the coordinates as metres.
                long blocos = PacoteGm.EstimarTiles(_wmts, ds.Alternate, _epsg, area, sel.ResDownload);
                double ha = (area.MaxX - area.MinX) * (area.MaxY - area.MinY) / 10000.0;
                // The download size assumes about 120 KB per tile. For example, 2048 tiles give
                // 240 MB.
                double download = blocos * 120.0 / 1024.0;
                var (w, h) = sel.Pixels(area);
                double mpx = sel.MpxTrabalho(area);
                // Work images above 700 megapixels block the download rather than just warning.
                if (mpx > 700.0)
                {
                    _estimativa.Text = $"{ha:0.#} ha: grande demais para esta qualidade ({mpx:0} Mpx; " +
                        $"limite {700.0:0}) — reduza a área ou escolha uma qualidade menor";
                    _baixar.Enabled = false;
                    return;
                }
                double fatorImagem = 2.3;
                _estimativa.Text = $"{ha:0.#} ha  ·  imagem {w:N0}×{h:N0} px ≈ {Tam(sel.MbImagem(area, fatorImagem))}  ·  " +
                    $"download ≈ {Tam(download)} ({blocos:N0} blocos)";
                // Downloading is only possible when there is at least one tile to fetch and no
                // download is already running.
                _baixar.Enabled = blocos > 0 && _cts == null;
            }
            catch { _estimativa.Text = ""; }
        }

        /// <summary>
        /// Sizes from 1024 MB upward are shown in GB with one decimal. For example, 1536 MB shows
        /// as 1.5 GB.
        /// </summary>
        private static string Tam(double mb) => mb >= 1024 ? $"{mb / 1024:0.0} GB" : $"{mb:0} MB";

        /// <summary>Já há um pacote deste raster cobrindo a área com resolução igual ou melhor?</summary>
        private string Reaproveitar(DatasetGeoNode ds, double res, Bbox area, string destino)
        {
            if (File.Exists(destino))
            {
                // When the exact target name already exists, its EPSG, polygon cut and resolution
                // are checked. Its name already encodes the area and the resolution in cm. If the
                // header cannot be read, the file is left for the download to overwrite.
                try
                {
                    var cabDestino = PacoteGm.LerCabecalho(destino);
                    // The 0.1% tolerance absorbs floating-point noise. For example, a request of
                    // 0.04 accepts a package whose finest level is up to 0.04004.
                    if (cabDestino.Epsg == _epsg && !cabDestino.Recorte && cabDestino.ResMaisFina <= res * 1.001) return destino;
                }
                catch { /* deixa o download reescrever */ }
            }
            try
            {
                // Otherwise, other packages of the same raster and centimetre resolution in the
                // same folder are scanned, and the first one whose header area covers the
                // requested area is taken. Polygon-cut packages and files with unreadable headers
                // are skipped.
                string pasta = Path.GetDirectoryName(destino);
                if (!Directory.Exists(pasta)) return null;
                int cm = (int)Math.Round(res * 100);
                string prefixo = $"{NomeCurto(ds?.Alternate)}_{cm}cm_";
                foreach (string arq in Directory.GetFiles(pasta, prefixo + "*.gm"))
                {
                    try
                    {
                        var cab = PacoteGm.LerCabecalho(arq);
                        if (cab.Epsg == _epsg && !cab.Recorte && Contem(cab.Area, area) && cab.ResMaisFina <= res * 1.001)
                            return arq;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// This is true when a contains b, allowing half a map unit of slack on each side. For
        /// example, a stored MinX of 1000.4 still covers a requested MinX of 1000.
        /// </summary>
        private static bool Contem(Bbox a, Bbox b) =>
            a.MinX <= b.MinX + 0.5 && a.MinY <= b.MinY + 0.5 && a.MaxX >= b.MaxX - 0.5 && a.MaxY >= b.MaxY - 0.5;

        private void AbrirPasta()
        {
            try
            {
                // If the destination text has no folder part, the default folder is used instead.
                // The folder is created first, so Explorer always has something to open.
                string pasta = Path.GetDirectoryName(_destino.Caixa.Text);
                if (string.IsNullOrEmpty(pasta)) pasta = PastaPadrao();
                System.IO.Directory.CreateDirectory(pasta);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + pasta + "\"");
            }
            catch { /* sem pasta não abre nada, ignora */ }
        }

        private void Fechar()
        {
            // durante o download, fechar só cancela; a janela continua aberta
            if (_cts != null) { _cts.Cancel(); return; }
            // The current raster and quality are remembered on cancel too, so they come back
            // preselected next time.
            Lembrar();
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private async System.Threading.Tasks.Task BaixarAsync()
        {
            // This guard ignores a second click or Enter while a download is running.
            if (_cts != null) return;
            var ds = RasterAtual();
            Bbox area = AreaEscolhida();
            var qualidade = _resolucao.SelectedItem as QualidadeOrtofoto ?? PadraoFallback;
            if (ds == null || area == null) return;
            // AreaFinal and Qualidade are set before the outcome is known. The destination box is
            // overwritten with the generated name, and that generated name is the path that is
            // used.
            AreaFinal = area;
            Qualidade = qualidade;
            string destino = NomeArquivo(ds, qualidade.ResDownload, area);
            _destino.Caixa.Text = destino;

            string existente = Reaproveitar(ds, qualidade.ResDownload, area, destino);
            if (existente != null)
            {
                Lembrar();
                CaminhoGm = existente;
                TituloEscolhido = ds.Titulo ?? "Ortofoto";
                _status.Text = "✔ usando pacote já baixado";
                DialogResult = DialogResult.OK; Close();
                return;
            }

            // The polygon is only passed when it has at least three points; otherwise the whole
            // rectangle is downloaded.
            var poligono = _poligono != null && _poligono.Count > 2 ? _poligono : null;
            _cts = new CancellationTokenSource();
            // Every control that could change the request is locked during the download; the
            // finally block unlocks them on every outcome.
            _baixar.Enabled = false; _camada.Enabled = false; _resolucao.Enabled = false; _procurar.Enabled = false;
            _progresso.Visible = true; _progresso.Value = 0; _status.Text = "baixando...";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                int ok = await PacoteGm.BaixarAsync(_wmts, ds.Alternate, _epsg, area, qualidade.ResDownload,
                    destino, new Progress<double>(p =>
                    {
                        // Progress arrives as a fraction from 0 to 1 and maps onto the bar's
                        // 0–1000 range, clamped at the top. Progress<T> created here posts back to
                        // the UI thread, so touching the controls is allowed.
                        _progresso.Value = Math.Min(1000, (int)(p * 1000));
                        _status.Text = $"baixando... {p:P0}";
                    }), _cts.Token, poligono,
                    Path.Combine(PluginApp.Cache.Raiz, PluginApp.MunicipioAtual ?? "zenralin", "tiles"));
                _status.Text = $"✔ {ok:N0} blocos gravados";
                Lembrar();
                CaminhoGm = destino;
                TituloEscolhido = ds.Titulo ?? "Ortofoto";
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (OperationCanceledException)
            {
                // BaixarAsync writes to a temporary file, so a cancelled or failed download leaves
                // any earlier package untouched.
                _status.Text = "download cancelado";
            }
            catch (Exception ex)
            {
                // Any other failure keeps the dialog open with the error shown, so the user can
                // change the choice and retry.
                _status.Text = "✖ falha no download"; Mensagem.Mostrar(this, ex.Message, "Ortofoto", Mensagem.Tipo.Erro, false);
            }
            finally
            {
                // The token source is cleared here so that Fechar closes normally again and Baixar
                // becomes clickable.
                _cts.Dispose(); _cts = null;
                _baixar.Enabled = true; _camada.Enabled = true; _resolucao.Enabled = true; _procurar.Enabled = true;
                _progresso.Visible = false;
            }
        }

        private class ItemRaster
        {
            public DatasetGeoNode Ds;
            /// <summary>
            /// The list text is the title, or the alternate name, or a placeholder. The alternate
            /// name is added after the title when the two differ.
            /// </summary>
            public override string ToString()
            {
                string t = Ds.Titulo ?? Ds.Alternate ?? "(sem nome)";
                if (!string.IsNullOrEmpty(Ds.Alternate) && Ds.Alternate != t) t = t + "     ·     " + Ds.Alternate;
                return t;
            }
        }

        /// <summary>
        /// This is the quality used whenever the combo box has no selection, for example before the
        /// resolutions have loaded: 0.04 for both download and output, named as 4 cm.
        /// </summary>
        private static readonly QualidadeOrtofoto PadraoFallback =
            new QualidadeOrtofoto { Rotulo = "Alta", ResDownload = 0.04, ResSaida = 0.04 };
    }
}
