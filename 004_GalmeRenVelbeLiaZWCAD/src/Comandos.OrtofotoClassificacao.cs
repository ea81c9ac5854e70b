/*
 * Defines drawing commands that check the license and, in most cases, call Conferir before asking
 * the user for an area or a catalogue item. They then call the GeoMunicípios services through
 * PluginApp (Api, Wfs, Wmts, Cache, Sessao) to download orthophotos, vector features, terrain and
 * classified point clouds, or to send edits back, and place the results in the drawing. Progress
 * is shared through ProgressoTarefa: Tarefa opens one window per command and remembers it in
 * _escopoTarefa, Passo advances only that window, and Progresso adds trails to whatever task is
 * already open. Point-cloud classification runs as a chain: cached or new server job, zip
 * extraction, one layer per class, conversion to .rcs, then a queue that attaches one file per
 * command through CommandEnded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Edicao;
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
        // Both guards run before any prompt, so an unlicensed or unconnected session never reaches
        // the area selection.
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        if (!Conferir()) return;

        var georef = LerGeoref();
        var aoi = AoiHelper.Pedir(Ed, georef);
        if (aoi == null) return;
        // Reports the area in hectares and the box width × height in metres, so the user sees the
        // size before the server is contacted.
        Ed.WriteMessage($"\nÁrea: {aoi.Bbox.AreaHa:F2} ha  " + $"({aoi.Bbox.MaxX - aoi.Bbox.MinX:F0} × {aoi.Bbox.MaxY - aoi.Bbox.MinY:F0} m)");
        try
        {
            // MDT só é gerado na área das nuvens publicadas. Verificamos isso antes de subir o job,
            // para o utilizador saber que o problema é a extensão dos dados, não a internet.
            var nuvem = georef.Epsg == 31982
                ? await MunicipioNuvemNoLocal(aoi.Bbox, true, false)
                : null;
            // The cloud lookup only runs when the drawing's EPSG is 31982; any other system leaves
            // nuvem null and lands in this message without a server call.
            if (nuvem is null)
            {
                Ed.WriteMessage("\n⚠ Nenhuma nuvem de pontos publicada cobre esta área — não dá para gerar o MDT aqui.\n");
                return;
            }

            // Only reached with a covering cloud, whose identity is passed on so the terrain is
            // built from that dataset.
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
        // The catalogue can return raster and vector items together; only the vector ones are
        // kept, and a null selection is treated like an empty one.
        var lista = escolhidos?.Where(d => d.EhVetor).ToList();
        if (lista == null || lista.Count == 0) { Ed.WriteMessage("\nSelecione ao menos uma camada vetorial.\n"); return; }
        // Layers are downloaded one after another, each with its own area prompt, because
        // BaixarVetores awaits the user's selection.
        foreach (var item in lista) await BaixarVetores(item.Alternate);
    }

    private async Task BaixarVetores(string typeName)
    {
        Ed.WriteMessage($"\nGeoMunicípios · {typeName} - delimite a área.");
        var georef = LerGeoref();
        // Looks up the dataset by its alternate name ignoring case, only to draw its coverage
        // limit before the area prompt; when it is not in the catalogue the prompt still runs.
        var limite = PluginApp.Datasets?.FirstOrDefault(d => string.Equals(d.Alternate, typeName, StringComparison.OrdinalIgnoreCase));
        if (limite is not null) MostrarLimiteRecurso(limite, georef);
        var aoi = AoiHelper.Pedir(Ed, georef);
        if (aoi == null) return;
        try
        {
            // Features are requested in the drawing's EPSG, so the returned coordinates already
            // match georef.
            var features = await PluginApp.Wfs.GetFeaturesAsync(PluginApp.MunicipioAtual, typeName, aoi.Bbox, georef.Epsg);
            if (features.Count == 0) { Ed.WriteMessage("\nNenhuma feição encontrada nesta área.\n"); return; }

            // The snapshot is stored in the session before entities are created; GMENVIAR later
            // uses the session to know what changed or was deleted.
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
        // New drawing objects are sent before edits; if that step throws, the method returns and
        // the pending edits are not sent.
        if (sessao is not null)
        {
            try { inseridas = await EnviarNovasAsync(sessao); }
            catch (Exception ex) { Erro(ex); return; }
        }

        // With no session, or a session with nothing pending, the message depends only on whether
        // new objects went up.
        if (sessao is null || !sessao.TemPendencias)
        {
            Ed.WriteMessage(inseridas > 0 ? "\n✔ Objetos novos enviados.\n" : "\nNenhuma alteração pendente.\n");
            return;
        }

        try
        {
            // Edited and deleted features are grouped by layer, so each layer gets one WFS
            // transaction holding both its updates and its deletions.
            foreach (var grupo in sessao.Features.Values
                         .Where(f => f.Estado is EstadoFeature.Alterado or EstadoFeature.Excluido)
                         .GroupBy(f => f.Camada))
            {
                var xml = TransactionBuilder.MontarPorCamada(
                    grupo.Key,
                    alterados: grupo.Where(f => f.Estado == EstadoFeature.Alterado),
                    snapshot: null,
                    excluidos: grupo.Where(f => f.Estado == EstadoFeature.Excluido));

                // Transactions are sent in sequence; an exception stops the loop, and layers
                // already sent stay committed on the server.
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
        // Forcar rebuilds the ribbon tab even when one already exists.
        GalmeRen.VelbeLia.ZWCAD.Ribbon.RibbonBuilder.Forcar();
    }

    [CommandMethod("GMDIAG")]
    public void Diagnostico()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        // Lists the names of the embedded resources; an empty list is shown as NENHUM so missing
        // icons stand out.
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
        // The URL is printed only when Auth exists and reports a connection; otherwise "não".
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
        // The geoportal address comes from the current connection, so with no URL the user is
        // warned and no palette opens.
        if (string.IsNullOrEmpty(origem))
        {
            Mensagem.Mostrar(null, "Conecte-se a um município antes de abrir o geoportal.",
                "GeoMunicípios", Mensagem.Tipo.Aviso);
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
        // These three lines are a fixed guide to reading the counters above: no triggers means the
        // hook is not firing, triggers without redraws means the view was not seen as changed.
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
        // The drawing unit is checked before the area prompt, so the area is taken in the units
        // the georeference expects.
        GarantirUnidade(georef);
        var aoi = AoiHelper.Pedir(Ed, georef);
        if (aoi == null) return;
        // Three weighted steps (70, 20, 10) make server clipping most of the bar; esc is null when
        // another task window is already open, and then Passo does nothing.
        var esc = Tarefa("Ortofoto", "recorte da ortofoto no servidor",
            ("Servidor: recortando a ortofoto", 70), ("Baixando a imagem", 20), ("Anexando no desenho", 10));
        try
        {
            Passo(0, $"{aoi.Bbox.AreaHa:F2} ha");
            var job = await PluginApp.Api.RecorteOrtoAsync(PluginApp.MunicipioAtual, aoi.Bbox);
            // The job id from the clip request is polled until the job ends, with progress going
            // to a trail and the inactivity watchdog set by VigiaJobMs.
            job = await PluginApp.Api.AguardarJobAsync(job.JobId, Progresso("Ortofoto"),
                    vigiaInatividadeMs: VigiaJobMs);
            // The cache path depends on municipality, product and box, so the same area maps to
            // the same file.
            var destino = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "orto", aoi.Bbox, ".tif");
            Passo(1);
            await PluginApp.Api.BaixarAsync(job, destino);
            // The file is registered in the cache only after the download finishes, so an
            // interrupted download is never recorded as valid.
            PluginApp.Cache.Registrar(PluginApp.MunicipioAtual, destino, aoi.Bbox);
            Passo(2);
            // The georeference is read again here rather than reusing the earlier value.
            EntityFactory.AnexarRaster(destino, aoi.Bbox, LerGeoref(), "OrtoImagem Georreferenciada");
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
            // Makes sure the catalogue is loaded before filtering, because an empty catalogue and
            // a municipality without rasters look the same here.
            GarantirCatalogo();
            var publicados = (PluginApp.Datasets ?? new()).Where(d => d.EhRaster).ToList();
            if (publicados.Count == 0) { Ed.WriteMessage("\n✖ O município não tem rasters publicados (ou o catálogo ainda não foi lido — reconecte).\n"); return; }

            DatasetGeoNode rasterEscolhido;
            using (var form = new RasterCatalogoForm(publicados, null, null, "orto", "Selecionar"))
            {
                if (Application.ShowModalDialog(form) != DialogResult.OK) return;
                // The form is disposed at the end of the using block, so the chosen raster is
                // copied out first.
                rasterEscolhido = form.RasterEscolhido!;
            }
            if (rasterEscolhido == null) return;
            Ed.WriteMessage("\nraster: " + (rasterEscolhido.Titulo ?? rasterEscolhido.Alternate));

            // Draws where the chosen raster exists before asking for an area, so the user can
            // delimit inside it.
            MostrarLimiteRecurso(rasterEscolhido, georef);   // onde o GeoMunicípios tem a ortofoto, antes de pedir a área

            // área de referência: delimitada no desenho (retângulo ou polígono) ou o raster inteiro.
            Bbox? area = null;
            string? descricao = null;
            List<Core.Api.PacoteGm.PontoGm>? poligono = null;
            var pk = new PromptKeywordOptions("\nBaixar o raster de uma [Area/Inteira]: ", "Area Inteira") { AllowNone = true };
            pk.Keywords.Default = "Area";
            var pr = Ed.GetKeywords(pk);
            // Cancel or any other failed status ends the command; plain Enter (None) is accepted.
            if (pr.Status != PromptStatus.OK && pr.Status != PromptStatus.None) return;
            // Any answer other than Inteira, including Enter with no keyword, goes to the area
            // prompt; Inteira leaves area, descricao and poligono null for the whole raster.
            if (pr.StringResult != "Inteira")
            {
                var aoi = AoiHelper.Pedir(Ed, georef);
                if (aoi == null) return;
                area = aoi.Bbox;
                // The box size is converted from square metres to km²; for example 500 m × 400 m
                // gives 200 000 / 1e6 = 0.2 km², which is below 1 and so is shown as 20 ha.
                var km2 = (area.MaxX - area.MinX) * (area.MaxY - area.MinY) / 1e6;
                descricao = km2 < 1 ? $"Área definida no desenho · {km2 * 100:0.##} ha" : $"Área definida no desenho · {km2:0.00} km²";
                // Vertices are sent only for a polygon selection; a rectangle uses just the box.
                poligono = aoi.EhPoligono ? aoi.VerticesMundo.Select(v => new Core.Api.PacoteGm.PontoGm { X = v.X, Y = v.Y }).ToList() : null;
            }

            // a janela da ortofoto recebe o raster já escolhido.
            var rasters = new List<DatasetGeoNode> { rasterEscolhido };
            Ed.WriteMessage("\n[2/4] lendo os blocos do servidor...");
            // The WMTS client is created once and reused by later runs; its loading must succeed
            // or the outer catch reports the error.
            PluginApp.Wmts ??= new(PluginApp.Auth);
            await PluginApp.Wmts.CarregarAsync();
            Ed.WriteMessage(" ok");
            Ed.WriteMessage("\n[3/4] lendo as extensões...");
            // Failure to read capabilities is tolerated: the form still opens, only without
            // extents from the server.
            try { PluginApp.Capabilities ??= new(PluginApp.Auth); await PluginApp.Capabilities.CarregarAsync(); Ed.WriteMessage(" ok"); }
            catch { Ed.WriteMessage(" (sem extensões)"); }
            // The form receives ExtensaoRasterLocal as a callback to get a raster's extent from
            // local data.
            Func<string, Bbox?> bboxRasterLocal = ExtensaoRasterLocal;

            Ed.WriteMessage("\n[4/4] abrindo o formulário...\n");
            using var form2 = new OrtofotoForm(PluginApp.Wmts, rasters, bboxRasterLocal, epsgAlvo, area, descricao, poligono);
            // The using declaration keeps form2 alive until the method ends, because its path,
            // area, polygon and quality are read after the dialog closes.
            if (Application.ShowModalDialog(form2) != DialogResult.OK) return;

            var q = form2.Qualidade;
            Ed.WriteMessage($"\nGerando a ortofoto ({q?.Rotulo ?? "?"})...");
            var prog = Progresso("Gerando a ortofoto");
            // Each report is wrapped in try/catch, so an exception while reporting, including a
            // null reporter, never stops the orthophoto build.
            var passo = new Progress<int>(p => { try { prog.Report(p); } catch { } });
            // When no quality was chosen the output resolution falls back to 0.04.
            await OrtofotoFixa.FixarJp2Async(form2.CaminhoGm!, rasterEscolhido.Alternate, georef, "OrtoImagem Georreferenciada",
                form2.AreaFinal, form2.Poligono,
                resSaida: q?.ResSaida ?? 0.04, progresso: passo);
        }
        catch (Exception ex) { Erro(ex); }
    }

    [CommandMethod("GMORTOFIXAR")]
    public void OrtofotoFixar()
    {
        // Inserts a pending orthophoto; failures go both to the diagnostic log with the full
        // exception and to the user through Erro.
        try { OrtofotoFixa.InserirPendente(); }
        catch (Exception ex) { Diag.M("GMORTOFIXAR falhou: " + ex); Erro(ex); }
    }


    /// <summary>Progresso de uma tarefa no servidor. Quando já existe uma tarefa aberta,
    /// devolve uma trilha dela em vez de abrir outra janela.</summary>
    private static IProgress<int>? Progresso(string? rotulo = null)
    {
        // When a task window is open and not finished, a trail inside it is returned instead of
        // opening a second window.
        var atual = ProgressoTarefa.Atual;
        if (atual != null && !atual.Terminou) return atual.Trilha(rotulo ?? "Servidor");

        // Otherwise a new window with a single step of weight 1 is opened and started at step 0,
        // and its trail is wrapped in ProgressoAuto.
        atual = ProgressoTarefa.Iniciar(rotulo ?? "Processando no servidor",
            "aguardando o servidor do GeoMunicípios", Ed.WriteMessage,
            ("Servidor processando", 1));
        atual.Etapa(0);
        return new ProgressoAuto(atual, atual.Trilha(rotulo ?? "Servidor"));
    }

    /// <summary>Janela de progresso do comando inteiro (vários passos conhecidos).
    /// Fica <c>null</c> quando já existe uma tarefa aberta: aí quem chamou usa a trilha.</summary>
    private static ProgressoTarefa? Tarefa(string titulo, string subtitulo,
        params (string Rotulo, int Peso)[] etapas)
    {
        try
        {
            // Returns null when a task is still open, so nested commands do not open a second
            // window; any error while opening also gives null.
            var atual = ProgressoTarefa.Atual;
            if (atual != null && !atual.Terminou) return null;
            // Remembering the window in _escopoTarefa is what later lets Passo tell this window
            // apart from one opened elsewhere.
            return _escopoTarefa = ProgressoTarefa.Iniciar(titulo, subtitulo, Ed.WriteMessage, etapas);
        }
        catch { return null; }
    }

    private static void Passo(int etapa, string? detalhe = null)
    {
        try
        {
            var p = ProgressoTarefa.Atual;
            // A step only moves when the current task is the very window Tarefa opened and is
            // still running; other tasks are left alone, and errors are ignored.
            if (p != null && ReferenceEquals(p, _escopoTarefa) && !p.Terminou) p.Etapa(etapa, detalhe);
        }
        catch { }
    }

    /// <summary>Lê o sistema de referência do desenho.</summary>
    internal static GeorefTransform LerGeoref() => XDataHelper.LerGeoref() ?? new GeorefTransform();


    /// <summary>
    /// Converte a nuvem baixada (.laz) no índice nativo do ZWCAD (.rcs), que é o que
    /// se anexa. Sem conversor, ou se a conversão não concluir, devolve o arquivo original.
    /// </summary>
    private static async Task<string> PrepararNuvemAsync(string las)
    {
        // Empty paths and files that are already .rcs are returned unchanged; without a converter
        // the .laz is attached as it is.
        if (string.IsNullOrEmpty(las) || EhRcs(las)) return las;
        if (!ConversorRcs.Disponivel) return las;   // sem conversor: anexa o que tem

        string pasta = Path.Combine(PluginApp.Cache.Raiz, "indice_nuvem");
        string rcs = ConversorRcs.CaminhoRcs(las, pasta);
        // An existing index is reused only if it is ready and no older than the source file; a
        // .laz rewritten after the index was built forces a new conversion.
        if (ConversorRcs.Pronto(rcs) && File.GetLastWriteTimeUtc(rcs) >= File.GetLastWriteTimeUtc(las))
        {
            Ed.WriteMessage("\n  [nuvem] índice .rcs já pronto — anexa sem converter.");
            return rcs;
        }
        // Converter um LAZ grande demora: o andamento aparece numa janela com barra.
        var prog = ZWCAD.Ui.ProgressoTarefa.Atual;
        // A window is opened only when none is running; propria records that, so only this
        // method's own window is concluded or failed here.
        bool propria = prog == null || prog.Terminou;
        if (propria)
        {
            prog = ZWCAD.Ui.ProgressoTarefa.Iniciar("Nuvem de pontos",
                "convertendo para o formato do ZWCAD (.rcs)", Ed.WriteMessage, ("Convertendo para .rcs", 1));
            prog.Etapa(0, null);
        }
        // Cancelling in the window signals ct; the text passed in is what the user sees about the
        // consequence.
        var ct = prog.PermitirCancelar("a nuvem não será anexada");
        // 1 etapa que avança aos poucos: % real, no lugar do título parado em 0%.
        var trilha = prog.Trilha("Conversão para .rcs");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var reportar = new Progress<string>(linha =>
        {
            // Progress lines start with "[P]" and carry two numbers, done and total; for example
            // "[P] 37/120" gives 37 * 100 / 120 = 30 with integer division, capped at 100.
            var m = Regex.Match(linha ?? "", @"(\d+)\D+(\d+)");   // progresso "P"
            if (linha != null && linha.StartsWith("[P]") && m.Success
                && int.TryParse(m.Groups[2].Value, out var tot) && tot > 0
                && int.TryParse(m.Groups[1].Value, out var feitos))
            {
                int pct = Math.Min(100, feitos * 100 / tot);
                trilha.Report(pct);
                prog.Detalhe($"convertendo para .rcs — {pct}%");
            }
            else if (!string.IsNullOrEmpty(linha) && !linha.StartsWith("[P]"))
                prog.Detalhe(linha);
        });
        Ed.WriteMessage("\n  [nuvem] convertendo para .rcs em segundo plano (andamento na janela da tarefa)...");
        try
        {
            var convertido = await ConversorRcs.ConverterAsync(las, pasta, reportar, ct);
            // The trail is set to 100 as soon as the converter returns, whatever the outcome.
            trilha.Report(100);
            if (convertido != null)
            {
                Ed.WriteMessage($"\n  [nuvem] convertida para .rcs em {sw.Elapsed.TotalSeconds:F0} s ({new FileInfo(convertido).Length / 1048576.0:N0} MB).");
                if (propria) prog.Concluir();
                return convertido;
            }
            // A null result with cancellation requested returns null, which makes ClassificarNuvem
            // stop before anything is attached.
            if (ct.IsCancellationRequested)
            {
                Ed.WriteMessage("\n  [nuvem] conversão cancelada — a nuvem não foi anexada.");
                if (propria) prog.Falhar("cancelado");
                return null;
            }
            Ed.WriteMessage("\n  [nuvem] o conversor do ZWCAD não concluiu.");
        }
        catch (OperationCanceledException)
        {
            Ed.WriteMessage("\n  [nuvem] conversão cancelada — a nuvem não foi anexada.");
            if (propria) prog.Falhar("cancelado");
            return null;
        }
        catch (Exception e)
        {
            // Other exceptions are only reported; execution falls through and the .laz is returned
            // like an unfinished conversion.
            Ed.WriteMessage("\n  [nuvem] conversão .rcs falhou (" + Resumo1(e.Message) + ").");
        }
        // The window is closed as completed with the note "sem conversão", not as failed.
        if (propria) prog.Concluir("sem conversão");
        return las;   // sem conversão não é erro: anexa o .laz como estava
    }

    // alguma camada-classe (criada por GMNUVEMCLASSIFICAR) com algum objeto
    private static bool AlgumaCamadaComNuvem(Database db)
    {
        try
        {
            // Names come from the values of _camadasClasse and are compared ignoring case,
            // matching how layer names behave in the drawing.
            var nomes = new HashSet<string>(_camadasClasse.Values, StringComparer.OrdinalIgnoreCase);
            using var tr = db.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                // Stops at the first model-space entity on any class layer; an empty model space
                // or any exception gives false.
                if (tr.GetObject(id, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity e && nomes.Contains(e.Layer))
                {
                    tr.Commit();
                    return true;
                }
            }
            tr.Commit();
        }
        catch { /* só informativo */ }
        return false;
    }

    // estado ATUAL das camadas-classe deste desenho (ligada/desligada), para a
    // janela de escolha abrir marcada como está AGORA
    private static Dictionary<string, bool> EstadoClasses(Database db)
    {
        var r = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var tr = db.TransactionManager.StartTransaction();
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // Only classes whose layer already exists get an entry, each set to whether the layer
            // is on; missing layers are left out, not set to false.
            foreach (var kv in _camadasClasse)
            {
                if (lt.Has(kv.Value))
                {
                    var rec = (LayerTableRecord)tr.GetObject(lt[kv.Value], OpenMode.ForRead);
                    r[kv.Key] = !rec.IsOff;
                }
            }
            tr.Commit();
        }
        catch { /* sem camadas-classe ainda */ }
        return r;
    }

    // liga SÓ as camadas-classe marcadas e desliga as demais
    // — decisão é do usuário, visualizável antes de classificar de novo
    private static void AplicarVisibilidade(Database db, List<string> visiveis)
    {
        // Without an active document nothing is changed.
        var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
            return;
        // alterar o BD do desenho exige o doc-lock; qualquer falha aqui é
        // engolida
        try
        {
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
            // The layer table is opened for write inside the document lock, since layer records
            // are modified below.
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            // uma camada-classe não pode ser a ATUAL (não dá para desligá-la)
            // — volta o Clayer para a 0 antes de mexer
            try { if (lt.Has("0")) db.Clayer = lt["0"]; } catch { }
            // Every existing class layer is switched: on when its class key is in visiveis, off
            // otherwise; class layers not yet created are skipped.
            foreach (var kv in _camadasClasse)
            {
                if (!lt.Has(kv.Value))
                    continue;
                var rec = (LayerTableRecord)tr.GetObject(lt[kv.Value], OpenMode.ForWrite);
                rec.IsOff = !visiveis.Contains(kv.Key);
            }
            tr.Commit();
            }
        }
        catch { /* visibilidade é cosmética — nunca derruba o plugin */ }
    }

    private async Task ClassificarNuvem(Entidades.AoiHelper.Aoi aoi,
        List<string>? visiveis = null, string? munNuvem = null)
    {
        var camadas = _camadasClasse;
        // With no municipality given for the cloud, the one currently connected is used.
        munNuvem ??= PluginApp.MunicipioAtual;
        // cache da classificação (é cara no servidor): mesma área = mesma classificação por MUNICÍPIO
        var paramClassif = "classif=v1|" + munNuvem;
        var zip = PluginApp.Cache.BuscarCobertura(PluginApp.MunicipioAtual, "classif", aoi.Bbox, paramClassif);
        string baseNome;
        string dir;
        string[] arqs;
        // Only on a cache miss is the classification job submitted, awaited and downloaded; a hit
        // skips straight to extraction.
        if (zip is null)
        {
            Ed.WriteMessage("\nClassificando a nuvem no servidor (solo, ruas, vegetação, edificações, ruído)...");
            Passo(0, "solo, ruas, vegetação, edificações, ruído");
            // Requests a .laz clip of the box with the last flag set to true; the three nulls
            // leave the other options unset.
            var job = await PluginApp.Api.RecorteNuvemAsync(munNuvem, aoi.Bbox, "laz", null, null, null, true);
            job = await PluginApp.Api.AguardarJobAsync(job.JobId, Progresso("Classificação"), CancellationToken.None, 1500, VigiaJobMs);
            // The zip path built for the current municipality is passed through ComNuvem together
            // with the cloud's municipality before the download.
            zip = ComNuvem(PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "classif", aoi.Bbox, ".zip"), munNuvem);
            Passo(1);
            await PluginApp.Api.BaixarAsync(job, zip);
            // Registration happens after the download with the same key as the lookup, so the next
            // run with the same area and cloud finds it.
            PluginApp.Cache.Registrar(PluginApp.MunicipioAtual, zip, aoi.Bbox, "classif", paramClassif);
        }
        else
        {
            Entidades.Diag.M("NUVEM classificacao do cache (pasta pedida " + munNuvem + "): " + zip);
            Ed.WriteMessage("\n♻ classificação reaproveitada do cache (mesma área).");
        }
        Passo(2);
        baseNome = Path.GetFileNameWithoutExtension(zip);
        // Classes are extracted into a folder next to the zip named after it with the "_classes"
        // suffix.
        dir = Path.Combine(Path.GetDirectoryName(zip)!, baseNome + "_classes");
        // extrai só se ainda não foi extraído (recarrega da pasta, sem extrair de novo);
        // exceção: a pasta do cache antigo NÃO tinha o __codigo nos nomes —
        // migra renomeando (move = instantâneo) em vez de extrair outra vez
        if (!Directory.Exists(dir) || Directory.GetFiles(dir, "*.laz").Length == 0)
        {
            Directory.CreateDirectory(dir);
            try { ZipFile.ExtractToDirectory(zip, dir); }
            catch (IOException) { /* cache antigo mal extraído: usa o que tem */ }
        }
        // pares (arquivo, camada): o nome do arquivo traz o CÓDIGO da classe
        // antes do "__" e isso é o que separa CADA classe numa camada própria
        foreach (var antigo in Directory.GetFiles(dir, "*.laz"))
        {
            var an = Path.GetFileNameWithoutExtension(antigo);
            if (an.IndexOf("__", StringComparison.Ordinal) >= 0)
                continue;
            var novo = Path.Combine(dir, an + "__" + baseNome + ".laz");
            try { if (!File.Exists(novo)) File.Move(antigo, novo); } catch { }
        }
        arqs = Directory.GetFiles(dir, "*.laz");
        // An empty folder after extraction means no class came back, and nothing is created in the
        // drawing.
        if (arqs.Length == 0)
        {
            Ed.WriteMessage("\n✖ a classificação não trouxe nenhuma classe.\n");
            return;
        }
        // cria/garante uma camada por classe
        var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
            return;
        var db = doc.Database;
        var pares = new List<KeyValuePair<string, string>>(); // (arquivo, camada)
        using (doc.LockDocument()) // criar camada = alterar o BD do desenho
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            foreach (var f in arqs)
            {
                var an = Path.GetFileNameWithoutExtension(f);
                var ix = an.IndexOf("__", StringComparison.Ordinal);
                // The class code is the part before "__"; a name without "__" is used whole as the
                // code.
                var cod = ix >= 0 ? an.Substring(0, ix) : an;
                // Known codes get their mapped layer name; unknown codes get a layer named "Nuvem
                // de Pontos - " plus the code.
                string nc = camadas.TryGetValue(cod, out var c1) ? c1 : "Nuvem de Pontos - " + cod;
                // New layers get the class colour when there is one; an existing layer keeps its
                // other settings but has its colour reset to the class colour.
                if (!lt.Has(nc))
                {
                    var rec = new LayerTableRecord { Name = nc };
                    var cor = CorDaClasse(cod);
                    if (cor != null)
                        rec.Color = cor;
                    lt.Add(rec);
                    tr.AddNewlyCreatedDBObject(rec, true);
                }
                else
                {
                    // camada reaproveitada: renova a cor
                    var cor = CorDaClasse(cod);
                    if (cor != null)
                        ((LayerTableRecord)tr.GetObject(lt[nc], OpenMode.ForWrite)).Color = cor;
                }
                // Every file is paired with its layer even when several files share one layer.
                pares.Add(new KeyValuePair<string, string>(f, nc));
            }
            tr.Commit();
        }
        // With no visibility list every layer counts as visible; otherwise VisivelPelaCamada
        // decides per pair.
        var comVis = visiveis == null ? pares.Count : pares.Count(p => VisivelPelaCamada(p.Value, visiveis));
        Ed.WriteMessage($"\n✔ Nuvem classificada em {pares.Count} camada(s) " +
            $"({comVis} visível(is); as demais entram desligadas):");
        foreach (var p in pares)
            Ed.WriteMessage("\n  • " + p.Value);
        Ed.WriteMessage("\n  Rode a Nuvem de Pontos de novo para ligar/desligar classes.\n");
        // preparo por arquivo, serial; anexação em sequência
        var prontas = new List<KeyValuePair<string, string>>();
        // Files are prepared one at a time; if any preparation returns null (cancelled), the
        // method returns and none of them is attached, although the layers created above remain.
        foreach (var par in pares)
        {
            var copc = await PrepararNuvemAsync(par.Key);
            if (copc == null)
                return;
            prontas.Add(new KeyValuePair<string, string>(copc, par.Value));
        }
        // Attaching is handed to the queue, which continues after this method returns.
        AnexarEmSequencia(doc, prontas, visiveis);
    }

    // visível pelo nome da camada: a camada da classe → código da classe
    private static bool VisivelPelaCamada(string camada, List<string> visiveis)
    {
        // Maps a layer name back to its class key ignoring case; a layer not in _camadasClasse,
        // such as a fallback "Nuvem de Pontos - " layer, always counts as visible.
        foreach (var kv in _camadasClasse)
            if (string.Equals(kv.Value, camada, StringComparison.OrdinalIgnoreCase))
                return visiveis.Contains(kv.Key);
        return true;
    }

    // anexa os arquivos da classificação em SEQUÊNCIA, uma classe por vez
    // (a cadeia segue em NuvemCommandEnded)
    private static void AnexarEmSequencia(Document doc, List<KeyValuePair<string, string>> pares,
        List<string>? visiveis = null)
    {
        // Queue, document and visibility list are kept in static fields because the chain
        // continues in the CommandEnded handler, outside this call.
        _filaNuvem = new Queue<KeyValuePair<string, string>>(pares);
        _docNuvem = doc;
        _visiveisNuvem = visiveis;
        // When a visibility list is given, every class layer is first switched on by passing all
        // class keys.
        if (visiveis != null)
            AplicarVisibilidade(doc.Database, _camadasClasse.Keys.ToList());
        // The handler is subscribed before the first file is started, so the end of that attach
        // command is seen and the next file follows.
        doc.CommandEnded += NuvemCommandEnded;
        ProximaNuvem();
    }
}
