/*
 * For each GLB path in the configuration, this test converts the model into a vegetation block
 * drawing, plants it in an emptied model space, and logs timings and statistics through T3. Each
 * run first inserts one instance at the origin and captures three views. It then plants 99 more on
 * a 10x10 grid, timing the insertions, the wait until the view is idle, and a REGEN. `_orbCentro`
 * and `_orbNome` are set just before GMVEGORBITA is sent. An exception in one GLB is logged and
 * the loop continues with the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using GalmeRen.VelbeLia.Core.Georef;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using GalmeRen.VelbeLia.ZWCAD;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        // Teste de vegetação: para cada GLB gera o bloco .dwg, planta 1 instância e depois 99 (grade 10x10, margem de 5%),
        // cronometra leitura/bloco/inserções/regen e captura PNG das vistas. Apaga o espaço do modelo antes de cada run.
        private static async Task T3_VegCad_Iniciar(Func<string, string, string> cfg)
        {
            // `glbs` is a '|'-separated list; blank or whitespace-only entries are dropped, and a
            // null value yields no runs.
            var runs = new List<string>(); foreach (var p in (cfg("glbs", "") ?? "").Split('|')) { var s = p.Trim(); if (s.Length > 0) runs.Add(s); }
            // A null `tela` disables every screenshot; FPS measurement runs only when `fps` is
            // exactly "1".
            string html = cfg("tela", null), dwg = cfg("dwg", null); var fps = cfg("fps", "0") == "1";
            await T3PrepararDesenho(dwg, new GeorefTransform { Epsg = 31982 });
            await T3Cmd("\x03\x03._SHADEMODE _R ");
            await T3Ocioso(20000);
            // With no `dwg`, the directory of a fresh temp file is used, and blocks go to its
            // "blocos" subfolder.
            string baseDir = Path.GetDirectoryName(dwg ?? Path.GetTempFileName()), dir64 = Path.Combine(baseDir, "blocos");
            Directory.CreateDirectory(dir64);
            int k = 0; foreach (var glb in runs)
            {
                // The 1-based `k` prefixes the block file and its block name, so two GLBs with the
                // same file name do not collide.
                string nome = Path.GetFileNameWithoutExtension(glb); k++;
                try
                {
                    // Sends two cancel characters so no pending command is active while the
                    // document is locked.
                    await T3Cmd("\x03\x03");
                    var b = Application.DocumentManager.MdiActiveDocument;
                    using (b.LockDocument()) using (var t = b.Database.TransactionManager.StartTransaction())
                    {
                        var ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(b.Database), OpenMode.ForRead);
                        // Every model-space object is opened for write, and only those that cast
                        // to Entity are erased.
                        foreach (ObjectId id in ms) { var e = t.GetObject(id, OpenMode.ForWrite) as Entity; e?.Erase(); }
                        t.Commit();
                    }
                    await T3Ocioso(20000);
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    var sw = Stopwatch.StartNew();
                    var assimp = ConversorVegetacao.Ler(glb, 'Y');
                    long tLeitura = sw.ElapsedMilliseconds;
                    // A positive `porte` overrides the height; zero or negative falls back to the
                    // model height. A malformed value throws and is logged as this run's error.
                    double altura = double.Parse(cfg("porte", "0"), T3Ci); if (altura <= 0) altura = assimp.AlturaModelo;
                    string bloco = Path.Combine(dir64, k + "-" + nome + ".dwg");
                    BlocoVegBuilder.Construir(assimp, altura, bloco, Path.ChangeExtension(bloco, ".png"));
                    // The block time is the elapsed total minus the read time, since one stopwatch
                    // covers both steps.
                    long tBloco = sw.ElapsedMilliseconds - tLeitura;
                    T3("VEGCAD " + nome + " leitura=" + tLeitura + "ms bloco=" + tBloco + "ms grupos=" + assimp.Grupos.Count + " faces=" + assimp.Faces + " coresFinais=" + assimp.CoresFinais + " qualidade=" + (assimp.QualidadeCad ?? "-") + " bytesGlb=" + new FileInfo(glb).Length + " bytesDwg=" + new FileInfo(bloco).Length);
                    double span = 1;
                    // Footprint is twice the largest |x| or |y| of any vertex, with a minimum of
                    // 1. For example, a vertex (3, -4) gives 8.
                    foreach (var g in assimp.Grupos) foreach (var v in g.V) span = Math.Max(span, 2 * Math.Max(Math.Abs(v[0]), Math.Abs(v[1])));
                    // Scales the footprint by the height ratio: altura 10 with a model height of 5
                    // doubles it. The 1e-9 floor avoids division by zero.
                    span *= altura / Math.Max(1e-9, assimp.AlturaModelo);
                    // Counters are reset so T3Vigia.Texto reports only this phase.
                    T3Vigia.Zerar();
                    var rl = Stopwatch.StartNew();
                    using (var pa = new PlantioArvore(bloco, "GeoMun_Veg_teste_" + k))
                    {
                        pa.Plantar(doc, Point3d.Origin, 1, 0, "GEOM_VEGETACAO");
                        long tI1 = rl.ElapsedMilliseconds;
                        await T3Cmd("._-VIEW _SWISO ");
                        await T3Cmd("._ZOOM _E ");
                        long tVista = rl.ElapsedMilliseconds;
                        T3("VEGCAD " + nome + " inserir1=" + tI1 + "ms ateVista=" + tVista + "ms " + T3Vigia.Texto());
                        // Each view is set, zoomed to extents, and given time to settle. The
                        // selection is then cleared before the capture.
                        foreach (var (v, tag) in new[] { ("_FRONT", "frente"), ("_SWISO", "45"), ("_TOP", "cima") })
                        {
                            await T3Cmd("._-VIEW " + v + " ");
                            await T3Cmd("._ZOOM _E ");
                            await T3Esperar(2500);
                            await T3Cmd("\x03\x03");
                            Desselecionar();
                            await T3Cmd("GMVEGDESSELECIONA "); await T3Esperar(800);
                            if (html != null) GravarTela(html + "-" + nome + "-" + tag + ".png");
                        }
                        T3Vigia.Zerar();
                        var rb = Stopwatch.StartNew();
                        // Adds a 5% margin: a span of 8 gives a spacing of 8.4.
                        double esp = span * 1.05;
                        // Cell (0,0) is skipped because the first instance already stands there,
                        // so 99 are added. Rotation varies per cell: i=1, j=2 gives (37+142)%360 =
                        // 179.
                        for (int i = 0; i < 10; i++) for (int j = 0; j < 10; j++) { if (i + j == 0) continue; pa.Plantar(doc, new Point3d(i * esp, j * esp, 0), 1, (i * 37 + j * 71) % 360, "GEOM_VEGETACAO"); }
                        long tLote = rb.ElapsedMilliseconds;
                        await T3Cmd("._-VIEW _SWISO ");
                        await T3Cmd("._ZOOM _E ");
                        await T3Ocioso(60000);
                        // This figure includes the idle wait of up to 60000 ms after zooming.
                        long tVista99 = rb.ElapsedMilliseconds;
                        var rv = Stopwatch.StartNew();
                        await T3Cmd("._REGEN ");
                        long tRegen = rv.ElapsedMilliseconds;
                        T3("VEGCAD " + nome + " inserir99=" + tLote + "ms ateVista=" + tVista99 + "ms regen=" + tRegen + "ms(com as esperas do teste: 500ms) " + T3Vigia.Texto());
                        await T3Esperar(2500);
                        await T3Cmd("\x03\x03");
                        Desselecionar();
                        await T3Cmd("GMVEGDESSELECIONA "); await T3Esperar(800);
                        if (html != null) GravarTela(html + "-" + nome + "-cem.png");
                        // Equals `altura` whenever the model height is positive, so the orbit
                        // center sits at half the planted height.
                        double zcim = assimp.AlturaModelo * altura / Math.Max(1e-9, assimp.AlturaModelo);
                        // 4.5 spacings is the middle of grid indices 0 to 9.
                        _orbCentro = new Point3d(4.5 * esp, 4.5 * esp, zcim / 2); _orbNome = nome;
                        await T3Cmd("GMVEGORBITA ");
                        await T3Ocioso(60000);
                    }
                    // After the FPS measurement, the isometric view and extents are restored.
                    if (fps) { await T3Fps(); await T3Cmd("._-VIEW _SWISO "); await T3Cmd("._ZOOM _E "); }
                }
                catch (Exception ex) { T3("VEGCAD " + nome + " ERRO " + ex); }
            }
        }
    }
}
