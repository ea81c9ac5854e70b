/*
 * Links drawing entities to photo bubbles and imports a portal tree registry into the drawing.
 * PlantarMarcadores reads a manifest's "bubbles" array, clears the photo layer in model space and
 * draws one marker per bubble, each tagged with XData holding its index. AbrirFotoLoop reads that
 * index back through LerIndiceBolha and hands it to the palette together with the current E57,
 * data and viewer fields. CadastroArvoresNoDesenho downloads a tree layer, projects each feature,
 * prepares one block per species the catalogue knows, and then replaces the previous import with
 * blocks or points. BricscadAntesV26 caches the host's major version in a shared static field.
 */
using System.Diagnostics;
using System.Globalization;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Application = global::Autodesk.AutoCAD.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    /// <summary>Pede um clique numa bolha e abre a foto dela.</summary>
    void AbrirFotoLoop(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        var ed = doc.Editor;
        var pso = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions("\nClique numa bolha para abrir a foto: ");
        pso.SetRejectMessage("\nSelecione um marcador de bolha.");
        pso.AllowNone = false;
        var r = ed.GetEntity(pso);
        // Cancel, Escape or an empty pick ends the loop quietly with no message.
        if (r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

        // A negative index covers every case that is not a bubble: no entity, no XData under
        // AppFoto, no integer in it, or an exception.
        int idx = LerIndiceBolha(doc, r.ObjectId);
        if (idx < 0) { ed.WriteMessage("\nEssa entidade não é uma bolha. Clique num marcador da camada \"Fotos (Bubbles E57)\"."); return; }

        // The null-forgiving operators assume the current E57, data and viewer fields are already
        // filled before this runs.
        PaletaBolhas.Mostrar(_e57Atual!, _dataAtual!, _viewerAtual!, idx);
        ed.WriteMessage($"\nAbrindo bolha #{idx}. (rode GMFOTO/\"Abrir Foto\" p/ abrir outra)");
    }

    int LerIndiceBolha(Autodesk.AutoCAD.ApplicationServices.Document doc, Autodesk.AutoCAD.DatabaseServices.ObjectId id)
    {
        // Any failure while opening or reading the entity is swallowed, and the method falls
        // through to -1.
        try
        {
            using var tr = doc.Database.TransactionManager.StartTransaction();
            var ent = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
            // Only entities carrying XData under the AppFoto application name are bubbles; for any
            // other entity this is null.
            var xd = ent?.GetXDataForApplication(AppFoto);
            if (xd != null)
            {
                var re = xd.GetEnumerator();
                while (re.MoveNext())
                {
                    var tv = re.Current;
                    // The first 32-bit integer (DXF 1071) is taken as the index, matching the pair
                    // PlantarMarcadores writes. Returning here disposes the read-only transaction
                    // without a commit, which loses nothing.
                    if (tv.TypeCode == (int)Autodesk.AutoCAD.DatabaseServices.DxfCode.ExtendedDataInteger32)
                        return Convert.ToInt32(tv.Value);
                }
            }
            // Reached only when no integer was found; the commit just closes the read.
            tr.Commit();
        }
        catch { }
        return -1;
    }

    int PlantarMarcadores(Autodesk.AutoCAD.ApplicationServices.Document doc, string manifesto)
    {
        // If the manifest has no "bubbles" array, the method returns 0 before locking or changing
        // the drawing.
        var man = System.IO.File.ReadAllText(manifesto);
        var arr = JObject.Parse(man)["bubbles"] as JArray;
        if (arr == null) return 0;

        var db = doc.Database;
        int criadas = 0;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The layer and the registered application must exist before XData under AppFoto is
            // written to new entities, so both are created on demand in the same transaction.
            var lt = (Autodesk.AutoCAD.DatabaseServices.LayerTable)tr.GetObject(db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
            if (!lt.Has(CamadaFotos))
            { var l = new Autodesk.AutoCAD.DatabaseServices.LayerTableRecord { Name = CamadaFotos, Color = CorFoto }; lt.Add(l); tr.AddNewlyCreatedDBObject(l, true); }
            var rat = (Autodesk.AutoCAD.DatabaseServices.RegAppTable)tr.GetObject(db.RegAppTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
            if (!rat.Has(AppFoto))
            { var a = new Autodesk.AutoCAD.DatabaseServices.RegAppTableRecord { Name = AppFoto }; rat.Add(a); tr.AddNewlyCreatedDBObject(a, true); }

            var btr = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db), Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);

            // Old markers are gathered into a separate list first so the model-space enumeration
            // is not changed while it is still running.
            var velhas = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            foreach (var id in btr)
            { var e = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity; if (e != null && e.Layer == CamadaFotos) velhas.Add(id); }
            // Each erase failure is ignored so that one bad entity does not stop the others from
            // being cleared.
            foreach (var id in velhas) { try { var e = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.Entity; e!.Erase(); } catch { } }

            // Manifest coordinates and the radius are in metres, so both are multiplied by the
            // drawing's unit scale; with s = 1000, the radius becomes 300.
            double s = EscalaMetros(db);
            double raio = 0.30 * s;

            foreach (var t in arr)
            {
                int idx = (int)t["indice"]!;
                var o = t["origem"];
                // Bubbles without an "origem" get no marker and are not counted.
                if (o == null) continue;
                var p = new Autodesk.AutoCAD.Geometry.Point3d((double)o["x"]! * s, (double)o["y"]! * s, (double)o["z"]! * s);
                Autodesk.AutoCAD.DatabaseServices.Entity? ent = null;
                try
                {
                    // The sphere is built centred on the origin and then moved to p by a
                    // displacement.
                    var sol = new Autodesk.AutoCAD.DatabaseServices.Solid3d();
                    sol.CreateSphere(raio);
                    btr.AppendEntity(sol); tr.AddNewlyCreatedDBObject(sol, true);
                    sol.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(p - Autodesk.AutoCAD.Geometry.Point3d.Origin));
                    // Transparency is optional; a failure here keeps the sphere opaque and does
                    // not switch to the circle fallback.
                    try { sol.Transparency = new Autodesk.AutoCAD.Colors.Transparency(140); } catch { }
                    ent = sol;
                }
                catch
                {
                    // If creating the sphere fails, a flat circle in the XY plane with 1.2 times
                    // the radius marks the bubble instead.
                    var c = new Autodesk.AutoCAD.DatabaseServices.Circle(p, Autodesk.AutoCAD.Geometry.Vector3d.ZAxis, 1.2 * raio);
                    btr.AppendEntity(c); tr.AddNewlyCreatedDBObject(c, true); ent = c;
                }
                ent.Color = CorFoto;
                try { ent.Layer = CamadaFotos; } catch { }
                // The XData pairs the application name (1001) with the bubble index (1071), which
                // is the pair LerIndiceBolha looks for.
                ent.XData = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer(
                    new Autodesk.AutoCAD.DatabaseServices.TypedValue(1001, AppFoto),
                    new Autodesk.AutoCAD.DatabaseServices.TypedValue(1071, idx));
                criadas++;
            }
            tr.Commit();
        }
        return criadas;
    }

    /// <summary>True se o BricsCAD em execução é anterior à V26.</summary>
    static bool BricscadAntesV26()
    {
        // A negative value means the version has not been read yet, so the process is queried only
        // once.
        if (_bricscadMaior < 0)
        {
            // The major part of the main module's file version is used; a null module or an
            // exception stores 0.
            try { _bricscadMaior = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileVersionInfo.FileMajorPart ?? 0; }
            catch { _bricscadMaior = 0; }
        }
        // Zero counts as unknown and gives false. A major version of 25 gives true, and 26 gives
        // false.
        return _bricscadMaior > 0 && _bricscadMaior < 26;
    }

    /// <summary>Cadastro de árvores do portal no desenho: bloco 3D da espécie quando o catálogo a conhece, ponto nos
    /// demais; o estado vai na ficha.</summary>
    [Autodesk.AutoCAD.Runtime.CommandMethod("GMCADARVORES")]
    public async void CadastroArvoresNoDesenho()
    {
        try
        {
            // Licence and drawing checks come first, so nothing is downloaded when either one
            // fails.
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            if (!Conferir()) return;
            var geo = LerGeoref();
            int epsg = geo.Epsg;
            // The trailing slash is stripped so later paths can be appended with their own leading
            // slash.
            var portal = (PluginApp.UrlAtual ?? "https://portal.example").TrimEnd('/');
            var veg = new VegetacaoClient(PluginApp.Auth!);
            Ed.WriteMessage("\nGeoMunicípios · cadastro de árvores: lendo as camadas do portal...");
            var camadas = await veg.CadastroCamadasAsync();
            if (camadas.Count == 0) { Ed.WriteMessage("\n  Não há camada de cadastro de árvores para a sua conta neste portal.\n"); return; }
            CamadaCadastroArvores? cam;
            // A single layer is used without asking. With several, the layer whose municipality
            // slug matches the drawing's municipality is picked, and the user is prompted only
            // when there is no match.
            if (camadas.Count == 1) cam = camadas[0];
            else
            {
                var muns = await veg.MunicipiosAsync();
                var muni = MunicipioDoDesenho(muns, geo, epsg);
                cam = muni != null ? camadas.FirstOrDefault(c => c.Municipio == muni.Slug) : null;
                if (cam == null)
                {
                    var po = new Autodesk.AutoCAD.EditorInput.PromptKeywordOptions("\nCadastro de árvores de qual município");
                    // Keywords are the numbers 1 to n; answering "2" selects camadas[1].
                    for (int i = 0; i < camadas.Count; i++) { Ed.WriteMessage($"\n  {i + 1} - {camadas[i].Titulo}"); po.Keywords.Add((i + 1).ToString()); }
                    po.Keywords.Default = "1";
                    var prok = Ed.GetKeywords(po);
                    if (prok.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
                    cam = camadas[int.Parse(prok.StringResult) - 1];
                }
            }
            Ed.WriteMessage("\n  baixando " + cam.Titulo + "...");
            var gj = await veg.CadastroArvoresAsync(cam.Camada);
            var feats = new List<ArvoreWeb>();
            foreach (var f in (gj["features"] as JArray ?? new JArray()).OfType<JObject>())
            {
                // Point geometry with at least an x and a y in GeoJSON order is required; features
                // that cannot be projected to the drawing's EPSG are dropped and never counted.
                var coords = f["geometry"]?["coordinates"] as JArray;
                if (coords == null || coords.Count < 2) continue;
                if (!ProjecaoUtm.TentarProjetar(epsg, (double)coords[0]!, (double)coords[1]!, out double E, out double N)) continue;
                var attrs = (f["properties"] as JObject ?? new JObject()).Properties().ToDictionary(p => p.Name, p => (object?)p.Value);
                var idVeio = (string?)f["id"] ?? "";
                // Only the text after the last dot of the feature id is kept, so "arvores.123"
                // becomes "123"; an id without a dot is kept whole.
                attrs["__fid"] = idVeio.Contains('.') ? idVeio[(idVeio.LastIndexOf('.') + 1)..] : idVeio;
                feats.Add(new ArvoreWeb { Atributos = attrs, E = E, N = N });
            }
            if (feats.Count == 0) { Ed.WriteMessage($" nenhuma árvore cadastrada em {cam.Titulo}.\n"); return; }
            // Catálogo do portal + um bloco por espécie do cadastro
            var pasta = PastaVegPortal();
            var cat = await BaixarCatalogoVegAsync(portal, pasta);
            var porCient = new Dictionary<string, JToken>();
            // The catalogue is keyed by the first two words of the scientific name; on duplicates,
            // the first entry wins.
            foreach (var t in cat) { var k = DuasPrimeirasPalavras((string?)t["nome_cientifico"]); if (k.Length > 0 && !porCient.ContainsKey(k)) porCient[k] = t; }
            var blocos = new Dictionary<string, (string Bloco, string Arq, double Porte, double Copa, string EspId, string Origem)>();
            // A block is prepared only for species found in both the registry and the catalogue. A
            // species whose download fails is reported and is later drawn as a point.
            foreach (var k in feats.Select(f => DuasPrimeirasPalavras(Texto(f.Atributos, "nome_cientifico"))).Where(k => k.Length > 0 && porCient.ContainsKey(k)).Distinct())
            {
                var t = porCient[k];
                try
                {
                    var arq = await GarantirBlocoVegAsync(portal, pasta, t);
                    // Missing sizes fall back to a height of 8 m and a crown of copa_modelo_m,
                    // then copa_m.tipica, then 0.7 × height (5.6 m when the height is 8).
                    var porte = (double?)t["porte_m"] ?? 8; var copaM = (double?)t["copa_modelo_m"] ?? (double?)t["copa_m"]?["tipica"] ?? porte * 0.7; var espId = (string?)t["id"]!;
                    blocos[k] = (arq, VegBiblioteca.BlocoDe(new EspecieVeg { Id = espId }), porte, copaM, espId, (string?)t["origem"]!);
                }
                catch (Exception e) { Ed.WriteMessage("\n  ⚠ " + (string?)t["nome_comum"] + ": " + e.Message); }
            }
            EscreverCatalogoLocal(pasta, cat);
            var doc = Application.DocumentManager.MdiActiveDocument;
            // The previous registry import is erased first; its count appears in the summary as
            // replaced trees.
            var apagadas = ApagarCadastroAnterior(doc);
            int com3d = 0, viraPonto = 0;
            var contaEstado = new Dictionary<string, int>();
            var soPonto = new Dictionary<string, int>();
            foreach (var a in feats)
            {
                // Trees without an "estado" count as "bom", and this value also names the target
                // layer.
                var estado = Texto(a.Atributos, "estado") ?? "bom";
                var nomeCient = DuasPrimeirasPalavras(Texto(a.Atributos, "nome_cientifico"));
                contaEstado[estado] = contaEstado.TryGetValue(estado, out var c0) ? c0 + 1 : 1;
                var nec = Texto(a.Atributos, "necessidade");
                var ficha = new FichaPlanta
                {
                    NomeComum = Texto(a.Atributos, "nome_comum"), NomeCientifico = Texto(a.Atributos, "nome_cientifico"),
                    Origem = Texto(a.Atributos, "origem"), Municipio = cam.Municipio, Estado = estado,
                    Cadastro = cam.Camada + "#" + Texto(a.Atributos, "__fid"),
                    Situacao = nec == "plantio" ? "proposta" : nec == "remocao" ? "a_remover" : "existente"
                };
                // The registry has no elevation, so every tree is placed at height 0 in drawing
                // coordinates.
                var (wx, wy, cotaW) = geo.MundoParaDesenho(a.E, a.N, 0);
                var ehMorta = estado == "morta";
                // Dead trees always become points, even when their species has a block.
                if (!ehMorta && blocos.TryGetValue(nomeCient, out var bli))
                {
                    ficha.Especie = bli.EspId; ficha.PorteBloco = bli.Porte; ficha.CopaBloco = bli.Copa;
                    if (string.IsNullOrEmpty(ficha.Origem)) ficha.Origem = bli.Origem;   // do catálogo da espécie, se o cadastro não trouxe
                    var alt = Numero(a.Atributos, "altura_m") ?? bli.Porte;
                    // Vertical scale is the tree's height over the block's height, with the
                    // divisor floored at 0.1; 12 m on an 8 m block gives 1.5.
                    double sZ = alt / Math.Max(0.1, bli.Porte);
                    var copaArea = Numero(a.Atributos, "copa_m");
                    // Without a positive crown value, the horizontal scale equals the vertical
                    // one, so the block keeps its proportions.
                    double sHV = copaArea != null && copaArea > 0 ? copaArea.Value / Math.Max(0.1, bli.Copa) : sZ;
                    var arv = new PlantioArvore(bli.Bloco, bli.Arq);
                    arv.Ficha = ficha;
                    // The planting helper is disposed at the end of each iteration, after Plantar
                    // has run.
                    using var _ = arv;
                    // The layer name carries the state in upper case, for example
                    // GEOM_CADASTRO_ARVORES_BOM.
                    arv.Plantar(doc, new Autodesk.AutoCAD.Geometry.Point3d(wx, wy, cotaW), new Autodesk.AutoCAD.Geometry.Scale3d(sHV, sHV, sZ), 0.0, "GEOM_CADASTRO_ARVORES_" + estado.ToUpperInvariant());
                    com3d++;
                }
                else
                {
                    PontoCadastro(doc, new Autodesk.AutoCAD.Geometry.Point3d(wx, wy, cotaW), ficha);
                    var nome = (ficha.NomeComum ?? "?") + (ehMorta ? " (morta)" : "");
                    // Point counts are grouped by common name, with "(morta)" appended for dead
                    // trees and "?" used when there is no name.
                    soPonto[nome] = soPonto.TryGetValue(nome, out var c2) ? c2 + 1 : 1;
                    viraPonto++;
                }
            }
            Ed.WriteMessage($"\n✔ {feats.Count} árvore(s) de {cam.Titulo} no desenho: {com3d} com o bloco 3D da espécie, {viraPonto} como ponto" +
                (apagadas > 0 ? $"; {apagadas} da importação anterior trocada(s)" : "") + ".");
            Ed.WriteMessage("\n  Por estado: " + string.Join(", ", contaEstado.OrderByDescending(x => x.Value).Select(x => $"{x.Key} {x.Value}")) + ".");
            if (soPonto.Count > 0)
                Ed.WriteMessage("\n  Sem modelo 3D (ponto em GEOM_CADASTRO_ARVORES_SEM_MODELO): " + string.Join(", ", soPonto.OrderByDescending(x => x.Value).Select(x => $"{x.Key} {x.Value}")) + ".");
            Ed.WriteMessage("\n  O cadastro não tem cota: as árvores ficam na cota 0. A ficha completa está no portal; o inventário (GMPLANTASINV) conta as de bloco.\n");
            // Pontos visíveis: PDMODE 3 quando houver árvores como ponto e o desenho ainda usar o ponto simples
            bool aplicarPdSize = viraPonto > 0 && Convert.ToInt32(Application.GetSystemVariable("PDMODE"), CultureInfo.InvariantCulture) == 0;
            // The two escapes cancel any active command before SHADEMODE runs with option R and,
            // if needed, PDMODE is set to 3.
            doc?.SendStringToExecute("\x1b\x1b" + "._SHADEMODE\n_R\n" + (aplicarPdSize ? "._PDMODE\n3\n" : ""), true, false, true);
        }
        catch (Exception e) { Erro(e); }
    }
}
