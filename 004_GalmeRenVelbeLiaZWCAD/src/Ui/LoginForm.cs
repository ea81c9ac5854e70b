using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Auth;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Tela de login no visual do plugin: pede só a URL do município, o usuário e a senha — as
    /// três coisas que o usuário realmente conhece. O resto (nome do município, o que cada perfil
    /// pode) é descoberto depois do login e NÃO aparece na tela.
    /// </summary>
    public class LoginForm : FormularioMetalico
    {
        private readonly CampoTexto _url = new CampoTexto(false);
        private readonly CampoTexto _usuario = new CampoTexto(false);
        private readonly CampoTexto _senha = new CampoTexto(true);
        private readonly CaixaMarcar _lembrar = new CaixaMarcar();
        private readonly BotaoMetalico _conectar = new BotaoMetalico();
        private readonly BotaoMetalico _cancelar = new BotaoMetalico();
        private readonly Label _status = new Label();
        private readonly Label _urlResolvida = new Label();
        private bool _cancelado;

        public LoginForm() : base("GeoMunicípios", "conecte o AutoCAD ao geoportal do município", 96)
        {
            var corpo = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Estilo.Fundo,
                ColumnCount = 2,
                Padding = new Padding(38, 30, 38, 30),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
            };
            corpo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            corpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // A URL é o único campo técnico que o usuário até pode não conhecer: a caixa entrega só
            // o nome, o site completo aparece logo embaixo e, se estiver errado, não conecta.
            Campo(corpo, "URL", _url);
            _url.Caixa.TextChanged += (s, e) => MostrarUrlResolvida();
            _urlResolvida.ForeColor = Estilo.TextoFraco;
            _urlResolvida.Font = new Font("Segoe UI", 8.5f);
            _urlResolvida.BackColor = Color.Transparent;
            _urlResolvida.AutoSize = true;
            _urlResolvida.Margin = new Padding(16, 2, 0, 14);
            // A two-column TableLayoutPanel fills its cells in order, so this zero-size label
            // takes the first column and pushes the resolved address into the second column, under
            // the URL box. The other empty labels below do the same.
            corpo.Controls.Add(new Label {Width = 0, Height = 0, Margin = Padding.Empty});
            corpo.Controls.Add(_urlResolvida);

            Campo(corpo, "Usuário", _usuario);
            Campo(corpo, "Senha", _senha);

            _lembrar.Text = "Lembrar meus dados neste computador";
            _lembrar.Checked = true;
            _lembrar.AutoSize = false;
            _lembrar.Height = 36;
            _lembrar.Dock = DockStyle.Fill;
            _lembrar.ForeColor = Estilo.TextoFraco;
            _lembrar.Margin = new Padding(2, 22, 0, 10);
            corpo.Controls.Add(new Label {Width = 0, Height = 0, Margin = Padding.Empty});
            corpo.Controls.Add(_lembrar);

            _status.ForeColor = Estilo.TextoFraco;
            _status.BackColor = Color.Transparent;
            _status.AutoSize = false;
            _status.Height = 30;
            _status.Dock = DockStyle.Fill;
            _status.Margin = new Padding(2, 10, 0, 10);
            corpo.Controls.Add(new Label {Width = 0, Height = 0, Margin = Padding.Empty});
            corpo.Controls.Add(_status);

            var botoes = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft, BackColor = Estilo.Fundo,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill, Margin = new Padding(0, 16, 0, 0),
                WrapContents = false
            };
            _cancelar.Text = "Cancelar";
            // Tamanhos grandes para o login ser largo e fácil de clicar.
            _cancelar.Size = new Size(130, 50);
            _cancelar.UsarPrata();
            _cancelar.Margin = new Padding(14, 0, 0, 0);
            _cancelar.Click += (s, e) => { _cancelado = true; DialogResult = DialogResult.Cancel; Close(); };
            _conectar.Text = "Conectar";
            _conectar.Size = new Size(180, 50);
            _conectar.Click += AoConectar;
            botoes.Controls.Add(_cancelar);
            botoes.Controls.Add(_conectar);
            corpo.Controls.Add(new Label {Width = 0, Height = 0, Margin = Padding.Empty});
            corpo.Controls.Add(botoes);

            // Calcula a altura já com a largura definitiva, antes de somar a altura do cabeçalho.
            int altura = corpo.GetPreferredSize(new Size(760, 0)).Height;
            // The width must stay 760 to match the preferred-size measurement above, or the
            // computed height will not fit the real layout.
            ClientSize = new Size(760, Cabecalho.Height + altura);
            Controls.Add(corpo);
            // Docking is resolved from the back of the z-order, so bringing the Fill panel to the
            // front makes it take only the space left by the controls docked before it.
            corpo.BringToFront();

            AcceptButton = _conectar;
            CancelButton = _cancelar;
            FormClosed += (s, e) => _cancelado = true;
            CarregarUltimaConexao();
        }

        /// <summary>
        /// Repete a conexão deste computador: preenche a tela com o que foi gravado na última vez
        /// e põe o foco no primeiro campo que ainda falta preencher.
        /// </summary>
        private void CarregarUltimaConexao()
        {
            var salvo = Credenciais.Ler();
            // The order of precedence is the plugin's current URL, then the saved URL, then the
            // placeholder.
            _url.Caixa.Text = !string.IsNullOrEmpty(PluginApp.UrlAtual) ? PluginApp.UrlAtual
                : !string.IsNullOrEmpty(salvo.Url) ? salvo.Url : "municipio.geoportal.example";
            _usuario.Caixa.Text = salvo.Usuario;
            _senha.Caixa.Text = salvo.Senha;
            _lembrar.Checked = salvo.Lembrar;
            MostrarUrlResolvida();

            // Sem usuário não dá para entrar sozinho; com tudo salvo, foco no botão basta para o
            // Enter conectar de vez.
            if (string.IsNullOrEmpty(_usuario.Caixa.Text)) _usuario.Caixa.Select();
            else if (string.IsNullOrEmpty(_senha.Caixa.Text)) _senha.Caixa.Select();
            else _conectar.Select();
        }

        /// <summary>
        /// Mostra o endereço real para onde a caixa vai apontar, ou avisa que a URL é inválida.
        /// </summary>
        private void MostrarUrlResolvida()
        {
            // This runs on every keystroke. Normalizar throwing is the only signal that the text
            // is invalid, so any exception turns into the warning line.
            try
            {
                _urlResolvida.ForeColor = Estilo.TextoFraco;
                _urlResolvida.Text = "→ " + UrlHelper.Normalizar(_url.Caixa.Text);
            }
            catch
            {
                _urlResolvida.ForeColor = Color.FromArgb(240, 130, 120);
                _urlResolvida.Text = "URL inválida";
            }
        }

        private void Campo(TableLayoutPanel corpo, string rotulo, CampoTexto campo)
        {
            corpo.Controls.Add(new Label
            {
                Text = rotulo, AutoSize = true, Anchor = AnchorStyles.Left,
                ForeColor = Estilo.Texto, BackColor = Color.Transparent,
                Font = new Font("Segoe UI Semibold", 10f),
                Margin = new Padding(0, 20, 22, 0)
            });
            campo.Height = 46;
            campo.Dock = DockStyle.Fill;
            campo.Margin = new Padding(0, 6, 0, 6);
            corpo.Controls.Add(campo);
        }

        /// <summary>
        /// This is an async void event handler, so the catch below must keep every exception from
        /// leaving it.
        /// </summary>
        private async void AoConectar(object sender, EventArgs e)
        {
            string urlBase;
            string municipio;
            try
            {
                // If either call throws, the error message is shown as a warning and no request is
                // made.
                urlBase = UrlHelper.Normalizar(_url.Caixa.Text);
                municipio = UrlHelper.NomeMunicipio(urlBase);
            }
            catch (Exception ex)
            {
                Mensagem.Mostrar(this, ex.Message, "GeoMunicípios", Mensagem.Tipo.Aviso);
                return;
            }

            // Only the user name is required. The password is sent untrimmed, even when empty, so
            // leading and trailing spaces stay part of it.
            if (_usuario.Caixa.Text.Trim().Length == 0)
            {
                Mensagem.Mostrar(this, "Informe o usuário.", "GeoMunicípios", Mensagem.Tipo.Aviso);
                _usuario.Caixa.Select();
                return;
            }

            // The button stays disabled while the attempt runs, and the finally block re-enables
            // it whatever the outcome.
            _conectar.Enabled = false;
            _status.ForeColor = Estilo.TextoFraco;
            _status.Text = "Conectando a " + urlBase + "...";
            _cancelado = false;
            try
            {
                // Uma geração NOVA por tentativa, antes de qualquer coisa: se o usuário clicar
                // Conectar de novo (ou corrigir e tentar outra vez), a resposta de uma tentativa
                // antiga vê geração desatualizada e não sobrescreve a sessão da mais nova.
                int geracao = PluginApp.NovaConexao();

                var cliente = new GeoNodeAuthClient(urlBase);
                await cliente.LoginAsync("YOUR_CLIENT_ID",
                    _usuario.Caixa.Text.Trim(), _senha.Caixa.Text);

                // Depois do login quero mais do que a confirmação de que entrou: um authenticated
                // true que vem sem corpo útil (ou não vem) merece virar "não conectou" aqui mesmo,
                // com a causa certa na mão, e não mais adiante, dentro do buscador.
                var nomeUsuario = await cliente.TestarConexaoAsync();

                // Catálogo e perfil viram parte da PRÓPRIA conexão. O login primeiro: a listagem
                // sobe mandando os cabeçalhos de quem entrou.
                _status.Text = "Lendo as camadas publicadas...";
                var catalogo = new GeoNodeCatalogClient(cliente);
                List<DatasetGeoNode> publicados = null;
                // If the catalog fails, publicados stays null and Calcular receives null.
                try { publicados = await catalogo.ListarDatasetsAsync(); }
                catch { /* sem catálogo, o perfil é calculado sem a lista */ }
                var perfil = PerfilAcesso.Calcular(cliente, nomeUsuario, publicados);
                if (_cancelado) return;

                // Só agora a sessão inteira vira verdade — com guarda de geração: se o usuário
                // clicou outra vez, esta tentativa já não pode gravar por cima da mais nova.
                PluginApp.AplicarSessao(geracao, cliente, urlBase, municipio, catalogo, publicados, perfil);

                // Guarda o que funcionou para a próxima vez já abrir preenchido; sem a marca,
                // apaga o que estava gravado neste computador.
                if (_lembrar.Checked)
                    Credenciais.Gravar(_url.Caixa.Text.Trim(), _usuario.Caixa.Text.Trim(),
                        _senha.Caixa.Text, true);
                else
                    Credenciais.Esquecer();

                _status.ForeColor = Estilo.Sucesso;
                _status.Text = "✔ Conectado como " + nomeUsuario;

                // O aviso aparece LOGO APÓS o login e antes de qualquer painel: é a primeira coisa
                // que o usuário vê e diz, com clareza, o que ele pode mexer e por quê. modal = sem
                // a tela atrás competindo com o texto.
                using (var aviso = new ConexaoResultadoForm(perfil, urlBase))
                    aviso.ShowDialog(this);

                // OK is set only after the result dialog has been closed.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                if (_cancelado) return;
                // The status line keeps a short failure marker, and the full cause goes in the
                // error box.
                _status.ForeColor = Color.FromArgb(240, 130, 120);
                _status.Text = "✖ Falha na conexão";
                Mensagem.Mostrar(this, ex.Message, "Erro de conexão", Mensagem.Tipo.Erro);
            }
            finally
            {
                _conectar.Enabled = true;
            }
        }
    }
}
