/*
 * Runs a scripted map-navigation test inside the CAD session and logs timings for each stage. It
 * reads key=value settings from a text file, connects to the portal, finds the configured layer in
 * the catalogue, and writes georeferencing into the drawing. It can optionally download an offline
 * package first, then adds the tile map and zooms to the layer extent. It then runs each
 * navigation step in order and polls MapaTiles until the view is complete or 30 s pass. Shared
 * state lives in PluginApp and MapaTiles and is reused across the stages.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using BricsCAD = Autodesk.AutoCAD.ApplicationServices.Application;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>Teste de carga/estabilidade: simula o usuario (login + catalogo +
        /// camada + mapa) e manda cada passo de navegacao via comando do CAD (_ZOOM,
        /// -PAN) ou pela roda, em sequencia automatica. Le um arquivo de
        /// configuracao em ~/AppData/Local/VelbeLia/teste-mapa.txt com linhas
        /// chave=valor: tela, portal, usuario, camada, baixaroffline, offline, passos
        /// (separados por virgula). A senha vem so' da variavel de ambiente
        /// GM_TESTE_SENHA, nunca do arquivo.</summary>
        [CommandMethod("GM_TESTEMAPA", CommandFlags.Session)]
        public async void TesteMapaUsuario()
        {
            try
            {
                T3Vigia.Iniciar();
                // Only lines containing '=' are kept; the key is the trimmed text before the first
                // '=' and the value is everything after it, so "passos = out,in" gives key
                // "passos" and value "out,in". A missing file or a repeated key throws, which the
                // outer catch logs before the run ends.
                var cfg = System.IO.File.ReadAllLines(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "VelbeLia", "teste-mapa.txt"))
                    .Where(l => l.Contains("="))
                    .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(),
                                  l => l.Substring(l.IndexOf('=') + 1).Trim());
                // Every call passes null as the default, so an absent key yields null.
                string pegar(string chave, string padrao) => cfg.TryGetValue(chave, out var valor) ? valor : padrao;
                var tela = pegar("tela", null);
                Tm("inicio cad=BricsCAD cfg=" + string.Join(" ", cfg.Select(kv => kv.Key + "=" + kv.Value)));
                var sw = Stopwatch.StartNew();
                var senha = Environment.GetEnvironmentVariable("GM_TESTE_SENHA");
                // An explicit login happens only when the environment password is non-empty and a
                // portal key exists; a failed login is logged and the run continues unconnected.
                if (!string.IsNullOrEmpty(senha) && pegar("portal", null) != null)
                {
                    try
                    {
                        await AutoConexao.Conectar(pegar("portal", null), pegar("usuario", null), senha);
                    }
                    catch (System.Exception ex) { Tm("ERRO login " + pegar("usuario", null) + "@" + pegar("portal", null) + ": " + ex.Message); }

                    await T3Vigia.NaThreadDoCad();
                }
                // Sem senha, espera a conexao automatica por ate' 60 s.
                while (string.IsNullOrEmpty(senha) && !(PluginApp.Auth != null && PluginApp.Auth.EstaConectado) && sw.ElapsedMilliseconds < 60000)
                {
                    // The loop runs only without a password, polling every 2000 ms until Auth
                    // reports connected or 60000 ms elapse, so there are about 30 attempts at
                    // most; a true result from TentarAgora ends it early.
                    if (AutoConexao.TentarAgora()) break;
                    await T3Esperar(2000);
                }
                Tm("conectado=" + (PluginApp.Auth?.EstaConectado ?? false) + " portal=" + PluginApp.Auth?.BaseUrl + " (" + sw.ElapsedMilliseconds + "ms)");
                var cat = PluginApp.Catalogo;
                if (PluginApp.Datasets == null && cat != null)
                {
                    PluginApp.GuardarDatasets(cat, await cat.ListarDatasetsAsync());
                }
                await T3Vigia.NaThreadDoCad();
                var ds = PluginApp.Datasets;
                // Takes the first dataset whose Alternate equals the configured layer; without a
                // camada key, the comparison is against null.
                var camadaNode = ds?.FirstOrDefault(dg => dg.Alternate == pegar("camada", null));
                if (camadaNode == null)
                {
                    Tm("ERRO camada " + pegar("camada", null) + " nao esta no catalogo (" + (PluginApp.Datasets?.Count ?? 0) + " recursos)");
                    T3Fim();
                    return;
                }
                if (PluginApp.Capabilities == null) PluginApp.Capabilities = new WmsCapabilitiesClient(PluginApp.Auth);
                await PluginApp.Capabilities.CarregarAsync();
                await T3Vigia.NaThreadDoCad();  // ao CAD, para consultar o documento
                var georef = new GeorefTransform { Epsg = 31982 };
                // The georeference write, the units setting and the IMAGEFRAME change happen under
                // a document lock; a failure setting IMAGEFRAME is ignored.
                using (BricsCAD.DocumentManager.MdiActiveDocument.LockDocument())
                {
                    XDataHelper.GravarGeoref(georef);
                    GarantirMetros();
                    try { BricsCAD.SetSystemVariable("IMAGEFRAME", (short)0); } catch { }
                }
                var extensao = PluginApp.Capabilities.Extensao(camadaNode.Alternate, georef.Epsg);
                Tm("camada " + camadaNode.Alternate + " ext=" + (extensao == null ? "null" : T3F(extensao.MinX) + "," + T3F(extensao.MinY) + " " + T3F(extensao.MaxX) + "," + T3F(extensao.MaxY)) + " tela=" + BricsCAD.GetSystemVariable("SCREENSIZE"));
                // Com 'baixaroffline' (resolucao mais fina), baixa o pacote .gm da camada e
                // grava os dados da ortofoto offline antes do primeiro mapa.
                var mapaOffTiles = pegar("baixaroffline", null);
                if (mapaOffTiles != null)
                {
                    if (PluginApp.Wmts == null) PluginApp.Wmts = new WmtsClient(PluginApp.Auth);
                    await PluginApp.Wmts.CarregarAsync();
                    // Parsed with the invariant culture, so the decimal separator is '.'; a
                    // non-numeric value throws and ends the run through the outer catch.
                    var resmax = double.Parse(mapaOffTiles, CultureInfo.InvariantCulture);
                    var camMapa = OrtofotoOffline.CaminhoGm(PluginApp.Cache.Raiz, PluginApp.Auth.BaseUrl, camadaNode.Alternate);
                    // The target folder must exist before the package download writes to camMapa.
                    Directory.CreateDirectory(Path.GetDirectoryName(camMapa));
                    var swMapa = System.Diagnostics.Stopwatch.StartNew();
                    var qtdTilesCache = await PacoteGm.BaixarAsync(PluginApp.Wmts, camadaNode.Alternate, georef.Epsg, extensao, resmax, camMapa);
                    var versao = await OrtofotoOffline.VersaoAsync(PluginApp.Wmts, camadaNode.Alternate, georef.Epsg, extensao);
                    // The stored record takes the tile count from the download and the byte size
                    // from the written file.
                    OrtofotoOffline.Gravar(PluginApp.Cache.Raiz, new OrtofotoOffline.Dados
                    {
                        Alternate = camadaNode.Alternate, Titulo = camadaNode.Titulo, Portal = PluginApp.Auth.BaseUrl,
                        Epsg = georef.Epsg, ResMaisFina = resmax, Versao = versao, Baixada = DateTime.Now, Tiles = qtdTilesCache,
                        Bytes = new FileInfo(camMapa).Length, BaseUrlTiles = PluginApp.Wmts.BaseUrl, Extensao = extensao
                    }, PluginApp.Wmts.UltimoXml);
                    await T3Vigia.NaThreadDoCad();
                    // Integer division gives whole megabytes, so 5,000,000 bytes logs as 4 MB.
                    Tm("offline baixada: " + qtdTilesCache + " tiles, " + (new FileInfo(camMapa).Length / 1048576) + " MB em " + swMapa.ElapsedMilliseconds + "ms, versao=" + versao);
                }
                // Com 'offline=1', forca o modo sem rede.
                if (pegar("offline", null) == "1") { MapaTiles.ForcarOffline = true; Tm("modo SEM REDE (teste): só a ortofoto offline"); }
                // Measures adding the map plus the optional zoom and forced refresh.
                var sw2 = Stopwatch.StartNew();
                await MapaTiles.AdicionarAsync(camadaNode, georef, georef.Epsg);
                if (extensao != null)
                {
                    ZoomParaExtensao(extensao, georef);
                    await MapaTiles.ForcarAtualizarAsync();
                }
                await T3Vigia.NaThreadDoCad();
                Tm("adicionado " + sw2.ElapsedMilliseconds + "ms colocados=" + MapaTiles.Colocados + " falhas=" + MapaTiles.Falhas + " formato=" + MapaTiles.Formato);

                // Simula o uso: cada item de 'passos' e' um comando de zoom/pan, um giro da
                // roda ou uma pausa; depois de cada um mede o tempo ate' a vista completa.
                var cx = (extensao == null ? 0 : (extensao.MinX + extensao.MaxX) / 2);
                var cy = (extensao == null ? 0 : (extensao.MinY + extensao.MaxY) / 2);
                // Without a passos key the built-in sequence is used; blank items are dropped, so
                // "out, ,in" becomes out and in.
                var passos = (pegar("passos", null) ?? "espera,out,out,in,pan,ext,area20,area2,rodaout,rodaout,rodain,out,out").Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
                var falhasPasso = 0; var passoIdx = 0;
                foreach (var p in passos)
                {
                    passoIdx++;
                    // Baselines taken before the step: the tile count detects newly placed tiles,
                    // and the view width sizes the pan.
                    var colocadosAntes = MapaTiles.Colocados;
                    var vistaAntes = VistaLida.De(BricsCAD.DocumentManager.MdiActiveDocument.Editor);
                    switch (p)
                    {
                        // A 0.25x scale shows an area four times wider than the current view; "in"
                        // reverses it with 4x.
                        case "out": await T3Cmd("._ZOOM 0.25x "); break;
                        case "in": await T3Cmd("._ZOOM 4x "); break;
                        // Pans sideways by 30% of the view width taken before the step, e.g. a
                        // width of 1000 gives 300.
                        case "pan": await T3Cmd("._-PAN 0,0 " + T3F(vistaAntes.Width * 0.30) + ",0 "); break;
                        case "ext": await T3Cmd("._ZOOM _E "); break;
                        // These window steps use fixed square windows centred on cx,cy: 142 units
                        // wide here, 448 for area20, 20 for perto and 8 for pertissimo.
                        case "area2": await T3Cmd("._ZOOM _W " + T3F(cx - 71) + "," + T3F(cy - 71) + " " + T3F(cx + 71) + "," + T3F(cy + 71) + " "); break;
                        case "area20": await T3Cmd("._ZOOM _W " + T3F(cx - 224) + "," + T3F(cy - 224) + " " + T3F(cx + 224) + "," + T3F(cy + 224) + " "); break;
                        case "perto": await T3Cmd("._ZOOM _W " + T3F(cx - 10) + "," + T3F(cy - 10) + " " + T3F(cx + 10) + "," + T3F(cy + 10) + " "); break;
                        case "pertissimo": await T3Cmd("._ZOOM _W " + T3F(cx - 4) + "," + T3F(cy - 4) + " " + T3F(cx + 4) + "," + T3F(cy + 4) + " "); break;
                        case "rodaout": await TmRoda(-4); break;
                        case "rodain": await TmRoda(4); break;
                        // "pausa" waits 4 s before measuring, while "espera" measures straight
                        // away without moving the view.
                        case "pausa": await T3Esperar(4000); break;
                        case "espera": break;
                        // An unknown step skips measurement and isn't counted as a failure, but it
                        // still consumes an index number.
                        default: Tm("passo desconhecido " + p); continue;
                    }
                    var observado = Stopwatch.StartNew();
                    long tempoPrimeiro = -1, tempoCompleto = -1;
                    await T3Esperar(150);
                    // Polls every 50 ms for up to 30 s after an initial 150 ms settle.
                    while (observado.ElapsedMilliseconds < 30000)
                    {
                        if (tempoPrimeiro < 0 && MapaTiles.Colocados > colocadosAntes) tempoPrimeiro = observado.ElapsedMilliseconds;
                        // Completion needs VistaCompleta, no ongoing work and more than 400 ms
                        // elapsed, so a reported completion time is never below about 400 ms.
                        if (MapaTiles.VistaCompleta && !MapaTiles.Ocupado && observado.ElapsedMilliseconds > 400) { tempoCompleto = observado.ElapsedMilliseconds; break; }
                        await T3Esperar(50);
                    }
                    var vistaApos = VistaLida.De(BricsCAD.DocumentManager.MdiActiveDocument.Editor);
                    await T3Esperar(400);
                    // With tela set to "c:/t", step 3 "out" produces "c:/t-03-out.png"; the
                    // returned value is printed as a percentage after multiplying by 100.
                    var zeros = TmVazio(tela == null ? null : tela + "-" + passoIdx.ToString("00") + "-" + p + ".png");
                    var viuVistaCompleta = tempoCompleto >= 0;
                    var novos = MapaTiles.Colocados - colocadosAntes;
                    // A step fails only when completion wasn't seen within the 30 s window.
                    if (!viuVistaCompleta) falhasPasso++;
                    // "?" means tiles were placed after the last poll, for example during the 400
                    // ms wait, while "nenhum" means no new tiles at all.
                    Tm("PASSO " + passoIdx + " " + p + " largura=" + T3F(vistaApos.Width) + "m nivel=" + MapaTiles.UltimoNivel + " primeiro=" + (tempoPrimeiro < 0 ? (MapaTiles.Colocados > colocadosAntes ? "?" : "nenhum") : tempoPrimeiro + "ms") + " completo=" + (viuVistaCompleta ? tempoCompleto + "ms" : "NAO(30s)") + " novos=" + novos + " tiles=" + MapaTiles.Quantidade + " falhas=" + MapaTiles.Falhas + " centroSemImagem=" + T3F(zeros * 100) + "% baixados jpg=" + MapaTiles.BaixadosJpg + " png=" + MapaTiles.BaixadosPng + " precarga=" + MapaTiles.PreCarregados + (viuVistaCompleta ? "" : " ult.falha=" + MapaTiles.UltimaFalha));
                }
                // OK only when every recognised step reached a complete view.
                Tm("RESULTADO " + (falhasPasso == 0 ? "OK" : "FALHOU " + falhasPasso + " passo(s)") + " " + T3Vigia.Texto());
                // The map is cleared under a document lock, and errors during cleanup are ignored.
                try { using (BricsCAD.DocumentManager.MdiActiveDocument.LockDocument()) MapaTiles.Limpar(); } catch { }
            }
            catch (System.Exception ex)
            {
                Tm("ERRO " + ex);
            }
            // Reached after a normal finish or a caught exception.
            T3Fim();
        }
    }
}
