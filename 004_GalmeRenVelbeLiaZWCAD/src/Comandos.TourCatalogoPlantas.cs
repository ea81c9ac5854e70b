using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Vegetacao;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Diag = GalmeRen.VelbeLia.ZWCAD.Entidades.Diag;
using Color = System.Drawing.Color;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    /// <summary>Enquadra a vista nas fotos do tour, com uma margem de entorno.</summary>
    private void EnquadrarFotos(GeorefTransform g, List<FotoTour> fotos)
    {
        try
        {
            var box = new Core.Models.Bbox { MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue };
            foreach (var f in fotos)
            {
                if (!Core.Crs.ProjecaoUtm.TentarProjetar(g.Epsg, f.Lon, f.Lat, out var mx, out var my)) continue;
                box.MinX = Math.Min(box.MinX, mx); box.MaxX = Math.Max(box.MaxX, mx);
                box.MinY = Math.Min(box.MinY, my); box.MaxY = Math.Max(box.MaxY, my);
            }
            // Fewer than one projectable photo, or all photos on one line or one point, leaves a
            // zero-width or inverted box; the view is kept rather than framing a degenerate area.
            if (!(box.MaxX > box.MinX && box.MaxY > box.MinY)) return;
            const double margem = 20;                                                       // metros de entorno
            // Margin is 5% of each side but never under 20 m: a 1000 m wide tour gets 50 m on each
            // side, a 100 m one gets 20 m.
            double px = Math.Max(margem, (box.MaxX - box.MinX) * 0.05);
            double py = Math.Max(margem, (box.MaxY - box.MinY) * 0.05);
            box.MinX -= px; box.MaxX += px; box.MinY -= py; box.MaxY += py;
            EnquadrarMundo(box, g);
        }
        catch { /* mantém a vista */ }
    }

    // ---------------------------------------------------------------- rumo
    /// <summary>Preenche o Rumo das fotos que não trazem (GPS): =direção até a próxima foto da mesma
    ///  passada (sequência); na última foto da passada, a direção da anterior; passada com uma foto
    ///  só (ou parada) → 0 (norte). Só completa as lacunas — rumo de GPS real não é tocado.</summary>
    private static void CompletarRumos(List<FotoTour> fotos, List<bool> temRumo)
    {
        for (int i = 0; i < fotos.Count; i++)
        {
            if (temRumo[i]) continue;
            double rumo = 0;
            int outra = -1;
            // The neighbour must be in the same pass (Sequencia); the next photo is preferred, the
            // previous one only when this is the last photo of its pass.
            if (i + 1 < fotos.Count && fotos[i + 1].Sequencia == fotos[i].Sequencia) outra = i + 1;
            else if (i > 0 && fotos[i - 1].Sequencia == fotos[i].Sequencia) outra = i - 1;
            if (outra >= 0)
            {
                // Equirectangular approximation in metres: a degree of longitude shrinks with
                // cos(latitude), a degree of latitude is taken as about 110.6 km. Good enough over
                // the few metres between consecutive photos.
                double de = (fotos[outra].Lon - fotos[i].Lon) * Math.Cos(fotos[i].Lat * Math.PI / 180) * 111320;
                double dn = (fotos[outra].Lat - fotos[i].Lat) * 110574;
                // Under half a metre apart the direction is noise, so the heading stays 0 (north).
                if (Math.Sqrt(de * de + dn * dn) >= 0.5)                        // sem deslocamento perceptível: 0
                {
                    // Atan2(east, north) gives a compass bearing measured clockwise from north,
                    // e.g. de=10, dn=0 gives 90 (east).
                    rumo = Math.Atan2(de, dn) * 180 / Math.PI;                 // aponta na direção do movimento
                    // Looking back at the previous photo gives the reverse of the travel
                    // direction, so 180 is added to point forward again.
                    if (outra < i) rumo += 180;                                // última foto: aponta pra trás
                    // Normalises into [0, 360), including negative results from Atan2: -90 becomes
                    // 270.
                    rumo = ((rumo % 360) + 360) % 360;
                }
            }
            fotos[i].Rumo = rumo;
        }
    }

    /// <summary>Esferas nas camadas "Tour Virtual Local" (Fotos + Rota), cada uma com XData (pasta,
    ///  arquivo, lat/lon/alt/rumo) pra o clique abrir o 360°. Quebra a rota quando há um salto grande
    ///  (mais de 80/escala unidades entre fotos consecutivas) — trajetos diferentes na mesma rodada não se ligam.</summary>
    private void DesenharTour(Document doc, GeorefTransform g, string pasta, List<FotoTour> fotos)
    {
        var db = doc.Database;
        double escala = g.Escala > 0 ? g.Escala : 1;
        // esfera de raio ~1/600 da maior dimensão do trecho (mín. 1,2, máx. 4 — no papel):
        // dá pra clicar em cada uma mesmo com zoom-out, mas não vira um borrão.
        double extX = fotos.Min(f => f.X), maxX = fotos.Max(f => f.X), extY = fotos.Min(f => f.Y), maxY = fotos.Max(f => f.Y);
        // Extent is converted to paper units by the scale before the radius is chosen, so the
        // limits below hold on paper at any drawing scale.
        double extensao = Math.Max(maxX - extX, maxY - extY) * escala;
        // Example at scale 1: a 1200 m stretch gives 2.0; 300 m clamps to 1.2 and 6000 m clamps to
        // 4.0, then divided back into drawing units.
        double raio = Math.Max(1.2, Math.Min(4.0, extensao / 600)) / escala;            // papel → unidades do desenho
        using var _ = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        EntityFactory.GarantirCamada(tr, db, CamadaTourFotos, 15237662);
        EntityFactory.GarantirCamada(tr, db, CamadaTourRota, 15845222);
        var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForWrite);
        // XData can only be attached under a registered application name, so AppTour must be in
        // the RegApp table before the spheres get their XData.
        if (!rat.Has(AppTour))
        {
            var ratr = new RegAppTableRecord { Name = AppTour };
            rat.Add(ratr); tr.AddNewlyCreatedDBObject(ratr, true);
        }
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

        // apaga QUALQUER entidade nas camadas do tour (esferas/rota de execuções anteriores) —
        // pra nada ficar sobrando no desenho. (Nas camadas conhecidas do tour — as novas e as antigas.)
        var apagar = new HashSet<string>(CamadasTourAntigas) { CamadaTourFotos, CamadaTourRota };
        var velhos = new List<ObjectId>();
        // Erased entities are collected first and erased afterwards, so the model space is not
        // modified while it is being enumerated.
        foreach (ObjectId id in ms)
            if (tr.GetObject(id, OpenMode.ForRead) is Entity ex && apagar.Contains(ex.Layer)) velhos.Add(id);
        // Each erase has its own try so an entity that cannot be opened for write (e.g. on a
        // locked layer) does not abort the whole redraw.
        foreach (var id in velhos) { try { tr.GetObject(id, OpenMode.ForWrite).Erase(); } catch { } }

        // rota: polilinhas por passada (sequência) — e uma nova quando o salto entre duas fotos
        // seguidas é grande (> SALTO_MAX).
        Polyline? pl = null; int nv = 0; string? passada = null; const double SALTO_MAX = 80;
        FotoTour? anterior = null;
        // SALTO_MAX is in paper units; dividing by the scale turns it into drawing units, so the
        // break threshold is the same on paper at any scale.
        double saltoM = SALTO_MAX / escala;                                             // limiar de salto: ~80 m no papel em qualquer escala
        foreach (var f in fotos)
        {
            // A new polyline starts on the first photo, on a change of pass, or on a jump over the
            // threshold; the previous one is closed off first.
            if (pl == null || f.Sequencia != passada ||
                (anterior != null && Math.Sqrt((f.X - anterior.X) * (f.X - anterior.X) +
                                               (f.Y - anterior.Y) * (f.Y - anterior.Y)) > saltoM))
            { FecharRota(ms, tr, pl, nv); pl = new Polyline(); nv = 0; passada = f.Sequencia; }
            pl.AddVertexAt(nv++, new Point2d(f.X, f.Y), 0, 0, 0);
            anterior = f;
        }
        FecharRota(ms, tr, pl, nv);

        // esferas — sólidos 3D
        foreach (var f in fotos)
        {
            var pos = new Point3d(f.X, f.Y, 0);
            Entity cor;
            try
            {
                // Appended before being moved; the translation puts the sphere, created at the
                // origin, onto the photo position.
                var esf = new Solid3d(); esf.CreateSphere(raio); ms.AppendEntity(esf); tr.AddNewlyCreatedDBObject(esf, true);
                esf.TransformBy(Matrix3d.Displacement(pos - Point3d.Origin));
                // Transparency is optional; a failure here must not drop the sphere into the
                // circle fallback.
                try { esf.Transparency = new Autodesk.AutoCAD.Colors.Transparency(140); } catch { }
                cor = esf;
            }
            catch
            {   // fallback (sem sólido 3D): círculo 2D
                // The circle is drawn 1.2 times the sphere radius so the fallback stays as easy to
                // click.
                var circ = new Circle(pos, Vector3d.ZAxis, 1.2 * raio); ms.AppendEntity(circ); tr.AddNewlyCreatedDBObject(circ, true);
                cor = circ;
            }
            cor.Color = CorBolhaTour;
            try { cor.Layer = CamadaTourFotos; } catch { }
            // XData order is fixed and read back by LerTourDoDesenho: folder and file as strings,
            // then lat, lon, alt and heading as reals.
            cor.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppTour),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, pasta),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, f.Arquivo),
                new TypedValue((int)DxfCode.ExtendedDataReal, f.Lat),
                new TypedValue((int)DxfCode.ExtendedDataReal, f.Lon),
                new TypedValue((int)DxfCode.ExtendedDataReal, f.Alt),
                new TypedValue((int)DxfCode.ExtendedDataReal, f.Rumo));
        }
        tr.Commit();
    }

    private static void FecharRota(BlockTableRecord ms, Transaction tr, Polyline? pl, int nv)
    {
        if (pl == null) return;
        // A single vertex is not a usable line; the polyline was never added to the database, so
        // it is disposed here instead of being appended.
        if (nv < 2) { pl.Dispose(); return; }
        ms.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
        try { pl.Layer = CamadaTourRota; } catch { }
        try { pl.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(241, 199, 102); } catch { }
    }

    /// <summary>Recarrega o tour a partir das esferas do desenho (após apagar ou mexer em alguma).</summary>
    private void LerTourDoDesenho(Document doc, GeorefTransform g)
    {
        try
        {
            var fotos = new List<FotoTour>();
            string? pasta = null;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                    if (e.Layer != CamadaTourFotos) continue;
                    var xd = e.GetXDataForApplication(AppTour);
                    if (xd == null) continue;
                    var strs = new List<string>(); var nums = new List<double>();
                    foreach (TypedValue v in xd)
                        if (v.TypeCode == (int)DxfCode.ExtendedDataAsciiString) strs.Add(Convert.ToString(v.Value)!);
                        else if (v.TypeCode == (int)DxfCode.ExtendedDataReal) nums.Add(Convert.ToDouble(v.Value));
                    // Entities with incomplete XData are skipped rather than read with shifted
                    // fields.
                    if (strs.Count < 2 || nums.Count < 4) continue;
                    // Photos that fall outside the current georeference are dropped rather than
                    // placed at a wrong position.
                    if (!LatLonParaDesenho(g, nums[0], nums[1], out double fx, out double fy)) continue;
                    // The folder is taken from the first valid sphere; all spheres of one drawing
                    // share the folder they were drawn with.
                    pasta ??= strs[0];
                    fotos.Add(new FotoTour { Arquivo = strs[1], Lat = nums[0], Lon = nums[1], Alt = nums[2], Rumo = nums[3], X = fx, Y = fy });
                }
                tr.Commit();
            }
            // The cached tour is only replaced when something valid was read; otherwise the last
            // version stays.
            if (fotos.Count == 0 || string.IsNullOrEmpty(pasta)) return;
            // Order by file name is case-insensitive and restores the sequence the tour is
            // navigated in, since model-space order is arbitrary.
            fotos.Sort((a, b) => string.Compare(a.Arquivo, b.Arquivo, StringComparison.OrdinalIgnoreCase));
            _tourFotos = fotos; _tourPasta = pasta;
        }
        catch { /* mantém a última versão em cache */ }
    }

    /// <summary>GMPLANTAS — abre o GERENCIADOR: um lugar só pra buscar e plantar qualquer planta/
    ///  paisagismo e, em aba, as vegetações do PRONTUÁRIO DIGITAL RS (dados + ficha).
    ///  GMVEGCATALOGO abre o mesmo gerenciador; GMESPECIESRS/GMINVENTARIO, já na aba do prontuário.</summary>
    [CommandMethod("GMPLANTAS")]
    public void GerenciadorPlantas()
    { AbrirGerenciadorPlantas(aba: 0); }

    [CommandMethod("GMVEGCATALOGO")]
    public void CatalogoVegetacao()
    { AbrirGerenciadorPlantas(aba: 0); }

    [CommandMethod("GMESPECIESRS")]
    public void EspeciesInventarioOnline()
    { AbrirGerenciadorPlantas(aba: 4); }

    [CommandMethod("GMINVENTARIO")]
    public void EspeciesInventarioOnlineApelido()
    { AbrirGerenciadorPlantas(aba: 4); }

    /// <summary>Abre o gerenciador na aba dada (com o município do centro da vista) — reabre quando o
    ///  usuário pede a planta do desenho como referência ou um ponto do município.</summary>
    private void AbrirGerenciadorPlantas(int aba)
    {
        try
        {
            if (!LicencaGuarda.Ok()) return;
            if (!Conferir()) return;
            var portal = (PluginApp.UrlAtual ?? "https://velbelia.com").TrimEnd('/');
            var pasta = PastaVegPortal();
            Directory.CreateDirectory(pasta);
            var cat = new ArvoreFotoClient(PluginApp.Auth, null);
            int abaIni = aba;
            string? arquivoDoDesenho = null;
            var inicial = MunicipioNoDesenho();
            string? municipioIni = inicial?.Slug;
            string? municipioOrigem = inicial != null ? "centro da vista" : null;
            // The form is recreated on each pass because Retry closes it for an editor interaction
            // (export or point pick) and then reopens it with the new state.
            while (true)
            {
                using var frm = new CatalogoVegetacaoForm(cat, pasta, portal);
                frm.AbaInicial = abaIni;
                frm.ArquivoDoDesenho = arquivoDoDesenho;
                // Tab 3 is the drawing-plan reference tab; drawing mode is only set when reopening
                // on it.
                frm.ModoDesenho = abaIni == 3;
                frm.MunicipioInicial = municipioIni;                          // município do centro da vista (se houver)
                frm.MunicipioOrigem = municipioOrigem;
                var dr = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(frm);
                if (dr == System.Windows.Forms.DialogResult.Retry && frm.PedeSelecao)
                {   // exporta a planta do desenho pra referência — reabre o gerenciador com ela
                    arquivoDoDesenho = ExportarPlantaDoDesenho(pasta);
                    abaIni = 3;
                    continue;
                }
                if (dr == System.Windows.Forms.DialogResult.Retry && frm.PedePonto)
                {
                    municipioIni = frm.MunicipioEscolhido ?? municipioIni;        // mantém a escolha do usuário
                    var pt = Ed.GetPoint(new PromptPointOptions("\nClique um ponto no município (Enter: o centro da vista): ") { AllowNone = true });
                    // A clicked point uses that point; Enter (None) uses the view centre; Cancel
                    // gives null and no message.
                    MunicipioIbge? mun = pt.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK
                        ? MunicipioNoDesenho(pt.Value)
                        : (pt.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.None ? MunicipioNoDesenho() : null);
                    if (mun != null)
                    { municipioIni = mun.Slug; municipioOrigem = pt.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK ? "ponto clicado" : "centro da vista";
                      Ed.WriteMessage("\n  Município: " + mun.Nome + ".\n"); }
                    else if (pt.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK || pt.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.None)
                        Ed.WriteMessage("\n  ⚠ O ponto não está em nenhum município do RS (confira o georreferenciamento do desenho, GMGEOREF).\n");
                    abaIni = 4;                                               // volta pra aba do prontuário
                    continue;
                }
                if (dr == System.Windows.Forms.DialogResult.Ignore && !string.IsNullOrEmpty(frm.ComandoDepois))
                {   // "Plantar aqui →": fecha e roda o comando de plantio em seguida
                    // The trailing space acts as Enter so the command runs once the dialog is
                    // closed.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute((frm.ComandoDepois) + " ", true, false, true);
                    return;
                }
                if (dr != System.Windows.Forms.DialogResult.OK || frm.Escolhida == null) return;
                var esp = frm.Escolhida; var dwg = frm.DwgEscolhido; double alt = frm.AlturaEscolhida, larg = frm.LarguraEscolhida;
                var modo = frm.Modo; double espac = frm.Espacamento; bool giro = frm.GiroAleatorio;
                var f = frm.FichaEscolhida; var catRs = frm.CatalogoRs;
                var subst = frm.ModeloSubstituto; var substNome = frm.ModeloSubstitutoNome;
                var munForm = frm.MunicipioEscolhido;
                if (f != null && catRs != null)
                    PlantarDoCatalogoRs(catRs, f, esp, dwg, alt, larg, modo, espac, giro, subst, substNome, munForm);
                else
                    PlantarDoCatalogo(esp, dwg, alt, larg, modo, espac, giro, null, null);
                return;
            }
        }
        catch (System.Exception ex) { Erro(ex); }
    }

    /// <summary>Município IBGE do centro da vista (ou do ponto dado), lendo o georreferenciamento
    ///  do desenho — pra o gerenciador já abrir filtrado "Plantar do município X".</summary>
    private MunicipioIbge? MunicipioNoDesenho(Point3d? ponto = null)
    {
        try
        {
            Point3d pu;                                                        // ponto em coordenadas do usuário (UCS)
            // The point is converted from UCS to world coordinates before the georeference is
            // applied.
            if (ponto.HasValue) pu = ponto.Value.TransformBy(Ed.CurrentUserCoordinateSystem);
            else { var vc = (Point3d)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWCTR"); pu = vc.TransformBy(Ed.CurrentUserCoordinateSystem); }
            var g = LerGeoref();                                               // desenho → projetado (com a escala "ao papel")
            var (mx, my, _) = g.DesenhoParaMundo(pu.X, pu.Y, pu.Z);
            // Without an EPSG in the georeference, 31982 is assumed, the same default used when
            // planting.
            if (!GalmeRen.VelbeLia.Core.Crs.ProjecaoUtm.TentarInverter(g.Epsg > 0 ? g.Epsg : 31982, mx, my, out double lon, out double lat)) return null;
            return MunicipiosIbgeRs.NoPonto(lon, lat);
        }
        catch (System.Exception ex) { Diag.M("município do desenho: " + ex.Message); return null; }
    }

    /// <summary>Plantio de uma árvore DO CATÁLOGO RS: a aparência 3D aproximada por ficha (copa/tronco/
    ///  cor) que o usuário escolheu, registrada como a espécie RS (binomial, atributos da ficha);
    ///  alertas (corte protegido, PSRG, altura) formatados com o município onde for plantada.</summary>
    private void PlantarDoCatalogoRs(CatalogoRs cat, FichaRs f, EspecieVeg esp, string dwg,
        double altura, double largura, ModoPlantio modo, double espac, bool giro,
        string? substituto, string? substitutoNome, string? municipioForm)
    {
        var ficha = new FichaPlanta { Especie = f.IdArvore, NomeComum = f.NomeComum, NomeCientifico = f.Binomial,
            Origem = f.OrigemPlugin, Familia = f.Familia, FichaRs = f.Slug, Modelo = substituto };
        if (substituto != null)
            Ed.WriteMessage("\n" + f.NomeComum + ": ainda sem modelo 3D próprio; a árvore é gravada como " + f.NomeComum + " (" + f.Binomial + "), com a aparência provisória de \"" + (substitutoNome ?? substituto) + "\".");

        // Alertas não-locais da ficha (corte/PSRG — o de altura é avaliado por ponto):
        var fixos = new List<string>();
        foreach (var a in f.Alertas) { var (txt, liga) = CatalogoRs.Alerta(a); if (liga) fixos.Add(txt); }
        if (fixos.Count > 0) Ed.WriteMessage("\n  Atenção (ficha): " + string.Join(", ", fixos) + ".");

        var georef = LerGeoref();
        int epsg = georef.Epsg > 0 ? georef.Epsg : 31982;                    // SIRGAS 2000 / UTM 22S
        // Fallback municipality when a planted point is not resolved to any municipality.
        var munPadrao = cat.MunicipioDe(municipioForm);                       // município escolhido (ou o do centro da vista)
        PlantarDoCatalogo(esp, dwg, altura, largura, modo, espac, giro, ficha, p =>
        {
            var pw = p.TransformBy(Ed.CurrentUserCoordinateSystem);
            var (px, py, pz) = georef.DesenhoParaMundo(pw.X, pw.Y, pw.Z);
            MunicipioRs? mun = null;
            if (GalmeRen.VelbeLia.Core.Crs.ProjecaoUtm.TentarInverter(epsg, px, py, out double lon, out double lat))
            { var ibge = MunicipiosIbgeRs.NoPonto(lon, lat); if (ibge != null) mun = cat.MunicipioDe(ibge.Slug); }
            // A Z of exactly zero is treated as no field height, so the height alert is not
            // evaluated against a flat drawing.
            double? campoZ = Math.Abs(pz) > 1e-6 ? pz : null;
            var r = cat.Avisos(f, mun ?? munPadrao, campoZ);
            var txt = new List<string>();
            foreach (var a in r.Avisos) txt.Add(a.Texto);
            return txt;
        });
    }

    /// <summary>Pasta do catálogo do portal (cache dos GLBs já baixados).</summary>
    private static string PastaVegPortal() =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "VelbeLia", "vegetacao-portal");

    /// <summary>Baixa o catálogo (JSON) e o guarda na pasta local.</summary>
    private static async Task<JArray> BaixarCatalogoVegAsync(string portal, string pasta)
    {
        Directory.CreateDirectory(pasta);
        var json = await HttpVeg.GetStringAsync($"{portal}/vegetacao/catalogo.json");
        File.WriteAllText(Path.Combine(pasta, "catalogo-servidor.json"), json);
        return (JArray)JObject.Parse(json)["especies"]!;
    }

    /// <summary>Garante o bloco .dwg da espécie, gerando-o do GLB se faltar/estiver velho.</summary>
    private static async Task<string> GarantirBlocoVegAsync(string portal, string pasta, JToken e)
    {
        string id = (string)e["id"]!;
        string? glbCad = (string?)e["glb_cad"];
        if (string.IsNullOrEmpty(glbCad)) throw new System.InvalidOperationException("o catálogo não tem a versão CAD (glb_cad)");
        string dir = Path.Combine(pasta, id);
        Directory.CreateDirectory(dir);
        string glb = Path.Combine(dir, "modelo_cad.glb"), dwg = Path.Combine(dir, "bloco.dwg"), png = Path.Combine(dir, "thumb.png");
        var bytes = await HttpVeg.GetByteArrayAsync($"{portal}/vegetacao/{Uri.EscapeDataString(glbCad)}");
        // Staleness is judged only by file size: a same-size download is not rewritten, and the
        // block is then only rebuilt if the dwg is missing.
        bool novo = !File.Exists(glb) || new FileInfo(glb).Length != bytes.Length;
        if (novo) File.WriteAllBytes(glb, bytes);
        if (novo || !File.Exists(dwg))
        {
            var origem = ConversorVegetacao.Ler(glb, 'Y');
            // Without porte_m in the catalogue the model height defaults to 8 m.
            BlocoVegBuilder.Construir(origem, (double?)e["porte_m"] ?? 8.0, dwg, png);
        }
        return dwg;
    }

    static void Coletar(Entity e, Matrix3d m, Color? corBloco, Transaction tr, LayerTable camadas, List<TriCor> tris, ref int semMalha, int nivel = 0)
    {
        // Recursion cap for nested block references; a nesting deeper than 12 levels adds no
        // triangles, which also stops a block that ends up referencing itself.
        if (nivel > 12) return;
        // BYBLOCK dentro do bloco herda a cor do bloco.
        Color cor = e.ColorIndex == 0 && corBloco.HasValue ? corBloco.Value
                  : MaterialCores.CorEfetiva(e, camadas, tr) ?? corBloco ?? Color.FromArgb(90, 140, 70);

        if (e is BlockReference br)
        {
            // Each nested level composes its transform as m * BlockTransform, so inner
            // geometry lands in the outer block's space and then in the caller's space.
            var def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
            foreach (ObjectId id in def)
                if (tr.GetObject(id, OpenMode.ForRead) is Entity inner)
                    Coletar(inner, m * br.BlockTransform, cor, tr, camadas, tris, ref semMalha, nivel + 1);
            return;
        }
        if (e is SubDMesh sd)
        {
            var v = sd.Vertices;
            var faces = sd.FaceArray;
            for (int i = 0; i < faces.Count;)
            {
                // FaceArray is a flat list in which each face is its vertex count followed by
                // that many indices; a face [4, 0, 1, 2, 3] becomes the fan (0,1,2) and
                // (0,2,3).
                int n = faces[i++];
                // Fan triangulation around the face's first vertex yields n-2 triangles and
                // assumes the face is convex; a face with fewer than 3 vertices yields none.
                for (int k = 1; k + 1 < n; k++)
                    tris.Add(new TriCor { A = v[faces[i]].TransformBy(m), B = v[faces[i + k]].TransformBy(m), C = v[faces[i + k + 1]].TransformBy(m), Cor = cor });
                // Skips past the indices read above, so i lands on the next face's count.
                i += n;
            }
            return;
        }
        if (e is PolyFaceMesh pm)
        {
            // Malha poliface: vértices e faces são registros à parte (PolyFaceMeshVertex e
            // FaceRecord); índice negativo marca aresta invisível (o vértice é o valor
            // absoluto) e zero é vértice ausente.
            var vs = new List<Point3d>();
            foreach (ObjectId id in pm)
            {
                var o = tr.GetObject(id, OpenMode.ForRead);
                if (o is PolyFaceMeshVertex pv) vs.Add(pv.Position.TransformBy(m));
                else if (o is FaceRecord fr)
                {
                    // Takes up to four indices; zeros are dropped, so a triangular FaceRecord
                    // (fourth index 0) gives one triangle and a quad gives two.
                    var idx = Enumerable.Range(0, 4).Select(i => Math.Abs((int)fr.GetVertexAt((short)i))).Where(i => i > 0).ToList();
                    // Indices are 1-based into the vertices already read; a face naming a
                    // vertex not yet seen is skipped, so vertex records must come before the
                    // faces that use them.
                    for (int k = 1; k + 1 < idx.Count; k++)
                        if (idx[0] <= vs.Count && idx[k] <= vs.Count && idx[k + 1] <= vs.Count)
                            tris.Add(new TriCor { A = vs[idx[0] - 1], B = vs[idx[k] - 1], C = vs[idx[k + 1] - 1], Cor = cor });
                }
            }
            return;
        }
        // Entity types other than blocks, meshes, polyface meshes and solids add no triangles
        // and are not counted in semMalha.
        if (e is Solid3d so)
        {
            // Pela tesselação do próprio ZWCAD (a mesma que desenha o sólido).
            var malha = MalhaDoSolido(so);
            // A solid that cannot be tessellated is counted, not failed, so the caller can
            // report how many were left out.
            if (malha == null) { semMalha++; return; }
            foreach (var (a, b, c) in malha)
                tris.Add(new TriCor { A = a.TransformBy(m), B = b.TransformBy(m), C = c.TransformBy(m), Cor = cor });
            return;
        }
    }

    // SubDMesh.GetObjectMesh (procurado por reflexão, pode faltar na versão instalada)
    // com um MeshFaceterData padrão; null quando não dá para tesselar.
    static List<(Point3d, Point3d, Point3d)> MalhaDoSolido(Solid3d so)
    {
        try
        {
            // Matched by name and parameter count only, so any two-argument overload named
            // GetObjectMesh is taken.
            var getObjectMesh = typeof(SubDMesh).GetMethods().FirstOrDefault(x => x.Name == "GetObjectMesh" && x.GetParameters().Length == 2);
            var tipoFaceterData = typeof(SubDMesh).Assembly.GetTypes().FirstOrDefault(x => x.Name == "MeshFaceterData");
            if (getObjectMesh == null || tipoFaceterData == null) return null;
            var data = Activator.CreateInstance(tipoFaceterData);
            // Invoked as a static method with a default-constructed MeshFaceterData; any
            // exception here, or in the loop below, ends in the catch and returns null.
            var resp = getObjectMesh.Invoke(null, new object[] { so, data });
            var vertices = (resp.GetType().GetProperty("VertexArray")?.GetValue(resp)) as Point3dCollection;
            var faces = (resp.GetType().GetProperty("FaceArray")?.GetValue(resp)) as Int32Collection;
            if (vertices == null || faces == null) return null;
            var tris = new List<(Point3d, Point3d, Point3d)>();
            for (int i = 0; i < faces.Count;)
            {
                // Same face layout as SubDMesh.FaceArray: a count, then that many indices,
                // fanned from the first.
                int n = faces[i++];
                for (int k = 1; k + 1 < n; k++) tris.Add((vertices[faces[i]], vertices[faces[i + k]], vertices[faces[i + k + 1]]));
                i += n;
            }
            return tris;
        }
        catch { return null; }
    }

    /// <summary>Pontos de uma linha a cada "esp", incluindo o início; o fim só entra se
    /// sobrar mais de meio espaçamento depois do último. A cota dos pontos do meio é
    /// interpolada entre os dois extremos.</summary>
    static List<Point3d> PontosNaLinha(Point3d a, Point3d b, double esp)
    {
        var pts = new List<Point3d> { a };
        double comp = a.DistanceTo(b);
        // Spacing is clamped to at least 0.1 so a zero or negative value cannot loop without
        // end.
        esp = Math.Max(0.1, esp);
        // A zero-length line gives only the start point.
        if (comp < 1e-9) return pts;
        var dir = (b - a) / comp;
        // The 1e-9 keeps a length that is an exact multiple from losing its last step to
        // rounding; comp 10, esp 2.5 gives n 4, points at 0, 2.5, 5, 7.5, 10.
        int n = (int)Math.Floor(comp / esp + 1e-9);
        for (int i = 1; i <= n; i++) pts.Add(a + dir * (i * esp));
        // With comp 10 and esp 3, points fall at 0, 3, 6, 9; the 1 m left over is not more
        // than 1.5, so the end is not added. With comp 11 the 2 m left over adds the end at
        // 11.
        if (comp - n * esp > esp * 0.5) pts.Add(b);
        return pts;
    }

    /// <summary>Pontos a cada "esp" dentro da polilinha (grade triangular: linhas
    /// alternadas deslocadas de meio espaçamento), todos na cota z.</summary>
    static List<Point3d> PontosNaArea(IList<Point2d> poli, double z, double esp)
    {
        var pts = new List<Point3d>();
        double xmin = poli.Min(p => p.X), xmax = poli.Max(p => p.X);
        double ymin = poli.Min(p => p.Y), ymax = poli.Max(p => p.Y);
        // Row spacing is esp·√3/2, so each point is esp from its neighbours in the same row
        // and in the next row (esp 2 gives rows about 1.732 apart). The first row and column
        // start half a step in from the bounding box.
        double alt = esp * Math.Sqrt(3) / 2, x0 = xmin + esp / 2, y0 = ymin + alt / 2;
        int linha = 0;
        // No guard on esp here: zero spacing would never advance y or x.
        for (double y = y0; y <= ymax; y += alt, linha++)
        {
            // Odd rows shift by half a spacing, which makes the grid triangular.
            double xs = x0 + (linha % 2 == 1 ? esp / 2 : 0);
            for (double x = xs; x <= xmax; x += esp)
                if (Dentro(poli, x, y)) pts.Add(new Point3d(x, y, z));
        }
        return pts;
    }

    static bool Dentro(IList<Point2d> p, double x, double y)
    {
        bool d = false;
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            if ((p[i].Y > y) != (p[j].Y > y) && x < (p[j].X - p[i].X) * (y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X)
                d = !d;
        return d;
    }
}
