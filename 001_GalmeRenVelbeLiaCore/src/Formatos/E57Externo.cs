using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalmeRen.VelbeLia.Core.Formatos
{
    /// <summary>
    /// O leitor de E57 fora do processo do CAD (e57host, ao lado do plug-in): extrai as fotos
    /// panorâmicas (bubbles) com o manifest.json e a nuvem de cada bubble.
    /// </summary>
    public static class E57Externo
    {
        static readonly string[] Nomes = { "VelbeLia.E57Host.exe", "e57host.exe", "e57host" };

        /// <summary>O último diagnóstico: onde está o leitor, ou como terminou a última chamada.</summary>
        public static string Diag { get; private set; } = "";

        /// <summary>Pasta "viewer" ao lado do plug-in (tour.html, bubble.html); null sem ela.</summary>
        public static string PastaViewer()
        {
            foreach (string d in ProcessoExterno.Pastas())
            {
                string v = Path.Combine(d, "viewer");
                if (Directory.Exists(v)) return v;
            }
            return null;
        }

        static string Exe() { return ProcessoExterno.Achar(Nomes); }

        /// <summary>O leitor está instalado; sem ele, <paramref name="motivo"/> diz o que falta.</summary>
        public static bool Disponivel(ref string motivo)
        {
            string exe = Exe();
            if (exe == null)
            {
                Diag = "e57host não encontrado (procurado em: " + string.Join("; ", ProcessoExterno.Pastas()) + ")";
                motivo = "O leitor de E57 (e57host) não está ao lado do plug-in. Reinstale/atualize o GeoMunicípios.";
                return false;
            }
            Diag = "em " + exe;
            return true;
        }

        static void Rodar(CancellationToken ct, int timeoutMs, params string[] args)
        {
            string exe = Exe();
            if (exe == null)
            {
                Diag = "e57host não encontrado";
                throw new FileNotFoundException("O leitor de E57 (e57host) não está ao lado do plug-in.");
            }
            ProcessoExterno.Resultado r = Task.Run(() => ProcessoExterno.RodarAsync(exe, args, null, ct, timeoutMs)).GetAwaiter().GetResult();
            string ultima = r.Erro.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
            Diag = args[0] + ": código " + r.Codigo + (r.Saida.Count > 0 ? " · " + r.Saida[r.Saida.Count - 1] : "") + (ultima.Length > 0 ? " · " + ultima : "");
            if (r.Codigo != 0)
                throw new InvalidOperationException(ultima.Length > 0 ? ultima : "o leitor de E57 falhou (código " + r.Codigo + ")");
        }

        /// <summary>Nuvem do bubble <paramref name="indice"/> num arquivo binário, com no máximo <paramref name="maxPontos"/> pontos.</summary>
        public static void Cloud(string e57, int indice, string saidaBin, int maxPontos)
        {
            Rodar(CancellationToken.None, 10 * 60 * 1000, "cloud", e57, indice.ToString(), saidaBin, maxPontos.ToString());
        }

        /// <summary>Extrai os bubbles e grava o manifest.json em <paramref name="pastaDados"/>.</summary>
        public static void Index(string e57, string pastaDados, CancellationToken ct, int timeoutMs)
        {
            Directory.CreateDirectory(pastaDados);
            Rodar(ct, timeoutMs, "index", e57, pastaDados);
        }

        /// <summary>Como <see cref="Index"/>, com <paramref name="n"/> tarefas em paralelo no leitor.</summary>
        public static void Converter(string e57, string pastaDados, int n, CancellationToken ct)
        {
            Directory.CreateDirectory(pastaDados);
            Rodar(ct, 0, "index", e57, pastaDados, n.ToString());
        }
    }
}
