using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalmeRen.VelbeLia.Core.Crs;

/// <summary>
/// Últimos SRCs usados pelo topógrafo, lembrados entre sessões.
/// Arquivo de texto simples: um código por linha, mais recente primeiro.
/// </summary>
public static class CrsRecentes
{
    private static readonly string Arquivo = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "GalmeRen", "VelbeLia", "crs-recentes.txt");

    public static List<Crs> Ler()
    {
        var saida = new List<Crs>();
        // With no file the list is empty, with no error.
        if (!File.Exists(Arquivo)) return saida;
        foreach (var linha in File.ReadAllLines(Arquivo))
            if (int.TryParse(linha.Trim(), out var cod) && CrsCatalog.Buscar(cod) is { } crs)
                saida.Add(crs);
        return saida;
    }

    /// <summary>Sobe o código para o topo da lista; guarda no máximo <paramref name="maximo"/>.</summary>
    public static void Registrar(int codigo, int maximo = 8)
    {
        var codigos = new List<int> { codigo };
        // The code is moved to the top without duplicates; codes no longer in the catalog are lost
        // on rewrite.
        codigos.AddRange(Ler().Select(c => c.Codigo).Where(c => c != codigo));
        // The folder is created on first write; this does nothing if it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
        File.WriteAllLines(Arquivo, codigos.Take(maximo).Select(c => c.ToString()));
    }
}
