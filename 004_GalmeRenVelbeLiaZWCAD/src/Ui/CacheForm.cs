/*
 * Lets the user view and change the folder where PluginApp.Cache keeps downloaded files, see how
 * much space it uses, and empty it. The constructor lays out the rows top-down with a running y
 * offset, and the final y sets the client height. AtualizarOcupado fills the size label when the
 * form opens and again after Limpar. Limpar asks for confirmation, calls LimparTudo and then
 * measures what is left, so a partial clear is reported. A new root is applied only by Salvar
 * through DefinirRaiz; Cancelar and Esc discard the typed path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui;

/// <summary>
/// Onde o plugin guarda tudo que baixa (modelo 3D, ortofoto, nuvem...) e quanto já está ocupando.
/// </summary>
public class CacheForm : FormularioMetalico
{
    /// <summary>
    /// Holds the root path being edited. Changing it has no effect until Confirmar.
    /// </summary>
    private readonly CampoTexto _pasta = new(false);
    private readonly BotaoMetalico _abrir = new();
    private readonly BotaoMetalico _limpar = new();
    private readonly Label _ocupado = new();

    public CacheForm() : base("Gerenciar Armazenamento", "a pasta única onde tudo é baixado e reaproveitado", 88)
    {
        const int larg = 592;
        // Starts below the header. Each row adds its own height plus spacing, and the final y
        // becomes the client height.
        var y = Cabecalho.Height + 26;

        Rotulo("Pasta", 38, y + 12);
        _pasta.SetBounds(130, y, larg - 132, 44);
        _pasta.Caixa.Text = PluginApp.Cache.Raiz;
        Controls.Add(_pasta);

        _abrir.Text = "Abrir pasta";
        _abrir.UsarPrata();
        // The field spans x 130 to 590, so the button sits at x 602 to 722, 12 px to its right.
        _abrir.SetBounds(130 + larg - 120, y, 120, 44);
        _abrir.Click += (_, _) => AbrirPasta();
        Controls.Add(_abrir);
        y += 62;

        _ocupado.SetBounds(38, y, 684, 24);
        _ocupado.ForeColor = Estilo.TextoFraco;
        _ocupado.BackColor = Estilo.Fundo;
        _ocupado.Font = new System.Drawing.Font("Segoe UI", 9.5f);
        // Filled once here and refreshed only by Limpar, so the label does not track files
        // downloaded while the dialog is open.
        AtualizarOcupado();
        Controls.Add(_ocupado);
        y += 36;

        _limpar.Text = "Limpar cache";
        _limpar.UsarPrata();
        _limpar.SetBounds(38, y, 180, 46);
        _limpar.Click += (_, _) => Limpar();
        Controls.Add(_limpar);
        y += 72;

        var salvar = new BotaoMetalico { Text = "Salvar" };
        salvar.SetBounds(572, y, 150, 50);
        salvar.Click += (_, _) => Confirmar();
        Controls.Add(salvar);

        var cancelar = new BotaoMetalico { Text = "Cancelar" };
        cancelar.UsarPrata();
        // Placed 12 px left of Salvar: 572 − 12 − 130 = 430.
        cancelar.SetBounds(salvar.Left - 12 - 130, y, 130, 50);
        cancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(cancelar);

        y += 78;
        ClientSize = new System.Drawing.Size(760, y);

        // Enter runs Confirmar through Salvar's Click handler, and Esc triggers Cancelar.
        AcceptButton = salvar;
        CancelButton = cancelar;
    }

    private void Rotulo(string texto, int x, int y)
    {
        Controls.Add(new Label
        {
            Text = texto,
            AutoSize = true,
            ForeColor = Estilo.Texto,
            BackColor = Estilo.Fundo,
            Font = new System.Drawing.Font("Segoe UI Semibold", 10f),
            Location = new System.Drawing.Point(x, y)
        });
    }

    private void AtualizarOcupado()
    {
        long bytes = 0;
        try
        {
            // If reading the size fails, bytes stays 0 and the label shows "0 B" instead of an
            // error.
            bytes = PluginApp.Cache.TamanhoTotal();
        }
        catch { /* pasta inacessível */ }
        _ocupado.Text = "Ocupando agora: " + Tamanho(bytes) + "  ·  nada é apagado sozinho.";
    }

    private void AbrirPasta()
    {
        try
        {
            var pasta = _pasta.Caixa.Text.Trim();
            if (string.IsNullOrEmpty(pasta))
                return;

            // Works on the typed text, not the saved root. It creates the folder first so Explorer
            // has something to open, and the quotes keep paths with spaces as one argument.
            Directory.CreateDirectory(pasta);
            Process.Start("explorer.exe", "\"" + pasta + "\"");
        }
        catch { /* sem ação: não é essencial */ }
    }

    private void Limpar()
    {
        // Anything other than Yes leaves the cache untouched.
        if (Mensagem.Mostrar(this,
                "Apagar tudo o que está no cache?\n\n" +
                "Os recortes já baixados (modelo 3D, nuvem, ortofoto...) serão removidos do disco. " +
                "Nas próximas vezes o sistema baixa de novo do servidor.\n\n" +
                "Os desenhos já montados não são afetados.",
                "Limpar cache",
                Mensagem.Tipo.Aviso,
                pergunta: true) != DialogResult.Yes)
            return;

        long liberado = 0;
        Exception erro = null;
        try
        {
            // The value returned by LimparTudo is taken as the byte count freed. An exception
            // leaves it at 0 and is kept for the message.
            liberado = PluginApp.Cache.LimparTudo();
        }
        catch (Exception e)
        {
            erro = e;
            Diag.M("CacheForm.Limpar: " + e);
        }

        // Runs whether or not clearing threw, so the label shows the real state.
        AtualizarOcupado();

        // O que ficou na pasta mostra que ALGO nao foi: arquivo em uso por um desenho aberto.
        long restante = 0;
        try { restante = PluginApp.Cache.TamanhoTotal(); } catch { /* pasta sumiu: ok */ }
        // Subtracts what is still on disk. For example, 500 MB reported with 120 MB remaining
        // shows 380 MB. Math.Max stops the result going negative when the leftover exceeds the
        // reported figure.
        liberado = Math.Max(0, liberado - restante);

        // Shows a warning when clearing threw or any bytes remain. The exception text is appended
        // only when there was one.
        if (erro != null || restante > 0)
        {
            Mensagem.Mostrar(this,
                Tamanho(liberado) + " liberado(s), mas " + Tamanho(restante) + " ficaram no cache.\n\n" +
                "Arquivos em uso por um desenho aberto (nuvem, ortofoto) não podem ser apagados. " +
                "Feche esses desenhos e limpe de novo." + (erro == null ? "" : "\n\n" + erro.Message),
                "Limpar cache",
                Mensagem.Tipo.Aviso,
                false);
            return;
        }

        Mensagem.Mostrar(this, "Cache limpo. " + Tamanho(liberado) + " liberado(s).",
            "Limpar cache", Mensagem.Tipo.Sucesso, false);
    }

    private void Confirmar()
    {
        var pasta = _pasta.Caixa.Text.Trim();
        // An empty field, or the same path differing only in letter case, keeps the current root
        // and still closes with OK.
        if (pasta.Length > 0 && !string.Equals(pasta, PluginApp.Cache.Raiz, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                PluginApp.Cache.DefinirRaiz(pasta);
            }
            catch (Exception e)
            {
                // Returns before setting DialogResult, so the dialog stays open to correct the
                // path.
                Mensagem.Mostrar(this, "Não consegui usar essa pasta:\n" + e.Message, "Cache", Mensagem.Tipo.Aviso, false);
                return;
            }
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Each unit uses 1024 as its step. For example, 1,572,864 bytes gives 1536 KB, which is 1.5 MB
    /// and formats as "1.5 MB" with the current culture's decimal separator. Values under 1024 stay
    /// in whole bytes.
    /// </summary>
    private static string Tamanho(long b)
    {
        if (b < 1024) return b + " B";
        var kb = b / 1024.0;
        if (kb < 1024) return kb.ToString("F0") + " KB";
        var mb = kb / 1024.0;
        if (mb < 1024) return mb.ToString("F1") + " MB";
        return (mb / 1024.0).ToString("F2") + " GB";
    }
}
