/*
 * Inserts 3D meshes, point clouds and vegetation into the active drawing, and holds the helpers
 * those commands share. Drawing work is handed from async code into a real command: NoComando3d
 * stores a step and a TaskCompletionSource in the shared static fields _pendente3d and _lote3d,
 * then queues GM3DINSERIR. Modelo3DInserir takes and clears both fields, runs the step and
 * completes the task. A null result makes NoComando3d queue the command again. Coverage rectangles
 * are kept in a text file, and the rectangle helpers intersect and subtract them. GMPLANTA,
 * GMARVORE and GMTEXTESTE are standalone commands, each switching the view to a realistic shade
 * mode when it is done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Malha;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    /// <summary>
    /// Classifies a photo-mesh failure as worth retrying. Lost jobs, HTTP, cancellation and IO
    /// exceptions always qualify. ApiHttpException qualifies for status 5xx, 404, 408, 410 or 429,
    /// so 503 gives true and 400 gives false. Everything else gives false.
    /// </summary>
    private static bool FalhaFotoRepetivel(System.Exception ex)
    {
        if (ex is TrabalhoPerdidoException || ex is HttpRequestException || ex is TaskCanceledException || ex is IOException)
            return true;
        if (ex is ApiHttpException h)
            return h.Status >= 500 || h.Status == 404 || h.Status == 408 || h.Status == 410 || h.Status == 429;
        // The "Job falhou" prefix check is ordinal and case-sensitive, while the keyword scan that
        // follows ignores case.
        if (ex is InvalidOperationException && ex.Message.StartsWith("Job falhou", StringComparison.Ordinal))
        {
            foreach (var p in new[]
            {
                "redis", "misconf", "workerlost", "connectionerror", "no space left",
                "memoryerror", "killed", "sigkill", "signal 9", "terminated", "operationalerror",
                "brokenpipe", "timelimit"
            })
                if (ex.Message.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Detects memory-related failures by substring anywhere in the message, not by whole word and
    /// not by exception type.
    /// </summary>
    private static bool FalhaFotoMemoria(System.Exception ex)
    {
        foreach (var p in new[] { "memoryerror", "out of memory", "oom", "killed", "sigkill", "signal 9" })
            if (ex.Message.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Invariant culture with two decimals, so 0.5 becomes "foto=a0.50" on any machine. The string
    /// is passed as the cache parameter key, so it must stay stable for earlier cached areas to be
    /// found.
    /// </summary>
    internal static string ParametrosFoto(double alvoM) =>
        "foto=a" + alvoM.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Asks the cache for "meshfoto" areas of this dataset's namespace inside the AOI that were
    /// stored under the same target parameters, then hands them to PlanoBlocos.Planejar.
    /// </summary>
    internal static System.Collections.Generic.List<PlanoBlocos.Bloco> PlanoFoto(DatasetGeoNode ds, Bbox aoi, double alvoM) =>
        PlanoBlocos.Planejar(aoi, PluginApp.Cache.ListarAreas(CacheNs(ds), "meshfoto", aoi, ParametrosFoto(alvoM)));

    /// <summary>
    /// Extracts into a sibling folder named zip path plus ".d". It extracts again only when that
    /// folder is missing or older than the zip. Returns the first .obj found in any subfolder, or
    /// null when there is none.
    /// </summary>
    private static string ExtrairZipFoto(string zip)
    {
        var d = zip + ".d";
        if (!System.IO.Directory.Exists(d) ||
            System.IO.Directory.GetLastWriteTimeUtc(d) < System.IO.File.GetLastWriteTimeUtc(zip))
        {
            // A failed delete is ignored and extraction is still attempted.
            try { if (System.IO.Directory.Exists(d)) System.IO.Directory.Delete(d, true); } catch { }
            ZipFile.ExtractToDirectory(zip, d);
        }
        return System.IO.Directory.GetFiles(d, "*.obj", System.IO.SearchOption.AllDirectories).FirstOrDefault();
    }

    private static Task<string> RecortarDxfMeshFora(string origem, IReadOnlyList<Point2d> pol, string destino) =>
        Task.Run(() => RecorteLocal.RecortarDxfMesh(origem, pol, destino));

    /// <summary>
    /// Downloads, then lets NuvemLaz.ParaLas convert the file on a worker thread. The timing line
    /// is logged only when the converter reports true. The downloaded size is read before
    /// conversion, so the log compares sizes in MB (1048576 bytes) before and after.
    /// </summary>
    private static async Task BaixarNuvemAsync(Job job, string destinoLas)
    {
        await PluginApp.Api.BaixarAsync(job, destinoLas, System.Threading.CancellationToken.None);
        long baixado = new FileInfo(destinoLas).Length;
        var sw = Stopwatch.StartNew();
        if (await Task.Run(() => NuvemLaz.ParaLas(destinoLas)))
            Diag.M($"NUVEM LAZ {baixado / 1048576.0:F0} MB -> LAS {new FileInfo(destinoLas).Length / 1048576.0:F0} MB em {sw.Elapsed.TotalSeconds:F1} s");
    }

    private static Task<string> RecortarLasFora(string origem, IReadOnlyList<Point2d> pol, string destino) =>
        Task.Run(() => RecorteLocal.RecortarLas(origem, pol, destino));

    /// <summary>
    /// Accepts cached parameters shaped "det=r" + number + optional "-cor". Example:
    /// "det=r0.50-cor" has comCor true, and Substring(5, 13-5-4) gives "0.50", so with alvoM 0.5
    /// and colour expected the result is true. A colour flag that differs, or a detail coarser than
    /// alvoM (tolerance 1e-6), gives false.
    /// </summary>
    private static bool ServeQualidade3d(string parametros, double alvoM, bool comCorDoServidor)
    {
        if (parametros == null || !parametros.StartsWith("det=r")) return false;
        bool comCor = parametros.EndsWith("-cor");
        if (comCor != comCorDoServidor) return false;
        return double.TryParse(parametros.Substring(5, parametros.Length - 5 - (comCor ? 4 : 0)),
                   System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var det)
               && det <= alvoM + 1e-6;
    }

    /// <summary>
    /// Builds one Peca3d per DXF, in the same order. In per-vertex colour mode it first tries
    /// MalhaVertice.Preparar, and on success skips face colouring. Otherwise, when a grid exists,
    /// it writes a face-coloured copy to tmp. Colouring failures become warnings on the piece
    /// instead of aborting the batch. With no grid, a piece keeps its original DXF and Colorida
    /// stays false.
    /// </summary>
    private static List<Peca3d> PrepararPecas3d(List<string> dxfs, ColoracaoNuvem.Grade grade, GeorefTransform georef, string tmp, string chave)
    {
        var pecas = new List<Peca3d>();
        for (int i = 0; i < dxfs.Count; i++)
        {
            var peca = new Peca3d { Dxf = dxfs[i] };
            pecas.Add(peca);
            if (CadInfo.CorDaMalha == CadInfo.CorMalha.CorPorVertice)
            {
                try
                {
                    peca.Vertice = MalhaVertice.Preparar(dxfs[i], grade, georef);
                }
                catch (System.Exception ex)
                {
                    // The exception is only logged, and Vertice stays null, so the piece falls
                    // through to face colouring below.
                    Diag.M("MalhaVertice: preparar falhou em " + dxfs[i] + ": " + ex);
                }
                if (peca.Vertice != null)
                {
                    // Vertex data can exist without a grid, in which case the piece counts as not
                    // coloured.
                    peca.Colorida = grade != null;
                    continue;
                }
            }
            if (grade != null)
            {
                try
                {
                    // The output name carries chave and the index i, so pieces of one run never
                    // overwrite each other.
                    var colorido = ColoracaoNuvem.Colorir(dxfs[i], grade, Path.Combine(tmp, "cor3d_" + chave + "_m" + i + ".dxf"), 256);
                    if (colorido != null)
                    {
                        peca.Dxf = colorido;
                        peca.Colorida = true;
                    }
                    else
                    {
                        peca.Avisos.Add("\n  ⚠ [cor] a malha " + i + " não foi colorida (nenhuma face com cor na grade?).");
                    }
                }
                catch (System.Exception ex)
                {
                    peca.Avisos.Add("\n  ⚠ [cor] falha ao colorir a malha " + i + ": " + ex.Message);
                }
            }
        }
        return pecas;
    }

    /// <summary>
    /// Runs desenhar directly when the view is already realistic. Otherwise it queues SHADEMODE
    /// Realistic first and runs the drawing through NoComando3d without a separate undo group, so
    /// it executes after the shade change in the command queue.
    /// </summary>
    private static async Task DesenharNoRealista(Action desenhar)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (MaterialCores.NoRealista(doc))
        {
            desenhar();
            return;
        }
        doc.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
        await NoComando3d(() =>
        {
            desenhar();
            return true;
        }, false);
    }

    /// <summary>
    /// Repeats the step through GM3DINSERIR until it returns true or false. null means another
    /// batch is pending, and the next batch is queued after 40 ms. An exception thrown by the step
    /// surfaces here through the awaited task. The finally block always clears the shared fields.
    /// </summary>
    private static async Task<bool> NoComando3d(Func<bool?> passo, bool grupoProprio = true)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        // UNDO Begin here and UNDO End in finally group all batches into one undo step.
        if (grupoProprio)
            doc.SendStringToExecute("._UNDO _BE ", true, false, false);
        try
        {
            while (true)
            {
                _pendente3d = passo;
                // Continuations run asynchronously, so SetResult inside GM3DINSERIR does not
                // resume this loop inline before the command returns.
                _lote3d = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
                var lote = _lote3d.Task;
                doc.SendStringToExecute("_GM3DINSERIR ", true, false, false);
                bool? resultado = await lote;
                if (resultado.HasValue) return resultado.Value;
                await Task.Delay(40);
            }
        }
        finally
        {
            _pendente3d = null;
            _lote3d = null;
            if (grupoProprio)
                doc.SendStringToExecute("._UNDO _E ", true, false, false);
        }
    }

    /// <summary>
    /// Reads and clears the shared fields first, so a repeated or stray invocation of GM3DINSERIR
    /// finds nothing and returns. The step's outcome, or its exception, is passed back to the
    /// awaiting NoComando3d.
    /// </summary>
    [CommandMethod("GM3DINSERIR")]
    public void Modelo3DInserir()
    {
        var passo = _pendente3d;
        var lote = _lote3d;
        _pendente3d = null;
        _lote3d = null;
        if (passo == null || lote == null) return;
        var sw = Stopwatch.StartNew();
        try
        {
            bool? resultado = passo();
            Diag.M("GM3DINSERIR lote " + sw.ElapsedMilliseconds + " ms" + (!resultado.HasValue ? "" : " (último)"));
            lote.SetResult(resultado);
        }
        catch (System.Exception ex)
        {
            Diag.M("GM3DINSERIR falhou: " + ex);
            lote.SetException(ex);
        }
    }

    /// <summary>
    /// Because this is async void, every exception must be caught here and reported through Erro.
    /// It depends on _g3dnpDs and _g3dnpMunNuvem being set beforehand, and returns silently when
    /// the dataset is missing.
    /// </summary>
    [CommandMethod("GM3DNPAREA")]
    public async void Modelo3DComNuvemArea()
    {
        try
        {
            if (!LicencaGuarda.Ok()) return;
            if (!Conferir()) return;
            var ds = _g3dnpDs;
            if (ds == null) return;
            var munNuvem = _g3dnpMunNuvem;
            if (string.IsNullOrWhiteSpace(munNuvem))
            {
                Ed.WriteMessage("\n⚠ Nenhuma nuvem de pontos cobre este modelo — rode \"Modelo 3D + Nuvem\" de novo.");
                return;
            }
            CacheNs(ds);
            var georef = LerGeoref();
            Ed.WriteMessage("\nVelbeLia - Modelo 3D + nuvem densa - delimite a area.");
            var aoi = AoiHelper.Pedir(Ed, georef, true);
            if (aoi == null) return;
            // Prints area in hectares, width × height in metres, and the easting/northing ranges
            // rounded to whole metres.
            Ed.WriteMessage($"\nÁrea: {aoi.Bbox.AreaHa:F2} ha  ({aoi.Bbox.MaxX - aoi.Bbox.MinX:F0} × {aoi.Bbox.MaxY - aoi.Bbox.MinY:F0} m · E {aoi.Bbox.MinX:F0}–{aoi.Bbox.MaxX:F0}  N {aoi.Bbox.MinY:F0}–{aoi.Bbox.MaxY:F0})");
            await Modelo3DNuvemExecutar(ds, aoi, munNuvem, georef);
        }
        catch (System.Exception ex)
        {
            Erro(ex);
        }
    }

    /// <summary>
    /// Returns only the first line, trimmed and cut to 120 characters plus "…". For example, a
    /// 200-character line becomes its first 120 characters. null or empty gives "(sem detalhe)".
    /// </summary>
    private static string Resumo1(string msg)
    {
        if (string.IsNullOrEmpty(msg)) return "(sem detalhe)";
        var linha = msg.Split('\n')[0].Trim();
        if (linha.Length <= 120) return linha;
        return linha.Substring(0, 120) + "…";
    }

    /// <summary>
    /// Negative extents clamp to zero, so an inverted box has area 0.
    /// </summary>
    private static double AreaBbox(Bbox b) =>
        Math.Max(0d, b.MaxX - b.MinX) * Math.Max(0d, b.MaxY - b.MinY);

    private static double AreaSobreposta(Bbox a, Bbox b)
    {
        double dx = Math.Min(a.MaxX, b.MaxX) - Math.Max(a.MinX, b.MinX);
        double dy = Math.Min(a.MaxY, b.MaxY) - Math.Max(a.MinY, b.MinY);
        // The negated comparisons also send NaN widths to 0.
        if (!(dx > 0d) || !(dy > 0d)) return 0d;
        return dx * dy;
    }

    /// <summary>
    /// Reads one "minX;minY;maxX;maxY" box per line in invariant culture, skipping lines that don't
    /// parse. A missing file or read error yields an empty list.
    /// </summary>
    private static List<Bbox> LerCobertura(string path)
    {
        var lista = new List<Bbox>();
        try
        {
            if (!File.Exists(path)) return lista;
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var estilo = System.Globalization.NumberStyles.Float;
            foreach (var linha in File.ReadAllLines(path))
            {
                var p = linha.Split(';');
                if (p.Length >= 4
                    && double.TryParse(p[0], estilo, ci, out var minX)
                    && double.TryParse(p[1], estilo, ci, out var minY)
                    && double.TryParse(p[2], estilo, ci, out var maxX)
                    && double.TryParse(p[3], estilo, ci, out var maxY))
                {
                    lista.Add(new Bbox { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY });
                }
            }
        }
        catch { }
        return lista;
    }

    /// <summary>
    /// Writes the same format LerCobertura reads, replacing the whole file. Any error is swallowed.
    /// </summary>
    private static void GravarCobertura(string path, List<Bbox> lista)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            foreach (var b in lista)
                sb.AppendLine(string.Format(ci, "{0};{1};{2};{3}", b.MinX, b.MinY, b.MaxX, b.MaxY));
            File.WriteAllText(path, sb.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Returns null unless the overlap has positive width and height, so boxes that only touch
    /// along an edge give null.
    /// </summary>
    private static Bbox InterBbox(Bbox a, Bbox b)
    {
        double minX = Math.Max(a.MinX, b.MinX);
        double minY = Math.Max(a.MinY, b.MinY);
        double maxX = Math.Min(a.MaxX, b.MaxX);
        double maxY = Math.Min(a.MaxY, b.MaxY);
        if (minX >= maxX || minY >= maxY) return null;
        return new Bbox { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
    }

    /// <summary>
    /// Splits outer minus inner into up to four non-overlapping boxes: full-height left and right
    /// strips, then bottom and top strips limited to the overlap's X range. Example: outer 0..10²,
    /// inner 4..6² gives X0..4, X6..10, and X4..6 over Y0..4 and Y6..10. An overlap thinner than
    /// 0.5 returns outer whole. Strips of 0.5 or less are dropped, so a fully covering inner gives
    /// an empty list.
    /// </summary>
    private static List<Bbox> SubtrairRetangulo(Bbox outer, Bbox inner)
    {
        var partes = new List<Bbox>();
        double minX = Math.Max(outer.MinX, inner.MinX);
        double minY = Math.Max(outer.MinY, inner.MinY);
        double maxX = Math.Min(outer.MaxX, inner.MaxX);
        double maxY = Math.Min(outer.MaxY, inner.MaxY);
        if (maxX - minX < 0.5 || maxY - minY < 0.5)
        {
            partes.Add(outer);
            return partes;
        }
        if (minX - outer.MinX > 0.5)
            partes.Add(new Bbox { MinX = outer.MinX, MinY = outer.MinY, MaxX = minX, MaxY = outer.MaxY });
        if (outer.MaxX - maxX > 0.5)
            partes.Add(new Bbox { MinX = maxX, MinY = outer.MinY, MaxX = outer.MaxX, MaxY = outer.MaxY });
        if (minY - outer.MinY > 0.5)
            partes.Add(new Bbox { MinX = minX, MinY = outer.MinY, MaxX = maxX, MaxY = minY });
        if (outer.MaxY - maxY > 0.5)
            partes.Add(new Bbox { MinX = minX, MinY = maxY, MaxX = maxX, MaxY = outer.MaxY });
        return partes;
    }

    /// <summary>
    /// The key combines the box truncated to integers, the vertex count, and a hash of vertices
    /// rounded to centimetres (×100), printed as low 32 bits in hex. Polygons that agree to the
    /// centimetre get the same key.
    /// </summary>
    private static string ChaveAoi(AoiHelper.Aoi aoi)
    {
        var b = aoi.Bbox;
        long hash = 17L;
        foreach (Point2d p in aoi.VerticesMundo)
        {
            hash = hash * 31L + (long)Math.Round(p.X * 100d);
            hash = hash * 31L + (long)Math.Round(p.Y * 100d);
        }
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}_{1}_{2}_{3}_{4}_{5:X}",
            (long)b.MinX, (long)b.MinY, (long)b.MaxX, (long)b.MaxY, aoi.VerticesMundo.Count, hash & 0xFFFFFFFFL);
    }

    private static string PastaPlantas()
    {
        var pasta = Path.Combine(PluginApp.Cache.Raiz, "plantas");
        // A failed folder creation is ignored, and the caller's GetFiles then reports any problem.
        try { Directory.CreateDirectory(pasta); } catch { }
        return pasta;
    }

    /// <summary>
    /// Reads the height from the text after the last "__h" in the file name. Example: "ipe__h8.png"
    /// gives 8, and "ipe__h7,5" gives 7.5 because the comma is turned into a point. A missing,
    /// unparsable or non-positive value returns padrao.
    /// </summary>
    private static double AlturaDoNome(string caminho, double padrao)
    {
        var nome = Path.GetFileNameWithoutExtension(caminho);
        int i = nome.LastIndexOf("__h", StringComparison.OrdinalIgnoreCase);
        if (i >= 0
            && double.TryParse(nome.Substring(i + 3).Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var altura)
            && altura > 0d)
            return altura;
        return padrao;
    }

    [CommandMethod("GMPLANTA")]
    public void PlantarVegetacao()
    {
        if (!LicencaGuarda.Ok()) return;
        var pasta = PastaPlantas();
        var fotos = Directory.GetFiles(pasta, "*.png");
        if (fotos.Length == 0)
        {
            Ed.WriteMessage("\nGeoMunicípios · vegetação: coloque fotos de plantas (PNG com fundo transparente) em:\n  " + pasta +
                            "\n  Nome no padrão  nome__hAltura.png  (ex.: ipe__h8.png).\n");
            return;
        }
        // Only the first PNG returned by GetFiles is used, with a default height of 6 m.
        var foto = fotos[0];
        double altura = AlturaDoNome(foto, 6d);
        Ed.WriteMessage(string.Format("\nVegetação: \"{0}\" (~{1:F1} m). Clique onde plantar; Enter/Esc encerra.", Path.GetFileName(foto), altura));
        Ed.WriteMessage("\n  dica: deixe o OSNAP de nuvem de pontos ligado para a planta pousar no chão.\n");
        int inseridas = 0;
        while (true)
        {
            var ponto = Ed.GetPoint("\nPonto para plantar (Enter/Esc encerra): ");
            // Enter, Esc or any non-OK status ends the loop. An insertion error is reported and
            // the loop continues.
            if (ponto.Status != PromptStatus.OK) break;
            try
            {
                EntityFactory.InserirBillboard(foto, ponto.Value, altura, "GEOM_VEGETACAO");
                inseridas++;
            }
            catch (System.Exception ex)
            {
                Ed.WriteMessage("\n  ⚠ " + ex.Message);
            }
        }
        if (inseridas > 0)
        {
            Ed.WriteMessage(string.Format("\n✔ {0} planta(s) inserida(s) na camada GEOM_VEGETACAO.\n", inseridas));
            // Shade mode switches only when at least one plant was placed.
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
        }
    }

    [CommandMethod("GMARVORE")]
    public void ImportarArvoreObj()
    {
        if (!LicencaGuarda.Ok()) return;
        // A fixed default path is tried first; otherwise the user is asked, with surrounding
        // quotes stripped.
        var obj = "C:\\GeoPDG\\Arvore\\trees9.obj";
        if (!File.Exists(obj))
        {
            var caminho = Ed.GetString(new PromptStringOptions("\nNão achei C:\\GeoPDG\\Arvore\\trees9.obj. Caminho do .obj: ") { AllowSpaces = true });
            if (caminho.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(caminho.StringResult)) return;
            obj = caminho.StringResult.Trim().Trim('"');
            if (!File.Exists(obj))
            {
                Ed.WriteMessage("\n⚠ Arquivo não encontrado.");
                return;
            }
        }
        var ponto = Ed.GetPoint("\nPonto para inserir a árvore (base): ");
        if (ponto.Status != PromptStatus.OK) return;
        var basePt = ponto.Value;
        var escalaRes = Ed.GetDouble("\nEscala <1.0>: ");
        // Cancel, zero or a negative value all fall back to scale 1.
        double escala = escalaRes.Status == PromptStatus.OK && escalaRes.Value > 0d ? escalaRes.Value : 1d;
        var dxf = Path.Combine(Path.GetTempPath(), "geomun_arvore.dxf");
        Ed.WriteMessage("\nGerando a árvore colorida a partir do OBJ...");
        // The base point is passed into the DXF generation, which is why the insert below uses a
        // default GeorefTransform.
        if (ArvoreObj.GerarDxf(obj, dxf, escala, basePt.X, basePt.Y, basePt.Z, out string resumo) == null)
        {
            Ed.WriteMessage("\n⚠ Falha ao gerar a árvore do OBJ.");
            return;
        }
        Ed.WriteMessage("\nÁrvore: " + resumo);
        try
        {
            EntityFactory.InserirDxf(dxf, new GeorefTransform(), "GEOM_ARVORE", true);
        }
        catch (System.Exception ex)
        {
            Ed.WriteMessage("\n⚠ Falha ao inserir o DXF da árvore: " + ex.Message);
            return;
        }
        // Materials are applied to everything on the GEOM_ARVORE layer after insertion.
        var (entidades, materiais) = MaterialCores.Aplicar("GEOM_ARVORE");
        Ed.WriteMessage(string.Format("\n✔ Árvore inserida na camada GEOM_ARVORE. {0} entidades, {1} materiais.\n", entidades, materiais));
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        doc.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
    }

    /// <summary>
    /// Places four vertical 3 × 5 faces in a row, each with a material built from mapper mode 1 to
    /// 4. A texture entered by the user gets no alpha texture. All faces are committed in one
    /// transaction under a document lock.
    /// </summary>
    [CommandMethod("GMTEXTESTE")]
    public void TesteTextura()
    {
        if (!LicencaGuarda.Ok()) return;
        var difusa = "C:\\GeoPDG\\Arvore2\\tex_zwcad\\leaf_diffuse.png";
        var alfa = "C:\\GeoPDG\\Arvore2\\tex_zwcad\\leaf_alpha.png";
        if (!File.Exists(difusa))
        {
            var caminho = Ed.GetString(new PromptStringOptions("\nCaminho da textura da folha (.jpg/.png): ") { AllowSpaces = true });
            if (caminho.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(caminho.StringResult)) return;
            difusa = caminho.StringResult.Trim().Trim('"');
            if (!File.Exists(difusa))
            {
                Ed.WriteMessage("\n⚠ Textura não encontrada.");
                return;
            }
            alfa = null;
        }
        var ponto = Ed.GetPoint("\nPonto para o teste de textura (base): ");
        if (ponto.Status != PromptStatus.OK) return;
        var basePt = ponto.Value;
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        try
        {
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                for (int modo = 1; modo <= 4; modo++)
                {
                    // Faces are spaced 4 m apart: mode 1 is centred on the base X and mode 4 on
                    // base X + 12, each spanning ±1.5 m.
                    double x = basePt.X + (modo - 1) * 4d;
                    var p1 = new Point3d(x - 1.5, basePt.Y, basePt.Z);
                    var p2 = new Point3d(x + 1.5, basePt.Y, basePt.Z);
                    var p3 = new Point3d(x + 1.5, basePt.Y, basePt.Z + 5d);
                    var p4 = new Point3d(x - 1.5, basePt.Y, basePt.Z + 5d);
                    // The mapper receives the bottom-left, bottom-right and top-left corners.
                    Autodesk.AutoCAD.GraphicsInterface.Mapper mapper = TexturaTeste.MapperPorModo(p1, p2, p4, modo);
                    var material = TexturaTeste.CriarMaterialTexturado(db, tr, "GeoMun_Folha_v" + modo, difusa, alfa, mapper, out string _);
                    // When material creation returns null, that mode's face is simply not drawn.
                    if (material != null)
                    {
                        var face = new Face(p1, p2, p3, p4, true, true, true, true);
                        face.Material = material;
                        ms.AppendEntity(face);
                        tr.AddNewlyCreatedDBObject(face, true);
                    }
                }
                tr.Commit();
            }
        }
        catch (System.Exception ex)
        {
            Ed.WriteMessage("\n⚠ Falha no teste de textura: " + ex.Message);
            return;
        }
        doc.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
        Ed.WriteMessage("\n✔ 4 folhas criadas em linha (esquerda->direita = modos 1,2,3,4). Me diga qual mostra a folha INTEIRA e certa, com fundo transparente.\n");
    }
}
