/*
 * Shows a dialog where the user picks a raster layer and a resolution, estimates the download size
 * from a sample of tiles, and then fetches the whole extent into a local file. Choosing a layer
 * rebuilds the level list, which selects a default level. That change runs the estimate, which
 * enables Baixar only when the result fits on disk. The download and the close button share _cts,
 * so while a download runs the close button cancels it instead of closing the form.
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

namespace GalmeRen.VelbeLia.ZWCAD.Ui;

/// <summary>Baixa uma ortofoto (o retangulo INTEIRO, do tamanho que ela tem no
/// servidor) para usar offline, escolhendo o detalhe mais fino para baixar e
/// mostrando antes quanto vai custar.</summary>
public class OrtoOfflineForm : FormularioMetalico
{
    /// <summary>
    /// Set only after the file has been moved into place and its metadata recorded; it stays null
    /// on cancel or failure.
    /// </summary>
    public OrtofotoOffline.Dados? Baixada { get; private set; }

    private readonly WmtsClient _wmts;
    private readonly int _epsg;
    private readonly Func<string, Bbox?> _extensaoDe;   // alternate -> retangulo
    private readonly string _portal;
    private readonly ListBox _camada = new();
    private readonly ComboBox _nivel = new();
    private readonly Label _estimativa = new();
    private readonly BarraProgresso _progresso = new();
    private readonly Label _status = new();
    private readonly BotaoMetalico _baixar = new();
    private readonly BotaoMetalico _fechar = new();
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Each estimate takes a new value, so a sample that finishes after a newer estimate has
    /// started is ignored.
    /// </summary>
    private int _geracao;
    /// <summary>
    /// Reset to 0 at the start of every estimate and set again only after a successful sample.
    /// </summary>
    private long _bytesEstimados;

    public OrtoOfflineForm(WmtsClient wmts, List<DatasetGeoNode> rasters,
        Func<string, Bbox?> extensaoDe, int epsg, string portal)
        : base("Ortofoto offline", "a ortofoto do município inteira no PC, para trabalhar sem internet", 88)
    {
        _wmts = wmts;
        _epsg = epsg;
        _extensaoDe = extensaoDe;
        _portal = portal;

        const int w = 550;
        var fonte = new Font("Segoe UI", 10f);
        int lin = TextRenderer.MeasureText("Ag", fonte).Height;
        int y = Cabecalho.Height + 20;

        Rotulo("Ortofoto", 38, y + 4);
        _camada.BorderStyle = BorderStyle.FixedSingle;
        _camada.BackColor = Color.White;
        _camada.Font = fonte;
        _camada.IntegralHeight = false;
        foreach (var ds in rasters)
            _camada.Items.Add(new ItemRaster { Ds = ds });
        // The list gets between 3 and 6 rows whatever the raster count: 10 rasters give 6 rows and
        // 1 raster gives 3, each row lin+6 pixels plus 8 of padding.
        int altLista = Math.Max(3, Math.Min(6, rasters.Count)) * (lin + 6) + 8;
        _camada.SetBounds(172, y, w, altLista);
        Controls.Add(_camada);
        y += altLista + 20;

        Rotulo("Detalhe", 38, y + 4);
        _nivel.DropDownStyle = ComboBoxStyle.DropDownList;
        _nivel.FlatStyle = FlatStyle.Flat;
        _nivel.BackColor = Color.White;
        _nivel.Font = fonte;
        _nivel.SetBounds(172, y, 300, lin + 12);
        Controls.Add(_nivel);
        y += lin + 24;

        _estimativa.ForeColor = Estilo.TextoFraco;
        _estimativa.BackColor = Estilo.Fundo;
        _estimativa.AutoSize = false;
        _estimativa.SetBounds(172, y, w, lin * 3 + 10);
        Controls.Add(_estimativa);
        y += lin * 3 + 22;

        _progresso.Maximum = 1000;
        _progresso.Visible = false;
        _progresso.SetBounds(172, y, w, 26);
        Controls.Add(_progresso);
        y += 38;
        _status.ForeColor = Estilo.TextoFraco;
        _status.BackColor = Estilo.Fundo;
        _status.AutoSize = false;
        _status.SetBounds(172, y, w, lin + 6);
        Controls.Add(_status);
        y += lin + 20;

        _fechar.Text = "Fechar";
        _fechar.UsarPrata();
        _fechar.SetBounds(592, y, 130, 50);
        _fechar.Click += (_, _) => Fechar();
        Controls.Add(_fechar);

        _baixar.Text = "Baixar";
        // Sits 12 pixels left of Fechar: 592 - 12 - 180 = 400.
        _baixar.SetBounds(_fechar.Left - 12 - 180, y, 180, 50);
        _baixar.Click += async (_, _) => await BaixarAsync();
        Controls.Add(_baixar);
        y += 78;

        ClientSize = new Size(760, y);
        // Esc goes through Fechar, so during a download it cancels instead of closing.
        CancelButton = _fechar;

        _camada.SelectedIndexChanged += (_, _) => MontarNiveis();
        _nivel.SelectedIndexChanged += async (_, _) => await EstimarAsync();
        // Looks for the first raster whose title plus alternate contains "orto". FindIndex gives
        // -1 when none matches, and the Math.Max below turns that into 0.
        int idx = rasters.FindIndex(d => (d.Titulo + " " + d.Alternate).ToLowerInvariant().Contains("orto"));
        // Setting SelectedIndex raises SelectedIndexChanged, which starts the chain of
        // MontarNiveis and then EstimarAsync.
        Shown += (_, _) => { if (_camada.Items.Count > 0) _camada.SelectedIndex = Math.Max(0, idx); };
    }

    private void Rotulo(string texto, int x, int y)
        => Controls.Add(new Label
        {
            Text = texto, AutoSize = true, ForeColor = Estilo.Texto, BackColor = Estilo.Fundo,
            Font = new Font("Segoe UI Semibold", 10f), Location = new Point(x, y),
        });

    private DatasetGeoNode? Atual => (_camada.SelectedItem as ItemRaster)?.Ds;

    private void MontarNiveis()
    {
        _nivel.Items.Clear();
        // A null set means no selection or no tile set for the drawing's EPSG, and the level list
        // is then left empty.
        var set = Atual == null ? null : _wmts.ConjuntoPara(Atual.Alternate, _epsg);
        if (set == null)
        {
            _estimativa.Text = "esta ortofoto não tem tiles no sistema de coordenadas do desenho.";
            return;
        }
        // so faz sentido baixar a partir de 2 m por pixel
        foreach (var n in set.Niveis.Where(n => n.Resolucao(1) <= 2.0))
            _nivel.Items.Add(new ItemNivel { Res = n.Resolucao(1) });
        if (_nivel.Items.Count == 0) return;
        // The default is the last level in list order whose resolution is at least 0.10. For 2, 1,
        // 0.5, 0.25, 0.125, 0.0625 it is index 4 (0.125), and if no level qualifies it stays 0.
        int pad = 0;
        for (int i = 0; i < _nivel.Items.Count; i++)
            if (((ItemNivel)_nivel.Items[i]).Res >= 0.10) pad = i;
        _nivel.SelectedIndex = pad;
    }

    /// <summary>
    /// Uses decimal units: 1.5e9 bytes gives "1.5 GB" and 250e6 gives "250 MB".
    /// </summary>
    private static string Tam(double b)
        => b >= 1e9 ? $"{b / 1e9:0.0} GB" : $"{b / 1e6:0} MB";

    private async Task EstimarAsync()
    {
        var ds = Atual;
        if (ds == null || _nivel.SelectedItem is not ItemNivel n) return;
        // Captures this estimate's generation and keeps Baixar disabled until the estimate proves
        // that the download fits.
        int g = ++_geracao;
        _baixar.Enabled = false;
        _bytesEstimados = 0;
        var box = _extensaoDe(ds.Alternate);
        // On this early return Baixar stays disabled.
        if (box == null)
        {
            _estimativa.Text = "não consegui ler a extensão desta ortofoto no servidor.";
            return;
        }
        long tiles = OrtofotoOffline.ContarTiles(_wmts.ConjuntoPara(ds.Alternate, _epsg), box, n.Res);
        _estimativa.Text = $"{tiles:N0} tiles · medindo o tamanho e conferindo a permissão...";
        // Downloads 10 sample tiles to get the mean bytes per tile, how many answered, and whether
        // the server refused access.
        var (media, ok, semPermissao) = await OrtofotoOffline.AmostrarAsync(
            _wmts, ds.Alternate, _epsg, box, n.Res, 10);
        // A newer estimate started while this one awaited, so its results would overwrite the
        // current ones.
        if (g != _geracao) return;
        if (semPermissao)
        {
            _estimativa.Text = "Sem permissão: o servidor recusou os tiles desta ortofoto para o seu usuário.\n" +
                               "Peça acesso ao administrador do portal.";
            return;
        }
        if (ok == 0)
        {
            _estimativa.Text = $"{tiles:N0} tiles · o servidor não respondeu à amostra; tente de novo.";
            return;
        }
        // For example, 20,000 tiles at a mean of 40 KB each give about 819 MB.
        _bytesEstimados = (long)(tiles * media);

        // If the drive query throws, livre stays 0, which the check below treats as unknown and
        // allows.
        long livre = 0;
        try
        {
            var raiz = Path.GetPathRoot(PluginApp.Cache.Raiz);
            livre = new DriveInfo(raiz).AvailableFreeSpace;
        }
        catch { }
        var ja = OrtofotoOffline.Achar(PluginApp.Cache.Raiz, ds.Alternate, _portal);
        _estimativa.Text = $"{tiles:N0} tiles · até {Tam(_bytesEstimados)} (média de {media / 1024.0:0} KB por tile, medida)\n" +
                           $"Espaço livre no disco: {Tam(livre)}" +
                           (ja != null ? $"\nJá baixada em {ja.Baixada:dd/MM/yyyy} ({Tam(ja.Bytes)}): baixar de novo substitui." : "");
        // o arquivo final tambem aparece no espaco livre durante o download (download, depois grava, depois renomea)
        bool cabe = livre == 0 || _bytesEstimados < livre * 0.9;
        if (!cabe) _estimativa.Text += "\nNão cabe no disco: escolha um detalhe menor.";
        _baixar.Enabled = cabe;
    }

    private void Fechar()
    {
        // During a download it only cancels; the finally block in BaixarAsync restores the buttons
        // and the form stays open.
        if (_cts != null) { _cts.Cancel(); return; }
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private async Task BaixarAsync()
    {
        var ds = Atual;
        if (ds == null || _nivel.SelectedItem is not ItemNivel n) return;
        var box = _extensaoDe(ds.Alternate);
        // A non-null _cts means a download is already running, so a second click does nothing.
        if (box == null || _cts != null) return;

        string final = OrtofotoOffline.CaminhoGm(PluginApp.Cache.Raiz, _portal, ds.Alternate);
        // Tiles are written to the temporary name first and renamed only after everything has
        // succeeded.
        string temp = final + ".baixando";
        _cts = new CancellationTokenSource();
        _camada.Enabled = _nivel.Enabled = false;
        _baixar.Enabled = false;
        _fechar.Text = "Cancelar";
        _progresso.Visible = true;
        _progresso.Value = 0;
        var inicio = DateTime.Now;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            var progresso = new Progress<double>(p =>
            {
                // p runs from 0 to 1 and maps onto the 0..1000 bar. Remaining time is elapsed/p
                // minus elapsed: 60 s at p = 0.25 gives 240 - 60 = 180 s, shown as "3 min". It is
                // computed only after 2 %, when the ratio stops jumping.
                _progresso.Value = Math.Min(1000, (int)(p * 1000));
                var decorrido = DateTime.Now - inicio;
                double s = decorrido.TotalSeconds;
                var falta = p > 0.02 ? TimeSpan.FromSeconds(s / p - s) : (TimeSpan?)null;
                _status.Text = $"baixando... {p:P0}" +
                               (falta is { } f ? $" · faltam ~{(f.TotalMinutes < 1 ? $"{f.TotalSeconds:0} s" : $"{f.TotalMinutes:0} min")}" : "");
            });
            int tiles = await PacoteGm.BaixarAsync(_wmts, ds.Alternate, _epsg, box, n.Res, temp,
                progresso, _cts.Token);
            // Zero tiles counts as a failure and goes to the generic catch, which deletes the
            // temporary file.
            if (tiles == 0) throw new InvalidOperationException("nenhum tile veio do servidor (sem permissão ou fora do ar).");

            string versao = await OrtofotoOffline.VersaoAsync(_wmts, ds.Alternate, _epsg, box);
            // renomeia so depois de tudo baixado: um .gm pela metade nao substitui o que ja esta offline
            if (File.Exists(final)) File.Delete(final);
            File.Move(temp, final);
            var dados = new OrtofotoOffline.Dados
            {
                Alternate = ds.Alternate, Titulo = ds.Titulo ?? ds.Alternate, Portal = _portal,
                Epsg = _epsg, Gridset = _wmts.ConjuntoPara(ds.Alternate, _epsg)?.Id,
                ResMaisFina = n.Res, Versao = versao, Baixada = DateTime.Now,
                Tiles = tiles, Bytes = new FileInfo(final).Length, BaseUrlTiles = _wmts.BaseUrl,
                Extensao = box, CaminhoGm = final,
            };
            // Stores the metadata record together with the last XML the WMTS client received.
            OrtofotoOffline.Gravar(PluginApp.Cache.Raiz, dados, _wmts.UltimoXml);
            Baixada = dados;
            _status.Text = $"✔ {tiles:N0} tiles, {Tam(dados.Bytes)}";
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException)
        {
            // Best-effort cleanup; the temporary file may not exist yet.
            try { File.Delete(temp); } catch { }
            _status.Text = "download cancelado";
        }
        catch (Exception ex)
        {
            try { File.Delete(temp); } catch { }
            _status.Text = "✖ falha no download";
            // The user sees the exception message, including the zero-tile case thrown above.
            Mensagem.Mostrar(this, ex.Message, "Ortofoto offline", Mensagem.Tipo.Erro);
        }
        finally
        {
            // Clearing _cts makes Fechar close the form again and allows a new download.
            _cts?.Dispose();
            _cts = null;
            _fechar.Text = "Fechar";
            _camada.Enabled = _nivel.Enabled = true;
            // Baixar is re-enabled only if nothing was saved; after a success the form is already
            // closing.
            _baixar.Enabled = Baixada == null;
            _progresso.Visible = false;
        }
    }

    /// <summary>
    /// Wraps a dataset so the ListBox shows its title, or its alternate when there is no title.
    /// </summary>
    private class ItemRaster
    {
        public DatasetGeoNode Ds = null!;
        public override string ToString() => Ds.Titulo ?? Ds.Alternate;
    }

    private class ItemNivel
    {
        public double Res;
        /// <summary>
        /// Values of 1 or more show in metres, smaller ones in centimetres: 0.25 gives "até 25 cm
        /// por pixel" and 2 gives "até 2 m por pixel".
        /// </summary>
        public override string ToString() => Res >= 1.0 ? $"até {Res:0.#} m por pixel" : $"até {Res * 100:0.#} cm por pixel";
    }
}
