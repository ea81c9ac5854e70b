/*
 * Reads and writes a vegetation library kept as a folder holding catalogo.json plus the files it
 * names. Carregar checks that the folder and file exist, parses the JSON, keeps only entries with
 * an id, and rejects an empty result; every failure yields null plus a message. EscreverCatalogo
 * writes the same shape back with versao 1. Relative file names in entries are resolved against
 * the folder. The last-used folder is kept in a text file under local application data, and errors
 * there are swallowed. BlocoDe derives a block name from a species id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    // Uma espécie da biblioteca, no formato do catalogo.json.
    public class EspecieVeg
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("nome_comum")] public string NomeComum { get; set; }
        [JsonProperty("nome_cientifico")] public string NomeCientifico { get; set; }
        [JsonProperty("categoria")] public string Categoria { get; set; }
        /// <summary>
        /// Not nullable, so a missing porte_m reads as 0.
        /// </summary>
        [JsonProperty("porte_m")] public double PorteM { get; set; }
        [JsonProperty("arquivo")] public string Arquivo { get; set; }
        [JsonProperty("thumbnail")] public string Thumbnail { get; set; }
        [JsonProperty("credito")] public string Credito { get; set; }
        /// <summary>
        /// Null values are left out when serialized and leave the property null when read.
        /// </summary>
        [JsonProperty("copa_m", NullValueHandling = NullValueHandling.Ignore)] public double? CopaM { get; set; }
        // Campos opcionais: origem/servidor da espécie e marcações do usuário.
        [JsonProperty("servidor", NullValueHandling = NullValueHandling.Ignore)] public string Servidor { get; set; }
        [JsonProperty("url_glb_cad", NullValueHandling = NullValueHandling.Ignore)] public string UrlGlbCad { get; set; }
        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)] public string Status { get; set; }
        [JsonProperty("origem", NullValueHandling = NullValueHandling.Ignore)] public string Origem { get; set; }
        [JsonProperty("categorias", NullValueHandling = NullValueHandling.Ignore)] public string[] Categorias { get; set; }
        /// <summary>
        /// Null means the field was absent, as distinct from false.
        /// </summary>
        [JsonProperty("favorita", NullValueHandling = NullValueHandling.Ignore)] public bool? Favorita { get; set; }
    }

    // Biblioteca = pasta com catalogo.json + *.dxf + thumbnails/.
    public class VegBiblioteca
    {
        // Caminho absoluto do DXF/thumbnail de uma espécie (null se não houver nome).
        public string CaminhoDxf(EspecieVeg e) => Combinar(e?.Arquivo);
        /// <summary>
        /// Same as CaminhoDxf, using the thumbnail name.
        /// </summary>
        public string CaminhoThumb(EspecieVeg e) => Combinar(e?.Thumbnail);

        public string Pasta { get; }
        /// <summary>
        /// Filled only by Carregar; callers may change it afterwards.
        /// </summary>
        public List<EspecieVeg> Especies { get; } = new List<EspecieVeg>();

        /// <summary>
        /// Instances come only from Carregar, which guarantees at least one species.
        /// </summary>
        private VegBiblioteca(string pasta) { Pasta = pasta; }

        // Lembra a última pasta usada (um arquivo texto simples no AppData).
        static string ArquivoConfig => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalmeRen", "VelbeLia", "veglib.txt");

        public static string PastaSalva()
        {
            // The text is trimmed. Null means the file is missing or unreadable; an empty string
            // means null was saved.
            try { return File.Exists(ArquivoConfig) ? File.ReadAllText(ArquivoConfig).Trim() : null; }
            catch { return null; }
        }

        public static void SalvarPasta(string pasta)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ArquivoConfig));
                // Null is saved as an empty string, which Carregar later rejects as an undefined
                // folder.
                File.WriteAllText(ArquivoConfig, pasta ?? "");
            }
            catch { }
        }

        // Carrega e valida o catálogo. Retorna null + erro se a pasta não é uma
        // biblioteca utilizável.
        public static VegBiblioteca Carregar(string pasta, out string erro)
        {
            erro = null;
            if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta))
            {
                erro = "A pasta da biblioteca não foi definida ou não existe.";
                return null;
            }
            string cat = Path.Combine(pasta, "catalogo.json");
            if (!File.Exists(cat))
            {
                erro = "Não encontrei o catalogo.json em:\n" + pasta;
                return null;
            }
            try
            {
                // A file containing only "null" deserializes to null, which ends up in the
                // empty-catalog error.
                var raiz = JsonConvert.DeserializeObject<CatalogoJson>(File.ReadAllText(cat));
                var lib = new VegBiblioteca(pasta);
                if (raiz != null && raiz.Especies != null)
                    foreach (var e in raiz.Especies)
                        if (e != null && !string.IsNullOrEmpty(e.Id)) lib.Especies.Add(e);
                if (lib.Especies.Count == 0) { erro = "O catálogo foi lido, mas está sem espécies."; return null; }
                return lib;
            }
            catch (Exception ex)
            {
                // Covers both read errors and JSON errors.
                erro = "Falha ao ler o catálogo: " + ex.Message;
                return null;
            }
        }

        // Salva um catálogo no formato canônico (cria a pasta se preciso).
        public static void EscreverCatalogo(string pasta, List<EspecieVeg> especies)
        {
            // Unlike the settings methods, I/O errors here reach the caller.
            Directory.CreateDirectory(pasta);
            var raiz = new CatalogoJson { Versao = 1, Especies = especies };
            File.WriteAllText(Path.Combine(pasta, "catalogo.json"),
                JsonConvert.SerializeObject(raiz, Formatting.Indented));
        }

        string Combinar(string relativo)
        {
            if (string.IsNullOrWhiteSpace(relativo)) return null;
            // Forward slashes become the platform separator. A rooted name is returned as is by
            // Path.Combine.
            return Path.Combine(Pasta, relativo.Replace('/', Path.DirectorySeparatorChar));
        }

        // Nome do bloco de uma espécie: cada espécie num bloco próprio, com o id
        // reduzido a letras, dígitos e '_'.
        public static string BlocoDe(EspecieVeg e)
        {
            string id = e != null ? e.Id : null;
            // A null species or an empty id always gives the same fallback name.
            if (string.IsNullOrEmpty(id)) return "GeoMun_Veg_x";
            var ch = id.ToCharArray();
            for (int i = 0; i < ch.Length; i++)
                if (!char.IsLetterOrDigit(ch[i])) ch[i] = '_';
            string limpo = new string(ch);
            return "GeoMun_Veg_" + limpo;
        }

        /// <summary>
        /// Root object of catalogo.json: a version number and the species list.
        /// </summary>
        class CatalogoJson
        {
            [JsonProperty("versao")] public int Versao { get; set; }
            [JsonProperty("especies")] public List<EspecieVeg> Especies { get; set; }
        }
    }
}
