/*
 * Runs scripted timing and screenshot tests of the 3D model features inside BricsCAD. The
 * GMTESTEMAPA and GMTESTE3D commands each hook the application's Idle event for one call, start
 * the T3Vigia watcher and run the test from that handler instead of from the command itself.
 * Teste3DRodar reads key=value settings from teste-3d.txt under local application data, then picks
 * a mode (abrir, vegcad, tex, listar, modelonp or the default modelo). Each mode logs its timings
 * through Diag and ends in T3Fim, whether it finishes or fails. T3Passos then replays an optional
 * list of follow-up steps, with T3Esperar pausing between actions.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bricscad.ApplicationServices;
using Teigha.Runtime;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using WinFormsApp = System.Windows.Forms.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        [CommandMethod("GMTESTEMAPA")]
        public void TesteMapa()
        {
            // Only subscribes to Idle; the real work starts in TesteMapaIdle on the next idle
            // tick.
            Bricscad.ApplicationServices.Application.Idle += TesteMapaIdle;
        }

        private static void TesteMapaIdle(object s, EventArgs e)
        {
            // Unsubscribing first makes the handler run once per command, even though Idle fires
            // repeatedly.
            Bricscad.ApplicationServices.Application.Idle -= TesteMapaIdle;
            Comandos.T3Vigia.Iniciar(); new Comandos().TesteMapaRodar();
        }

        private static void Tm(string m) => Diag.M("TESTEMAPA " + m);

        private static async Task TmRoda(int n)
        {
            // Scrolls n notches over the main window: positive n sends the +120 value per step,
            // negative sends -120, zero only moves the pointer.
            nint principal = Bricscad.ApplicationServices.Application.MainWindow.Handle;
            NvTrazerParaFrente(principal); await T3Esperar(300);
            NvGetWindowRect(principal, out var q);
            // The aim point is the horizontal centre and 45% down from the top, e.g. rect L=0
            // R=1000 T=100 B=900 gives cx=500, cy=100+800*45/100=460.
            int cx = (q.L + q.R) / 2, cy = q.T + (q.B - q.T) * 45 / 100;
            // The input loop and its Thread.Sleep pauses run on a pool thread, so the calling
            // thread is not blocked during the 80 ms and 90 ms gaps.
            await Task.Run(() =>
            {
                NvMouseAbs(cx, cy, 0, 0); Thread.Sleep(80);
                for (int i = 0; i < Math.Abs(n); i++) { NvMouseAbs(cx, cy, 0x0800, n > 0 ? 120 : -120); Thread.Sleep(90); }
            });
            await T3Esperar(300);
        }

        /// <summary>
        /// Returns the share of sampled pixels that fall in the single most common colour, 0 when
        /// that share is 0.03 or less, and -1 on any failure. A null png skips saving the capture.
        /// </summary>
        private static double TmVazio(string png)
        {
            try
            {
                using var bmp = FotoJanela(Bricscad.ApplicationServices.Application.MainWindow.Handle);
                if (png != null) { Directory.CreateDirectory(Path.GetDirectoryName(png)!); bmp.Save(png, ImageFormat.Png); }
                var cor = new Dictionary<int, int>();
                // Only the middle band of the window is sampled, 30–70% of the width and 28–68% of
                // the height, on a 3-pixel grid; a 1000x800 capture gives 134 x 107 = 14338
                // samples.
                int x0 = bmp.Width * 30 / 100, x1 = bmp.Width * 70 / 100, y0 = bmp.Height * 28 / 100, y1 = bmp.Height * 68 / 100, n = 0;
                for (int py = y0; py < y1; py += 3)
                    for (int px = x0; px < x1; px += 3)
                    {
                        var c = bmp.GetPixel(px, py);
                        // Each channel keeps its top 5 bits, packed into a 15-bit key so
                        // near-identical shades count together, e.g. (255,128,0) becomes 31<<10 |
                        // 16<<5 | 0 = 32256.
                        int k = (c.R >> 3) << 10 | (c.G >> 3) << 5 | (c.B >> 3);
                        cor[k] = cor.TryGetValue(k, out int q) ? q + 1 : 1;
                        n++;
                    }
                // Math.Max guards the division, but a capture too small to yield any sample leaves
                // cor empty, so Max throws and the catch returns -1.
                double dom = cor.Values.Max() / (double)Math.Max(1, n);
                return dom > 0.03 ? dom : 0;
            }
            catch { return -1; }
        }

        [CommandMethod("GMTESTE3D")]
        public void Teste3D()
        {
            // Same deferred start as GMTESTE3D's twin command: the body runs from a one-shot Idle
            // handler.
            Bricscad.ApplicationServices.Application.Idle += Teste3DIdle;
        }

        private static void Teste3DIdle(object s, EventArgs e)
        {
            Bricscad.ApplicationServices.Application.Idle -= Teste3DIdle;
            Comandos.T3Vigia.Iniciar(); new Comandos().Teste3DRodar();
        }

        private static void T3(string m)
        {
            Diag.M("TESTE3D " + m);
        }

        /// <summary>
        /// Formats with up to three decimals and no trailing zeros, using T3Ci, e.g. 3.14159 gives
        /// "3.142" and 12.5 gives "12.5".
        /// </summary>
        private static string T3F(double v) => v.ToString("0.###", T3Ci);

        /// <summary>
        /// Everything sits in one try block, so a missing settings file, a bad number or an unknown
        /// pk is logged as ERRO and still reaches T3Fim.
        /// </summary>
        private async void Teste3DRodar()
        {
            try
            {
                // Only lines containing '=' count; each splits at its first '=' with both sides
                // trimmed. A repeated key makes ToDictionary throw, which ends the run in the
                // catch.
                var cfg = File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelbeLia", "teste-3d.txt")).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
                string Cfg(string chave, string padrao = null) => cfg.TryGetValue(chave, out var valor) ? valor : padrao;
                // With no modo key the full model pipeline below runs.
                string modo = Cfg("modo", "modelo");
                T3("inicio cad=BricsCAD modo=" + modo + " cfg=" + string.Join(" ", cfg.Select(kv => kv.Key + "=" + kv.Value)));

                if (modo == "abrir")
                {
                    var s = Stopwatch.StartNew();
                    // Opens the drawing named by dwg and makes it active, then waits 3 s before
                    // counting so the reopened drawing has time to settle.
                    var docA = Bricscad.ApplicationServices.Application.DocumentManager.Open(Cfg("dwg"), false);
                    Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument = docA;
                    T3("aberto em " + s.ElapsedMilliseconds + "ms"); await T3Esperar(3000);
                    T3Contar("reaberto");
                    T3Texturas(docA);
                    await T3Telas(Cfg("tela"), "reaberto");
                    await T3Passos(Cfg("passos"), null, Cfg("tela"), null);
                    T3Fim(); return;
                }
                if (modo == "vegcad")
                {
                    await TesteVegCadRodar(Cfg);
                    T3Fim(); return;
                }
                if (modo == "tex")
                {
                    var ci = System.Globalization.CultureInfo.InvariantCulture;
                    string obj = Cfg("obj");
                    foreach (var ln in File.ReadAllLines(Path.ChangeExtension(obj, ".txt")))
                    {
                        if (ln.StartsWith("offset_x=")) _ = double.Parse(ln.Substring(9), ci);
                        if (ln.StartsWith("offset_y=")) _ = double.Parse(ln.Substring(9), ci);
                        if (ln.StartsWith("offset_z=")) _ = double.Parse(ln.Substring(9), ci);
                    }
                    // The area value is four space-separated numbers in the order MinX MinY MaxX
                    // MaxY, parsed with the invariant culture.
                    var r = Cfg("area").Split(' ').Select(x => double.Parse(x, ci)).ToArray();
                    var areaT = new Bbox { MinX = r[0], MinY = r[1], MaxX = r[2], MaxY = r[3] };
                    // The georeference uses a fixed EPSG code, the same one as in the other modes.
                    var geoT = new GeorefTransform { Epsg = 31982 };
                    await T3PrepararDesenho(Cfg("dwg"), geoT);
                    // The watcher is zeroed after the drawing is prepared, so its report covers
                    // only preparation and insertion of the textured mesh.
                    Comandos.T3Vigia.Zerar();
                    var swTex = Stopwatch.StartNew();
                    var docT = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                    string pastaAtlas = Path.Combine(OrtofotoFixa.PastaDestino(docT), "modelo3d");
                    // With poligonal=1 the mesh is clipped to an octagon inscribed in the area's
                    // ellipse, vertices at 22.5° + i·45°; for area 0,0,100,100 the first vertex is
                    // (96.19, 69.13).
                    var poli = Cfg("poligonal", "0") == "1"
                        ? Enumerable.Range(0, 8).Select(i => new Point2d((areaT.MinX + areaT.MaxX) / 2 + (areaT.MaxX - areaT.MinX) / 2 * Math.Cos(Math.PI / 8 + i * Math.PI / 4), (areaT.MinY + areaT.MaxY) / 2 + (areaT.MaxY - areaT.MinY) / 2 * Math.Sin(Math.PI / 8 + i * Math.PI / 4))).ToList()
                        : null;
                    // The mesh preparation runs on a pool thread; only the insertion below touches
                    // the drawing.
                    var o = await Task.Run(() => GalmeRen.VelbeLia.ZWCAD.Entidades.MalhaFoto.Preparar(obj, geoT, poli, null, pastaAtlas, "teste"));
                    var prep = o;
                    long msPrep = swTex.ElapsedMilliseconds;
                    string vars = MalhaTexturizada.AplicarSysvarsMalha();
                    EntrarNoRealista(false);
                    int posT = 0;
                    // posT is a cursor kept outside the callback: each call inserts from posT
                    // onward within the OrcamentoLote3dMs budget, returns null while pieces
                    // remain, and returns true only after all pieces are in and FinalizarModelo3D
                    // ran.
                    await NoComando3d(() =>
                    {
                        MalhaFoto.Inserir(prep, "Modelo 3D Georreferenciado", p => OrtofotoFixa.CaminhoParaDesenho(docT, p), ref posT, Comandos.OrcamentoLote3dMs);
                        if (posT < prep.Pecas.Count) return null;
                        FinalizarModelo3D();
                        return true;
                    });
                    // Insertion time is total elapsed minus the preparation time measured before.
                    long msIns = swTex.ElapsedMilliseconds - msPrep;
                    await T3Ocioso();
                    await T3Cmd("._VSMATERIALMODE 2 ");
                    // AtlasBytes divided by 1048576 reports the atlas size in MB.
                    T3("TEX preparo " + msPrep + " ms, insercao " + msIns + " ms: pecas=" + prep.Pecas.Count + " faces=" + prep.Faces + " atlas=" + prep.Atlas.Count + " (" + prep.AtlasBytes / 1048576 + " MB) grupos=" + prep.Grupos);
                    T3("TEX RESULTADO " + swTex.ElapsedMilliseconds + "ms sysvars=" + vars + " " + Comandos.T3Vigia.Texto());
                    T3Contar("tex");
                    await T3Telas(Cfg("tela"), "tex");
                    double cx = (areaT.MinX + areaT.MaxX) / 2, cy = (areaT.MinY + areaT.MaxY) / 2;
                    await T3Cmd($"._-VIEW _TOP ");
                    // Zooms a 24 x 24 window around the area centre, e.g. centre (1000,2000) gives
                    // corners 988,1988 and 1012,2012, for the close-up screenshot.
                    await T3Cmd($"._ZOOM _W {T3F(cx - 12)},{T3F(cy - 12)} {T3F(cx + 12)},{T3F(cy + 12)} ");
                    await T3Esperar(3000);
                    GravarTela(Cfg("tela") + "-tex-perto.png");
                    await T3Passos(Cfg("passos"), Cfg("cortar"), Cfg("tela"), areaT);
                    T3Fim(); return;
                }

                var sw = Stopwatch.StartNew();
                // Waits up to 60 s for a connection, trying AutoConexao every 2 s and leaving at
                // once when an attempt succeeds; the run goes on even if it never connects.
                while ((PluginApp.Auth == null || !PluginApp.Auth.EstaConectado) && sw.ElapsedMilliseconds < 60000)
                { if (AutoConexao.TentarAgora()) break; await T3Esperar(2000); }
                T3("conectado=" + (PluginApp.Auth?.EstaConectado ?? false) + " municipio=" + PluginApp.MunicipioAtual + " (" + sw.ElapsedMilliseconds + "ms)");
                // The municipio override is applied after the log line, so the log shows the
                // municipality that was current before it.
                if (Cfg("municipio") != null) PluginApp.MunicipioAtual = Cfg("municipio");

                var tiles = await BuscarTiles3dAsync();
                if (modo == "listar")
                {
                    // Each lookup has its own empty catch, so a resource whose native resolution
                    // or extent fails still gets a line, with "?" in that field.
                    foreach (var d in tiles)
                    {
                        double? nat = null; Bbox ext = null;
                        try { nat = await PluginApp.Api.MeshNativaAsync(PluginApp.MunicipioAtual, d.Pk); } catch { }
                        try { ext = await PluginApp.Api.MeshExtentAsync(PluginApp.MunicipioAtual, d.Pk); } catch { }
                        T3("RECURSO pk=" + d.Pk + " nuvem=" + EhNuvemDePontos(d) + " titulo='" + d.Titulo + "' alt='" + d.Alternate + "' nativa=" + (nat?.ToString("0.###", T3Ci) ?? "?") + " ext=" + (ext == null ? "?" : T3F(ext.MinX) + " " + T3F(ext.MinY) + " " + T3F(ext.MaxX) + " " + T3F(ext.MaxY) + " (" + T3F(ext.AreaHa) + " ha)"));
                    }
                    foreach (var nv in await NuvensPublicadas())
                        T3("NUVEM mun='" + nv.Municipio + "' rgb=" + nv.TemRgb + " arq='" + nv.Arquivo + "' ext=" + (nv.Extent == null ? "?" : T3F(nv.Extent.MinX) + " " + T3F(nv.Extent.MinY) + " " + T3F(nv.Extent.MaxX) + " " + T3F(nv.Extent.MaxY)));
                    T3Fim(); return;
                }

                int pk = int.Parse(Cfg("pk"), T3Ci);
                // The pk must be one of the listed tiles; otherwise the throw ends the run through
                // the outer catch.
                var ds = tiles.FirstOrDefault(d => d.Pk == pk) ?? throw new InvalidOperationException("recurso 3D pk=" + pk + " nao listado");
                var georef = new GeorefTransform { Epsg = 31982 };
                Bbox area;
                if (Cfg("area") != null)
                {
                    var r = Cfg("area").Split(' ').Select(x => double.Parse(x, T3Ci)).ToArray();
                    area = new Bbox { MinX = r[0], MinY = r[1], MaxX = r[2], MaxY = r[3] };
                }
                else
                {
                    double cx, cy;
                    // Without area, the box is a square of side lado (default 100) around the mesh
                    // extent centre, or around the "x y" pair given in centro.
                    if (Cfg("centro", "auto") == "auto")
                    {
                        // centro = CENTRO DA MALHA
                        var mE = await PluginApp.Api.MeshExtentAsync(PluginApp.MunicipioAtual, ds.Pk);
                        cx = (mE.MinX + mE.MaxX) / 2; cy = (mE.MinY + mE.MaxY) / 2;
                    }
                    else { var c = Cfg("centro").Split(' '); cx = double.Parse(c[0], T3Ci); cy = double.Parse(c[1], T3Ci); }
                    double h = double.Parse(Cfg("lado", "100"), T3Ci) / 2;
                    // Corners are rounded to whole units, e.g. centre 500123.4,7000456.6 with lado
                    // 100 gives 500073, 7000407, 500173, 7000507.
                    area = new Bbox { MinX = Math.Round(cx - h), MinY = Math.Round(cy - h), MaxX = Math.Round(cx + h), MaxY = Math.Round(cy + h) };
                }
                var aoi = new AoiHelper.Aoi { Bbox = area };
                if (Cfg("poligonal", "0") == "1")
                {
                    // The octagon uses half the width as radius for both axes, so it is a regular
                    // octagon only when the area is square.
                    const int lados = 8; double r = (area.MinX + area.MaxX) / 2, ry = (area.MinY + area.MaxY) / 2, rr = (area.MaxX - area.MinX) / 2;
                    for (int i = 0; i < lados; i++) { double a = Math.PI / lados + i * 2 * Math.PI / lados; aoi.VerticesMundo.Add(new Point2d(r + rr * Math.Cos(a), ry + rr * Math.Sin(a))); }
                }
                else
                    foreach (var v in new[] { (area.MinX, area.MinY), (area.MaxX, area.MinY), (area.MaxX, area.MaxY), (area.MinX, area.MaxY) })
                        aoi.VerticesMundo.Add(new Point2d(v.Item1, v.Item2));
                if (modo == "modelonp")
                {
                    string mun = await MunicipioNuvemNoLocal(area, true, false);
                    T3("caso NP recurso='" + ds.Titulo + "' area=" + T3F(area.AreaHa) + " ha nuvem=" + (mun ?? "nenhuma"));
                    await T3PrepararDesenho(Cfg("dwg"), georef);
                    Cronometro.AoAdicionar += T3Etapa;
                    SemJanelas = true;
                    Comandos.T3Vigia.Zerar();
                    var swModN = Stopwatch.StartNew();
                    // When no point cloud covers the area, the && skips the pipeline and okNp
                    // stays false.
                    bool okNp = mun != null && await Modelo3DNuvemExecutar(ds, aoi, mun, georef);
                    // Pipeline time stops here; the time until idle is read after T3Ocioso, so the
                    // log shows both.
                    long msPipeNp = swModN.ElapsedMilliseconds;   // só o PIPELINE
                    await T3Ocioso(120000);
                    // Unhooking T3Etapa right after the wait keeps later steps out of the stage
                    // timings.
                    Cronometro.AoAdicionar -= T3Etapa;
                    T3("RESULTADO NP ok=" + okNp + " pipeline=" + msPipeNp + "ms ateOcioso=" + swModN.ElapsedMilliseconds + "ms " + Comandos.T3Vigia.Texto());
                    T3Contar("modelonp");
                    await T3Telas(Cfg("tela"), "modelonp", area);
                    await T3Passos(Cfg("passos"), Cfg("cortar"), Cfg("tela"), area);
                    T3Fim(); return;
                }

                string detalhe = Cfg("nivel", "alto");
                double nativa = 0;
                // A failed or empty native-resolution lookup leaves nativa at 0 before it is
                // passed to QualidadeForm.Nivel.
                try { nativa = await PluginApp.Api.MeshNativaAsync(PluginApp.MunicipioAtual, ds.Pk) ?? 0; } catch { }
                // An explicit alvo value replaces the level chosen from nivel.
                double alvoM = Cfg("alvo") != null ? double.Parse(Cfg("alvo"), T3Ci) : QualidadeForm.Nivel(detalhe, nativa);
                // nuvem=nao skips the point cloud lookup, so munNuvem stays null.
                string munNuvem = Cfg("nuvem", "auto") == "nao" ? null : await MunicipioNuvemNoLocal(area, true, true);
                T3("caso recurso='" + ds.Titulo + "' pk=" + pk + " area=" + T3F(area.MinX) + " " + T3F(area.MinY) + " " + T3F(area.MaxX) + " " + T3F(area.MaxY) + " (" + T3F(area.AreaHa) + " ha) poligonal=" + Cfg("poligonal", "0") + " nivel=" + detalhe + " nativa=" + T3F(nativa) + " alvo=" + T3F(alvoM) + " nuvemCor=" + (munNuvem ?? "nenhuma"));
                await T3PrepararDesenho(Cfg("dwg"), georef);
                Cronometro.AoAdicionar += T3Etapa;
                SemJanelas = true;
                // cancelar defaults to 0.
                TesteCancelarAposBlocos = int.Parse(Cfg("cancelar", "0"), T3Ci);
                Comandos.T3Vigia.Zerar();
                // Memory growth is the private memory delta across the pipeline, reported in MB
                // along with the peak working set.
                long mem0 = Process.GetCurrentProcess().PrivateMemorySize64;
                var swMod = Stopwatch.StartNew();
                bool ok = await Modelo3DExecutar(ds, aoi, detalhe, alvoM, munNuvem, georef);
                long msPipeline = swMod.ElapsedMilliseconds;   // só o PIPELINE
                await T3Ocioso();
                long msOcioso = swMod.ElapsedMilliseconds;
                Cronometro.AoAdicionar -= T3Etapa;
                var proc = Process.GetCurrentProcess(); proc.Refresh();
                T3("RESULTADO ok=" + ok + " pipeline=" + msPipeline + "ms ateOcioso=" + msOcioso + "ms memoria=" + (proc.PrivateMemorySize64 - mem0) / 1048576 + "MB(+) pico=" + proc.PeakWorkingSet64 / 1048576 + "MB " + Comandos.T3Vigia.Texto());
                // Each non-blank line of the Cronometro summary is logged on its own, indented.
                foreach (var l in Cronometro.Resumo().Split('\n')) if (l.Trim().Length > 0) T3("  " + l.TrimEnd());
                T3Contar("modelo");
                await T3Telas(Cfg("tela"), "modelo");
                // perto adds screenshots of a second box, given as MinX MinY MaxX MaxY.
                if (Cfg("perto") != null)
                {
                    var q = Cfg("perto").Split(' ').Select(v => double.Parse(v, T3Ci)).ToArray();
                    await T3Telas(Cfg("tela"), "perto", new Bbox { MinX = q[0], MinY = q[1], MaxX = q[2], MaxY = q[3] });
                }
                await T3Passos(Cfg("passos"), Cfg("cortar"), Cfg("tela"), area);
                T3Fim();
            }
            catch (System.Exception ex) { T3("ERRO " + ex); T3Fim(); }
        }

        private static async Task T3PrepararDesenho(string dwg, GeorefTransform georef)
        {
            // With a dwg path the current drawing is saved there and reopened as the active
            // document; without one the current drawing is used as is.
            if (dwg != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dwg)!);
                var docA = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                // The lock covers only the save; it is released before the same file is opened.
                using (var lk = docA.LockDocument()) docA.Database.SaveAs(dwg, DwgVersion.Current);
                var docB = Bricscad.ApplicationServices.Application.DocumentManager.Open(dwg, false);
                Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument = docB;
                await T3Esperar(1500);
            }
            // MdiActiveDocument is read again here, so the georeference is written to the reopened
            // drawing when one was opened.
            using (Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument.LockDocument())
                XDataHelper.GravarGeoref(georef);
        }

        private static async Task T3Passos(string passos, string modoCorte, string tela, Bbox area)
        {
            // Steps are comma-separated and trimmed; blanks are skipped and a null list runs
            // nothing. An unknown name runs no command but is still timed and counted.
            foreach (string passo in (passos ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
            {
                // The watcher is zeroed per step, so each PASSO line reports only that step.
                T3Vigia.Zerar();
                var swP = Stopwatch.StartNew();
                switch (passo)
                {
                    case "agrupar":
                        await T3Cmd("GM3DAGRUPAR ");
                        break;
                    case "cortar":
                        // Draws a centred square half the area's width, e.g. area 0..100 gives
                        // mh=25 and corners (25,25) to (75,75). It reads area, so it needs a box
                        // passed in.
                        double mcx = (area.MinX + area.MaxX) / 2, mcy = (area.MinY + area.MaxY) / 2, mh = (area.MaxX - area.MinX) / 4;
                        // The double space after the last point ends the point list before the
                        // mode word, which defaults to Buraco.
                        await T3Cmd("GM3DCORTAR Desenhar " + za(mcx - mh, mcy - mh) + " " + za(mcx + mh, mcy - mh) + " " + za(mcx + mh, mcy + mh) + " " + za(mcx - mh, mcy + mh) + "  " + (modoCorte ?? "Buraco") + " ");
                        await T3Ocioso(60000);
                        break;
                    case "navegar":
                        var seq = new[] { "._-VIEW _SWISO ", "._ZOOM _E ", "._ZOOM 2X ", "._ZOOM 2X ", "._-PAN 0,0 15,10 ", "._ZOOM 0.25X ", "._-VIEW _NEISO ", "._ZOOM _E ", "._-VIEW _SEISO ", "._ZOOM 3X ", "._-VIEW _NWISO ", "._ZOOM _E " };
                        for (int i = 0; i < seq.Length; i++)
                        {
                            var swN = Stopwatch.StartNew();
                            await T3Cmd(seq[i]);
                            T3("  navegar '" + seq[i].Trim() + "' " + swN.ElapsedMilliseconds + " ms");
                        }
                        break;
                    case "fps":
                        // fps and mouse both start from the same south-west isometric,
                        // zoom-extents view, with a 2 s settle, so their measurements are
                        // comparable.
                        await T3Cmd("._-VIEW _SWISO "); await T3Cmd("._ZOOM _E "); await T3Esperar(2000);
                        await T3Fps();
                        break;
                    case "mouse":
                        await T3Cmd("._-VIEW _SWISO "); await T3Cmd("._ZOOM _E "); await T3Esperar(2000);
                        await T3Mouse(tela);
                        break;
                    case "salvar":
                        await T3Cmd("._QSAVE ");
                        break;
                    case "apagar":
                        // Erases everything, counts the empty drawing, then undoes the erase.
                        await T3Cmd("._ERASE _ALL  ");
                        T3Contar("depois de apagar");
                        await T3Cmd("._U ");
                        break;
                    case "u":
                        // Undoes up to 12 times and stops as soon as the count reaches 0, then
                        // redoes the last undo once.
                        for (int k = 1; k <= 12; k++)
                        {
                            await T3Cmd("._U ");
                            if (T3Contar("U x" + k) == 0) break;
                        }
                        await T3Cmd("._REDO ");
                        break;
                }
                T3("PASSO " + passo + " " + swP.ElapsedMilliseconds + "ms " + Comandos.T3Vigia.Texto());
                T3Contar("depois de " + passo);
                // Only the cut step takes extra screenshots, after the count.
                if (passo == "cortar") await T3Telas(tela, "cortado");
            }
        }

        /// <summary>
        /// ConfigureAwait(false) lets the delay end on a pool thread; the second await then decides
        /// where the caller resumes.
        /// </summary>
        private static async Task T3Esperar(int ms) { await Task.Delay(ms).ConfigureAwait(false); await T3Vigia.NaThreadDoCad(); }
    }
}
