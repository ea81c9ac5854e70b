/*
 * Builds a dialog that shows and changes three storage locations: the plugin's own download folder
 * and the CAD program's image cache and point cloud cache folders. The constructor lays out every
 * control top to bottom, moving a shared y coordinate, and then starts a background size count
 * that fills the "Ocupando agora" labels. Each clean button asks for confirmation, empties one
 * folder, refreshes the sizes and reports the bytes freed. "Salvar e aplicar" moves the download
 * root first, then creates, saves and applies the two cache folders with their limits. Any step
 * that fails there shows a warning and leaves the dialog open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Janela de armazenamento do GeoMunicípios.
    /// Organizada em três seções, todas com confirmação ao limpar:
    ///
    /// 1) Downloads do GeoMunicípios
    ///    A pasta onde o GeoMunicípios guarda os recortes baixados.
    ///
    /// 2) Cache de imagens do BricsCAD  (variável IMAGECACHEFOLDER)
    ///    Pasta do cache, uso de cache de imagem em disco e teto de memória.
    ///
    /// 3) Cache de nuvem de pontos do BricsCAD  (variável POINTCLOUDCACHEFOLDER)
    ///    Pasta do cache e limite de tamanho.
    /// </summary>
    public class CacheForm : FormularioMetalico
    {
        /// <summary>
        /// Download root as it was when the dialog opened. Confirmar compares against it to detect
        /// a change, and Sub uses it to move cache paths that lived inside the old root.
        /// </summary>
        private readonly string _raizAntiga;

        const int LarguraJanela = 820;
        const int Xr = 38;   // rótulos
        const int Xc = 150;  // campos

        readonly CampoTexto _pasta    = new CampoTexto(false);
        readonly CampoTexto _imagens  = new CampoTexto(false);
        readonly CampoTexto _nuvem    = new CampoTexto(false);

        readonly Label _ocDownloads     = new Label();
        readonly Label _ocImagens       = new Label();
        readonly Label _ocNuvem         = new Label();

        readonly CheckBox      _disco   = new CheckBox();
        readonly NumericUpDown _mem     = new NumericUpDown();
        readonly NumericUpDown _limite  = new NumericUpDown();

        public CacheForm() : base("Gerenciar Armazenamento", "downloads, cache de imagens e cache de nuvem de pontos do BricsCAD", 88)
        {
            // Captured before the text box is filled, so later edits to the box do not change this
            // baseline.
            _raizAntiga = PluginApp.Cache.Raiz;
            var cfg     = ArmazenamentoBricsCad.Carregar();

            // Width shared by each folder row. With 820 - 2*38 - 112 = 632, the text box gets 632
            // - 132 = 500 px and the "Abrir pasta" button starts at 150 + 632 - 120 = 662, ending
            // at 782, which matches the right margin of 38.
            int largura = LarguraJanela - 2 * Xr - 112;
            int y = Cabecalho.Height + 22;

            // --- 1. Downloads ---
            Secao("1 · Downloads do GeoMunicípios", ref y);

            Rotulo("Pasta", Xr, y + 12);
            _pasta.SetBounds(Xc, y, largura - 132, 44);
            _pasta.Caixa.Text = PluginApp.Cache.Raiz;
            Controls.Add(_pasta);
            Botao("Abrir pasta", Xc + largura - 120, y, 120, 44, () => Abrir(_pasta.Caixa.Text));
            y += 50;

            Ocupado(_ocDownloads, ref y);
            Botao("Limpar downloads", Xr, y, 190, 40, LimparDownloads);
            y += 60;

            // --- 2. Imagens do BricsCAD ---
            Secao("2 · Cache de imagens do BricsCAD  (IMAGECACHEFOLDER)", ref y);

            Rotulo("Pasta", Xr, y + 12);
            _imagens.SetBounds(Xc, y, largura - 132, 44);
            _imagens.Caixa.Text = cfg.Imagens;
            Controls.Add(_imagens);
            Botao("Abrir pasta", Xc + largura - 120, y, 120, 44, () => Abrir(_imagens.Caixa.Text));
            y += 52;

            _disco.Text        = "Usar cache de imagem em disco (várias resoluções por imagem — acelera o zoom)";
            _disco.Checked     = cfg.ImagemDisco;
            _disco.AutoSize     = true;
            _disco.BackColor    = Estilo.Fundo;
            _disco.ForeColor    = Estilo.Texto;
            _disco.Font         = new System.Drawing.Font("Segoe UI", 9.5f);
            _disco.Location     = new System.Drawing.Point(Xc, y);
            Controls.Add(_disco);
            y += 28;

            Rotulo("Memória (MiB)", Xr, y + 4);
            _mem.Minimum = 64; _mem.Maximum = 8192; _mem.Increment = 64;
            // NumericUpDown.Value throws when set outside Minimum..Maximum, so the saved value is
            // clamped first; for example, 32 becomes 64 and 10000 becomes 8192.
            _mem.Value   = Math.Min(8192, Math.Max(64, cfg.ImagemMemMiB));
            _mem.SetBounds(Xc, y, 110, 28);
            Controls.Add(_mem);
            Dica("cache de imagens na memória (padrão do BricsCAD: 160)", Xc + 124, y + 5);
            y += 36;

            Ocupado(_ocImagens, ref y);
            Botao("Limpar cache de imagens", Xr, y, 240, 40, LimparImagens);
            y += 60;

            // --- 3. Nuvem de pontos do BricsCAD ---
            Secao("3 · Cache de nuvem de pontos do BricsCAD  (POINTCLOUDCACHEFOLDER)", ref y);

            Rotulo("Pasta", Xr, y + 12);
            _nuvem.SetBounds(Xc, y, largura - 132, 44);
            _nuvem.Caixa.Text = cfg.Nuvem;
            Controls.Add(_nuvem);
            Botao("Abrir pasta", Xc + largura - 120, y, 120, 44, () => Abrir(_nuvem.Caixa.Text));
            y += 52;

            Rotulo("Limite (GB)", Xr, y + 4);
            _limite.Minimum = 5; _limite.Maximum = 5000; _limite.Increment = 10;
            // Same clamp for the point cloud limit; for example, a stored 2 shows as 5.
            _limite.Value   = Math.Min(5000, Math.Max(5, cfg.NuvemGB));
            _limite.SetBounds(Xc, y, 110, 28);
            Controls.Add(_limite);
            Dica("o BricsCAD lê LAS/LAZ direto e monta o cache sozinho (padrão: 150 GB)", Xc + 124, y + 5);
            y += 36;

            Ocupado(_ocNuvem, ref y);
            Botao("Limpar cache de nuvem", Xr, y, 240, 40, LimparNuvem);
            y += 62;

            // --- Ações finais ---
            var ok = new BotaoMetalico { Text = "Salvar e aplicar" };
            // Right-aligned with the same 38 px margin (820 - 228 + 190 = 782). Created directly
            // rather than through Botao, so it skips UsarPrata and keeps the main button look.
            ok.SetBounds(LarguraJanela - 228, y, 190, 50);
            ok.Click += (s, e) => Confirmar();
            Controls.Add(ok);

            var cancel = new BotaoMetalico { Text = "Cancelar" };
            cancel.UsarPrata();
            cancel.SetBounds(ok.Left - 142, y, 130, 50);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            y += 76;

            // Height is the final y, so adding or removing rows resizes the window without other
            // changes.
            ClientSize        = new System.Drawing.Size(LarguraJanela, y);
            AcceptButton      = ok;
            CancelButton      = cancel;

            // Runs after all labels exist, because the background result writes into them.
            AtualizarTamanhos();
        }

        void Secao(string texto, ref int y)
        {
            Controls.Add(new Label
            {
                Text      = texto,
                AutoSize  = true,
                ForeColor = Estilo.LaranjaClaro,
                BackColor = Estilo.Fundo,
                Font      = new System.Drawing.Font("Segoe UI Semibold", 11f),
                Location  = new System.Drawing.Point(Xr, y),
            });
            // Advances the layout cursor past the heading so the caller places the next row below
            // it.
            y += 30;
        }

        void Rotulo(string texto, int x, int y)
        {
            Controls.Add(new Label
            {
                Text      = texto,
                AutoSize  = true,
                ForeColor = Estilo.Texto,
                BackColor = Estilo.Fundo,
                Font      = new System.Drawing.Font("Segoe UI Semibold", 10f),
                Location  = new System.Drawing.Point(x, y),
            });
        }

        void Dica(string texto, int x, int y)
        {
            Controls.Add(new Label
            {
                Text      = texto,
                AutoSize  = true,
                ForeColor = Estilo.TextoFraco,
                BackColor = Estilo.Fundo,
                Font      = new System.Drawing.Font("Segoe UI", 9f),
                Location  = new System.Drawing.Point(x, y),
            });
        }

        /// <summary>
        /// Sets up a size line that starts as "calculating" until AtualizarTamanhos replaces the
        /// text. AutoEllipsis cuts long text to the label width, and UseMnemonic off keeps an
        /// '&amp;' in a folder path visible instead of treating it as an access key.
        /// </summary>
        void Ocupado(Label l, ref int y)
        {
            l.SetBounds(Xr, y, LarguraJanela - 2 * Xr, 22);
            l.ForeColor = Estilo.TextoFraco;
            l.BackColor = Estilo.Fundo;
            l.Font      = new System.Drawing.Font("Segoe UI", 9.5f);
            l.AutoEllipsis = true;
            l.UseMnemonic  = false;
            l.Text = "Ocupando agora: calculando...";
            Controls.Add(l);
            y += 26;
        }

        /// <summary>
        /// With principal left false, UsarPrata is applied, so every button made here gets the
        /// secondary look. The action runs on each click.
        /// </summary>
        void Botao(string texto, int x, int y, int w, int h, Action acao, bool principal = false)
        {
            var b = new BotaoMetalico { Text = texto };
            if (!principal) b.UsarPrata();
            b.SetBounds(x, y, w, h);
            b.Click += (s, e) => acao();
            Controls.Add(b);
        }

        // ---------------- tamanhos (calculados fora da UI) ----------------

        void AtualizarTamanhos()
        {
            // Control text is read here on the UI thread, before Task.Run, because WinForms
            // controls must not be touched from the worker. The sizes therefore match the paths
            // typed at the moment of the call, not the saved configuration.
            string pDown   = _pasta.Caixa.Text;
            string pImg    = _imagens.Caixa.Text;
            string pNuvem  = _nuvem.Caixa.Text;

            Task.Run(() =>
            {
                long bDown = 0, bImg = 0, bNuvem = 0;
                // If the download count throws, it stays 0 and is shown as "0 B".
                try { bDown = PluginApp.Cache.TamanhoTotal(); } catch { }
                bImg   = ArmazenamentoBricsCad.TamanhoPasta(pImg);
                bNuvem = ArmazenamentoBricsCad.TamanhoPasta(pNuvem);

                try
                {
                    // Results go back to the UI thread through BeginInvoke. If the window was
                    // closed or its handle is gone by then, the call throws and the catch drops
                    // the update.
                    BeginInvoke(new Action(() =>
                    {
                        _ocDownloads.Text = "Ocupando agora: " + Tamanho(bDown) + "  ·  nada é apagado sozinho.";
                        _ocImagens.Text   = "Ocupando agora: " + Tamanho(bImg)   + "  ·  " + EmUso("IMAGECACHEFOLDER",        pImg);
                        _ocNuvem.Text     = "Ocupando agora: " + Tamanho(bNuvem) + "  ·  " + EmUso("POINTCLOUDCACHEFOLDER",   pNuvem);
                    }));
                }
                catch { }
            });
        }

        /// <summary>Mostra se a pasta escolhida já é a que o BricsCAD está usando de fato.</summary>
        static string EmUso(string variavel, string pastaEscolhida)
        {
            // Both sides are trimmed of spaces and trailing slashes and compared without case. So
            // "C:\Cache\" and "c:\cache" count as the same folder. A missing current value is
            // treated as empty and produces the "not defined" text before any comparison.
            string atual = (ArmazenamentoBricsCad.LerTexto(variavel) ?? "").Trim().TrimEnd('\\', '/');
            string esc   = (pastaEscolhida ?? "").Trim().TrimEnd('\\', '/');
            if (atual.Length == 0) return "BricsCAD: pasta ainda nao definida";
            if (!string.Equals(atual, esc, StringComparison.OrdinalIgnoreCase))
                return "BricsCAD ainda usa outra pasta (Salvar e aplicar)";
            return "BricsCAD ja usa esta pasta";
        }

        // ---------------- ações ----------------

        static void Abrir(string pasta)
        {
            try
            {
                // Empty input does nothing. Otherwise the folder is created first, so Explorer
                // opens it even if it did not exist yet. The path is quoted so spaces survive, and
                // any failure is swallowed.
                pasta = (pasta ?? "").Trim();
                if (pasta.Length == 0) return;
                Directory.CreateDirectory(pasta);
                Process.Start("explorer.exe", "\"" + pasta + "\"");
            }
            catch { }
        }

        bool Confirma(string msg)
        {
            return MessageBox.Show(msg, "GeoMunicípios — limpar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        void Fim(long liberado)
        {
            // Recounts all three folders in the background; the message box below shows right
            // away.
            AtualizarTamanhos();
            MessageBox.Show("Pronto. " + Tamanho(liberado) + " liberado(s).", "GeoMunicípios", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void LimparDownloads()
        {
            if (!Confirma("Apagar tudo o que está nos downloads do GeoMunicípios?\n\n" +
                          "Recortes (modelo 3D, nuvem, ortofoto...) já baixados serão removidos; nas próximas vezes o " +
                          "sistema baixa de novo do servidor. Os desenhos já montados não são afetados.")) return;
            // If LimparTudo throws, b stays 0 and the summary reports "0 B liberado(s)".
            long b = 0;
            try { b = PluginApp.Cache.LimparTudo(); } catch { }
            Fim(b);
        }

        void LimparImagens()
        {
            if (!Confirma("Esvaziar o cache de imagens do BricsCAD?\n\n" +
                          "Isso só apaga o cache de visualização (versões em várias resoluções); as imagens originais e os " +
                          "desenhos não são afetados. O BricsCAD refaz o cache ao reabrir as imagens. Feche desenhos com " +
                          "imagens abertas antes, para nada ficar em uso.")) return;
            // Clears the folder currently typed in the box, which can differ from the saved or
            // applied one if the user edited it without saving.
            Fim(ArmazenamentoBricsCad.LimparPasta(_imagens.Caixa.Text.Trim()));
        }

        void LimparNuvem()
        {
            if (!Confirma("Esvaziar o cache de nuvem de pontos do BricsCAD?\n\n" +
                          "As nuvens (.las/.laz) originais não são apagadas, mas o BricsCAD vai reprocessar cada " +
                          "uma na próxima vez que for anexada (pode demorar para nuvens grandes).")) return;
            // Like LimparImagens, this acts on the text box value rather than the saved
            // configuration.
            Fim(ArmazenamentoBricsCad.LimparPasta(_nuvem.Caixa.Text.Trim()));
        }

        /// <summary>
        /// Se a pasta de downloads mudou, os caminhos que estavam dentro dela acompanham a nova pasta.
        /// </summary>
        static string Sub(string caminho, string velha, string nova)
        {
            // Rebases by prefix. With velha "D:\Geo", nova "E:\Geo" and caminho "D:\Geo\img", the
            // result is "E:\Geo\img". Paths outside the old root, or an empty old root, come back
            // unchanged. caminho must not be null; Confirmar passes trimmed text.
            if (!string.IsNullOrEmpty(velha) && caminho.StartsWith(velha, StringComparison.OrdinalIgnoreCase))
                return nova + caminho.Substring(velha.Length);
            return caminho;
        }

        void Confirmar()
        {
            string novaRaiz = _pasta.Caixa.Text.Trim();
            string imagens  = _imagens.Caixa.Text.Trim();
            string nuvem    = _nuvem.Caixa.Text.Trim();

            // Pasta de downloads (valida antes de qualquer outra coisa).
            try
            {
                // An empty box or the same root, ignoring case, skips the move entirely. A
                // DefinirRaiz failure returns before any cache setting is touched.
                if (novaRaiz.Length > 0 && !string.Equals(novaRaiz, _raizAntiga, StringComparison.OrdinalIgnoreCase))
                {
                    PluginApp.Cache.DefinirRaiz(novaRaiz);
                    imagens = Sub(imagens, _raizAntiga, novaRaiz);
                    nuvem   = Sub(nuvem,   _raizAntiga, novaRaiz);
                    // The rebased paths are written back into the boxes, so the dialog shows them
                    // even if a later step stops the save.
                    _imagens.Caixa.Text = imagens;
                    _nuvem.Caixa.Text   = nuvem;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não consegui usar a pasta de downloads:\n" + ex.Message, "GeoMunicípios",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Empty cache folders fall back to the defaults from ArmazenamentoBricsCad.
            if (imagens.Length == 0) imagens = ArmazenamentoBricsCad.PadraoImagens();
            if (nuvem.Length == 0)   nuvem   = ArmazenamentoBricsCad.PadraoNuvem();

            try
            {
                // Both folders must exist before anything is saved; if either cannot be created,
                // nothing is saved or applied.
                Directory.CreateDirectory(imagens);
                Directory.CreateDirectory(nuvem);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não consegui criar a pasta de cache:\n" + ex.Message, "GeoMunicípios",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var c = new ArmazenamentoBricsCad.Config
            {
                Imagens       = imagens,
                Nuvem         = nuvem,
                ImagemDisco   = _disco.Checked,
                ImagemMemMiB  = (int)_mem.Value,
                NuvemGB       = (int)_limite.Value,
            };
            // Saved before Aplicar, so the settings are stored even when the CAD program rejects
            // the variables. The bool from Aplicar only chooses which message appears.
            ArmazenamentoBricsCad.Salvar(c);

            MessageBox.Show(
                ArmazenamentoBricsCad.Aplicar(c)
                    ? "Salvo. As pastas de cache do BricsCAD já estão apontando para os novos locais.\n\n" +
                      "Se o BricsCAD já estava com imagens abertas, feche e reabra o desenho (ou o BricsCAD) " +
                      "para o cache novo valer por completo."
                    : "Salvo, mas o BricsCAD não aceitou todas as variáveis agora. Feche e reabra o BricsCAD para aplicar.",
                "GeoMunicípios", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Reached after both outcomes of Aplicar, so the dialog reports OK whenever the save
            // step finished.
            DialogResult = DialogResult.OK;
            Close();
        }

        static string Tamanho(long b)
        {
            // Uses 1024-based steps. For example, 5000 B gives 4.88 KB, shown as "5 KB". 1,572,864
            // B gives 1.5 MB, shown with one decimal as "1.5 MB"; the decimal separator follows
            // the current culture.
            if (b < 1024) return b + " B";
            double k = b / 1024.0;
            if (k < 1024) return k.ToString("F0") + " KB";
            double m = k / 1024.0;
            if (m < 1024) return m.ToString("F1") + " MB";
            return (m / 1024.0).ToString("F2") + " GB";
        }
    }
}
