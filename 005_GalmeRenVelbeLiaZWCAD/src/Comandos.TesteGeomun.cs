/*
 * Runs a scripted test of the map tile layer inside the CAD session and writes its progress
 * through Tm. It reads key=value settings from "teste-mapa.txt" under local application data. It
 * then logs in or waits for a connection, loads the dataset catalog and capabilities, and writes a
 * fixed georeference into the drawing. It can also download an offline package before adding the
 * chosen layer with MapaTiles. Each configured view step (zoom, pan, wheel) is followed by polling
 * MapaTiles until the view is complete or 30 s pass, and the timings and counters for that step
 * are logged. T3Vigia.NaThreadDoCad is awaited after the network calls and before the code touches
 * the document again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// The Session flag runs the command in application context, so the document has to be
        /// locked explicitly before the drawing is changed, as is done further down.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("GEOMUN", Autodesk.AutoCAD.Runtime.CommandFlags.Session)]
        public async Task VelbeLia()
        {
            try
            {
                T3Vigia.Iniciar();
                // Only lines containing '=' are kept, split at the first '=' and trimmed on both
                // sides. A missing file, or a key that appears twice (ToDictionary throws), ends
                // in the outer catch.
                var cfg = File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelbeLia", "teste-mapa.txt"))
                    .Where(l => l.Contains("="))
                    .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
                // Gives back the default when the key is absent, and every caller here passes null
                // as that default.
                string Cfg(string chave, string padrao) => cfg.TryGetValue(chave, out var valor) ? valor : padrao;
                var tela = Cfg("tela", null);
                Tm("inicio cad=ZWCAD cfg=" + string.Join(" ", cfg.Select(kv => kv.Key + "=" + kv.Value)));
                var sw = Stopwatch.StartNew();
                var senhaTeste = Environment.GetEnvironmentVariable("GM_TESTE_SENHA");
                // An explicit login happens only when both the GM_TESTE_SENHA variable and a
                // "portal" setting exist. A failed login is only logged and the run goes on.
                if (!string.IsNullOrEmpty(senhaTeste) && Cfg("portal", null) != null)
                {
                    try { await AutoConexao.Conectar(Cfg("portal", null), Cfg("usuario", null), senhaTeste); }
                    catch (Exception exLogin) { Tm(@"ERRO login " + Cfg("usuario", null) + "@" + Cfg("portal", null) + @": " + (exLogin.Message)); }
                    await Comandos.T3Vigia.NaThreadDoCad();
                }
                // With no test password, this polls every 2 s for up to 60 s until Auth reports
                // connected or TentarAgora returns true.
                while (string.IsNullOrEmpty(senhaTeste) && (PluginApp.Auth == null || !PluginApp.Auth.EstaConectado) && sw.ElapsedMilliseconds < 60000)
                {
                    if (AutoConexao.TentarAgora()) break;
                    await T3Esperar(2000);
                }
                Tm(@"conectado=" + ((PluginApp.Auth?.EstaConectado ?? false)) + @" portal=" + (PluginApp.Auth?.BaseUrl) + @" (" + (sw.ElapsedMilliseconds) + @"ms)");
                // The catalog is listed only when no datasets are cached yet and a catalog client
                // exists.
                if (PluginApp.Datasets == null && PluginApp.Catalogo != null)
                {
                    var cat = PluginApp.Catalogo;
                    var ur = await PluginApp.Catalogo.ListarDatasetsAsync();
                    PluginApp.GuardarDatasets(cat, ur);
                }
                await T3Vigia.NaThreadDoCad();
                // The dataset must match the "camada" setting exactly on Alternate. Otherwise the
                // run logs the error and ends early, calling T3Fim itself.
                var ds = PluginApp.Datasets?.FirstOrDefault(d => d.Alternate == Cfg("camada", null));
                if (ds == null) { Tm(@"ERRO camada " + Cfg("camada", null) + @" nao esta no catalogo (" + (PluginApp.Datasets?.Count ?? 0) + @" recursos)"); T3Fim(); return; }
                if (PluginApp.Capabilities == null) PluginApp.Capabilities = new WmsCapabilitiesClient(PluginApp.Auth);
                await PluginApp.Capabilities.CarregarAsync();
                await T3Vigia.NaThreadDoCad();
                // The projection is fixed at EPSG 31982 for every run.
                var g = new GeorefTransform { Epsg = 31982 };
                // The georeference is written and units are set while the document is locked. A
                // failure to set IMAGEFRAME is ignored.
                using (Application.DocumentManager.MdiActiveDocument.LockDocument()) { XDataHelper.GravarGeoref(g); GarantirMetros(); try { Application.SetSystemVariable(@"IMAGEFRAME", (short)0); } catch { } }
                // The extent may be null. In that case the centre used by the steps stays at 0,0
                // and no initial zoom happens.
                var ex = PluginApp.Capabilities.Extensao(ds.Alternate, g.Epsg);
                Tm(@"camada " + (ds.Alternate) + @" ext=" + ((ex == null ? @"null" : T3F(ex.MinX) + @"," + T3F(ex.MinY) + @" " + T3F(ex.MaxX) + @"," + T3F(ex.MaxY))) + @" tela=" + (Application.GetSystemVariable(@"SCREENSIZE")));
                var off = Cfg("baixaroffline", null);
                if (off != null)
                {
                    if (PluginApp.Wmts == null) PluginApp.Wmts = new WmtsClient(PluginApp.Auth);
                    await PluginApp.Wmts.CarregarAsync();
                    // The value is parsed with invariant culture, so "0.5" works on any locale,
                    // and a non-numeric value throws into the outer catch.
                    var res = double.Parse(off, System.Globalization.CultureInfo.InvariantCulture);
                    var caminho = OrtofotoOffline.CaminhoGm(PluginApp.Cache.Raiz, PluginApp.Auth.BaseUrl, ds.Alternate);
                    Directory.CreateDirectory(Path.GetDirectoryName(caminho));
                    var swB = Stopwatch.StartNew();
                    var tiles = await PacoteGm.BaixarAsync(PluginApp.Wmts, ds.Alternate, g.Epsg, ex, res, caminho);
                    var versao = await OrtofotoOffline.VersaoAsync(PluginApp.Wmts, ds.Alternate, g.Epsg, ex);
                    OrtofotoOffline.Gravar(PluginApp.Cache.Raiz, new OrtofotoOffline.Dados
                    {
                        Alternate = ds.Alternate, Titulo = ds.Titulo, Portal = PluginApp.Auth.BaseUrl, Epsg = g.Epsg,
                        ResMaisFina = res, Versao = versao, Baixada = DateTime.Now, Tiles = tiles, Bytes = new FileInfo(caminho).Length,
                        BaseUrlTiles = PluginApp.Wmts.BaseUrl, Extensao = ex
                    }, PluginApp.Wmts.UltimoXml);
                    await Comandos.T3Vigia.NaThreadDoCad();
                    // Size is in whole megabytes by integer division, e.g. 5,500,000 bytes /
                    // 1,048,576 = 5 MB.
                    Tm(@"offline baixada: " + (tiles) + @" tiles, " + (new FileInfo(caminho).Length / (1024 * 1024)) + @" MB em " + (swB.ElapsedMilliseconds) + @"ms, versao=" + (versao));
                }
                // offline=1 forces MapaTiles to use only the offline ortophoto.
                if (Cfg("offline", null) == @"1") { MapaTiles.ForcarOffline = true; Tm(@"modo SEM REDE (teste): só a ortofoto offline"); }
                var swAd = Stopwatch.StartNew();
                await MapaTiles.AdicionarAsync(ds, g, g.Epsg);
                if (ex != null) { ZoomParaExtensao(ex, g); await MapaTiles.ForcarAtualizarAsync(); }
                await Comandos.T3Vigia.NaThreadDoCad();
                Tm(@"adicionado " + (swAd.ElapsedMilliseconds) + @"ms colocados=" + (MapaTiles.Colocados) + @" falhas=" + (MapaTiles.Falhas) + @" formato=" + (MapaTiles.Formato));
                // Centre of the extent, e.g. MinX 100 and MaxX 300 give cx = 200.
                var cx = ex == null ? 0 : (ex.MinX + ex.MaxX) / 2;
                var cy = ex == null ? 0 : (ex.MinY + ex.MaxY) / 2;
                // When no "passos" setting exists, this default sequence is used. Empty entries
                // from stray commas are dropped.
                var passos = (Cfg("passos", null) ?? "espera,out,out,in,pan,ext,area20,area2,rodaout,rodaout,rodain,out,out").Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
                var falhas = 0; var idx = 0;
                foreach (var p in passos)
                {
                    // Snapshot of placed tiles taken before the step, so later code can count only
                    // the tiles this step produced.
                    var nTiles = MapaTiles.Colocados;
                    idx++;
                    var swP = Stopwatch.StartNew();
                    var vista = VistaLida.De(Application.DocumentManager.MdiActiveDocument.Editor);
                    switch (p)
                    {
                        case "out": await T3Cmd(@"._ZOOM 0.25x "); break;
                        case "in": await T3Cmd(@"._ZOOM 4x "); break;
                        // Pans by 30% of the current view width, e.g. a 1000-wide view shifts by
                        // 300.
                        case "pan": await T3Cmd(@"._-PAN 0,0 " + T3F(vista.Width * 0.3) + @",0 "); break;
                        case "ext": await T3Cmd(@"._ZOOM _E "); break;
                        // Window centred on the extent: area20 spans 448 units, area2 142, perto
                        // 20, pertissimo 8.
                        case "area20": await T3Cmd(@"._ZOOM _W " + T3F(cx - 224) + @"," + T3F(cy - 224) + @" " + T3F(cx + 224) + @"," + T3F(cy + 224) + @" "); break;
                        case "area2": await T3Cmd(@"._ZOOM _W " + T3F(cx - 71) + @"," + T3F(cy - 71) + @" " + T3F(cx + 71) + @"," + T3F(cy + 71) + @" "); break;
                        case "perto": await T3Cmd(@"._ZOOM _W " + T3F(cx - 10) + @"," + T3F(cy - 10) + @" " + T3F(cx + 10) + @"," + T3F(cy + 10) + @" "); break;
                        case "pertissimo": await T3Cmd(@"._ZOOM _W " + T3F(cx - 4) + @"," + T3F(cy - 4) + @" " + T3F(cx + 4) + @"," + T3F(cy + 4) + @" "); break;
                        case "rodaout": await TmRoda(-4); break;
                        case "rodain": await TmRoda(4); break;
                        case "pausa": await T3Esperar(4000); break;
                        case "espera": break;
                        // An unknown step is logged and skipped with continue, so it neither waits
                        // nor counts as a failure, but idx has already advanced.
                        default: Tm(@"passo desconhecido " + (p)); continue;
                    }
                    var swV = Stopwatch.StartNew();
                    long tempoPrimeiro = -1, tempoCompleto = -1;
                    // A 150 ms head start, then checks every 50 ms for up to 30 s. Completion
                    // needs VistaCompleta, not Ocupado, and more than 400 ms elapsed, so an
                    // instantly "complete" state right after the command is not accepted.
                    await T3Esperar(150);
                    while (swV.ElapsedMilliseconds < 30000)
                    {
                        // Records only the first moment the placed count passes the snapshot.
                        if (tempoPrimeiro < 0 && MapaTiles.Colocados > nTiles) tempoPrimeiro = swV.ElapsedMilliseconds;
                        if (MapaTiles.VistaCompleta && !MapaTiles.Ocupado && swV.ElapsedMilliseconds > 400) { tempoCompleto = swV.ElapsedMilliseconds; break; }
                        await T3Esperar(50);
                    }
                    var vis = VistaLida.De(Application.DocumentManager.MdiActiveDocument.Editor);
                    // The view is read first, then a 400 ms pause lets drawing settle before the
                    // screenshot. The file name is e.g. "tela-03-out.png", and TmVazio's fraction
                    // is logged ×100 as a percent.
                    await T3Esperar(400);
                    var semCentro = TmVazio(tela == null ? null : tela + @"-" + (idx.ToString(@"00")) + @"-" + (p) + @".png");
                    // A step fails only when completion was never reached within 30 s.
                    if (tempoCompleto < 0) falhas++;
                    // "?" means new tiles exist but arrived after polling stopped; "nenhum" means
                    // none arrived at all.
                    Tm(@"PASSO " + (idx) + @" " + (p) + @" largura=" + (T3F(vis.Width)) + @"m nivel=" + (MapaTiles.UltimoNivel) + @" primeiro=" + ((tempoPrimeiro < 0 ? (MapaTiles.Colocados > nTiles ? @"?" : @"nenhum") : (tempoPrimeiro + @"ms"))) + @" completo=" + ((tempoCompleto >= 0 ? (tempoCompleto + @"ms") : @"NAO(30s)")) + @" novos=" + (MapaTiles.Colocados - nTiles) + @" tiles=" + (MapaTiles.Quantidade) + @" falhas=" + (MapaTiles.Falhas) + @" centroSemImagem=" + (T3F(semCentro * 100)) + @"% baixados jpg=" + (MapaTiles.BaixadosJpg) + @" png=" + (MapaTiles.BaixadosPng) + @" precarga=" + (MapaTiles.PreCarregados) + @"" + ((tempoCompleto >= 0 ? @"" : @" ult.falha=" + (MapaTiles.UltimaFalha))));
                }
                // OK only when no step timed out.
                Tm(@"RESULTADO " + ((falhas == 0 ? @"OK" : @"FALHOU " + (falhas) + @" passo(s)")) + @" " + (Comandos.T3Vigia.Texto()));
                // Tiles are removed under a document lock, and any error during cleanup is
                // ignored.
                try { using (Application.DocumentManager.MdiActiveDocument.LockDocument()) MapaTiles.Limpar(); } catch { }
            }
            catch (Exception erro)
            {
                // The full exception text, including the stack trace, is logged.
                Tm(@"ERRO " + erro);
            }
            // Reached after both normal completion and a caught error, so the run always closes
            // here except on the early return above.
            Comandos.T3Fim();
        }
    }
}
