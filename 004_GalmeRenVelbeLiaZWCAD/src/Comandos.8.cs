using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Edicao;
using GalmeRen.VelbeLia.Core.Geo;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Paleta;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using DbCurve = Autodesk.AutoCAD.DatabaseServices.Curve;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    [CommandMethod("GMMDTAREA")]
    public async void MdtArea()
    {
        // Command handlers are async void, so nothing above them can observe a failure; each one
        // reports its own errors through the catch blocks below.
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        if (!Conferir()) return;

        var georef = LerGeoref();
        var aoi = AoiHelper.Pedir(Ed, georef, recurso: true);
        if (aoi == null) return;
        // The width and height are the bbox sides in drawing metres, printed with no decimals next
        // to the area in hectares.
        Ed.WriteMessage($"\nÁrea: {aoi.Bbox.AreaHa:F2} ha  " + $"({aoi.Bbox.MaxX - aoi.Bbox.MinX:F0} × {aoi.Bbox.MaxY - aoi.Bbox.MinY:F0} m)");
        try
        {
            // MDT só é gerado na área das nuvens publicadas. Verificamos isso antes de subir o job,
            // para o utilizador saber que o problema é a extensão dos dados, não a internet.
            var nuvem = georef.Epsg == 31982
                ? await MunicipioNuvemNoLocal(aoi.Bbox, precisaMdt: true, precisaClasses: false)
                : null;
            // Only drawings in EPSG 31982 are checked against the published point clouds. Any
            // other system leaves nuvem null and stops here with the same coverage message.
            if (nuvem is null)
            {
                Ed.WriteMessage("\n⚠ Nenhuma nuvem de pontos publicada cobre esta área — não dá para gerar o MDT aqui.\n");
                return;
            }

            await BaixarCurvas(aoi, nuvem);
        }
        catch (AoiForaDoLimiteException aoiGrande) { AoiGrande(aoiGrande); }
        catch (Exception ex) { Erro(ex); }
    }

    [CommandMethod("GMVETORES")]
    public async void Vetores()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        if (!Conferir()) return;
        List<DatasetGeoNode>? escolhidos;
        using (var f = new CatalogoForm()) { if (Application.ShowModalDialog(f) != DialogResult.OK) return; escolhidos = f.Selecionados; }
        var lista = escolhidos?.Where(d => d.EhVetor).ToList();
        if (lista == null || lista.Count == 0) { Ed.WriteMessage("\nSelecione ao menos uma camada vetorial.\n"); return; }
        // Layers are fetched one after another because each one asks the user to mark its own area
        // in the drawing.
        foreach (var item in lista) await BaixarVetores(item.Alternate);
    }

    private async Task BaixarVetores(string typeName)
    {
        Ed.WriteMessage($"\nGeoMunicípios · {typeName} - delimite a área.");
        var georef = LerGeoref();
        // The layer's server extent is drawn before the area prompt so the user can see where data
        // exists. Names are matched without regard to case, and an unknown name just skips the
        // drawing.
        var limite = PluginApp.Datasets?.FirstOrDefault(d => string.Equals(d.Alternate, typeName, StringComparison.OrdinalIgnoreCase));
        if (limite is not null) MostrarLimiteRecurso(limite, georef);
        var aoi = AoiHelper.Pedir(Ed, georef);
        if (aoi == null) return;
        try
        {
            var features = await PluginApp.Wfs.GetFeaturesAsync(PluginApp.MunicipioAtual, typeName, aoi.Bbox, georef.Epsg);
            if (features.Count == 0) { Ed.WriteMessage("\nNenhuma feição encontrada nesta área.\n"); return; }

            // The fetched features are stored in the session as a snapshot before entities are
            // created, so later edits can be compared and sent with GMENVIAR.
            PluginApp.Sessao.AdicionarSnapshot(features);
            var n = GeoJsonFactory.CriarVetores(features, georef);
            Ed.WriteMessage($"\n✔ {features.Count} feições ({n} entidades) em {GeoJsonFactory.CamadaPara(typeName)}. Edite e use GMENVIAR para gravar no servidor.\n");
            PaletaVelbeLia.Mostrar();
        }
        catch (Exception ex) { Erro(ex); }
    }

    [CommandMethod("GMENVIAR")]
    public async void Enviar()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        if (!Conferir()) return;
        var sessao = PluginApp.Sessao;

        // Objetos novos do desenho sobem primeiro.
        var inseridas = 0;
        // Objects new to the drawing go up before any update or delete. If that insert step
        // throws, the command returns without sending the pending changes, so the server never
        // gets edits ahead of the inserts they follow.
        if (sessao is not null)
        {
            try { inseridas = await EnviarNovasAsync(sessao); }
            catch (Exception ex) { Erro(ex); return; }
        }

        // A session with nothing pending still counts as success when new objects were inserted
        // just above, which is why the message depends on inseridas.
        if (sessao is null || !sessao.TemPendencias)
        {
            Ed.WriteMessage(inseridas > 0 ? "\n✔ Objetos novos enviados.\n" : "\nNenhuma alteração pendente.\n");
            return;
        }

        try
        {
            // Only Alterado and Excluido features are sent, in one transaction per layer. Layers
            // are sent in order, so a failure on one layer leaves the layers before it already
            // written on the server.
            foreach (var grupo in sessao.Features.Values
                         .Where(f => f.Estado is EstadoFeature.Alterado or EstadoFeature.Excluido)
                         .GroupBy(f => f.Camada))
            {
                // No snapshot is passed here; only the changed and deleted sets of this layer go
                // into the transaction.
                var xml = TransactionBuilder.MontarPorCamada(
                    grupo.Key,
                    alterados: grupo.Where(f => f.Estado == EstadoFeature.Alterado),
                    snapshot: null,
                    excluidos: grupo.Where(f => f.Estado == EstadoFeature.Excluido));

                var r = await PluginApp.Wfs.EnviarTransactionAsync(xml);
                Ed.WriteMessage($"\n{grupo.Key}: {r.Atualizados} atualizadas, {r.Excluidos} excluídas.");
            }
            Ed.WriteMessage("\n✔ Alterações enviadas.\n");
        }
        catch (Exception ex) { Erro(ex); }
    }


    /// <summary>Cria (ou recria) a aba do GeoMunicípios na faixa de opções.</summary>
    [CommandMethod("GMRIBBON")]
    public void Ribbon()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        GalmeRen.VelbeLia.ZWCAD.Ribbon.RibbonBuilder.Forcar();
    }

    [CommandMethod("GMDIAG")]
    public void Diagnostico()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var recursos = string.Join(", ", asm.GetManifestResourceNames());
        Ed.WriteMessage("\n──────── GeoMunicípios · diagnóstico ────────");
        Ed.WriteMessage($"\nDLL: {asm.Location}");
        Ed.WriteMessage($"\nVersão: {asm.GetName().Version}");
        Ed.WriteMessage($"\nRibbon disponível: {GalmeRen.VelbeLia.ZWCAD.Ribbon.RibbonBuilder.Disponivel}");
        Ed.WriteMessage($"\nRibbon criada: {GalmeRen.VelbeLia.ZWCAD.Ribbon.RibbonBuilder.Criada}");
        Ed.WriteMessage($"\nÚltimo erro: {GalmeRen.VelbeLia.ZWCAD.Ribbon.RibbonBuilder.UltimoErro ?? "(nenhum)"}");
        Ed.WriteMessage($"\nÍcones embutidos: {(string.IsNullOrEmpty(recursos) ? "NENHUM" : recursos)}");
        Ed.WriteMessage($"\nMapa dinâmico: {(MapaDinamico.Ativo ? "ativo" : "inativo")} " +
                        $"({MapaDinamico.Quantidade} camada(s))");
        Ed.WriteMessage($"\nConectado: {(PluginApp.Auth is { EstaConectado: true } ? PluginApp.UrlAtual : "não")}");
        Ed.WriteMessage($"\nCatálogo EPSG: {CrsCatalog.Todos.Count} sistemas");
        Ed.WriteMessage("\n──────────────────────────────────────\n");
    }

    /// <summary>Abre o geoportal do município conectado dentro do ZWCAD.</summary>
    [CommandMethod("GMGEOPORTAL")]
    public void Geoportal()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;

        var origem = PluginApp.UrlAtual;
        if (string.IsNullOrEmpty(origem))
        {
            Mensagem.Mostrar(null, "Conecte-se a um município antes de abrir o geoportal.",
                tipo: Mensagem.Tipo.Aviso);
            return;
        }

        Ed.WriteMessage($"\nAbrindo o geoportal de {PluginApp.MunicipioAtual}...\n");
        GeoportalPalette.Mostrar(origem);
    }

    /// <summary>Mostra o estado do mapa dinâmico.</summary>
    [CommandMethod("GMMAPADIAG")]
    public void MapaDiagnostico()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;

        Ed.WriteMessage("\n────── GeoMunicípios · mapa dinâmico ──────");
        Ed.WriteMessage($"\nAtivo: {(MapaDinamico.Ativo ? "sim" : "não")}   " +
                        $"camadas: {MapaDinamico.Quantidade}");
        Ed.WriteMessage($"\nDisparos do gatilho: {MapaDinamico.Disparos}");
        Ed.WriteMessage($"\nRedesenhos concluídos: {MapaDinamico.Redesenhos}");
        Ed.WriteMessage($"\nFalhas: {MapaDinamico.Falhas}");
        Ed.WriteMessage($"\nÚltima falha: {MapaDinamico.UltimaFalha ?? "(nenhuma)"}");
        Ed.WriteMessage("\n  disparos em 0  → o gatilho não roda");
        Ed.WriteMessage("\n  disparos > 0 e redesenhos em 0 → a vista não é considerada alterada");
        Ed.WriteMessage("\n  falhas > 0 → veja a mensagem acima");
        Ed.WriteMessage("\n───────────────────────────────────────────\n");
    }

    [CommandMethod("GMORTO")]
    public async void Orto()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        if (!Conferir()) return;
        var georef = LerGeoref();
        GarantirUnidade(georef);
        var aoi = AoiHelper.Pedir(Ed, georef);
        if (aoi == null) return;
        // The step weights add up to 100: the server clip takes 70, the download 20 and attaching
        // the image 10. When another task window is already open, esc is null and progress flows
        // through the Progresso track instead.
        var esc = Tarefa("Ortofoto", "recorte da ortofoto no servidor",
            ("Servidor: recortando a ortofoto", 70), ("Baixando a imagem", 20), ("Anexando no desenho", 10));
        try
        {
            Passo(0, $"{aoi.Bbox.AreaHa:F2} ha");
            var job = await PluginApp.Api.RecorteOrtoAsync(PluginApp.MunicipioAtual, aoi.Bbox);
            job = await PluginApp.Api.AguardarJobAsync(job.JobId, Progresso("Ortofoto"),
                    vigiaInatividadeMs: VigiaJobMs);
            // The cache path is built from the municipality, the "orto" kind and the bbox, so the
            // same area in the same municipality maps to the same file.
            var destino = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "orto", aoi.Bbox, ".tif");
            Passo(1);
            await PluginApp.Api.BaixarAsync(job, destino);
            PluginApp.Cache.Registrar(PluginApp.MunicipioAtual, destino, aoi.Bbox);
            Passo(2);
            EntityFactory.AnexarRaster(destino, aoi.Bbox, LerGeoref());
            Ed.WriteMessage("\n✔ Ortofoto anexada.\n");
        }
        catch (AoiForaDoLimiteException aoiGrande) { esc?.Falhar("Área acima do limite do servidor"); AoiGrande(aoiGrande); }
        catch (Exception ex) { esc?.Falhar(Resumo1(ex.Message)); Erro(ex); }
        finally { esc?.Dispose(); }
    }

    [CommandMethod("GMORTOFOTO")]
    public async void Ortofoto()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        if (!Conferir()) return;
        var georef = LerGeoref();
        var epsgAlvo = georef.Epsg;
        try
        {
            GarantirCatalogo();
            var publicados = (PluginApp.Datasets ?? new()).Where(d => d.EhRaster).ToList();
            if (publicados.Count == 0) { Ed.WriteMessage("\n✖ O município não tem rasters publicados (ou o catálogo ainda não foi lido — reconecte).\n"); return; }

            DatasetGeoNode rasterEscolhido;
            using (var form = new RasterCatalogoForm(publicados, null, null, "orto", "Selecionar"))
            {
                if (Application.ShowModalDialog(form) != DialogResult.OK) return;
                rasterEscolhido = form.RasterEscolhido!;
            }
            if (rasterEscolhido == null) return;
            Ed.WriteMessage("\nraster: " + (rasterEscolhido.Titulo ?? rasterEscolhido.Alternate));

            MostrarLimiteRecurso(rasterEscolhido, georef);   // onde o GeoMunicípios tem a ortofoto, antes de pedir a área

            // área de referência: delimitada no desenho (retângulo ou polígono) ou o raster inteiro.
            Bbox? area = null;
            string? descricao = null;
            List<Core.Api.PacoteGm.PontoGm>? poligono = null;
            var pk = new PromptKeywordOptions("\nBaixar o raster de uma [Area/Inteira]: ", "Area Inteira") { AllowNone = true };
            pk.Keywords.Default = "Area";
            var pr = Ed.GetKeywords(pk);
            // With AllowNone, pressing Enter returns None. Its empty result is not "Inteira", so
            // it follows the Area branch, which is also the default keyword.
            if (pr.Status != PromptStatus.OK && pr.Status != PromptStatus.None) return;
            if (pr.StringResult != "Inteira")
            {
                var aoi = AoiHelper.Pedir(Ed, georef);
                if (aoi == null) return;
                area = aoi.Bbox;
                // Area in km² from the bbox sides in metres. For example, 500 × 400 m gives 0.2
                // km², which is shown as "20 ha" because it is under 1 km².
                var km2 = (area.MaxX - area.MinX) * (area.MaxY - area.MinY) / 1e6;
                descricao = km2 < 1 ? $"Área definida no desenho · {km2 * 100:0.##} ha" : $"Área definida no desenho · {km2:0.00} km²";
                // Vertices are passed only for a polygon AOI. A rectangle passes null, and only
                // its bbox is used.
                poligono = aoi.EhPoligono ? aoi.VerticesMundo.Select(v => new Core.Api.PacoteGm.PontoGm { X = v.X, Y = v.Y }).ToList() : null;
            }

            // a janela da ortofoto recebe o raster já escolhido.
            var rasters = new List<DatasetGeoNode> { rasterEscolhido };
            Ed.WriteMessage("\n[2/4] lendo os blocos do servidor...");
            // The WMTS client is created once and kept on PluginApp, so later calls reuse it.
            PluginApp.Wmts ??= new(PluginApp.Auth);
            await PluginApp.Wmts.CarregarAsync();
            Ed.WriteMessage(" ok");
            Ed.WriteMessage("\n[3/4] lendo as extensões...");
            // Without extents the form still opens, so a capabilities failure is reported and the
            // command goes on.
            try { PluginApp.Capabilities ??= new(PluginApp.Auth); await PluginApp.Capabilities.CarregarAsync(); Ed.WriteMessage(" ok"); }
            catch { Ed.WriteMessage(" (sem extensões)"); }
            Func<string, Bbox?> bboxRasterLocal = ToBboxLocalTask;

            Ed.WriteMessage("\n[4/4] abrindo o formulário...\n");
            using var form2 = new OrtofotoForm(PluginApp.Wmts, rasters, bboxRasterLocal, epsgAlvo, area, descricao, poligono);
            if (Application.ShowModalDialog(form2) != DialogResult.OK) return;

            var q = form2.Qualidade;
            Ed.WriteMessage($"\nGerando a ortofoto ({q?.Rotulo ?? "?"})...");
            var prog = Progresso("Gerando a ortofoto");
            // Failures while reporting progress are swallowed so that a closed or broken progress
            // window cannot abort the ortho generation.
            var passo = new Progress<int>(p => { try { prog.Report(p); } catch { } });
            await OrtofotoFixa.FixarJp2Async(form2.CaminhoGm!, rasterEscolhido.Alternate, georef, "OrtoImagem Georreferenciada",
                form2.AreaFinal, form2.Poligono,
                resSaida: q?.ResSaida ?? 0.04, progresso: passo);
        }
        catch (Exception ex) { Erro(ex); }
    }

    [CommandMethod("GMORTOFIXAR")]
    public void OrtofotoFixar()
    {
        try { OrtofotoFixa.InserirPendente(); }
        catch (Exception ex) { Diag.M("GMORTOFIXAR falhou: " + ex); Erro(ex); }
    }


    /// <summary>Progresso de uma tarefa no servidor. Quando já existe uma tarefa aberta,
    /// devolve uma trilha dela em vez de abrir outra janela.</summary>
    private static IProgress<int>? Progresso(string? rotulo = null)
    {
        var atual = ProgressoTarefa.Atual;
        // While a task is still open, a named track inside it is returned instead of a second
        // window.
        if (atual != null && !atual.Terminou) return atual.Trilha(rotulo ?? "Servidor");

        atual = ProgressoTarefa.Iniciar(rotulo ?? "Processando no servidor",
            "aguardando o servidor do GeoMunicípios", Ed.WriteMessage,
            ("Servidor processando", 1));
        atual.Etapa(0);
        // The new window has one step. It is started at step 0, and the track is wrapped in
        // ProgressoAuto, which also receives the window itself.
        return new ProgressoAuto(atual, atual.Trilha(rotulo ?? "Servidor"));
    }

    /// <summary>Janela de progresso do comando inteiro (vários passos conhecidos).
    /// Fica <c>null</c> quando já existe uma tarefa aberta: aí quem chamou usa a trilha.</summary>
    private static ProgressoTarefa? Tarefa(string titulo, string subtitulo,
        params (string Rotulo, int Peso)[] etapas)
    {
        try
        {
            var atual = ProgressoTarefa.Atual;
            // Returning null here is the signal for callers to use the Progresso track. Any
            // failure while opening the window also yields null, so the command carries on without
            // one.
            if (atual != null && !atual.Terminou) return null;
            return _escopoTarefa = ProgressoTarefa.Iniciar(titulo, subtitulo, Ed.WriteMessage, etapas);
        }
        catch { return null; }
    }

    private static void Passo(int etapa, string? detalhe = null)
    {
        try
        {
            var p = ProgressoTarefa.Atual;
            // Only the window this class opened through Tarefa is advanced. A window opened
            // elsewhere, or one that has finished, is left alone, and errors are ignored so
            // progress never breaks the command.
            if (p != null && ReferenceEquals(p, _escopoTarefa) && !p.Terminou) p.Etapa(etapa, detalhe);
        }
        catch { }
    }

    /// <summary>Lê o sistema de referência do desenho.</summary>
    internal static GeorefTransform LerGeoref() => XDataHelper.LerGeoref() ?? new GeorefTransform();

}
