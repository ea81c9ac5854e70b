/*
 * Implements the point-cloud terrain (MDT) commands, the municipal vector-layer download and the
 * command that sends edits back, plus a few palette, ribbon and diagnostic commands. GMMDT checks
 * that published point clouds exist and outlines the one that best covers the current view, then
 * queues GMMDTAREA. GMMDTAREA asks for an area, finds which cloud covers it, and has BaixarCurvas
 * run a server job, download the resulting DXF into the cache and insert it. GMVETORES downloads
 * WFS features for each chosen layer and registers them in PluginApp.Sessao. GMENVIAR reads that
 * session to send new objects first and then one transaction per layer for edited and deleted
 * features.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Edicao;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Dados;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Paleta;
using GalmeRen.VelbeLia.ZWCAD.Ribbon;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Bd = Teigha.DatabaseServices;
using Gi = Bricscad.EditorInput;
using Gs = Bricscad.ApplicationServices;
using Tr = Teigha.Runtime;
using WinForms = System.Windows.Forms;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    /// <summary>Caminho local da nuvem, lido das propriedades do objeto OU das suas referências.</summary>
    private static string CaminhoDaNuvem(Bd.Entity ent, Bd.Transaction tr)
    {
        // The entity's own string properties are tried first. After that, each ObjectId property
        // whose name contains "Def" (any case) is followed to the object it points to, which is
        // opened inside the caller's transaction. The first path found wins, and null means no
        // candidate matched; any reflection failure is swallowed.
        string c = CaminhoEmPropriedades(ent);
        if (c != null) return c;
        try
        {
            foreach (var p in ent.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                // Indexed properties are skipped because GetValue would need index arguments for
                // them.
                if (p.PropertyType != typeof(Bd.ObjectId) || p.GetIndexParameters().Length != 0) continue;
                if (p.Name.IndexOf("Def", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                Bd.ObjectId refId;
                // A getter that throws only skips that property, so the loop keeps going.
                try { refId = (Bd.ObjectId)p.GetValue(ent, null); } catch { continue; }
                // Null or invalid ids are rejected before GetObject, which would otherwise throw
                // on them.
                if (refId.IsNull || !refId.IsValid) continue;
                Bd.DBObject obj;
                // The object is opened ForRead, so nothing in the drawing is changed, but tr must
                // still be active.
                try { obj = tr.GetObject(refId, Bd.OpenMode.ForRead); } catch { continue; }
                c = CaminhoEmPropriedades(obj);
                if (c != null) return c;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Scans public, non-indexed string properties whose names contain File, Path or Source and
    /// returns the first non-blank value ending in .rcs, .las, .laz, .rcp, .ply or .xyz. For
    /// example, "D:\\Scans\\Area.LAZ" lowercases to end in ".laz" and is returned with its original
    /// casing. When several properties match, the order reflection lists them in decides which one
    /// is returned.
    /// </summary>
    private static string CaminhoEmPropriedades(object o)
    {
        // A null input, such as a failed lookup, just yields null instead of throwing.
        if (o == null) return null;
        try
        {
            foreach (var p in o.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (p.PropertyType != typeof(string) || p.GetIndexParameters().Length != 0) continue;
                string nome = p.Name;
                if (nome.IndexOf("File",   System.StringComparison.OrdinalIgnoreCase) < 0 &&
                    nome.IndexOf("Path",   System.StringComparison.OrdinalIgnoreCase) < 0 &&
                    nome.IndexOf("Source", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                string s;
                try { s = p.GetValue(o, null) as string; } catch { continue; }
                if (string.IsNullOrWhiteSpace(s)) continue;
                string low = s.ToLowerInvariant();
                if (low.EndsWith(".rcs") || low.EndsWith(".las") || low.EndsWith(".laz") ||
                    low.EndsWith(".rcp") || low.EndsWith(".ply") || low.EndsWith(".xyz")) return s;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// A null slug is looked up as "". The first three entries of the table value become the RGB
    /// channels, and an unknown slug returns null rather than a default color.
    /// </summary>
    private static Teigha.Colors.Color CorDaClasse(string slug)
        => _coresClasse.TryGetValue(slug ?? "", out var c)
            ? Teigha.Colors.Color.FromRgb((byte)c[0], (byte)c[1], (byte)c[2]) : null;

    /// <summary>
    /// Asks for the contour interval, starts the server job for municipioNuvem (or the current
    /// municipality when none is given), waits for it, downloads the DXF into the cache and inserts
    /// it. Progress is shown as three steps weighted 75/10/15.
    /// </summary>
    private async System.Threading.Tasks.Task BaixarCurvas(GalmeRen.VelbeLia.ZWCAD.Entidades.AoiHelper.Aoi aoi, string municipioNuvem = null)
    {
        var r = Ed.GetDouble("\nIntervalo entre curvas (m) <1.0>: ");
        // Any prompt status other than OK, such as Esc or an empty Enter, falls back to 1.0 m.
        double intervalo = r.Status == Gi.PromptStatus.OK ? r.Value : 1.0;

        var cm  = municipioNuvem ?? PluginApp.MunicipioAtual;

        // The progress task is disposed when the method returns. On failure it is first marked
        // with a short message, and the exception is rethrown so MdtArea's handlers still report
        // it.
        using var esc = Tarefa("Curvas de nível", "MDT e curvas geradas no servidor",
            ("Servidor: gerando o MDT e as curvas", 75),
            ("Baixando as curvas", 10),
            ("Inserindo no desenho", 15));
        try
        {
            // The format string shows at most two decimals, so 2.5 prints "2.5" and 1.0 prints
            // "1".
            Passo(0, $"intervalo {intervalo:0.##} m");
            var job = await PluginApp.Api.DerivadoMdtAsync(cm, aoi.Bbox, 0.5, intervalo, "dxf_curvas");
            // Polling cannot be cancelled because CancellationToken.None is passed.
            job = await PluginApp.Api.AguardarJobAsync(job.JobId, Progresso("Curvas de nível"), System.Threading.CancellationToken.None, 1500, VigiaJobMs);
            var dest = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "mdt", aoi.Bbox, ".dxf");
            Passo(1);
            await PluginApp.Api.BaixarAsync(job, dest, System.Threading.CancellationToken.None);
            Passo(2);
            EntityFactory.InserirDxf(dest, LerGeoref(), "GEOM_MDT_CURVAS_MESTRA", false);
            Ed.WriteMessage($"\n✔ Curvas de nível ({intervalo} m) inseridas.\n");
        }
        catch (System.Exception ex) { esc?.Falhar(Resumo1(ex.Message)); throw; }
    }

    /// <summary>
    /// The guard order is the licence check, then Conferir, and only after that the georeference
    /// and drawing units.
    /// </summary>
    [Tr.CommandMethod("GMMDT")]
    public async void Mdt()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        if (!Conferir()) return;
        var georef0 = LerGeoref();                 // o GMMDTAREA relê para escolher a nuvem da área dele
        GarantirUnidade(georef0);
        try
        {
            // If listing the clouds throws, the error is only printed and the command still goes
            // on to queue GMMDTAREA.
            var nuvens = await NuvensPublicadas();
            if (nuvens.Count == 0)
            {
                Ed.WriteMessage("\n⚠ Nenhuma nuvem de pontos publicada — o MDT precisa da nuvem densa. Veja GMNUVENS.\n");
                // This return skips the SendStringToExecute below, so with no published clouds the
                // area prompt never starts.
                return;
            }

            // The view box is center ± half the width and height. A center of (1000, 2000) with
            // width 400 and height 300 gives X 800–1200 and Y 1850–2150. If reading the view
            // fails, visao stays null and every cloud scores 0.
            GalmeRen.VelbeLia.Core.Models.Bbox visao = null;
            try
            {
                using (var v = Ed.GetCurrentView())
                {
                    double cx = v.CenterPoint.X, cy = v.CenterPoint.Y;
                    visao = new Bbox { MinX = cx - v.Width / 2, MaxX = cx + v.Width / 2,
                                       MinY = cy - v.Height / 2, MaxY = cy + v.Height / 2 };
                }
            }
            catch { /* sem vista útil — não escolhe pela vista */ }

            // A nuvem que mais cobre a vista atual; sem sobreposição, a primeira com extensão.
            GalmeRen.VelbeLia.Core.Api.NuvemPublicada escolha = null;
            // Starting at -1 lets the first cloud with an extent win even with zero overlap. Later
            // clouds replace it only when their overlap is strictly larger, so with overlaps 0,
            // 50, 50 the second cloud is kept.
            double cobre = -1d;
            foreach (var n in nuvens)
            {
                if (n.Extent == null) continue;
                double a = visao != null && BoxsSobrepoem(visao, n.Extent) ? AreaSobreposta(visao, n.Extent) : 0d;
                if (a > cobre) { cobre = a; escolha = n; }
            }
            // When no cloud has an Extent, escolha stays null and no outline is drawn.
            if (escolha != null)
                MostrarLimiteMundo(escolha.Extent, georef0, "da nuvem \"" + escolha.Municipio + "\"");
            if (nuvens.Count > 1)
                Ed.WriteMessage($"\n  ({nuvens.Count} nuvens publicadas — a área que você desenhar escolhe a "
                              +  "nuvem que a cobre)");
        }
        catch (System.Exception ex) { Ed.WriteMessage($"\n  ⚠ [nuvem] {ex.Message}"); }

        // Segue direto para desenhar a área (GMMDTAREA).
        Gs.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("GMMDTAREA ", true, false, true);
    }

    [Tr.CommandMethod("GMMDTAREA")]
    public async void MdtArea()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        if (!Conferir()) return;

        var georef = LerGeoref();
        // A null area ends the command with no message.
        var aoi    = GalmeRen.VelbeLia.ZWCAD.Entidades.AoiHelper.Pedir(Ed, georef, true);
        if (aoi == null) return;
        // Area is printed in hectares with two decimals, and the box width × height in whole
        // metres.
        Ed.WriteMessage($"\nÁrea: {aoi.Bbox.AreaHa:F2} ha  ({aoi.Bbox.MaxX - aoi.Bbox.MinX:F0} × {aoi.Bbox.MaxY - aoi.Bbox.MinY:F0} m)");

        try
        {
            // Município da nuvem que cobre a área (só em EPSG 31982).
            string mun = georef.Epsg == 31982
                ? await MunicipioNuvemNoLocal(aoi.Bbox, true, false) : null;
            // In any CRS other than EPSG 31982 the lookup is skipped, so mun is null and this
            // warning appears even if a cloud does cover the area.
            if (mun == null)
            {
                Ed.WriteMessage("\n⚠ Nenhuma nuvem de pontos publicada cobre esta área — não dá para gerar o MDT aqui.\n");
                return;
            }
            // The cloud's municipality is passed on, so the job is asked for that municipality
            // rather than the connected one.
            await BaixarCurvas(aoi, mun);
        }
        catch (GalmeRen.VelbeLia.Core.Api.AoiForaDoLimiteException ex) { AoiGrande(ex); }
        catch (System.Exception ex) { Erro(ex); }
    }

    // ── Vetores (camadas do município) ───────────────

    [Tr.CommandMethod("GMVETORES")]
    public async void Vetores()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        if (!Conferir()) return;

        using var catalogo = new CatalogoForm();
        var r0 = Gs.Application.ShowModalDialog(catalogo);
        if (r0 != WinForms.DialogResult.OK) return;
        // Selecionados may be null, and only datasets flagged EhVetor are kept.
        var selecionadas = catalogo.Selecionados?.Where(d => d.EhVetor).ToList();
        if (selecionadas == null || selecionadas.Count == 0)
        {
            Ed.WriteMessage("\nSelecione ao menos uma camada vetorial.\n");
            return;
        }

        // Layers are handled one after another, and each one asks for its own area before the next
        // begins.
        foreach (var ds in selecionadas)
            await BaixarVetores(ds.Alternate);
    }

    private async System.Threading.Tasks.Task BaixarVetores(string typeName)
    {
        Ed.WriteMessage($"\nGeoMunicípios · {typeName} - delimite a área.");

        var georef    = LerGeoref();
        // The dataset is matched case-insensitively by Alternate. When nothing matches, no outline
        // is shown but the download still proceeds.
        var ds        = PluginApp.Datasets?.FirstOrDefault(d => string.Equals(d.Alternate, typeName, System.StringComparison.OrdinalIgnoreCase));
        if (ds != null) MostrarLimiteRecurso(ds, georef);
        int epsgDesenho = georef.Epsg;
        var aoi       = GalmeRen.VelbeLia.ZWCAD.Entidades.AoiHelper.Pedir(Ed, georef, false);
        if (aoi == null) return;

        try
        {
            // The drawing's EPSG is sent so the features arrive in the drawing's coordinate
            // system.
            var feats = await PluginApp.Wfs.GetFeaturesAsync(
                PluginApp.MunicipioAtual, typeName, aoi.Bbox, epsgDesenho, 20000);
            // An empty result returns before anything is added to the session or the drawing.
            if (feats.Count == 0)
            {
                Ed.WriteMessage("\nNenhuma feição encontrada nesta área.\n");
                return;
            }

            // The features are registered in the session before any entities are drawn.
            PluginApp.Sessao.AdicionarSnapshot(feats);
            // n counts drawing entities, which can differ from the number of features.
            int n = GeoJsonFactory.CriarVetores(feats, georef);
            Ed.WriteMessage($"\n✔ {feats.Count} feições ({n} entidades) em "
                          + $"{GeoJsonFactory.CamadaPara(typeName)}. Edite e use GMENVIAR para gravar no servidor.\n");
            PaletaVelbeLia.Mostrar();
        }
        catch (System.Exception ex) { Erro(ex); }
    }

    // ── Envio de alterações ───────────────────────────────────────────────

    [Tr.CommandMethod("GMENVIAR")]
    public async void Enviar()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        if (!Conferir()) return;
        var sessao = PluginApp.Sessao;
        int novas = 0;
        if (sessao != null)
        {
            // New objects are sent first. If that throws, the command stops before any edit or
            // deletion is sent.
            try { novas = await EnviarNovasAsync(sessao); }
            catch (System.Exception ex) { Erro(ex); return; }
        }

        // With no pending edits, the message depends only on whether any new objects went out.
        if (sessao == null || !sessao.TemPendencias)
        {
            Ed.WriteMessage(novas > 0 ? "\n✔ Objetos novos enviados.\n" : "\nNenhuma alteração pendente.\n");
            return;
        }
        try
        {
            // Edições de feições existentes: uma Transaction por camada.
            var grupos = sessao.Features.Values
                .Where(f => f.Estado == EstadoFeature.Editada || f.Estado == EstadoFeature.Excluida)
                .GroupBy(f => f.Camada);
            foreach (var camada in grupos)
            {
                var xml = TransactionBuilder.MontarPorCamada(
                    camada.Key,
                    camada.Where(f => f.Estado == EstadoFeature.Editada),
                    null,
                    camada.Where(f => f.Estado == EstadoFeature.Excluida),
                    null);
                // Layers are sent in sequence. An exception stops the remaining layers, while
                // layers already sent stay applied on the server.
                var res = await PluginApp.Wfs.EnviarTransactionAsync(xml);
                Ed.WriteMessage($"\n{camada.Key}: {res.Atualizados} atualizadas, {res.Excluidos} excluídas.");
            }
            Ed.WriteMessage("\n✔ Alterações enviadas.\n");
        }
        catch (System.Exception ex) { Erro(ex); }
    }

    // ── Catálogo / Ribbon / Diagnóstico ───────────────────────────────────

    [Tr.CommandMethod("GMCATALOGO")]
    public void Catalogo()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        PaletaVelbeLia.Mostrar();
    }

    [Tr.CommandMethod("GMRIBBON")]
    public void Ribbon()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        RibbonBuilder.Forcar();
    }

    [Tr.CommandMethod("GMDIAG")]
    public void Diagnostico()
    {
        // Needs only the licence and not Conferir, so it also works while disconnected.
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        string recursos = string.Join(", ", asm.GetManifestResourceNames());
        Ed.WriteMessage("\n──────── GeoMunicípios · diagnóstico ────────");
        Ed.WriteMessage($"\nDLL: {asm.Location}");
        Ed.WriteMessage($"\nVersão: {asm.GetName().Version}");
        Ed.WriteMessage($"\nRibbon disponível: {RibbonBuilder.Disponivel}");
        Ed.WriteMessage($"\nRibbon criada: {RibbonBuilder.Criada}");
        Ed.WriteMessage($"\nÚltimo erro: {RibbonBuilder.UltimoErro ?? "(nenhum)"}");
        // The names of the embedded manifest resources are listed, or "NENHUM" when there are
        // none.
        Ed.WriteMessage($"\nÍcones embutidos: {(string.IsNullOrEmpty(recursos) ? "NENHUM" : recursos)}");
        Ed.WriteMessage($"\nMapa dinâmico: {(MapaDinamico.Ativo ? "ativo" : "inativo")} "
                      + $"({MapaDinamico.Quantidade} camada(s))");
        // Shows the URL only when Auth exists and reports itself connected, and "não" otherwise.
        Ed.WriteMessage($"\nConectado: {(PluginApp.Auth != null && PluginApp.Auth.EstaConectado ? PluginApp.UrlAtual : "não")}");
        Ed.WriteMessage($"\nCatálogo EPSG: {CrsCatalog.Todos.Count} sistemas");
        Ed.WriteMessage("\n──────────────────────────────────────\n");
    }

    [Tr.CommandMethod("GMGEOPORTAL")]
    public void Geoportal()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        string url = PluginApp.UrlAtual;
        // Without a current URL a warning dialog is shown and the palette is not opened.
        if (string.IsNullOrEmpty(url))
        {
            Mensagem.Mostrar(null,
                "Conecte-se a um município antes de abrir o geoportal.",
                "GeoMunicípios", Mensagem.Tipo.Aviso);
            return;
        }
        Ed.WriteMessage($"\nAbrindo o geoportal de {PluginApp.MunicipioAtual}...\n");
        GeoportalPalette.Mostrar(url);
    }

    [Tr.CommandMethod("GMMAPADIAG")]
    public void MapaDiagnostico()
    {
        if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
        // Mostra em que etapa o mapa dinâmico deixa de funcionar.
        Ed.WriteMessage("\n────── GeoMunicípios · mapa dinâmico ──────");
        Ed.WriteMessage($"\nAtivo: {(MapaDinamico.Ativo ? "sim" : "não")}   "
                      + $"camadas: {MapaDinamico.Quantidade}");
        // Disparos, Redesenhos and Falhas are counters that the hint lines printed below this
        // interpret.
        Ed.WriteMessage($"\nDisparos do gatilho: {MapaDinamico.Disparos}");
        Ed.WriteMessage($"\nRedesenhos concluídos: {MapaDinamico.Redesenhos}");
        Ed.WriteMessage($"\nFalhas: {MapaDinamico.Falhas}");
        Ed.WriteMessage($"\nÚltima falha: {MapaDinamico.UltimaFalha ?? "(nenhuma)"}");
        Ed.WriteMessage("\n  disparos em 0  → o gatilho não roda");
        Ed.WriteMessage("\n  disparos > 0 e redesenhos em 0 → a vista não é considerada alterada");
        Ed.WriteMessage("\n  falhas > 0 → veja a mensagem acima");
        Ed.WriteMessage("\n───────────────────────────────────────────\n");
    }
}
