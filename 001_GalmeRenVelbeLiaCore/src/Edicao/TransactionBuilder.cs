/*
 * Builds WFS 2.0 Transaction XML documents and returns them as strings. MontarPorCamada writes one
 * wfs:Update per edited feature and one wfs:Delete per deleted one, each targeted by a ResourceId
 * filter on its GmlId. MontarInsercoes writes one wfs:Insert per NovaFeicao, using the layer
 * description's namespace, field list and geometry field name. GeometriaGml and PosList turn the
 * neutral Partes coordinates into GML 3.2. Recusa lets a caller check beforehand whether the
 * layer's geometry type accepts a trace kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.Core.Edicao;

/// <summary>
/// Monta o XML da transação WFS-T a partir das alterações da sessão.
///
/// No <c>Update</c> entram no <c>wfs:Property</c> todos os atributos da
/// feição, tirando os calculados.
/// </summary>
public static class TransactionBuilder
{
    /// <summary>
    /// Every element built below is qualified with one of these namespaces, and each root element
    /// maps its prefixes to them.
    /// </summary>
    static readonly XNamespace Wfs = "http://www.opengis.net/wfs/2.0";
    static readonly XNamespace Fes = "http://www.opengis.net/fes/2.0";
    static readonly XNamespace Gml = "http://www.opengis.net/gml/3.2";

    /// <summary>
    /// Monta UMA transação para a camada inteira — Updates e Deletes de
    /// todas as feições num só envelope.
    /// </summary>
    public static string MontarPorCamada(
        string typeName,
        IEnumerable<Feature> alterados,
        IEnumerable<Feature>? snapshot = null,
        IEnumerable<Feature>? excluidos = null,
        IDictionary<string, XElement>? geometriasGml = null)
    {
        // Declaring the wfs and fes prefixes on the root makes child elements serialize with those
        // prefixes instead of repeating xmlns declarations.
        var doc = new XElement(Wfs + "Transaction",
            new XAttribute("service", "WFS"), new XAttribute("version", "2.0.0"),
            new XAttribute(XNamespace.Xmlns + "wfs", Wfs),
            new XAttribute(XNamespace.Xmlns + "fes", Fes));

        // UM wfs:Update POR feição editada — todos os atributos, menos os
        // calculados; a geometria só entra quando veio em geometriasGml.
        foreach (var f in alterados ?? Enumerable.Empty<Feature>())
        {
            var update = new XElement(Wfs + "Update", new XAttribute("typeName", typeName));
            foreach (var attr in f.Atributos)
            {
                // Calculated fields are left to the server; ReconciliarAsync later copies the
                // server's values back into the snapshot.
                if (Feature.CamposCalculados.Contains(attr.Key))
                    continue;
                // DateTime values keep their Kind, so a UTC value gets a trailing Z. Other values
                // use the invariant culture, so 3.5 becomes "3.5" and not "3,5". A null value
                // gives an empty Value.
                update.Add(new XElement(Wfs + "Property",
                    new XElement(Wfs + "ValueReference", attr.Key),
                    new XElement(Wfs + "Value", attr.Value is DateTime d
                        ? System.Xml.XmlConvert.ToString(d, System.Xml.XmlDateTimeSerializationMode.RoundtripKind)
                        : Convert.ToString(attr.Value, CultureInfo.InvariantCulture) ?? string.Empty)));
            }
            // The geometry is sent only when the dictionary has an entry for this GmlId, and it
            // always goes under the property name "the_geom".
            if (geometriasGml != null && geometriasGml.TryGetValue(f.GmlId, out var geom))
                update.Add(new XElement(Wfs + "Property",
                    new XElement(Wfs + "ValueReference", "the_geom"),
                    new XElement(Wfs + "Value", geom)));
            // The filter comes after all Property elements, following the WFS 2.0 element order
            // for Update.
            update.Add(new XElement(Fes + "Filter",
                new XElement(Fes + "ResourceId", new XAttribute("rid", f.GmlId))));
            doc.Add(update);
        }

        // Um wfs:Delete por feição excluída.
        foreach (var f in excluidos ?? Enumerable.Empty<Feature>())
            doc.Add(new XElement(Wfs + "Delete",
                new XAttribute("typeName", typeName),
                new XElement(Fes + "Filter", new XElement(Fes + "ResourceId", new XAttribute("rid", f.GmlId)))));

        return doc.ToString(SaveOptions.None);
    }

    /// <summary>
    /// Monta a transação de INSERÇÃO das feições novas na camada do portal.
    /// Só entram os atributos não nulos que a camada conhece; a geometria vai
    /// no campo de geometria da camada.
    /// </summary>
    public static string MontarInsercoes(DescricaoCamada camada, int epsg, IEnumerable<NovaFeicao> novas)
    {
        // The feature and its fields use the layer's own namespace; when Prefixo is null, the
        // prefix "ws" is declared.
        XNamespace ns = camada.Namespace;
        var doc = new XElement(Wfs + "Transaction",
            new XAttribute("service", "WFS"), new XAttribute("version", "2.0.0"),
            new XAttribute(XNamespace.Xmlns + "wfs", Wfs),
            new XAttribute(XNamespace.Xmlns + "gml", Gml),
            new XAttribute(XNamespace.Xmlns + (camada.Prefixo ?? "ws"), ns));

        // Geometria composta quando o tipo da camada é Multi*, Geometry* ou
        // desconhecido.
        bool multi = string.IsNullOrEmpty(camada.TipoGeometria)
                     || camada.TipoGeometria.StartsWith("Multi")
                     || camada.TipoGeometria.StartsWith("Geometry");

        // n counts features from 1, so gml:id values are unique across the document: the first
        // feature's rings are gm1.p0 and gm1.p1, and the second feature's are gm2.p0 and so on.
        int n = 0;
        foreach (var f in novas)
        {
            var feicao = new XElement(ns + camada.Nome);
            foreach (var attr in f.Atributos)
            {
                // Null values and keys the layer does not list are dropped instead of being sent
                // as empty elements.
                if (attr.Value == null || !camada.Campos.Contains(attr.Key)) continue;
                feicao.Add(new XElement(ns + attr.Key,
                    Convert.ToString(attr.Value, CultureInfo.InvariantCulture)));
            }
            feicao.Add(new XElement(ns + camada.CampoGeometria,
                GeometriaGml(f, epsg, multi, ++n)));
            doc.Add(new XElement(Wfs + "Insert", feicao));
        }
        return doc.ToString(SaveOptions.None);
    }

    /// <summary>Motivo da recusa se o tipo da camada não aceita o traçado; null se aceitar.</summary>
    public static string? Recusa(DescricaoCamada camada, string tipo)
    {
        // An empty or null type, or one starting with Geometry, accepts any trace. For example,
        // "MultiPolygon" accepts "Polygon" because it contains that word, but it refuses "Line".
        var pedido = camada.TipoGeometria ?? "";
        if (pedido.Length == 0 || pedido.StartsWith("Geometry")) return null;
        // Any trace kind other than Polygon or Line is checked as a point.
        bool ok = tipo switch
        {
            "Polygon" => pedido.Contains("Polygon") || pedido.Contains("Surface"),
            "Line" => pedido.Contains("LineString") || pedido.Contains("Curve"),
            _ => pedido.Contains("Point"),
        };
        return ok ? null : $"a camada do portal só aceita {pedido}";
    }

    /// <summary>
    /// With multi false and exactly one part, the bare geometry is returned with srsName on it.
    /// Otherwise the parts are wrapped in a Multi* element that carries srsName, and its members
    /// carry none. Zero parts also give an empty Multi* wrapper.
    /// </summary>
    private static XElement GeometriaGml(NovaFeicao f, int epsg, bool multi, int n)
    {
        string id(string s) => $"gm{n}.{s}";
        var srs = "EPSG:" + epsg.ToString(CultureInfo.InvariantCulture);
        switch (f.Tipo)
        {
            case "Polygon":
            {
                var poligonos = f.Partes.Select((p, i) => new XElement(Gml + "Polygon",
                    new XAttribute(Gml + "id", id("p" + i)),
                    new XElement(Gml + "exterior", new XElement(Gml + "LinearRing", PosList(p, true))))).ToList();
                if (!multi && poligonos.Count == 1) { poligonos[0].Add(new XAttribute("srsName", srs)); return poligonos[0]; }
                return new XElement(Gml + "MultiSurface", new XAttribute(Gml + "id", id("m")),
                    new XAttribute("srsName", srs), poligonos.Select(p => new XElement(Gml + "surfaceMember", p)));
            }
            case "Line":
            {
                var linhas = f.Partes.Select((p, i) => new XElement(Gml + "LineString",
                    new XAttribute(Gml + "id", id("l" + i)), PosList(p, false))).ToList();
                if (!multi && linhas.Count == 1) { linhas[0].Add(new XAttribute("srsName", srs)); return linhas[0]; }
                return new XElement(Gml + "MultiCurve", new XAttribute(Gml + "id", id("m")),
                    new XAttribute("srsName", srs), linhas.Select(l => new XElement(Gml + "curveMember", l)));
            }
            default:
            {
                // For a point trace, every vertex of every part becomes its own point, numbered
                // across all parts.
                var pts = f.Partes.SelectMany(p => p).Select((p, i) => new XElement(Gml + "Point",
                    new XAttribute(Gml + "id", id("t" + i)),
                    new XElement(Gml + "pos", $"{p[0].ToString("R", CultureInfo.InvariantCulture)} {p[1].ToString("R", CultureInfo.InvariantCulture)}"))).ToList();
                if (!multi && pts.Count == 1) { pts[0].Add(new XAttribute("srsName", srs)); return pts[0]; }
                return new XElement(Gml + "MultiPoint", new XAttribute(Gml + "id", id("m")),
                    new XAttribute("srsName", srs), pts.Select(p => new XElement(Gml + "pointMember", p)));
            }
        }
    }

    internal static XElement PosList(List<double[]> pts, bool fechar)
    {
        // Copying the list keeps the caller's part unchanged when the closing vertex is appended.
        var lista = new List<double[]>(pts);
        // The ring is closed only when the first and last vertices differ exactly in X or Y. For
        // example, (0,0) (1,0) (1,1) becomes "0 0 1 0 1 1 0 0".
        if (fechar && lista.Count > 0 && (lista[0][0] != lista[lista.Count - 1][0] || lista[0][1] != lista[lista.Count - 1][1]))
            lista.Add(lista[0]);
        // Only the first two ordinates of each vertex are written, and the "R" format keeps each
        // double round-trippable.
        return new XElement(Gml + "posList",
            string.Join(" ", lista.Select(p => $"{p[0].ToString("R", CultureInfo.InvariantCulture)} {p[1].ToString("R", CultureInfo.InvariantCulture)}")));
    }

}
