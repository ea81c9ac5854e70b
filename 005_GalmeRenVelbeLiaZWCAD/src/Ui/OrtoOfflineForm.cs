/*
 * Lets the user pick a raster layer and a level of detail, estimates the download from a small
 * tile sample, then saves the layer's whole extent into one .gm package. Control moves in a chain.
 * Showing the form selects a layer, and that rebuilds the level list through MontarNiveis. Picking
 * a level runs EstimarAsync, which enables Baixar only when the sample is usable and the estimate
 * fits on disk. BaixarAsync then downloads into a temporary file and renames it at the end. While
 * a download runs, _cts is non-null, and both Fechar and the reentry guard read it to tell the two
 * states apart.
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
using GalmeRen.VelbeLia.Core.Models;
using Mensagem = GalmeRen.VelbeLia.ZWCAD.Ui.Mensagem;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Baixa a ortofoto inteira de um município para o PC, num único arquivo <c>.gm</c>.
    /// Com o download rodando, "Fechar" vira "Cancelar": cancela e apaga o arquivo incompleto.
    /// Antes de liberar o <b>Baixar</b>, uma amostra mede o tamanho dos tiles e confere se o
    /// servidor os libera para o usuário.
    /// </summary>
    public class OrtoOfflineForm : FormularioMetalico
    {
        /// <summary>Pacote baixado (ou <c>null</c> se cancelou): <c>OK</c> no diálogo.</summary>
        public OrtofotoOffline.Dados Baixada { get; private set; }

        private readonly WmtsClient _wmts;
        private readonly int _epsg;
        private readonly Func<string, Bbox> _extensaoDe;
        private readonly string _portal;
        private readonly ListBox _camada = new ListBox();
        private readonly ComboBox _nivel = new ComboBox();
        private readonly Label _estimativa = new Label();
        private readonly BarraProgresso _progresso = new BarraProgresso();
        private readonly Label _status = new Label();
        private readonly BotaoMetalico _baixar = new BotaoMetalico();
        private readonly BotaoMetalico _fechar = new BotaoMetalico();
        /// <summary>
        /// Non-null only from the start of a download until its finally block; Fechar cancels
        /// through it, and BaixarAsync refuses to start while it is set.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Each EstimarAsync call increments this value and keeps its own copy; an estimate that
        /// finishes after a newer one began sees a mismatch and drops its result.
        /// </summary>
        private int _geracao;
        /// <summary>
        /// Tile count times the sampled average tile size; reset to 0 at the start of every
        /// estimate.
        /// </summary>
        private long _bytesEstimados;

        /// <param name="wmts">Cliente WMTS do desenho.</param>
        /// <param name="rasters">Raster deste desenho; o de nome "orto" sai marcado.</param>
        /// <param name="extensaoDe">Extensão da camada, no CRS pedido.</param>
        /// <param name="portal">Chave do portal (para o .gm).</param>
        public OrtoOfflineForm(WmtsClient wmts, List<DatasetGeoNode> rasters, Func<string, Bbox> extensaoDe,
            int epsg, string portal) : base("Ortofoto offline", "a ortofoto do município inteira no PC, para trabalhar sem internet", 88)
        {
            _wmts = wmts;
            _epsg = epsg;
            _extensaoDe = extensaoDe;
            _portal = portal;

            const int campoW = 550;
            var fonte = new Font("Segoe UI", 10f);
            // Height of one text line in the field font, used to size rows and fields below.
            int altura = TextRenderer.MeasureText("Ag", fonte).Height;
            // Running vertical cursor; each block of controls advances it, and the final value
            // sets the form height.
            int y = Cabecalho.Height + 20;

            Rotulo("Ortofoto", 38, y + 4);
            _camada.BorderStyle = BorderStyle.FixedSingle;
            _camada.BackColor = Color.White;
            _camada.Font = fonte;
            _camada.IntegralHeight = false;
            foreach (var r in rasters)
                _camada.Items.Add(new ItemRaster { Ds = r });
            // Visible rows are clamped to between 3 and 6. For example, with a line height of 18
            // and 2 rasters, max(3, min(6, 2)) = 3 rows, giving 3 × 24 + 8 = 80 px.
            int altLista = Math.Max(3, Math.Min(6, rasters.Count)) * (altura + 6) + 8;
            _camada.SetBounds(172, y, campoW, altLista);
            Controls.Add(_camada);
            y += altLista + 20;

            Rotulo("Detalhe", 38, y + 4);
            _nivel.DropDownStyle = ComboBoxStyle.DropDownList;
            _nivel.FlatStyle = FlatStyle.Flat;
            _nivel.BackColor = Color.White;
            _nivel.Font = fonte;
            _nivel.SetBounds(172, y, 300, altura + 12);
            Controls.Add(_nivel);
            y += altura + 24;

            _estimativa.ForeColor = Estilo.TextoFraco;
            _estimativa.BackColor = Estilo.Fundo;
            _estimativa.AutoSize = false;
            _estimativa.SetBounds(172, y, campoW, altura * 3 + 10);
            Controls.Add(_estimativa);
            y += altura * 3 + 22;

            _progresso.Maximum = 1000;
            _progresso.Visible = false;
            _progresso.SetBounds(172, y, campoW, 26);
            Controls.Add(_progresso);
            y += 38;

            _status.ForeColor = Estilo.TextoFraco;
            _status.BackColor = Estilo.Fundo;
            _status.AutoSize = false;
            _status.SetBounds(172, y, campoW, altura + 6);
            Controls.Add(_status);
            y += altura + 20;

            _fechar.Text = "Fechar";
            _fechar.UsarPrata();
            _fechar.SetBounds(592, y, 130, 50);
            _fechar.Click += (s, e) => Fechar();
            Controls.Add(_fechar);

            _baixar.Text = "Baixar";
            // Sits left of Fechar with a 12 px gap: 592 − 12 − 180 = 400.
            _baixar.SetBounds(_fechar.Left - 12 - 180, y, 180, 50);
            _baixar.Click += async (s, e) => await BaixarAsync();
            Controls.Add(_baixar);
            y += 78;

            ClientSize = new Size(760, y);
            // Esc triggers _fechar, so during a download it cancels instead of closing the form.
            CancelButton = _fechar;

            // Setting SelectedIndex inside MontarNiveis fires the level handler below, so a layer
            // change always ends in a new estimate.
            _camada.SelectedIndexChanged += (s, e) => MontarNiveis();
            _nivel.SelectedIndexChanged += async (s, e) => await EstimarAsync();

            // A de nome "orto" vem marcada, sem o usuário precisar escolher.
            int idx = rasters.FindIndex(d => (d.Titulo + " " + d.Alternate).ToLowerInvariant().Contains("orto"));
            // FindIndex returns −1 when no title matches, and Math.Max turns that into the first
            // item. Selecting on Shown starts the first estimate only once the form is visible.
            Shown += (s, e) => { if (_camada.Items.Count > 0) _camada.SelectedIndex = Math.Max(0, idx); };
        }

        private void Rotulo(string texto, int x, int y)
        {
            Controls.Add(new Label { Text = texto, AutoSize = true, ForeColor = Estilo.Texto, BackColor = Estilo.Fundo,
                Font = new Font("Segoe UI Semibold", 10f), Location = new Point(x, y) });
        }

        /// <summary>
        /// Null while no layer is selected.
        /// </summary>
        private DatasetGeoNode Atual => (_camada.SelectedItem as ItemRaster)?.Ds;

        private void MontarNiveis()
        {
            _nivel.Items.Clear();
            // The tile set for this layer in the drawing's EPSG; null means the server offers none
            // in that system.
            var ts = Atual == null ? null : _wmts.ConjuntoPara(Atual.Alternate, _epsg);
            if (ts == null) { _estimativa.Text = "esta ortofoto não tem tiles no sistema de coordenadas do desenho."; return; }
            // Mostra só os níveis de até 2 m por pixel, cada um pelo tamanho do pixel.
            foreach (var n in ts.Niveis.Where(n => n.Resolucao(1.0) <= 2.0))
                _nivel.Items.Add(new ItemNivel { Res = n.Resolucao(1.0) });
            // With no level at 2 m or finer, the list stays empty and no estimate runs.
            if (_nivel.Items.Count == 0) return;
            // Pré-marca o último nível que não passa de 10 cm por pixel.
            int pre = 0;
            // Keeps the last index whose pixel is still at least 10 cm. For example, with levels
            // 2, 1, 0.5, 0.25, 0.12 and 0.06 m, pre ends at 4 (0.12 m). If every level is finer
            // than 0.1 m, pre stays at 0.
            for (int i = 0; i < _nivel.Items.Count; i++)
                if (((ItemNivel)_nivel.Items[i]).Res >= 0.1) pre = i;
            _nivel.SelectedIndex = pre;
        }

        /// <summary>
        /// Uses decimal units: 1.5e9 bytes shows as 1.5 GB and 2.5e8 shows as 250 MB, with the
        /// culture's decimal separator.
        /// </summary>
        private static string Tam(double b) => b >= 1e9 ? $"{b / 1e9:0.0} GB" : $"{b / 1e6:0} MB";

        private async Task EstimarAsync()
        {
            var ds = Atual;
            if (ds == null || !(_nivel.SelectedItem is ItemNivel opc)) return;
            int minha = ++_geracao;
            // Baixar stays disabled on every early return below; only a complete estimate can
            // enable it.
            _baixar.Enabled = false;
            _bytesEstimados = 0;
            var ext = _extensaoDe(ds.Alternate);
            if (ext == null) { _estimativa.Text = "não consegui ler a extensão desta ortofoto no servidor."; return; }
            long tiles = OrtofotoOffline.ContarTiles(_wmts.ConjuntoPara(ds.Alternate, _epsg), ext, opc.Res);
            _estimativa.Text = $"{tiles:N0} tiles · medindo o tamanho e conferindo a permissão...";
            // Fetches up to 10 sample tiles. It returns their average size in bytes, how many came
            // back, and whether the server refused them.
            var (media, provados, semPermissao) = await OrtofotoOffline.AmostrarAsync(_wmts, ds.Alternate, _epsg, ext, opc.Res, 10);
            if (minha != _geracao) return; // o usuário já mudou a camada ou o nível
            // A amostra já diz se o servidor recusa os tiles: avisa antes de baixar.
            if (semPermissao)
            {
                _estimativa.Text = "Sem permissão: o servidor recusou os tiles desta ortofoto para o seu usuário.\n" +
                    "Peça acesso ao administrador do portal.";
                return;
            }
            if (provados == 0)
            {
                _estimativa.Text = $"{tiles:N0} tiles · o servidor não respondeu à amostra; tente de novo.";
                return;
            }
            // For example, 12,000 tiles × 45,000 bytes = 540,000,000, shown as 540 MB.
            _bytesEstimados = (long)(tiles * media);
            long livre = 0;
            // Free space on the drive that holds the cache root; if the query throws, livre stays
            // 0.
            try { livre = new DriveInfo(Path.GetPathRoot(PluginApp.Cache.Raiz)).AvailableFreeSpace; } catch { }
            var ja = OrtofotoOffline.Achar(PluginApp.Cache.Raiz, ds.Alternate, _portal);
            _estimativa.Text =
                $"{tiles:N0} tiles · até {Tam(_bytesEstimados)} (média de {media / 1024.0:0} KB por tile, medida)\n" +
                $"Espaço livre no disco: {Tam(livre)}" + (ja != null ? $"\nJá baixada em {ja.Baixada:dd/MM/yyyy} ({Tam(ja.Bytes)}): baixar de novo substitui." : "");
            // O limite é o espaço livre: o .gm tem que caber inteiro.
            bool cabe = livre == 0 || _bytesEstimados < livre * 0.9;
            if (!cabe) _estimativa.Text += "\nNão cabe no disco: escolha um detalhe menor.";
            _baixar.Enabled = cabe;
        }

        private void Fechar()
        {
            // Com download rodando, "Fechar" cancela (o BaixarAsync joga OperationCanceledException);
            // sem ele, fecha como Cancel.
            if (_cts != null) _cts.Cancel();
            else { DialogResult = DialogResult.Cancel; Close(); }
        }

        private async Task BaixarAsync()
        {
            var ds = Atual;
            var opc = _nivel.SelectedItem as ItemNivel;
            var ext = ds == null ? null : _extensaoDe(ds.Alternate);
            // The _cts check stops a second click from starting a parallel download.
            if (ds == null || opc == null || ext == null || _cts != null) return;

            // Grava num .baixando e renomeia só no fim; se falhar ou cancelar, o temporário é apagado.
            string destino = OrtofotoOffline.CaminhoGm(PluginApp.Cache.Raiz, _portal, ds.Alternate);
            string temp = destino + ".baixando";
            _cts = new CancellationTokenSource();
            // A chained assignment disables the layer list, the level list and Baixar together.
            _camada.Enabled = _nivel.Enabled = _baixar.Enabled = false;
            _fechar.Text = "Cancelar";
            _progresso.Visible = true; _progresso.Value = 0;
            var inicio = DateTime.Now;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                // Progress<double> is created on the UI thread, so each report runs there and can
                // touch the controls. Reports range from 0 to 1, and the call returns the number
                // of tiles written.
                int gravados = await PacoteGm.BaixarAsync(_wmts, ds.Alternate, _epsg, ext, opc.Res, temp,
                    new Progress<double>(p =>
                    {
                        // Scales to the bar's 0 to 1000 range and clamps overshoot.
                        _progresso.Value = Math.Min(1000, (int)(p * 1000));
                        double s = (DateTime.Now - inicio).TotalSeconds;
                        // Só depois de passar de 2% o quociente vira tempo: de 0% dava chute de hora.
                        var falta = p > 0.02 ? TimeSpan.FromSeconds(s / p - s) : (TimeSpan?)null;
                        _status.Text = $"baixando... {p:P0}" + (falta == null ? "" :
                            " · faltam ~" + (falta.Value.TotalMinutes >= 1 ? $"{falta.Value.TotalMinutes:0} min" : $"{falta.Value.TotalSeconds:0} s"));
                    }), _cts.Token);
                // Zero tiles counts as a failure: the general catch deletes the temporary file and
                // shows this message.
                if (gravados == 0) throw new InvalidOperationException("nenhum tile veio do servidor (sem permissão ou fora do ar).");
                string versao = await OrtofotoOffline.VersaoAsync(_wmts, ds.Alternate, _epsg, ext);
                // File.Move fails if the target exists, so an older package is removed first.
                if (File.Exists(destino)) File.Delete(destino);
                File.Move(temp, destino);
                var dados = new OrtofotoOffline.Dados
                {
                    Alternate = ds.Alternate,
                    Titulo = ds.Titulo ?? ds.Alternate,
                    Portal = _portal,
                    Epsg = _epsg,
                    Gridset = _wmts.ConjuntoPara(ds.Alternate, _epsg)?.Id,
                    ResMaisFina = opc.Res,
                    Versao = versao,
                    Baixada = DateTime.Now,
                    Tiles = gravados,
                    Bytes = new FileInfo(destino).Length,
                    BaseUrlTiles = _wmts.BaseUrl,
                    Extensao = ext,
                    CaminhoGm = destino
                };
                // Records the package's metadata together with the client's last XML under the
                // cache root.
                OrtofotoOffline.Gravar(PluginApp.Cache.Raiz, dados, _wmts.UltimoXml);
                Baixada = dados;
                _status.Text = $"✔ {gravados:N0} tiles, {Tam(dados.Bytes)}";
                // The finally block still runs after Close and restores the controls.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (OperationCanceledException)
            {
                // On cancel the form stays open, the partial file is removed, and a failed delete
                // is ignored.
                try { File.Delete(temp); } catch { }
                _status.Text = "download cancelado";
            }
            catch (Exception ex)
            {
                try { File.Delete(temp); } catch { }
                _status.Text = "✖ falha no download";
                Mensagem.Mostrar(this, ex.Message, "Ortofoto offline", Mensagem.Tipo.Erro);
            }
            finally
            {
                // Clearing _cts makes Fechar close the form again instead of cancelling.
                _cts?.Dispose(); _cts = null;
                _fechar.Text = "Fechar";
                _camada.Enabled = _nivel.Enabled = true;
                // Once a package has been saved, Baixada is set and Baixar stays disabled.
                _baixar.Enabled = Baixada == null;
                _progresso.Visible = false;
            }
        }

        /// <summary>
        /// List entry for a layer; the ListBox displays its ToString, which is the title or, when
        /// there is none, the Alternate name.
        /// </summary>
        private class ItemRaster
        {
            public DatasetGeoNode Ds;
            public override string ToString() => Ds.Titulo ?? Ds.Alternate;
        }

        private class ItemNivel
        {
            public double Res;
            /// <summary>
            /// For example, 0.25 shows as "até 25 cm por pixel" and 2 shows as "até 2 m por pixel".
            /// </summary>
            public override string ToString() => Res >= 1 ? $"até {Res:0.#} m por pixel" : $"até {Res * 100:0.#} cm por pixel";
        }
    }
}
