using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GalmeRen.VelbeLia.ZWCAD;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ribbon;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Xunit;

namespace GalmeRen.VelbeLia.Tests
{
    /// <summary>
    /// O que o plug-in faz ao começar e em segundo plano: a janela de licença, a busca de versões,
    /// a aba da faixa de opções e o Terminate. O servidor de licenças e o de versões não se
    /// alcançam daqui: é a recusa que a rede dá.
    /// </summary>
    public class LicencaAtualizacaoTests
    {
        /// <summary>LicencaGuarda.Ok(), a guarda que cada comando chama antes de rodar.</summary>
        private static bool LicencaOk() =>
            (bool)typeof(PluginApp).Assembly
                .GetType("GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda", true)
                .GetMethod("Ok").Invoke(null, null);

        [Fact]
        public void LicencaForm_AtivarSemServidorMostraAFalhaESegueBloqueado()
        {
            var (textos, janelas) = TelaTeste.Rodar(() =>
            {
                var abertas = new List<string>();
                using (var form = new LicencaForm())
                using (var relogio = new Timer { Interval = 100 })
                {
                    var botoes = TelaTeste.Todos(form).OfType<Button>().ToList();
                    var ativar = botoes.Single(b => b.Text == "Ativar");
                    // Ativar fica desligado enquanto o pedido corre; religado, a resposta já está na tela.
                    relogio.Tick += (s, e) =>
                    {
                        if (!TelaTeste.ResponderJanela(form, abertas) && ativar.Enabled)
                            botoes.Single(b => b.Text == "Fechar").PerformClick();
                    };
                    form.Shown += (s, e) =>
                    {
                        TelaTeste.Todos(form).OfType<CampoTexto>().Single().Caixa.Text = "ABCD2345EFGH6789";
                        ativar.PerformClick();
                        relogio.Start();
                    };
                    form.ShowDialog();
                    return (TelaTeste.Todos(form).OfType<Label>().Select(l => l.Text).ToList(), abertas);
                }
            }, "a ativação");

            Assert.Empty(janelas);
            Assert.Contains("Sem conexão com o servidor de licenças. Verifique a internet e tente de novo.", textos);
            Assert.Contains("● BLOQUEADO", textos);
            Assert.False(LicencaOk());
        }

        [Fact]
        public void GmAtualizar_SemServidorDeVersoesAvisaENaoTrava()
        {
            var janelas = TelaTeste.Rodar(() =>
            {
                var abertas = new List<string>();
                using (var relogio = new Timer { Interval = 100 })
                {
                    relogio.Tick += (s, e) => TelaTeste.ResponderJanela(null, abertas);
                    relogio.Start();
                    new GalmeRen.VelbeLia.ZWCAD.Comandos().AtualizarPlugin();
                }
                return abertas;
            }, "o GMATUALIZAR");

            // A falha da leitura do manifesto, não a espera de 20 s esgotada.
            var aviso = Assert.Single(janelas);
            Assert.StartsWith("Atualizações: Não consegui consultar as versões publicadas.", aviso);
            Assert.Contains("Não consegui ler o manifesto de versões.", aviso);
        }

        [Fact]
        public void Ribbon_BloqueadaSoTemLicencaEAtualizacoes()
        {
            var aba = RibbonModelo.Montar(false, "Licença não ativada neste computador.", RibbonModelo.NivelMaximo);

            var painel = Assert.Single(aba.Paineis);
            Assert.Equal("Licença", painel.Titulo);
            Assert.Equal(new[] { "GMLICENCA", "GMATUALIZAR" }, painel.Itens.Select(i => i.Comando));
            Assert.Equal("Licença\n(bloqueado)", painel.Itens[0].Texto);
            Assert.StartsWith("O GeoMunicípios está BLOQUEADO. Licença não ativada neste computador.", painel.Itens[0].Dica);
        }

        [Fact]
        public void Terminate_TiraOMapaDeFundoDoIdleDoCad()
        {
            // Quem está ligado ao Idle do CAD (o evento que o CAD dispara quando ocioso).
            Func<bool> mapaNoIdle = () =>
            {
                var idle = (Delegate)typeof(Autodesk.AutoCAD.ApplicationServices.Application).Assembly
                    .GetType("Autodesk.AutoCAD.ApplicationServices.Sessao", true).GetField("Idle").GetValue(null);
                return idle != null && idle.GetInvocationList().Any(h => h.Method.DeclaringType == typeof(MapaTiles));
            };

            bool antes = TelaTeste.Rodar(() => { MapaTiles.Ligar(); return mapaNoIdle(); }, "ligar o mapa");
            bool depois = TelaTeste.Rodar(() => { new PluginApp().Terminate(); return mapaNoIdle(); }, "o Terminate");

            Assert.True(antes);
            Assert.False(depois);
        }
    }
}
