/*
 * Lets the user pick a point cloud from the server for each drawing and then either attach its raw
 * points or classify it inside an area drawn by the user. GMNUVEM picks the dataset, finds its
 * server folder and shows the cloud's outline. It then opens the class dialog and, unless only
 * visibility was asked for, stores the choice for the active document in _nuvemPorDesenho. It then
 * queues GMNUVEMANEXAR or GMNUVEMCLASSIFICAR, which read that stored choice back, ask for the area
 * and check it overlaps the chosen cloud. AnexarDensa tries an exact cache hit first, then a local
 * crop of a larger cached download, and only then a crop job on the server.
 */
using System;using System.Collections.Generic;using System.IO;using System.IO.Compression;using System.Linq;using System.Reflection;using System.Runtime.CompilerServices;using System.Text.Json;using System.Threading;using System.Threading.Tasks;
using Bricscad.ApplicationServices; using Bricscad.EditorInput; using Teigha.DatabaseServices; using Teigha.Geometry; using Teigha.Runtime;
using GalmeRen.VelbeLia.Core; using GalmeRen.VelbeLia.Core.Api; using GalmeRen.VelbeLia.Core.Arquivos; using GalmeRen.VelbeLia.Core.Georef; using GalmeRen.VelbeLia.Core.Models; using GalmeRen.VelbeLia.ZWCAD.Ui;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    // estado da Nuvem de Pontos POR DESENHO (não um único campo global):
    // se cada desenho guarda a sua, trocar de aba não troca a nuvem do
    // outro. O Pasta é o diretório efetivo no servidor (a nuvem escolhida);
    // o Ds, o dataset (bbox e limites para recortar).
    private sealed class EstadoNuvem
    {
        /// <summary>
        /// Needed by GMNUVEMANEXAR, which refuses to run when it is null; GMNUVEMCLASSIFICAR only
        /// requires Pasta.
        /// </summary>
        public DatasetGeoNode? Ds;
        public string? Pasta;
        /// <summary>
        /// Class names ticked in the dialog; GMNUVEMCLASSIFICAR uses an empty list when this is
        /// null.
        /// </summary>
        public List<string>? Visiveis;
    }
    /// <summary>
    /// Returns null both for a null document and for a drawing where GMNUVEM never stored a choice;
    /// callers treat either case as "no cloud chosen yet".
    /// </summary>
    private static EstadoNuvem? NuvemDoDesenho(Document? doc)
        => doc != null && _nuvemPorDesenho.TryGetValue(doc, out var e) ? e : null;
    // o parâmetro que vai na chave do cache: o município atual e a pasta da
    // nuvem escolhida
    private static string ParamNuvem(string pasta) => "nuvem=copc|" + PluginApp.MunicipioAtual + "|" + pasta;
    // desenhos de municípios DIFERENTES podem usar a MESMA área em
    // coordenadas diferentes: o arquivo de cada nuvem recortada leva a pasta
    // (município/zona) no nome, para não sobrescrever (e anexar por engano)
    // o recorte de outro local
    private static string ComNuvem(string caminho, string pasta)
    {
        // With no folder the path is returned unchanged, so it matches the name used for downloads
        // made without a folder suffix.
        if (string.IsNullOrEmpty(pasta))
            return caminho;
        // Lower-cases the folder and turns every character other than a letter, digit or '-' into
        // '_'; e.g. "Porto Alegre/22S" becomes "porto_alegre_22s".
        var seg = new string(pasta.ToLowerInvariant().Select(ch =>
            char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_').ToArray());
        // Caps the suffix at 40 characters so long folder names do not make over-long file names.
        if (seg.Length > 40)
            seg = seg.Substring(0, 40);
        // E.g. "…\nuvem_x.las" with folder "Porto Alegre/22S" becomes
        // "…\nuvem_x__porto_alegre_22s.las" in the same directory.
        return Path.Combine(Path.GetDirectoryName(caminho)!,
            Path.GetFileNameWithoutExtension(caminho) + "__" + seg + Path.GetExtension(caminho));
    }

    // a área desenhada tem de CAIR na nuvem escolhida; sobreposição parcial
    // entrega pontos incompletos sem aviso
    private async Task<bool> AreaNaNuvemEscolhida(string pasta, Bbox area)
    {
        // Finds the catalog entry whose Municipio equals the folder, ignoring case; when none
        // matches, pub is null and the check below lets the area through.
        var pub = (await NuvensPublicadas())
            .FirstOrDefault(x => string.Equals(x.Municipio, pasta, StringComparison.OrdinalIgnoreCase));
        if (pub?.Extent == null || area == null)
            return true; // sem o contorno da nuvem no catálogo, não dá pra comparar
        // An area entirely outside the cloud is refused with a message; callers then return before
        // any download.
        if (!BoxsSobrepoem(area, pub.Extent))
        {
            Entidades.Diag.M("NUVEM area fora da nuvem escolhida " + pasta);
            Ui.Mensagem.Mostrar(null, "A área desenhada fica fora da nuvem escolhida (" + pasta +
                ").\n\nDesenhe a área dentro do contorno da nuvem, que o botão mostra no " +
                "desenho, ou escolha outra nuvem.", "GeoMunicípios — Nuvem de Pontos", Ui.Mensagem.Tipo.Aviso, false);
            return false;
        }
        // Fraction of the area covered by the cloud; Math.Max keeps a zero-area box from dividing
        // by zero. E.g. 80 ha overlapped out of 100 ha gives 0.8.
        var frac = AreaSobreposta(area, pub.Extent) / Math.Max(1e-9, AreaBbox(area));
        // Partial coverage below 99% is only a warning; the method still returns true and the crop
        // goes ahead.
        if (frac < 0.99)
            Ed.WriteMessage($"\n  ⚠ [nuvem] a nuvem escolhida cobre {frac:P0} da área; o resto fica sem pontos.");
        return true;
    }

    [CommandMethod("GMNUVEM")]
    public async void Nuvem()
    {
        // As an async void command nothing awaits it, so every exception has to be caught here and
        // passed to Erro.
        try
        {
            if (!Licenciamento.LicencaGuarda.Ok())
                return;
            if (!Conferir())
                return;
            var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc is null)
                return;
            var db = doc.Database;
            var georef = LerGeoref();
            GalmeRen.VelbeLia.Core.Api.DatasetGeoNode? dsNuvem;
            string? munNuvem;
            {
                // A null result means the user closed the picker, so the command ends without
                // touching any state.
                dsNuvem = await Escolher3d("Nuvem de Pontos", PluginApp.MunicipioAtual + "  ·  escolha a nuvem de pontos do servidor", true);
                if (dsNuvem == null)
                    return;
                // a pasta da nuvem vem do campo Municipio do próprio cadastro;
                // sem ele, procura a nuvem publicada no local do recurso
                munNuvem = await MunicipioNuvemDoRecurso(dsNuvem)
                              ?? await MunicipioNuvemNoLocal(Bbox4326Para31982(dsNuvem.BboxGeografico), true, false);
                // catálogo em cache pode estar antigo (publicação recente
                // de outro usuário): confere de novo antes de desistir
                if (string.IsNullOrEmpty(munNuvem))
                {
                    // The second attempt repeats the same two lookups, in the same order, after
                    // clearing _nuvensPub.
                    _nuvensPub = null;
                    munNuvem = await MunicipioNuvemDoRecurso(dsNuvem)
                              ?? await MunicipioNuvemNoLocal(Bbox4326Para31982(dsNuvem.BboxGeografico), true, false);
                }
                // Still no folder: the message is shown and no state is stored, so the follow-up
                // commands keep refusing.
                if (string.IsNullOrEmpty(munNuvem))
                {
                    Mensagem.Mostrar(null,
                        "Não encontrei no servidor o arquivo desta nuvem (" + (dsNuvem.Titulo ?? dsNuvem.Alternate) + ").\n\n" +
                        "Se ela foi publicada agora, aguarde 2 a 5 minutos (o servidor converte o .laz " +
                        "para COPC automaticamente) e tente de novo. Use GMNUVENS para ver o que já está pronto.",
                        "GeoMunicípios — Nuvem de Pontos", Mensagem.Tipo.Aviso, false);
                    return;
                }
                // Showing the outline is only a visual aid; if the extent request fails, the
                // resource's own bounds are drawn instead and the command carries on.
                try { MostrarLimiteMundo(await PluginApp.Api.NuvemExtentAsync(munNuvem), georef, "da nuvem"); }
                catch { MostrarLimiteRecurso(dsNuvem, georef); }
            }
            // Layers are normalized before EstadoClasses reads them, so the dialog lists classes
            // on their proper layers.
            var realocadas = NormalizarCamadasNuvem(db);
            if (realocadas > 0)
                Ed.WriteMessage($"\n♻ {realocadas} nuvem(ns) classificada(s) realocada(s) para a camada da classe.");
            var janela = EstadoClasses(db);
            var qtd = janela.Count; _ = qtd;
            ClassesForm.Acao modo; List<string> visiveis;
            // Cancelling the dialog returns here, leaving any choice already stored for this
            // drawing untouched.
            using (var f = new ClassesForm(janela))
            {
                if (Bricscad.ApplicationServices.Application.ShowModalDialog(f) != System.Windows.Forms.DialogResult.OK)
                    return;
                modo = f.Modo;
                visiveis = f.Selecionadas;
            }
            // Visibility mode only switches layers on and off and ends; it neither stores the new
            // cloud nor starts a download.
            if (modo == ClassesForm.Acao.Visibilidade)
            {
                AplicarVisibilidade(db, visiveis);
                Ed.WriteMessage($"\n exibindo {visiveis.Count} classe(s); as demais ficam desligadas.\n");
                try { Entidades.VistaHelper.Regen(doc.Editor); } catch { /* regen é cosmético */ }
                return;
            }
            Entidades.Diag.M($"NUVEM escolhida '{dsNuvem.Titulo ?? dsNuvem.Alternate}' pk={dsNuvem.Pk} -> pasta "
                + $"{munNuvem} modo={modo} doc={doc.Name}");
            // Remove before Add replaces an earlier choice for this drawing, because Add throws
            // when the key is already present.
            _nuvemPorDesenho.Remove(doc);
            _nuvemPorDesenho.Add(doc, new EstadoNuvem { Ds = dsNuvem, Pasta = munNuvem, Visiveis = visiveis });
            // Queues the follow-up command by name (the trailing space ends it). It runs as a
            // separate command and reads the choice back from _nuvemPorDesenho, not from local
            // variables.
            doc.SendStringToExecute(modo == ClassesForm.Acao.Anexar ? "GMNUVEMANEXAR " : "GMNUVEMCLASSIFICAR ", true, false, true);
        }
        catch (Exception ex) { Erro(ex); }
    }

    [CommandMethod("GMNUVEMANEXAR")]
    public async void NuvemAnexar()
    {
        try
        {
            if (!Licenciamento.LicencaGuarda.Ok())
                return;
            if (!Conferir())
                return;
            var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var est = NuvemDoDesenho(doc);
            // Both the dataset (for the cache namespace) and the folder are needed; without them
            // the user is sent back to GMNUVEM.
            if (est?.Ds is null || string.IsNullOrEmpty(est.Pasta))
            {
                Ed.WriteMessage("\nEscolha a nuvem pelo botão Nuvem de Pontos (GMNUVEM).\n");
                return;
            }
            var georef = LerGeoref();
            Ed.WriteMessage("\nVelbeLia - Nuvem de Pontos - delimite a area.");
            // Asks for the area in the drawing; null means the user cancelled.
            var aoi = Entidades.AoiHelper.Pedir(Ed, georef, true);
            if (aoi is null)
                return;
            Ed.WriteMessage($"\nÁrea: {aoi.Bbox.AreaHa:F2} ha  ({aoi.Bbox.MaxX - aoi.Bbox.MinX:F0} × {aoi.Bbox.MaxY - aoi.Bbox.MinY:F0} m)");
            try
            {
                var mun = est.Pasta;
                Entidades.Diag.M($"NUVEM anexar: pasta={mun} area={aoi.Bbox.MinX:F0},{aoi.Bbox.MinY:F0},{aoi.Bbox.MaxX:F0},{aoi.Bbox.MaxY:F0} poligono={aoi.EhPoligono} doc={doc.Name}");
                // The overlap check runs only when the drawing's EPSG is 31982; in any other
                // system the area goes straight to the attach step.
                if (georef.Epsg == 31982 && !await AreaNaNuvemEscolhida(mun, aoi.Bbox))
                    return;
                await AnexarDensa(aoi, est.Ds, georef.Epsg, mun);
            }
            catch (AoiForaDoLimiteException ex) { AoiGrande(ex); }
            catch (Exception ex) { Erro(ex); }
        }
        catch (Exception ex) { Erro(ex); }
    }

    [CommandMethod("GMNUVEMCLASSIFICAR")]
    public async void NuvemClassificar()
    {
        try
        {
            if (!Licenciamento.LicencaGuarda.Ok())
                return;
            if (!Conferir())
                return;
            var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var est = NuvemDoDesenho(doc);
            // Only the folder is required here, unlike GMNUVEMANEXAR, which also needs the
            // dataset.
            if (est is null || string.IsNullOrEmpty(est.Pasta))
            {
                Ed.WriteMessage("\nEscolha a nuvem pelo botão Nuvem de Pontos (GMNUVEM).\n");
                return;
            }
            var visiveis = est.Visiveis ?? new List<string>();
            var georef = LerGeoref();
            Ed.WriteMessage("\nVelbeLia - Nuvem + Classificacao - delimite a area.");
            var aoi = Entidades.AoiHelper.Pedir(Ed, georef, true);
            if (aoi is null)
                return;
            Ed.WriteMessage($"\nÁrea: {aoi.Bbox.AreaHa:F2} ha  ({aoi.Bbox.MaxX - aoi.Bbox.MinX:F0} × {aoi.Bbox.MaxY - aoi.Bbox.MinY:F0} m · " +
                $"E {aoi.Bbox.MinX:F0}–{aoi.Bbox.MaxX:F0}  N {aoi.Bbox.MinY:F0}–{aoi.Bbox.MaxY:F0})");
            // Declared outside the try so the catch and finally blocks can reach it; it stays null
            // when the overlap check returns early.
            ProgressoTarefa? escC = null;
            try
            {
                var mun = est.Pasta;
                Entidades.Diag.M($"NUVEM classificar: pasta={mun} area={aoi.Bbox.MinX:F0},{aoi.Bbox.MinY:F0},{aoi.Bbox.MaxX:F0},{aoi.Bbox.MaxY:F0} poligono={aoi.EhPoligono} doc={doc.Name}");
                if (georef.Epsg == 31982 && !await AreaNaNuvemEscolhida(mun, aoi.Bbox))
                    return;
                // classificar leva alguns minutos no servidor: a janela de
                // progresso mostra as etapas
                escC = Tarefa("Nuvem + Classificação", "classificação da nuvem no servidor e anexo por classe",
                    ("Servidor: classificando a nuvem", 65), ("Baixando classificação", 15),
                    ("Anexando classes no desenho", 20));
                await ClassificarNuvem(aoi, visiveis, mun);
            }
            catch (AoiForaDoLimiteException ex) { escC?.Falhar("Área acima do limite do servidor"); AoiGrande(ex); }
            catch (Exception ex) { escC?.Falhar(Resumo1(ex.Message)); Erro(ex); }
            finally { escC?.Dispose(); }
        }
        catch (Exception ex) { Erro(ex); }
    }

    // Nuvem densa (sem classificar): os pontos da nuvem escolhida, recortados
    // na área, entram no desenho; o cache evita recortar de novo.
    private async Task AnexarDensa(Entidades.AoiHelper.Aoi aoi, DatasetGeoNode ds, int epsg, string? munNuvem = null)
    {
        // Without a folder, the current municipality is used both in the cache key and in the
        // file-name suffix.
        munNuvem ??= PluginApp.MunicipioAtual;
        var ns3d = CacheNs(ds);
        // mesma área anexada antes (com ou sem o contorno) não recorta nem
        // baixa de novo
        var paramNuvem = ParamNuvem(munNuvem);
        // First tier: a cached file already covering this area with the same folder parameter is
        // attached directly, with no crop and no download.
        var jaCache = PluginApp.Cache.BuscarCobertura(ns3d, "nuvem", aoi.Bbox, paramNuvem);
        if (jaCache != null)
        {
            // Size in MB (1048576 bytes = 1 MB), used only in the message.
            var mb = new System.IO.FileInfo(jaCache).Length / 1048576.0;
            Entidades.Diag.M("NUVEM cache mesma area: " + jaCache);
            Ed.WriteMessage($"\n♻ nuvem reaproveitada do cache ({mb:F0} MB) — mesma área.");
            await AnexarNuvemAutoAsync(jaCache, munNuvem, aoi.Bbox, true);
            return;
        }
        // um download anterior MAIOR que contém a área: recorte LOCAL das
        // coordenadas já baixadas, sem esperar o servidor
        var barato = PluginApp.Cache.BuscarContidaEmTodos("nuvem", aoi.Bbox, paramNuvem);
        if (barato != null)
        {
            try
            {
                var tam = new System.IO.FileInfo(barato).Length;
                var recorteDir = Path.Combine(PluginApp.Cache.Raiz, "_recorte");
                Directory.CreateDirectory(recorteDir);
                // download gigante (Porto Alegre inteiro) não tenta o recorte
                // LOCAL: tocaria o município inteiro (minutos); segue para o
                // recorte no servidor abaixo
                var saida = tam <= 1572864000L
                    ? await RecortarLasFora(barato, aoi.VerticesMundo,
                        ComNuvem(Path.Combine(recorteDir, "nuvem_" + ChaveAoi(aoi) + ".las"), munNuvem))
                    : null;
                // A null result from RecortarLasFora also falls through to the server.
                if (saida != null)
                {
                    Entidades.Diag.M("NUVEM recorte local de " + barato + " -> " + saida);
                    Ed.WriteMessage($"\n♻ nuvem recortada LOCALMENTE de um download maior ({tam / 1048576.0:F0} MB) — sem servidor.");
                    // Registering the crop makes the next request for this same area an exact
                    // first-tier hit.
                    PluginApp.Cache.Registrar(ns3d, saida, aoi.Bbox, "nuvem", paramNuvem);
                    await AnexarNuvemAutoAsync(saida, munNuvem, aoi.Bbox, true);
                    return;
                }
            }
            catch (Exception cx)
            {
                // A failed local crop only prints a note; execution continues to the server crop
                // below.
                Ed.WriteMessage("\n  (recorte local não deu: " + Resumo1(cx.Message) + " — baixando do servidor)");
            }
        }
        // Third tier: the cache path for this area, with the folder suffix so different
        // municipalities do not overwrite each other's crops.
        var destino = ComNuvem(PluginApp.Cache.CaminhoPara(ns3d, "nuvem", aoi.Bbox, ".las"), munNuvem);
        Ed.WriteMessage("\nSolicitando a nuvem colorida do modelo...");
        // Step weights 70/20/10 add up to 100.
        var esc = Tarefa("Nuvem de pontos", "recorte da nuvem colorida no servidor",
            ("Servidor: recortando a nuvem", 70), ("Baixando a nuvem", 20), ("Anexando no desenho", 10));
        try
        {
            Passo(0, aoi.Bbox.AreaHa.ToString("F2") + " ha");
            Entidades.Diag.M("NUVEM servidor: recorte da pasta " + munNuvem + " -> " + destino);
            // recorta do .laz clássico no servidor
            var recorte = await PluginApp.Api.RecorteNuvemAsync(munNuvem, aoi.Bbox, "laz");
            // Waits for the server crop job, reporting progress; only a job that finishes is
            // downloaded.
            recorte = await PluginApp.Api.AguardarJobAsync(recorte.JobId, Progresso("Nuvem de pontos"), CancellationToken.None, 1500, VigiaJobMs);
            Passo(1);
            await BaixarNuvemAsync(recorte, destino);
            // The file enters the cache only after the download succeeds, so a failed download
            // leaves no cache entry pointing at it.
            PluginApp.Cache.Registrar(ns3d, destino, aoi.Bbox, "nuvem", paramNuvem);
            var mb = new System.IO.FileInfo(destino).Length / 1048576.0;
            Ed.WriteMessage($"\n✔ nuvem recortada ({mb:F0} MB)");
            Passo(2);
            await AnexarNuvemAutoAsync(destino, munNuvem, aoi.Bbox, true);
        }
        catch (Exception ex) { esc?.Falhar(Resumo1(ex.Message)); throw; }
        finally { esc?.Dispose(); }
    }
}
