using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalmeRen.VelbeLia.Core.Formatos
{
    /// <summary>Nuvem de pontos que chega comprimida (LAZ) com nome de LAS.</summary>
    public static class NuvemLaz
    {
        /// <summary>
        /// Descomprime no lugar quando o arquivo é LAZ (devolve true); LAS comum fica como está
        /// (false). Sem um descompactador (laszip ao lado do plug-in ou no PATH), lança.
        /// </summary>
        public static bool ParaLas(string caminho)
        {
            if (!EhLaz(caminho)) return false;
            string exe = ProcessoExterno.Achar("laszip.exe", "laszip64.exe", "laszip") ?? NoPath("laszip", "laszip64", "laszip-cli");
            if (exe == null)
                throw new InvalidOperationException("A nuvem veio comprimida (LAZ) e não há o descompactador laszip ao lado do plug-in.");
            string tmp = caminho + ".tmp.las";
            try
            {
                ProcessoExterno.Resultado r = Task.Run(() => ProcessoExterno.RodarAsync(exe, new[] { "-i", caminho, "-o", tmp }, null, CancellationToken.None)).GetAwaiter().GetResult();
                if (r.Codigo != 0 || !File.Exists(tmp) || EhLaz(tmp))
                    throw new InvalidOperationException("laszip não descomprimiu a nuvem" + (r.Erro.Length > 0 ? ": " + r.Erro : ""));
                File.Delete(caminho);
                File.Move(tmp, caminho);
                return true;
            }
            finally
            {
                if (File.Exists(tmp)) try { File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// LAS com o bit de compressão do LASzip no formato de ponto (byte 104 do cabeçalho).
        /// </summary>
        static bool EhLaz(string caminho)
        {
            var cab = new byte[105];
            using (var fs = File.OpenRead(caminho))
            {
                if (fs.Read(cab, 0, cab.Length) < cab.Length) return false;
            }
            if (cab[0] != 'L' || cab[1] != 'A' || cab[2] != 'S' || cab[3] != 'F') return false;
            return (cab[104] & 0x80) != 0;
        }

        static string NoPath(params string[] nomes)
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string d in path.Split(Path.PathSeparator).Where(x => x.Length > 0))
                foreach (string n in nomes)
                {
                    string p = Path.Combine(d, n);
                    if (File.Exists(p)) return p;
                }
            return null;
        }
    }
}
