/*
 * Sends shapes drawn without a portal id to the portal's feature service, and holds commands and
 * helpers to import, export, publish a vector layer or an orthophoto, and fit the view and drawing
 * units to the georeference. For new objects, EnviarNovasAsync gets the georeference, ColetarNovos
 * scans model space through Converter, a dialog picks theme and class per drawing layer, one
 * insert goes out per portal layer, and Vincular writes the returned ids into XDATA and the edit
 * session. EnquadrarNoFuso zooms through ZoomParaExtensao. The publishing methods prepare files in
 * a temporary folder and pass a conversion step to EnviarAoPortalAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Edicao;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GeoFeature = GalmeRen.VelbeLia.Core.Models.Feature;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using ZApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    // ---------- enviar objetos novos ----------
    //
    // Casos em que ficam só no desenho e por quê:
    //  - a camada não veio do portal → não há endpoint pra onde enviar;
    //  - a camada não tem "tema" → não há atributo gravado pra recuperar
    //    a camada depois;
    //  - desenho sem georreferência → de onde é a camada não se sabe.
    private async System.Threading.Tasks.Task<int> EnviarNovasAsync(SessaoEdicao sessao)
    {
        // Portal layer names come from the features already in the session, deduplicated ignoring
        // case. With no such layer, no georeference or a non-positive EPSG, the method returns 0
        // and sends nothing, since coordinates could not be given a CRS.
        var georef = LerGeoref();
        var tipos = sessao.Features.Values.Select(f => f.Camada)
            .Where(c => !string.IsNullOrEmpty(c))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (tipos.Count == 0 || georef == null || georef.Epsg <= 0) return 0;

        // Collected once for all layers. The result is keyed ignoring case, so the lookup below
        // matches however the session spelled the layer.
        var novos = ColetarNovos(tipos, georef);
        int gravados = 0;
        foreach (var tipo in tipos)
        {
            if (!novos.TryGetValue(tipo, out var lista) || lista.Count == 0) continue;

            DescricaoCamada desc;
            // A description failure skips only this layer. The message tells how many new objects
            // stay unsent, and the loop moves on.
            try { desc = await PluginApp.Wfs.DescreverAsync(tipo); }
            catch (Exception e)
            {
                Ed.WriteMessage($"\n{tipo}: {lista.Count} objeto(s) novo(s) não enviado(s) (não consegui ler a camada no portal: {e.Message}).");
                continue;
            }
            // O portal só aceita objeto novo em camada que tenha o campo "tema"
            // (senão o atributo não fica gravado e a camada não é recuperada
            // depois). Fora disso, aqui só se explica onde o objeto ficou.
            if (!desc.TemTema || string.IsNullOrEmpty(desc.CampoGeometria))
            {
                Ed.WriteMessage($"\n{tipo}: {lista.Count} objeto(s) novo(s) ficaram só no desenho (o envio de objetos novos vale para camadas com o campo \"tema\").");
                continue;
            }

            // Temas JÁ CADASTRADOS na camada. O editor só grava "tema" que
            // exista lá. Sem lista, não envia.
            List<(string Tema, string Classe)> temas;
            try
            {
                // Asks the service for distinct (tema, classe) pairs and drops pairs with an empty
                // tema. It sorts by tema, then classe, ignoring case, so the dialog lists them in
                // a stable order; a null classe sorts as empty.
                temas = (await PluginApp.Wfs.DistintosAsync(tipo, new[] { "tema", "classe" }))
                    .Where(v => !string.IsNullOrEmpty(v[0]))
                    .Select(v => (Tema: v[0], Classe: v[1]))
                    .OrderBy(p => p.Tema, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(p => p.Classe ?? "", StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            catch (Exception e)
            {
                Ed.WriteMessage($"\n{tipo}: {lista.Count} objeto(s) novo(s) não enviado(s) (não consegui ler os temas da camada: {e.Message}).");
                continue;
            }
            if (temas.Count == 0)
            {
                Ed.WriteMessage($"\n{tipo}: a camada ainda não tem nenhum tema; objetos novos não enviados.");
                continue;
            }

            // Uma escolha por grupo: os objetos são agrupados pela camada deles
            // no desenho, e cada grupo recebe o mesmo tema/classe. Quem
            // desistir do tema cancela só (e explicitamente) aquele grupo.
            var escolhidos = new List<ObjetoNovo>();
            // Grouping is by each entity's own drawing layer, not by portal layer. Entities on two
            // drawing layers that map to one portal layer give two dialogs and may get different
            // themes.
            foreach (var porTema in lista.GroupBy(o => o.Camada, StringComparer.OrdinalIgnoreCase))
            {
                // Tema/classe sugeridos pela camada do desenho.
                var sugestao = GeoJsonFactory.TemaDaCamada(tipo, porTema.Key, temas);
                // Builds a count per geometry kind for the dialog, e.g. "2 polígono(s), 1
                // linha(s)". Any kind other than Polygon or Line is labelled as points.
                var resumoTipos = string.Join(", ", porTema.GroupBy(o => o.Feicao.Tipo)
                    .Select(g => g.Count() + " " + (g.Key == "Polygon" ? "polígono(s)" : g.Key == "Line" ? "linha(s)" : "ponto(s)")));
                string tema, classe;
                // Cancelling the dialog skips only this group; the other groups of the same portal
                // layer still get their own dialog.
                using (var f = new TemaForm(tipo, porTema.Key, porTema.Count(), resumoTipos, temas, sugestao))
                    if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f) != System.Windows.Forms.DialogResult.OK)
                    {
                        Ed.WriteMessage($"\n{porTema.Key}: {porTema.Count()} objeto(s) novo(s) não enviado(s) (escolha sua).");
                        continue;
                    }
                    else { tema = f.Tema; classe = f.Classe; }

                foreach (var o in porTema)
                {
                    // Geometria que o portal não aceita (ex.: linha em camada
                    // de polígono) é recusada OBJETO A OBJETO — não derruba o
                    // lote nem desiste da camada.
                    var recusa = TransactionBuilder.Recusa(desc, o.Feicao.Tipo);
                    // Recusa returns null when the layer accepts the geometry kind. Otherwise it
                    // returns a reason text, printed here with the entity handle in hex.
                    if (recusa != null)
                    {
                        Ed.WriteMessage($"\n  objeto {o.Handle:X}: não enviado ({recusa}).");
                        continue;
                    }
                    // Attributes are written into the feature object itself, so Vincular later
                    // copies the same tema and classe into the session. Classe is only set when
                    // the layer description lists that field.
                    o.Feicao.Atributos["tema"] = tema;
                    if (desc.Campos.Contains("classe")) o.Feicao.Atributos["classe"] = classe;
                    escolhidos.Add(o);
                }
            }
            // When every group was cancelled or refused, no transaction is sent for this layer.
            if (escolhidos.Count == 0) continue;

            // Cada camada é uma transação; os ids gravados vêm na resposta.
            var xml = TransactionBuilder.MontarInsercoes(desc, georef.Epsg, escolhidos.Select(o => o.Feicao));
            Diag.M($"GMENVIAR insert {tipo}: {escolhidos.Count} objeto(s)");
            // This call is not wrapped in try/catch here, so an exception from it leaves the
            // method before the remaining layers are tried.
            var r = await PluginApp.Wfs.EnviarTransactionAsync(xml);
            Ed.WriteMessage($"\n{tipo}: {r.Inseridos} objeto(s) novo(s) gravado(s) no portal.");
            // The total counts what the portal reports as inserted, not how many objects were
            // sent.
            gravados += r.Inseridos;
            Vincular(sessao, tipo, escolhidos, r.IdsInseridos);
        }
        return gravados;
    }

    /// <summary>
    /// Entidades sem XDATA que caem em alguma das camadas baixadas e com feição
    /// a escrever. Entidades da camada de rótulos ficam de fora.
    /// </summary>
    private Dictionary<string, List<ObjetoNovo>> ColetarNovos(List<string> tipos, GeorefTransform georef)
    {
        // Maps each portal layer name to its new objects, compared ignoring case.
        var map = new Dictionary<string, List<ObjetoNovo>>(StringComparer.OrdinalIgnoreCase);
        // uma camada pode aninhar outra; vale sempre a mais específica
        // (BASE_ADM_MUNI_HIDRO contém BASE_ADM_MUNI) — senão o objeto deste
        // ganha o gmlId de outro.
        var camadas = tipos.Select(t => (Tipo: t, Camada: GeoJsonFactory.CamadaPara(t))).OrderByDescending(b => b.Camada.Length).ToList();
        var doc = ZApp.DocumentManager.MdiActiveDocument;
        // The document lock and the transaction are disposed at method end. The transaction is
        // committed even though it only reads.
        using var tr = doc.LockDocument();
        using var trans = doc.Database.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)trans.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            if (trans.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;
            // Entities on any layer ending in _ROTULOS are skipped, whatever portal layer prefix
            // they carry.
            if (ent.Layer.EndsWith("_ROTULOS", StringComparison.OrdinalIgnoreCase)) continue;

            // a camada do desenho tem de casar com uma camada baixada.
            var alvo = camadas.FirstOrDefault(c => string.Equals(ent.Layer, c.Camada, StringComparison.OrdinalIgnoreCase)
                                               || ent.Layer.StartsWith(c.Camada + "_", StringComparison.OrdinalIgnoreCase));
            // alvo is a value tuple, so "no match" shows up as a null Tipo rather than a null
            // result.
            if (alvo.Tipo == null) continue;
            // An entity that already carries a gmlId in XDATA is not new and is skipped.
            if (XDataHelper.LerGmlId(ent) != null) continue;

            var feicao = Converter(ent, georef);
            if (feicao == null) continue;
            // The handle is kept as its numeric value so Vincular can reopen the entity in a later
            // transaction.
            feicao.Handle = ent.Handle.Value;
            if (!map.TryGetValue(alvo.Tipo, out var lista)) map[alvo.Tipo] = lista = new List<ObjetoNovo>();
            lista.Add(new ObjetoNovo { Handle = feicao.Handle, Camada = ent.Layer, Feicao = feicao });
        }
        trans.Commit();
        return map;
    }

    /// <summary>Entidade → feição em CRS de origem.</summary>
    private static NovaFeicao Converter(Entity ent, GeorefTransform g)
    {
        // Local helper: each drawing point goes through the georeference to world coordinates with
        // Z fixed at 0. Only X and Y are kept.
        double[] P(double x, double y) { var m = g.DesenhoParaMundo(x, y, 0); return new[] { m.Item1, m.Item2 }; }
        var f = new NovaFeicao();
        // Only vertex positions are read, so an arc segment of a polyline is taken as a straight
        // line between its vertices. A closed polyline with 3 or more vertices becomes a polygon;
        // an open one, or a closed one with two vertices, becomes a line.
        if (ent is Polyline pl && pl.NumberOfVertices >= 2)
        {
            var pts = new List<double[]>();
            for (int i = 0; i < pl.NumberOfVertices; i++) { var p = pl.GetPoint2dAt(i); pts.Add(P(p.X, p.Y)); }
            f.Tipo = pl.Closed && pts.Count >= 3 ? "Polygon" : "Line";
            f.Partes.Add(pts);
            return f;
        }
        // A Line gives a two-point line and a DBPoint a single-point part. Every other entity type
        // returns null and is left out by ColetarNovos.
        if (ent is Line ln)
        {
            f.Tipo = "Line";
            f.Partes.Add(new List<double[]> { P(ln.StartPoint.X, ln.StartPoint.Y), P(ln.EndPoint.X, ln.EndPoint.Y) });
            return f;
        }
        if (ent is DBPoint dp)
        {
            f.Tipo = "Point";
            f.Partes.Add(new List<double[]> { P(dp.Position.X, dp.Position.Y) });
            return f;
        }
        return null; // demais entidades não são convertidas
    }

    /// <summary>
    /// INSERT respondido pelo portal: damos o XDATA na entidade do desenho e
    /// registramos na sessão em nome do que foi gravado (o gmlId entregue é o
    /// definitivo).
    /// </summary>
    private void Vincular(SessaoEdicao sessao, string tipo, List<ObjetoNovo> enviados, List<string> ids)
    {
        // O portal recebe os objetos em ORDEM e devolve os ids nessa mesma ordem.
        if (ids.Count != enviados.Count) Diag.M($"GMENVIAR insert {tipo}: {enviados.Count} enviados, {ids.Count} ids devolvidos");
        // Pairs sent objects with ids by index, up to the shorter list. For example, 5 sent and 4
        // ids returned links the first 4, and the fifth stays without XDATA. The mismatch is only
        // logged.
        var doc = ZApp.DocumentManager.MdiActiveDocument;
        using var tr = doc.LockDocument();
        using var t = doc.Database.TransactionManager.StartTransaction();
        for (int i = 0; i < enviados.Count && i < ids.Count; i++)
        {
            var o = enviados[i];
            // Each linked feature is recorded as unchanged, with a copy of the attributes and the
            // current UTC time.
            var f = new GeoFeature
            {
                GmlId = ids[i],
                Camada = tipo,
                Municipio = PluginApp.MunicipioAtual,
                Atributos = new Dictionary<string, object>(o.Feicao.Atributos),
                TimestampDownload = DateTime.UtcNow,
                Estado = EstadoFeature.Inalterado,
                EntityHandle = o.Handle
            };
            // The attribute hash is taken from the copied dictionary, so it reflects exactly what
            // was sent, tema and classe included.
            f.HashSnapshot = WfsClient.HashAtributos(f.Atributos);
            try
            {
                // A handle that no longer resolves, or an entity that cannot be opened for write,
                // throws. The catch logs it and the loop goes on.
                var id = doc.Database.GetObjectId(false, new Handle(o.Handle), 0);
                var ent = (Entity)t.GetObject(id, OpenMode.ForWrite);
                XDataHelper.AplicarXData(t, ent, f);
                // A entidade passa para a camada que corresponde à feição gravada.
                var camada = GeoJsonFactory.CamadaDaFeicao(f);
                // The layer derived from the saved feature may differ from the one the user drew
                // on. The target layer is created first if the drawing lacks it, then the entity
                // is moved.
                if (!string.Equals(ent.Layer, camada, StringComparison.OrdinalIgnoreCase))
                {
                    EntityFactory.GarantirCamada(t, doc.Database, camada);
                    ent.Layer = camada;
                }
            }
            catch (Exception e) { Diag.M("GMENVIAR vincular " + ids[i] + ": " + e.Message); }
            // Runs even when the entity step failed, so the session still holds the feature under
            // its new id.
            sessao.Features[f.GmlId] = f;
        }
        // One commit for all entities of this portal layer.
        t.Commit();
    }

    [CommandMethod("GMIMPORTAR")]
    public async void ImportarDados()
    {
        // The command method is async void, so exceptions are caught here and passed to Erro
        // instead of escaping the command.
        try { await Importar(); }
        catch (Exception e) { Erro(e); }
    }

    // ---------- exportar ----------

    [CommandMethod("GMEXPORTAR")]
    public async void ExportarDados()
    {
        // Same pattern: exceptions from Exportar are reported through Erro.
        try { await Exportar(); }
        catch (Exception ex) { Erro(ex); }
    }

    /// <summary>
    /// Se a vista atual está fora da área válida do fuso UTM do desenho,
    /// enquadra nas camadas do município ou, sem elas, no próprio fuso.
    /// </summary>
    private static void EnquadrarNoFuso(GeorefTransform georef)
    {
        // Any exception, from the view, projection or zoom calls, is swallowed and the view stays
        // as it was.
        try
        {
            // AreaValida gives the zone's valid rectangle in projected metres, plus the zone
            // number and hemisphere. A code it does not accept ends the method with the view
            // unchanged.
            if (!ProjecaoUtm.AreaValida(georef.Epsg, out var minX, out var minY, out var maxX, out var maxY, out var fuso, out var sul)) return;

            double cx, cy, largura;
            using (var vista = ZApp.DocumentManager.MdiActiveDocument.Editor.GetCurrentView())
            {
                cx = vista.CenterPoint.X;
                cy = vista.CenterPoint.Y;
                largura = vista.Width;
            }
            var centro = georef.DesenhoParaMundo(cx, cy, 0);
            double mx = centro.Item1, my = centro.Item2;
            // The view is left alone when its centre, in world coordinates, lies inside the zone
            // and its width is under three zone widths. For example, with a zone 600000 m wide, a
            // view 2000000 m wide is reframed even when centred.
            if (mx >= minX && mx <= maxX && my >= minY && my <= maxY && largura < (maxX - minX) * 3) return;

            Bbox ext = null;
            // Builds the union of the datasets' geographic boxes. Each box's four lon/lat corners
            // are projected into the drawing's CRS, and corners that fail to project or fall
            // outside the zone are dropped.
            foreach (var ds in PluginApp.Datasets ?? Enumerable.Empty<DatasetGeoNode>())
            {
                var bb = ds.BboxGeografico;
                if (bb == null) continue;
                foreach (var (lon, lat) in new[] { (bb.MinX, bb.MinY), (bb.MaxX, bb.MinY), (bb.MaxX, bb.MaxY), (bb.MinX, bb.MaxY) })
                {
                    if (!ProjecaoUtm.TentarProjetar(georef.Epsg, lon, lat, out var x, out var y)) continue;
                    if (x < minX || x > maxX || y < minY || y > maxY) continue;
                    if (ext == null)
                        ext = new Bbox { MinX = x, MinY = y, MaxX = x, MaxY = y };
                    else
                    {
                        ext.MinX = Math.Min(ext.MinX, x);
                        ext.MinY = Math.Min(ext.MinY, y);
                        ext.MaxX = Math.Max(ext.MaxX, x);
                        ext.MaxY = Math.Max(ext.MaxY, y);
                    }
                }
            }

            string onde;
            // A union with zero width or height, such as a single kept corner, is not used. The
            // fallback is a fixed box chosen by hemisphere.
            if (ext != null && ext.MaxX > ext.MinX && ext.MaxY > ext.MinY)
                onde = "nas camadas do município";
            else
            {
                ext = sul
                    ? new Bbox { MinX = 166000, MinY = 6100000, MaxX = 834000, MaxY = 10000000 }
                    : new Bbox { MinX = 166000, MinY = 0, MaxX = 834000, MaxY = 4000000 };
                // The message names the zone, the hemisphere letter and the central meridian
                // rounded to whole degrees.
                onde = $"no fuso {fuso}{(sul ? "S" : "N")} (meridiano central {ProjecaoUtm.MeridianoCentral(georef.Epsg):0}°)";
            }
            ZoomParaExtensao(ext, georef);
            Ed.WriteMessage("\n  vista estava fora do fuso — enquadrada " + onde + ". Aproxime o zoom para ver os detalhes.");
        }
        catch { }
    }

    /// <summary>
    /// EPSG em que o servidor oferece o raster: o primeiro projetado da lista
    /// (fora 4326/3857/900913); senão, o padrão.
    /// </summary>
    private static int EpsgDoRaster(string camada, int padrao)
    {
        try
        {
            // When Capabilities is null, has no entry for the layer or throws, the default is
            // returned.
            var lista = PluginApp.Capabilities?.CrsDisponiveis(camada)?.ToList();
            if (lista != null && lista.Count > 0)
            {
                // FirstOrDefault yields 0 when every offered code is one of the three excluded
                // ones. For example, [4326, 3857] gives the default, while [4326, 31982] gives
                // 31982.
                int epsg = lista.FirstOrDefault(e => e != 4326 && e != 3857 && e != 900913);
                return epsg != 0 ? epsg : padrao;
            }
        }
        catch { }
        return padrao;
    }

    /// <summary>
    /// Reads the drawing's georeference and applies the unit rule to it.
    /// </summary>
    private static void GarantirMetros()
    {
        GarantirUnidade(LerGeoref());
    }

    /// <summary>
    /// Desenho em CRS geográfico só recebe o aviso; em CRS projetado a
    /// unidade do desenho passa a ser metros.
    /// </summary>
    internal static void GarantirUnidade(GeorefTransform georef)
    {
        try
        {
            // Without a georeference, the catalog's default code is checked instead.
            int epsg = georef?.Epsg ?? CrsCatalog.CodigoPadrao;
            // Only these four codes count as degree-based; any other code, known or not, is
            // treated as projected in metres.
            bool emGraus = epsg == 4326 || epsg == 4674 || epsg == 4618 || epsg == 4989;
            if (emGraus)
            {
                Ed.WriteMessage($"\n  ⚠ o desenho está georreferenciado em EPSG:{epsg} (graus). Use um CRS projetado em metros (ex.: SIRGAS 2000 / UTM 22S = EPSG:31982) em \"Sistema de Coordenadas\".");
                return;
            }
            // INSUNITS 6 is metres, as NomeInsUnits lists. Only a different value is rewritten and
            // reported, so repeated calls print nothing. Failures to read or set the variable are
            // swallowed by the catch.
            int atual = Convert.ToInt32(ZApp.GetSystemVariable("INSUNITS"));
            if (atual != 6)
            {
                ZApp.SetSystemVariable("INSUNITS", (short)6);
                Ed.WriteMessage($"\n  unidade do desenho ajustada para METROS ({NomeInsUnits(atual)} → EPSG:{epsg}).");
            }
        }
        catch { }
    }

    /// <summary>
    /// Maps INSUNITS values 0 to 7 to names for the message; any other value prints as "unidade"
    /// followed by the number.
    /// </summary>
    private static string NomeInsUnits(int u) => u switch
    {
        0 => "sem unidade",
        1 => "polegadas",
        2 => "pés",
        3 => "milhas",
        4 => "milímetros",
        5 => "centímetros",
        6 => "metros",
        7 => "quilômetros",
        _ => "unidade " + u
    };

    private static void ZoomParaExtensao(Bbox ext, GeorefTransform georef)
    {
        try
        {
            var ed = ZApp.DocumentManager.MdiActiveDocument.Editor;
            // Both corners are converted separately and then ordered with min/max. This keeps the
            // rectangle correct even if the transform swaps which corner ends up lower-left.
            var p1 = georef.MundoParaDesenho(ext.MinX, ext.MinY, 0);
            var p2 = georef.MundoParaDesenho(ext.MaxX, ext.MaxY, 0);
            double minX = Math.Min(p1.Item1, p2.Item1);
            double maxX = Math.Max(p1.Item1, p2.Item1);
            double minY = Math.Min(p1.Item2, p2.Item2);
            double maxY = Math.Max(p1.Item2, p2.Item2);
            double largura = maxX - minX;
            double altura = maxY - minY;
            // An extent that collapses to a line or a point in drawing units is not zoomed to.
            if (largura <= 0 || altura <= 0) return;

            using (var vista = new ViewTableRecord())
            {
                vista.CenterPoint = new Point2d((minX + maxX) / 2, (minY + maxY) / 2);
                // The 1.06 factor adds a 3% margin on each side; an extent 1000 units wide gives a
                // view 1060 wide.
                vista.Width = largura * 1.06;
                vista.Height = altura * 1.06;
                ed.SetCurrentView(vista);
                // A failed regen is ignored, since the view has already been set.
                try { ed.Regen(); } catch { }
            }
        }
        catch { }
    }

    [CommandMethod("GMTILEDIAG")]
    public void TileDiag()
    {
        // Prints the tile map counters, only after the license check passes.
        if (!Licenciamento.LicencaGuarda.Ok()) return;
        Ed.WriteMessage("\nGeoMunicípios · mapa de tiles"
            + "\n  ativo    : " + MapaTiles.Ativo
            + "\n  tiles    : " + MapaTiles.Quantidade
            + "\n  colocados: " + MapaTiles.Colocados
            + "\n  falhas   : " + MapaTiles.Falhas
            + "\n  nivel    : " + (MapaTiles.UltimoNivel ?? "-")
            + "\n  ult.falha: " + (MapaTiles.UltimaFalha ?? "-")
            + "\n");
    }

    private static int EscolherCrsOrigem(int sugestao)
    {
        // Returns 0 when the dialog is cancelled or nothing is selected, so callers can treat a
        // non-positive code as "stop".
        using (var f = new CrsForm(sugestao))
        {
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f) != System.Windows.Forms.DialogResult.OK) return 0;
            return f.Selecionado?.Codigo ?? 0;
        }
    }

    /// <summary>Camada vetorial: escolhe o que enviar, exporta pra GeoPackage e publica.</summary>
    private async Task EnviarCamadaAsync()
    {
        // Checks the license, the format engine and the target CRS, in that order. A non-positive
        // EPSG ends the command.
        if (!LicencaGuarda.Ok()) return;
        if (!MotorFormatosOk("Enviar Camada")) return;
        int epsg = SistemaParaEnviar("Enviar Camada");
        if (epsg <= 0) return;

        // The index follows the button order. Cancelar, or any other result, falls through to the
        // return below.
        int qual = Mensagem.Escolher(null,
            "O que você quer enviar ao portal?",
            "Enviar Camada", Mensagem.Tipo.Pergunta,
            "Seleção na tela", "Uma camada", "Todo o desenho", "Cancelar");
        List<ObjectId> ids;
        string nomeSugerido;
        if (qual == 0) { ids = PedirSelecao(); nomeSugerido = NomeDesenho(); }
        else if (qual == 1)
        {
            ids = PedirCamada();
            // For a single layer, the suggested name is the layer of the first picked entity. With
            // nothing picked it stays null, and the empty check below ends the command.
            nomeSugerido = ids != null && ids.Count > 0 ? CamadaDe(ids[0]) : null;
        }
        else if (qual == 2) { ids = PedirTudo(); nomeSugerido = NomeDesenho(); }
        else return;

        if (ids == null || ids.Count == 0)
        {
            Mensagem.Mostrar(null, "Nada selecionado para enviar.", "Enviar Camada", Mensagem.Tipo.Aviso);
            return;
        }

        GeorefTransform gt = LerGeoref();
        string pasta = PastaTemporariaEnvio();
        string gpkg = Path.Combine(pasta, ArquivoSeguro(nomeSugerido) + ".gpkg");
        string geojson = Path.Combine(pasta, "entidades.geojson");
        // Writes the picked entities as GeoJSON in the temporary folder and returns how many
        // features were written. Zero means nothing the portal accepts, and the folder is cleared
        // before leaving.
        int qtd = GerarGeoJson(ids, gt, geojson);
        if (qtd == 0)
        {
            Mensagem.Mostrar(null, "Nenhuma geometria que o portal aceite na seleção (pontos, linhas, polilinhas, círculos, textos).",
                "Enviar Camada", Mensagem.Tipo.Aviso);
            LimparPasta(pasta);
            return;
        }
        var crs = CrsCatalog.Buscar(epsg);

        await EnviarAoPortalAsync("Enviar Camada", "camada",
            $"{qtd} feição(ões) · GeoPackage · EPSG:{epsg} {crs?.Nome}",
            nomeSugerido, null,
            ("Gerando o GeoPackage", async (pt, ct) =>
            {
                // Runs only inside the upload flow, with the same EPSG as source and target, so
                // coordinates are not reprojected. The GeoPackage is sent under the form field
                // base_file.
                await OgrExterno.ExportarAsync(geojson, "GPKG", gpkg, epsg, epsg, ct);
                return new List<ArquivoEnvio> { new ArquivoEnvio("base_file", gpkg) };
            }), pasta, null);
    }

    /// <summary>Ortofoto: GeoTIFF de um arquivo do disco (preferido) ou da imagem inserida no desenho.</summary>
    private async Task EnviarOrtofotoAsync()
    {
        if (!LicencaGuarda.Ok()) return;
        if (!MotorFormatosOk("Enviar Ortofoto")) return;

        int origem = Mensagem.Escolher(null,
            "De onde vem a imagem?\n\nAceita GeoTIFF/TIF, JP2 e outras imagens georreferenciadas.",
            "Enviar Ortofoto", Mensagem.Tipo.Pergunta,
            "Arquivo do disco", "Imagem inserida no desenho", "Cancelar");
        string arquivo;
        double[] limites = null; // recorte em m, x1 y1 x2 y2
        // Index 0 picks a file from disk and 1 uses an image inserted in the drawing, which also
        // supplies a clip window. Anything else cancels.
        if (origem == 0)
        {
            arquivo = EscolherArquivo("Enviar Ortofoto",
                "Imagens georreferenciadas (*.tif;*.tiff;*.jp2;*.j2k;*.png;*.jpg;*.jpeg;*.ecw;*.img)|*.tif;*.tiff;*.jp2;*.j2k;*.png;*.jpg;*.jpeg;*.ecw;*.img|Todos os arquivos (*.*)|*.*");
            if (arquivo == null) return;
        }
        else if (origem == 1)
        {
            var img = PedirImagemDoDesenho();
            if (img.arquivo == null) return;
            arquivo = img.arquivo;
            limites = img.janela;
        }
        else return;

        // 1. lê a imagem no GDAL (com progresso; cancelar sai sem mensagem)
        InfoRaster info;
        try
        {
            // Reading runs with a progress dialog. Cancelling raises OperationCanceledException
            // and ends the command with no message; other errors are shown to the user.
            info = await ComProgressoGdal("Enviar Ortofoto", "lendo " + Path.GetFileName(arquivo), "Lendo a imagem (GDAL)",
                ct => OgrExterno.InfoRasterAsync(arquivo, ct));
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            Mensagem.Mostrar(null, "Não consegui ler a imagem:\n" + ex.Message, "Enviar Ortofoto", Mensagem.Tipo.Erro);
            return;
        }

        // 2. CRS
        int epsg = info.Epsg;
        // Imagem inserida no desenho sem georreferência própria: a posição vem do desenho e o sistema é pedido.
        bool vemDoDesenho = limites != null && (!info.Georreferenciado || info.Epsg <= 0);
        // The CRS is asked for when the image comes from the drawing without its own georeference,
        // or when GDAL found no EPSG code.
        if (vemDoDesenho || epsg <= 0)
        {
            epsg = SistemaParaEnviar("Enviar Ortofoto");
            if (epsg <= 0) return;
        }

        // 3. Sem georreferência e fora do desenho não há como posicionar a imagem.
        if (!info.Georreferenciado && !vemDoDesenho)
        {
            Mensagem.Mostrar(null, "Esta imagem não tem posição no mapa (não é georreferenciada).\n\nInsira a imagem no desenho, posicione-a no lugar certo e escolha \"Imagem inserida no desenho\".",
                "Enviar Ortofoto", Mensagem.Tipo.Aviso);
            return;
        }
        // An image with its own georeference keeps its own placement, so the drawing window is
        // dropped and no clip is applied.
        if (!vemDoDesenho) limites = null;

        // 4. Já é GeoTIFF certinho? Manda o arquivo como está, sem conversão.
        bool jaPronto = info.Driver == "GTiff" && info.Epsg > 0 && limites == null
            && (Path.GetExtension(arquivo).Equals(".tif", StringComparison.OrdinalIgnoreCase)
                || Path.GetExtension(arquivo).Equals(".tiff", StringComparison.OrdinalIgnoreCase));

        // Example: a .tif read as GTiff with a detected EPSG and no window is sent as it is. A
        // .jp2, or a drawing image without its own georeference, is converted into this folder.
        string pasta = PastaTemporariaEnvio();
        string nome = Path.GetFileNameWithoutExtension(arquivo);

        var crs = CrsCatalog.Buscar(epsg);
        // Summary shown before sending: file name, pixel size, file size, and the chosen EPSG with
        // its catalog name when known.
        string sistemaInfo =
            $"{Path.GetFileName(arquivo)} · {info.Largura} x {info.Altura} px · {Tamanho(new FileInfo(arquivo).Length)} · EPSG:{epsg} {crs?.Nome}";
        string aviso = jaPronto ? null : "A imagem será convertida para GeoTIFF (formato que o portal publica) antes do envio.";

        // Copy of the clip window, captured by the conversion step below.
        double[] lim = limites;
        await EnviarAoPortalAsync("Enviar Ortofoto", "ortofoto", sistemaInfo,
            nome, aviso,
            ("Convertendo para GeoTIFF", async (pt, ct) =>
            {
                // A ready file is uploaded from its original path. Otherwise GDAL writes a GeoTIFF
                // named after the source, clipped to the window if there is one, and reports
                // percent progress.
                if (jaPronto) return new List<ArquivoEnvio> { new ArquivoEnvio("base_file", arquivo) };
                string tif = Path.Combine(pasta, ArquivoSeguro(nome) + ".tif");
                await OgrExterno.GeoTiffAsync(arquivo, tif, epsg, lim, new Progress<int>(p => pt.Pct(p)), ct);
                return new List<ArquivoEnvio> { new ArquivoEnvio("base_file", tif) };
            }),
            pasta, null);
    }
}
