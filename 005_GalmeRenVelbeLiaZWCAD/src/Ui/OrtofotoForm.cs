/*
 * A dialog that lets the user pick a raster, a resolution and a destination, estimates the
 * download, and then either reuses a matching .gm package on disk or downloads WMTS tiles into a
 * new one through PacoteGm.BaixarAsync. The constructor lays out controls top to bottom with a
 * running y coordinate. It wires events only after every control exists, then sets _pronto so the
 * update methods start working. Choosing a raster, or showing the form, reloads the resolution
 * options asynchronously, which recomputes the suggested file name and the estimate. The estimate
 * also decides whether Baixar is enabled. On success the public result properties are filled and
 * the dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Api.PacoteGm;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Raster e ortofoto: a área definida na prancheta, ou todo o raster quando nenhuma foi definida.
    ///
    /// Aqui o download ACONTECE: os blocos vêm do servidor por WMTS e são gravados num arquivo
    /// (<see cref="PacoteGm"/>).
    /// </summary>
    public class OrtofotoForm : FormularioMetalico
    {
        /// <summary>
        /// Filled only when the dialog closes with OK, with either the reused package path or the
        /// freshly downloaded destination.
        /// </summary>
        public string CaminhoGm { get; private set; }
        public string TituloEscolhido { get; private set; }
        /// <summary>
        /// AreaFinal and Qualidade are assigned at the start of a download attempt, before the
        /// reuse check, so they keep their values even if that attempt is later cancelled or fails.
        /// </summary>
        public Bbox AreaFinal { get; private set; }
        public List<PacoteGm.PontoGm> Poligono { get { return _poligono; } }
        public QualidadeOrtofoto Qualidade { get; private set; }

        /// <summary>Resoluções oferecidas, a partir dos níveis do raster e da resolução nativa.</summary>
        private QualidadeOrtofoto[] Opcoes(double nativa)
        {
            var ds = RasterAtual();
            var cs = ds == null ? null : _wmts.ConjuntoPara(ds.Alternate, _epsg);
            var res = cs == null ? null : cs.Niveis.Select(n => n.Resolucao(1.0)).ToList();
            return QualidadeOrtofoto.Montar(res, nativa).ToArray();
        }

        private readonly WmtsClient _wmts;
        private readonly List<DatasetGeoNode> _rasters;
        /// <summary>
        /// Maps a raster's Alternate name to its full extent. It may return null, and AreaEscolhida
        /// then falls back to the drawn area.
        /// </summary>
        private readonly Func<string, Bbox> _extensaoDe;
        private readonly int _epsg;
        /// <summary>
        /// Null means no area was drawn, so the whole raster extent is used.
        /// </summary>
        private readonly Bbox _areaDefinida;
        private readonly List<PacoteGm.PontoGm> _poligono;

        private readonly ListBox _camada;
        private readonly ComboBox _resolucao;
        private readonly Label _estimativa;

        private readonly CampoTexto _destino;
        private readonly BotaoMetalico _procurar;
        private readonly BarraProgresso _progresso;
        private readonly Label _status;
        private readonly BotaoMetalico _baixar, _fechar;

        /// <summary>
        /// Non-null exactly while a download runs. Fechar, BaixarAsync and AtualizarEstimativa read
        /// it to tell that state apart.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set by every TextChanged of the destination box, including the form's own writes.
        /// AtualizarDestino clears it again right after writing.
        /// </summary>
        private bool _destinoPersonalizado;
        /// <summary>
        /// Keeps AtualizarDestino and AtualizarEstimativa from running before the constructor has
        /// created every control they touch.
        /// </summary>
        private bool _pronto;
        private double _resNativa;

        private static int _resLembrada = 1;
        /// <summary>
        /// Static, so it survives between openings. It holds the Alternate of the last chosen
        /// raster, which the constructor preselects.
        /// </summary>
        private static string _rasterLembrado;
        /// <summary>
        /// Used whenever the resolution combo has no selection yet, for example before the
        /// asynchronous load fills it.
        /// </summary>
        private static readonly QualidadeOrtofoto PadraoFallback =
            new QualidadeOrtofoto { Rotulo = "Alta", ResDownload = 0.04, ResSaida = 0.04 };

        public OrtofotoForm(WmtsClient wmts, List<DatasetGeoNode> rasters,
                            Func<string, Bbox> extensaoDe, int epsg,
                            Bbox areaDefinida, string descricaoArea, List<PacoteGm.PontoGm> poligono)
            : base("Ortofoto e rasters", "baixe uma vez e trabalhe em velocidade de arquivo local",
                   88)
        {
            _wmts = wmts;
            _rasters = rasters;
            _extensaoDe = extensaoDe;
            _epsg = epsg;
            _areaDefinida = areaDefinida;
            _poligono = poligono;

            const int CX = 570;
            var fonte = new Font("Segoe UI", 10f);
            // The row height comes from the measured font, so every vertical offset below scales
            // with text rendering.
            int altura = TextRenderer.MeasureText("Ag", fonte).Height;
            int y = Cabecalho.Height + 20;

            // ----- Raster -----
            Rotulo("Raster", 38, y + 4);
            _camada = new ListBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Font = fonte,
                IntegralHeight = false
            };
            foreach (var ds in rasters)
                _camada.Items.Add(new ItemRaster { Ds = ds });
            // Preselection order: the remembered raster first, then the first whose title plus
            // Alternate contains "orto" in any case. If neither matches, -1 becomes index 0 later.
            int ortofoto = rasters.FindIndex(d => d.Alternate == _rasterLembrado);
            if (ortofoto < 0)
                ortofoto = rasters.FindIndex(d => (d.Titulo + " " + d.Alternate).ToLowerInvariant().Contains("orto"));
            // Shows between 3 and 7 rows whatever the count. For example, 10 rasters with a row
            // height of 19 give 7 × 25 + 8 = 183 px.
            int hLista = Math.Max(3, Math.Min(7, rasters.Count)) * (altura + 6) + 8;
            _camada.SetBounds(172, y, CX, hLista);
            Controls.Add(_camada);
            y += hLista + 20;

            // ----- Área -----
            Rotulo("Área", 38, y + 2);
            var lblArea = new Label
            {
                Text = string.IsNullOrEmpty(descricaoArea) ? "Inteiro — extensão total do raster" : descricaoArea,
                AutoSize = false,
                ForeColor = Estilo.TextoFraco,
                BackColor = Estilo.Fundo,
                Font = fonte
            };
            lblArea.SetBounds(172, y, CX, altura + 6);
            Controls.Add(lblArea);
            y += altura + 22;

            // ----- Resolução -----
            Rotulo("Resolução", 38, y + 4);
            _resolucao = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                Font = fonte
            };
            _resolucao.SetBounds(172, y, 380, altura + 12);
            Controls.Add(_resolucao);
            y += altura + 24;

            _estimativa = new Label
            {
                ForeColor = Estilo.TextoFraco,
                BackColor = Estilo.Fundo,
                AutoSize = false
            };
            _estimativa.SetBounds(172, y, CX, altura + 6);
            Controls.Add(_estimativa);
            y += altura + 20;

            // ----- Salvar em -----
            Rotulo("Salvar em", 38, y + 12);
            _destino = new CampoTexto(false);
            _destino.SetBounds(172, y, CX - 132, 44);
            Controls.Add(_destino);

            _procurar = new BotaoMetalico { Text = "Abrir pasta" };
            _procurar.UsarPrata();
            _procurar.SetBounds(172 + CX - 120, y, 120, 44);
            _procurar.Click += (s, e) => AbrirPasta();
            Controls.Add(_procurar);
            y += 62;

            // A maximum of 1000 lets the 0–1 progress fraction map to tenths of a percent.
            _progresso = new BarraProgresso
            {
                Maximum = 1000,
                Style = ProgressBarStyle.Continuous
            };
            _progresso.Visible = false;
            _progresso.SetBounds(172, y, CX, 26);
            Controls.Add(_progresso);
            y += 42;

            _status = new Label
            {
                ForeColor = Estilo.TextoFraco,
                BackColor = Estilo.Fundo,
                AutoSize = false
            };
            _status.SetBounds(172, y, CX, altura + 6);
            Controls.Add(_status);
            y += altura + 20;

            _fechar = new BotaoMetalico { Text = "Cancelar" };
            _fechar.UsarPrata();
            _fechar.SetBounds(612, y, 130, 50);
            _fechar.Click += (s, e) => Fechar();
            Controls.Add(_fechar);

            _baixar = new BotaoMetalico { Text = "Baixar" };
            // Baixar sits to the left of Cancelar with a 12 px gap.
            _baixar.SetBounds(_fechar.Left - 12 - 180, y, 180, 50);
            _baixar.Click += async (s, e) => await BaixarAsync();
            Controls.Add(_baixar);

            // ----- Dimensões do formulário -----
            y += 78;
            ClientSize = new Size(780, y);
            AcceptButton = _baixar;
            CancelButton = _fechar;

            // Eventos depois de o resto existir.
            if (_camada.Items.Count > 0) _camada.SelectedIndex = Math.Max(0, ortofoto);
            _camada.SelectedIndexChanged += async (s, e) => await CarregarResolucoesAsync();
            _resolucao.SelectedIndexChanged += (s, e) => { AtualizarDestino(); AtualizarEstimativa(); };
            // Any edit marks the path as custom, so later raster or resolution changes stop
            // overwriting what the user typed.
            _destino.Caixa.TextChanged += (s, e) => { _destinoPersonalizado = true; };
            _pronto = true;
            // Resolutions need a server query, so they are fetched once the form is visible rather
            // than during construction.
            Shown += async (s, e) => await CarregarResolucoesAsync();

            // At this point no resolution is selected, so the suggested name uses PadraoFallback
            // and the estimate stays empty unless the area or tile set is missing.
            AtualizarDestino();
            AtualizarEstimativa();
        }

        private void Rotulo(string texto, int x, int y)
        {
            // Each call creates its own bold font for the label.
            Controls.Add(new Label
            {
                Text = texto,
                AutoSize = true,
                ForeColor = Estilo.Texto,
                BackColor = Estilo.Fundo,
                Font = new Font("Segoe UI Semibold", 10f),
                Location = new Point(x, y)
            });
        }

        // ----------------------------------------------------------- Área e destino

        private DatasetGeoNode RasterAtual()
        {
            var it = _camada.SelectedItem as ItemRaster;
            return it == null ? null : it.Ds;
        }

        /// <summary>
        /// A área que vale: a do que o raster traz, cortada pela do desenho (quando tem). Se o desenho
        /// ficar de fora deste raster, devolve null - e o botão Baixar avisa em vez de baixar vazio.
        /// </summary>
        private Bbox AreaEscolhida()
        {
            var ds = RasterAtual();
            if (ds == null) return null;
            var extensao = _extensaoDe(ds.Alternate);
            if (_areaDefinida == null) return extensao;

            if (extensao == null) return _areaDefinida;
            var a = _areaDefinida;
            var b = new Bbox
            {
                MinX = Math.Max(a.MinX, extensao.MinX),
                MinY = Math.Max(a.MinY, extensao.MinY),
                MaxX = Math.Min(a.MaxX, extensao.MaxX),
                MaxY = Math.Min(a.MaxY, extensao.MaxY)
            };
            return (b.MaxX > b.MinX && b.MaxY > b.MinY) ? b : null;
        }

        /// <summary>Lembra o que foi escolhido para a próxima vez que a janela abrir.</summary>
        private void Lembrar()
        {
            // The resolution index is recorded only when something is selected. The raster name
            // may be stored as null when nothing is selected.
            if (_resolucao.SelectedIndex >= 0) _resLembrada = _resolucao.SelectedIndex;
            _rasterLembrado = RasterAtual()?.Alternate;
        }

        /// <summary>
        /// Keeps the text after the last colon and replaces characters that are invalid in file
        /// names with '_'. For example, "geo:ortofoto" becomes "ortofoto", and null becomes
        /// "raster".
        /// </summary>
        private static string NomeCurto(string alternate)
        {
            string n = alternate ?? "raster";
            int dois = n.LastIndexOf(':');
            if (dois >= 0) n = n.Substring(dois + 1);
            foreach (char c in Path.GetInvalidFileNameChars())
                n = n.Replace(c, '_');
            return n;
        }

        /// <summary>
        /// Uses the Downloads folder under the user profile. It falls back to the Personal folder
        /// when that folder is missing or the lookup throws, then appends VelbeLia and the current
        /// municipality, or "geopdg".
        /// </summary>
        private static string PastaPadrao()
        {
            string base_;
            try
            {
                base_ = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (!Directory.Exists(base_))
                    base_ = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            catch
            {
                base_ = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            return Path.Combine(base_, "VelbeLia", PluginApp.MunicipioAtual ?? "geopdg");
        }

        private string NomeArquivo(DatasetGeoNode ds, double res, Bbox area)
        {
            // Resolution in metres becomes centimetres for the name. For example, 0.04 gives 4 and
            // "_4cm_". The bounds are rounded to whole units, so the name identifies the area that
            // Reaproveitar later matches.
            int cm = (int)Math.Round(res * 100);
            string caixa = area == null ? "inteiro"
                : $"{(long)Math.Round(area.MinX)}_{(long)Math.Round(area.MinY)}_" +
                  $"{(long)Math.Round(area.MaxX)}_{(long)Math.Round(area.MaxY)}";
            return Path.Combine(PastaPadrao(), $"{NomeCurto(ds?.Alternate)}_{cm}cm_{caixa}.gm");
        }

        // --------------------------------------------------------------- Resoluções

        private async Task CarregarResolucoesAsync()
        {
            var ds = RasterAtual();
            if (ds == null) return;
            // The combo stays disabled while the native resolution is fetched, so no stale option
            // can be picked meanwhile.
            _resolucao.Enabled = false;

            double nativa = 0;
            try
            {
                nativa = await _wmts.ResolucaoNativaAsync(ds.Alternate);
            }
            catch { nativa = 0; }
            _resNativa = nativa;

            var opcoes = Opcoes(nativa);
            _resolucao.BeginUpdate();
            _resolucao.Items.Clear();
            _resolucao.Items.AddRange(opcoes);
            // Selecting index 0 already fires SelectedIndexChanged, which updates the name and the
            // estimate. The explicit calls below repeat this once the combo is enabled again.
            _resolucao.SelectedIndex = 0;
            _resolucao.EndUpdate();
            _resolucao.Enabled = true;

            AtualizarDestino();
            AtualizarEstimativa();
        }

        private void AtualizarDestino()
        {
            if (!_pronto) return;
            // A custom, non-empty path is left alone. Clearing the box makes the form suggest a
            // name again.
            if (_destinoPersonalizado && _destino.Caixa.Text.Length > 0) return;
            var q = _resolucao.SelectedItem as QualidadeOrtofoto ?? PadraoFallback;
            _destino.Caixa.Text = NomeArquivo(RasterAtual(), q.ResDownload, AreaEscolhida());
            // Writing the text above set the flag through TextChanged, so it is cleared here to
            // keep the suggested name replaceable.
            _destinoPersonalizado = false;
        }

        private void AtualizarEstimativa()
        {
            if (!_pronto) return;
            try
            {
                var ds = RasterAtual();
                var area = AreaEscolhida();
                // A raster with a drawn area but no intersection gets the "outside this raster"
                // hint. Any other missing raster or area gets the generic hint. Baixar is disabled
                // in both cases.
                if (ds == null || area == null)
                {
                    _estimativa.Text = (ds != null && _areaDefinida != null)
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
                var q = _resolucao.SelectedItem as QualidadeOrtofoto;
                if (q == null)
                {
                    // No resolution yet: the estimate is blanked and Baixar is left as it is.
                    _estimativa.Text = "";
                    return;
                }

                long tiles = PacoteGm.EstimarTiles(_wmts, ds.Alternate, _epsg, area, q.ResDownload);

                string Tam(double mb) => mb >= 1024 ? $"{mb / 1024.0:0.0} GB" : $"{mb:0} MB";

                // Area in square metres divided by 10,000 gives hectares. For example, 500 × 400 m
                // is 20 ha.
                double ha = (area.MaxX - area.MinX) * (area.MaxY - area.MinY) / 10000.0;
                // For example, 1000 tiles × 120/1024 MB gives about 117 MB. Tam switches to GB
                // from 1024 MB upward.
                double mbDown = tiles * (120.0 / 1024.0);           // ~120 KB por bloco

                var (ptW, ptH) = q.Pixels(area);
                double mpx = q.MpxTrabalho(area);
                // Above 700 working megapixels the download is refused and the hint asks for a
                // smaller area or quality.
                if (mpx > 700)
                {
                    _estimativa.Text = $"{ha:0.#} ha: grande demais para esta qualidade ({mpx:0} Mpx; limite {700.0:0}) — reduza a área ou escolha uma qualidade menor";
                    _baixar.Enabled = false;
                }
                else
                {
                    const double PadraoJpegQ75bpp = 0.75;
                    double mb = q.MbImagem(area, PadraoJpegQ75bpp);
                    _estimativa.Text = $"{ha:0.#} ha  ·  imagem {ptW:N0}×{ptH:N0} px ≈ {Tam(mb)}  ·  " +
                                       $"download ≈ {Tam(mbDown)} ({tiles:N0} blocos)";
                    // Enabled only when at least one tile is expected and no download is running.
                    _baixar.Enabled = tiles > 0 && _cts == null;
                }
            }
            catch
            {
                // Any error while estimating just blanks the text and leaves Baixar unchanged.
                _estimativa.Text = "";
            }
        }

        /// <summary>
        /// Se já existe um .gm aqui com folga de qualidade e de área, usa - sem baixar nada.
        /// </summary>
        private string Reaproveitar(DatasetGeoNode ds, double res, Bbox area, string destino)
        {
            // The exact path already encodes raster, resolution and rounded area, so only EPSG,
            // clipping and resolution are checked here.
            if (File.Exists(destino))
            {
                try
                {
                    var h = PacoteGm.LerCabecalho(destino);
                    // The relative slack of 0.1% absorbs floating-point noise. An unclipped package
                    // in the same EPSG at the same or a finer resolution is accepted.
                    if (h.Epsg == _epsg && !h.Recorte && h.ResMaisFina <= res * 1.001) return destino;
                }
                catch { /* corrompido: baixa de novo */ }
            }

            // Outro nome, mesmo serviço, área que contém e qualidade que basta.
            try
            {
                // Second pass: the same raster and resolution prefix with any area. A file is
                // accepted only if its header area contains the requested one. Unreadable headers
                // are skipped, and null means nothing fits.
                string pasta = Path.GetDirectoryName(destino);
                if (!Directory.Exists(pasta)) return null;
                int cm = (int)Math.Round(res * 100);
                string prefixo = $"{NomeCurto(ds?.Alternate)}_{cm}cm_";
                foreach (var f in Directory.GetFiles(pasta, prefixo + "*.gm"))
                {
                    try
                    {
                        var h = PacoteGm.LerCabecalho(f);
                        if (h.Epsg != _epsg) continue;
                        if (h.Recorte) continue;
                        if (!Contem(h.Area, area)) continue;
                        if (h.ResMaisFina <= res * 1.001) return f;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        private static bool Contem(Bbox a, Bbox b)
        {
            // A tolerance of 0.5 matches the rounding of bounds to whole units in file names. For
            // example, a requested MinX of 100.4 still fits a stored 100.
            const double EPS = 0.5; // já é o arredondamento dos números de salvar
            return a.MinX <= b.MinX + EPS && a.MinY <= b.MinY + EPS &&
                   a.MaxX >= b.MaxX - EPS && a.MaxY >= b.MaxY - EPS;
        }

        /// <summary>
        /// Opens the folder of the current path, or the default folder when the path has none,
        /// creating it first. Errors are ignored.
        /// </summary>
        private void AbrirPasta()
        {
            try
            {
                string caminho = _destino.Caixa.Text;
                string pasta = Path.GetDirectoryName(caminho);
                if (string.IsNullOrEmpty(pasta)) pasta = PastaPadrao();
                Directory.CreateDirectory(pasta);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + pasta + "\"");
            }
            catch { }
        }

        private void Fechar()
        {
            // During a download, Cancelar only signals cancellation and the form stays open.
            // BaixarAsync then re-enables the controls.
            if (_cts != null) { _cts.Cancel(); return; }
            Lembrar();
            DialogResult = DialogResult.Cancel;
            Close();
        }

        // --------------------------------------------------------------- Download

        private async Task BaixarAsync()
        {
            // Ignores repeat clicks while a download is running. Without a raster or a valid area
            // it returns silently.
            if (_cts != null) return;
            var ds = RasterAtual();
            var area = AreaEscolhida();
            var q = _resolucao.SelectedItem as QualidadeOrtofoto ?? PadraoFallback;
            if (ds == null || area == null) return;

            AreaFinal = area;
            Qualidade = q;
            string destino = NomeArquivo(ds, q.ResDownload, area);
            // The box is overwritten with the canonical name for the current choices, so a custom
            // path typed earlier is replaced.
            _destino.Caixa.Text = destino;

            string reaproveitado = Reaproveitar(ds, q.ResDownload, area, destino);
            if (reaproveitado != null)
            {
                // A reused package closes the dialog as OK without any network access.
                Lembrar();
                CaminhoGm = reaproveitado;
                TituloEscolhido = ds.Titulo ?? "Ortofoto";
                _status.Text = "✔ usando pacote já baixado";
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // A polygon is passed as a clip only when it has at least three points. Otherwise the
            // whole rectangle is downloaded.
            var poligono = _poligono != null && _poligono.Count > 2 ? _poligono : null;

            // Creating _cts marks the download as running. Controls that could change the request
            // are disabled until finally.
            _cts = new CancellationTokenSource();
            _baixar.Enabled = false;
            _camada.Enabled = false;
            _resolucao.Enabled = false;
            _procurar.Enabled = false;
            _progresso.Visible = true;
            _progresso.Value = 0;
            _status.Text = "baixando...";
            try
            {
                // The destination folder must exist before the package file is written.
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                var progresso = new Progress<double>(p =>
                {
                    // Clamped to the bar's maximum. For example, p = 0.4567 gives 456 out of 1000.
                    _progresso.Value = Math.Min(_progresso.Maximum, (int)(p * _progresso.Maximum));
                    _status.Text = $"baixando... {p:P0}";
                });
                // Tiles are cached under the plugin cache root, per municipality, in a "tiles"
                // folder. The returned count is shown as the number of tiles written.
                int livres = await PacoteGm.BaixarAsync(_wmts, ds.Alternate, _epsg, area,
                    q.ResDownload, destino, progresso, _cts.Token, poligono,
                    Path.Combine(PluginApp.Cache.Raiz, PluginApp.MunicipioAtual ?? "geopdg", "tiles"));
                _status.Text = $"✔ {livres:N0} blocos gravados";

                Lembrar();
                CaminhoGm = destino;
                TituloEscolhido = ds.Titulo ?? "Ortofoto";
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (OperationCanceledException)
            {
                // BaixarAsync leaves any earlier package untouched on cancel or failure.
                _status.Text = "download cancelado";
            }
            catch (Exception ex)
            {
                _status.Text = "✖ falha no download";
                Mensagem.Mostrar(this, ex.Message, "Ortofoto", Mensagem.Tipo.Erro);
            }
            finally
            {
                // Runs on every outcome: _cts is cleared so Fechar closes again instead of
                // cancelling, and the controls are re-enabled.
                _cts.Dispose();
                _cts = null;
                _baixar.Enabled = true;
                _camada.Enabled = true;
                _resolucao.Enabled = true;
                _procurar.Enabled = true;
                _progresso.Visible = false;
            }
        }

        /// <summary>Item da lista de rasters: o nome simpático e, do lado, o nome no servidor.</summary>
        private class ItemRaster
        {
            public DatasetGeoNode Ds;
            public override string ToString()
            {
                // Shows the title, or else the Alternate name, or else a placeholder. The server
                // name is appended after a separator only when it differs from what is already
                // shown.
                string nome = Ds.Titulo ?? Ds.Alternate ?? "(sem nome)";
                if (!string.IsNullOrEmpty(Ds.Alternate) && Ds.Alternate != nome)
                    nome += "     ·     " + Ds.Alternate;
                return nome;
            }
        }
    }
}
