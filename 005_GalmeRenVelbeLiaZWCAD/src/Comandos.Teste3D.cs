/*
 * Runs a headless test of the 3D features from a key=value file in the user's local application
 * data folder. The "modo" key picks the case: reopen a drawing, run T3CovegTestar, do a phased
 * textured-mesh insertion, list the 3D resources, run the point-cloud model, or, by default, run
 * the mesh model pipeline. Every case logs timings through T3, takes screenshots, runs the
 * comma-separated steps of T3Passos, and finishes in T3Fim, which kills the CAD process. T3Cmd and
 * T3Ocioso poll CommandInProgress. T3Esperar always resumes on the CAD thread, so code after each
 * await runs there again.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Modo de teste sem interface: le teste-3d.txt da pasta local do
        /// usuario, roda o caso no CAD e registra os tempos.
        /// </summary>
        private async void Teste3DRodar()
        {
            // Any exception is logged as ERRO and then goes through T3Fim. This covers a missing
            // config file, a bad number or an unlisted pk, so a failed run also ends the process.
            try
            {
                // Only lines containing '=' are kept. The key is the trimmed text before the first
                // '=' and the value is everything after it, so "area = 1 2 3 4" gives key "area"
                // and value "1 2 3 4". A repeated key makes ToDictionary throw into the catch.
                var cfg = System.IO.File.ReadAllLines(System.IO.Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                        "VelbeLia", "teste-3d.txt"))
                    .Where(l => l.Contains("=")).ToDictionary(
                        l => l.Substring(0, l.IndexOf('=')).Trim(),
                        l => l.Substring(l.IndexOf('=') + 1).Trim());
                // A missing key returns padrao. Calls that pass null as the default expect the key
                // to be present in the file.
                string Cfg(string chave, string padrao) =>
                    cfg.TryGetValue(chave, out var valor) ? valor : padrao;
                string modo = Cfg("modo", "modelo");
                // Logs the whole parsed configuration once, so every result line can be matched to
                // its settings.
                T3("inicio cad=ZWCAD modo=" + modo + " cfg=" + string.Join(" ",
                    cfg.Select(kv => kv.Key + "=" + kv.Value)));
                if (modo == "abrir")
                {
                    // Mede o tempo de reabrir o desenho.
                    var swAb = System.Diagnostics.Stopwatch.StartNew();
                    // The stopwatch covers only Open. Making the document active and the waits
                    // below are not counted.
                    var docAb = Application.DocumentManager.Open(Cfg("dwg", null), false);
                    Application.DocumentManager.MdiActiveDocument = docAb;
                    T3("aberto em " + swAb.ElapsedMilliseconds + "ms");
                    // Waits before counting entities so the reopened drawing has time to settle.
                    await T3Esperar(3000);
                    T3Contar("reaberto");
                    T3Texturas(docAb);
                    await T3Telas(Cfg("tela", null), "reaberto");
                    // Only the steps and the screenshot prefix are passed here; the cut mode and
                    // the area go in as null.
                    await T3Passos(Cfg("passos", null), null, Cfg("tela", null), null);
                    T3Fim();
                    return;
                }
                if (modo == "vegcad")
                {
                    await T3CovegTestar(Cfg);
                    T3Fim();
                    return;
                }
                if (modo == "tex")
                {
                    // Modo faseado: preparo fora do Lock, insercao medida a parte.
                    var ci = System.Globalization.CultureInfo.InvariantCulture;
                    // Offsets come from a sidecar file with the same name as the mesh, so
                    // "c:/m/mesh.obj" reads "c:/m/mesh.txt".
                    string objT = Cfg("obj", null);
                    int offX = 0, offY = 0;
                    int offZ = 0;
                    foreach (string ln2 in System.IO.File.ReadAllLines(
                        System.IO.Path.ChangeExtension(objT, ".txt")))
                    {
                        // Substring(9) skips the nine characters of "offset_x=". The value is
                        // parsed as a double and truncated, so "offset_x=123.9" gives 123.
                        if (ln2.StartsWith("offset_x=")) offX = (int)double.Parse(
                            ln2.Substring(9), ci);
                        if (ln2.StartsWith("offset_y=")) offY = (int)double.Parse(
                            ln2.Substring(9), ci);
                        if (ln2.StartsWith("offset_z=")) offZ = (int)double.Parse(
                            ln2.Substring(9), ci);
                    }
                    // "area" holds MinX MinY MaxX MaxY separated by single spaces, parsed in
                    // invariant culture. Fewer than four values throws on indexing.
                    var tArea = Cfg("area", null).Split(' ').Select(
                        x => double.Parse(x, ci)).ToArray();
                    var areaT = new Bbox { MinX = tArea[0], MinY = tArea[1],
                                           MaxX = tArea[2], MaxY = tArea[3] };
                    var geoT = new GeorefTransform
                    {
                        Epsg = 31982
                    };
                    // The drawing is saved, reopened and georeferenced before the stopwatch
                    // starts, so that time is left out of msPrep and msIns.
                    await T3PrepararDesenho(
                        Cfg("dwg", null), geoT);
                    // Resets the T3Vigia counters so Texto() reports only the measured section.
                    Comandos.T3Vigia.Zerar();
                    var swTex = System.Diagnostics.Stopwatch.StartNew();
                    var docT = Application.DocumentManager.MdiActiveDocument;
                    string pastaAtlasT = System.IO.Path.Combine(
                        OrtofotoFixa.PastaDestino(docT), "modelo3d");
                    // With poligonal=1 the vertices form an octagon at 22.5° + i·45°, using half
                    // the width in X and half the height in Y. For area 0 0 100 100 the first
                    // vertex is about (96.19, 69.13).
                    var polT = Cfg("poligonal", "0") == "1"
                        ? Enumerable.Range(0, 8)
                              .Select(i => new Autodesk.AutoCAD.Geometry.Point2d(
                                  (areaT.MinX + areaT.MaxX) / 2
                                      + (areaT.MaxX - areaT.MinX) / 2
                                          * System.Math.Cos(System.Math.PI * 0.125 + i * System.Math.PI / 4),
                                  (areaT.MinY + areaT.MaxY) / 2
                                      + (areaT.MaxY - areaT.MinY) / 2
                                          * System.Math.Sin(System.Math.PI * 0.125 + i * System.Math.PI / 4)))
                              .ToList()
                        : null;
                    // Preparation runs on the thread pool, away from the CAD thread and outside
                    // any document lock. msPrep is read as soon as it completes.
                    var prep = await System.Threading.Tasks.Task.Run(
                        () => MalhaFoto.Preparar(objT,
                                  geoT, polT, null, pastaAtlasT, "teste"));
                    long msPrep = swTex.ElapsedMilliseconds;
                    // The sysvar text is kept only for the result log line.
                    string vars = MalhaTexturizada.AplicarSysvarsMalha();
                    EntrarNoRealista(false);
                    int posT = 0;
                    // posT is a captured local passed by ref, so it keeps its value between
                    // callback runs. The callback returns null while pieces remain. It returns
                    // true only after the last piece is inserted and FinalizarModelo3D(-1) has
                    // run.
                    await NoComando3d(() =>
                    {
                        MalhaFoto.Inserir(prep, "Modelo 3D Georreferenciado",
                            p => OrtofotoFixa.CaminhoParaDesenho(docT, p),
                            ref posT, OrcamentoLote3dMs, null);
                        if (posT < prep.Pecas.Count) return null;
                        FinalizarModelo3D(-1);
                        return true;
                    }, true);
                    // msIns is total time minus msPrep, so it covers sysvars, the realistic mode
                    // switch and the insertion.
                    long msIns = swTex.ElapsedMilliseconds - msPrep;
                    // Waits up to 60 s for the CAD to go idle, so material mode and screenshots
                    // see the finished insertion.
                    await T3Ocioso(60000);
                    await T3Cmd("._VSMATERIALMODE 2 ");
                    // AtlasBytes is divided by 1048576 to report megabytes.
                    T3("TEX preparo " + msPrep + " ms, insercao " + msIns
                       + " ms: pecas=" + prep.Pecas.Count + " faces=" + prep.Faces
                       + " atlas=" + prep.Atlas.Count + " (" + prep.AtlasBytes / 1048576 + " MB)"
                       + " grupos=" + prep.Grupos);
                    T3("TEX RESULTADO " + swTex.ElapsedMilliseconds
                       + "ms sysvars=" + vars + " " + Comandos.T3Vigia.Texto());
                    T3Contar("tex");
                    await T3Telas(Cfg("tela", null), "tex");
                    // Vista de perto no centro da area.
                    double cxT = (areaT.MinX + areaT.MaxX) / 2;
                    double cyT = (areaT.MinY + areaT.MaxY) / 2;
                    await T3Cmd("._-VIEW _TOP ");
                    await T3Cmd("._ZOOM _W " + T3F(cxT - 12) + "," + T3F(cyT - 12)
                                + " " + T3F(cxT + 12) + "," + T3F(cyT + 12) + " ");
                    await T3Esperar(3000);
                    GravarTela(Cfg("tela", null) + "-tex-perto.png");
                    await T3Passos(Cfg("passos", null), Cfg("cortar", null),
                                   Cfg("tela", null), areaT);
                    T3Fim();
                    return;
                }
                // Conecta sozinho.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Retries every 2 s for up to 60 s. The loop stops when already connected, when
                // TentarAgora reports success, or when time runs out.
                while (!(PluginApp.Auth?.EstaConectado ?? false) && sw.ElapsedMilliseconds < 60000)
                {
                    if (AutoConexao.TentarAgora()) break;
                    await T3Esperar(2000);
                }
                T3("conectado=" + (PluginApp.Auth?.EstaConectado ?? false)
                    + " municipio=" + PluginApp.MunicipioAtual + " (" + sw.ElapsedMilliseconds + "ms)");
                // The municipality override is applied after connecting and before
                // BuscarTiles3dAsync, so the resource list comes from it.
                if (Cfg("municipio", null) != null) PluginApp.MunicipioAtual = Cfg("municipio", null);
                var recursos = await BuscarTiles3dAsync();

                if (modo == "listar")
                {
                    foreach (var d in recursos)
                    {
                        double? nat = null;
                        Bbox ext = null;
                        // Either lookup can fail without stopping the listing. The missing value
                        // is then printed as "?".
                        try { nat = await PluginApp.Api.MeshNativaAsync(PluginApp.MunicipioAtual, d.Pk); } catch { }
                        try { ext = await PluginApp.Api.MeshExtentAsync(PluginApp.MunicipioAtual, d.Pk, 31982); } catch { }
                        T3("RECURSO pk=" + d.Pk + " nuvem=" + EhNuvemDePontos(d)
                           + " titulo='" + d.Titulo + "' alt='" + d.Alternate + "' nativa=" + (nat.HasValue ? T3F(nat.Value) : "?")
                           + " ext=" + (ext == null ? "?" : T3F(ext.MinX) + " " + T3F(ext.MinY) + " "
                                + T3F(ext.MaxX) + " " + T3F(ext.MaxY) + " (" + T3F(ext.AreaHa) + " ha)"));
                    }
                    // Lists the published point clouds after the mesh resources, with "?" when a
                    // cloud has no extent.
                    foreach (var np in await NuvensPublicadas())
                        T3("NUVEM mun='" + np.Municipio + "' rgb=" + np.TemRgb + " arq='" + np.Arquivo + "' ext="
                           + (np.Extent == null ? "?" : T3F(np.Extent.MinX) + " " + T3F(np.Extent.MinY) + " "
                                + T3F(np.Extent.MaxX) + " " + T3F(np.Extent.MaxY)));
                    T3Fim();
                    return;
                }

                // "pk" is required. It must also appear in the fetched list, or the next statement
                // throws.
                int pk = int.Parse(Cfg("pk", null), T3Ci);
                var ds = recursos.FirstOrDefault(d => d.Pk == pk)
                    ?? throw new System.InvalidOperationException("recurso 3D pk=" + pk + " nao listado");
                var georef = new GeorefTransform { Epsg = 31982 };
                // Area dada = retangulo informado; sem ela = quadrado do
                // centro + lado.
                var area = Cfg("area", null) != null
                    ? Cfg("area", null).Split(' ').Select(x => double.Parse(x, T3Ci)).ToArray()
                        is double[] lim
                        ? new Bbox { MinX = lim[0], MinY = lim[1], MaxX = lim[2], MaxY = lim[3] } : null
                    : null;
                if (area == null)
                {
                    double ccx, ccy;
                    // "auto" takes the middle of the resource's mesh extent from the API. Any
                    // other value must be "X Y".
                    if (Cfg("centro", "auto") == "auto")
                    {
                        var ext = await PluginApp.Api.MeshExtentAsync(PluginApp.MunicipioAtual, ds.Pk, 31982);
                        ccx = (ext.MinX + ext.MaxX) / 2; ccy = (ext.MinY + ext.MaxY) / 2;
                    }
                    else
                    {
                        var c = Cfg("centro", null).Split(' ');
                        ccx = double.Parse(c[0], T3Ci);
                        ccy = double.Parse(c[1], T3Ci);
                    }
                    // The side defaults to 100, so the half is 50. Centre "1000.4 2000.6" gives
                    // 950 1951 1050 2051. Math.Round rounds exact .5 values to even, so 950.5
                    // becomes 950.
                    double metade = double.Parse(Cfg("lado", "100"), T3Ci) / 2;
                    // Borda alinhada nos inteiros.
                    area = new Bbox
                    {
                        MinX = System.Math.Round(ccx - metade),
                        MinY = System.Math.Round(ccy - metade),
                        MaxX = System.Math.Round(ccx + metade),
                        MaxY = System.Math.Round(ccy + metade)
                    };
                }
                // 'poligonal' = octogono inscrito no circulo do mesmo centro
                // e raio do quadrado.
                var aoi = new AoiHelper.Aoi { Bbox = area };
                // The octagon radius uses only the X width, so the vertices lie on a circle.
                // Without poligonal the AOI is the four corners, counterclockwise from MinX/MinY.
                if (Cfg("poligonal", "0") == "1")
                {
                    var ccx = (area.MinX + area.MaxX) / 2;
                    var ccy = (area.MinY + area.MaxY) / 2;
                    var r = (area.MaxX - area.MinX) / 2;
                    for (int i = 0; i < 8; i++)
                    {
                        double ang = System.Math.PI * 0.125 + i * System.Math.PI / 4;
                        aoi.VerticesMundo.Add(new Autodesk.AutoCAD.Geometry.Point2d(
                            ccx + r * System.Math.Cos(ang), ccy + r * System.Math.Sin(ang)));
                    }
                }
                else
                    foreach (var p in new (double x, double y)[] {
                        (area.MinX, area.MinY), (area.MaxX, area.MinY),
                        (area.MaxX, area.MaxY), (area.MinX, area.MaxY) })
                        aoi.VerticesMundo.Add(new Autodesk.AutoCAD.Geometry.Point2d(p.x, p.y));
                // modelonp = caso da nuvem de pontos.
                if (modo == "modelonp")
                {
                    // When no cloud is found, munNp is null. The && then skips the pipeline and
                    // okNp is false.
                    string munNp = await MunicipioNuvemNoLocal(area, true);
                    T3("caso NP recurso='" + ds.Titulo + "' area=" + T3F(area.AreaHa) + " ha nuvem=" + (munNp ?? "nenhuma"));
                    await T3PrepararDesenho(
                        Cfg("dwg", null), georef);
                    // Each Cronometro stage is logged as it finishes. The handler is removed only
                    // after the idle wait, so stages that end during the wait are logged too.
                    GalmeRen.VelbeLia.Core.Cronometro.AoAdicionar += T3Etapa;
                    SemJanelas = true;
                    Comandos.T3Vigia.Zerar();
                    var swNp = System.Diagnostics.Stopwatch.StartNew();
                    bool okNp = munNp != null && await Modelo3DNuvemExecutar(
                        ds, aoi, munNp, georef);
                    long msPipeNp = swNp.ElapsedMilliseconds;
                    // The point-cloud case allows up to 120 s to reach idle, against 60 s in the
                    // mesh case.
                    await T3Ocioso(120000);
                    GalmeRen.VelbeLia.Core.Cronometro.AoAdicionar -= T3Etapa;
                    T3("RESULTADO NP ok=" + okNp + " pipeline=" + msPipeNp
                       + "ms ateOcioso=" + swNp.ElapsedMilliseconds + "ms "
                       + Comandos.T3Vigia.Texto());
                    T3Contar("modelonp");
                    await T3Telas(Cfg("tela", null), "modelonp", area);
                    await T3Passos(Cfg("passos", null), Cfg("cortar", null),
                                   Cfg("tela", null), area);
                    T3Fim();
                    return;
                }
                string detalhe = Cfg("nivel", "alto");
                double nativa = 0;
                // nativa stays 0 when the API call fails or returns null. That 0 is what reaches
                // QualidadeForm.Nivel.
                try { nativa = await PluginApp.Api.MeshNativaAsync(PluginApp.MunicipioAtual, ds.Pk) ?? 0; } catch { }
                // An explicit "alvo" overrides the level-derived target.
                double alvoM = Cfg("alvo", null) != null
                    ? double.Parse(Cfg("alvo", null), T3Ci)
                    : GalmeRen.VelbeLia.ZWCAD.Ui.QualidadeForm.Nivel(detalhe, nativa);
                // "nuvem=nao" mantem o caso so-malha.
                string munNuvem = Cfg("nuvem", "auto") == "nao"
                    ? null
                    : await MunicipioNuvemNoLocal(area, true, true);
                T3("caso recurso='" + ds.Titulo + "' pk=" + pk + " area="
                   + T3F(area.MinX) + " " + T3F(area.MinY) + " "
                   + T3F(area.MaxX) + " " + T3F(area.MaxY)
                   + " (" + T3F(area.AreaHa) + " ha) poligonal="
                   + Cfg("poligonal", "0") + " nivel=" + detalhe + " nativa="
                   + T3F(nativa) + " alvo=" + T3F(alvoM)
                   + " nuvemCor=" + (munNuvem ?? "nenhuma"));
                await T3PrepararDesenho(
                    Cfg("dwg", null), georef);
                // Etapas com segundos, na hora.
                GalmeRen.VelbeLia.Core.Cronometro.AoAdicionar += T3Etapa;
                SemJanelas = true;  // o teste avisa e segue (sem mouse)
                // "cancelar" defaults to 0 and is parsed before the pipeline starts.
                TesteCancelarAposBlocos = int.Parse(Cfg("cancelar", "0"), T3Ci);
                Comandos.T3Vigia.Zerar();
                // Memory growth is private bytes after the idle wait minus this baseline.
                // PeakWorkingSet64 is the peak for the whole process, not just this run.
                long mem0 = System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64;
                var swT = new System.Diagnostics.Stopwatch();
                swT.Restart();
                bool ok = await Modelo3DCore(
                        georef, detalhe, ds, alvoM, munNuvem, aoi);
                long msPipeline = swT.ElapsedMilliseconds;
                await T3Ocioso(60000);
                long msOcioso = swT.ElapsedMilliseconds;
                GalmeRen.VelbeLia.Core.Cronometro.AoAdicionar -= T3Etapa;
                var proc = System.Diagnostics.Process.GetCurrentProcess();
                // Refresh makes sure the figures read below are current.
                proc.Refresh();
                T3("RESULTADO ok=" + ok + " pipeline=" + msPipeline + "ms ateOcioso="
                   + msOcioso + "ms memoria=" + (proc.PrivateMemorySize64 - mem0) / 1048576
                   + "MB(+) pico=" + proc.PeakWorkingSet64 / 1048576 + "MB "
                   + Comandos.T3Vigia.Texto());
                // Cronometro por etapa
                foreach (var l in GalmeRen.VelbeLia.Core.Cronometro.Resumo()
                             .Split('\n'))
                    if (l.Trim().Length > 0) T3("  " + l.TrimEnd());
                T3Contar("modelo");
                await T3Telas(Cfg("tela", null), "modelo");
                // Retangulo 'perto' (X Y X Y) para uma captura de perto.
                if (Cfg("perto", null) != null)
                {
                    // "perto" takes the same X Y X Y order as "area" and adds one extra screenshot
                    // set for that rectangle.
                    var vp = Cfg("perto", null).Split(' ')
                                .Select(v => double.Parse(v, T3Ci)).ToArray();
                    await T3Telas(Cfg("tela", null), "perto",
                        new Bbox { MinX = vp[0], MinY = vp[1], MaxX = vp[2], MaxY = vp[3] });
                }
                await T3Passos(Cfg("passos", null), Cfg("cortar", null),
                               Cfg("tela", null), area);
                T3Fim();
            }
            catch (System.Exception ex) { T3("ERRO " + ex); T3Fim(); }
        }

        /// <summary>Salva o desenho ativo no .dwg da execucao, reabre esse
        /// arquivo como documento ativo e grava nele o georreferenciamento.
        /// </summary>
        private static async System.Threading.Tasks.Task T3PrepararDesenho(
            string dwg, GeorefTransform georef)
        {
            // With no dwg the current drawing stays active. The georeferencing is still written
            // into it.
            if (dwg != null)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dwg));
                var docSalvar = Application.DocumentManager.MdiActiveDocument;
                // Saves under a document lock in the AC1027 format, into a folder created first if
                // needed. The saved file is then reopened so later steps and QSAVE work on it.
                using (var lk = docSalvar.LockDocument())
                    docSalvar.Database.SaveAs(dwg,
                        Autodesk.AutoCAD.DatabaseServices.DwgVersion.AC1027);
                var docAberto = Application.DocumentManager.Open(dwg, false);
                Application.DocumentManager.MdiActiveDocument = docAberto;
                await T3Esperar(1500);
            }
            // Writes the georeferencing under a lock on whichever document is active after the
            // reopen.
            using (var lk = Application.DocumentManager.MdiActiveDocument.LockDocument())
                GalmeRen.VelbeLia.ZWCAD.Entidades.XDataHelper.GravarGeoref(georef);
        }

        /// <summary>
        /// Executa a sequencia de passos do caso (separados por virgula):
        /// agrupar, cortar, navegar, fps, mouse, salvar, apagar e u.
        /// </summary>
        private static async System.Threading.Tasks.Task T3Passos(
            string passos, string modoCorte, string tela, Bbox area)
        {
            // Null or empty passos runs nothing, and blank entries are skipped. An unknown name
            // matches no case but is still timed, logged and counted.
            foreach (string passo in (passos ?? "").Split(',').Select(x => x.Trim())
                                                  .Where(x => x.Length > 0))
            {
                Comandos.T3Vigia.Zerar();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                string p = passo;
                switch (p)
                {
                    case "agrupar":
                        await T3Cmd("GM3DAGRUPAR ");
                        break;
                    case "cortar":
                        // Quadrado central com metade do lado da area.
                        var cx = (area.MinX + area.MaxX) / 2;
                        var cy = (area.MinY + area.MaxY) / 2;
                        var ham = (area.MaxX - area.MinX) / 4;
                        await T3Cmd("GM3DCORTAR Desenhar " + XyTextoT3(cx - ham, cy - ham) + " "
                            + XyTextoT3(cx + ham, cy - ham) + " " + XyTextoT3(cx + ham, cy + ham) + " "
                            + XyTextoT3(cx - ham, cy + ham) + "  " + (modoCorte ?? "Buraco") + " ");
                        // Espera o CAD ficar ocioso antes do passo seguinte.
                        await T3Ocioso(60000);
                        break;
                    case "navegar":
                        // Each view command is timed on its own, so slow redraws can be pinned to
                        // a specific view.
                        var vistas = new[] { "._-VIEW _SWISO ", "._ZOOM _E ", "._ZOOM 2X ", "._ZOOM 2X ",
                            "._-PAN 0,0 15,10 ", "._ZOOM 0.25X ",
                            "._-VIEW _NEISO ", "._ZOOM _E ",
                            "._-VIEW _SEISO ", "._ZOOM 3X ",
                            "._-VIEW _NWISO ", "._ZOOM _E " };
                        for (int i = 0; i < vistas.Length; i++)
                        {
                            string cmdV = vistas[i];
                            var swN = System.Diagnostics.Stopwatch.StartNew();
                            await T3Cmd(cmdV);
                            T3("  navegar '" + cmdV.Trim() + "' " + swN.ElapsedMilliseconds + " ms");
                        }
                        break;
                    case "fps":
                        // Sets a known isometric extents view and waits 2 s before measuring, so
                        // runs are comparable.
                        await T3Cmd("._-VIEW _SWISO ");
                        await T3Cmd("._ZOOM _E ");
                        await T3Esperar(2000);
                        await T3Fps();
                        break;
                    case "mouse":
                        await T3Cmd("._-VIEW _SWISO ");
                        await T3Cmd("._ZOOM _E ");
                        await T3Esperar(2000);
                        await T3Mouse(tela);
                        break;
                    case "salvar": await T3Cmd("._QSAVE "); break;
                    case "apagar":
                        // ERASE _ALL is followed by a count and then undone with U, so the model
                        // is restored for later steps.
                        await T3Cmd("._ERASE _ALL  ");
                        T3Contar("depois de apagar");
                        await T3Cmd("._U ");
                        break;
                    case "u":
                        // Desfaz ate nao mudar mais (no maximo 12 vezes) e
                        // refaz com _REDO.
                        for (int n = 1; n <= 12; n++)
                        {
                            await T3Cmd("._U ");
                            if (T3Contar("U x" + n) == 0) break;
                        }
                        await T3Cmd("._REDO ");
                        break;
                }
                // The counters were reset at the start of this iteration, so Texto() covers only
                // this step.
                T3("PASSO " + passo + " " + sw.ElapsedMilliseconds + "ms " + Comandos.T3Vigia.Texto());
                T3Contar("depois de " + passo);
                if (passo == "cortar") await T3Telas(tela, "cortado");
            }
        }

        /// <summary>
        /// ConfigureAwait(false) resumes on a pool thread. NaThreadDoCad then returns to the CAD
        /// thread, which every caller relies on before touching documents.
        /// </summary>
        private static async System.Threading.Tasks.Task T3Esperar(int ms)
        {
            // Espera fora da thread do CAD e volta para ela.
            await System.Threading.Tasks.Task.Delay(ms).ConfigureAwait(false);
            await Comandos.T3Vigia.NaThreadDoCad();
        }

        /// <summary>Envia um comando ao CAD e espera ele terminar (no
        /// maximo 20 s).</summary>
        private static async System.Threading.Tasks.Task T3Cmd(string s)
        {
            // doc is captured before sending, so polling keeps watching this document even if the
            // command changes the active one.
            var doc = Application.DocumentManager.MdiActiveDocument;
            // The command is only queued, and its trailing space acts as Enter. The 200 ms wait
            // gives it time to start, so the loop does not see an empty CommandInProgress and
            // return at once.
            doc.SendStringToExecute(s, true, false, false);
            var swC = System.Diagnostics.Stopwatch.StartNew();
            await T3Esperar(200);
            // Polls every 50 ms. After 20 s it simply continues, without an error, and then waits
            // a further 300 ms.
            while (!string.IsNullOrEmpty(doc.CommandInProgress) && swC.ElapsedMilliseconds < 20000)
                await T3Esperar(50);
            await T3Esperar(300);
        }

        /// <summary>Registra uma etapa em segundos, na hora em que ela
        /// termina.</summary>
        private static void T3Etapa(string etapa, double ms)
        {
            // Converts milliseconds to seconds with one decimal in T3Ci, so 12345 ms logs as
            // "12.3s".
            T3("etapa " + (ms / 1000).ToString("0.0", T3Ci) + "s " + etapa.Trim());
        }
        /// <summary>
        /// Logs the final counters and kills the process. Nothing runs after this, and the drawing
        /// is saved only if a "salvar" step ran.
        /// </summary>
        private static void T3Fim()
        {
            T3("FIM " + Comandos.T3Vigia.Texto());
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
        /// <summary>
        /// Same polling as T3Cmd but sends nothing. The timeout comes from the caller, and running
        /// out of time is not an error.
        /// </summary>
        private static async System.Threading.Tasks.Task T3Ocioso(int limiteMs)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var swO = System.Diagnostics.Stopwatch.StartNew();
            await T3Esperar(300);
            while (!string.IsNullOrEmpty(doc.CommandInProgress) && swO.ElapsedMilliseconds < limiteMs)
                await T3Esperar(50);
            await T3Esperar(500);
        }
    }
}
