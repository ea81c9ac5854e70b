/*
 * Turns GeoJSON features into ZWCAD entities in the model space of the active document and returns
 * how many geometry entities were created. CriarVetores runs one transaction under a document
 * lock. For each feature it picks a layer name from CamadaDaFeicao, builds entities with
 * CriarEntidades, applies the colour, line type and weight from the optional style, and attaches
 * XDATA linking the entity to the feature. It also writes the handle and label point back onto the
 * feature. It can add a DBText label, either centred or placed along the longest open segment, and
 * registers that label with RotulosDinamicos. TemaDaCamada works the other way, finding which
 * (tema, classe) pair produced a given layer name by rebuilding each candidate's name with the
 * same rule.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;
using ZwCad = ZwSoft.ZwCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    public static class GeoJsonFactory
    {
        /// <summary>
        /// Converte features em entidades ZWCAD, uma camada por tipo,
        /// já com o XDATA gravado. Feições com tema viram sub-camadas
        /// ("GEOM_VET_LEITO_AGUA_PERENE") e os símbolos SLD com tracejado
        /// ganham um TIPO DE LINHA garantido no DWG.
        /// Devolve a quantidade de entidades criadas.
        /// </summary>
        public static int CriarVetores(IEnumerable<Feature> features, GeorefTransform georef,
                                       EstiloCamada estilo = null)
        {
            // Works only on the document that is active when the call is made.
            var doc = ZwCad.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            int criadas = 0;
            // Lets the catch filter handle only errors raised after the commit. An earlier error
            // escapes, and the transaction is disposed without a commit, so none of the entities
            // are kept.
            bool commitFeito = false;
            try
            {
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                // Rótulos sem SLD: UMA camada compartilhada.
                string camadaRotulos = null;

                // Camadas já garantidas (nome, cor).
                bool temSld = estilo != null && estilo.TemRegrasComFiltro;
                // Maps each layer already ensured to the colour it was created with. It is
                // case-insensitive, so names that differ only in case share a layer. The first
                // feature to reach a layer decides that layer's colour.
                var camadasFeitas = new Dictionary<string, int?>(System.StringComparer.OrdinalIgnoreCase);

                foreach (var f in features)
                {
                    // Features without geometry get no entity, handle or label point.
                    if (string.IsNullOrEmpty(f.GeometriaGeoJson)) continue;
                    var geom = JObject.Parse(f.GeometriaGeoJson);
                    string camada = CamadaDaFeicao(f);

                    // With SLD rules the symbol depends on the feature's attributes and geometry
                    // kind; otherwise one colour is used, the style's stroke colour or else its
                    // fill colour.
                    var sld = temSld ? estilo.SimboloPara(f.Atributos, TipoSld(geom)) : null;
                    int? cor = temSld ? sld?.CorCad : (estilo?.CorTraco ?? estilo?.CorPreenchimento);
                    // The layer is created only once; later features with another colour are
                    // handled per entity below.
                    if (!camadasFeitas.TryGetValue(camada, out _))
                    {
                        EntityFactory.GarantirCamada(tr, db, camada, cor);
                        camadasFeitas[camada] = cor;
                    }

                    // tema com tracejado/pontilhado: garante o TIPO DE LINHA no DWG
                    string lineType = sld?.Tracejado != null
                        ? GarantirTipoLinha(tr, db, sld.Tracejado) : null;

                    // Open polylines are the candidates for a label placed along the line; closed
                    // rings are left out.
                    var abertas = new List<Polyline>();
                    // soma dos centros das extensões, para o ponto do rótulo
                    double somaX = 0, somaY = 0;
                    int nExt = 0;
                    // Bounding box over all parts of the feature, used for the label width.
                    double minX = double.MaxValue, minY = double.MaxValue,
                           maxX = double.MinValue, maxY = double.MinValue;

                    // CriarEntidades runs lazily, so an unsupported geometry type throws here and
                    // rolls back the whole import.
                    foreach (var ent in CriarEntidades(geom, georef))
                    {
                        ent.Layer = camada;
                        // If the layer was created in colour 3 and this feature's symbol asks for
                        // 5, the entity gets an explicit colour 5; a matching colour stays
                        // ByLayer.
                        if (temSld && cor.HasValue && cor != camadasFeitas[camada])
                            ent.Color = EntityFactory.CorDe(cor.Value);    // ByLayer desfeito
                        if (lineType != null)
                        {
                            ent.Linetype = lineType;
                            ent.LinetypeScale = 1.0;
                        }
                        if (sld != null && sld.LarguraTraco > 0)
                            ent.LineWeight = Espessura(sld.LarguraTraco);
                        if (ent is Polyline poli && !poli.Closed) abertas.Add(poli);
                        ms.AppendEntity(ent);
                        tr.AddNewlyCreatedDBObject(ent, true);
                        // The entity already has a handle once it is in the database. For
                        // multi-part features the handle of the last part is the one kept.
                        XDataHelper.AplicarXData(tr, ent, f);   // link atributo↔entidade
                        f.EntityHandle = ent.Handle.Value;
                        criadas++;
                        // The label point is the mean of the part centres: two points at (0,0) and
                        // (10,0) place it at (5,0).
                        var ext = ent.GeometricExtents;
                        somaX += (ext.MinPoint.X + ext.MaxPoint.X) / 2;
                        somaY += (ext.MinPoint.Y + ext.MaxPoint.Y) / 2;
                        nExt++;
                        if (ext.MinPoint.X < minX) minX = ext.MinPoint.X;
                        if (ext.MinPoint.Y < minY) minY = ext.MinPoint.Y;
                        if (ext.MaxPoint.X > maxX) maxX = ext.MaxPoint.X;
                        if (ext.MaxPoint.Y > maxY) maxY = ext.MaxPoint.Y;
                    }

                    // A feature that produced no entities keeps whatever label point it already
                    // had.
                    if (nExt > 0)
                    {
                        f.RotuloX = somaX / nExt;
                        f.RotuloY = somaY / nExt;
                    }

                    string rotulo = null;
                    RotuloSld rl = null;
                    // The nExt > 0 checks also prevent the division by nExt further down.
                    if (temSld && nExt > 0)
                    {
                        rl = estilo.RotuloPara(f.Atributos);
                        rotulo = rl?.Texto(f.Atributos);
                    }
                    else if (estilo != null && !string.IsNullOrEmpty(estilo.CampoRotulo)
                             && nExt > 0 && f.Atributos.TryGetValue(estilo.CampoRotulo, out var rv)
                             && rv != null) rotulo = rv.ToString();
                    if (!string.IsNullOrEmpty(rotulo))
                    {
                        string camadaRot;
                        // With SLD each feature layer gets its own "_ROTULOS" layer, coloured by
                        // the first label rule that reaches it. Without SLD, every label shares
                        // one layer named after the first labelled feature's layer and coloured
                        // with CorRotulo.
                        if (temSld)
                        {
                            camadaRot = camada + "_ROTULOS";
                            if (!camadasFeitas.ContainsKey(camadaRot))
                            {
                                EntityFactory.GarantirCamada(tr, db, camadaRot, rl?.Cor);
                                camadasFeitas[camadaRot] = rl?.Cor;
                            }
                        }
                        else
                        {
                            if (camadaRotulos == null)
                            {
                                camadaRotulos = camada + "_ROTULOS";
                                EntityFactory.GarantirCamada(tr, db, camadaRotulos, estilo.CorRotulo);
                            }
                            camadaRot = camadaRotulos;
                        }

                        // posição/rotação: rotação do SLD se houver; senão, ao
                        // longo da linha (maior segmento) quando pedido; por
                        // padrão, o centro das extensões sem rotação.
                        double rx = somaX / nExt, ry = somaY / nExt, ang = 0;
                        // The SLD angle is in degrees and the text rotation in radians, so 90
                        // becomes π/2.
                        double? angSld = rl?.RotacaoCadGraus(f.Atributos);
                        if (angSld.HasValue) ang = angSld.Value * System.Math.PI / 180.0;
                        else if (rl != null && rl.AoLongoDaLinha && abertas.Count > 0)
                            (rx, ry, ang) = AoLongo(abertas);

                        var txt = new DBText
                        {
                            Position = new Point3d(rx, ry, 0),
                            TextString = rotulo,
                            Rotation = ang,
                            Height = RotulosDinamicos.AlturaAtual(),
                            Layer = camadaRot,
                            HorizontalMode = TextHorizontalMode.TextCenter,
                            VerticalMode = TextVerticalMode.TextVerticalMid,
                        };
                        // For centred text the alignment point sets the position, so it is set to
                        // the same point to centre the label there.
                        txt.AlignmentPoint = txt.Position;
                        ms.AppendEntity(txt);
                        tr.AddNewlyCreatedDBObject(txt, true);
                        // The label gets an explicit colour only when its rule colour differs from
                        // the colour its label layer was created with.
                        if (temSld && rl?.Cor != null && camadasFeitas.TryGetValue(camadaRot, out var corAtual)
                            && rl.Cor != corAtual)
                            txt.Color = EntityFactory.CorDe(rl.Cor.Value);   // ByLayer desfeito
                        // Width is the diagonal of the feature's bounding box: a 3 by 4 box gives
                        // 5.
                        double larg = maxX >= minX
                            ? System.Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY)) : 0;
                        // Records the text id, its anchor, its character count and the feature
                        // width with RotulosDinamicos.
                        RotulosDinamicos.Registrar(txt.ObjectId, rx, ry, rotulo.Length, larg);
                    }
                }
                // Label texts are not counted in the returned total.
                tr.Commit();
                commitFeito = true;
            }
            }
            catch (System.Exception ex) when (commitFeito)
            {
                // Falha DEPOIS do Commit: as entidades já estão gravadas —
                // não derrubar o import.
                Diag.M("CriarVetores: falha DEPOIS do Commit (ignorada, " + criadas.ToString() + " entidades gravadas): " + ex.Message);
            }
            // Only geometry entities are counted.
            return criadas;
        }

        /// <summary>Camada de DESENHO de uma categoria ("escolas" → "GEOM_VET_ESCOLAS").</summary>
        public static string CamadaPara(string typeName)
            => "GEOM_VET_" + NomeCurto(typeName);

        /// <summary>
        /// Camada de uma feição: a da categoria + um SUB-NÍVEL por tema e outro
        /// por classe diferente do tema.
        /// Quem não tem tema continua na camada da categoria.
        /// </summary>
        public static string CamadaDaFeicao(Feature f)
        {
            // For example, category "escolas" with tema "leito agua" and no classe gives
            // "GEOM_VET_ESCOLAS_LEITO_AGUA".
            string basica = CamadaPara(f.Camada);
            string tema = Texto(f.Atributos, "tema");
            if (string.IsNullOrEmpty(tema)) return basica;
            string classe = Texto(f.Atributos, "classe");
            string resultado = basica + "_" + NomeCurto(tema);
            // When classe equals tema, ignoring case, no second level is added.
            if (!string.IsNullOrEmpty(classe)
                && !string.Equals(classe, tema, System.StringComparison.OrdinalIgnoreCase))
                resultado += "_" + NomeCurto(classe);
            return resultado;
        }

        /// <summary>
        /// Dada uma camada existente do desenho e os pares (tema, classe) que
        /// o arquivo tem, devolve o par cuja camada CAD bate exatamente (ou
        /// (null,null) se nenhum bate — ex.: camada pré-existente "CAM" que
        /// nunca veio do plugin). A camada é regenerada do zero na hora de
        /// comparar; isso é totalmente determinístico, não heurística de parse.
        /// </summary>
        public static (string Tema, string Classe) TemaDaCamada(
            string typeName, string camadaCad, IEnumerable<(string Tema, string Classe)> pares)
        {
            // Returns the first pair whose rebuilt name matches; pairs that NomeCurto turns into
            // the same name cannot be told apart.
            foreach (var p in pares)
            {
                var f = new Feature
                {
                    Camada = typeName,
                    Atributos = new Dictionary<string, object> { ["tema"] = p.Tema, ["classe"] = p.Classe },
                };
                if (System.String.Equals(CamadaDaFeicao(f), camadaCad, System.StringComparison.OrdinalIgnoreCase))
                    return (p.Tema, p.Classe);
            }
            return (null, null);
        }

        /// <summary>
        /// Values are converted with invariant culture and trimmed, so whitespace-only text counts
        /// as missing for callers that use IsNullOrEmpty.
        /// </summary>
        private static string Texto(Dictionary<string, object> a, string campo)
        {
            if (a == null || !a.TryGetValue(campo, out var v) || v == null) return null;
            return System.Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim();
        }

        /// <summary>
        /// A collection is classified by its first member, and an empty one counts as "Point"; the
        /// Multi forms end with the same words, so "MultiPolygon" gives "Polygon".
        /// </summary>
        private static string TipoSld(JObject geom)
        {
            var t = (string)geom["type"] ?? "";
            if (t == "GeometryCollection")
                return TipoSld((geom["geometries"] as JArray)?.FirstOrDefault() as JObject
                               ?? new JObject { ["type"] = "Point" });
            if (t.EndsWith("Polygon")) return "Polygon";
            if (t.EndsWith("LineString")) return "Line";
            return "Point";
        }

        /// <summary>
        /// Garante no DWG o tipo de linha do SLD: traços e lacunas alternados
        /// (um padrão de tamanho ímpar é repetido).
        /// </summary>
        private static string GarantirTipoLinha(Transaction tr, Database db, double[] tracos)
        {
            // An odd pattern is doubled so dashes and gaps alternate: [4,2,1] becomes
            // [4,2,1,4,2,1]. The name has one decimal with 'p' for the point, so 1.5 appears as
            // "1p5".
            var padrao = tracos.Length % 2 == 0 ? tracos : System.Linq.Enumerable.ToArray(tracos.Concat(tracos));
            string nome = "GM_TRAC_" + string.Join("_",
                padrao.Select(x => x.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', 'p')));
            try
            {
                // A line type already in the drawing is reused by name and not rebuilt.
                var ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                if (ltt.Has(nome)) return nome;
                ltt.UpgradeOpen();
                var ltr = new LinetypeTableRecord
                {
                    Name = nome,
                    AsciiDescription = "VelbeLia (SLD) " + string.Join(" ", padrao),
                    PatternLength = padrao.Sum() * 0.3,
                    NumDashes = padrao.Length,
                };
                for (int k = 0; k < padrao.Length; k++)
                    ltr.SetDashLengthAt(k, ((k % 2 == 0) ? 1 : -1) * padrao[k] * 0.3);
                ltt.Add(ltr);
                tr.AddNewlyCreatedDBObject(ltr, true);
                return nome;
            }
            catch (System.Exception ex)
            {
                Diag.M("GarantirTipoLinha " + nome + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>Pixels → espessura do CAD.</summary>
        private static LineWeight Espessura(double px)
        {
            // 0.5 px gives 0.13 mm, 1.5 px 0.25 mm, 2.5 px 0.35 mm, and 3 px or more 0.50 mm.
            if (px < 1) return LineWeight.LineWeight013;
            if (px < 2) return LineWeight.LineWeight025;
            if (px < 3) return LineWeight.LineWeight035;
            return LineWeight.LineWeight050;
        }

        /// <summary>
        /// Posição e ângulo de rotação do rótulo ao longo da linha/contorno:
        /// o ponto médio do maior segmento, em relação ao eixo X, entre -90°
        /// e 90° (rótulo sempre de leitura normal).
        /// </summary>
        private static (double x, double y, double ang) AoLongo(List<Polyline> linhas)
        {
            // Searches the segments of all open polylines; with a strict comparison, the first of
            // several equally long segments wins.
            double melhor = -1, bx = 0, by = 0, bang = 0;
            foreach (var poli in linhas)
            {
                for (int k = 0; k + 1 < poli.NumberOfVertices; k++)
                {
                    var p1 = poli.GetPoint2dAt(k);
                    var p2 = poli.GetPoint2dAt(k + 1);
                    double d = p1.GetDistanceTo(p2);
                    if (d <= melhor) continue;
                    melhor = d;
                    bx = (p1.X + p2.X) / 2;
                    by = (p1.Y + p2.Y) / 2;
                    bang = System.Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
                }
            }
            // Brings the angle into (-90°, 90°]: a segment from (10,0) to (0,0) has atan2 = π,
            // which becomes 0.
            if (bang > System.Math.PI / 2) bang -= System.Math.PI;
            else if (bang <= -System.Math.PI / 2) bang += System.Math.PI;
            return (bx, by, bang);
        }

        /// <summary>
        /// Keeps only the text after the first ':', replaces characters that are not allowed in
        /// names with '_', and uppercases; null becomes "CAMADA". "ns:escolas municipais" gives
        /// "ESCOLAS_MUNICIPAIS".
        /// </summary>
        public static string NomeCurto(string typeName)
        {
            string s = typeName ?? "CAMADA";
            int d = s.IndexOf(':');
            if (d >= 0) s = s.Substring(d + 1);
            foreach (char c in new[] { ' ', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '<', '>' })
                s = s.Replace(c, '_');
            return s.ToUpperInvariant();
        }

        /// <summary>
        /// Each polygon ring, holes included, becomes its own closed polyline; collections are
        /// expanded recursively.
        /// </summary>
        private static IEnumerable<Entity> CriarEntidades(JObject geom, GeorefTransform georef)
        {
            string tipo = (string)geom["type"];
            var coords = geom["coordinates"];
            switch (tipo)
            {
                case "Point":
                    yield return Ponto((JArray)coords, georef);
                    break;
                case "MultiPoint":
                    foreach (var c in (JArray)coords) yield return Ponto((JArray)c, georef);
                    break;
                case "LineString":
                    yield return Polilinha((JArray)coords, georef, fechada: false);
                    break;
                case "MultiLineString":
                    foreach (var linha in (JArray)coords) yield return Polilinha((JArray)linha, georef, false);
                    break;
                case "Polygon":
                    foreach (var anel in (JArray)coords) yield return Polilinha((JArray)anel, georef, true);
                    break;
                case "MultiPolygon":
                    foreach (var poly in (JArray)coords)
                        foreach (var anel in (JArray)poly)
                            yield return Polilinha((JArray)anel, georef, true);
                    break;
                case "GeometryCollection":
                    foreach (var sub in (JArray)geom["geometries"])
                        foreach (var e in CriarEntidades((JObject)sub, georef)) yield return e;
                    break;
                default:
                    throw new System.NotSupportedException("Geometria GeoJSON '" + tipo + "' não suportada.");
            }
        }

        private static DBPoint Ponto(JArray c, GeorefTransform georef)
        {
            // A third coordinate is optional and defaults to 0.
            var (x, y, z) = georef.MundoParaDesenho((double)c[0], (double)c[1], c.Count > 2 ? (double)c[2] : 0.0);
            return new DBPoint(new Point3d(x, y, z));
        }

        private static Polyline Polilinha(JArray anel, GeorefTransform georef, bool fechada)
        {
            var poli = new Polyline();
            int n = anel.Count;
            // anéis fechados do GeoJSON repetem o 1º vértice no fim;
            // no CAD o anel já fecha sozinho — descarta a repetição.
            if (fechada && n > 1 && MesmoVertice((JArray)anel[0], (JArray)anel[n - 1])) n--;
            for (int i = 0; i < n; i++)
            {
                var c = (JArray)anel[i];
                // Polylines are 2D, so any elevation returned by the transform is dropped.
                var (x, y, _) = georef.MundoParaDesenho((double)c[0], (double)c[1], 0.0);
                poli.AddVertexAt(i, new Point2d(x, y), 0, 0, 0);
            }
            poli.Closed = fechada;
            return poli;
        }

        private static bool MesmoVertice(JArray a, JArray b)
            => System.Math.Abs((double)a[0] - (double)b[0]) < 1e-9
            && System.Math.Abs((double)a[1] - (double)b[1]) < 1e-9;
    }
}
