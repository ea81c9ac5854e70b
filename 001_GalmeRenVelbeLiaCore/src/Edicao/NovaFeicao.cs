using System.Collections.Generic;

namespace GalmeRen.VelbeLia.Core.Edicao;

/// <summary>
/// Uma feição a inserir na camada do portal.
///
/// A geometria viaja em <see cref="Partes"/>, numa forma neutra: no polígono
/// cada parte é um anel; na linha cada parte é um traçado; no marco cada
/// vértice vira um ponto.
/// </summary>
public class NovaFeicao
{
    /// <summary>Polygon | Line | Point — tipo do traçado, dado pelo chamador.</summary>
    public string Tipo { get; set; } = null!;

    public long Handle { get; set; }

    /// <summary>
    /// Each vertex uses [0] and [1] as the first and second coordinates; any further values are
    /// ignored.
    /// </summary>
    public List<List<double[]>> Partes { get; } = new();

    /// <summary>Nome da propriedade do portal → valor.</summary>
    public Dictionary<string, object?> Atributos { get; } = new();
}
