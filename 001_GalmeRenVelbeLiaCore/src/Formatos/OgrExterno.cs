using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalmeRen.VelbeLia.Core.Formatos
{
    /// <summary>
    /// O GDAL/OGR fora do processo do CAD: roda o VelbeLia.GdalHost.exe que vem ao lado do
    /// plug-in e lê a saída dele (uma resposta por linha, erro no stderr e no código de saída).
    /// </summary>
    public static class OgrExterno
    {
        const string NomeExe = "VelbeLia.GdalHost.exe";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>O último diagnóstico: comando, código de saída e o que o host disse.</summary>
        public static string Diag { get; private set; } = "";

        /// <summary>Caminho do host, ou null quando não está ao lado do plug-in.</summary>
        public static string CaminhoExe() { return ProcessoExterno.Achar(NomeExe); }

        // ─── execução ───
        static async Task<List<string>> RodarAsync(CancellationToken ct, Action<string> aoLer, params string[] args)
        {
            string exe = CaminhoExe();
            if (exe == null)
            {
                Diag = NomeExe + " não encontrado (procurado em: " + string.Join("; ", ProcessoExterno.Pastas()) + ")";
                throw new FileNotFoundException("O conversor de formatos (" + NomeExe + ") não está ao lado do plug-in.");
            }
            ProcessoExterno.Resultado r = await ProcessoExterno.RodarAsync(exe, args, aoLer, ct).ConfigureAwait(false);
            Diag = args[0] + ": código " + r.Codigo + (r.Erro.Length > 0 ? " · " + r.Erro : "");
            if (r.Codigo != 0) throw new InvalidOperationException(Mensagem(args[0], r));
            return r.Saida;
        }

        static List<string> Rodar(params string[] args)
        {
            // Fora do contexto de quem chamou: as chamadas síncronas vêm da thread do CAD.
            return Task.Run(() => RodarAsync(CancellationToken.None, null, args)).GetAwaiter().GetResult();
        }

        /// <summary>Mensagem para o usuário a partir do código de saída do host (ver o uso do host).</summary>
        static string Mensagem(string comando, ProcessoExterno.Resultado r)
        {
            string erro = r.Erro.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
            if (erro.StartsWith("ERRO: ")) erro = erro.Substring(6);
            switch (r.Codigo)
            {
                case 2: return "o GDAL não iniciou no conversor de formatos" + (erro.Length > 0 ? ": " + erro : "");
                case 4: return erro.Length > 0 ? erro : "o arquivo não pôde ser lido";
                case 5: return erro.Length > 0 ? erro : "a conversão falhou";
                default: return "o conversor de formatos falhou (" + comando + ", código " + r.Codigo + ")" + (erro.Length > 0 ? ": " + erro : "");
            }
        }

        static string N(double v) { return v.ToString("R", Inv); }

        /// <summary>Pares CHAVE=valor das linhas de saída.</summary>
        static Dictionary<string, string> Pares(IEnumerable<string> linhas)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string l in linhas)
                foreach (string parte in l.Split(';'))
                {
                    int i = parte.IndexOf('=');
                    if (i > 0) d[parte.Substring(0, i).Trim()] = parte.Substring(i + 1).Trim();
                }
            return d;
        }

        static int Int(Dictionary<string, string> d, string k)
        {
            string v; int n;
            return d.TryGetValue(k, out v) && int.TryParse(v, NumberStyles.Integer, Inv, out n) ? n : 0;
        }

        // ─── drivers ───
        /// <summary>Quantos drivers OGR o host tem.</summary>
        public static int ContarDrivers()
        {
            List<string> s = Rodar("drivers");
            return s.Count > 0 ? int.Parse(s[0].Trim(), Inv) : 0;
        }

        /// <summary>Alguns nomes de driver, para o diagnóstico.</summary>
        public static string ListarAlgunsDrivers()
        {
            List<string> s = Rodar("drivers");
            var nomes = s.Skip(1).Where(l => l.Trim().Length > 0).ToList();
            return string.Join(", ", nomes.Take(8)) + (nomes.Count > 8 ? ", …" : "");
        }

        /// <summary>Drivers OGR e se gravam (criam fonte de dados).</summary>
        public static IEnumerable<(string driver, bool grava)> ListarFormatos()
        {
            var r = new List<(string driver, bool grava)>();
            foreach (string l in Rodar("formats"))
            {
                int i = l.LastIndexOf('|');
                if (i <= 0) continue;
                r.Add((l.Substring(0, i), l.Substring(i + 1).Trim() == "RW"));
            }
            return r;
        }

        // ─── vetor ───
        /// <summary>EPSG, camadas, feições e geometria de um arquivo vetorial.</summary>
        public static async Task<InfoArquivo> InfoAsync(string arquivo, CancellationToken ct)
        {
            var d = Pares(await RodarAsync(ct, null, "info", arquivo).ConfigureAwait(false));
            string feicoes, geom;
            long n;
            return new InfoArquivo
            {
                Epsg = Int(d, "EPSG"),
                Camadas = Int(d, "LAYERS"),
                Feicoes = d.TryGetValue("FEATURES", out feicoes) && long.TryParse(feicoes, NumberStyles.Integer, Inv, out n) ? n : 0,
                Geometria = d.TryGetValue("GEOM", out geom) ? geom : ""
            };
        }

        /// <summary>Converte o arquivo para GeoJSON no EPSG de destino (todas as camadas numa só coleção).</summary>
        public static Task ImportarParaGeoJsonAsync(string arquivo, int epsgDestino, string geojsonSaida, int epsgOrigem, CancellationToken ct)
        {
            return RodarAsync(ct, null, "import", arquivo, epsgDestino.ToString(Inv), geojsonSaida, epsgOrigem.ToString(Inv));
        }

        /// <summary>Grava o GeoJSON no formato do driver; EPSG 0 deixa o sistema como está.</summary>
        public static Task ExportarAsync(string geojson, string driver, string saida, int epsgOrigem, int epsgDestino, CancellationToken ct)
        {
            return RodarAsync(ct, null, "export", geojson, driver, saida, epsgOrigem.ToString(Inv), epsgDestino.ToString(Inv));
        }

        // ─── raster ───
        /// <summary>Cabeçalho de uma imagem: sistema, se é georreferenciada, tamanho e driver.</summary>
        public static async Task<InfoRaster> InfoRasterAsync(string arquivo, CancellationToken ct)
        {
            var d = Pares(await RodarAsync(ct, null, "rinfo", arquivo).ConfigureAwait(false));
            string drv;
            var info = new InfoRaster
            {
                Epsg = Int(d, "EPSG"),
                Georreferenciado = Int(d, "GEO") == 1,
                Largura = Int(d, "LARGURA"),
                Altura = Int(d, "ALTURA"),
                Driver = d.TryGetValue("DRIVER", out drv) ? drv : ""
            };
            return info;
        }

        /// <summary>
        /// Como <see cref="InfoRasterAsync"/>, avisando o passo em <paramref name="progresso"/>; sem EPSG
        /// no arquivo, vale <paramref name="epsgPadrao"/> quando dado.
        /// </summary>
        public static async Task<InfoRaster> LerRasterAsync(string arquivo, IProgress<string> progresso, int? epsgPadrao, CancellationToken ct)
        {
            progresso?.Report("lendo " + Path.GetFileName(arquivo));
            InfoRaster info = await InfoRasterAsync(arquivo, ct).ConfigureAwait(false);
            if (info.Epsg <= 0 && epsgPadrao.HasValue) info.Epsg = epsgPadrao.Value;
            return info;
        }

        /// <summary>
        /// Converte a imagem para GeoTIFF (COG). Com <paramref name="limites"/> (minx, miny, maxx,
        /// maxy) a posição vem deles; o EPSG vale quando o arquivo não tem sistema.
        /// </summary>
        public static Task GeoTiffAsync(string entrada, string saidaTif, int epsg, double[] limites, IProgress<int> progresso, CancellationToken ct)
        {
            var a = new List<string> { "geotiff", entrada, saidaTif, epsg.ToString(Inv) };
            if (limites != null)
            {
                if (limites.Length != 4) throw new ArgumentException("limites: minx, miny, maxx, maxy", nameof(limites));
                a.AddRange(limites.Select(N));
            }
            return RodarAsync(ct, l =>
            {
                int p;
                if (l.StartsWith("PCT ") && int.TryParse(l.Substring(4).Trim(), NumberStyles.Integer, Inv, out p)) progresso?.Report(p);
            }, a.ToArray());
        }

        /// <summary>A imagem como GeoTIFF para o envio ao portal.</summary>
        public static Task ExportarRasterAsync(string arquivo, string tif, int epsg, double[] lim, CancellationToken ct)
        {
            return GeoTiffAsync(arquivo, tif, epsg, lim, null, ct);
        }

        // ─── coordenadas ───
        /// <summary>
        /// Reprojeta pontos entre dois EPSG. Falha (host ausente, EPSG inválido) devolve lista vazia:
        /// quem chama confere a contagem.
        /// </summary>
        public static List<(double x, double y)> Transformar(int epsgOrigem, int epsgDestino, List<(double x, double y)> pts)
        {
            var r = new List<(double x, double y)>();
            if (pts == null || pts.Count == 0) return r;
            if (epsgOrigem == epsgDestino) return new List<(double x, double y)>(pts);
            string entrada = Path.GetTempFileName(), saida = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(entrada, pts.Select(p => N(p.x) + " " + N(p.y)));
                Rodar("transform", epsgOrigem.ToString(Inv), epsgDestino.ToString(Inv), entrada, saida);
                foreach (string l in File.ReadAllLines(saida))
                {
                    var partes = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (partes.Length < 2) continue;
                    r.Add((double.Parse(partes[0], Inv), double.Parse(partes[1], Inv)));
                }
                return r.Count == pts.Count ? r : new List<(double x, double y)>();
            }
            catch (Exception e)
            {
                Diag = "transform: " + e.Message;
                return new List<(double x, double y)>();
            }
            finally
            {
                try { File.Delete(entrada); } catch { }
                try { File.Delete(saida); } catch { }
            }
        }

        // ─── ortofoto ───
        /// <summary>
        /// Monta a ortofoto da área a partir do pacote offline (.gmp) e grava em JP2 (ou COG se a
        /// saída for .tif). Progresso 0–100: a montagem vai até 70, a gravação o resto.
        /// </summary>
        public static void GerarOrtofotoJp2(string pacoteGm, string saida, double minX, double minY, double maxX, double maxY,
            double res, List<(double x, double y)> poligono, Action<int> progresso)
        {
            string arqPol = null;
            try
            {
                if (poligono != null && poligono.Count >= 3)
                {
                    arqPol = Path.GetTempFileName();
                    File.WriteAllLines(arqPol, poligono.Select(p => N(p.x) + " " + N(p.y)));
                }
                int ultimo = -1;
                Action<string> aoLer = l =>
                {
                    // PROG montar <pct> / PROG jp2 <pct>
                    var partes = l.Split(' ');
                    int p;
                    if (partes.Length != 3 || partes[0] != "PROG" || !int.TryParse(partes[2], NumberStyles.Integer, Inv, out p)) return;
                    int total = partes[1] == "montar" ? p * 70 / 100 : 70 + p * 30 / 100;
                    if (total != ultimo) { ultimo = total; progresso?.Invoke(total); }
                };
                List<string> s = Task.Run(() => RodarAsync(CancellationToken.None, aoLer, "jp2", pacoteGm, saida,
                    N(minX), N(minY), N(maxX), N(maxY), N(res), arqPol ?? "-")).GetAwaiter().GetResult();
                if (!s.Any(l => l.StartsWith("OK")))
                    throw new InvalidOperationException("o conversor terminou sem gravar a ortofoto");
                if (ultimo != 100) progresso?.Invoke(100);
            }
            finally
            {
                if (arqPol != null) try { File.Delete(arqPol); } catch { }
            }
        }
    }

    /// <summary>Resumo de um arquivo vetorial (comando info do host).</summary>
    public class InfoArquivo
    {
        /// <summary>EPSG da primeira camada; 0 quando não identificado.</summary>
        public int Epsg { get; set; }
        public int Camadas { get; set; }
        /// <summary>Feições somadas de todas as camadas.</summary>
        public long Feicoes { get; set; }
        /// <summary>Tipo de geometria da primeira camada (nome do OGR).</summary>
        public string Geometria { get; set; }
    }

    /// <summary>Cabeçalho de uma imagem (comando rinfo do host).</summary>
    public class InfoRaster
    {
        public int Epsg { get; set; }
        /// <summary>Tem posição no mapa (geotransform que não é a identidade).</summary>
        public bool Georreferenciado { get; set; }
        public int Largura { get; set; }
        public int Altura { get; set; }
        /// <summary>Nome curto do driver GDAL (ex.: "GTiff").</summary>
        public string Driver { get; set; }
    }
}
