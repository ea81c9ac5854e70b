using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Api;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>
    /// Antes de enviar ao portal: título, resumo, palavras-chave e quem vê (só eu, eu e um
    /// grupo meu, ou pedir a publicação para todos). Os valores ficam guardados ao confirmar,
    /// então podem ser lidos mesmo depois de a janela ser descartada.
    /// </summary>
    public class EnviarForm : FormularioMetalico
    {
        private readonly string _resumoArquivo;
        private readonly CampoTexto _titulo = new CampoTexto(false);
        private readonly CampoTexto _resumo = new CampoTexto(false);
        private readonly CampoTexto _palavras = new CampoTexto(false);
        private readonly CaixaMarcar _soEu = new CaixaMarcar { Text = "Só eu (e os administradores do portal)", Checked = true };
        private readonly CaixaMarcar _grupo = new CaixaMarcar { Text = "Eu e o grupo" };
        private readonly CaixaMarcar _publicar = new CaixaMarcar { Text = "Pedir publicação: abre para todos quando o administrador publicar" };
        private readonly ComboBox _grupos = new ComboBox();
        private readonly Label _msg = new Label();

        public string Titulo { get; private set; } = "";
        public string Resumo { get; private set; } = "";
        public List<string> Palavras { get; private set; } = new List<string>();
        public Visibilidade Quem { get; private set; } = Visibilidade.SoEu;
        /// <summary>O grupo marcado em "Eu e o grupo"; null nas outras escolhas.</summary>
        public GrupoPortal GrupoEscolhido { get; private set; }

        /// <summary>Grupos que passam a ver: o escolhido, ou nenhum.</summary>
        public List<GrupoPortal> Grupos =>
            GrupoEscolhido != null ? new List<GrupoPortal> { GrupoEscolhido } : new List<GrupoPortal>();

        /// <summary>Descrição gravada no portal: o resumo escrito e, abaixo, o que o arquivo leva.</summary>
        public string Conteudo =>
            string.IsNullOrWhiteSpace(_resumoArquivo) ? Resumo
            : string.IsNullOrWhiteSpace(Resumo) ? _resumoArquivo
            : Resumo + "\n\n" + _resumoArquivo;

        /// <summary>Até quando o acesso por tipo de usuário fica limitado; a tela não pede prazo (null: sem limite).</summary>
        public DateTime? LimitarTipo => null;

        /// <summary>Até quando o acesso dos grupos fica limitado; a tela não pede prazo (null: sem limite).</summary>
        public DateTime? LimitarGrupos => null;

        public EnviarForm(string titulo, string resumoArquivo, string tituloSugerido,
                          IList<GrupoPortal> grupos, bool participaDeGrupo, string aviso)
            : base(titulo, resumoArquivo, 88)
        {
            _resumoArquivo = resumoArquivo ?? "";
            const int largura = 684;
            int y = Cabecalho.Height + 18;

            if (!string.IsNullOrEmpty(aviso))
            {
                var lbAviso = new Label
                {
                    Text = aviso, ForeColor = Estilo.LaranjaClaro, BackColor = Estilo.Fundo,
                    Font = new Font("Segoe UI", 9.5f), AutoSize = false
                };
                int h = TextRenderer.MeasureText(aviso, lbAviso.Font, new Size(largura, 0), TextFormatFlags.WordBreak).Height + 6;
                lbAviso.SetBounds(38, y, largura, h);
                Controls.Add(lbAviso);
                y += h + 10;
            }

            y = Campo("Título no portal", _titulo, y);
            _titulo.Caixa.Text = tituloSugerido ?? "";
            y = Campo("Resumo (opcional)", _resumo, y);
            y = Campo("Palavras-chave (separadas por vírgula)", _palavras, y);

            Rotulo("Quem vê", 38, y);
            y += 28;
            _soEu.SetBounds(38, y, largura, 28);
            Controls.Add(_soEu);
            y += 32;

            // The group option needs at least one group of the sender.
            var lista = grupos ?? new List<GrupoPortal>();
            bool temGrupo = participaDeGrupo && lista.Count > 0;
            _grupo.SetBounds(38, y + 2, 150, 28);
            _grupo.Enabled = temGrupo;
            Controls.Add(_grupo);
            _grupos.DropDownStyle = ComboBoxStyle.DropDownList;
            _grupos.FlatStyle = FlatStyle.Flat;
            _grupos.Font = new Font("Segoe UI", 10f);
            _grupos.BackColor = Estilo.Ajustar(Estilo.FundoClaro, -6);
            _grupos.ForeColor = Estilo.Texto;
            foreach (var g in lista) _grupos.Items.Add(g);
            if (_grupos.Items.Count > 0) _grupos.SelectedIndex = 0;
            _grupos.Enabled = temGrupo;
            _grupos.SetBounds(196, y, 330, 30);
            Controls.Add(_grupos);
            y += 36;

            _publicar.SetBounds(38, y, largura, 28);
            Controls.Add(_publicar);
            y += 40;

            foreach (var c in new[] { _soEu, _grupo, _publicar })
                c.Click += (s, e) => Marcar((CaixaMarcar)s);
            _grupos.SelectedIndexChanged += (s, e) => { if (_grupos.Focused) Marcar(_grupo); };

            _msg.SetBounds(38, y, largura, 24);
            _msg.ForeColor = Color.FromArgb(255, 125, 112);
            _msg.BackColor = Estilo.Fundo;
            _msg.Font = new Font("Segoe UI", 9.5f);
            Controls.Add(_msg);
            y += 30;

            var enviar = new BotaoMetalico { Text = "Enviar" };
            enviar.SetBounds(38 + largura - 150, y, 150, 48);
            enviar.Click += (s, e) => Confirmar();
            Controls.Add(enviar);

            var cancelar = new BotaoMetalico { Text = "Cancelar" };
            cancelar.UsarPrata();
            cancelar.SetBounds(enviar.Left - 12 - 130, y, 130, 48);
            cancelar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancelar);

            y += 72;
            ClientSize = new Size(760, y);
            AcceptButton = enviar;
            CancelButton = cancelar;
        }

        private int Campo(string rotulo, CampoTexto campo, int y)
        {
            Rotulo(rotulo, 38, y);
            campo.SetBounds(38, y + 24, 684, 42);
            Controls.Add(campo);
            return y + 76;
        }

        private void Rotulo(string texto, int x, int y)
        {
            Controls.Add(new Label
            {
                Text = texto,
                AutoSize = true,
                ForeColor = Estilo.Texto,
                BackColor = Estilo.Fundo,
                Font = new Font("Segoe UI Semibold", 10F),
                Location = new Point(x, y)
            });
        }

        /// <summary>As três opções de "quem vê" se excluem: fica marcada só a clicada.</summary>
        private void Marcar(CaixaMarcar qual)
        {
            foreach (var c in new[] { _soEu, _grupo, _publicar })
                c.Checked = c == qual;
        }

        private void Confirmar()
        {
            string titulo = _titulo.Caixa.Text.Trim();
            if (titulo.Length == 0)
            {
                _msg.Text = "Dê um título ao que vai para o portal.";
                _titulo.Caixa.Select();
                return;
            }
            var grupo = _grupos.SelectedItem as GrupoPortal;
            if (_grupo.Checked && grupo == null)
            {
                _msg.Text = "Escolha o grupo que vai ver.";
                return;
            }
            Titulo = titulo;
            Resumo = _resumo.Caixa.Text.Trim();
            // Keywords are split on commas or semicolons; blanks and repeats (ignoring case) are
            // dropped, keeping the first spelling.
            Palavras = _palavras.Caixa.Text
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).Where(p => p.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Quem = _grupo.Checked ? Visibilidade.Grupo
                 : _publicar.Checked ? Visibilidade.SoFilhas
                 : Visibilidade.SoEu;
            GrupoEscolhido = Quem == Visibilidade.Grupo ? grupo : null;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
