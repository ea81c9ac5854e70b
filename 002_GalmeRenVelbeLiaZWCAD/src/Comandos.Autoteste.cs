/*
 * Runs a test script read from autoteste.txt in AtPasta, treating each non-blank line that does
 * not start with # as one step. Each step is split at its first space into a lowercased command
 * word and an argument, then dispatched through a switch to an At* helper or to an inline handler.
 * Before the loop, the shared counters _atBloqueios and _atMaiorMs are zeroed, a login is
 * attempted when background-map steps are present, and the watcher is started if it is not
 * running. _atPasso holds the current step, and start, end and elapsed milliseconds are logged
 * through Diag.M. A failing step is logged and the script carries on; a fim step ends the run
 * through AtFim.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalmeRen.VelbeLia;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>Comandos do BricsCAD expostos pelo plugin GeoMunicípios.</summary>
    public partial class Comandos
    {
        [Autodesk.AutoCAD.Runtime.CommandMethod("GMAUTOTESTE", Autodesk.AutoCAD.Runtime.CommandFlags.Session)]
        public async void CmdAutoteste()
        {
            string arq = Path.Combine(AtPasta, "autoteste.txt");
            Diag.M("AUTOTESTE inicio roteiro=" + arq);
            if (!File.Exists(arq)) { Diag.M("AUTOTESTE ERRO roteiro nao encontrado"); return; }
            // Lines are trimmed before filtering, so an indented line such as "  # note" is still
            // skipped as a comment.
            var passos = File.ReadAllLines(arq).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
            Diag.M("AUTOTESTE " + passos.Count + " passos");
            // These counters belong to the class, not to this run, so they are zeroed here to keep
            // figures from an earlier run out of this one.
            _atBloqueios = 0;
            _atMaiorMs = 0;
            // roteiros de mapas de base precisam de login logo de partida
            if (passos.Any(p => p.StartsWith("mapafundo", StringComparison.OrdinalIgnoreCase) || p.StartsWith("gmmapafundo", StringComparison.OrdinalIgnoreCase) || p.StartsWith("ortofoto", StringComparison.OrdinalIgnoreCase) || p.StartsWith("rasters", StringComparison.OrdinalIgnoreCase)) && PluginApp.Auth == null)
            {
                // The login runs synchronously, before the watcher and before any step, and its
                // exceptions are swallowed. The match on step names ignores case, so "MapaFundo
                // ..." also triggers it. The elapsed time and the final connection state are
                // logged.
                var swAuth = Stopwatch.StartNew();
                try { AutoConexao.TentarAgora(); } catch { }
                Diag.M("AUTOTESTE login sincrono (fora da vigia) " + swAuth.ElapsedMilliseconds + " ms conectado=" + (PluginApp.Auth != null && PluginApp.Auth.EstaConectado));
            }
            Diag.M("AUTOTESTE GPU (modulos carregados): " + Gravador.Gpu());
            // The watcher is only started when the field is null, so a second run reuses the one
            // already running.
            if (_atVigia == null) VigiaIniciar();
            var swT = Stopwatch.StartNew();
            foreach (var raw in passos)
            {
                // The current step is stored in a field so code outside this loop can see it while
                // the step runs.
                _atPasso = raw;
                var swP = Stopwatch.StartNew();
                Diag.M("AUTOTESTE passo '" + raw + "' inicio");
                // The split keeps at most two parts, so "sysvar OSMODE 0" gives cmd "sysvar" and
                // arg "OSMODE 0". Only the command is lowercased; the argument keeps its case.
                var partes = raw.Split(new[] { ' ' }, 2);
                string cmd = partes[0].ToLowerInvariant();
                string arg = partes.Length > 1 ? partes[1].Trim() : "";
                try
                {
                    switch (cmd)
                    {
                        case "mapafundo": await AtMapaFundo(arg); break;
                        case "zoom": await AtZoom(Num(arg)); break;
                        case "anexar": AtAnexar(arg); break;
                        case "ortofoto": await AtOrtofoto(arg); break;
                        case "ortofotocmd": await AtOrtofotoCmd(arg); break;
                        case "rasters": await AtRasters(); break;
                        case "pixel": await AtPixel(); break;
                        case "geral": await AtGeral(); break;
                        case "imagens": AtImagens(); break;
                        case "cache": AtCache(); break;
                        case "salvar": await AtSalvar(arg); break;
                        // This case logs its own end line because the return skips the shared end
                        // log after the catch. It passes the total elapsed time to AtFim.
                        case "fim": GalmeRen.VelbeLia.ZWCAD.Entidades.Diag.M($"AUTOTESTE passo '{raw}' fim {swP.ElapsedMilliseconds} ms"); AtFim(swT.ElapsedMilliseconds); return;
                        case "abrir": await AtAbrir(arg); break;
                        case "anexarmundo": AtAnexarMundo(arg); break;
                        case "vista": await AtVista(arg, false); break;
                        case "vistacru": await AtVista(arg, true); break;
                        case "comando": await AtComando(arg); break;
                        case "zoomcmd":
                        {
                            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                            // With arg "2" this sends "_.ZOOM _S 2X ". The invariant culture keeps
                            // a decimal point in values such as "1.5X". The command is queued, and
                            // the loop only waits 50 ms before the next step.
                            doc.SendStringToExecute("_.ZOOM _S " + Num(arg).ToString(System.Globalization.CultureInfo.InvariantCulture) + "X ", true, false, false);
                            await Task.Delay(50);
                            break;
                        }
                        case "origem": await AtOrigem(); break;
                        // If the variable can't be read, v stays null, and Convert.ToString logs
                        // it as an empty value.
                        case "lervar": { object v = null; try { v = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable(arg); } catch { } GalmeRen.VelbeLia.ZWCAD.Entidades.Diag.M("AUTOTESTE " + arg + "=" + Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)); break; }
                        case "entidades":
                        {
                            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                            var cont = new Dictionary<string, int>();
                            // Model space is only read, tallying entities by DXF class name, so
                            // the transaction is aborted rather than committed.
                            using (var tr = doc.Database.TransactionManager.StartTransaction())
                            {
                                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                                foreach (ObjectId id in ms)
                                {
                                    string k = id.ObjectClass.DxfName;
                                    // The first entity of a class stores 1 and later ones add 1,
                                    // so three lines log "LINE=3".
                                    cont[k] = cont.TryGetValue(k, out var n) ? n + 1 : 1;
                                }
                                tr.Abort();
                            }
                            GalmeRen.VelbeLia.ZWCAD.Entidades.Diag.M("AUTOTESTE ENTIDADES " + string.Join(" ", cont.Select(kv => kv.Key + "=" + kv.Value)));
                            break;
                        }
                        case "sysvar":
                        {
                            var p = arg.Split(new[] { ' ' }, 2);
                            // With arg "OSMODE 0", p[0] is "OSMODE" and p[1] is "0". The value is
                            // parsed as int and narrowed to short. A missing value makes p[1]
                            // throw, and the catch below logs that.
                            Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable(p[0], (short)int.Parse(p[1]));
                            GalmeRen.VelbeLia.ZWCAD.Entidades.Diag.M("AUTOTESTE " + p[0] + "=" + p[1]);
                            break;
                        }
                        case "gmmapafundo": await AtGmMapaFundo(arg); break;
                        // This uses the same helper as gmmapafundo, with the extra flag set to
                        // true.
                        case "formulario": await AtGmMapaFundo(arg, true); break;
                        case "rodinha": await AtRodinha(arg); break;
                        case "pan": await AtPan(arg); break;
                        case "janela": await AtJanela((int)Num(arg)); break;
                        case "cursor": await AtCursor(); break;
                        case "teclar": await AtTeclar(arg); break;
                        // The argument is a number of milliseconds, truncated to an int, so
                        // "espera 1500.7" waits 1500 ms.
                        case "espera": await Task.Delay((int)Num(arg)); break;
                        case "tela": AtTela(arg); break;
                        default: GalmeRen.VelbeLia.ZWCAD.Entidades.Diag.M("AUTOTESTE ERRO passo desconhecido: " + cmd); break;
                    }
                }
                catch (Exception exP)
                {
                    // um passo que falha NÃO derruba o resto do roteiro
                    GalmeRen.VelbeLia.ZWCAD.Entidades.Diag.M("AUTOTESTE ERRO no passo '" + raw + "': " + exP.GetType().Name + ": " + exP.Message);
                }
                // This sits after the catch so failed steps also get an end line with their
                // duration.
                GalmeRen.VelbeLia.ZWCAD.Entidades.Diag.M("AUTOTESTE passo '" + raw + "' fim " + swP.ElapsedMilliseconds + " ms");
            }
            // This is reached only when the script has no fim step, so AtFim is not called.
            GalmeRen.VelbeLia.ZWCAD.Entidades.Diag.M("AUTOTESTE roteiro terminou sem 'fim' (" + swT.ElapsedMilliseconds + " ms); BricsCAD continua aberto");
        }
    }
}
