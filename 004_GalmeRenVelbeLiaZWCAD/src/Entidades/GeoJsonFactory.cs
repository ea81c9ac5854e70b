/*
 * Turns GeoJSON features into georeferenced CAD entities in the active document's model space, all
 * inside one locked transaction. CriarVetores parses each feature's geometry and takes its layer
 * from CamadaDaFeicao. CriarEntidades recursively yields points and polylines through the
 * GeorefTransform. An optional style supplies layer or entity colours, SLD dash patterns,
 * lineweights and labels, and the placement and size of each label are registered with
 * RotulosDinamicos. The feature objects themselves are written back with the entity handle and
 * label position, and TemaDaCamada runs the layer naming in reverse to recover a theme and class
 * from a CAD layer name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// GeoJSON (comum a todos os portais) → entidades CAD já
    /// georreferenciadas. Uma camada CAD por tipo de feição
    /// (GEOM_VET_*), atributos em X-Data.
    /// Polígonos fecham; anéis internos (furos) viram outro contorno.
    /// </summary>
    public static class GeoJsonFactory
    {
        /// <summary>
        /// Returns the number of entities created, not the number of features; one MultiPolygon can
        /// add several. An exception before Commit leaves the transaction uncommitted, so nothing
        /// from the run is kept. One after Commit is logged, and the count is still returned.
        /// </summary>
        public static int CriarVetores(
            IEnumerable<Feature> features,
            GeorefTransform georef,
            EstiloCamada estilo = null)
        {
            Document doc = CadApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            int criadas = 0;
            bool committed = false;   // falha DEPOIS do Commit nunca some em silêncio
            try
            {
            // The document stays locked for the whole run, because every entity, layer and
            // linetype is written in this single transaction.
            using (doc.LockDocument())
            using (Transaction tr =
                db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db),
                    OpenMode.ForWrite);
                // In unfiltered mode this holds the one label layer, created the first time a
                // feature produces a label and then reused for every later label.
                string camadaRotulos = null;
                bool comFiltro =
                    estilo != null && estilo.TemRegrasComFiltro;
                // Maps each layer touched in this run to the colour it was first ensured with. It
                // is case-insensitive, so names differing only in case count as one layer.
                Dictionary<string, int?> guardarEstilo =
                    new Dictionary<string, int?>(
                        StringComparer.OrdinalIgnoreCase);
                foreach (Feature f in features)
                {
                    if (string.IsNullOrEmpty(f.GeometriaGeoJson)) continue;
                    // Invalid JSON throws here, which aborts the whole run before Commit.
                    JObject geom =
                        JObject.Parse(f.GeometriaGeoJson);
                    string camada = CamadaDaFeicao(f);
                    // .sld: UMA camada POR TEMA quando o estilo
                    // tem regras-com-filtro (a camada traz o
                    // tema no NOME — "CURSO D'ÁGUA" ou "CURSO
                    // D'ÁGUA_OBSTÁCULO TRANSPONÍVEL").
                    SimboloSld s = comFiltro
                        ? estilo.SimboloPara(f.Atributos,
                            TipoSld(geom))
                        : null;
                    // With filter rules the colour comes from the matched symbol and may be null.
                    // Otherwise it is the style's stroke colour, falling back to its fill colour.
                    int? corCamada = comFiltro
                        ? s?.CorCad
                        : (estilo?.CorTraco ?? estilo?.CorPreenchimento);
                    // Only the first feature to reach a layer fixes that layer's colour. If a
                    // later feature on the same layer resolves to another colour, for example 5
                    // after the layer was made with 1, its entities get an explicit colour of 5.
                    if (!guardarEstilo.TryGetValue(camada,
                        out int? corExistente))
                    {
                        EntityFactory.GarantirCamada(
                            tr, db, camada, corCamada);
                        guardarEstilo[camada] = corExistente = corCamada;
                    }
                    // tracejado do .sld → tipo de linha
                    // (×0,3 por unidade do .sld).
                    string tipoLinha = s?.Tracejado != null
                        ? GarantirTipoLinha(tr, db, s.Tracejado)
                        : null;
                    // Only open polylines are collected, because AlongLine labels follow lines and
                    // polygon rings are closed.
                    List<Polyline> linhas = new List<Polyline>();
                    // Centróide GEOMÉTRICO da feição (média dos
                    // centros das entidades; 2D). Usado como
                    // posição do rótulo.
                    double csx = 0, csy = 0;
                    int cn = 0;
                    // These bounds start inverted, so the label width below stays 0 when no entity
                    // widens them.
                    double gx0 = double.MaxValue;
                    double gy0 = double.MaxValue;
                    double gx1 = double.MinValue;
                    double gy1 = double.MinValue;
                    foreach (Entity e in CriarEntidades(
                        geom, georef))
                    {
                        e.Layer = camada;
                        // Cor por CLASSE/tema: todas da camada herdam
                        // a cor da camada; só divergências
                        // explícitas saem da camada.
                        if (comFiltro && corCamada.HasValue
                            && corCamada != corExistente)
                            e.Color = EntityFactory.CorDe(
                                corCamada.Value);
                        if (tipoLinha != null)
                        {
                            e.Linetype = tipoLinha;
                            e.LinetypeScale = 1.0;
                        }
                        // Símbolo POR FEIÇÃO (.sld): espessura do
                        // traço (largura em px → LineWeight).
                        if (s != null && s.LarguraTraco > 0)
                            e.LineWeight = Espessura(s.LarguraTraco);
                        // Closed polylines are polygon rings and are excluded from AlongLine
                        // placement.
                        if (e is Polyline pl && !pl.Closed)
                            linhas.Add(pl);   // ao longo da linha
                        ms.AppendEntity(e);
                        tr.AddNewlyCreatedDBObject(e, true);
                        // The extended data is attached after the entity has been added to the
                        // database and the transaction.
                        XDataHelper.AplicarXData(tr, e, f);
                        // ID da entidade → base do dashboard planimétrico
                        // (contagem/área/extensão do que está no DESENHO).
                        f.EntityHandle = e.Handle.Value;
                        criadas++;
                        // Each entity adds the centre of its own extents to the running sums. The
                        // label point is the average of those centres, not an area-weighted
                        // centroid.
                        Extents3d ext = e.GeometricExtents;
                        csx += (ext.MinPoint.X + ext.MaxPoint.X) / 2.0;
                        csy += (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0;
                        cn++;
                        if (ext.MinPoint.X < gx0) gx0 = ext.MinPoint.X;
                        if (ext.MinPoint.Y < gy0) gy0 = ext.MinPoint.Y;
                        if (ext.MaxPoint.X > gx1) gx1 = ext.MaxPoint.X;
                        if (ext.MaxPoint.Y > gy1) gy1 = ext.MaxPoint.Y;
                    }
                    // A feature that yielded no entities keeps whatever RotuloX and RotuloY it
                    // already had, and gets no label because cn is 0.
                    if (cn > 0)
                    {
                        f.RotuloX = csx / cn;
                        f.RotuloY = csy / cn;
                    }
                    // Rótulos POR FEIÇÃO (.sld LabelPlacement):
                    // texto DBText na camada de rótulos da feição —
                    // posição do centróide, no centro do segmento
                    // mais longo (AlongLine) ou rotacionado.
                    string rotulo = null;
                    RotuloSld rs = null;
                    // With filter rules the label text comes from the rule that matches the
                    // attributes, and may be null when no rule matches.
                    if (comFiltro && cn > 0)
                    {
                        rs = estilo.RotuloPara(f.Atributos);
                        rotulo = rs?.Texto(f.Atributos);
                    }
                    else if (estilo != null
                        && !string.IsNullOrEmpty(estilo.CampoRotulo)
                        && cn > 0
                        && f.Atributos.TryGetValue(
                            estilo.CampoRotulo, out object rv)
                        && rv != null)
                    {
                        rotulo = rv.ToString();
                    }
                    if (!string.IsNullOrEmpty(rotulo))
                    {
                        string camRot;
                        if (comFiltro)
                        {
                            // With filter rules each feature layer gets its own "_ROTULOS" layer,
                            // coloured by the first rule that reached it.
                            camRot = camada + "_ROTULOS";
                            if (!guardarEstilo.ContainsKey(camRot))
                            {
                                EntityFactory.GarantirCamada(
                                    tr, db, camRot, rs?.Cor);
                                guardarEstilo[camRot] = rs?.Cor;
                            }
                        }
                        else
                        {
                        // The single label layer is named after the layer of the first labelled
                        // feature, even when later features sit on other layers.
                        if (camadaRotulos == null)
                        {
                            camadaRotulos = camada + "_ROTULOS";
                            EntityFactory.GarantirCamada(
                                tr, db, camadaRotulos,
                                estilo.CorRotulo);
                        }
                        camRot = camadaRotulos;
                        }
                        double rx = f.RotuloX;
                        double ry = f.RotuloY;
                        double rot = 0.0;
                        // A fixed rotation takes precedence over AlongLine and is converted from
                        // degrees, so 90 becomes π/2.
                        double? rotFixa =
                            rs?.RotacaoCadGraus(f.Atributos);
                        if (rotFixa.HasValue)
                            rot = rotFixa.Value * Math.PI / 180.0;
                        else if (rs != null && rs.AoLongoDaLinha
                            && linhas.Count > 0)
                            (rx, ry, rot) = AoLongo(linhas);
                        DBText dt = new DBText
                        {
                            Position = new Point3d(rx, ry, 0),
                            TextString = rotulo,
                            Rotation = rot,
                            Height = RotulosDinamicos.AlturaAtual(),
                            Layer = camRot,
                            // Ancorado pelo CENTRO (Middle/Middle).
                            HorizontalMode =
                                TextHorizontalMode.TextCenter,
                            VerticalMode =
                                TextVerticalMode.TextVerticalMid
                        };
                        // Text that is not left-aligned is placed by its alignment point, so this
                        // is set to the same point as Position.
                        dt.AlignmentPoint = dt.Position;
                        ms.AppendEntity(dt);
                        tr.AddNewlyCreatedDBObject(dt, true);
                        // As with entities, a label is coloured explicitly only when its rule
                        // colour differs from the one its label layer was created with.
                        if (comFiltro && rs?.Cor.HasValue == true
                            && guardarEstilo.TryGetValue(
                                camRot, out int? camRotCor)
                            && rs.Cor != camRotCor)
                            dt.Color = EntityFactory.CorDe(
                                rs.Cor.Value);
                        // Largura de referência do rótulo = diagonal
                        // da feição.
                        double larguraPoli =   // -Infinity→0 quando nenhuma entidade ampliou a extensão
                            gx1 >= gx0
                            ? Math.Sqrt((gx1 - gx0) * (gx1 - gx0)
                                + (gy1 - gy0) * (gy1 - gy0))
                            : 0.0;
                        // Stores the label's position, text length and the feature's diagonal
                        // together with the text's ObjectId.
                        RotulosDinamicos.Registrar(dt.ObjectId,
                            rx, ry, rotulo.Length,
                            larguraPoli);
                    }
                }
                // Only after this line does an exception become the logged, non-fatal case below.
                tr.Commit();
                committed = true;
            }
            }
            catch (System.Exception ex) when (committed)
            {
                Diag.M("CriarVetores: falha DEPOIS do Commit (ignorada, "
                    + criadas + " entidades gravadas): " + ex.Message);
            }
            return criadas;
        }

        /// <summary>Nome de camada CAD para um tema/coverage
        /// ("minhas_areas:poligono_x" → "GEOM_VET_POLIGONO_X").</summary>
        public static string CamadaPara(string typeName)
            => "GEOM_VET_" + NomeCurto(typeName);

        /// <summary>Camada da feição: "GEOM_VET_" + tema da fonte
        /// (campo <c>tema</c>) + classe
        /// (campo <c>classe</c>). Feições sem tema
        /// caem na camada do tema inteira.</summary>
        public static string CamadaDaFeicao(Feature f)
        {
            // For example, Camada "ws:rios" with tema "Curso" and classe "Perene" gives
            // "GEOM_VET_RIOS_CURSO_PERENE". A classe equal to tema, ignoring case, is left out,
            // and a missing or blank tema gives just "GEOM_VET_RIOS".
            string raiz = CamadaPara(f.Camada);
            string tema = Texto(f.Atributos, "tema");
            if (string.IsNullOrEmpty(tema)) return raiz;
            string classe = Texto(f.Atributos, "classe");
            string sufixo = raiz + "_" + NomeCurto(tema);
            if (!string.IsNullOrEmpty(classe)
                && !string.Equals(classe, tema,
                    StringComparison.OrdinalIgnoreCase))
                sufixo += "_" + NomeCurto(classe);
            return sufixo;
        }

        /// <summary>Tema+classe de uma camada "GEOM_VET_*": o par
        /// cuja camada calculada casa com a camada CAD, ou
        /// (null, null).</summary>
        public static (string tema, string classe) TemaDaCamada(
            string typeName, string camadaCad,
            IEnumerable<(string tema, string classe)> pares)
        {
            // Builds a throwaway feature for each pair so the name comes from the same
            // CamadaDaFeicao path. The first pair whose name matches, ignoring case, is returned.
            foreach ((string tema, string classe) par in pares)
            {
                if (string.Equals(
                    CamadaDaFeicao(new Feature
                    {
                        Camada = typeName,
                        Atributos =
                            new Dictionary<string, object>
                            { ["tema"] = par.tema,
                              ["classe"] = par.classe }
                    }),
                    camadaCad, StringComparison.OrdinalIgnoreCase))
                    return par;
            }
            return (null, null);
        }

        private static string Texto(
            Dictionary<string, object> a, string campo)
        {
            object v;
            // Values are converted with the invariant culture and trimmed, so a whitespace-only
            // attribute becomes "" and counts as empty in CamadaDaFeicao.
            return a == null || !a.TryGetValue(campo, out v) || v == null
                ? null
                : Convert.ToString(v, CultureInfo.InvariantCulture)
                    ?.Trim();
        }

        /// <summary>Tipo de símbolo do .sld (Polygon/Line/Point) de
        /// uma geometria GeoJSON.</summary>
        private static string TipoSld(JObject geom)
        {
            // A collection takes the type of its first member, and an empty or missing list gives
            // "Point". The suffix tests also cover "MultiPolygon" and "MultiLineString".
            string t = (string)geom["type"] ?? "";
            if (t == "GeometryCollection")
            {
                JObject primeira = (geom["geometries"] as JArray)
                    ?.FirstOrDefault() as JObject;
                return primeira == null ? "Point" : TipoSld(primeira);
            }
            if (t.EndsWith("Polygon")) return "Polygon";
            if (t.EndsWith("LineString")) return "Line";
            return "Point";   // Point / MultiPoint
        }

        /// <summary>Cria (uma vez) um tipo de linha para o
        /// tracejado do .sld. O nome do tipo carrega o padrão; cada
        /// traço/falha vale 0,3 unidade por unidade do .sld.</summary>
        private static string GarantirTipoLinha(
            Transaction tr, Database db, double[] tracos)
        {
            // traço + falha por ciclo — listas ímpares
            // completam-se repetindo (ex.: "2,5" = 2,5 traço / 2,5
            // falha).
            double[] d = tracos.Length % 2 == 0
                ? tracos
                : tracos.Concat(tracos).ToArray();
            // The name encodes the pattern with one decimal and 'p' for the point: {2, 5} gives
            // "GM_TRAC_2_5", {1.5, 1} gives "GM_TRAC_1p5_1", and an odd list {4} is doubled to {4,
            // 4}. A name already in the table is reused as it stands.
            string nome = "GM_TRAC_"
                + string.Join("_", d.Select(x =>
                    x.ToString("0.#", CultureInfo.InvariantCulture)
                      .Replace('.', 'p')));
            try
            {
                LinetypeTable lt = (LinetypeTable)tr.GetObject(
                    db.LinetypeTableId, OpenMode.ForRead);
                if (lt.Has(nome)) return nome;
                lt.UpgradeOpen();
                LinetypeTableRecord novo = new LinetypeTableRecord();
                novo.Name = nome;
                novo.AsciiDescription = "VelbeLia (SLD) "
                    + string.Join(" ", d);
                // Each SLD unit is 0.3 drawing units, so {4, 2} gives a pattern length of 1.8.
                novo.PatternLength = d.Sum() * 0.3;
                novo.NumDashes = d.Length;
                // Even positions are dashes (positive) and odd positions are gaps (negative): {4,
                // 2} gives 1.2 and −0.6.
                for (int i = 0; i < d.Length; i++)
                    novo.SetDashLengthAt(
                        i, (i % 2 == 0 ? 1 : -1) * d[i] * 0.3);
                lt.Add(novo);
                tr.AddNewlyCreatedDBObject(novo, true);
                return nome;
            }
            catch (Exception ex)
            {
                Diag.M("GarantirTipoLinha " + nome + ": "
                    + ex.Message);
                // On failure the caller gets null and leaves the entity's linetype unset.
                return null;
            }
        }

        /// <summary>LineWeight do CAD de uma largura de traço em px
        /// do SVG (mapa 96 dpi: 1 px = 0,265 mm).</summary>
        private static LineWeight Espessura(double px)
        {
            // 1.5 px falls in the second band and gives 0.25 mm; 3 px and anything wider give 0.50
            // mm.
            if (px < 1) return LineWeight.LineWeight013;
            if (px < 2) return LineWeight.LineWeight025;
            if (px < 3) return LineWeight.LineWeight035;
            return LineWeight.LineWeight050;
        }

        /// <summary>Ponto ao longo da feição (LabelPlacement/
        /// AlongLine): centro do segmento mais longo + azimute
        /// (radianos) — o rótulo nasce alinhado à linha. O ângulo é
        /// mantido em −90° &lt; θ ≤ 90°.</summary>
        private static (double x, double y, double rot) AoLongo(
            List<Polyline> linhas)
        {
            // Starting at −1 makes the first segment win even when it has zero length. Because the
            // test is strict, a later segment of equal length does not replace an earlier one.
            double melhorComp = -1.0, cx = 0, cy = 0, theta = 0;
            foreach (Polyline pl in linhas)
            {
                for (int i = 0; i + 1 < pl.NumberOfVertices; i++)
                {
                    Point2d p0 = pl.GetPoint2dAt(i);
                    Point2d p1 = pl.GetPoint2dAt(i + 1);
                    double comp = p0.GetDistanceTo(p1);
                    if (comp <= melhorComp) continue;
                    melhorComp = comp;
                    cx = (p0.X + p1.X) / 2.0;
                    cy = (p0.Y + p1.Y) / 2.0;
                    theta = Math.Atan2(p1.Y - p0.Y, p1.X - p0.X);
                }
            }
            // Turns the direction back by half a turn when it points left, so a segment drawn
            // right to left (180°) gives 0° and one at −90° gives 90°.
            if (theta > Math.PI / 2.0) theta -= Math.PI;
            else if (theta <= -Math.PI / 2.0) theta += Math.PI;
            return (cx, cy, theta);
        }

        public static string NomeCurto(string typeName)
        {
            // A null name becomes "CAMADA", and anything up to the first colon is dropped. For
            // example, "ws:a b/c" becomes "A_B_C".
            string t = typeName ?? "CAMADA";
            int d = t.IndexOf(':');
            if (d >= 0) t = t.Substring(d + 1);
            foreach (char c in new[] { ' ', '/', '\\', '"', ':',
                ';', '?', '*', '|', ',', '=', '<', '>' })
                t = t.Replace(c, '_');
            return t.ToUpperInvariant();
        }

        /// <summary>
        /// Entities are yielded lazily, so an unsupported type throws only when the caller reaches
        /// it. Entities already added for that run are then discarded with the uncommitted
        /// transaction.
        /// </summary>
        private static IEnumerable<Entity> CriarEntidades(
            JObject geom, GeorefTransform georef)
        {
            string tipo = (string)geom["type"];
            JToken co = geom["coordinates"];
            switch (tipo)
            {
                case "Point":
                    yield return Ponto((JArray)co, georef);
                    break;
                case "MultiPoint":
                    foreach (JArray p in (JArray)co)
                        yield return Ponto(p, georef);
                    break;
                case "LineString":
                    yield return Polilinha(
                        (JArray)co, georef, false);
                    break;
                case "MultiLineString":
                    foreach (JArray l in (JArray)co)
                        yield return Polilinha(
                            l, georef, false);
                    break;
                // Each ring, holes included, becomes its own closed polyline, so holes are not cut
                // from the outer ring.
                case "Polygon":
                    // outer + holes → cada anel é um contorno
                    foreach (JArray anel in (JArray)co)
                        yield return Polilinha(
                            anel, georef, true);
                    break;
                case "MultiPolygon":
                    foreach (JArray pol in (JArray)co)
                        foreach (JArray anel in pol)
                            yield return Polilinha(
                                anel, georef, true);
                    break;
                // Members are expanded recursively, so nested collections are supported.
                case "GeometryCollection":
                    // cada geometria da coleção vira as suas entidades
                    foreach (JObject g in (JArray)geom["geometries"])
                        foreach (Entity e in CriarEntidades(
                            g, georef))
                            yield return e;
                    break;
                default:
                    throw new NotSupportedException(
                        "Geometria GeoJSON '" + tipo
                        + "' não suportada.");
            }
        }

        private static DBPoint Ponto(
            JArray c, GeorefTransform georef)
        {
            // A third coordinate is used when present; otherwise the point is transformed at
            // height 0.
            var (x, y, z) = georef.MundoParaDesenho(
                (double)c[0], (double)c[1],
                c.Count > 2 ? (double)c[2] : 0.0);
            return new DBPoint(new Point3d(x, y, z));
        }

        private static Polyline Polilinha(
            JArray anel, GeorefTransform georef, bool fechada)
        {
            Polyline pl = new Polyline();
            // GeoJSON rings repeat the first position at the end, and the Closed flag already
            // draws that closing segment. A ring of 5 positions whose last equals the first
            // therefore yields 4 vertices.
            int n = anel.Count;
            if (fechada && n > 1 && MesmoVertice((JArray)anel[0],
                (JArray)anel[n - 1])) n--;
            for (int i = 0; i < n; i++)
            {
                JArray c = (JArray)anel[i];
                // Polylines are flat, so any Z in the source is ignored and 0 is passed to the
                // transform.
                var (x, y, _) = georef.MundoParaDesenho(
                    (double)c[0], (double)c[1], 0.0);
                pl.AddVertexAt(i, new Point2d(x, y), 0.0, 0.0, 0.0);
            }
            pl.Closed = fechada;
            return pl;
        }

        /// <summary>
        /// Compares untransformed source coordinates with a fixed 1e-9 tolerance on X and Y only.
        /// </summary>
        private static bool MesmoVertice(JArray a, JArray b)
            => Math.Abs((double)a[0] - (double)b[0]) < 1e-9
            && Math.Abs((double)a[1] - (double)b[1]) < 1e-9;
    }
}
