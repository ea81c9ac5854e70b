/*
 * Runs two CAD workflows: exporting drawing entities to a GIS file through an external conversion
 * process, and placing a background map, either WMS/WMTS tiles or a base map, that follows the
 * zoom. Both start with a licence check and a check that the external executable is present, then
 * read the drawing's georeference, which supplies the source EPSG and the world↔drawing transform.
 * They share static state on PluginApp (Auth, Catalogo, Datasets, Capabilities) and on
 * MapaTiles/MapaFundo. The drawing is written (georef XData, INSUNITS, IMAGEFRAME) only inside a
 * document lock. After that come the zoom helpers, which take world extents and turn them into
 * drawing views.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;
using Exception = System.Exception;
using DbEntity = ZwSoft.ZwCAD.DatabaseServices.Entity;
using ZwOpenMode = ZwSoft.ZwCAD.DatabaseServices.OpenMode;
using ZwObjectId = ZwSoft.ZwCAD.DatabaseServices.ObjectId;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    // -----------------------------------------------------------------------
    // Exporta a seleção/camada/desenho para um formato GIS usando o motor
    // GDAL externo do plugin (fora do processo do CAD). Reprojeta do EPSG
    // do desenho para o CRS escolhido pelo usuário.
    // -----------------------------------------------------------------------
    private async Task Exportar()
    {
        // Both checks run before any prompt, so without a licence or the external executable the
        // command stops without asking anything.
        if (!Licenciamento.LicencaGuarda.Ok()) return;
        if (OgrExterno.CaminhoExe() == null)
        {
            Mensagem.Mostrar(null,
                "O motor de formatos (VelbeLia.GdalHost.exe) não foi encontrado na pasta do plugin. Reinstale o GeoMunicípios.",
                "Exportar dados", Mensagem.Tipo.Erro);
            return;
        }

        // Read once up front: its EPSG is the export's source system, and the transform is passed
        // to GerarGeoJson.
        var georef = LerGeoref();
        int op = Mensagem.Escolher(null,
            "O que você quer exportar?", "Exportar dados", Mensagem.Tipo.Pergunta,
            new[] { "Seleção na tela", "Uma camada", "Todo o desenho", "Cancelar" });
        List<ZwObjectId>? ids;
        // The index follows the button order: 0 is the selection, 1 a layer, 2 the whole drawing;
        // "Cancelar" (3) or any other value ends the command.
        switch (op)
        {
            case 0: ids = PedirSelecao(); break;
            case 1: ids = PedirCamada(); break;
            case 2: ids = PedirTudo(); break;
            default: return;
        }
        // A null list means a prompt was cancelled and an empty one means nothing matched; both
        // end with the same warning.
        if (ids == null || ids.Count == 0)
        {
            Mensagem.Mostrar(null, "Nada selecionado para exportar.",
                "Exportar dados", Mensagem.Tipo.Aviso);
            return;
        }

        FormatoInfo? fmt;
        using (var f = new FormatoForm(salvar: false))
        {
            // The format dialog is disposed before the save dialog opens; only the chosen format
            // is kept in fmt.
            if (Application.ShowModalDialog(f) != System.Windows.Forms.DialogResult.OK) return;
            fmt = f.Selecionado;
        }

        string? saida;
        using (var sfd = new System.Windows.Forms.SaveFileDialog
        {
            Title = "Exportar — " + fmt.Nome,
            Filter = fmt.Filtro() + "|Todos os arquivos (*.*)|*.*",
            FileName = "exportado" + fmt.ExtensaoPadrao,
            OverwritePrompt = true
        })
        {
            if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            saida = sfd.FileName;
        }

        // The destination defaults to the source, so "Manter" passes equal codes to the converter;
        // only the "Reprojetar" branch (k == 1) changes epsgDst.
        int epsgSrc = (int)georef.Epsg;
        int epsgDst = epsgSrc;
        var crsAtual = CrsCatalog.Buscar(epsgSrc);
        int k = Mensagem.Escolher(null,
            $"Coordenadas do desenho: EPSG:{epsgSrc} — {crsAtual?.Nome ?? "?"}\n\n" +
            "Exportar mantendo esse sistema, ou reprojetar para outro?",
            "Coordenadas de saída", Mensagem.Tipo.Pergunta,
            new[] { "Manter EPSG:" + epsgSrc, "Reprojetar", "Cancelar" });
        if (k == 1)
        {
            // EscolherCrsOrigem returns 0 when the CRS dialog is cancelled or nothing is selected,
            // which the <= 0 test turns into an abort.
            epsgDst = EscolherCrsOrigem(epsgSrc);
            if (epsgDst <= 0) return;
        }
        else if (k != 0) return;

        // The intermediate GeoJSON gets a GUID name in the temp folder so runs don't collide; the
        // finally block deletes it on every exit path.
        string temp = Path.Combine(Path.GetTempPath(),
            "gm_export_" + Guid.NewGuid().ToString("N") + ".geojson");
        var p = ProgressoTarefa.Iniciar(
            "Exportar dados", Path.GetFileName(saida) +
            $"  ·  {fmt.Nome}  ·  EPSG:{epsgSrc} → EPSG:{epsgDst}", m => Ed.WriteMessage(m),
            ("Lendo as entidades do desenho", 2),
            ("Convertendo com o GDAL", 8));
        // This token is checked after the read stage and handed to the external conversion, so a
        // cancel can also stop the running process.
        var ct = p.PermitirCancelar("parando o GDAL…");
        // Set to true only just before the external writer starts, so a cancel during reading
        // never deletes an output file that already existed at the chosen path.
        bool gravando = false;
        try
        {
            p.Etapa(0, $"{ids.Count} entidade(s)");
            // Returns how many features were written to the temp file; 0 means no entity had
            // exportable geometry.
            int n = GerarGeoJson(ids, georef, temp);
            if (n == 0)
            {
                p.Falhar("Nenhuma geometria exportável.");
                Mensagem.Mostrar(null, "Nenhuma geometria exportável na seleção.",
                    "Exportar dados", Mensagem.Tipo.Aviso);
                return;
            }
            // The only cancel check between the stages: a cancel pressed while entities are read
            // is noticed here, not earlier.
            ct.ThrowIfCancellationRequested();
            p.Etapa(1, $"{n} feição(ões) · processo externo (o CAD continua livre)");
            gravando = true;
            await OgrExterno.ExportarAsync(temp, fmt.Driver, saida, epsgSrc, epsgDst, ct);
            p.Concluir($"{n} feição(ões)");
            Ed.WriteMessage(
                $"\nGeoMunicípios · {n} feição(ões) exportadas para {Path.GetFileName(saida)} " +
                $"({fmt.Nome}, EPSG:{epsgSrc} → EPSG:{epsgDst}).\n");
            Mensagem.Mostrar(null, $"{n} feição(ões) exportadas para:\n{saida}",
                "Exportar dados", Mensagem.Tipo.Sucesso);
            return;
        }
        catch (OperationCanceledException)
        {
            p.Falhar("Cancelado.");
            // Partial output is removed only once writing had begun; a failed delete is ignored so
            // the cancel message still prints.
            if (gravando)
            {
                try { if (File.Exists(saida)) File.Delete(saida); }
                catch { }
            }
            Ed.WriteMessage("\nGeoMunicípios · exportação cancelada.\n");
            return;
        }
        catch (Exception ex)
        {
            // Any other failure marks the progress as failed and shows the message to the user;
            // the temp file is still removed in finally.
            p.Falhar(ex.Message);
            Mensagem.Mostrar(null, "Falha ao exportar:\n" + ex.Message,
                "Exportar dados", Mensagem.Tipo.Erro);
            return;
        }
        finally
        {
            // Progress is disposed and the temp file deleted on every path, including the early
            // return when n == 0.
            p.Dispose();
            try { File.Delete(temp); }
            catch { }
        }
    }

    /// Comando do mapa de fundo: raster on-line (WMS/tiles) ou mapa base.
    [CommandMethod("GMMAPAFUNDO")]
    public async void MapaDeFundo()
    {
        // In an async void command, exceptions cannot reach a caller, so the outer catch sends
        // them all to Erro.
        try
        {
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            if (OgrExterno.CaminhoExe() == null)
            {
                Mensagem.Mostrar(null,
                    "O motor de coordenadas (VelbeLia.GdalHost.exe) não foi encontrado na pasta do plugin. Reinstale o GeoMunicípios.",
                    "Mapa de fundo", Mensagem.Tipo.Erro);
                return;
            }

            var georef = LerGeoref();

            // Sem login, tenta conectar em silêncio para completar o catálogo.
            if (PluginApp.Auth is null) { try { AutoConexao.TentarAgora(); } catch { } }
            // When logged in but no datasets are cached yet, lists them once and stores them with
            // the catalog they came from; on failure Datasets stays null, which EnquadrarNoFuso
            // treats as empty.
            var catalogoFundo = PluginApp.Catalogo;
            if (PluginApp.Auth is not null && PluginApp.Datasets is null && catalogoFundo is not null)
            {
                try { var cat = catalogoFundo; var cs = await catalogoFundo.ListarDatasetsAsync(); PluginApp.GuardarDatasets(cat, cs); }
                catch { }
            }

            // The form is preselected with the active base map's source, or otherwise with the
            // current tile key.
            using var f = new MapaFundoForm(MapaFundo.Ativo ? MapaFundo.FonteAtual : MapaTiles.ChaveAtual);
            if (Application.ShowModalDialog(f) != System.Windows.Forms.DialogResult.OK) return;
            // Remover clears both the base map and the tile layer, whichever of them is active.
            if (f.Remover)
            {
                MapaFundo.Desativar();
                MapaTiles.Limpar();
                Ed.WriteMessage("\nGeoMunicípios · mapa de fundo removido.\n");
                return;
            }
            if (f.Selecionada is null) return;

            // The tile branch needs a WMS item that has a raster dataset; any other item goes on
            // to the base-map branch below.
            if (f.Selecionada.EhWms && f.Selecionada.Raster is { } ds)
            {
                // online decides whether capabilities are loaded and whether the zoom extent comes
                // from them; offline, tiles come from the local orthophoto.
                bool online = PluginApp.Auth != null && PluginApp.Auth.EstaConectado;
                if (online)
                {
                    try
                    {
                        // The capabilities client is created once and kept on PluginApp; a load
                        // failure only prints a warning and the layer is still added.
                        PluginApp.Capabilities ??= new WmsCapabilitiesClient(PluginApp.Auth!);
                        await PluginApp.Capabilities.CarregarAsync();
                    }
                    catch (Exception ex)
                    {
                        Ed.WriteMessage("\nAviso: não li as extensões (" + ex.Message + ").");
                    }
                }

                // Drawing writes happen inside this lock, which is released before the awaits
                // below.
                using (Application.DocumentManager.MdiActiveDocument.LockDocument())
                {
                    // Only a drawing with no stored georef adopts the raster's EPSG; a stored
                    // georef is never overwritten here.
                    if (XDataHelper.LerGeoref() is null)
                    {
                        // sem georreferenciamento: adota o EPSG que o recurso serve
                        int epsgRaster = EpsgDoRaster(ds.Alternate, georef.Epsg);
                        // The new transform has only Epsg set and replaces the one read at the
                        // start, so the tiles below use it.
                        georef = new GeorefTransform { Epsg = epsgRaster };
                        XDataHelper.GravarGeoref(georef);
                        Ed.WriteMessage($"\nGeoMunicípios · sistema de coordenadas adotado do recurso: EPSG:{epsgRaster}.");
                    }
                    GarantirMetros();
                    try
                    {
                        // IMAGEFRAME 0 hides image frames around the tiles; a failure to set it is
                        // ignored.
                        Application.SetSystemVariable("IMAGEFRAME", (short)0);
                    }
                    catch { }
                }
                Ed.WriteMessage("\nGeoMunicípios · adicionando " + f.Selecionada.Nome + " " +
                                (online ? "on-line (tiles WMTS)..." : "da ortofoto offline..."));
                await MapaTiles.AdicionarAsync(ds, georef, georef.Epsg);
                if (MapaTiles.OfflineDesatualizada)
                    Ed.WriteMessage("\nAviso: a ortofoto offline desta camada está desatualizada (a ortofoto mudou no servidor). Baixe de novo em \"Ortofoto Offline\".");
                // extensão deste recurso (capabilities); senão a dos tiles
                Bbox? ext = online ? PluginApp.Capabilities?.Extensao(ds.Alternate, georef.Epsg) : null;
                // Falls back to the tiles' own extent when offline or when capabilities have no
                // entry for this layer; with neither, the view and tiles are left alone.
                ext ??= MapaTiles.ExtensaoAtual;
                if (ext != null)
                {
                    ZoomParaExtensao(ext, georef);
                    // Refreshed after the zoom so tiles for the new view get fetched.
                    await MapaTiles.ForcarAtualizarAsync();
                }
                Ed.WriteMessage("\nGeoMunicípios · raster on-line no desenho (acompanha o zoom).\n");
                return;
            }

            // Base-map branch: stores the georef read at the start, which may be the defaults,
            // when the drawing has none.
            using (Application.DocumentManager.MdiActiveDocument.LockDocument())
            {
                if (XDataHelper.LerGeoref() is null)
                {
                    XDataHelper.GravarGeoref(georef);
                    var crs = CrsCatalog.Buscar(georef.Epsg);
                    Ed.WriteMessage($"\nGeoMunicípios · sistema de coordenadas adotado: EPSG:{georef.Epsg}" +
                                    (crs != null ? $" ({crs.Nome})" : "") + " — mude em \"Sistema de Coordenadas\" se precisar.");
                }
                GarantirUnidade(georef);
                try
                {
                    Application.SetSystemVariable("IMAGEFRAME", (short)0);
                }
                catch { }
            }
            // Runs outside the lock, after the georef is stored, so the view is inside the zone
            // before the base map starts following it.
            EnquadrarNoFuso(georef);
            MapaFundo.Ativar(f.Selecionada, georef);
            Ed.WriteMessage($"\nGeoMunicípios · mapa de fundo: {f.Selecionada.Chave} (acompanha o zoom).\n");
        }
        catch (Exception ex) { Erro(ex); }
    }

    /// <summary>
    /// Returns at once when AreaValida fails for the EPSG, otherwise only moves the view when it is
    /// outside the valid area.
    /// </summary>
    private static void EnquadrarNoFuso(GeorefTransform georef)
    {
        try
        {
            if (!ProjecaoUtm.AreaValida(georef.Epsg, out var minX, out var minY,
                                         out var maxX, out var maxY, out var zona, out var sul)) return;
            double cxW, cyW, largura;
            using (var v = Application.DocumentManager.MdiActiveDocument.Editor.GetCurrentView())
            {
                cxW = v.CenterPoint.X; cyW = v.CenterPoint.Y;
                largura = v.Width;
            }
            var (mx, my, _) = georef.DesenhoParaMundo(cxW, cyW, 0);
            // Outside means the centre is off the area or the view is at least three times the
            // area's width; for a 668000 m wide area, a view 2004000 m wide counts as outside.
            bool dentro = mx >= minX && mx <= maxX && my >= minY && my <= maxY &&
                          largura < (maxX - minX) * 3;
            if (dentro) return;
            // envelope (bbox) das camadas do catálogo, projetado para o fuso
            Bbox? alvo = null;
            // Each dataset's geographic bbox gives four corners; corners that don't project or
            // land outside the valid area are dropped, and the rest grow alvo.
            foreach (var di in PluginApp.Datasets ?? Enumerable.Empty<DatasetGeoNode>())
            {
                var b = di.BboxGeografico;
                if (b is null) continue;
                foreach (var (lon, lat) in new[] { (b.MinX, b.MinY), (b.MaxX, b.MinY),
                                                   (b.MaxX, b.MaxY), (b.MinX, b.MaxY) })
                {
                    if (!ProjecaoUtm.TentarProjetar(georef.Epsg, lon, lat, out var ux, out var uy)) continue;
                    if (ux < minX || ux > maxX || uy < minY || uy > maxY) continue;
                    if (alvo is null) alvo = new Bbox { MinX = ux, MinY = uy, MaxX = ux, MaxY = uy };
                    else
                    {
                        alvo.MinX = Math.Min(alvo.MinX, ux); alvo.MinY = Math.Min(alvo.MinY, uy);
                        alvo.MaxX = Math.Max(alvo.MaxX, ux); alvo.MaxY = Math.Max(alvo.MaxY, uy);
                    }
                }
            }
            string motivo;
            // A target with zero width or height counts as none; the fallback is a fixed envelope
            // picked by hemisphere.
            if (alvo is not null && alvo.MaxX > alvo.MinX && alvo.MaxY > alvo.MinY)
            {
                motivo = "nas camadas do município";
            }
            else
            {
                alvo = sul
                    ? new Bbox { MinX = 166000, MinY = 6100000, MaxX = 834000, MaxY = 10000000 }
                    : new Bbox { MinX = 166000, MinY = 0, MaxX = 834000, MaxY = 4000000 };
                motivo = $"no fuso {zona}{(sul ? "S" : "N")} (meridiano central {ProjecaoUtm.MeridianoCentral(georef.Epsg):0}°)";
            }
            ZoomParaExtensao(alvo, georef);
            Ed.WriteMessage($"\n  vista estava fora do fuso — enquadrada {motivo}. Aproxime o zoom para ver os detalhes.");
        }
        catch { }
    }

    /// EPSG do raster: o primeiro sistema projetado que o serviço anuncia para
    /// a camada; senão o padrão.
    private static int EpsgDoRaster(string? alternate, int padrao)
    {
        // Takes the first advertised code other than 4326, 3857 and 900913; e.g. [4326, 31982,
        // 3857] gives 31982. If only those three appear, FirstOrDefault yields 0 and padrao is
        // used, as it is with no capabilities or on an exception.
        try
        {
            var lista = PluginApp.Capabilities?.CrsDisponiveis(alternate)?.ToList();
            if (lista is { Count: > 0 })
            {
                var bom = lista.FirstOrDefault(e => e != 4326 && e != 3857 && e != 900913);
                return bom != 0 ? bom : padrao;
            }
        }
        catch { }
        return padrao;
    }

    /// Garante o desenho em metros (ou avisa se o georreferenciamento está em graus).
    private static void GarantirMetros() => GarantirUnidade(LerGeoref());

    /// <summary>
    /// A null georef falls back to 31982. The four listed codes only get a warning and leave
    /// INSUNITS alone; otherwise any unit other than 6 is forced to 6, e.g. 4 reports "milímetros →
    /// EPSG:31982".
    /// </summary>
    internal static void GarantirUnidade(GeorefTransform? georef)
    {
        try
        {
            int epsgAtual = georef?.Epsg ?? 31982;
            // CRS geográfico (graus) -> só avisa
            if (epsgAtual == 4326 || epsgAtual == 4674 || epsgAtual == 4618 || epsgAtual == 4989)
            {
                Ed.WriteMessage($"\n  ⚠ o desenho está georreferenciado em EPSG:{epsgAtual} (graus). Use um CRS projetado em metros (ex.: SIRGAS 2000 / UTM 22S = EPSG:31982) em \"Sistema de Coordenadas\".");
                return;
            }
            int u = Convert.ToInt32(Application.GetSystemVariable("INSUNITS"));
            if (u != 6) // 6 = metros
            {
                Application.SetSystemVariable("INSUNITS", (short)6);
                Ed.WriteMessage($"\n  unidade do desenho ajustada para METROS ({NomeInsUnits(u)} → EPSG:{epsgAtual}).");
            }
        }
        catch { }
    }

    /// <summary>
    /// Codes 0–7 get names; any other value prints as "unidade N".
    /// </summary>
    private static string NomeInsUnits(int u) => u switch
    {
        0 => "sem unidade", 1 => "polegadas", 2 => "pés", 3 => "milhas",
        4 => "milímetros", 5 => "centímetros", 6 => "metros", 7 => "quilômetros",
        _ => "unidade " + u
    };

    /// "Enquadrar": aproxima a vista nos limites enviados (mundo → desenho).
    private static void ZoomParaExtensao(Bbox ext, GeorefTransform georef)
    {
        // Both corners are converted world→drawing and reordered with Min/Max, so the box stays
        // valid whichever way the transform maps them; a zero width or height leaves the view
        // unchanged. Example: a 1000×500 box becomes a 1060×530 view.
        try
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var (dax, day, _) = georef.MundoParaDesenho(ext.MinX, ext.MinY, 0);
            var (dbx, dby, _) = georef.MundoParaDesenho(ext.MaxX, ext.MaxY, 0);
            double x0 = Math.Min(dax, dbx), x1 = Math.Max(dax, dbx);
            double y0 = Math.Min(day, dby), y1 = Math.Max(day, dby);
            double w = x1 - x0, h = y1 - y0;
            if (w <= 0 || h <= 0) return;

            using var v = new ViewTableRecord();
            v.CenterPoint = new Point2d((x0 + x1) / 2, (y0 + y1) / 2);
            v.Width = w * 1.06;          // margem de 3% por lado
            v.Height = h * 1.06;
            ed.SetCurrentView(v);
            // A failed regen is ignored; the view change is already set.
            try { ed.Regen(); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Prints the tile layer's counters; a missing level or last failure shows as "-".
    /// </summary>
    [CommandMethod("GMTILEDIAG")]
    public void TileDiag()
    {
        if (!Licenciamento.LicencaGuarda.Ok()) return;
        Ed.WriteMessage("\nGeoMunicípios · mapa de tiles" +
                        "\n  ativo    : " + MapaTiles.Ativo +
                        "\n  tiles    : " + MapaTiles.Quantidade +
                        "\n  colocados: " + MapaTiles.Colocados +
                        "\n  falhas   : " + MapaTiles.Falhas +
                        "\n  nivel    : " + (MapaTiles.UltimoNivel ?? "-") +
                        "\n  ult.falha: " + (MapaTiles.UltimaFalha ?? "-") + "\n");
    }

    /// <summary>
    /// Returns 0 when the dialog is cancelled or nothing is selected; callers treat &lt;= 0 as
    /// abort.
    /// </summary>
    private static int EscolherCrsOrigem(int sugestao)
    {
        using var f = new CrsForm(sugestao);
        if (Application.ShowModalDialog(f) != System.Windows.Forms.DialogResult.OK) return 0;
        return f.Selecionado?.Codigo ?? 0;
    }

    /// <summary>
    /// Parses the whole file; a root without a "features" array gives an empty list, and features
    /// with missing or null geometry are skipped.
    /// </summary>
    private static List<Feature> LerFeaturesGeoJson(string caminho, string arquivoOrigem)
    {
        var lista = new List<Feature>();
        if (JObject.Parse(File.ReadAllText(caminho))["features"] is not JArray feats) return lista;
        string camada = Path.GetFileNameWithoutExtension(arquivoOrigem);
        foreach (var t in feats)
        {
            if (t is not JObject obj) continue;
            var geom = obj["geometry"];
            if (geom == null || geom.Type == JTokenType.Null) continue;
            var feat = new Feature { Camada = camada, GeometriaGeoJson = geom.ToString(Formatting.None) };
            if (obj["properties"] is JObject props)
            {
                foreach (var prop in props.Properties())
                {
                    // "_camada" is not kept as an attribute but appended to the layer name: file
                    // "lotes.gpkg" with _camada "A" gives layer "lotes_A". Scalars keep their raw
                    // value, objects and arrays are stored as JSON text, and null stays null.
                    if (prop.Name == "_camada")
                        feat.Camada = camada + "_" + prop.Value?.ToString();
                    else
                        feat.Atributos[prop.Name] = prop.Value is JValue val
                            ? val.Value
                            : (prop.Value != null && prop.Value.Type != JTokenType.Null ? prop.Value.ToString() : null);
                }
            }
            lista.Add(feat);
        }
        return lista;
    }

    private static List<ZwObjectId>? PedirSelecao()
    {
        // A non-empty pre-selection is used as is; otherwise the user is prompted, and a cancelled
        // prompt returns null.
        var implicita = Ed.SelectImplied();
        PromptSelectionResult res;
        if (implicita.Status == PromptStatus.OK && implicita.Value != null && implicita.Value.Count > 0)
            res = implicita;
        else
        {
            Ed.WriteMessage("\nSelecione as entidades a exportar e tecle ENTER:");
            res = Ed.GetSelection();
        }
        if (res.Status != PromptStatus.OK || res.Value == null) return null;
        return new List<ZwObjectId>(res.Value.GetObjectIds());
    }

    private static List<ZwObjectId>? PedirCamada()
    {
        // Collects every model-space entity on the picked entity's layer, matching names
        // case-insensitively; entities in layouts or inside block definitions are not scanned.
        var per = Ed.GetEntity("\nClique numa entidade da camada a exportar:");
        if (per.Status != PromptStatus.OK) return null;
        var db = Application.DocumentManager.MdiActiveDocument.Database;
        var ids = new List<ZwObjectId>();
        string camada;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // A picked object that is not an entity returns null.
            if (tr.GetObject(per.ObjectId, ZwOpenMode.ForRead) is not DbEntity ent)
            {
                tr.Commit();
                return null;
            }
            camada = ent.Layer;
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), ZwOpenMode.ForRead);
            foreach (ZwObjectId id in ms)
            {
                if (tr.GetObject(id, ZwOpenMode.ForRead) is DbEntity e &&
                    string.Equals(e.Layer, camada, StringComparison.OrdinalIgnoreCase))
                    ids.Add(id);
            }
            tr.Commit();
        }
        Ed.WriteMessage($"\n  camada '{camada}': {ids.Count} entidade(s).");
        return ids;
    }
}
