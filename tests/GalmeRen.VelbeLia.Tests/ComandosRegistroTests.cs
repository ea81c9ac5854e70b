using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.ZWCAD.Ribbon;
using Xunit;

namespace GalmeRen.VelbeLia.Tests
{
    /// <summary>Os comandos que o plug-in registra no CAD, os que a faixa chama, e alguns digitados no CadHost.</summary>
    public class ComandosRegistroTests : IClassFixture<PortalTests.PortalLocal>
    {
        private readonly PortalTests.PortalLocal _portal;
        public ComandosRegistroTests(PortalTests.PortalLocal portal) { _portal = portal; }

        /// <summary>Os 108 comandos da lista de trabalhos, um por nome.</summary>
        private static readonly string[] Esperados =
        {
            "GEODIAG3.TSTMEM", "GEOMUN", "GM3D", "GM3DAGRUPAR", "GM3DAREA", "GM3DCORTAR", "GM3DINSERIR", "GM3DNP",
            "GM3DNPAREA", "GMARVORE", "GMASSIMPTESTE", "GMATRIBUTOS", "GMATUALIZAR", "GMAUTOTESTE", "GMBAIXAR",
            "GMBRILHO", "GMBUBBLES", "GMCACHE", "GMCADARVORES", "GMCATALOGO", "GMCONECTAR", "GMCORES", "GMDIAG",
            "GMENVIAR", "GMENVIAR3D", "GMENVIARCAMADA", "GMENVIARNUVEM", "GMENVIARORTO", "GMESC", "GMESPECIESRS",
            "GMEXPORTAR", "GMFOTO", "GMGDALTESTE", "GMGEOPORTAL", "GMGEOREF", "GMIMPORTAR", "GMINVENTARIO",
            "GMLICENCA", "GMMAPADIAG", "GMMAPADIN", "GMMAPAFUNDO", "GMMDT", "GMMDTAREA", "GMMOSTRARTAB", "GMNUVEM",
            "GMNUVEMANEXAR", "GMNUVEMCLASSIFICAR", "GMNUVEMESCALA", "GMNUVEMRECORTAR", "GMNUVENS", "GMOCULTAR",
            "GMORTO", "GMORTOFIXAR", "GMORTOFOTO", "GMORTOOFFLINE", "GMPAINEL", "GMPALETA", "GMPLANTA", "GMPLANTAR",
            "GMPLANTAS", "GMPLANTASFIDS", "GMPLANTASINV", "GMPLANTASPUBLICAR", "GMRASTER", "GMRASTERTESTE",
            "GMRASTERTESTE2", "GMRASTERTESTE3", "GMRASTERTESTE4", "GMRASTERTESTE5", "GMRASTERTESTE6",
            "GMRASTERTESTE7", "GMRIBBON", "GMSALVARMED", "GMSC", "GMSCVER", "GMSTREETVIEW", "GMSUPAPAGAR",
            "GMSUPCOTA", "GMSUPCURVAS", "GMSUPELEVAR", "GMSUPERFICIE", "GMSUPLIMPAR", "GMSUPRECORTAR",
            "GMSUPSIMPLIFICAR", "GMSUPSUAVIZAR", "GMSUPTROCA", "GMTESTE3D", "GMTESTEBOTOES", "GMTEXTESTE",
            "GMTEXTURA", "GMTILEDIAG", "GMTOUR", "GMTRANSF", "GMVEG", "GMVEGCATALOGO", "GMVEGIMPORTAR", "GMVEGPASTA",
            "GMVEGPLANTAR", "GMVEGWEB", "GMVETORES", "GMVISTAJUMP", "GMVISTATESTE", "GMZOOMFEICAO", "TESTEMAPA",
            "TG_AUTOTESTE_RASTER", "VELBELIA", "GMTESTEMAPA", "GM_TESTEMAPA"
        };

        [Fact]
        public void CadaComandoDaListaRegistradoUmaVez()
        {
            Assembly plugin = typeof(GalmeRen.VelbeLia.ZWCAD.PluginApp).Assembly;
            // Como o CAD os acha: métodos públicos de tipos públicos.
            var nomes = plugin.GetTypes().Where(t => t.IsPublic || t.IsNestedPublic)
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                .SelectMany(m => m.GetCustomAttributes<CommandMethodAttribute>())
                .Select(a => a.GlobalName.ToUpperInvariant()).ToList();
            Assert.Equal(108, Esperados.Distinct().Count());
            Assert.Empty(nomes.GroupBy(n => n).Where(g => g.Count() > 1).Select(g => g.Key));
            Assert.Empty(Esperados.Except(nomes));
            Assert.Empty(nomes.Except(Esperados));
        }

        [Fact]
        public void CadaBotaoDaFaixaEDoPainelChamaUmComandoRegistrado()
        {
            // A faixa e o GMPAINEL mandam o comando do botão; um nome sem registro dá "Comando desconhecido".
            var comandos = RibbonModelo.Montar(true, "").Paineis.SelectMany(p => p.Itens)
                .SelectMany(it => it.EhMenu ? it.Subitens : new List<ItemRibbon> { it }).Select(it => it.Comando).ToList();
            Assert.Contains("GMCATALOGO", comandos);
            Assert.Empty(comandos.Except(Esperados));
        }

        [Theory]
        [InlineData("TESTEMAPA")]
        [InlineData("GEOMUN")]
        [InlineData("GM_TESTEMAPA")]
        public void TesteDeMapa_EntraNoPortalESegueAteOCatalogo(string comando)
        {
            // O teste de mapa lê teste-mapa.txt e a senha do ambiente, grava cada passo no log e fecha o CAD.
            string log = CadHost((casa, psi) =>
            {
                string pasta = Path.Combine(casa, ".local", "share", "VelbeLia");
                Directory.CreateDirectory(pasta);
                File.WriteAllText(Path.Combine(pasta, "teste-mapa.txt"), "portal=" + _portal.Url + "\nusuario=ana\ncamada=geonode:nenhuma\n");
                psi.EnvironmentVariables["GM_TESTE_SENHA"] = "segredo";
                return Path.Combine(pasta, "diag-autocad.log");
            }, comando);
            Assert.Contains("TESTEMAPA conectado=True portal=" + _portal.Url, log);
            Assert.Contains("TESTEMAPA ERRO camada geonode:nenhuma nao esta no catalogo (", log);
            Assert.DoesNotContain("NullReferenceException", log);
        }

        [Fact]
        public void ComandoComLicencaSemLicenca_MostraOAvisoDaGuarda()
        {
            string saida = CadHost("GMVETORES");
            Assert.Contains("Comando: GMVETORES\nGeoMunicípios bloqueado: ", saida);
            Assert.Contains("(comando GMLICENCA).", saida);
        }

        [Fact]
        public void DiagnosticoSemGuarda_RodaEEscreve()
        {
            // GMVISTATESTE escreve a versão do CAD e pede a variante; o fim da entrada a cancela.
            string saida = CadHost("GMVISTATESTE");
            Assert.Contains("Comando: GMVISTATESTE\nBricsCAD ", saida);
            Assert.Contains(" | ACADVER=", saida);
            Assert.DoesNotContain("bloqueado", saida);
        }

        internal static string CadHost(params string[] linhas) => CadHost(null, linhas);

        /// <summary>Roda o CadHost.exe com o plug-in ao lado, digita as linhas e devolve o que ele escreveu.
        /// Uma pasta pessoal vazia: nenhuma licença nem configuração da máquina entra no teste. Dado,
        /// <paramref name="antes"/> arruma a pasta e o ambiente e diz que arquivo dela ler no fim, depois da
        /// saída; o host pode então acabar morto (os comandos de teste fecham o CAD).</summary>
        internal static string CadHost(Func<string, ProcessStartInfo, string> antes, params string[] linhas)
        {
            string pasta = AppDomain.CurrentDomain.BaseDirectory;
            string exe = Path.Combine(pasta, "CadHost.exe");
            string casa = Path.Combine(Path.GetTempPath(), "cadhost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(casa);
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : "")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8,
                WorkingDirectory = pasta,
            };
            psi.EnvironmentVariables["HOME"] = casa;
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            string noFim = antes?.Invoke(casa, psi);
            try
            {
                using (var p = Process.Start(psi))
                {
                    var saida = p.StandardOutput.ReadToEndAsync();
                    var erro = p.StandardError.ReadToEndAsync();
                    var entrada = new StreamWriter(p.StandardInput.BaseStream, new System.Text.UTF8Encoding(false));
                    foreach (string l in linhas) entrada.Write(l + "\n");
                    entrada.Close();
                    if (!p.WaitForExit(120000)) { p.Kill(); Assert.Fail("CadHost não terminou."); }
                    Assert.True(p.ExitCode == 0 || antes != null, erro.Result);
                    return saida.Result.Replace("\r", "") + (noFim != null && File.Exists(noFim) ? File.ReadAllText(noFim) : "");
                }
            }
            finally { try { Directory.Delete(casa, true); } catch { } }
        }
    }
}
