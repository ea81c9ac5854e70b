/*
 * Converts GeoJSON features into entities in model space, within one document lock and one
 * transaction, and returns how many entities were created. For each feature it picks a layer from
 * the type name, theme and class, creating that layer and, for a styled rule, a dash linetype on
 * first use. The geometry is converted through the georeferencing transform into points and 2D
 * polylines. Each entity gets colour, linetype, lineweight and XData, and the feature records its
 * handle. The entity extents are averaged into a label point, and a centred text may be added on a
 * "_ROTULOS" layer and registered with RotulosDinamicos. TemaDaCamada reuses CamadaDaFeicao's
 * naming rule to recover theme and class from a layer name.
 */
using Bricscad.ApplicationServices;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Models;
using TD = Teigha.DatabaseServices;
using TG = Teigha.Geometry;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Traduz feições GeoJSON em entidades do CAD georreferenciadas
/// (via GeorefTransform → coordenadas locais). Com estilo: aplica a regra que bate
/// com os atributos de cada feição — cor, tracejado e espessura da linha e rótulo
/// no centróide. Sem estilo: camada por classe, cor da camada.
/// </summary>
public static class GeoJsonFactory
{
    /// <returns>Quantidade de entidades criadas.</returns>
    public static int CriarVetores(IEnumerable<Feature> features, GeorefTransform georef,
                                   EstiloCamada? estilo = null)
    {
        // Works on the active document, so the entities go to the model space of the drawing the
        // user has open.
        Document doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        TD.Database db = doc.Database;
        int total = 0;
        // Set only after Commit, so the exception filter catches only errors raised while
        // disposing the transaction or the lock. Any earlier exception reaches the caller, and the
        // uncommitted transaction is disposed.
        bool commitado = false;
        // Uma exceção depois do Commit (ao liberar a transação ou a trava) é registrada e ignorada.
        try
        {
            using DocumentLock dl = doc.LockDocument();
            using TD.Transaction tr = db.TransactionManager.StartTransaction();
            var mspace = (TD.BlockTableRecord)tr.GetObject(
                TD.SymbolUtilityServices.GetBlockModelSpaceId(db), TD.OpenMode.ForWrite);
            string? camadaRotulos = null;   // sem estilo: uma camada única de rótulos
            // Styled mode applies only when the style has rules with filters. Otherwise one style
            // colour (stroke, else fill) is passed for every new layer.
            bool comEstilo = estilo?.TemRegrasComFiltro == true;
            // Layers ensured in this call, each with the colour it was created with, compared
            // ignoring case. The first feature to reach a layer fixes that colour.
            var camadasNoDoc = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
            foreach (Feature f in features)
            {
                // Features without geometry are skipped entirely and get no entities and no label.
                if (string.IsNullOrEmpty(f.GeometriaGeoJson)) continue;
                var geom = JObject.Parse(f.GeometriaGeoJson);

                string camada = CamadaDaFeicao(f);
                SimboloSld? sld = comEstilo ? estilo!.SimboloPara(f.Atributos, TipoSld(geom)) : null;
                // In styled mode, a feature that matches no symbol gets a null colour, and its
                // layer is created with whatever colour that null gives in GarantirCamada.
                int? cor = comEstilo ? sld?.CorCad : (estilo?.CorTraco ?? estilo?.CorPreenchimento);
                if (!camadasNoDoc.TryGetValue(camada, out int? corCamada))
                {
                    EntityFactory.GarantirCamada(tr, db, camada, cor);
                    camadasNoDoc[camada] = corCamada = cor;
                }
                // Tracejado da regra: o tipo de linha precisa existir na tabela do desenho.
                string? tipoLinha = sld?.Tracejado is { } tr0 ? GarantirTipoLinha(tr, db, tr0) : null;

                // Open polylines are collected so that a label set to follow the line can be
                // placed along them.
                var linhasCerca = new List<TD.Polyline>();
                // Rótulo único por feição: o centróide médio das entidades.
                double sx = 0, sy = 0; int nv = 0;
                // Bounding box of all the feature's entities, used later for the label's reference
                // width.
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (TD.Entity ent in CriarEntidades(geom, georef))
                {
                    ent.Layer = camada;
                    // Example: the first feature creates the layer in red. A later feature whose
                    // rule is blue gets an explicit blue colour, while one whose rule is red keeps
                    // the layer colour.
                    if (comEstilo && cor.HasValue && cor != corCamada)
                        ent.Color = EntityFactory.CorDe(cor.Value); // a cor da REGRA vence a da camada
                    if (tipoLinha != null) { ent.Linetype = tipoLinha; ent.LinetypeScale = 1.0; }
                    if (sld != null && sld.LarguraTraco > 0)
                        ent.LineWeight = Espessura(sld.LarguraTraco);
                    if (ent is TD.Polyline plinha && !plinha.Closed)
                        linhasCerca.Add(plinha);
                    mspace.AppendEntity(ent);
                    tr.AddNewlyCreatedDBObject(ent, true);
                    XDataHelper.AplicarXData(tr, ent, f);
                    // When one geometry yields several entities, each gets the feature's XData,
                    // but EntityHandle ends up holding the handle of the last one.
                    f.EntityHandle = ent.Handle.Value;
                    total++;
                    // Extents are read after the entity is added to the database.
                    TD.Extents3d ext = ent.GeometricExtents;
                    sx += (ext.MinPoint.X + ext.MaxPoint.X) / 2.0;
                    sy += (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0;
                    nv++;
                    if (ext.MinPoint.X < minX) minX = ext.MinPoint.X;
                    if (ext.MinPoint.Y < minY) minY = ext.MinPoint.Y;
                    if (ext.MaxPoint.X > maxX) maxX = ext.MaxPoint.X;
                    if (ext.MaxPoint.Y > maxY) maxY = ext.MaxPoint.Y;
                }
                // The label point is the mean of the entities' extent centres. For example, rings
                // centred at (0,0) and (10,0) give (5,0), which can fall outside both rings.
                if (nv > 0) { f.RotuloX = sx / nv; f.RotuloY = sy / nv; }

                string? texto = null;
                RotuloSld? rotuloSld = null;
                // A feature with no entities never gets a label. Styled mode takes the text from
                // the matching label rule; otherwise the raw value of CampoRotulo is used.
                if (comEstilo && nv > 0)
                {
                    rotuloSld = estilo!.RotuloPara(f.Atributos);
                    texto = rotuloSld?.Texto(f.Atributos);
                }
                else if (estilo != null && !string.IsNullOrEmpty(estilo.CampoRotulo)
                         && nv > 0
                         && f.Atributos.TryGetValue(estilo.CampoRotulo!, out object? valorRot) && valorRot != null)
                    texto = valorRot.ToString();  // o valor literal do campo de rótulo
                if (!string.IsNullOrEmpty(texto))
                {
                    string camadaTexto;
                    if (comEstilo)
                    {
                        // In styled mode, each feature layer gets its own label layer, coloured by
                        // the first label rule that reaches it.
                        camadaTexto = camada + "_ROTULOS";   // rótulo POR camada
                        if (!camadasNoDoc.ContainsKey(camadaTexto))
                        {
                            EntityFactory.GarantirCamada(tr, db, camadaTexto, rotuloSld?.Cor);
                            camadasNoDoc[camadaTexto] = rotuloSld?.Cor;
                        }
                    }
                    else
                    {
                        // Without a style, all labels go to one layer named after the first
                        // labelled feature's layer, using the style's label colour.
                        if (camadaRotulos == null)
                        {
                            camadaRotulos = camada + "_ROTULOS"; // camada única de rótulos
                            EntityFactory.GarantirCamada(tr, db, camadaRotulos, estilo!.CorRotulo);
                        }
                        camadaTexto = camadaRotulos;
                    }
                    double rx = f.RotuloX, ry = f.RotuloY;
                    double rotacao = 0;
                    // A rotation given by the rule from the attributes wins over following the
                    // line, and degrees become radians (90 becomes π/2).
                    if (rotuloSld?.RotacaoCadGraus(f.Atributos) is { } graus) rotacao = graus * Math.PI / 180.0;
                    else if (rotuloSld != null && rotuloSld.AoLongoDaLinha && linhasCerca.Count > 0)
                        (rx, ry, rotacao) = AoLongo(linhasCerca);
                    TD.DBText t = new()
                    {
                        Position = new TG.Point3d(rx, ry, 0.0),
                        TextString = texto!,
                        Rotation = rotacao,
                        Height = RotulosDinamicos.AlturaAtual(),
                        Layer = camadaTexto,
                        HorizontalMode = TD.TextHorizontalMode.TextCenter,
                        VerticalMode = TD.TextVerticalMode.TextVerticalMid
                    };
                    // With centred horizontal and middle vertical alignment, the text is placed by
                    // AlignmentPoint, so it must match Position.
                    t.AlignmentPoint = t.Position; // centro do ponto de ancoragem
                    mspace.AppendEntity(t);
                    tr.AddNewlyCreatedDBObject(t, true);
                    // As with entities, the rule colour is set on the text only when it differs
                    // from the colour its label layer was created with.
                    if (comEstilo && rotuloSld != null && rotuloSld.Cor.HasValue
                        && camadasNoDoc.TryGetValue(camadaTexto, out int? corTexto)
                        && corTexto != rotuloSld.Cor)
                        t.Color = EntityFactory.CorDe(rotuloSld.Cor.Value);
                    // Largura de referência do rótulo: a diagonal da extensão da feição.
                    double rotuloLargura = maxX >= minX
                        ? Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY))
                        : 0;
                    // The reference width is the diagonal of the feature's bounding box; a 30 by
                    // 40 box gives 50.
                    RotulosDinamicos.Registrar(t.ObjectId, rx, ry, texto!.Length, rotuloLargura);
                }
            }
            tr.Commit();
            commitado = true;
        }
        catch (System.Exception ex) when (commitado)
        {
            Diag.M($"CriarVetores: falha DEPOIS do Commit (ignorada, {total} entidades gravadas): {ex.Message}");
        }
        return total;
    }

    /// <summary>Camada = o typeName GML do WFS normalizado (prefixo removido).</summary>
    public static string CamadaPara(string typeName) => "GEOM_VET_" + NomeCurto(typeName);

    /// <summary>
    /// A camada CAD da feição: <c>GEOM_VET_</c> + base; com tema, + <c>_TEMA</c>, e + <c>_CLASSE</c>
    /// quando a classe difere do tema. Sem tema: a camada da classe.
    /// </summary>
    public static string CamadaDaFeicao(Feature f)
    {
        // Example: typeName "ns:lotes" with theme "Uso Solo" and class "Verde" gives
        // "GEOM_VET_LOTES_USO_SOLO_VERDE". With class "uso solo", which matches the theme ignoring
        // case, it gives "GEOM_VET_LOTES_USO_SOLO".
        string basecamada = CamadaPara(f.Camada);
        string? tema = Texto(f.Atributos, "tema");
        if (string.IsNullOrEmpty(tema)) return basecamada;
        string? classe = Texto(f.Atributos, "classe");
        string nome = basecamada + "_" + NomeCurto(tema!);              // por TEMA
        if (!string.IsNullOrEmpty(classe) && !string.Equals(classe, tema, StringComparison.OrdinalIgnoreCase)) nome = nome + "_" + NomeCurto(classe!); // por CLASSE
        return nome;
    }

    /// <summary>
    /// Recupera o TEMA/CLASSE de uma camada do desenho comparando-a com as camadas
    /// geradas para cada par (NomeCurto não é reversível).
    /// </summary>
    public static (string? Tema, string? Classe) TemaDaCamada(string? typeName, string camadaCad,
        System.Collections.Generic.IEnumerable<(string Tema, string? Classe)> pares)
    {
        // Returns the first pair whose generated name matches, ignoring case. Pairs such as "a b"
        // and "a_b" produce the same name, so the earlier pair wins.
        foreach (var (tema, classe) in pares)
        {
            var f = new Feature
            {
                Camada = typeName,
                Atributos = new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["tema"] = tema,
                    ["classe"] = classe
                }
            };
            if (string.Equals(CamadaDaFeicao(f), camadaCad, StringComparison.OrdinalIgnoreCase))
                return (tema, classe);
        }
        return (null, null);
    }

    /// <summary>
    /// Values are converted with the invariant culture and trimmed. A whitespace-only theme becomes
    /// empty and counts as no theme.
    /// </summary>
    private static string? Texto(System.Collections.Generic.Dictionary<string, object?> a, string campo)
        => a != null && a.TryGetValue(campo, out object? v) && v != null
            ? System.Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() : null;

    /// <summary>Ponto/Linha/Polígono do GeoJSON (desce na GeometryCollection/Multi).</summary>
    private static string TipoSld(JObject geom)
    {
        // Multi types are classified by suffix. A collection takes the type of its first member,
        // and an empty collection counts as Point.
        string t = (string?)geom["type"] ?? "";
        if (t == "GeometryCollection")
        {
            var g = geom["geometries"] as JArray;
            if (g?.FirstOrDefault() is JObject primeira) return TipoSld(primeira);
            return "Point";
        }
        return t.EndsWith("Polygon") ? "Polygon" : t.EndsWith("LineString") ? "Line" : "Point";
    }

    /// <summary>Garante o tipo de linha GM_TRAC_* com os traços/espaços da regra.</summary>
    private static string? GarantirTipoLinha(TD.Transaction tr, TD.Database db, double[] tracos)
    {
        // An odd count is doubled so the dashes and gaps alternate: [4,2,1] becomes [4,2,1,4,2,1].
        // The name encodes each value rounded to one decimal with '.' replaced by 'p', so [2.5,1]
        // gives "GM_TRAC_2p5_1", and an existing type with that name is reused.
        double[] seg = tracos.Length % 2 == 0 ? tracos : tracos.Concat(tracos).ToArray();
        string nome = "GM_TRAC_" + string.Join("_", seg.Select(t => t.ToString("0.#",
            CultureInfo.InvariantCulture).Replace('.', 'p')));
        // On any failure it logs and returns null, and the entity keeps its default linetype.
        try
        {
            var ltt = (TD.LinetypeTable)tr.GetObject(db.LinetypeTableId, TD.OpenMode.ForRead);
            if (ltt.Has(nome)) return nome;
            ltt.UpgradeOpen();
            // Lengths are scaled by 0.3, with even positions as dashes (positive) and odd
            // positions as gaps (negative). For example, [4,2] gives 1.2 and -0.6 with a pattern
            // length of 1.8.
            const double escala = 0.3;
            var rec = new TD.LinetypeTableRecord { Name = nome, AsciiDescription = "VelbeLia (SLD) " +
                string.Join(" ", seg), PatternLength = seg.Sum() * escala, NumDashes = seg.Length };
            for (int i = 0; i < seg.Length; i++)
                rec.SetDashLengthAt(i, (i % 2 == 0 ? 1 : -1) * seg[i] * escala);
            ltt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
            return nome;
        }
        catch (Exception e) { Diag.M($"GarantirTipoLinha {nome}: {e.Message}"); return null; }
    }

    /// <summary>Espessura em pixels → espessura de linha do CAD.</summary>
    private static TD.LineWeight Espessura(double px)
    {
        // Example: 0.5 px maps to 0.13 mm, 1.5 to 0.25, 2.5 to 0.35, and 3 or more to 0.50.
        if (px < 1) return TD.LineWeight.LineWeight013;
        if (px < 2) return TD.LineWeight.LineWeight025;
        if (px < 3) return TD.LineWeight.LineWeight035;
        return TD.LineWeight.LineWeight050;
    }

    /// <summary>
    /// Ponto médio do segmento mais comprido das linhas + o seu ângulo (rad), ajustado para
    /// que o texto seja lido da esquerda para a direita.
    /// </summary>
    private static (double x, double y, double angulo) AoLongo(List<TD.Polyline> linhas)
    {
        // Only a strictly longer segment replaces the best one, so among equal segments the first
        // is kept. Segments are taken between consecutive vertices only.
        double melhorComp = -1, mx = 0, my = 0, ang = 0;
        foreach (TD.Polyline pl in linhas)
            for (int i = 0; i + 1 < pl.NumberOfVertices; i++)
            {
                TG.Point2d p0 = pl.GetPoint2dAt(i), p1 = pl.GetPoint2dAt(i + 1);
                double comp = p0.GetDistanceTo(p1);
                if (comp <= melhorComp) continue;
                melhorComp = comp;
                mx = (p0.X + p1.X) / 2; my = (p0.Y + p1.Y) / 2;
                ang = Math.Atan2(p1.Y - p0.Y, p1.X - p0.X);
            }
        // Folds the angle into (-90°, 90°]: 135° becomes -45°, and exactly -90° becomes 90°.
        if (ang > Math.PI / 2) ang -= Math.PI;        // leitura da esquerda
        else if (ang <= -Math.PI / 2) ang += Math.PI; // (ângulo de texto entre -90° e 90°)
        return (mx, my, ang);
    }

    /// <summary>Nome curto do typeName: sem prefixo de namespace, caracteres inválidos trocados por '_', em maiúsculas.</summary>
    public static string NomeCurto(string typeName)
    {
        // A null name becomes "CAMADA". Only the text before the first ':' is removed, so "ns:area
        // verde" gives "AREA_VERDE".
        string s = typeName ?? "CAMADA";
        int p = s.IndexOf(':');
        if (p >= 0) s = s[(p + 1)..]; // remove o prefixo de namespace
        foreach (char c in new[] { ' ', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '<', '>' })
            s = s.Replace(c, '_');
        return s.ToUpperInvariant();
    }

    // ---------------------------------------------------------------- GeoJSON → entidades

    private static IEnumerable<TD.Entity> CriarEntidades(JObject geom, GeorefTransform georef)
    {
        // A lazy iterator: an unsupported type throws only when reached during enumeration, inside
        // the caller's transaction and before Commit. Polygon holes become separate closed
        // polylines.
        var tipo = (string?)geom["type"];
        var coords = geom["coordinates"];
        switch (tipo)
        {
            case "Point":
                yield return Ponto((JArray)coords!, georef);
                break;
            case "MultiPoint":
                foreach (JArray c in (JArray)coords!) yield return Ponto(c, georef);
                break;
            case "LineString":
                yield return Polilinha((JArray)coords!, georef, fechada: false);
                break;
            case "MultiLineString":
                foreach (JArray linha in (JArray)coords!) yield return Polilinha(linha, georef, fechada: false);
                break;
            case "Polygon":
                foreach (JArray anel in (JArray)coords!) yield return Polilinha(anel, georef, fechada: true);
                break;
            case "MultiPolygon":
                foreach (JArray pol in (JArray)coords!)
                    foreach (JArray anel in pol) yield return Polilinha(anel, georef, fechada: true);
                break;
            case "GeometryCollection":
                foreach (JObject geo in (JArray)geom["geometries"]!)
                    foreach (TD.Entity e in CriarEntidades(geo, georef)) yield return e;
                break;
            default:
                throw new NotSupportedException($"Geometria GeoJSON '{tipo}' não suportada.");
        }
    }

    private static TD.DBPoint Ponto(JArray c, GeorefTransform georef)
    {
        // GeoJSON positions are x then y, and a missing third value gives z = 0.
        var (x, y, z) = georef.MundoParaDesenho((double)c[0]!, (double)c[1]!,
            c.Count > 2 ? (double)c[2]! : 0.0);
        return new TD.DBPoint(new TG.Point3d(x, y, z));
    }

    private static TD.Polyline Polilinha(JArray anel, GeorefTransform georef, bool fechada)
    {
        var pl = new TD.Polyline();
        int n = anel.Count;
        // A closing position that repeats the first within 1e-9 is dropped, so a five-position
        // square ring becomes four vertices.
        if (fechada && n > 1 && MesmoVertice((JArray)anel[0]!, (JArray)anel[n - 1]!))
            n--; // ring GeoJSON fecha em vértice duplicado; a Polyline já é fechada por Closed=true
        for (int i = 0; i < n; i++)
        {
            var c = (JArray)anel[i]!;
            // A Polyline 2D é plana: a cota do vértice é descartada.
            var (x, y, _) = georef.MundoParaDesenho((double)c[0]!, (double)c[1]!, 0.0);
            pl.AddVertexAt(i, new TG.Point2d(x, y), 0, 0, 0);
        }
        pl.Closed = fechada;
        return pl;
    }

    private static bool MesmoVertice(JArray a, JArray b)
        => Math.Abs((double)a[0]! - (double)b[0]!) < 1e-9 && Math.Abs((double)a[1]! - (double)b[1]!) < 1e-9;
}
