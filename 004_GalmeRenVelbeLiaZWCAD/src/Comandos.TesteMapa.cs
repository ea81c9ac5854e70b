/*
 * Runs an unattended map-layer test inside the open CAD session. It is driven by a key=value file
 * in the local application data folder, and each stage is logged through Tm. It logs in or waits
 * for a connection, loads the dataset catalog and WMS capabilities, and writes EPSG 31982
 * georeferencing under a document lock. It can also download an offline .gm package before adding
 * the layer with MapaTiles. A configurable list of view steps then runs: each moves the view,
 * polls MapaTiles until the view is complete or 30 s pass, and logs timings and how much of the
 * centre has no image.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Net.Http;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices.Core;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Cache;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    /// <summary>Roda uma camada dentro do CAD aberto, sem interacao, e grava o resultado de cada passo pelo Tm.</summary>
    [CommandMethod("TESTEMAPA", CommandFlags.Session)]
    public async void TesteMapa()
    {
        // Every exception lands in the outer catch and is logged as "ERRO", after which T3Fim at
        // the end still runs.
        try
        {
            T3Vigia.Iniciar();
            // Arquivo de cfg no formato chave=valor, um parametro de comando por chave
            var cfg = File.ReadAllLines(System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelbeLia", "teste-mapa.txt"))
                .Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
            // Lines are split at the first '=', so "a=b=c" yields key "a" and value "b=c". A
            // duplicate key makes ToDictionary throw into the outer catch. A missing key returns
            // padrao, which defaults to null.
            string Cfg(string chave, string padrao = null) => cfg.TryGetValue(chave, out var valor) ? valor : padrao;
            // A null prefix disables the PNG capture in TmVazio for every step.
            string out_ = Cfg("tela");
            Tm("inicio cad=AutoCAD cfg=" + string.Join(" ", cfg.Select(kv => kv.Key + "=" + kv.Value)));
            var sw = Stopwatch.StartNew();
            // Login direto so quando ha senha de teste no ambiente e portal no cfg
            var senhaTeste = Environment.GetEnvironmentVariable("GM_TESTE_SENHA");
            // A failed login is only logged and the run continues. When a password is set, the
            // wait loop below is skipped whether or not the login worked.
            if (!string.IsNullOrEmpty(senhaTeste) && Cfg("portal") != null)
            {
                try { await AutoConexao.Conectar(Cfg("portal"), Cfg("usuario"), senhaTeste); }
                catch (System.Exception e) { Tm("ERRO login " + Cfg("usuario") + "@" + Cfg("portal") + ": " + e.Message); }
                await T3Vigia.NaThreadDoCad();
            }
            // Sem senha de teste, espera ate 60s pela conexao pra o resto ir de camada ja logada
            while (string.IsNullOrEmpty(senhaTeste)
                && !(PluginApp.Auth is { EstaConectado: true }) && sw.ElapsedMilliseconds < 60000)
            {
                // The loop ends early when TentarAgora succeeds. Otherwise it pauses 2 s between
                // tries, giving roughly 30 attempts within the 60 s counted by sw.
                if (AutoConexao.TentarAgora()) break;
                await T3Esperar(2000);
            }
            Tm("conectado=" + (PluginApp.Auth?.EstaConectado ?? false) + " portal=" + PluginApp.Auth?.BaseUrl + " (" + sw.ElapsedMilliseconds + "ms)");

            // The catalog is read only when no datasets are held yet. If there is no catalog
            // either, the lookup below finds nothing and the run stops.
            if (PluginApp.Datasets == null && PluginApp.Catalogo != null)
            {
                var leitura = PluginApp.Catalogo;
                var novos = await leitura.ListarDatasetsAsync();
                PluginApp.GuardarDatasets(leitura, novos);
            }
            await T3Vigia.NaThreadDoCad();
            // The match is on Alternate. A missing "camada" key compares against null.
            var ds = PluginApp.Datasets?.FirstOrDefault(x => x.Alternate == Cfg("camada"));
            // T3Fim is called here because this return skips the call at the end of the method.
            if (ds == null) { Tm("ERRO camada " + Cfg("camada") + " nao esta no catalogo (" + (PluginApp.Datasets?.Count ?? 0) + " recursos)"); T3Fim(); return; }

            // An existing capabilities client is reused, but it is reloaded on every run.
            PluginApp.Capabilities ??= new WmsCapabilitiesClient(PluginApp.Auth);
            await PluginApp.Capabilities.CarregarAsync();
            await T3Vigia.NaThreadDoCad();
            var geo = new GeorefTransform { Epsg = 31982 };
            // Writing georef data and changing units need the document lock. A failure to set
            // IMAGEFRAME is ignored.
            using (var lockDoc = Application.DocumentManager.MdiActiveDocument.LockDocument())
            {
                XDataHelper.GravarGeoref(geo);
                GarantirMetros();
                // So no teste: imagens sem moldura
                try { Application.SetSystemVariable("IMAGEFRAME", (short)0); } catch { }
            }
            // Ext can be null. In that case the layer is not zoomed to its extent, and the window
            // steps below centre on 0,0.
            var ext = PluginApp.Capabilities.Extensao(ds.Alternate, geo.Epsg);
            Tm("camada " + ds.Alternate + " ext=" + (ext == null ? "null" : T3F(ext.MinX) + "," + T3F(ext.MinY) + " " + T3F(ext.MaxX) + "," + T3F(ext.MaxY)) + " tela=" + Application.GetSystemVariable("SCREENSIZE"));

            // baixaroffline=<resolucao>: baixa o pacote .gm dessa camada antes de colocar na tela
            string offlineTif = Cfg("baixaroffline");
            if (offlineTif != null)
            {
                PluginApp.Wmts ??= new WmtsClient(PluginApp.Auth);
                await PluginApp.Wmts.CarregarAsync();
                // The invariant culture makes "0.5" parse with a decimal point on any locale. A
                // value that is not a number throws into the outer catch.
                double resMelhor = double.Parse(offlineTif, System.Globalization.CultureInfo.InvariantCulture);
                string destino = OrtofotoOffline.CaminhoGm(PluginApp.Cache.Raiz, PluginApp.Auth.BaseUrl, ds.Alternate);
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                var swb = Stopwatch.StartNew();
                int npacote = await PacoteGm.BaixarAsync(PluginApp.Wmts, ds.Alternate, geo.Epsg, ext, resMelhor, destino);
                string versao = await OrtofotoOffline.VersaoAsync(PluginApp.Wmts, ds.Alternate, geo.Epsg, ext);
                OrtofotoOffline.Gravar(PluginApp.Cache.Raiz, new OrtofotoOffline.Dados
                {
                    Alternate = ds.Alternate, Titulo = ds.Titulo, Portal = PluginApp.Auth.BaseUrl, Epsg = geo.Epsg, ResMaisFina = resMelhor,
                    Versao = versao, Baixada = DateTime.Now, Tiles = npacote, Bytes = new FileInfo(destino).Length,
                    BaseUrlTiles = PluginApp.Wmts.BaseUrl, Extensao = ext
                }, PluginApp.Wmts.UltimoXml);
                await T3Vigia.NaThreadDoCad();
                // Integer division by 1048576 (bytes per MiB) truncates, so 5,500,000 bytes is
                // logged as 5 MB.
                Tm("offline baixada: " + npacote + " tiles, " + (new FileInfo(destino).Length / 1048576) + " MB em " + swb.ElapsedMilliseconds + "ms, versao=" + versao);
            }
            // offline=1: sem rede, so a ortofoto offline
            if (Cfg("offline") == "1") { MapaTiles.ForcarOffline = true; Tm("modo SEM REDE (teste): só a ortofoto offline"); }

            var swFeixe = Stopwatch.StartNew();
            await MapaTiles.AdicionarAsync(ds, geo, geo.Epsg);
            if (ext != null)
            {
                ZoomParaExtensao(ext, geo);
                await MapaTiles.ForcarAtualizarAsync();
            }
            await T3Vigia.NaThreadDoCad();
            Tm("adicionado " + swFeixe.ElapsedMilliseconds + "ms colocados=" + MapaTiles.Colocados + " falhas=" + MapaTiles.Falhas + " formato=" + MapaTiles.Formato);

            // cada passo move a vista e espera o mapa completar (ate 30s) antes de medir como ficou
            double cxPasso = ext == null ? 0 : (ext.MinX + ext.MaxX) / 2, cyPasso = ext == null ? 0 : (ext.MinY + ext.MaxY) / 2;
            // The default sequence is used when "passos" is absent. Blank entries from extra
            // commas are dropped.
            var sequencia = (Cfg("passos") ?? "espera,out,out,in,pan,ext,area20,area2,rodaout,rodaout,rodain,out,out")
                .Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            int falhasPasso = 0, numeroPasso = 0;
            foreach (var passo in sequencia)
            {
                // Colocados before the step is the baseline for counting new tiles. The counter
                // also advances for unknown steps, so numbers match list positions.
                int colocadosAntes = MapaTiles.Colocados; numeroPasso++;
                var v0 = VistaLida.De(Application.DocumentManager.MdiActiveDocument.Editor);
                switch (passo)
                {
                    case "out": await T3Cmd("._ZOOM 0.25x "); break;
                    case "in": await T3Cmd("._ZOOM 4x "); break;
                    // Pans along X by 30% of the current view width, e.g. width 1000 gives a
                    // displacement of 300.
                    case "pan": await T3Cmd("._-PAN 0,0 " + T3F(v0.Width * 0.3) + ",0 "); break;
                    case "ext": await T3Cmd("._ZOOM _E "); break;
                    // Zooms to a square window of side 142 around the extent centre. A centre of
                    // 500000,7000000 gives corners 499929,6999929 and 500071,7000071.
                    case "area2": await T3Cmd("._ZOOM _W " + T3F(cxPasso - 142 / 2.0) + "," + T3F(cyPasso - 142 / 2.0) + " " + T3F(cxPasso + 142 / 2.0) + "," + T3F(cyPasso + 142 / 2.0) + " "); break;
                    case "area20": await T3Cmd("._ZOOM _W " + T3F(cxPasso - 448 / 2.0) + "," + T3F(cyPasso - 448 / 2.0) + " " + T3F(cxPasso + 448 / 2.0) + "," + T3F(cyPasso + 448 / 2.0) + " "); break;
                    case "perto": await T3Cmd("._ZOOM _W " + T3F(cxPasso - 20 / 2.0) + "," + T3F(cyPasso - 20 / 2.0) + " " + T3F(cxPasso + 20 / 2.0) + "," + T3F(cyPasso + 20 / 2.0) + " "); break;
                    case "pertissimo": await T3Cmd("._ZOOM _W " + T3F(cxPasso - 8 / 2.0) + "," + T3F(cyPasso - 8 / 2.0) + " " + T3F(cxPasso + 8 / 2.0) + "," + T3F(cyPasso + 8 / 2.0) + " "); break;
                    case "rodaout": await TmRoda(-4); break;
                    case "rodain": await TmRoda(4); break;
                    case "pausa": await T3Esperar(4000); break;
                    case "espera": break;
                    // Continue skips the wait and the log line, so an unknown step is not counted
                    // as a failure.
                    default: Tm("passo desconhecido " + passo); continue;
                }
                var swPasso = Stopwatch.StartNew();
                long msPrimeiro = -1, msCompleto = -1;
                // After a 150 ms pause, the view is polled every 50 ms for up to 30 s.
                await T3Esperar(150);
                while (swPasso.ElapsedMilliseconds < 30000)
                {
                    // Records the first poll at which new tiles appear. If tiles only arrive after
                    // the loop, the log shows "?" instead.
                    if (msPrimeiro < 0 && MapaTiles.Colocados > colocadosAntes) msPrimeiro = swPasso.ElapsedMilliseconds;
                    // Completion is accepted only after 400 ms, so a complete flag left over from
                    // the previous view does not end the wait at once.
                    if (MapaTiles.VistaCompleta && !MapaTiles.Ocupado && swPasso.ElapsedMilliseconds > 400) { msCompleto = swPasso.ElapsedMilliseconds; break; }
                    await T3Esperar(50);
                }
                // The view is read before the extra 400 ms pause that precedes the screen
                // measurement.
                var v = VistaLida.De(Application.DocumentManager.MdiActiveDocument.Editor);
                await T3Esperar(400);
                double vazio = TmVazio(out_ == null ? null : out_ + "-" + numeroPasso.ToString("00") + "-" + passo + ".png");
                // A step passes only if completion was seen within the 30 s limit. Each failure is
                // counted for the final result.
                bool ok = msCompleto >= 0;
                if (!ok) falhasPasso++;
                Tm("PASSO " + numeroPasso + " " + passo + " largura=" + T3F(v.Width) + "m nivel=" + MapaTiles.UltimoNivel + " primeiro=" + (msPrimeiro < 0 ? (MapaTiles.Colocados > colocadosAntes ? "?" : "nenhum") : msPrimeiro + "ms") + " completo=" + (ok ? msCompleto + "ms" : "NAO(30s)") + " novos=" + (MapaTiles.Colocados - colocadosAntes) + " tiles=" + MapaTiles.Quantidade + " falhas=" + MapaTiles.Falhas + " centroSemImagem=" + T3F(vazio * 100) + "% baixados jpg=" + MapaTiles.BaixadosJpg + " png=" + MapaTiles.BaixadosPng + " precarga=" + MapaTiles.PreCarregados + (ok ? "" : " ult.falha=" + MapaTiles.UltimaFalha));
            }
            Tm("RESULTADO " + (falhasPasso == 0 ? "OK" : "FALHOU " + falhasPasso + " passo(s)") + " " + T3Vigia.Texto());
            // Tiles are cleared under the document lock, and any error during cleanup is ignored.
            try { using (var lockDoc = Application.DocumentManager.MdiActiveDocument.LockDocument()) MapaTiles.Limpar(); } catch { }
        }
        catch (System.Exception e) { Tm("ERRO " + e); }
        T3Fim();
    }
}
