/*
 * Runs a timing battery over a list of GLB vegetation models in the active CAD drawing, reading
 * its settings through the cfg callback. After the drawing is prepared once, each model is loaded
 * and turned into a block drawing saved in a "blocos" folder. The block is then inserted as a
 * single tree and afterwards as a 10 by 10 grid, with durations and model statistics logged
 * through T3. Command strings, idle waits and fixed delays sit between the steps, so the timings
 * include view changes and the screenshots taken when a "tela" prefix is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        private static async Task VegCadBateria(Func<string, string, string> cfg)
        {
            // glbs is a '|'-separated list with blank entries dropped, so "a.glb| |b.glb" yields
            // two models and a missing key yields none.
            List<string> glbs = ((cfg("glbs", "") ?? "").Split('|')).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            string tela = cfg("tela", null), dwg = cfg("dwg", null);
            bool fpsLig = cfg("fps", "0") == "1";
            await T3PrepararDesenho(dwg, new GeorefTransform { Epsg = 31982 });
            await T3Cmd("\x03\x03._SHADEMODE _R ");
            await T3Ocioso(20000);
            // The blocks folder sits beside the drawing; without a dwg path it falls back to the
            // folder of a freshly created temp file.
            string dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(dwg ?? System.IO.Path.GetTempFileName()), "blocos");

            System.IO.Directory.CreateDirectory(dir);
            int idx = 0;
            foreach (string glb in glbs)
            {
                // idx is incremented before use, so output names start at 1 and keep each model's
                // list position even when an earlier model fails.
                idx++;
                string nome = System.IO.Path.GetFileNameWithoutExtension(glb);
                try
                {
                    await T3Cmd("\x03\x03");
                    // limpar o desenho inteiro a cada planta (como experimento independente)
                    var doc0 = Application.DocumentManager.MdiActiveDocument;
                    using (doc0.LockDocument())
                    {
                        var db0 = doc0.Database;
                        // Every model-space entity is erased in one transaction, so each model is
                        // measured on an empty drawing.
                        using (var tr0 = db0.TransactionManager.StartTransaction()) { var ms0 = (BlockTableRecord)tr0.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db0), OpenMode.ForRead); foreach (ObjectId oid0 in ms0) { var obj0 = tr0.GetObject(oid0, OpenMode.ForWrite) as Entity; obj0?.Erase(); } tr0.Commit(); }
                    }
                    await T3Ocioso(20000);
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    var cron = System.Diagnostics.Stopwatch.StartNew();
                    var mod = ConversorVegetacao.Ler(glb, 'Y');
                    long msLeitura = cron.ElapsedMilliseconds;
                    // porte is parsed again for every model; zero or less falls back to the
                    // model's own height, and a bad number throws into the catch below for this
                    // model only.
                    double porte = double.Parse(cfg("porte", "0"), T3Ci);
                    if (porte <= 0) porte = mod.AlturaModelo;
                    string bloco = System.IO.Path.Combine(dir, idx + "-" + nome + ".dwg");
                    BlocoVegBuilder.Construir(mod, porte, bloco, System.IO.Path.ChangeExtension(bloco, ".png"));
                    // Block time is the total elapsed minus the read time, since both phases share
                    // one stopwatch.
                    long msBloco = cron.ElapsedMilliseconds - msLeitura;
                    T3("VEGCAD " + nome + " leitura=" + msLeitura + "ms bloco=" + msBloco + "ms grupos=" + mod.Grupos.Count + " faces=" + mod.Faces + " coresFinais=" + mod.CoresFinais + " qualidade=" + (mod.QualidadeCad ?? "-") + " bytesGlb=" + new System.IO.FileInfo(glb).Length + " bytesDwg=" + new System.IO.FileInfo(bloco).Length);
                    double extM = 1.0;
                    // extM is twice the largest absolute X or Y of any vertex, floored at 1; a
                    // farthest vertex at (3, -2) gives 6.
                    foreach (var g in mod.Grupos) foreach (var v in g.V) extM = Math.Max(extM, 2.0 * Math.Max(Math.Abs(v[0]), Math.Abs(v[1])));
                    // Scales that width from model units to the requested height: with extM 6,
                    // porte 12 and height 4 the spacing is 18. The 1e-9 floor avoids division by
                    // zero.
                    double esp = extM * porte / Math.Max(1e-9, mod.AlturaModelo);
                    // The watcher is reset so its text covers only the single insertion.
                    T3Vigia.Zerar();
                    var c1 = System.Diagnostics.Stopwatch.StartNew();
                    var arv = new PlantioArvore(bloco, "GeoMun_Veg_teste_" + idx);
                    try
                    {
                        arv.Plantar(doc, Point3d.Origin, 1.0, 0.0, "GEOM_VEGETACAO");
                        long m1 = c1.ElapsedMilliseconds;
                        await T3Cmd("._-VIEW _SWISO ");
                        await T3Cmd("._ZOOM _E ");
                        long m1v = c1.ElapsedMilliseconds;
                        T3("VEGCAD " + nome + " inserir1=" + m1 + "ms ateVista=" + m1v + "ms " + T3Vigia.Texto());
                        // Each pair maps a view option to the suffix used in the screenshot file
                        // name.
                        var vws = new[] { ("_FRONT", "frente"), ("_SWISO", "45"), ("_TOP", "cima") };
                        foreach (var (vi, nv) in vws)
                        {
                            await T3Cmd("._-VIEW " + vi + " ");
                            await T3Cmd("._ZOOM _E ");
                            await T3Esperar(2500);
                            await T3Cmd("\x03\x03");
                            // Selection is cleared both directly and through GMVEGDESSELECIONA,
                            // with short waits, so the capture is taken from a settled screen.
                            Desselecionar();
                            await T3Cmd("GMVEGDESSELECIONA ");
                            await T3Esperar(800);
                            if (tela != null)
                            {
                                GravarTela(tela + "-" + nome + "-" + nv + ".png");
                            }
                        }
                        T3Vigia.Zerar();
                        var c10 = System.Diagnostics.Stopwatch.StartNew();
                        double esp10 = esp * 1.05;
                        for (int a = 0; a < 10; a++)
                        {
                            for (int b = 0; b < 10; b++)
                            {
                                // Cell (0,0) already holds the first tree, so 99 more are planted
                                // to make 100.
                                if (a + b == 0) continue;

                                // Spacing is 5% wider than the scaled width, and rotation varies
                                // per cell: a=1, b=2 gives (37+142)%360 = 179 degrees.
                                arv.Plantar(doc, new Point3d(a * esp10, b * esp10, 0), 1.0, (a * 37 + b * 71) % 360, "GEOM_VEGETACAO");
                            }
                        }
                        long m99 = c10.ElapsedMilliseconds;
                        await T3Cmd("._-VIEW _SWISO ");
                        await T3Cmd("._ZOOM _E ");
                        await T3Ocioso(60000);
                        long m99v = c10.ElapsedMilliseconds;
                        var cr = System.Diagnostics.Stopwatch.StartNew();
                        await T3Cmd("._REGEN ");
                        long mrg = cr.ElapsedMilliseconds;
                        T3("VEGCAD " + nome + " inserir99=" + m99 + "ms ateVista=" + m99v + "ms regen=" + mrg + "ms(com as esperas do teste: 500ms) " + T3Vigia.Texto());
                        await T3Esperar(2500);
                        await T3Cmd("\x03\x03");
                        Desselecionar();
                        await T3Cmd("GMVEGDESSELECIONA ");
                        await T3Esperar(800);
                        if (tela != null)
                        {
                            GravarTela(tela + "-" + nome + "-cem.png");
                        }
                        // This equals porte whenever the model height is positive.
                        double altU = mod.AlturaModelo * porte / Math.Max(1e-9, mod.AlturaModelo);
                        // 4.5 spacings is the middle of indices 0 to 9 and Z is half the tree
                        // height, so the orbit centre lies at the grid's middle; both fields are
                        // set before GMVEGORBITA is sent.
                        _orbCentro = new Point3d(4.5 * esp10, 4.5 * esp10, altU / 2.0);
                        _orbNome = nome;
                        await T3Cmd("GMVEGORBITA ");
                        await T3Ocioso(60000);
                    }
                    finally
                    {
                        // The planter is disposed even when a step throws.
                        arv?.Dispose();
                    }
                    // The FPS test runs only when fps is "1", and the isometric view is restored
                    // afterwards.
                    if (fpsLig) { await T3Fps(); await T3Cmd("._-VIEW _SWISO "); await T3Cmd("._ZOOM _E "); }
                }
                catch (Exception ex)
                {
                    // The error is logged with the model name and the loop continues with the next
                    // file.
                    T3("VEGCAD " + nome + " ERRO " + ex);
                }
            }
        }
    }
}
