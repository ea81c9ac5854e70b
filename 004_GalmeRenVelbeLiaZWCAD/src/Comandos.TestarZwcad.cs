/*
 * Runs a configurable test command that reads key=value settings from a file under the local
 * application data folder and picks a mode: opening a drawing, the vegcad test, inserting a
 * pre-textured mesh (tex), listing 3D resources, or running the 3D model pipeline with or without
 * the point cloud (modelonp vs. modelo). Each mode logs through T3, times its steps with Stopwatch
 * and T3Vigia, waits for the CAD to settle, then saves screenshots and runs the configured extra
 * steps. The listing and model modes first wait for the plugin connection and fetch the candidate
 * 3D resources; the model modes then build the area of interest that the pipeline receives. Every
 * branch ends with T3Fim, and the outer catch also calls it after logging the exception.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    /// <summary>
    /// Session together with NoInternalLock runs the command in application context without the
    /// document lock, which is the context it opens and switches documents from.
    /// </summary>
    [CommandMethod("GEODIAG3.TSTMEM", CommandFlags.Session | CommandFlags.NoInternalLock)]
    public async Task TesteRssSemVegetacao()
    {
        try
        {
            T3Vigia.Iniciar();
            // Lê config do arquivo de teste
            var cfg = File.ReadAllLines(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VelbeLia", "teste-3d.txt"))
                .Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
            // Each line containing '=' is split at its first '=' and both halves are trimmed; a
            // repeated key makes ToDictionary throw, which the outer catch logs as ERRO. Ler
            // returns the default when the key is absent or its value is empty, so a key read with
            // no default comes back null.
            string? Ler(string chave, string? padrao = null) => cfg.TryGetValue(chave, out var v) && v.Length > 0 ? v : padrao;
            // abrir | listar | modelo (padrão) | modelonp | vegcad | tex
            var modo = Ler("modo", "modelo");
            // The whole configuration is logged at the start so every log records the settings
            // that produced it.
            T3($"inicio cad=AutoCAD modo={modo} cfg={string.Join(" ", cfg.Select(kv => $"{kv.Key}={kv.Value}"))}");
            if (modo == "abrir")
            {
                // Abre o DWG configurado e informa o tempo de abertura.
                var relogio = Stopwatch.StartNew();
                // The second argument false opens the drawing for writing, not read-only.
                var doc = CadApp.DocumentManager.Open(Ler("dwg")!, false);
                // Making it the active document points the later T3 helpers and screenshots at it.
                CadApp.DocumentManager.MdiActiveDocument = doc;
                T3($"aberto em {relogio.ElapsedMilliseconds}ms");
                await T3Esperar(3000);
                T3Contar("reaberto");
                T3Texturas(doc);
                await T3Telas(Ler("tela")!, "reaberto", null);
                await T3Passos(Ler("passos")!, null, Ler("tela")!, null);
                T3Fim();
            }
            else if (modo == "vegcad") { await T3CovegTestar(Ler); T3Fim(); }
            else if (modo == "tex")
            {
                // Teste TEX: prepara o atlas de textura, insere a malha no desenho,
                // mede os tempos e grava a tela -tex-perto.png.
                var ci = CultureInfo.InvariantCulture;
                // The offsets come from a sidecar text file with the same path as the obj but a
                // .txt extension; offsets without a line stay 0.
                var obj = Ler("obj")!;
                double offX = 0, offY = 0, offZ = 0;
                foreach (var linha in File.ReadAllLines(System.IO.Path.ChangeExtension(obj, ".txt")))
                {
                    // Substring(9) skips the nine-character prefix, and the invariant culture
                    // makes a dot decimal parse regardless of the system locale.
                    if (linha.StartsWith("offset_x=")) offX = double.Parse(linha.Substring(9), ci);
                    if (linha.StartsWith("offset_y=")) offY = double.Parse(linha.Substring(9), ci);
                    if (linha.StartsWith("offset_z=")) offZ = double.Parse(linha.Substring(9), ci);
                }
                // The area is four numbers, MinX MinY MaxX MaxY, separated by single spaces;
                // doubled spaces produce an empty item and the parse throws.
                var vals = Ler("area")!.Split(' ').Select(s => double.Parse(s, ci)).ToArray();
                Bbox? area = new Bbox { MinX = vals[0], MinY = vals[1], MaxX = vals[2], MaxY = vals[3] };
                var geo = new GeorefTransform { Epsg = 31982 };
                await T3PrepararDesenho(Ler("dwg")!, geo);
                // Counters are reset after the drawing is prepared, so the result line covers only
                // atlas preparation and mesh insertion.
                T3Vigia.Zerar();
                var relogio = Stopwatch.StartNew();
                var doc = CadApp.DocumentManager.MdiActiveDocument;
                var pastaAtlas = Path.Combine(Entidades.OrtofotoFixa.PastaDestino(doc), "modelo3d");
                // Eight points on the ellipse inscribed in the area, starting at a fixed angle and
                // stepping a quarter of pi; for area 0 0 100 100 each point is 50 + 50·cos and 50
                // + 50·sin of its angle.
                var poligono = Ler("poligonal", "0") == "1" ? Enumerable.Range(0, 8).Select(i => new Point2d(
                                    area.MinX + (area.MaxX - area.MinX) * (0.5 + 0.5 * Math.Cos(0.39269908169872414 +
                                    i * Math.PI / 4)), area.MinY + (area.MaxY - area.MinY) * (0.5 + 0.5 *
                                    Math.Sin(0.39269908169872414 + i * Math.PI / 4)))).ToList() : null;
                // Atlas preparation runs on a pool thread so the CAD thread stays free during the
                // await.
                var prep = await Task.Run(() => MalhaFoto.PrepararAtlas(obj, offX, offY, offZ, area, 20, pastaAtlas, 31982, poligono));
                double tPreparo = relogio.ElapsedMilliseconds;
                var sysvars = MalhaTexturizada.AplicarSysvarsMalha();
                Comandos.EntrarNoRealista(false);
                int pos = 0;
                await NoComando3d(() => BlocoMalha.CriarDoPreparo(prep, ref pos, true), true);
                // Insertion time is total elapsed minus preparation, e.g. 9000 ms elapsed after
                // 7000 ms of preparation gives 2000 ms.
                double tInsercao = relogio.ElapsedMilliseconds - tPreparo;
                await T3Ocioso(60000);
                await T3Cmd("._VSMATERIALMODE 2 ");
                T3($"TEX preparo {tPreparo} ms, insercao {tInsercao} ms: pecas={prep.Pecas.Count} faces={prep.Faces} atlas={prep.Atlas.Count} ({prep.AtlasBytes / 1048576} MB) grupos={prep.Grupos}");
                T3($"TEX RESULTADO {relogio.ElapsedMilliseconds}ms sysvars={sysvars} {T3Vigia.Texto()}");
                T3Contar("tex");
                await T3Telas(Ler("tela")!, "tex");
                // The close-up zooms a 24-unit window around the area center: area 1000 2000 1100
                // 2100 gives center 1050,2050 and corners 1038,2038 and 1062,2062.
                double cx = (area.MinX + area.MaxX) / 2, cy = (area.MinY + area.MaxY) / 2;
                await T3Cmd("._-VIEW _TOP ");
                await T3Cmd($"._ZOOM _W {T3F(cx - 12)},{T3F(cy - 12)} {T3F(cx + 12)},{T3F(cy + 12)} ");
                await T3Esperar(3000);
                GravarTela(Ler("tela")! + "-tex-perto.png");
                await T3Passos(Ler("passos")!, Ler("cortar"), Ler("tela")!, area);
                T3Fim();
            }
            else
            {
                // Espera a conexão por até 60 s.
                Stopwatch sw = Stopwatch.StartNew();
                // Retries every 2 s until connected, until TentarAgora reports success, or until
                // 60 s have passed; the run continues even without a connection.
                while ((PluginApp.Auth == null || !PluginApp.Auth.EstaConectado) && sw.ElapsedMilliseconds < 60000)
                {
                    if (AutoConexao.TentarAgora()) break;
                    await T3Esperar(2000);
                }
                T3($"conectado={PluginApp.Auth?.EstaConectado ?? false} municipio={PluginApp.MunicipioAtual} ({sw.ElapsedMilliseconds}ms)");
                // The municipality override is applied after the connection log, so the log shows
                // the previous value, but before the resources are fetched, so the search uses the
                // override.
                if (Ler("municipio") is { } mun) PluginApp.MunicipioAtual = mun;
                // Recursos 3D candidatos.
                var recursos = await BuscarTiles3dAsync();
                if (modo == "listar")
                {
                    foreach (var no in recursos)
                    {
                        double? nat = null; Bbox? ext = null;
                        // Per-resource query failures are swallowed so one bad resource still lets
                        // the list finish; the value then prints as "?".
                        try { nat = await PluginApp.Api.MeshNativaAsync(PluginApp.MunicipioAtual, no.Pk); } catch { }
                        try { ext = await PluginApp.Api.MeshExtentAsync(PluginApp.MunicipioAtual, no.Pk, 31982); } catch { }
                        T3($"RECURSO pk={no.Pk} nuvem={EhNuvemDePontos(no)} titulo='{no.Titulo}' alt='{no.Alternate}' nativa={(nat is double nx ? T3F(nx) : "?")} ext={(ext is null ? "?" : $"{T3F(ext.MinX)} {T3F(ext.MinY)} {T3F(ext.MaxX)} {T3F(ext.MaxY)} ({T3F(ext.AreaHa)} ha)")}");
                    }
                    foreach (var nuvem in await NuvensPublicadas())
                        T3($"NUVEM mun='{nuvem.Municipio}' rgb={nuvem.TemRgb} arq='{nuvem.Arquivo}' ext={(nuvem.Extent is null ? "?" : $"{T3F(nuvem.Extent.MinX)} {T3F(nuvem.Extent.MinY)} {T3F(nuvem.Extent.MaxX)} {T3F(nuvem.Extent.MaxY)}")}");
                    T3Fim(); return;
                }
                var pk = int.Parse(Ler("pk")!, T3Ci);
                // A pk not in the fetched list throws, ending the run through the outer catch.
                var recurso = recursos.FirstOrDefault(no => no.Pk == pk) ?? throw new InvalidOperationException($"recurso 3D pk={pk} nao listado");
                var geo = new GeorefTransform { Epsg = 31982 };
                Bbox? area;
                if (Ler("area") is { } txtArea)
                {
                    var p = txtArea.Split(' ').Select(x => double.Parse(x, T3Ci)).ToArray();
                    area = new Bbox { MinX = p[0], MinY = p[1], MaxX = p[2], MaxY = p[3] };
                }
                else
                {
                    double cx, cy;
                    // With centro=auto the center is the midpoint of the mesh extent; otherwise
                    // centro holds "x y".
                    if (Ler("centro", "auto") == "auto")
                    {
                        var ext = await PluginApp.Api.MeshExtentAsync(PluginApp.MunicipioAtual, recurso.Pk, 31982);
                        cx = (ext.MinX + ext.MaxX) / 2; cy = (ext.MinY + ext.MaxY) / 2;
                    }
                    else { var partes = Ler("centro")!.Split(' '); cx = double.Parse(partes[0], T3Ci); cy = double.Parse(partes[1], T3Ci); }
                    var meio = double.Parse(Ler("lado", "100")!, T3Ci) / 2;
                    // With the default side of 100 and center 500123.4, MinX = round(500073.4) =
                    // 500073 and MaxX = round(500173.4) = 500173.
                    area = new Bbox { MinX = Math.Round(cx - meio), MinY = Math.Round(cy - meio), MaxX = Math.Round(cx + meio), MaxY = Math.Round(cy + meio) };
                }
                var aoi = new AoiHelper.Aoi { Bbox = area };
                // poligonal=1: octógono inscrito na área; senão, os quatro cantos da área.
                if (Ler("poligonal", "0") == "1")
                {
                    // The octagon radius is half the width only, so on a non-square area the
                    // octagon follows the X extent.
                    var ox = (area.MinX + area.MaxX) / 2; var oy = (area.MinY + area.MaxY) / 2; var raio = (area.MaxX - area.MinX) / 2;
                    for (int i = 0; i < 8; i++) { double ang = 0.39269908169872414 + i * Math.PI / 4; aoi.VerticesMundo.Add(new Point2d(ox + raio * Math.Cos(ang), oy + raio * Math.Sin(ang))); }
                }
                else foreach (var v in new[] { (area.MinX, area.MinY), (area.MaxX, area.MinY), (area.MaxX, area.MaxY), (area.MinX, area.MaxY) }) aoi.VerticesMundo.Add(new Point2d(v.Item1, v.Item2));
                if (modo == "modelonp")
                {
                    // Without a cloud for the area okNp is false and the pipeline is not run, but
                    // the idle wait and screenshots still happen.
                    var nuvemNp = await MunicipioNuvemNoLocal(area, true, false);
                    T3($"caso NP recurso='{recurso.Titulo}' area={T3F(area.AreaHa)} ha nuvem={nuvemNp ?? "nenhuma"}");
                    await T3PrepararDesenho(Ler("dwg")!, geo);
                    // T3Etapa is subscribed only while the pipeline runs and removed before the
                    // result is logged.
                    GalmeRen.VelbeLia.Core.Cronometro.AoAdicionar += T3Etapa;
                    Comandos.SemJanelas = true;
                    T3Vigia.Zerar();
                    var relogioNp = Stopwatch.StartNew();
                    bool okNp = nuvemNp != null ? await Modelo3DNuvemExecutar(recurso, aoi, nuvemNp, geo) : false;
                    double tPipelineNp = relogioNp.ElapsedMilliseconds;
                    await T3Ocioso(120000);
                    GalmeRen.VelbeLia.Core.Cronometro.AoAdicionar -= T3Etapa;
                    T3($"RESULTADO NP ok={okNp} pipeline={tPipelineNp}ms ateOcioso={relogioNp.ElapsedMilliseconds}ms {T3Vigia.Texto()}");
                    T3Contar("modelonp");
                    await T3Telas(Ler("tela")!, "modelonp", area);
                    await T3Passos(Ler("passos")!, Ler("cortar"), Ler("tela")!, area);
                    T3Fim(); return;
                }
                var nivel = Ler("nivel", "alto")!; double nativa = 0;
                try { nativa = await PluginApp.Api.MeshNativaAsync(PluginApp.MunicipioAtual, recurso.Pk) ?? 0; } catch { }
                // An explicit alvo overrides the value derived from the level; nativa stays 0 when
                // the query fails or returns null.
                var alvo = Ler("alvo") is { } txtAlvo ? double.Parse(txtAlvo, T3Ci) : QualidadeForm.Nivel(nivel, nativa);
                // nuvem=nao skips the cloud lookup; any other value searches for a colored cloud
                // in the area.
                var nuvemCor = Ler("nuvem", "auto") == "nao" ? null : await MunicipioNuvemNoLocal(area, true, true);
                T3($"caso recurso='{recurso.Titulo}' pk={pk} area={T3F(area.MinX)} {T3F(area.MinY)} {T3F(area.MaxX)} {T3F(area.MaxY)} ({T3F(area.AreaHa)} ha) poligonal={Ler("poligonal", "0")} nivel={nivel} nativa={T3F(nativa)} alvo={T3F(alvo)} nuvemCor={nuvemCor ?? "nenhuma"}");
                await T3PrepararDesenho(Ler("dwg")!, geo);
                GalmeRen.VelbeLia.Core.Cronometro.AoAdicionar += T3Etapa;
                Comandos.SemJanelas = true;
                Comandos.TesteCancelarAposBlocos = int.Parse(Ler("cancelar", "0")!, T3Ci);
                T3Vigia.Zerar();
                // Private memory is sampled before the pipeline so the result reports the growth
                // in MB, e.g. 600 MB before and 900 MB after logs 300MB(+).
                long memIni = Process.GetCurrentProcess().PrivateMemorySize64;
                var relogio = Stopwatch.StartNew();
                bool ok = await Modelo3DCore(geo, nivel, recurso, alvo, nuvemCor, aoi);
                double tPipeline = relogio.ElapsedMilliseconds;
                await T3Ocioso(60000);
                double tOcioso = relogio.ElapsedMilliseconds;
                GalmeRen.VelbeLia.Core.Cronometro.AoAdicionar -= T3Etapa;
                var proc = Process.GetCurrentProcess();
                proc.Refresh();
                T3($"RESULTADO ok={ok} pipeline={tPipeline}ms ateOcioso={tOcioso}ms memoria={(proc.PrivateMemorySize64 - memIni) / 1048576}MB(+) pico={proc.PeakWorkingSet64 / 1048576}MB {T3Vigia.Texto()}");
                // Each non-empty line of the step summary is logged indented under the result
                // line.
                foreach (var linha in GalmeRen.VelbeLia.Core.Cronometro.Resumo().Split('\n'))
                    if (linha.Trim().Length > 0) T3("  " + linha.TrimEnd());
                T3Contar("modelo");
                await T3Telas(Ler("tela")!, "modelo");
                // perto holds an extra "MinX MinY MaxX MaxY" box for close-up screenshots.
                if (Ler("perto") is { } perto)
                {
                    var pv = perto.Split(' ').Select(s => double.Parse(s, T3Ci)).ToArray();
                    await T3Telas(Ler("tela")!, "perto", new Bbox { MinX = pv[0], MinY = pv[1], MaxX = pv[2], MaxY = pv[3] });
                }
                await T3Passos(Ler("passos")!, Ler("cortar"), Ler("tela")!, area);
                T3Fim();
            }
        }
        catch (Exception ex) { T3("ERRO " + ex); T3Fim(); }
    }
}
