/*
 * Runs a timed benchmark of CAD vegetation blocks. The drawing is prepared once. For each source
 * file listed in the config it clears model space, reads the model and builds a block DWG with a
 * PNG beside it, then inserts that block once at the origin and 99 more times in a grid. Each
 * phase is timed and logged through T3, with screenshots taken from several views. Errors are
 * caught per source, so one bad file is logged and the loop moves on to the next.
 */
#nullable disable
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        #region Vegetação CAD · teste das formas de inserção

        public static async Task T3CovegTestar(Func<string, string, string> cfg)
        {
            // fonte(s): flora.glb (várias, de Glbs) | Dwg (uma); um bloco por fonte; cada bloco é INSERIDO cem vezes
            var fontes = (cfg("glbs", "") ?? "").Split('|').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            string tela = cfg("tela", null);
            string def = cfg("dwg", null);
            bool fps = cfg("fps", "0") == "1";
            await T3PrepararDesenho(def, new GeorefTransform { Epsg = 31982 });
            await T3Cmd("\x03\x03._SHADEMODE _R ");
            await T3Ocioso(20000);
            // With no DWG given, a temp file path is used only for its directory, so the "blocos"
            // folder is created next to either the DWG or the temp file.
            string pasta0 = def ?? Path.GetTempFileName();
            string pasta = Path.Combine(Path.GetDirectoryName(pasta0), "blocos");
            Directory.CreateDirectory(pasta);
            int i = 0;
            foreach (string glb in fontes)
            {
                i++;
                try
                {
                    // cada fonte num desenho novo
                    await T3Cmd("\x03\x03");
                    using (var lk = Application.DocumentManager.MdiActiveDocument.LockDocument())
                    using (Transaction tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
                    {
                        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Application.DocumentManager.MdiActiveDocument.Database), OpenMode.ForRead);
                        // Every entity in model space is opened for write and erased; without the
                        // commit below the erasures would not persist.
                        foreach (ObjectId id in ms) ((tr.GetObject(id, OpenMode.ForWrite)) as Entity)?.Erase();
                        tr.Commit();
                    }
                    await T3Ocioso(20000);
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    var w = Stopwatch.StartNew();
                    var modelo = ConversorVegetacao.Ler(glb, 'Y');
                    long tLeitura = w.ElapsedMilliseconds;
                    // Parsing uses T3Ci. A non-numeric value throws, and the catch below logs it
                    // for this source only. A value of 0 or less falls back to the model's own
                    // height.
                    double porte = double.Parse(cfg("porte", "0"), T3Ci);
                    if (porte <= 0) porte = modelo.AlturaModelo;
                    // Prefixing the running index keeps output names distinct even when two
                    // sources share a file name.
                    string dwg = Path.Combine(pasta, i + "-" + Path.GetFileNameWithoutExtension(glb) + ".dwg");
                    BlocoVegBuilder.Construir(modelo, porte, dwg, Path.ChangeExtension(dwg, ".png"));
                    long tBloco = w.ElapsedMilliseconds - tLeitura;
                    T3("VEGCAD " + Path.GetFileNameWithoutExtension(glb) + " leitura=" + tLeitura + "ms bloco=" + tBloco + "ms grupos=" + modelo.Grupos.Count + " faces=" + modelo.Faces + " coresFinais=" + modelo.CoresFinais + " qualidade=" + (modelo.QualidadeCad ?? "-") + " bytesGlb=" + new FileInfo(glb).Length + " bytesDwg=" + new FileInfo(dwg).Length);
                    double alt = 1;
                    // alt starts at 1 and becomes the widest horizontal extent of any vertex,
                    // doubled, as the footprint. For example, a largest |x| of 3 gives 6.
                    foreach (var g in modelo.Grupos) foreach (var p in g.V) alt = Math.Max(alt, 2 * Math.Max(Math.Abs(p[0]), Math.Abs(p[1])));
                    // Rescales the footprint to the chosen size; the 1e-9 floor avoids dividing by
                    // zero. For example, footprint 6, model height 10 and porte 5 give alt = 3.
                    alt *= porte / Math.Max(1e-9, modelo.AlturaModelo);
                    // Resets the watcher so the T3Vigia.Texto() logged below covers only the
                    // single insertion and the view change.
                    T3Vigia.Zerar();
                    var sw = Stopwatch.StartNew();
                    using (var cv = new PlantioArvore(dwg, "GeoMun_Veg_teste_" + i))
                    {
                        cv.Plantar(doc, Point3d.Origin, 1, 0, "GEOM_VEGETACAO");
                        long tInserir1 = sw.ElapsedMilliseconds;
                        await T3Cmd("._-VIEW _SWISO ");
                        await T3Cmd("._ZOOM _E ");
                        long tVista = sw.ElapsedMilliseconds;
                        T3("VEGCAD " + Path.GetFileNameWithoutExtension(glb) + " inserir1=" + tInserir1 + "ms ateVista=" + tVista + "ms " + T3Vigia.Texto());
                        // apresentação: de lado (frente), isométrica e de cima
                        foreach (var (vis, nomeVis) in new[] { ("_FRONT", "frente"), ("_SWISO", "45"), ("_TOP", "cima") })
                        {
                            await T3Cmd("._-VIEW " + vis + " ");
                            await T3Cmd("._ZOOM _E ");
                            await T3Esperar(2500);
                            await T3Cmd("\x03\x03");
                            Desselecionar();
                            await T3Cmd("GMVEGDESSELECIONA ");
                            await T3Esperar(800);
                            if (tela != null) GravarTela(tela + "-" + Path.GetFileNameWithoutExtension(glb) + "-" + nomeVis + ".png");
                        }
                        T3Vigia.Zerar();
                        // cem inserções para ver se arrasta; cada inserção a seu passo, a altura do bloco
                        var sw2 = Stopwatch.StartNew();
                        // A 5% margin keeps neighbouring footprints apart; with alt 3 the step is
                        // 3.15.
                        double passo = alt * 1.05;
                        for (int a = 0; a < 10; a++) for (int b = 0; b < 10; b++)
                        {
                            if (a + b == 0) continue; // a origem já tem a sua
                            // Rotation varies per cell so copies don't look identical; a=2, b=3
                            // gives (74+213)%360 = 287 degrees.
                            cv.Plantar(doc, new Point3d(a * passo, b * passo, 0), 1, (a * 37 + b * 71) % 360, "GEOM_VEGETACAO");
                        }
                        long tInserir99 = sw2.ElapsedMilliseconds;
                        await T3Cmd("._-VIEW _SWISO ");
                        await T3Cmd("._ZOOM _E ");
                        await T3Ocioso(60000);
                        // This measures the 99 insertions plus the view change and up to 60 s of
                        // idle waiting, while sw3 below times the REGEN alone.
                        long ate1001 = sw2.ElapsedMilliseconds;
                        var sw3 = Stopwatch.StartNew();
                        await T3Cmd("._REGEN ");
                        long tRegenAgora = sw3.ElapsedMilliseconds;
                        T3("VEGCAD " + Path.GetFileNameWithoutExtension(glb) + " inserir99=" + tInserir99 + "ms ateVista=" + ate1001 + "ms regen=" + tRegenAgora + "ms(com as esperas do teste: 500ms) " + T3Vigia.Texto());
                        await T3Esperar(2500);
                        await T3Cmd("\x03\x03");
                        Desselecionar();
                        await T3Cmd("GMVEGDESSELECIONA ");
                        await T3Esperar(800);
                        if (tela != null) GravarTela(tela + "-" + Path.GetFileNameWithoutExtension(glb) + "-cem.png");
                        // e a vista gira ao redor do centro destas cem inserções
                        double altura = modelo.AlturaModelo * porte / Math.Max(1e-9, modelo.AlturaModelo);
                        // 4.5 steps is the midpoint of grid cells 0 to 9, so with a step of 3.15
                        // the centre sits at 14.175, 14.175, at half the block height.
                        var centro = new Point3d(4.5 * passo, 4.5 * passo, altura / 2);
                        // The centre and name are stored in fields before GMVEGORBITA is sent, so
                        // they must be assigned first.
                        _orbCentro = centro;
                        _orbNome = Path.GetFileNameWithoutExtension(glb);
                        await T3Cmd("GMVEGORBITA ");
                        await T3Ocioso(60000);
                    }
                    // The optional FPS measurement runs after the PlantioArvore has been disposed,
                    // then restores the isometric view.
                    if (fps) { await T3Fps(); await T3Cmd("._-VIEW _SWISO "); await T3Cmd("._ZOOM _E "); }
                }
                catch (Exception ex) { T3("VEGCAD " + Path.GetFileNameWithoutExtension(glb) + " ERRO " + ex); }
            }
        }

        #endregion
    }
}
