/*
 * Shows the licence state of this machine and lets the user activate a key, revalidate it, open
 * their online profile or release this computer. Every view of the state comes from GestorLicenca.
 * Atualizar rebuilds the labels from its properties, and runs once at construction and whenever
 * GestorLicenca raises Mudou. The three action methods also call it when their server calls end,
 * except when the user cancels a machine swap. Ativar, Validar and Liberar share one pattern:
 * Ocupado disables the buttons and posts a message, the async call is awaited, and Ocupado
 * re-enables the buttons with the outcome.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>Tela da licença: situação, chave e ações de ativar, validar e liberar.</summary>
    public class LicencaForm : FormularioMetalico
    {
        private readonly Label _situacao = new Label();
        private readonly Label _motivo = new Label();
        private readonly Label _detalhes = new Label();
        /// <summary>
        /// Upper-cased and capped at 24 characters in the constructor; Ativar reads it trimmed and
        /// requires at least 16.
        /// </summary>
        private readonly CampoTexto _chave = new CampoTexto();
        private readonly BotaoMetalico _ativar = new BotaoMetalico();
        private readonly BotaoMetalico _validar = new BotaoMetalico();
        private readonly BotaoMetalico _perfil = new BotaoMetalico();
        /// <summary>
        /// Enabled only while GestorLicenca holds a key, set in Atualizar, though Ocupado(false)
        /// turns it back on until Atualizar runs again.
        /// </summary>
        private readonly BotaoMetalico _liberar = new BotaoMetalico();
        /// <summary>
        /// Shared message line: holds the help text until an action writes its progress or result
        /// over it, either through Ocupado or directly.
        /// </summary>
        private readonly Label _msg = new Label();

        public LicencaForm()
            : base("Licença do GeoMunicípios", "1 licença = 1 usuário = 1 computador", 88)
        {
            // Layout is absolute: largura is the content width and y a running top edge; each
            // block is placed at y and y then advances by its height plus a gap, e.g. 34 + 2 after
            // the status line.
            int largura = 684;
            int y = Cabecalho.Height + 22;

            _situacao.SetBounds(38, y, largura, 34);
            _situacao.Font = new Font("Segoe UI Semibold", 17f);
            _situacao.BackColor = Estilo.Fundo;
            Controls.Add(_situacao);
            y += 36;

            _motivo.SetBounds(38, y, largura, 44);
            _motivo.Font = new Font("Segoe UI", 10.5f);
            _motivo.ForeColor = Estilo.Texto;
            _motivo.BackColor = Estilo.Fundo;
            Controls.Add(_motivo);
            y += 50;

            _detalhes.SetBounds(38, y, largura, 110);
            _detalhes.Font = new Font("Consolas", 9.5f);
            _detalhes.ForeColor = Estilo.TextoFraco;
            _detalhes.BackColor = Estilo.Fundo;
            Controls.Add(_detalhes);
            y += 118;

            Controls.Add(new Label
            {
                Text = "Chave de licença",
                AutoSize = true,
                ForeColor = Estilo.Texto,
                BackColor = Estilo.Fundo,
                Font = new Font("Segoe UI Semibold", 10f),
                Location = new Point(38, y)
            });
            y += 26;

            // Key box and Ativar share one row: the box is 684 - 170 = 514 wide from x 38, ending
            // at 552, and the button starts at 38 + 684 - 158 = 564, leaving a 12-pixel gap and
            // ending at 722, the right margin.
            _chave.SetBounds(38, y, largura - 170, 46);
            _chave.Caixa.CharacterCasing = CharacterCasing.Upper;
            _chave.Caixa.MaxLength = 24;
            _chave.Caixa.Font = new Font("Consolas", 13f);
            Controls.Add(_chave);

            _ativar.Text = "Ativar";
            _ativar.SetBounds(38 + largura - 158, y, 158, 46);
            // The async lambda lets the click return while the request is awaited; Ativar catches
            // failures of its own server call.
            _ativar.Click += async (s, e) => await Ativar();
            Controls.Add(_ativar);
            y += 54;

            _msg.SetBounds(38, y, largura, 40);
            _msg.Font = new Font("Segoe UI", 9.5f);
            _msg.ForeColor = Estilo.TextoFraco;
            _msg.BackColor = Estilo.Fundo;
            _msg.Text = "A chave (16 letras e números) está no seu perfil em portal.example. Para passar a licença para outro computador, informe a chave nele: este perderá o acesso.";
            Controls.Add(_msg);
            y += 58;

            _validar.Text = "Validar agora";
            _validar.UsarPrata();
            _validar.SetBounds(38, y, 150, 48);
            _validar.Click += async (s, e) => await Validar();
            Controls.Add(_validar);

            _perfil.Text = "Abrir meu perfil";
            _perfil.UsarPrata();
            _perfil.SetBounds(198, y, 150, 48);
            _perfil.Click += (s, e) => AbrirPerfil();
            Controls.Add(_perfil);

            _liberar.Text = "Liberar este computador";
            _liberar.UsarPrata();
            _liberar.SetBounds(358, y, 210, 48);
            _liberar.Click += async (s, e) => await Liberar();
            Controls.Add(_liberar);

            var fechar = new BotaoMetalico { Text = "Fechar" };
            fechar.SetBounds(602, y, 120, 48);
            fechar.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(fechar);
            y += 76;

            // Width 760 is the 684 content width plus a 38-pixel margin on each side; the height
            // is wherever y ended after the button row.
            ClientSize = new Size(760, y);
            CancelButton = fechar;
            // Esc clicks Fechar, which closes with DialogResult.OK rather than Cancel; Enter runs
            // Ativar.
            AcceptButton = _ativar;

            // A stored key is put in the box; with none, the box stays empty.
            string chave = GestorLicenca.Chave;
            if (!string.IsNullOrEmpty(chave))
                _chave.Caixa.Text = chave;

            Atualizar();
            // Subscribed after the first Atualizar; the Disposed handler removes it so later
            // changes don't try to redraw a disposed form.
            GestorLicenca.Mudou += AoMudar;
            Disposed += (s, e) => GestorLicenca.Mudou -= AoMudar;
        }

        private void AoMudar()
        {
            try
            {
                // BeginInvoke queues Atualizar on the form's UI thread whatever thread raised
                // Mudou; it needs a window handle, hence the check. Any exception from posting is
                // swallowed so a change can't fail in the code that raised it.
                if (IsHandleCreated)
                    BeginInvoke(new Action(Atualizar));
            }
            catch { }
        }

        private void Atualizar()
        {
            // Reads permission, info and key afresh on each call and overwrites every label it
            // touches, so it can run any number of times.
            bool permitido = GestorLicenca.Permitido;
            var info = GestorLicenca.Info;
            _liberar.Enabled = !string.IsNullOrEmpty(GestorLicenca.Chave);
            _situacao.Text = permitido ? "● LIBERADO" : "● BLOQUEADO";
            _situacao.ForeColor = permitido ? Color.FromArgb(120, 214, 140) : Color.FromArgb(255, 125, 112);
            _motivo.Text = GestorLicenca.Motivo;

            string versao = "Versão       " + Atualizacao.VersaoEmUso + "  (GeoMunicípios para ZWCAD)\n";
            // Without licence info only the version and machine name are shown, because the user,
            // validity and validation lines all come from info.
            if (info == null)
            {
                _detalhes.Text = versao + "Computador   " + Environment.MachineName + "\nSem licença ativada neste computador.";
                return;
            }

            // A null ValidaAte is shown as having no end date; otherwise the date is formatted
            // day/month/year.
            string validaAte = info.ValidaAte.HasValue ? info.ValidaAte.Value.ToString("dd/MM/yyyy") : "sem data limite";
            // The last validation is kept in UTC and converted to local time for display.
            DateTime validadaEm = GestorLicenca.UltimaValidacaoUtc.ToLocalTime();
            // The situation line prefers Texto and falls back to Situacao when Texto is null; Nome
            // is appended in parentheses only when present.
            _detalhes.Text = versao
                + "Usuário      " + info.Usuario + (string.IsNullOrEmpty(info.Nome) ? "" : "  (" + info.Nome + ")")
                + "\nSituação     " + (info.Texto ?? info.Situacao)
                + "\nVálida até   " + validaAte
                + "\nComputador   " + Environment.MachineName
                + "\nValidada em  " + validadaEm.ToString("dd/MM/yyyy HH:mm");
        }

        private void Ocupado(bool sim, string texto = null)
        {
            // All four action buttons switch together, so while a request is awaited no second
            // click can start another one; a null texto leaves the message line unchanged.
            _ativar.Enabled = _validar.Enabled = _perfil.Enabled = _liberar.Enabled = !sim;
            if (texto != null)
                _msg.Text = texto;
            UseWaitCursor = sim;
        }

        private async Task Ativar()
        {
            // Trimmed before the length check, so padding spaces don't count toward the 16
            // characters.
            string chave = _chave.Caixa.Text.Trim();
            if (chave.Length < 16)
            {
                Mensagem.Mostrar(this, "Informe a chave de licença completa (16 letras e números).", "GeoMunicípios", Mensagem.Tipo.Aviso);
                return;
            }

            Ocupado(true, "Ativando…");
            try
            {
                // The first attempt passes false; only a "maquina_em_uso" failure leads to a
                // second call with true, and only after the user agrees to move the licence here.
                var resposta = await GestorLicenca.AtivarAsync(chave, false);
                if (!resposta.Ok && resposta.Codigo == "maquina_em_uso")
                {
                    string outro = string.IsNullOrEmpty(resposta.MaquinaNome) ? "outro computador" : "o computador \"" + resposta.MaquinaNome + "\"";
                    // Escolher returns the index of the chosen button; anything other than 0, the
                    // first option, cancels the swap.
                    if (Mensagem.Escolher(this,
                            "Esta licença está ativada em " + outro + ".\n\nDeseja usá-la NESTE computador? O outro computador perde o acesso na próxima validação.",
                            "GeoMunicípios — trocar de computador", Mensagem.Tipo.Pergunta,
                            new[] { "Usar neste computador", "Cancelar" }) != 0)
                    {
                        Ocupado(false, "Ativação cancelada.");
                        return;
                    }
                    Ocupado(true, "Passando a licença para este computador…");
                    resposta = await GestorLicenca.AtivarAsync(chave, true);
                }

                // A retried reply goes through the same branches. An Ok reply can still leave the
                // licence blocked, so the message checks Permitido rather than Ok alone. A network
                // failure is told apart from a server refusal, whose own Mensagem is shown when
                // present.
                if (resposta.Ok)
                    Ocupado(false, GestorLicenca.Permitido ? "Licença ativada neste computador." : "Chave reconhecida, mas a licença não está liberada. Veja o motivo acima.");
                else if (resposta.RedeFalhou)
                    Ocupado(false, "Sem conexão com o servidor de licenças. Verifique a internet e tente de novo.");
                else
                    Ocupado(false, string.IsNullOrEmpty(resposta.Mensagem) ? "Não foi possível ativar." : resposta.Mensagem);
            }
            catch (Exception ex)
            {
                // Exceptions end up on the message line and the buttons come back, so the form
                // stays usable.
                Ocupado(false, "Erro: " + ex.Message);
            }
            // Runs after Ocupado(false) so _liberar again depends on whether a key is stored.
            Atualizar();
        }

        private async Task Validar()
        {
            // Without a stored key there is nothing to validate; only the message line changes and
            // no busy state starts.
            if (string.IsNullOrEmpty(GestorLicenca.Chave))
            {
                _msg.Text = "Ainda não há licença ativada. Informe a chave acima e clique em Ativar.";
                return;
            }

            Ocupado(true, "Validando no servidor…");
            try
            {
                // ValidarAsync reports success as a bool; false is presented as the server being
                // unreachable.
                bool ok = await GestorLicenca.ValidarAsync();
                Ocupado(false, ok ? "Validação concluída." : "Sem conexão com o servidor de licenças: vale a última validação (até 7 dias sem internet).");
            }
            catch (Exception ex)
            {
                Ocupado(false, "Erro: " + ex.Message);
            }
            Atualizar();
        }

        private async Task Liberar()
        {
            if (string.IsNullOrEmpty(GestorLicenca.Chave))
            {
                _msg.Text = "Não há licença ativada neste computador.";
                return;
            }

            // Confirmation comes before any busy state; only the first button, index 0, goes on to
            // release.
            if (Mensagem.Escolher(this,
                    "Liberar a licença deste computador?\n\nO GeoMunicípios ficará bloqueado aqui e a chave poderá ser ativada em qualquer outro computador, sem pedir confirmação.",
                    "GeoMunicípios — liberar este computador", Mensagem.Tipo.Pergunta,
                    new[] { "Liberar", "Cancelar" }) != 0)
                return;

            Ocupado(true, "Liberando…");
            try
            {
                var resposta = await GestorLicenca.LiberarAsync();
                // A network failure is checked first, since the release only counts once the
                // server answers. A "chave_invalida" code is reported the same way as a success.
                if (resposta.RedeFalhou)
                    Ocupado(false, "Sem conexão com o servidor de licenças. Conecte-se à internet e tente de novo (a licença só é liberada quando o servidor confirma).");
                else if (resposta.Ok || resposta.Codigo == "chave_invalida")
                    Ocupado(false, "Computador liberado. A chave pode ser ativada em qualquer computador.");
                else
                    Ocupado(false, string.IsNullOrEmpty(resposta.Mensagem) ? "Não foi possível liberar." : resposta.Mensagem);
            }
            catch (Exception ex)
            {
                Ocupado(false, "Erro: " + ex.Message);
            }
            Atualizar();
        }

        private void AbrirPerfil()
        {
            try
            {
                // Info is null when nothing is activated; the null-conditional then yields null
                // and the site root is opened instead of a profile.
                string usuario = GestorLicenca.Info?.Usuario;
                // The user name goes through Uri.EscapeDataString so characters such as "/" or
                // spaces stay inside one path segment; any exception from starting the process is
                // swallowed.
                Process.Start("https://portal.example"
                    + (string.IsNullOrEmpty(usuario) ? "/" : "/people/profile/" + Uri.EscapeDataString(usuario) + "/"));
            }
            catch { }
        }
    }
}
