/*
 * Sends drawing content and files to a web portal: selected entities as a GeoPackage layer, an
 * image as GeoTIFF, a 3D Tiled Model .zip, or a point cloud with an optional .rcs companion. Each
 * CAD command is an async void wrapper that awaits a worker and routes any exception to Erro. Each
 * worker checks the license, asks the user for the source, checks the input locally and reports
 * problems in a dialog. It then hands EnviarAoPortalAsync a title, a summary, an optional warning
 * and a preparation step. That step is a label plus a delegate returning the ArquivoEnvio list,
 * and files built in a temporary folder go along with that folder. Helpers at the end format
 * sizes, times and upload progress text.
 */
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using Application = Bricscad.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    #region Auxiliares

    /// <summary>
    /// Adds a DBPoint on a fixed layer in model space, creating that layer in ACI colour 8 if
    /// absent. ficha.Gravar runs inside the same transaction before Commit, so the point and
    /// whatever Gravar writes for it are committed together or not at all.
    /// </summary>
    private static void PontoCadastro(Document doc, Point3d p, FichaPlanta ficha)
    {
        const string camada = "GEOM_CADASTRO_ARVORES_SEM_MODELO";
        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(camada))
            {
                // The layer table was opened for read; it must be upgraded to write before Add can
                // insert the new record.
                lt.UpgradeOpen();
                var novaCamada = new LayerTableRecord
                {
                    Name = camada,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, 8),
                };
                lt.Add(novaCamada);
                tr.AddNewlyCreatedDBObject(novaCamada, true);
            }

            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
            var ponto = new DBPoint(p) { Layer = camada };
            ms.AppendEntity(ponto);
            tr.AddNewlyCreatedDBObject(ponto, true);

            ficha.Gravar(ponto, tr);
            tr.Commit();
        }
    }

    #endregion

    /// <summary>
    /// True only when the variable is exactly "1"; any other value or an unset variable gives
    /// false.
    /// </summary>
    private static bool TesteSemPermissao =>
        Environment.GetEnvironmentVariable("GM_TESTE_ENVIO_SEMPERMISSAO") == "1";

    /// <summary>
    /// Yields a loopback address on port 9 only when the variable is exactly "1", otherwise null.
    /// </summary>
    private static string TesteEnderecoSemRede =>
        Environment.GetEnvironmentVariable("GM_TESTE_ENVIO_SEMREDE") == "1" ? "https://127.0.0.1:9" : null;

    #region Enviar para o Portal

    [CommandMethod("GMENVIARCAMADA")]
    public async void EnviarCamada()
    {
        // An exception escaping an async void method has no caller to catch it, so each command
        // catches everything here and reports it through Erro.
        try { await EnviarCamadaAsync(); }
        catch (System.Exception ex) { Erro(ex); }
    }

    [CommandMethod("GMENVIARORTO")]
    public async void EnviarOrtofoto()
    {
        try { await EnviarOrtofotoAsync(); }
        catch (System.Exception ex) { Erro(ex); }
    }

    [CommandMethod("GMENVIAR3D")]
    public async void EnviarModelo3D()
    {
        try { await EnviarModelo3DAsync(); }
        catch (System.Exception ex) { Erro(ex); }
    }

    [CommandMethod("GMENVIARNUVEM")]
    public async void EnviarNuvem()
    {
        try { await EnviarNuvemAsync(); }
        catch (System.Exception ex) { Erro(ex); }
    }

    /// <summary>
    /// Order matters: license, format engine, then the target EPSG, and only then the user's choice
    /// of scope, so nothing is gathered if an earlier step fails.
    /// </summary>
    private async Task EnviarCamadaAsync()
    {
        if (!Licenciamento.LicencaGuarda.Ok()) return;
        if (!MotorFormatosOk("Enviar Camada")) return;

        // Sistema antes do escopo: com o sistema errado não há o que enviar.
        var epsgEnvio = SistemaParaEnviar("Enviar Camada");
        // A non-positive EPSG means no system was chosen; the command stops without asking
        // anything else.
        if (epsgEnvio <= 0) return;

        // Escolher returns the index of the pressed button: 0 selection, 1 layer, 2 whole drawing;
        // Cancelar or closing the dialog falls to default and returns.
        var origem = Mensagem.Escolher(null,
            "O que você quer enviar ao portal?",
            "Enviar Camada", Mensagem.Tipo.Pergunta,
            "Seleção na tela", "Uma camada", "Todo o desenho", "Cancelar");
        List<ObjectId> ids;
        string nomeParaTitulo;
        switch (origem)
        {
            case 0: ids = PedirSelecao(); nomeParaTitulo = NomeDesenho(); break;
            case 1:
                ids = PedirCamada();
                // For the layer option the title is the layer of the first id; with an empty list
                // it is null and the emptiness check below ends the command.
                nomeParaTitulo = ids is { Count: > 0 } ? CamadaDe(ids[0]) : null; break;
            case 2: ids = PedirTudo(); nomeParaTitulo = NomeDesenho(); break;
            default: return;
        }
        if (ids is null || ids.Count == 0)
        {
            Mensagem.Mostrar(null, "Nada selecionado para enviar.", "Enviar Camada",
                Mensagem.Tipo.Aviso);
            return;
        }

        var georef = LerGeoref();

        var pasta = PastaTemporariaEnvio();
        // Both files live in the same temporary folder; the GeoPackage is named after the
        // sanitised title, while the intermediate GeoJSON has a fixed name.
        var gpkg = Path.Combine(pasta, ArquivoSeguro(nomeParaTitulo) + ".gpkg");
        var geojson = Path.Combine(pasta, "entidades.geojson");

        // GerarGeoJson returns how many entities it could turn into features; zero means nothing
        // convertible, and the folder is removed here because no upload will run to clean it.
        var interpretadas = GerarGeoJson(ids, georef, geojson);
        if (interpretadas == 0)
        {
            Mensagem.Mostrar(null, "Nenhuma geometria que o portal aceite na seleção "
                     + "(pontos, linhas, polilinhas, círculos, textos).", "Enviar Camada",
                Mensagem.Tipo.Aviso);
            LimparPasta(pasta);
            return;
        }

        // O SRID vai explícito na conversão OGR: o CRS escolhido pelo usuário.
        var crs = CrsCatalog.Buscar(epsgEnvio);
        await EnviarAoPortalAsync("Enviar Camada", "camada",
            $"{interpretadas} feição(ões) · GeoPackage · EPSG:{epsgEnvio} {crs?.Nome}", nomeParaTitulo, null,
            ("Gerando o GeoPackage", async (pt, ct) =>
            {
                // Runs only when the upload flow executes the step, with its cancellation token;
                // epsgEnvio is passed in both CRS positions, and the single result goes under the
                // key base_file.
                await OgrExterno.ExportarAsync(geojson, "GPKG", gpkg,
                    epsgEnvio, epsgEnvio, ct);
                return new List<ArquivoEnvio> { new("base_file", gpkg) };
            }),
            pasta);
    }

    /// <summary>
    /// Reads the entity's layer in a short transaction of its own; any failure, including a
    /// non-entity id, yields null.
    /// </summary>
    private static string CamadaDe(ObjectId id)
    {
        try
        {
            using var tr = id.Database.TransactionManager.StartTransaction();
            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
            tr.Commit();
            return ent?.Layer;
        }
        catch { return null; }
    }

    /// <summary>
    /// Uma imagem georreferenciada vai para o portal como GeoTIFF. Imagem sem
    /// georreferência só é aceita quando vem inserida e posicionada no desenho.
    /// </summary>
    private async Task EnviarOrtofotoAsync()
    {
        // The CRS is chosen after the image is read, because the file's own EPSG takes precedence
        // and the user is asked only when it is lacking or the drawing position is used.
        if (!Licenciamento.LicencaGuarda.Ok()) return;
        if (!MotorFormatosOk("Enviar Ortofoto")) return;

        var origem = Mensagem.Escolher(null,
            "De onde vem a imagem?\n\nAceita GeoTIFF/TIF, JP2 e outras imagens georreferenciadas.",
            "Enviar Ortofoto", Mensagem.Tipo.Pergunta,
            "Arquivo do disco", "Imagem inserida no desenho", "Cancelar");
        string arquivo;
        double[] limites = null; // mínimos e máximos (mundo), quando vem do desenho
        switch (origem)
        {
            case 0:
                arquivo = EscolherArquivo("Enviar Ortofoto",
                    "Imagens georreferenciadas (*.tif;*.tiff;*.jp2;*.j2k;*.png;*.jpg;*.jpeg;*.ecw;*.img)|*.tif;*.tiff;*.jp2;*.j2k;*.png;*.jpg;*.jpeg;*.ecw;*.img|Todos os arquivos (*.*)|*.*");
                if (arquivo is null) return;
                break;
            case 1:
                (arquivo, limites) = PedirImagemDoDesenho();
                if (arquivo is null) return;
                break;
            default:
                return;
        }

        InfoRaster info;
        try
        {
            // Reading runs under a progress dialog; a user cancel ends silently, any other error
            // is shown with its message.
            info = await ComProgressoGdal("Enviar Ortofoto", $"lendo {Path.GetFileName(arquivo)}",
                "Lendo a imagem (GDAL)", c => OgrExterno.InfoRasterAsync(arquivo, c));
        }
        catch (OperationCanceledException) { return; }
        catch (System.Exception ex)
        {
            Mensagem.Mostrar(null, "Não consegui ler a imagem:\n" + ex.Message,
                "Enviar Ortofoto", Mensagem.Tipo.Erro);
            return;
        }

        // CRS do arquivo prevalece; o escolhido pelo usuário serve quando o arquivo não traz o EPSG.
        var epsg = info.Epsg;
        // True only for an image picked in the drawing whose file lacks georeferencing or an EPSG.
        // For example a plain PNG inserted in the drawing gives true and is cut to the drawing
        // bounds, while a GeoTIFF with its own EPSG gives false and keeps its own CRS.
        var reprojetarDoDesenho = limites is not null && (!info.Georreferenciado || info.Epsg <= 0);
        // The user is also asked when the file is georeferenced but reports no EPSG.
        if (reprojetarDoDesenho || epsg <= 0)
        {
            epsg = SistemaParaEnviar("Enviar Ortofoto");
            if (epsg <= 0) return;
        }
        // A file from disk with no georeferencing has no position to send, so it is refused.
        if (!info.Georreferenciado && !reprojetarDoDesenho)
        {
            Mensagem.Mostrar(null, "Esta imagem não tem posição no mapa (não é georreferenciada).\n\nInsira a imagem no desenho, posicione-a no lugar certo e escolha \"Imagem inserida no desenho\".",
                "Enviar Ortofoto", Mensagem.Tipo.Aviso);
            return;
        }
        if (!reprojetarDoDesenho) limites = null; // CRS do arquivo prevalece sobre os limites do desenho

        // GeoTIFF já com o EPSG certo e sem recorte: o arquivo vai do disco
        // sem passar pelo GDAL.
        var jaPronto = info.Driver == "GTiff" && info.Epsg > 0 && limites is null
            && (Path.GetExtension(arquivo).Equals(".tif", StringComparison.OrdinalIgnoreCase)
                || Path.GetExtension(arquivo).Equals(".tiff", StringComparison.OrdinalIgnoreCase));

        // Earlier, jaPronto is set only for a GTiff-driver file with an EPSG, no bounds and a .tif
        // or .tiff extension; only then is the original file sent untouched.
        var pasta = PastaTemporariaEnvio();
        var nome = Path.GetFileNameWithoutExtension(arquivo);
        var crs = CrsCatalog.Buscar(epsg);
        // Size comes from the source file on disk, not from the GeoTIFF produced later.
        var resumo = $"{Path.GetFileName(arquivo)} · {info.Largura} x {info.Altura} px · "
                   + $"{Tamanho(new FileInfo(arquivo).Length)} · EPSG:{epsg} {crs?.Nome}";
        var aviso = jaPronto
            ? null
            : "A imagem será convertida para GeoTIFF (formato que o portal publica) antes do envio.";
        await EnviarAoPortalAsync("Enviar Ortofoto", "ortofoto", resumo, nome, aviso,
            ("Convertendo para GeoTIFF", async (pt, ct) =>
            {
                // Otherwise the image is converted into the temporary folder with the chosen EPSG
                // and bounds, reporting percent progress through pt.
                if (jaPronto) return new List<ArquivoEnvio> { new("base_file", arquivo) };
                var tif = Path.Combine(pasta, ArquivoSeguro(nome) + ".tif");
                await OgrExterno.GeoTiffAsync(arquivo, tif, epsg, limites,
                    new Progress<int>(p => pt.Pct(p)), ct);
                return new List<ArquivoEnvio> { new("base_file", tif) };
            }),
            pasta);
    }

    /// <summary>
    /// Lets the user pick an inserted raster and returns its file path and world bounds [minX,
    /// minY, maxX, maxY], or (null, null) on cancel, a missing file or a rotated image.
    /// </summary>
    private (string arquivo, double[] limites) PedirImagemDoDesenho()
    {
        var peo = new PromptEntityOptions("\nClique na imagem (raster) a enviar:");
        peo.SetRejectMessage("\nIsso não é uma imagem raster.");
        // The true argument accepts only RasterImage itself, not derived classes.
        peo.AddAllowedClass(typeof(RasterImage), true);
        var res = Ed.GetEntity(peo);
        if (res.Status != PromptStatus.OK) return (null, null);

        var georef = LerGeoref();
        var doc = Application.DocumentManager.MdiActiveDocument;
        using var _ = doc.LockDocument();
        using var tr = doc.Database.TransactionManager.StartTransaction();

        var raster = (RasterImage)tr.GetObject(res.ObjectId, OpenMode.ForRead);
        var def = tr.GetObject(raster.ImageDefId, OpenMode.ForRead) as RasterImageDef;
        // caminho registrado no desenho (às vezes relativo à pasta do desenho)
        var arquivo = def?.ActiveFileName;
        // ActiveFileName is preferred; SourceFileName is the fallback when the active one is empty
        // or not on disk.
        if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo))
            arquivo = def?.SourceFileName;
        // A relative path is resolved against the drawing's folder, which is only possible once
        // the drawing has a file name.
        if (!string.IsNullOrEmpty(arquivo) && !Path.IsPathRooted(arquivo)
            && !string.IsNullOrEmpty(doc.Database.Filename))
            arquivo = Path.Combine(Path.GetDirectoryName(doc.Database.Filename) ?? "", arquivo);
        var orientacao = raster.Orientation; // origem + vetor X + vetor Y, em coordenadas do desenho
        tr.Commit();

        if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo))
        {
            Mensagem.Mostrar(null, "Não encontrei o arquivo desta imagem no disco:\n"
                     + (arquivo ?? "(sem caminho)"), "Enviar Ortofoto", Mensagem.Tipo.Aviso);
            return (null, null);
        }

        var pegarX = orientacao.Xaxis;
        var pegarY = orientacao.Yaxis;
        // North-aligned means the X axis has no Y component and the Y axis no X component, within
        // 1e-6 of each axis length. An X axis of (500, 0.001) has a tolerance of about 0.0005, so
        // it counts as rotated and is refused.
        if (Math.Abs(pegarX.Y) > 1e-6 * pegarX.Length || Math.Abs(pegarY.X) > 1e-6 * pegarY.Length)
        {
            Mensagem.Mostrar(null, "Esta imagem está girada no desenho. O portal só publica imagem alinhada ao norte.\n\nEnvie o arquivo original georreferenciado (\"Arquivo do disco\").",
                "Enviar Ortofoto", Mensagem.Tipo.Aviso);
            return (null, null);
        }

        // The far corner is the origin plus each axis length; Min/Max cover mirrored axes. Origin
        // (100,200) with X axis (50,0) and Y axis (0,-30) gives corners (100,170) and (150,200).
        var ox = orientacao.Origin.X; var oy = orientacao.Origin.Y;
        var fx = ox + pegarX.X; var fy = oy + pegarY.Y;
        // After conversion to world coordinates Min/Max is taken again, so the bounds stay ordered
        // even if the transform flips an axis.
        var minimo = georef.DesenhoParaMundo(Math.Min(ox, fx), Math.Min(oy, fy), 0);
        var maximo = georef.DesenhoParaMundo(Math.Max(ox, fx), Math.Max(oy, fy), 0);
        return (arquivo, new[]
        {
            Math.Min(minimo.Item1, maximo.Item1), Math.Min(minimo.Item2, maximo.Item2),
            Math.Max(minimo.Item1, maximo.Item1), Math.Max(minimo.Item2, maximo.Item2),
        });
    }

    /// <summary>
    /// Option 1 goes to the drawing-mesh flow and returns; any other choice besides 0 cancels.
    /// </summary>
    private async Task EnviarModelo3DAsync()
    {
        if (!Licenciamento.LicencaGuarda.Ok()) return;

        var origem = Mensagem.Escolher(null,
            "De onde vem o modelo 3D?\n\n"
            + "Arquivo: um Tiled Model (.zip) pronto.\n"
            + "Malha do desenho: o Modelo 3D (cor ou foto) que está no desenho, inteiro ou recortado; o GeoMunicípios monta o Tiled Model.",
            "Enviar Modelo 3D", Mensagem.Tipo.Pergunta,
            "Arquivo Tiled Model (.zip)", "Malha do desenho", "Cancelar");
        if (origem == 1) { await EnviarMalhaDoDesenhoAsync(); return; }
        if (origem != 0) return;

        var arquivo = EscolherArquivo("Enviar Modelo 3D", "Tiled Model (*.zip)|*.zip|Todos os arquivos (*.*)|*.*");
        if (arquivo is null) return;

        // Antes de gastar o upload, confere o que o portal vai exigir:
        // .zip de Tiled Model com tileset.json na raiz.
        var aviso = ConferirTiledModel(arquivo);
        if (aviso is not null)
        {
            Mensagem.Mostrar(null, aviso, "Enviar Modelo 3D", Mensagem.Tipo.Aviso);
            return;
        }

        var pasta = PastaTemporariaEnvio();
        var nome = Path.GetFileNameWithoutExtension(arquivo);
        // The size drives both the summary and the warning. Over 100 MiB the warning shows twice
        // the size because the same file is sent twice: a 150 MiB file reports 300.0 MB.
        var tam = new FileInfo(arquivo).Length;
        // O mesmo arquivo vai duas vezes no envio (base_file e zip_file).
        var avisoDobrado = tam > 100L * 1024 * 1024
            ? $"O portal recebe o Tiled Model (.zip) duas vezes no mesmo envio (é como ele abre o .zip): vão {Tamanho(2L * tam)}."
            : null;
        await EnviarAoPortalAsync("Enviar Modelo 3D", "modelo 3D",
            $"{Path.GetFileName(arquivo)} · Tiled Model (.zip) · {Tamanho(tam)}",
            nome, avisoDobrado,
            ("Preparando o pacote", (pt, ct) =>
                Task.FromResult(new List<ArquivoEnvio> { new("base_file", arquivo), new("zip_file", arquivo) })),
            pasta);
    }

    /// <summary>
    /// Returns null when the file looks acceptable, otherwise the message to show. It checks the
    /// .zip extension and a root-level tileset.json, and names the folder when the file sits
    /// deeper.
    /// </summary>
    private static string ConferirTiledModel(string arquivo)
    {
        if (!Path.GetExtension(arquivo).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            return "O portal aceita o modelo 3D só como Tiled Model (.zip).\n\nEscolha o arquivo .zip do Tiled Model.";
        try
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(arquivo);
            // FullName includes the folder path, so a match here means tileset.json is at the root
            // of the archive.
            if (zip.Entries.Any(e => e.FullName.Equals("tileset.json", StringComparison.OrdinalIgnoreCase)))
                return null; // na raiz, do jeito que o portal lê
            var aninhado = zip.Entries.FirstOrDefault(e => e.Name.Equals("tileset.json", StringComparison.OrdinalIgnoreCase));
            return aninhado is not null
                ? $"O tileset.json está dentro da pasta \"{Path.GetDirectoryName(aninhado.FullName)}\" do .zip, e o portal procura na raiz.\n\nCompacte o CONTEÚDO da pasta (não a pasta) num Tiled Model (.zip)."
                : "Este .zip não é um Tiled Model (falta o tileset.json).\n\nEscolha o Tiled Model (.zip) do modelo 3D.";
        }
        catch (System.Exception ex)
        {
            // Any failure to open, such as a damaged archive, becomes a message instead of an
            // exception.
            return "Não consegui abrir o arquivo (" + ex.Message + "). Ele precisa ser um Tiled Model (.zip).";
        }
    }

    /// <summary>
    /// Multiple selection is allowed so the cloud and its .rcs can be picked together. Only the
    /// first .laz/.las and first .rcs are used.
    /// </summary>
    private async Task EnviarNuvemAsync()
    {
        if (!Licenciamento.LicencaGuarda.Ok()) return;

        var escolhidos = EscolherArquivos("Enviar Nuvem",
            "Nuvem de pontos (*.laz;*.las;*.rcs)|*.laz;*.las;*.rcs|Todos os arquivos (*.*)|*.*", true);
        if (escolhidos is null) return;
        var laz = escolhidos.FirstOrDefault(a => EhNuvemLaz(a));
        var rcs = escolhidos.FirstOrDefault(a => a.EndsWith(".rcs", StringComparison.OrdinalIgnoreCase));
        // When only an .rcs was picked, the cloud is looked for beside it under the same name, in
        // the order .laz, .las, .copc.laz.
        if (laz is null && rcs is not null) // a nuvem é a que vem junto do .rcs
            laz = IrmaoComExtensao(rcs, ".laz", ".las", ".copc.laz");
        if (laz is null)
        {
            Mensagem.Mostrar(null, "Envie o .rcs junto com o .laz ou .las da mesma nuvem (mesmo nome).\n\n"
                     + "Para acrescentar o .rcs a uma nuvem que já está no portal, use "
                     + "\"Anexar versão para AutoCAD\" na página dela.", "Enviar Nuvem", Mensagem.Tipo.Aviso);
            return;
        }
        // When only the cloud was picked, a same-named .rcs beside it is added if one exists.
        rcs ??= IrmaoComExtensao(laz, ".rcs");

        // base_file é a nuvem; rcs_file vai junto quando existe.
        var arquivos = new List<ArquivoEnvio> { new("base_file", laz) };
        if (rcs is not null) arquivos.Add(new("rcs_file", rcs));

        var tam = arquivos.Sum(a => new FileInfo(a.Caminho).Length);
        var nome = Path.GetFileNameWithoutExtension(laz);
        // Strips the COPC suffix from the title: area.copc.laz becomes area.
        if (nome.EndsWith(".copc", StringComparison.OrdinalIgnoreCase))
            nome = nome[..^".copc".Length];
        var resumoArq = Path.GetFileName(laz) + (rcs is null ? "" : " + " + Path.GetFileName(rcs) + " (para AutoCAD)")
                      + " · " + Tamanho(tam);
        var aviso = rcs is null
            ? "Sem .rcs com o mesmo nome na pasta: a nuvem vai sem a versão para AutoCAD (o AutoCAD sem ReCap não abre a nuvem)."
            : null;
        // No label and no temporary folder are passed, since the files are sent from where they
        // are. The extra delegate passes the cloud path to ConferirNuvemNoPortalAsync.
        await EnviarAoPortalAsync("Enviar Nuvem", "nuvem", resumoArq, nome, aviso,
            (null, (pt, ct) => Task.FromResult(arquivos)),
            null,
            (nav, ct) => ConferirNuvemNoPortalAsync(nav, laz, ct));
    }

    /// <summary>LAZ (inclusive COPC.LAZ) e LAS são nuvens aceitas.</summary>
    private static bool EhNuvemLaz(string caminho)
    {
        // Path.GetExtension keeps only the last suffix, so x.copc.laz yields .laz and is accepted.
        var ext = Path.GetExtension(caminho).ToLowerInvariant();
        return ext is ".laz" or ".las";
    }

    /// <summary>
    /// Returns the first existing file with the same base name and one of the extensions, in the
    /// order given, or null. A .copc suffix is stripped first, so x.copc.laz looks for x.rcs.
    /// </summary>
    private static string IrmaoComExtensao(string arquivo, params string[] extensoes)
    {
        var pasta = Path.GetDirectoryName(arquivo);
        var nome = Path.GetFileNameWithoutExtension(arquivo);
        if (nome.EndsWith(".copc", StringComparison.OrdinalIgnoreCase))
            nome = nome[..^".copc".Length];
        foreach (var ext in extensoes)
        {
            var candidato = Path.Combine(pasta ?? "", nome + ext);
            if (File.Exists(candidato)) return candidato;
        }
        return null;
    }

    /// <summary>
    /// Closes the progress dialog at once and then waits a fixed 350 ms before the caller
    /// continues.
    /// </summary>
    private static async Task FecharProgresso(ProgressoTarefa pt)
    {
        pt.FecharJa();
        await Task.Delay(350);
    }

    /// <summary>Texto do andamento do envio: quantidade, velocidade e tempo restante.</summary>
    private static string DetalheEnvio(long enviado, long total, TimeSpan decorrido)
    {
        // Elapsed time is floored at 0.5 s so the rate stays finite at the very start.
        var mbPorSegundo = enviado / 1048576.0 / Math.Max(0.5, decorrido.TotalSeconds);
        var texto = Tamanho(enviado) + " de " + Tamanho(total);
        // Rate and time left appear only after 2 s with some data sent. For example 20 MiB of 100
        // MiB after 10 s gives 2.0 MB/s and 40 s left, shown as menos de 1 min.
        if (decorrido.TotalSeconds >= 2 && enviado > 0)
        {
            texto += $" · {mbPorSegundo:0.0} MB/s";
            // The rate is floored at 0.01 MB/s so a stalled transfer gives a large but finite
            // estimate.
            var faltam = (total - enviado) / 1048576.0 / Math.Max(0.01, mbPorSegundo);
            if (enviado < total)
                texto += " · faltam " + TempoLegivel(faltam);
            // Warns once elapsed plus remaining time exceeds 95% of
            // GeoNodeEnvioClient.LimitePorEnvio.
            if (decorrido.TotalSeconds + faltam > GeoNodeEnvioClient.LimitePorEnvio.TotalSeconds * 0.95)
                texto += " · nesta velocidade passa do limite de 1 h do portal";
        }
        return texto;
    }

    /// <summary>
    /// Under 60 s gives a fixed text; minutes are rounded up, so 61 s shows 2 min; from one hour
    /// on, hours with one decimal, so 5400 s shows 1.5 h.
    /// </summary>
    private static string TempoLegivel(double seg)
    {
        if (seg < 60) return "menos de 1 min";
        if (seg < 3600) return Math.Ceiling(seg / 60).ToString() + " min";
        return (seg / 3600).ToString("0.0") + " h";
    }

    /// <summary>Resumo de tamanho para a caixa de envio.</summary>
    private static string Tamanho(long bytes)
    {
        // Below 1 MiB whole KB by integer division with a minimum of 1, so 500 bytes shows 1 KB;
        // then MB with one decimal, then GB with two, using the current culture's decimal
        // separator.
        if (bytes < 1024L * 1024) return (Math.Max(1, bytes / 1024)) + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / 1048576.0).ToString("0.0") + " MB";
        return (bytes / 1073741824.0).ToString("0.00") + " GB";
    }
    #endregion
}
