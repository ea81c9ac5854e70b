using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD.Ui
{
    /// <summary>Janelinhas pequenas, bonitas, no mesmo estilo — no lugar das feias de sempre.</summary>
    public static class Mensagem
    {
        /// <summary>
        /// Info has no case of its own in CorDe, so it gets the same orange as Aviso.
        /// </summary>
        public enum Tipo { Info, Sucesso, Aviso, Erro, Pergunta }

        /// <summary>
        /// With pergunta set, the buttons are Sim and Não and return Yes or No; otherwise one
        /// button returns OK. Closing the window by other means returns what ShowDialog gives.
        /// </summary>
        public static DialogResult Mostrar(IWin32Window pai, string texto, string titulo, Tipo tipo = Tipo.Info, bool pergunta = false)
        {
            using (var f = new JanelaMensagem(texto, titulo, tipo, pergunta))
                return f.ShowDialog(pai);
        }

        /// <summary>Pergunta com várias respostas; devolve o índice (-1 se fechar).</summary>
        public static int Escolher(IWin32Window pai, string texto, string titulo, Tipo tipo, params string[] opcoes)
        {
            using (var f = new JanelaEscolha(texto, titulo, tipo, opcoes))
            {
                f.ShowDialog(pai);
                // The index is read before the using block disposes the form.
                return f.Escolhido;
            }
        }

        /// <summary>Várias respostas; devolve o índice da que a pessoa escolheu (-1 se fechou).</summary>
        private class JanelaEscolha : FormularioMetalico
        {
            /// <summary>
            /// Stays -1 unless a button is clicked.
            /// </summary>
            public int Escolhido { get; private set; } = -1;

            public JanelaEscolha(string texto, string titulo, Tipo tipo, string[] opcoes) : base(titulo, null, 62)
            {
                Cabecalho.Filete = CorDe(tipo);

                var lb = new Label
                {
                    Text = texto,
                    ForeColor = Estilo.Texto, Font = new Font("Segoe UI", 10.5f),
                    BackColor = Color.Transparent, AutoSize = false
                };
                // largura do conjunto dos botões, pra escolher a largura da janela
                int larguraBotoes = 0;
                foreach (var o in opcoes)
                    larguraBotoes += Math.Max(110, o.Length * 10 + 34) + 12;
                // The width grows with the buttons plus a 48 px margin or with 7 px per text
                // character, whichever is larger, within 380 to 720; a 100-character text gives
                // 700.
                int w = Math.Min(720, Math.Max(larguraBotoes + 48, Math.Max(380, texto.Length * 7)));
                using (var g = CreateGraphics())
                    ClientSize = new Size(w, Cabecalho.Height + (int)g.MeasureString(texto, lb.Font, w - 60).Height + 100);
                lb.SetBounds(28, Cabecalho.Height + 12, ClientSize.Width - 56, ClientSize.Height - (Cabecalho.Height + 12) - 74);
                Controls.Add(lb);

                int x = ClientSize.Width - 24, y = ClientSize.Height - 58;
                // Buttons are laid out right to left starting from the last option, so option 0
                // ends up leftmost. Option 0 takes the type colour and answers Enter as
                // AcceptButton.
                for (int i = opcoes.Length - 1; i >= 0; i--)
                {
                    // Copies i so each click handler captures its own index.
                    int idx = i;
                    var b = new BotaoMetalico
                    {
                        Text = opcoes[i],
                        Size = new Size(Math.Max(110, opcoes[i].Length * 10 + 34), 42)
                    };
                    if (i == 0) { b.CorTopo = Estilo.Ajustar(CorDe(tipo), 40); b.CorFundo = Estilo.Ajustar(CorDe(tipo), -60); }
                    else b.UsarPrata();
                    x -= b.Width;
                    b.Location = new Point(x, y);
                    x -= 12;
                    b.Click += (s, e) => { Escolhido = idx; DialogResult = DialogResult.OK; Close(); };
                    Controls.Add(b);
                    if (i == 0) AcceptButton = b;
                }
            }

            private static Color CorDe(Tipo t)
            {
                switch (t)
                {
                    case Tipo.Sucesso:  return Estilo.Sucesso;
                    case Tipo.Aviso:    return Estilo.Laranja;
                    case Tipo.Erro:     return Color.FromArgb(196, 62, 52);
                    case Tipo.Pergunta: return Estilo.AzulClaro;
                    default:            return Estilo.Laranja;
                }
            }
        }

        private class JanelaMensagem : FormularioMetalico
        {
            public JanelaMensagem(string texto, string titulo, Tipo tipo, bool pergunta) : base(titulo, null, 62)
            {
                Cabecalho.Filete = CorDe(tipo);

                var lb = new Label
                {
                    Text = texto,
                    ForeColor = Estilo.Texto, Font = new Font("Segoe UI", 10.5f),
                    BackColor = Color.Transparent, AutoSize = false
                };
                // The width grows by 7 px per character, within 360 to 560.
                int w = Math.Min(560, Math.Max(360, texto.Length * 7));
                using (var g = CreateGraphics())
                    ClientSize = new Size(w, Cabecalho.Height + (int)g.MeasureString(texto, lb.Font, w - 60).Height + 96);
                lb.SetBounds(28, Cabecalho.Height + 12, ClientSize.Width - 56, ClientSize.Height - (Cabecalho.Height + 12) - 70);
                Controls.Add(lb);

                var ok = new BotaoMetalico { Text = pergunta ? "Sim" : "Entendi", Size = new Size(pergunta ? 96 : 120, 40) };
                ok.CorTopo = Estilo.Ajustar(CorDe(tipo), 40);
                ok.CorFundo = Estilo.Ajustar(CorDe(tipo), -60);
                ok.Location = new Point(ClientSize.Width - ok.Width - 24, ClientSize.Height - 56);
                ok.Click += (s, e) => { DialogResult = pergunta ? DialogResult.Yes : DialogResult.OK; Close(); };
                Controls.Add(ok);

                if (pergunta)
                {
                    var nao = new BotaoMetalico { Text = "Não", Size = new Size(96, 40) };
                    nao.UsarPrata();
                    // Não sits 10 px left of Sim, because 106 is its 96 px width plus the gap.
                    nao.Location = new Point(ok.Left - 106, ok.Top);
                    nao.Click += (s, e) => { DialogResult = DialogResult.No; Close(); };
                    Controls.Add(nao);
                }
                // Enter presses Sim or Entendi.
                AcceptButton = ok;
            }

            private static Color CorDe(Tipo t)
            {
                switch (t)
                {
                    case Tipo.Sucesso:  return Estilo.Sucesso;
                    case Tipo.Aviso:    return Estilo.Laranja;
                    case Tipo.Erro:     return Color.FromArgb(196, 62, 52);
                    case Tipo.Pergunta: return Estilo.AzulClaro;
                    default:            return Estilo.Laranja;
                }
            }
        }
    }
}
