/*
 * Dialog for choosing a folder of 360° photos, with two OK outcomes. "Mapear e abrir" requires an
 * existing folder, while "Abrir já mapeadas", offered only when temMapeadas is true, returns with
 * SoAbrirMapeadas set and skips the folder check. Editing the path or toggling subfolders restarts
 * a 450 ms debounce timer, and when that timer fires, AtualizarResumo counts the JPG files and
 * updates the summary label. After OK, the caller reads Pasta, IncluirSubpastas and
 * SoAbrirMapeadas.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui;

// Escolha da pasta de fotos 360 do "Tour Virtual Local": mapear a pasta escolhida ou
// abrir as fotos ja mapeadas.
public class TourLocalForm : FormularioMetalico
{
    private readonly CampoTexto _pasta = new(false);
    private readonly BotaoMetalico _procurar = new();
    private readonly CaixaMarcar _subpastas = new();
    private readonly Label _resumo = new();
    /// <summary>
    /// Works as a one-shot timer, because its Tick handler stops it before updating. Each restart
    /// pushes the update another 450 ms later.
    /// </summary>
    private readonly System.Windows.Forms.Timer _debounce = new() { Interval = 450 };
    /// <summary>
    /// Set only when temMapeadas is true and the summary is non-empty. It is shown while the path
    /// box is empty.
    /// </summary>
    private string? _resumoMapeadas;

    public string Pasta { get; private set; } = "";
    /// <summary>
    /// Reads the checkbox at the moment it is accessed, and the checkbox starts checked.
    /// </summary>
    public bool IncluirSubpastas => _subpastas.Checked;
    // true: so abrir as fotos ja mapeadas.
    public bool SoAbrirMapeadas { get; private set; }

    public TourLocalForm(string pastaSugerida, bool temMapeadas, string resumoMapeadas)
        : base("Tour Virtual Local",
               "Fotos 360° (equirretangulares com GPS) de uma pasta do seu computador", 88)
    {
        // The layout lines up at x 742. The browse button ends at 150 + 592, the note at 38 + 704
        // and the OK button at 552 + 190.
        const int contW = 592;
        int y = Cabecalho.Height + 26;
        Rotulo("Pasta das fotos", 38, y + 12);
        _pasta.SetBounds(150, y, contW - 132, 44);
        _pasta.Caixa.Text = pastaSugerida ?? "";
        Controls.Add(_pasta);
        _procurar.Text = "Procurar…";
        _procurar.UsarPrata();
        _procurar.SetBounds(150 + contW - 120, y, 120, 44);
        _procurar.Click += (_, _) => Procurar();
        Controls.Add(_procurar);

        y += 60;
        _subpastas.Text = "Incluir as subpastas";
        _subpastas.Checked = true;
        _subpastas.SetBounds(150, y, 300, 26);
        _subpastas.CheckedChanged += (_, _) => AgendarResumo();
        Controls.Add(_subpastas);

        y += 38;
        _resumo.AutoSize = false;
        _resumo.ForeColor = Estilo.TextoFraco;
        _resumo.BackColor = Estilo.Fundo;
        _resumo.Font = new Font("Segoe UI", 9.5f);
        _resumo.SetBounds(150, y, contW, 44);
        Controls.Add(_resumo);

        y += 50;
        var nota = new Label
        {
            AutoSize = false, ForeColor = Estilo.TextoFraco, BackColor = Estilo.Fundo,
            Font = new Font("Segoe UI", 9f),
            Text = "Cada foto vira uma bolha laranja no desenho, na posição do GPS, ligadas por uma linha de rota. "
                 + "Clique numa bolha para ver a foto 360° e navegar para as vizinhas. Tudo local — nada é enviado."
        };
        nota.SetBounds(38, y, 704, 44);
        Controls.Add(nota);

        y += 58;
        var ok = new BotaoMetalico { Text = "Mapear e abrir" };
        ok.SetBounds(552, y, 190, 50);
        ok.Click += (_, _) => Confirmar(false);
        Controls.Add(ok);
        // Tracks the left edge of the last button placed, so the next one goes 12 px to its left.
        // With mapped photos, the buttons start at x 552, 340 and 208. Without them, the cancel
        // button starts at 420.
        int xd = ok.Left;
        if (temMapeadas)
        {
            var ja = new BotaoMetalico { Text = "Abrir já mapeadas" };
            ja.UsarPrata();
            ja.SetBounds(xd - 12 - 200, y, 200, 50);
            ja.Click += (_, _) => Confirmar(true);
            Controls.Add(ja);
            xd = ja.Left;
            // com fotos ja mapeadas, guarda o resumo delas para mostrar enquanto nao ha pasta escolhida.
            if (!string.IsNullOrEmpty(resumoMapeadas)) _resumoMapeadas = resumoMapeadas;
        }
        var cancel = new BotaoMetalico { Text = "Cancelar" };
        cancel.UsarPrata();
        cancel.SetBounds(xd - 12 - 120, y, 120, 50);
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(cancel);

        y += 78;
        ClientSize = new Size(780, y);
        AcceptButton = ok;
        CancelButton = cancel;
        _debounce.Tick += (_, _) => { _debounce.Stop(); AtualizarResumo(); };
        _pasta.Caixa.TextChanged += (_, _) => AgendarResumo();
        // Runs the update once as soon as the dialog appears, without waiting for the debounce.
        Shown += (_, _) => AtualizarResumo();
    }

    private void Rotulo(string texto, int x, int y)
    {
        Controls.Add(new Label { Text = texto, AutoSize = true, ForeColor = Estilo.Texto, BackColor = Estilo.Fundo,
            Font = new Font("Segoe UI Semibold", 10f), Location = new Point(x, y) });
    }

    private void AgendarResumo()
    {
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// Runs on the UI thread. An empty path shows the mapped summary, a missing folder shows a
    /// notice, and otherwise the method counts files ending in .jpg or .jpeg, ignoring case.
    /// Enumeration errors, such as denied access, appear in the label with their message.
    /// </summary>
    private void AtualizarResumo()
    {
        var pasta = _pasta.Caixa.Text.Trim();
        // sem pasta escolhida, o resumo mostra o que ja esta mapeado.
        if (pasta.Length == 0)
        {
            _resumo.Text = _resumoMapeadas ?? "";
            return;
        }
        if (!Directory.Exists(pasta))
        {
            _resumo.ForeColor = Estilo.TextoFraco;
            _resumo.Text = "Pasta não encontrada.";
            return;
        }
        try
        {
            var opcao = _subpastas.Checked ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            int n = 0;
            foreach (var f in Directory.EnumerateFiles(pasta, "*.*", opcao))
            {
                if (!f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)) continue;
                n++;
                // Counting stops at 200000, so that is the highest number the summary can report.
                if (n >= 200000) break;
            }
            _resumo.ForeColor = n > 0 ? Estilo.Sucesso : Estilo.TextoFraco;
            _resumo.Text = n > 0
                ? n + " foto(s) JPG encontrada(s). O GPS de cada uma será lido ao mapear."
                : "Nenhuma foto JPG nessa pasta.";
        }
        catch (Exception ex)
        {
            _resumo.Text = "Não consegui ler a pasta: " + ex.Message;
        }
    }

    private void Procurar()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Escolha a pasta com as fotos 360° (equirretangulares, JPG com GPS)",
            ShowNewFolderButton = false,
            SelectedPath = Directory.Exists(_pasta.Caixa.Text.Trim()) ? _pasta.Caixa.Text.Trim() : ""
        };
        // Setting the text raises TextChanged, which schedules a debounced summary update.
        if (dlg.ShowDialog(this) == DialogResult.OK) _pasta.Caixa.Text = dlg.SelectedPath;
    }

    /// <summary>
    /// With soAbrir true, the folder check is skipped, and Pasta receives the trimmed text even
    /// when it is empty.
    /// </summary>
    private void Confirmar(bool soAbrir)
    {
        var pasta = _pasta.Caixa.Text.Trim();
        if (!soAbrir && (pasta.Length == 0 || !Directory.Exists(pasta)))
        {
            _resumo.ForeColor = Color.FromArgb(0xFF, 0x96, 0x78);
            _resumo.Text = "Escolha uma pasta que exista no computador.";
            return;
        }
        Pasta = pasta;
        SoAbrirMapeadas = soAbrir;
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stopping and disposing the timer keeps a pending Tick from updating the label after the
        // form has closed.
        _debounce.Stop();
        _debounce.Dispose();
        base.OnFormClosed(e);
    }
}
