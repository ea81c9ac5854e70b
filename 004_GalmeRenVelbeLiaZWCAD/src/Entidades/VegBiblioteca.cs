/*
 * Reads and writes a vegetation species catalog kept as catalogo.json inside a library folder, and
 * remembers the last folder in a text file under local application data. Carregar checks the
 * folder and file, deserializes them into the private CatalogoJson wrapper, and keeps only species
 * that have an Id. On any failure, or when no species remain, it returns null with a message. A
 * loaded instance resolves each species' relative DXF and thumbnail paths against its folder, and
 * BlocoDe derives a block name from the Id. EscreverCatalogo writes the same wrapper shape back,
 * with version 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

// Uma espécie do catálogo — mesmos campos do catalogo.json.
public class EspecieVeg
{
    [JsonProperty("id")]            public string Id { get; set; }
    [JsonProperty("nome_comum")]    public string NomeComum { get; set; }
    [JsonProperty("nome_cientifico")] public string NomeCientifico { get; set; }
    [JsonProperty("categoria")]     public string Categoria { get; set; }
    [JsonProperty("porte_m")]       public double PorteM { get; set; }
    [JsonProperty("arquivo")]       public string Arquivo { get; set; }      // relativo à pasta
    [JsonProperty("thumbnail")]     public string Thumbnail { get; set; }    // relativo à pasta
    [JsonProperty("credito")]       public string Credito { get; set; }
    /// <summary>
    /// The optional fields below are left out of the written JSON when they are null, so species
    /// without them serialize compactly.
    /// </summary>
    [JsonProperty("copa_m", NullValueHandling = NullValueHandling.Ignore)] public double? CopaM { get; set; }
    [JsonProperty("servidor", NullValueHandling = NullValueHandling.Ignore)] public string Servidor { get; set; }
    [JsonProperty("url_glb_cad", NullValueHandling = NullValueHandling.Ignore)] public string UrlGlbCad { get; set; }
    [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)] public string Status { get; set; }
    [JsonProperty("origem", NullValueHandling = NullValueHandling.Ignore)] public string Origem { get; set; }
    [JsonProperty("categorias", NullValueHandling = NullValueHandling.Ignore)] public string[] Categorias { get; set; }
    [JsonProperty("favorita", NullValueHandling = NullValueHandling.Ignore)] public bool? Favorita { get; set; }
}

// Biblioteca aberta no disco.
public class VegBiblioteca
{
    public string Pasta { get; }
    public List<EspecieVeg> Especies { get; } = new();

    /// <summary>
    /// The constructor is private, so instances only come from Carregar, already filled and
    /// validated.
    /// </summary>
    private VegBiblioteca(string pasta) => Pasta = pasta;

    // Lembra a última pasta usada, em %LOCALAPPDATA%.
    private static string ArquivoConfig => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalmeRen", "VelbeLia", "veglib.txt");

    /// <summary>
    /// Trim drops a trailing newline left by a manual edit. Both a missing file and a read error
    /// give null.
    /// </summary>
    public static string PastaSalva()
    {
        try { return File.Exists(ArquivoConfig) ? File.ReadAllText(ArquivoConfig).Trim() : null; }
        catch { return null; }
    }

    /// <summary>
    /// A null folder is saved as an empty string, which PastaSalva returns as "" rather than null;
    /// Carregar treats both as undefined. Write errors are swallowed.
    /// </summary>
    public static void SalvarPasta(string pasta)
    {
        try
        {
            // WriteAllText does not create the GalmeRen\VelbeLia folders, so they are created
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(ArquivoConfig));
            File.WriteAllText(ArquivoConfig, pasta ?? "");
        }
        catch { }
    }

    // Lê o catalogo.json da pasta. Devolve null e preenche erro se algo faltar.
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
            // Empty or "null" content deserializes to null; raiz?. then falls through to the
            // empty-catalog error instead of throwing.
            var raiz = JsonConvert.DeserializeObject<CatalogoJson>(File.ReadAllText(json));
            var lib = new VegBiblioteca(pasta);
            // Null entries and entries without an Id are dropped. Duplicate Ids are not filtered.
            if (raiz?.Especies != null)
                foreach (var e in raiz.Especies)
                    if (e != null && !string.IsNullOrEmpty(e.Id)) lib.Especies.Add(e);
            if (lib.Especies.Count == 0)
            { erro = "O catálogo foi lido, mas está sem espécies."; return null; }
            return lib;
        }
        catch (Exception ex)
        { erro = "Falha ao ler o catálogo: " + ex.Message; return null; }
    }

    // Escreve o catalogo.json no padrão da biblioteca.
    public static void EscreverCatalogo(string pasta, List<EspecieVeg> especies)
    {
        // This method overwrites any existing catalogo.json and lets IO exceptions propagate,
        // unlike the reading methods.
        Directory.CreateDirectory(pasta);
        var raiz = new CatalogoJson { Versao = 1, Especies = especies };
        File.WriteAllText(Path.Combine(pasta, "catalogo.json"),
                          JsonConvert.SerializeObject(raiz, Formatting.Indented));
    }

    // Caminho absoluto do DXF de uma espécie; null se o registro estiver vazio.
    public string CaminhoDxf(EspecieVeg e) => Combinar(e?.Arquivo);
    /// <summary>
    /// Same resolution as CaminhoDxf, applied to the Thumbnail field.
    /// </summary>
    public string CaminhoThumb(EspecieVeg e) => Combinar(e?.Thumbnail);

    private string Combinar(string relativo)
    {
        // A null species or a blank field gives null. Example: "img/ipe.png" becomes
        // Pasta\img\ipe.png on Windows.
        if (string.IsNullOrWhiteSpace(relativo)) return null;
        // aceita separador "/" e converte para o do Windows
        return Path.Combine(Pasta, relativo.Replace('/', Path.DirectorySeparatorChar));
    }

    // Nome estável para o bloco que guarda a árvore: o que não for letra ou dígito vira "_".
    public static string BlocoDe(EspecieVeg e)
    {
        // Example: Id "ipe-amarelo 2" gives "GeoMun_Veg_ipe_amarelo_2". Accented letters count as
        // letters and stay. Ids such as "a-b" and "a_b" map to the same name.
        string id = e?.Id;
        if (string.IsNullOrEmpty(id)) return "GeoMun_Veg_x";
        char[] chars = id.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (!char.IsLetterOrDigit(chars[i])) chars[i] = '_';
        return "GeoMun_Veg_" + new string(chars);
    }

    // catalogo.json é { "versao": 1, "especies": [ ... ] }
    private class CatalogoJson
    {
        /// <summary>
        /// Carregar reads Versao but never checks it.
        /// </summary>
        [JsonProperty("versao")]   public int Versao { get; set; }
        [JsonProperty("especies")] public List<EspecieVeg> Especies { get; set; }
    }
}
