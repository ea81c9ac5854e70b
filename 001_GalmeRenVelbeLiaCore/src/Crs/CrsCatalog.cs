using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;

namespace GalmeRen.VelbeLia.Core.Crs;

/// <summary>Um sistema de referência espacial do catálogo EPSG.</summary>
public class Crs
{
    public int Codigo { get; set; }
    public string Nome { get; set; } = "";
    public string Tipo { get; set; } = "";          // Projetado | Geográfico 2D
    public string Area { get; set; } = "";          // âmbito de uso (onde aplica)
    public bool EhProjetado => Tipo == "Projetado";
    /// <summary>
    /// For example, Codigo 4326 gives "EPSG:4326".
    /// </summary>
    public string Epsg => "EPSG:" + Codigo;
    public override string ToString() => $"{Codigo} — {Nome}";
}

/// <summary>
/// Catálogo EPSG embutido — o Gerenciador de Sistemas de Referência (CRS).
/// Lido do recurso embutido <c>epsg.csv.gz</c>: uma linha por sistema com
/// código, nome, tipo e âmbito separados por '|'.
/// </summary>
public static class CrsCatalog
{
    private static List<Crs>? _todos;
    private static readonly object _trava = new();
    public const int CodigoPadrao = 31982; // SIRGAS 2000 / UTM zona 22S

    /// <summary>Catálogo completo, carregado uma vez do recurso embutido.</summary>
    public static IReadOnlyList<Crs> Todos
    {
        get
        {
            // Double-checked lazy load; ??= inside the lock makes Carregar run once even when
            // threads race.
            if (_todos == null)
                lock (_trava) _todos ??= Carregar();
            return _todos!;
        }
    }

    /// <summary>Acha pelo código EPSG; null se não estiver no catálogo.</summary>
    public static Crs? Buscar(int codigo) => Todos.FirstOrDefault(c => c.Codigo == codigo);

    /// <summary>
    /// Filtra por texto (código, nome ou âmbito; acentos ignorados, todos os
    /// termos precisam aparecer) e por tipo ("Projetado" | "Geográfico 2D").
    /// Quem digita o código vê o sistema primeiro.
    /// </summary>
    public static IEnumerable<Crs> Filtrar(string? texto, string? tipo = null, int limite = 4000)
    {
        IEnumerable<Crs> q = Todos;
        if (!string.IsNullOrWhiteSpace(tipo) && tipo != "Todos")
            q = q.Where(c => c.Tipo == tipo);
        if (!string.IsNullOrWhiteSpace(texto))
        {
            // Terms are split on spaces and normalized the same way as the target text, so the
            // match ignores accents and case.
            var termos = texto!.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                              .Select(Normalizar).ToArray();
            q = q.Where(c =>
            {
                // O código entra com o prefixo: tanto "31982" quanto "EPSG:31982" casam.
                var alvo = Normalizar($"{c.Epsg} {c.Nome} {c.Area}");
                return termos.All(t => alvo.IndexOf(t, StringComparison.Ordinal) >= 0);
            });
            // When the whole text is a code such as "EPSG:31982", the exact match sorts first and
            // the rest follow by code.
            if (int.TryParse(texto.Trim().Replace("EPSG:", "").Replace("epsg:", ""), out var cod))
                q = q.OrderByDescending(c => c.Codigo == cod).ThenBy(c => c.Codigo);
        }
        // The limit applies after sorting, so the exact code match is never cut off.
        return q.Take(limite);
    }

    private static string Normalizar(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // FormD splits letters from their accents, and the marks are then dropped: "São" becomes
        // "SAO".
        var semAcento = s!.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(semAcento.Length);
        foreach (var ch in semAcento)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToUpperInvariant(ch));
        return sb.ToString();
    }

    private static List<Crs> Carregar()
    {
        var lista = new List<Crs>(6500);
        var asm = Assembly.GetExecutingAssembly();
        var recurso = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("epsg.csv.gz", StringComparison.OrdinalIgnoreCase));
        // Without the resource the catalog is empty, and this empty result is cached for the whole
        // process.
        if (recurso == null) return lista;
        using var raw = asm.GetManifestResourceStream(recurso)!;
        using var gz = new GZipStream(raw, CompressionMode.Decompress);
        using var sr = new StreamReader(gz, Encoding.UTF8);
        string? linha;
        while ((linha = sr.ReadLine()) != null)
        {
            var partes = linha.Split('|');
            // Lines with fewer than three fields or a non-numeric code are skipped.
            if (partes.Length < 3 || !int.TryParse(partes[0], out var cod)) continue;
            lista.Add(new Crs { Codigo = cod, Nome = partes[1], Tipo = partes[2],
                                Area = partes.Length > 3 ? partes[3] : "" });
        }
        return lista;
    }
}
