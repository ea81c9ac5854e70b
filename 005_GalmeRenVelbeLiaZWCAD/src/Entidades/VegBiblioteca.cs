/*
 * Manages this machine's vegetation library, a folder holding catalogo.json with DXF and thumbnail
 * files at paths relative to it. The chosen folder is kept in a text file under local application
 * data through PastaSalva and SalvarPasta, which both swallow file errors. Carregar checks the
 * folder and file, reads the versioned wrapper and returns either a library or null with a
 * readable message, while EscreverCatalogo writes the wrapper back. An instance turns each
 * species' relative paths into full paths, and BlocoDe derives a block name from the species id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>Uma espécie/árvore do catálogo. É o contrato do catalogo.json.</summary>
    public class EspecieVeg
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("nome_comum")] public string NomeComum { get; set; }
        [JsonProperty("nome_cientifico")] public string NomeCientifico { get; set; }
        [JsonProperty("categoria")] public string Categoria { get; set; }
        /// <summary>
        /// Required fields absent from the JSON are left at their defaults, so a missing porte_m
        /// reads as 0 and missing text as null.
        /// </summary>
        [JsonProperty("porte_m")] public double PorteM { get; set; }
        [JsonProperty("arquivo")] public string Arquivo { get; set; }
        [JsonProperty("thumbnail")] public string Thumbnail { get; set; }
        [JsonProperty("credito")] public string Credito { get; set; }

        // OPCIONAIS — ausente = null.
        [JsonProperty("copa_m", NullValueHandling = NullValueHandling.Ignore)] public double? CopaM { get; set; }
        /// <summary>
        /// With NullValueHandling.Ignore these keys are left out of the written catalog whenever
        /// they are null.
        /// </summary>
        [JsonProperty("servidor", NullValueHandling = NullValueHandling.Ignore)] public string Servidor { get; set; }
        [JsonProperty("url_glb_cad", NullValueHandling = NullValueHandling.Ignore)] public string UrlGlbCad { get; set; }
        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)] public string Status { get; set; }
        [JsonProperty("origem", NullValueHandling = NullValueHandling.Ignore)] public string Origem { get; set; }
        [JsonProperty("categorias", NullValueHandling = NullValueHandling.Ignore)] public string[] Categorias { get; set; }
        [JsonProperty("favorita", NullValueHandling = NullValueHandling.Ignore)] public bool? Favorita { get; set; }
    }

    /// <summary>A biblioteca DESTA máquina: uma pasta com catalogo.json + DXF + thumbs.
    /// A pasta escolhida fica lembrada
    /// em %LOCALAPPDATA%\GalmeRen\VelbeLia\veglib.txt.</summary>
    public class VegBiblioteca
    {
        public string Pasta { get; }
        /// <summary>
        /// Filled only by Carregar, and it holds just the entries that passed its id check.
        /// </summary>
        public List<EspecieVeg> Especies { get; } = new List<EspecieVeg>();

        private VegBiblioteca(string pasta) { Pasta = pasta; }

        private static string ArquivoConfig => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalmeRen", "VelbeLia", "veglib.txt");

        /// Última pasta escolhida (ou null).
        public static string PastaSalva()
        {
            try
            {
                // The stored text is trimmed, so a trailing newline doesn't break the path; an
                // empty file yields an empty string, and any read error yields null.
                if (File.Exists(ArquivoConfig))
                    return File.ReadAllText(ArquivoConfig).Trim();
            }
            catch (Exception) { }
            return null;
        }

        public static void SalvarPasta(string pasta)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ArquivoConfig));
                // A null folder is written as an empty string, which Carregar later rejects as
                // blank; write errors are ignored without notice.
                File.WriteAllText(ArquivoConfig, pasta ?? "");
            }
            catch (Exception) { }
        }

        /// Lê o catalogo.json da pasta. Não-fatal: devolve null + motivo visível.
        public static VegBiblioteca Carregar(string pasta, out string erro)
        {
            erro = null;
            if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta))
            { erro = "A pasta da biblioteca não foi definida ou não existe."; return null; }
            string json = Path.Combine(pasta, "catalogo.json");
            if (!File.Exists(json))
            { erro = "Não encontrei o catalogo.json em:\n" + pasta; return null; }
            try
            {
                // Null entries and entries with an empty id are skipped without a message, while
                // repeated ids are all kept.
                var bruto = JsonConvert.DeserializeObject<CatalogoJson>(File.ReadAllText(json));
                var b = new VegBiblioteca(pasta);
                if (bruto != null && bruto.Especies != null)
                    foreach (var e in bruto.Especies)
                        if (e != null && !string.IsNullOrEmpty(e.Id))
                            b.Especies.Add(e);
                // A catalog that parses but has no usable species is treated as a failure.
                if (b.Especies.Count == 0)
                { erro = "O catálogo foi lido, mas está sem espécies."; return null; }
                return b;
            }
            catch (Exception x)
            { erro = "Falha ao ler o catálogo: " + x.Message; return null; }
        }

        /// Escreve o catalogo.json (versao 1) na pasta.
        public static void EscreverCatalogo(string pasta, List<EspecieVeg> especies)
        {
            // Creates the folder if needed and overwrites any existing catalog with versao 1;
            // unlike the loaders, errors here reach the caller.
            Directory.CreateDirectory(pasta);
            var cat = new CatalogoJson { Versao = 1, Especies = especies };
            File.WriteAllText(Path.Combine(pasta, "catalogo.json"),
                JsonConvert.SerializeObject(cat, Formatting.Indented));
        }

        /// <summary>
        /// A null species or a blank field gives a null path.
        /// </summary>
        public string CaminhoDxf(EspecieVeg e) => Combinar(e?.Arquivo);
        public string CaminhoThumb(EspecieVeg e) => Combinar(e?.Thumbnail);
        private string Combinar(string relativo)
        {
            if (string.IsNullOrWhiteSpace(relativo)) return null;
            // Forward slashes become the platform separator, so "dxf/ipe.dxf" turns into
            // dxf\ipe.dxf on Windows; a rooted path is returned as it is by Path.Combine, ignoring
            // Pasta.
            return Path.Combine(Pasta, relativo.Replace('/', Path.DirectorySeparatorChar));
        }

        /// Nome do bloco no CAD: prefixo GeoMun_Veg_ + id sanitizado
        /// (não alfanuméricos viram '_'). Estável por espécie.
        public static string BlocoDe(EspecieVeg e)
        {
            // For id "ipe-roxo 2" the result is GeoMun_Veg_ipe_roxo_2, and an empty id gives
            // GeoMun_Veg_x. Unicode letters such as accented ones are kept, and ids differing only
            // in punctuation, like "a-b" and "a.b", give the same name.
            string id = e?.Id;
            if (string.IsNullOrEmpty(id)) return "GeoMun_Veg_x";
            var ch = id.ToCharArray();
            for (int i = 0; i < ch.Length; i++)
                if (!char.IsLetterOrDigit(ch[i])) ch[i] = '_';
            return "GeoMun_Veg_" + new string(ch);
        }

        /// <summary>
        /// Wrapper for the file's top level, an object with versao and especies; Carregar doesn't
        /// check versao.
        /// </summary>
        private class CatalogoJson
        {
            [JsonProperty("versao")] public int Versao { get; set; }
            [JsonProperty("especies")] public List<EspecieVeg> Especies { get; set; }
        }
    }
}
