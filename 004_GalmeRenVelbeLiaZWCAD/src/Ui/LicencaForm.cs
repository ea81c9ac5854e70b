/*
 * Shows the current license state read from GestorLicenca and offers four actions: activate a key,
 * validate online, release this machine, and open the user's profile in the browser. Each async
 * action locks the buttons through Ocupado, awaits a GestorLicenca call, and writes a result line.
 * Afterwards it calls Atualizar, which re-reads the state into the labels. Activation may make a
 * second call with the force flag after the user agrees to take the key over from another
 * computer. The form also refreshes whenever GestorLicenca raises Mudou, and it unsubscribes when
 * disposed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Janela de licença: ativar a chave (16 caracteres), validar e trocar de computador,
    /// no mesmo visual metálico do restante do GeoMunicípios.
    /// </summary>
    public class LicencaForm : FormularioMetalico
    {
        private readonly Label _situacao = new Label();
        private readonly Label _motivo = new Label();
        private readonly Label _detalhes = new Label();
        private readonly CampoTexto _chave = new CampoTexto(false);
        private readonly BotaoMetalico _ativar = new BotaoMetalico();
        private readonly BotaoMetalico _validar = new BotaoMetalico();
        private readonly BotaoMetalico _perfil = new BotaoMetalico();
        private readonly BotaoMetalico _liberar = new BotaoMetalico();
        private readonly Label _msg = new Label();

        public LicencaForm()
            : base("Licença do GeoMunicípios", "1 licença = 1 usuário = 1 computador", 88)
        {
            // This is the shared width of the full-width rows. The key box is 684−170=514 wide
            // starting at x 38, so it ends at 552. The Ativar button starts at 38+684−158=564,
            // leaving a 12-pixel gap at the right end of the row.
            int linhaTotal = 684;
            int y = Cabecalho.Height + 22;

            _situacao.SetBounds(38, y, linhaTotal, 34);
            _situacao.Font = new Font("Segoe UI Semibold", 17f);
            _situacao.BackColor = Estilo.Fundo;
            Controls.Add(_situacao);
            y += 36;

            _motivo.SetBounds(38, y, linhaTotal, 44);
            _motivo.Font = new Font("Segoe UI", 10.5f);
            _motivo.ForeColor = Estilo.Texto;
            _motivo.BackColor = Estilo.Fundo;
            Controls.Add(_motivo);
            y += 50;

            _detalhes.SetBounds(38, y, linhaTotal, 110);
            _detalhes.Font = new Font("Consolas", 9.5f);
            _detalhes.ForeColor = Estilo.TextoFraco;
            _detalhes.BackColor = Estilo.Fundo;
            Controls.Add(_detalhes);
            y += 118;

            var r = new Label
            {
                Text = "Chave de licença",
                AutoSize = true,
                ForeColor = Estilo.Texto,
                BackColor = Estilo.Fundo,
                Font = new Font("Segoe UI Semibold", 10f),
                Location = new Point(38, y),
            };
            Controls.Add(r);
            y += 26;

            _chave.SetBounds(38, y, linhaTotal - 170, 46);
            _chave.Caixa.CharacterCasing = CharacterCasing.Upper;
            // The box accepts up to 24 characters, but Ativar only requires at least 16 after
            // trimming, so any input from 16 to 24 characters is sent unchanged.
            _chave.Caixa.MaxLength = 24;
            _chave.Caixa.Font = new Font("Consolas", 13f);
            Controls.Add(_chave);

            _ativar.Text = "Ativar";
            _ativar.SetBounds(38 + linhaTotal - 158, y, 158, 46);
            // The async lambda behaves like an async void handler. Ativar catches its own
            // exceptions so that none escape to the message loop.
            _ativar.Click += async (s, e) => await Ativar();
            Controls.Add(_ativar);
            y += 54;

            _msg.SetBounds(38, y, linhaTotal, 40);
            _msg.Font = new Font("Segoe UI", 9.5f);
            _msg.ForeColor = Estilo.TextoFraco;
            _msg.BackColor = Estilo.Fundo;
            _msg.Text = "A chave (16 letras e números) está no seu perfil em portal-licencas.example. "
                      + "Para passar a licença para outro computador, informe a chave nele: "
                      + "este perderá o acesso.";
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

            // The window height comes from the accumulated y, so the form always fits the last row
            // plus a margin, whatever the row heights above.
            y += 76;
            ClientSize = new Size(760, y);
            // Escape triggers Fechar and Enter triggers Ativar, so typing a key and pressing Enter
            // activates it.
            CancelButton = fechar;
            AcceptButton = _ativar;

            // A previously stored key is placed in the box so it can be re-activated without
            // retyping.
            string salva = GestorLicenca.Chave;
            if (!string.IsNullOrEmpty(salva))
            {
                _chave.Caixa.Text = salva;
            }
            Atualizar();

            // quando o estado da licença muda por fora, a tela reflete o estado novo na hora
            GestorLicenca.Mudou += AoMudar;
            // GestorLicenca is used as a static type, so without this unsubscription the event
            // would keep calling into a disposed form.
            Disposed += (s, e) => GestorLicenca.Mudou -= AoMudar;
        }

        private void AoMudar()
        {
            // BeginInvoke queues Atualizar on the thread that owns the form, whichever thread
            // raises Mudou. It needs a window handle, and the catch covers the handle being
            // destroyed between the check and the call.
            try { if (IsHandleCreated) BeginInvoke(new Action(Atualizar)); }
            catch { }
        }

        private void Atualizar()
        {
            // When Info is null, Atualizar shows only the version and the machine name. Otherwise
            // it shows the user, status, expiry, and last validation time.
            bool liberado = GestorLicenca.Permitido;
            var info = GestorLicenca.Info;

            // sem máquina vinculada não há o que liberar
            _liberar.Enabled = !string.IsNullOrEmpty(GestorLicenca.Chave);

            _situacao.Text = liberado ? "● LIBERADO" : "● BLOQUEADO";
            _situacao.ForeColor = liberado ? Color.FromArgb(120, 214, 140) : Color.FromArgb(255, 125, 112);
            _motivo.Text = GestorLicenca.Motivo;

            string versao = "Versão       " + Atualizacao.VersaoEmUso + "  (GeoMunicípios para AutoCAD)\n";
            if (info == null)
            {
                _detalhes.Text = versao
                    + "Computador   " + Environment.MachineName
                    + "\nSem licença ativada neste computador.";
                return;
            }
            // A null ValidaAte is shown as having no end date rather than as expired.
            string validade = info.ValidaAte.HasValue
                ? info.ValidaAte.Value.ToString("dd/MM/yyyy") : "sem data limite";
            // The stored validation time is in UTC and is converted to local time only for
            // display.
            var ultima = GestorLicenca.UltimaValidacaoUtc.ToLocalTime();
            _detalhes.Text = versao
                + "Usuário      " + info.Usuario
                + (string.IsNullOrEmpty(info.Nome) ? "" : "  (" + info.Nome + ")")
                + "\nSituação     " + (info.Texto ?? info.Situacao)
                + "\nVálida até   " + validade
                + "\nComputador   " + Environment.MachineName
                + "\nValidada em  " + ultima.ToString("dd/MM/yyyy HH:mm");
        }

        private void Ocupado(bool sim, string texto = null)
        {
            // The chained assignment locks or unlocks all four action buttons together. Fechar is
            // never disabled, so the window can be closed during a call.
            _ativar.Enabled = _validar.Enabled = _perfil.Enabled = _liberar.Enabled = !sim;
            if (texto != null) _msg.Text = texto;
            UseWaitCursor = sim;
        }

        // --- Ativar ---------------------------------------------------------

        private async Task Ativar()
        {
            string chave = _chave.Caixa.Text.Trim();
            // Only the length is checked here. Whether the characters form a valid key is left to
            // AtivarAsync.
            if (chave.Length < 16)
            {
                Mensagem.Mostrar(this, "Informe a chave de licença completa (16 letras e números).",
                    "GeoMunicípios", Mensagem.Tipo.Aviso);
                return;
            }

            Ocupado(true, "Ativando…");
            try
            {
                var r = await GestorLicenca.AtivarAsync(chave, false);

                // a chave já está ativada em outra máquina: pergunta se a licença passa para
                // este computador, avisando qual computador perderá o acesso.
                if (!r.Ok && r.Codigo == "maquina_em_uso")
                {
                    // The fallback text is used when the server reply carries no machine name.
                    string outra = string.IsNullOrEmpty(r.MaquinaNome) ? "outro computador" : "o computador \"" + r.MaquinaNome + "\"";
                    // Any choice other than index 0, the first option, cancels and leaves the key
                    // on the other computer.
                    if (Mensagem.Escolher(this,
                            "Esta licença está ativada em " + outra + ".\n\nDeseja usá-la NESTE computador? O outro computador perde o acesso na próxima validação.",
                            "GeoMunicípios — trocar de computador", Mensagem.Tipo.Pergunta,
                            new[] { "Usar neste computador", "Cancelar" }) != 0)
                    { Ocupado(false, "Ativação cancelada."); return; }

                    Ocupado(true, "Passando a licença para este computador…");
                    // The second call passes true, which happens only after the user has confirmed
                    // the takeover. A failure here falls through to the same messages as the first
                    // attempt.
                    r = await GestorLicenca.AtivarAsync(chave, true);
                }
                // A successful reply can still leave Permitido false, for example when the key is
                // recognized but not released. The message then points the user to the reason
                // shown by Atualizar.
                if (r.Ok)
                    Ocupado(false, GestorLicenca.Permitido
                        ? "Licença ativada neste computador."
                        : "Chave reconhecida, mas a licença não está liberada. Veja o motivo acima.");
                else if (r.RedeFalhou)
                    Ocupado(false, "Sem conexão com o servidor de licenças. Verifique a internet e tente de novo.");
                else
                    Ocupado(false, string.IsNullOrEmpty(r.Mensagem) ? "Não foi possível ativar." : r.Mensagem);
            }
            catch (Exception ex) { Ocupado(false, "Erro: " + ex.Message); }
            // This runs after success, failure, or an exception, but not after the early returns
            // for a short key or a cancelled takeover.
            Atualizar();
        }

        // --- Validar --------------------------------------------------------

        private async Task Validar()
        {
            if (string.IsNullOrEmpty(GestorLicenca.Chave))
            {
                _msg.Text = "Ainda não há licença ativada. Informe a chave acima e clique em Ativar.";
                return;
            }
            Ocupado(true, "Validando no servidor…");
            try
            {
                // The result tells whether the server was reached. False keeps the offline
                // message, which relies on the last successful validation.
                bool online = await GestorLicenca.ValidarAsync();
                Ocupado(false, online
                    ? "Validação concluída."
                    : "Sem conexão com o servidor de licenças: vale a última validação (até 7 dias sem internet).");
            }
            catch (Exception ex) { Ocupado(false, "Erro: " + ex.Message); }
            Atualizar();
        }

        // --- Liberar este computador ---------------------------------------

        private async Task Liberar()
        {
            if (string.IsNullOrEmpty(GestorLicenca.Chave))
            {
                _msg.Text = "Não há licença ativada neste computador.";
                return;
            }
            // Releasing is confirmed first because, once the server confirms it, this machine is
            // blocked and the key can be taken anywhere without a prompt.
            if (Mensagem.Escolher(this,
                    "Liberar a licença deste computador?\n\n" +
                    "O GeoMunicípios ficará bloqueado aqui e a chave poderá ser ativada em qualquer outro computador, sem pedir confirmação.",
                    "GeoMunicípios — liberar este computador", Mensagem.Tipo.Pergunta,
                    new[] { "Liberar", "Cancelar" }) != 0)
                return;

            Ocupado(true, "Liberando…");
            try
            {
                var r = await GestorLicenca.LiberarAsync();
                // a licença só fica livre depois que o servidor confirma
                if (r.RedeFalhou)
                    Ocupado(false, "Sem conexão com o servidor de licenças. Conecte-se à internet e tente de novo (a licença só é liberada quando o servidor confirma).");
                else if (r.Ok || r.Codigo == "chave_invalida")
                    Ocupado(false, "Computador liberado. A chave pode ser ativada em qualquer computador.");
                else
                    Ocupado(false, string.IsNullOrEmpty(r.Mensagem) ? "Não foi possível liberar." : r.Mensagem);
            }
            catch (Exception ex) { Ocupado(false, "Erro: " + ex.Message); }
            Atualizar();
        }

        private void AbrirPerfil()
        {
            try
            {
                // Info may be null before activation. In that case the address falls back to the
                // site root instead of a profile path.
                string usuario = GestorLicenca.Info?.Usuario;
                // The user name is escaped so that spaces or slashes stay within one path segment.
                // UseShellExecute must be true for a URL to open in the default browser.
                Process.Start(new ProcessStartInfo("https://portal-licencas.example"
                    + (string.IsNullOrEmpty(usuario) ? "/" : "/people/profile/" + Uri.EscapeDataString(usuario) + "/"))
                    { UseShellExecute = true });
            }
            catch { /* sem navegador disponível, ignora */ }
        }
    }
}
