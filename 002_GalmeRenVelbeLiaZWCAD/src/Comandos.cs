/*
 * Holds the CAD command entry points and the helpers they share. Most commands first call
 * LicencaGuarda.Ok() and then do one of these things: open a modal form, apply colours as
 * materials, switch dynamic maps, or run the 3D-model area flow. They share state through
 * PluginApp (session, WFS and SLD clients, current municipality) and write to the editor Ed.
 * CarregarVetor downloads WFS features, fetches the server style, records a session snapshot and
 * draws entities. EscreverWorldFile writes a world file next to a PNG. OrigemFalhaFoto turns an
 * exception into a short label for where the failure came from.
 */
using Teigha.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ui;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    // ---------------- Conectar ----------------
    [CommandMethod("GMCONECTAR")]
    public void Conectar()
    {
        if (!LicencaGuarda.Ok()) return;
        // The using declaration disposes the form once ShowModalDialog returns.
        using var f = new LoginForm();
        Bricscad.ApplicationServices.Application.ShowModalDialog(f);
    }

    [CommandMethod("GMCACHE")]
    public void Cache()
    {
        if (!LicencaGuarda.Ok()) return;
        using var f = new CacheForm();
        Bricscad.ApplicationServices.Application.ShowModalDialog(f);
    }

    /// <summary>
    /// The extent can be null, either because Capabilities is null or because it has no extent for
    /// this layer, and it is passed on unchanged. The request asks for at most 20000 features. When
    /// no features come back the method returns before any snapshot or entity is created.
    /// </summary>
    private async Task CarregarVetor(DatasetGeoNode ds, GeorefTransform georef, int epsg, bool comEstilos = true)
    {
        Bbox? extensao = PluginApp.Capabilities?.Extensao(ds.Alternate, epsg);
        Ed.WriteMessage("\n  baixando " + (ds.Titulo ?? ds.Alternate) + " (WFS)...");
        var features = await PluginApp.Wfs.GetFeaturesAsync(PluginApp.MunicipioAtual, ds.Alternate, extensao, epsg, 20000);
        if (features.Count == 0)
        {
            Ed.WriteMessage(" (sem feições)");
            return;
        }
        EstiloCamada? estilo = null;
        if (comEstilos)
        {
            // Any error while fetching the style is swallowed, so the geometry is still drawn with
            // estilo left null. The SLD client is created only on first use and then kept in
            // PluginApp.Sld.
            try
            {
                if (PluginApp.Sld == null) PluginApp.Sld = new SldClient(PluginApp.Auth, null);
                estilo = await PluginApp.Sld.ObterAsync(ds.Alternate);
            }
            catch { }
        }
        PluginApp.Sessao.AdicionarSnapshot(features);
        int entidades = GeoJsonFactory.CriarVetores(features, georef, estilo);
        // The feature count and the entity count are reported separately because CriarVetores
        // returns its own count.
        Ed.WriteMessage($" {features.Count} feições, {entidades} entidades" + (estilo != null ? " (estilo do servidor)" : ""));
    }

    // ---------------- Cores da nuvem como material ----------------
    [CommandMethod("GMCORES")]
    public void Cores()
    {
        if (!LicencaGuarda.Ok()) return;
        var (aplicados, aplicadosMtl) = MaterialCores.Aplicar("GEOM_MESH");
        // When zero objects were changed the command stops before ForcarRenderizacao is called.
        if (aplicados == 0) { Ed.WriteMessage("\nNenhum objeto em GEOM_MESH*.\n"); return; }
        Ed.WriteMessage($"\n✔ {aplicadosMtl} cores aplicadas como material em {aplicados} objetos.\n");
        MaterialCores.ForcarRenderizacao();
    }

    // ---------------- Ocultar tudo do plano diretor ----------------
    [CommandMethod("GMOCULTAR")]
    public void Ocultar()
    {
        try
        {
            // The license check sits inside the try here, so exceptions from it or from the form
            // go to Erro.
            if (!LicencaGuarda.Ok()) return;
            using var f = new OcultarForm();
            Bricscad.ApplicationServices.Application.ShowModalDialog(f);
        }
        catch (System.Exception ex)
        {
            Erro(ex);
        }
    }

    [CommandMethod("GMMAPADIN")]
    public void MapaDinamicoAlternar()
    {
        if (!LicencaGuarda.Ok()) return;
        if (MapaDinamico.Quantidade == 0)
        {
            Ed.WriteMessage("\nNenhum mapa dinâmico no desenho. Traga uma camada raster com o modo \"Dinâmico\" no catálogo.\n");
            return;
        }
        var pr = new Bricscad.EditorInput.PromptKeywordOptions($"\nMapa dinâmico ({MapaDinamico.Quantidade} camada(s)) [Ligar/Desligar/Remover]: ", "Ligar Desligar Remover");
        // The default keyword is the opposite of the current state, so pressing Enter toggles the
        // maps.
        pr.Keywords.Default = MapaDinamico.Ativo ? "Desligar" : "Ligar";
        Bricscad.EditorInput.PromptResult r = Ed.GetKeywords(pr);
        // Escape or any other non-OK status leaves the maps unchanged.
        if (r.Status != Bricscad.EditorInput.PromptStatus.OK) return;
        switch (r.StringResult)
        {
            case "Desligar": MapaDinamico.Desligar(); Ed.WriteMessage("\nMapa dinâmico pausado — a imagem atual permanece.\n"); break;
            case "Remover": MapaDinamico.Limpar(); Ed.WriteMessage("\nMapas dinâmicos removidos do desenho.\n"); break;
            // The default branch handles "Ligar".
            default: MapaDinamico.Ligar(); Ed.WriteMessage("\nMapa dinâmico ativo — a imagem acompanha o zoom.\n"); break;
        }
    }

    /// <summary>Faz a vista caber na região desenhada.</summary>
    private static void ZoomExtensao()
        => Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument?
            .SendStringToExecute("._ZOOM _E ", true, false, false);

    private static void EscreverWorldFile(string png, Bbox bbox, int largura, int altura)
    {
        // Each value is the ground size of one pixel. For example, a bbox 1000 wide rendered 500
        // pixels wide gives ps = 2.
        double ps = (bbox.MaxX - bbox.MinX) / largura;
        double pq = (bbox.MaxY - bbox.MinY) / altura;
        // The six world-file lines are pixel width, two zero rotation terms, negative pixel
        // height, and the centre of the top-left pixel. With ps = 2 and MinX = 0, the fifth line
        // is 1. Invariant culture keeps '.' as the decimal separator.
        File.WriteAllLines(Path.ChangeExtension(png, ".pgw"), new[]
        {
            ps.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "0", "0",
            (-pq).ToString(System.Globalization.CultureInfo.InvariantCulture),
            (bbox.MinX + ps / 2).ToString(System.Globalization.CultureInfo.InvariantCulture),
            (bbox.MaxY - pq / 2).ToString(System.Globalization.CultureInfo.InvariantCulture)
        });
    }

    // ---------------- Modelo 3D (malha 3D) ----------------
    [CommandMethod("GM3DAREA")]
    public async void Modelo3DArea()
    {
        try
        {
            if (!LicencaGuarda.Ok()) return;
            if (!Conferir()) return;
            // _g3dDs must already hold a dataset. When it is null the command stops and points the
            // user to "Modelo 3D".
            var ds = _g3dDs;
            if (ds == null)
            {
                Ed.WriteMessage("\n⚠ Escolha o modelo primeiro: rode \"Modelo 3D\".");
                return;
            }
            CacheNs(ds);
            var georef = LerGeoref();
            var aoi = AoiHelper.Pedir(Ed, georef, true);
            if (aoi == null) return;
            // The cloud municipality is looked up only when the georeference is EPSG 31982.
            // Otherwise munNuvem stays null.
            string? munNuvem = georef.Epsg == 31982 ? await MunicipioNuvemNoLocal(aoi.Bbox, true, true) : null;
            Ed.WriteMessage($"\nÁrea: {aoi.Bbox.AreaHa:F2} ha  ({aoi.Bbox.MaxX - aoi.Bbox.MinX:F0} × {aoi.Bbox.MaxY - aoi.Bbox.MinY:F0} m · E {aoi.Bbox.MinX:F0}–{aoi.Bbox.MaxX:F0}  N {aoi.Bbox.MinY:F0}–{aoi.Bbox.MaxY:F0})");
            // Above 50 ha the user must answer Yes. For example, a 62 ha area shows the dialog,
            // and any other answer ends the command.
            if (aoi.Bbox.AreaHa > 50
                && Mensagem.Mostrar(null, $"A área tem {aoi.Bbox.AreaHa:F1} ha. O servidor traz a malha (os triângulos são " +
                    "limitados por qualidade), mas áreas muito grandes deixam a navegação no CAD mais pesada.\n\nContinuar?",
                    "GeoMunicípios — área grande", Mensagem.Tipo.Aviso, true) != System.Windows.Forms.DialogResult.Yes)
                return;
            double nativa = 0;
            // A failed call and a null result both leave nativa at 0.
            try { nativa = (await PluginApp.Api.MeshNativaAsync(PluginApp.MunicipioAtual, ds.Pk)).GetValueOrDefault(); }
            catch { nativa = 0; }
            // novos = -1 and blocos = 0 remain when tileset texture is off or PlanoFoto throws,
            // and both values are then given to QualidadeForm.
            int blocos = 0, novos = -1;
            if (CadInfo.TexturaDoTileset)
            {
                try
                {
                    var plano = PlanoFoto(ds, aoi.Bbox, QualidadeForm.Nivel("foto", nativa));
                    blocos = plano.Count;
                    novos = plano.Count(b => b.Novo);
                }
                catch (System.Exception ex)
                {
                    // A failed plan is only logged, and the quality dialog still opens.
                    Diag.M("PlanoFoto falhou: " + ex.Message);
                }
            }
            string detalhe;
            double alvoM;
            using (var q = new QualidadeForm(aoi.Bbox.AreaHa, nativa, blocos, novos))
            {
                // Detalhe and AlvoM are read inside the using block, before the form is disposed.
                if (q.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                detalhe = q.Detalhe;
                alvoM = q.AlvoM;
            }
            // This method is async void, so awaiting here inside the try is what sends exceptions
            // from Modelo3DExecutar to Erro.
            await Modelo3DExecutar(ds, aoi, detalhe, alvoM, munNuvem, georef);
        }
        catch (System.Exception ex)
        {
            Erro(ex);
        }
    }

    private static string OrigemFalhaFoto(System.Exception ex)
    {
        // An InvalidOperationException counts as "servidor" only when its message starts with "Job
        // falhou" under ordinal comparison.
        if (ex is TrabalhoPerdidoException || ex is ApiHttpException || ex is AoiForaDoLimiteException
            || (ex is InvalidOperationException && ex.Message.StartsWith("Job falhou", StringComparison.Ordinal)))
            return "servidor";
        // An exception whose InnerException is an HttpRequestException is labelled "rede" even
        // when its own type would otherwise fall through to "disco/rede" or "CAD".
        if (ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException
            || ex.InnerException is System.Net.Http.HttpRequestException)
            return "rede";
        if (ex is IOException) return "disco/rede";
        // Any exception not matched above is attributed to "CAD".
        return "CAD";
    }
}
