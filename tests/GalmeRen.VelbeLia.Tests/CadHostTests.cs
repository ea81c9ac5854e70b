using System.IO;
using Xunit;

namespace GalmeRen.VelbeLia.Tests
{
    // The start as a CAD user sees it: the host example loads the plug-in beside it, opens an empty
    // drawing, calls Initialize and takes standard input as its command line (ComandosRegistroTests.CadHost).
    public class CadHostTests
    {
        [Fact]
        public void InicioMostraBannerELicencaBloqueada()
        {
            string saida = ComandosRegistroTests.CadHost("GMNAOEXISTE");

            Assert.Contains("Aba \"GeoMunicípios\" na faixa de opções", saida);
            // The licence server cannot be reached here and no licence was ever activated.
            Assert.Contains("LICENÇA: Licença não ativada neste computador", saida);
        }

        [Fact]
        public void FuncoesLispSemLicencaRespondemNilEVazio()
        {
            string saida = ComandosRegistroTests.CadHost("(pdg:conectado)", "(pdg:municipio)");

            Assert.Contains("Comando: (pdg:conectado)\nnil", saida);
            Assert.Contains("Comando: (pdg:municipio)\n\"\"", saida);
        }

        [Fact]
        public void GmAutoteste_ComandoQueORoteiroEnfileiraRodaEnquantoEleEspera()
        {
            // The script queues a point cloud's attach, waits for it and counts model space.
            string log = ComandosRegistroTests.CadHost((casa, psi) =>
            {
                string pasta = Path.Combine(casa, ".local", "share", "VelbeLia");
                Directory.CreateDirectory(pasta);
                File.WriteAllText(Path.Combine(casa, "n.xyz"), "1 2 3\n");
                File.WriteAllText(Path.Combine(pasta, "autoteste.txt"), "comando ._-POINTCLOUDATTACH " + Path.Combine(casa, "n.xyz") + " 0,0 1 0\nentidades\n");
                return Path.Combine(pasta, "diag-autocad.log");
            }, "GMAUTOTESTE");
            foreach (string l in new[] { "AUTOTESTE 2 passos", "AUTOTESTE comando '._-POINTCLOUDATTACH ", "AUTOTESTE ENTIDADES POINTCLOUD=1\n", "AUTOTESTE passo 'entidades' fim", "sem 'fim'" })
                Assert.Contains(l, log);
        }
    }
}
