using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using static GalmeRen.VelbeLia.ZWCAD.PluginApp;
using Drawing = System.Drawing;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    /// <summary>Nome da área (município / localidade) descrita por <paramref name="area"/>: a nuvem de pontos cujo
    /// bbox mais sobrepõe o polígono e — se <paramref name="precisaCor"/> — que tem cor RGB (a malha precisa de cor
    /// por vértice; uma nuvem SLAM sem cor não serve). Com <paramref name="avisar"/>, escreve na linha de comando
    /// se a nuvem casa a área, tem cor ou falta.</summary>
    private async Task<string?> NuvemDoLocal(Bbox? area, bool precisaCor = false, bool avisar = false)
    {
        if (area is null) return null;
        var nuvens = await NuvensPublicadas();
        NuvemPublicada? best = null, bestRgb = null;
        double cobBest = 0, cobRgb = 0;
        foreach (var n in nuvens)
        {
            if (n.Extent is null || !BoxsSobrepoem(area, n.Extent)) continue;
            // Coverage is the share of the area's bbox that the cloud's extent overlaps, in the
            // range 0..1. Example: 30 of a 120 m² bbox covered gives 0.25. The 1e-9 floor keeps a
            // degenerate zero-area bbox from dividing by zero.
            double cob = AreaSobreposta(area, n.Extent) / Math.Max(1e-9, AreaBbox(area));
            // When colour is required, clouds without RGB are only tracked apart so the warning
            // can name the best colourless match; they are never returned.
            if (precisaCor && !n.TemRgb)
            {
                if (Melhor(cob, n, cobRgb, bestRgb)) { cobRgb = cob; bestRgb = n; }
                continue;
            }
            if (Melhor(cob, n, cobBest, best)) { cobBest = cob; best = n; }
        }

        if (avisar)
        {
            if (best is not null)
                Ed.WriteMessage($"\n  [nuvem] nuvem de pontos no local: \"{best.Municipio}\" (cobre {cobBest:P0} da área{(best.TemRgb ? ", com cor RGB" : ", SEM cor RGB")}).");
            else if (bestRgb is not null)
                Ed.WriteMessage($"\n  ⚠ [nuvem] a nuvem \"{bestRgb.Municipio}\" cobre {cobRgb:P0} deste local, mas NÃO TEM COR (formato de ponto {bestRgb.Formato}, só geometria/intensidade — típico de SLAM). Não dá para colorir a malha com ela.");
            else
                Ed.WriteMessage($"\n  ⚠ [nuvem] nenhuma nuvem de pontos publicada cobre este local{(nuvens.Count == 0 ? " (o servidor não listou nuvens)." : ". Use GMNUVENS para ver as publicadas.")}");
        }
        // Returns null when the area is null, nothing overlaps, or only colourless clouds overlap
        // while colour is required.
        return best?.Municipio;
    }

    /// <summary>Deixa a nuvem no formato de anexo do AutoCAD: devolve o cache local <c>.rcs</c> (computando na
    /// primeira vez — demorado, com progresso).</summary>
    private async Task<string?> IndiceNuvemLocal(string las)
    {
        if (string.IsNullOrEmpty(las) || EhRcs(las)) return las;   // veio direto como .rcs: nada a fazer
        if (!ConversorRcs.Disponivel) return las;                  // sem ReCap instalado: anexa no formato de origem
        string cache = Path.Combine(PluginApp.Cache.Raiz, "indice_nuvem");
        string rcs = ConversorRcs.CaminhoRcs(las, cache);

        // já convertida E mais nova que o LAS de origem → pronta; se o LAS for mais novo, converte de novo.
        if (ConversorRcs.Pronto(rcs) && File.GetLastWriteTimeUtc(rcs) >= File.GetLastWriteTimeUtc(las))
        {
            Ed.WriteMessage("\n  [nuvem] índice .rcs já pronto — anexa sem converter.");
            return rcs;
        }

        var t = ProgressoTarefa.Atual;
        // An already running task is reused and only its track is added; only a task started here
        // is concluded or failed here, so a caller's task is never closed early.
        bool own = t is null || t.Terminou;
        if (own)
        {
            t = ProgressoTarefa.Iniciar("Nuvem de pontos", "convertendo para o formato do AutoCAD (.rcs)", Ed.WriteMessage,
                ("Convertendo para .rcs", 1));
            t.Etapa(0);
        }
        var ct = t!.PermitirCancelar("a nuvem não será anexada");
        var trilha = t.Trilha("Conversão para .rcs");
        var sw = Stopwatch.StartNew();
        // Each progress message reports the track at 25, so the bar sits there until the final
        // 100.
        var prog = new Progress<string>(m => { trilha.Report(25); Ed.WriteMessage("\n  " + m); });
        Ed.WriteMessage("\n  [nuvem] convertendo para .rcs em segundo plano (andamento na janela da tarefa)...");
        try
        {
            string? achado = await ConversorRcs.ConverterAsync(las, cache, prog, ct);
            trilha.Report(100);
            if (achado != null)
            {
                Ed.WriteMessage($"\n  [nuvem] convertida para .rcs em {sw.Elapsed.TotalSeconds:F0} s ({new FileInfo(achado).Length / 1048576.0:N0} MB).");
                if (own) t.Concluir();
                return achado;
            }
            // A null result after cancellation is treated as cancelled and returns null, not the
            // source file.
            if (ct.IsCancellationRequested) { Ed.WriteMessage("\n  [nuvem] conversão cancelada — a nuvem não foi anexada."); if (own) t.Falhar("cancelado"); return null; }
            Ed.WriteMessage("\n  [nuvem] o conversor do AutoCAD não concluiu.");
        }
        catch (OperationCanceledException)
        {
            Ed.WriteMessage("\n  [nuvem] conversão cancelada — a nuvem não foi anexada.");
            if (own) t.Falhar("cancelado");
            return null;
        }
        catch (Exception ex)
        {
            Ed.WriteMessage("\n  [nuvem] conversão .rcs falhou (" + Resumo1(ex.Message) + ").");
        }
        if (own) t.Concluir("sem conversão");
        // On failure or an unfinished conversion, the original file is returned so attaching still
        // works in its source format.
        return las;   // sem .rcs: anexa no formato de origem (LAS/E57)
    }
}
