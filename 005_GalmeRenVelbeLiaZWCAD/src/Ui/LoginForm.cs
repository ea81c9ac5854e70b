/*
 * Collects a server URL, user name and password, signs in, reads the published layers to work out
 * the user's access profile, and hands the new session to PluginApp. The constructor builds a
 * two-column TableLayoutPanel through Campo and then fills the fields in CarregarUltimaConexao. As
 * the URL is typed, MostrarUrlResolvida shows the normalized address that AoConectar will use.
 * AoConectar runs the sign-in asynchronously. _cancelado is set when the user cancels or the form
 * closes, and it stops a late result from applying a session or reporting an error.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Auth;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Tela de conexão na identidade metálica-prata do GeoMunicípios: cabeçalho com a
    /// marca e o campo URL acima do usuário (o servidor do município é a referência).
    /// </summary>
    public class LoginForm : FormularioMetalico
    {
        private readonly CampoTexto _url = new CampoTexto();
        private readonly CampoTexto _usuario = new CampoTexto();
        private readonly CampoTexto _senha = new CampoTexto(senha: true);
        private readonly CaixaMarcar _lembrar = new CaixaMarcar();
        private readonly BotaoMetalico _conectar = new BotaoMetalico();
        private readonly BotaoMetalico _cancelar = new BotaoMetalico();
        private readonly Label _status = new Label();
        private readonly Label _urlResolvida = new Label();
        /// <summary>
        /// Set by Cancelar and FormClosed, cleared at the start of each AoConectar, and read only
        /// after its awaits.
        /// </summary>
        private bool _cancelado;

        public LoginForm()
            : base("GeoMunicípios", "conecte o ZWCAD ao geoportal do município", 96)
        {
            // Cells fill left to right, row by row: column 0 sizes to its labels and column 1
            // takes the rest, so each row must add exactly two controls.
            var corpo = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Estilo.Fundo,
                ColumnCount = 2,
                Padding = new Padding(38, 30, 38, 30),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            corpo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            corpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // URL vem primeiro: é arrastar o link do geoportal e entrar.
            Campo(corpo, "URL", _url);
            _url.Caixa.TextChanged += (s, e) => MostrarUrlResolvida();
            _urlResolvida.ForeColor = Estilo.TextoFraco;
            _urlResolvida.Font = new Font("Segoe UI", 8.5f);
            _urlResolvida.BackColor = Color.Transparent;
            _urlResolvida.AutoSize = true;
            _urlResolvida.Margin = new Padding(16, 2, 0, 14);
            // This zero-size placeholder occupies column 0, so the resolved-URL label lands under
            // the URL field in column 1; the same placeholder precedes the checkbox, status and
            // button rows.
            corpo.Controls.Add(new Label { Width = 0, Height = 0, Margin = Padding.Empty });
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
            corpo.Controls.Add(new Label { Width = 0, Height = 0, Margin = Padding.Empty });
            corpo.Controls.Add(_lembrar);

            _status.ForeColor = Estilo.TextoFraco;
            _status.BackColor = Color.Transparent;
            _status.AutoSize = false;
            _status.Height = 30;
            _status.Dock = DockStyle.Fill;
            _status.Margin = new Padding(2, 10, 0, 10);
            corpo.Controls.Add(new Label { Width = 0, Height = 0, Margin = Padding.Empty });
            corpo.Controls.Add(_status);

            // With RightToLeft flow, the first control added, Cancelar, sits at the right edge and
            // Conectar to its left.
            var botoes = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                BackColor = Estilo.Fundo,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 16, 0, 0),
                WrapContents = false
            };
            _cancelar.Text = "Cancelar";
            _cancelar.Size = new Size(130, 50);
            _cancelar.UsarPrata();
            _cancelar.Margin = new Padding(14, 0, 0, 0);
            _cancelar.Click += (s, e) => { _cancelado = true; DialogResult = DialogResult.Cancel; Close(); };
            _conectar.Text = "Conectar";
            _conectar.Size = new Size(180, 50);
            _conectar.Click += AoConectar;
            botoes.Controls.Add(_cancelar);
            botoes.Controls.Add(_conectar);
            corpo.Controls.Add(new Label { Width = 0, Height = 0, Margin = Padding.Empty });
            corpo.Controls.Add(botoes);

            // The body's height is measured at the form's 760-pixel width before it is added, and
            // the header's height is added so the form fits both.
            int altura = corpo.GetPreferredSize(new Size(760, 0)).Height;
            ClientSize = new Size(760, Cabecalho.Height + altura);
            Controls.Add(corpo);
            // Docked controls are laid out from the back of the z-order, so bringing the Fill body
            // to the front makes it take only the space the other docked controls leave.
            corpo.BringToFront();

            AcceptButton = _conectar;
            CancelButton = _cancelar;
            // Closing by any path marks the attempt cancelled, so an AoConectar still awaiting the
            // server won't apply its session afterwards.
            FormClosed += (s, e) => _cancelado = true;
            CarregarUltimaConexao();
        }

        /// <summary>
        /// Adds one row: a label anchored only to the left, which the table centres vertically, and
        /// a field stretched across column 1.
        /// </summary>
        private void Campo(TableLayoutPanel corpo, string rotulo, CampoTexto campo)
        {
            corpo.Controls.Add(new Label
            {
                Text = rotulo,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                ForeColor = Estilo.Texto,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI Semibold", 10f),
                Margin = new Padding(0, 20, 22, 0)
            });
            campo.Height = 46;
            campo.Dock = DockStyle.Fill;
            campo.Margin = new Padding(0, 6, 0, 6);
            corpo.Controls.Add(campo);
        }

        private void CarregarUltimaConexao()
        {
            // URL precedence is the current connection's URL, then the stored one, then a fixed
            // example address. User, password and the remember flag come from the stored data and
            // override the checkbox's default of true.
            var dados = Credenciais.Ler();
            _url.Caixa.Text = !string.IsNullOrEmpty(PluginApp.UrlAtual) ? PluginApp.UrlAtual
                : (!string.IsNullOrEmpty(dados.Url) ? dados.Url : "cidade.portal.example");
            _usuario.Caixa.Text = dados.Usuario;
            _senha.Caixa.Text = dados.Senha;
            _lembrar.Checked = dados.Lembrar;

            MostrarUrlResolvida();

            // Se falta o usuário, o foco vai para ele, não cai em cima da URL pré-preenchida.
            if (string.IsNullOrEmpty(_usuario.Caixa.Text))
                _usuario.Caixa.Select();
            else if (string.IsNullOrEmpty(_senha.Caixa.Text))
                _senha.Caixa.Select();
            else
                _conectar.Select();
        }

        /// <summary>Mostra para onde a URL digitada aponta (o servidor do município é a referência).</summary>
        private void MostrarUrlResolvida()
        {
            try
            {
                _urlResolvida.ForeColor = Estilo.TextoFraco;
                // Runs on every keystroke. The colour is reset first so a URL that becomes valid
                // again loses the error colour; Normalizar throwing is what marks the text
                // invalid.
                _urlResolvida.Text = "→ " + UrlHelper.Normalizar(_url.Caixa.Text);
            }
            catch
            {
                _urlResolvida.ForeColor = Color.FromArgb(240, 130, 120);
                _urlResolvida.Text = "URL inválida";
            }
        }

        private async void AoConectar(object sender, EventArgs e)
        {
            string urlBase;
            string municipio;
            try
            {
                // The URL and user are checked before any network call; the password is sent
                // exactly as typed and may be empty.
                urlBase = UrlHelper.Normalizar(_url.Caixa.Text);
                municipio = UrlHelper.NomeMunicipio(urlBase);
            }
            catch (Exception ex)
            {
                Mensagem.Mostrar(this, ex.Message, "GeoMunicípios", Mensagem.Tipo.Aviso);
                return;
            }
            if (_usuario.Caixa.Text.Trim().Length == 0)
            {
                Mensagem.Mostrar(this, "Informe o usuário.", "GeoMunicípios", Mensagem.Tipo.Aviso);
                _usuario.Caixa.Select();
                return;
            }

            _conectar.Enabled = false;
            _status.ForeColor = Estilo.TextoFraco;
            _status.Text = "Conectando a " + urlBase + "...";
            // Cleared here so a cancel from an earlier attempt doesn't stop this one.
            _cancelado = false;
            try
            {
                // Entrar em outro município abre uma nova conexão.
                var geracao = PluginApp.NovaConexao();
                var authCliente = new GeoNodeAuthClient(urlBase);
                await authCliente.LoginAsync("velbelia-cad-plugin", _usuario.Caixa.Text.Trim(), _senha.Caixa.Text);
                // Sign-in and the connection test both go through authCliente; the name returned
                // here is shown in the status line and passed to PerfilAcesso.
                var nome = await authCliente.TestarConexaoAsync();

                // Descobre o que o usuário pode acessar a partir das camadas publicadas.
                _status.Text = "Lendo as camadas publicadas...";
                var catalogoCliente = new GeoNodeCatalogClient(authCliente);
                System.Collections.Generic.List<DatasetGeoNode> datasets = null;
                // A failed layer listing is ignored: datasets stays null, PerfilAcesso.Calcular
                // receives null, and the login still goes ahead.
                try
                {
                    datasets = await catalogoCliente.ListarDatasetsAsync();
                }
                catch { }
                var perfil = PerfilAcesso.Calcular(authCliente, nome, datasets);
                // Last cancellation check before the session is applied; past this point the
                // session is committed even if the form closes.
                if (_cancelado) return;

                PluginApp.AplicarSessao(geracao, authCliente, urlBase, municipio, catalogoCliente, datasets, perfil);

                // The stored URL and user are trimmed and the password is kept as typed;
                // unchecking the box erases any stored data.
                if (_lembrar.Checked)
                    Credenciais.Gravar(_url.Caixa.Text.Trim(), _usuario.Caixa.Text.Trim(), _senha.Caixa.Text, true);
                else
                    Credenciais.Esquecer();

                // Mostra quem é o usuário e o seu perfil de acesso, antes de fechar.
                _status.ForeColor = Estilo.Sucesso;
                _status.Text = "✔ Conectado como " + nome;
                // Modal summary of the access profile, shown before this form closes with OK.
                using (var resultado = new ConexaoResultadoForm(perfil, urlBase))
                    resultado.ShowDialog(this);

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // A failure after the user cancelled or closed the form is dropped silently.
                if (_cancelado) return;
                _status.ForeColor = Color.FromArgb(240, 130, 120);
                _status.Text = "✖ Falha na conexão";
                Mensagem.Mostrar(this, ex.Message, "Erro de conexão", Mensagem.Tipo.Erro);
            }
            finally
            {
                // Runs on every exit, including the early returns on cancellation, so the button
                // is always re-enabled.
                _conectar.Enabled = true;
            }
        }
    }
}
