/*
 * Shows a dialog where the user picks the folder the shared cache uses, sees how much space it
 * takes and can empty it. The path field starts with PluginApp.Cache.Raiz, and only Salvar applies
 * a changed path, through DefinirRaiz. Abrir pasta and Limpar cache act at once and do not wait
 * for Salvar. After a clear, the size label is recomputed from the cache, and one size formatter
 * serves both the label and the result messages.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Cache;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Escolha onde o GeoMunicípios guarda o que baixa e veja o tamanho atual.
    ///
    /// O cache fica pronto, mas ninguém precisa tocar nele para o plugin funcionar.
    /// Esta tela existe para o caso fora do padrão: disco de dados mais folgado, ou unidade de rede.
    /// </summary>
    public class CacheForm : FormularioMetalico
    {
        /// <summary>
        /// Its text is read only when a button uses it and is not tied to the cache.
        /// </summary>
        private readonly CampoTexto _pasta = new CampoTexto(false);
        private readonly BotaoMetalico _abrir = new BotaoMetalico();
        private readonly BotaoMetalico _limpar = new BotaoMetalico();
        private readonly Label _ocupado = new Label();

        public CacheForm()
            : base("Gerenciar Armazenamento", "a pasta única onde tudo é baixado e reaproveitado", 88)
        {
            int w = 592;
            int y = base.Cabecalho.Height + 26;

            Rotulo("Pasta", 38, y + 12);
            _pasta.SetBounds(130, y, w - 132, 44);
            // Starts with the root in use, so Salvar without edits changes nothing.
            _pasta.Caixa.Text = PluginApp.Cache.Raiz;
            Controls.Add(_pasta);

            _abrir.Text = "Abrir pasta"; _abrir.UsarPrata();
            _abrir.SetBounds(130 + w - 120, y, 120, 44);
            _abrir.Click += delegate { AbrirPasta(); };
            Controls.Add(_abrir);
            y += 62;

            _ocupado.SetBounds(38, y, 684, 24);
            _ocupado.ForeColor = Estilo.TextoFraco; _ocupado.BackColor = Estilo.Fundo;
            _ocupado.Font = new Font("Segoe UI", 9.5f);
            AtualizarOcupado();
            Controls.Add(_ocupado);
            y += 36;

            _limpar.Text = "Limpar cache";
            _limpar.UsarPrata();
            _limpar.SetBounds(38, y, 180, 46);
            _limpar.Click += delegate { Limpar(); };
            Controls.Add(_limpar);
            y += 72;

            BotaoMetalico ok = new BotaoMetalico { Text = "Salvar" };
            ok.SetBounds(572, y, 150, 50);
            ok.Click += delegate { Confirmar(); };
            Controls.Add(ok);
            BotaoMetalico cancelar = new BotaoMetalico { Text = "Cancelar" };
            cancelar.UsarPrata();
            cancelar.SetBounds(ok.Left - 12 - 130, y, 130, 50);
            cancelar.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancelar);
            y += 78;

            ClientSize = new Size(760, y);
            // Enter triggers Salvar and Escape triggers Cancelar.
            AcceptButton = ok; CancelButton = cancelar;
        }

        private void Rotulo(string texto, int x, int y)
        {
            Controls.Add(new Label
            {
                Text = texto, AutoSize = true, ForeColor = Estilo.Texto, BackColor = Estilo.Fundo,
                Font = new Font("Segoe UI Semibold", 10f), Location = new Point(x, y)
            });
        }

        private void AtualizarOcupado()
        {
            long b = 0;
            // If the size cannot be read, the label shows 0 B and the dialog still opens.
            try { b = PluginApp.Cache.TamanhoTotal(); } catch { }
            _ocupado.Text = "Ocupando agora: " + Tamanho(b) + "  ·  nada é apagado sozinho.";
        }

        private void AbrirPasta()
        {
            try
            {
                // Uses the text as typed even if it has not been saved; an empty field does
                // nothing.
                string p = _pasta.Caixa.Text.Trim();
                if (string.IsNullOrEmpty(p)) return;
                // Creating the folder first lets Explorer open it even if it did not exist yet;
                // the quotes keep paths with spaces whole. Any error is ignored.
                Directory.CreateDirectory(p);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + p + "\"");
            } catch { }
        }

        /// <summary>
        /// Remove TODOS os recortes guardados (modelo 3D, nuvem, ortofoto...). É de propósito:
        /// os desenhos salvos continuam abrindo, e o plugin baixa de novo quando precisar.
        /// Já abertos no ZWCAD seguram o arquivo — aí mostra o que não deu e fica com o resto.
        /// </summary>
        private void Limpar()
        {
            if (Mensagem.Mostrar(this,
                    "Apagar tudo o que está no cache?\n\nOs recortes já baixados (modelo 3D, nuvem, ortofoto...) serão removidos do disco. Nas próximas vezes o sistema baixa de novo do servidor.\n\nOs desenhos já montados não são afetados.",
                    "Limpar cache", Mensagem.Tipo.Aviso, true) != DialogResult.Yes)
                return;

            long liberado = 0;
            Exception erro = null;
            // A failure is logged and kept for the message, and the size is still recomputed
            // below.
            try { liberado = PluginApp.Cache.LimparTudo(); }
            catch (Exception ex) { erro = ex; GalmeRen.VelbeLia.ZWCAD.Entidades.Diag.M("CacheForm.Limpar: " + ex); }
            AtualizarOcupado();

            long sobrou = 0;
            try { sobrou = PluginApp.Cache.TamanhoTotal(); } catch { }
            // What remains is subtracted from the reported figure and clamped at zero: 500 MB
            // reported with 120 MB left shows as 380 MB freed.
            liberado = Math.Max(0, liberado - sobrou);

            // A warning appears whenever anything remains or the clear threw, with the error text
            // appended when there is one.
            if (erro != null || sobrou > 0)
                Mensagem.Mostrar(this, Tamanho(liberado) + " liberado(s), mas "
                    + Tamanho(sobrou) + " ficaram no cache.\n\n"
                    + "Arquivos em uso por um desenho aberto (nuvem, ortofoto) não podem ser apagados. Feche esses desenhos e limpe de novo." + (erro != null ? "\n\n" + erro.Message : ""),
                    "Limpar cache", Mensagem.Tipo.Aviso, false);
            else
                Mensagem.Mostrar(this, "Cache limpo. " + Tamanho(liberado) + " liberado(s).",
                    "Limpar cache", Mensagem.Tipo.Sucesso, false);
        }

        private void Confirmar()
        {
            string w = _pasta.Caixa.Text.Trim();
            // The root changes only when the text is non-empty and differs ignoring case; an empty
            // field keeps the current root and still closes with OK.
            if (w.Length > 0 && !string.Equals(w, PluginApp.Cache.Raiz, StringComparison.OrdinalIgnoreCase))
            {
                // If the new folder is rejected, the dialog stays open for another try.
                try { PluginApp.Cache.DefinirRaiz(w); }
                catch (Exception e) { Mensagem.Mostrar(this, "Não consegui usar essa pasta:\n" + e.Message, "Cache", Mensagem.Tipo.Aviso, false); return; }
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Each step divides by 1024: below 1024 bytes it prints bytes, then whole KB, one-decimal
        /// MB or two-decimal GB. For example, 3000000 bytes is about 2929.7 KB, so it prints 2.9
        /// MB.
        /// </summary>
        private static string Tamanho(long b)
        {
            if (b < 1024) return b + " B";
            double k = b / 1024.0;
            if (k < 1024) return string.Format("{0:F0} KB", k);
            double m = k / 1024.0;
            if (m < 1024) return string.Format("{0:F1} MB", m);
            double g = m / 1024.0;
            return string.Format("{0:F2} GB", g);
        }
    }
}
