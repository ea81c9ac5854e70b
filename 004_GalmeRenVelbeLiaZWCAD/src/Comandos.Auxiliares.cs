using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Bloco = GalmeRen.VelbeLia.Core.Malha.PlanoBlocos.Bloco;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    static Comandos()
    {
        _nuvemPorDesenho = new System.Runtime.CompilerServices.ConditionalWeakTable<Document, EstadoNuvem>();
        // classes da classificação da nuvem (as da ClassesForm; o arquivo de cada uma começa pelo código)
        _camadasClasse = new Dictionary<string, string>
        {
            ["solo"] = "Nuvem de Pontos - Solo",
            ["ruas"] = "Nuvem de Pontos - Ruas",
            ["vegetacao"] = "Nuvem de Pontos - Vegetação",
            ["edificacoes"] = "Nuvem de Pontos - Edificações",
            ["ruido"] = "Nuvem de Pontos - Ruído",
            ["outros"] = "Nuvem de Pontos - Outros",
        };
        _coresClasse = new Dictionary<string, int[]>
        {
            ["solo"] = new[] { 150, 100, 60 },
            ["ruas"] = new[] { 128, 128, 128 },
            ["vegetacao"] = new[] { 40, 160, 40 },
            ["edificacoes"] = new[] { 230, 120, 40 },
            ["ruido"] = new[] { 255, 0, 255 },
            ["outros"] = new[] { 80, 160, 160 },
        };
        CorFoto = Autodesk.AutoCAD.Colors.Color.FromRgb(0, 0x7A, 0xFF);         // o azul da paleta das bolhas
        FilaMedicoes = new Queue<Tuple<string, Point3d[]>>();
        _fidsPendentes = new List<KeyValuePair<ObjectId, FichaPlanta>>();
        CamadasTourAntigas = new string[0];
        CorBolhaTour = Autodesk.AutoCAD.Colors.Color.FromRgb(232, 130, 30);     // bolhas laranja, a cor da camada das fotos
        HttpVeg = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        _tbAlternate = new Dictionary<string, string>();
        _tbRelogio = Stopwatch.StartNew();
        T3Ci = CultureInfo.InvariantCulture;
    }

    // ---------- plantio ----------

    // estado de uma sessão de plantio: o bloco da espécie, a escala e o que já foi avisado
    private struct SessaoPlantio
    {
        public PlantioArvore plantio;
        public string dwg;                                   // arquivo do bloco em uso (completo ou leve)
        public FichaPlanta ficha;
        public EspecieVeg esp;
        public Document doc;
        public double kxy, kz;                               // escala horizontal e vertical do bloco
        public bool giroAleatorio;
        public Random rnd;
        public int n;                                        // plantas colocadas
        public Func<Point3d, List<string>> avisosNoPonto;    // avisos do Catálogo do RS no ponto
        public HashSet<string> avisados;                     // cada aviso aparece uma vez por sessão
    }

    // ---------- envio ao portal ----------

    // A ordem de argumentos dos comandos de envio; o fluxo é o do Enviar.
    private static Task EnviarAoPortalAsync(string titulo, string oque, string resumoArquivo, string tituloSugerido, string? aviso,
        (string?, Func<ProgressoTarefa, CancellationToken, Task<List<ArquivoEnvio>>>) preparo, string? pastaTemp,
        Func<GeoNodeEnvioClient, CancellationToken, Task<string>>? conferirAntes = null) =>
        Enviar(conferirAntes, titulo, resumoArquivo, tituloSugerido, aviso, preparo, oque, pastaTemp);

    // ---------- modelo 3D fotorrealista ----------

    // Cada parte do bloco vira uma malha com os seus atlas. A parte só fica com as faces da sua caixa,
    // para as partes vizinhas não repetirem faces; o polígono, quando há, tira as faces fora da AOI.
    private static List<MalhaFoto.Preparada> PrepararBlocoFoto(GeorefTransform georef, List<(string, Bbox)> partes, Bloco bloco,
        string chave, IReadOnlyList<Point2d>? poligono, string pastaAtlas)
    {
        var preparadas = new List<MalhaFoto.Preparada>();
        foreach (var (zip, recorte) in partes)
        {
            string obj = ExtrairZipFoto(zip);
            if (obj == null)
            {
                Diag.M($"Modelo3DFoto: bloco ({bloco.I},{bloco.J}) sem .obj em {zip}");
                continue;
            }
            // A chave dá nome aos atlas e aos materiais, então é única por bloco e parte.
            preparadas.Add(MalhaFoto.Preparar(obj, georef, poligono, recorte, pastaAtlas,
                $"{chave}_{bloco.I}_{bloco.J}_{preparadas.Count}"));
        }
        return preparadas;
    }

    // Um lote de peças da malha no desenho; null enquanto faltam peças, true na última.
    private static bool? InserirPecaFoto(Document doc, MalhaFoto.Preparada prep, ref int pos)
    {
        MalhaFoto.Inserir(prep, "Modelo 3D Georreferenciado", p => OrtofotoFixa.CaminhoParaDesenho(doc, p), ref pos, OrcamentoLote3dMs);
        return pos < prep.Pecas.Count ? null : true;
    }

    // extensão do raster (alternate) no sistema do desenho, pelas capabilities do portal
    private static Bbox? ExtensaoRasterLocal(string alternate) => PluginApp.Capabilities?.Extensao(alternate, LerGeoref().Epsg);

    // ---------- testes sem interação ----------

    private static void Tv(string m)
    {
        Diag.M("TESTEVETOR " + m);
    }

    /// <summary>
    /// Conta as entidades do espaço do modelo por tipo e camada, registra e devolve o total.
    /// </summary>
    private static int T3Contar(string rotulo)
    {
        var db = Application.DocumentManager.MdiActiveDocument.Database;
        var contagem = new SortedDictionary<string, int>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                string chave = ent.GetType().Name + "@" + ent.Layer;
                contagem[chave] = (contagem.TryGetValue(chave, out int n) ? n : 0) + 1;
            }
            tr.Abort();
        }
        int total = contagem.Values.Sum();
        T3("CONTAGEM " + rotulo + " " + total + " entidades: " + string.Join(", ", contagem.Select(kv => kv.Key + "=" + kv.Value)));
        return total;
    }

    /// <summary>
    /// Confere se as imagens dos materiais do desenho ainda existem (um caminho relativo é o da
    /// pasta do desenho).
    /// </summary>
    private static void T3Texturas(Document doc)
    {
        int comImagem = 0, semArquivo = 0;
        string pasta = Path.GetDirectoryName(doc.Name) ?? "";
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var materiais = (DBDictionary)tr.GetObject(doc.Database.MaterialDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry e in materiais)
            {
                if (!(tr.GetObject(e.Value, OpenMode.ForRead) is Material m)) continue;
                string arq = (m.Diffuse.Map?.Texture as Autodesk.AutoCAD.GraphicsInterface.ImageFileTexture)?.SourceFileName;
                if (string.IsNullOrEmpty(arq)) continue;
                comImagem++;
                if (File.Exists(Path.IsPathRooted(arq) ? arq : Path.Combine(pasta, arq))) continue;
                // Only the first five missing files are named; the total counts them all.
                if (++semArquivo <= 5) T3("  textura ausente: " + e.Key + " -> " + arq);
            }
            tr.Abort();
        }
        T3("TEXTURAS " + comImagem + " material(is) com imagem, " + semArquivo + " sem o arquivo");
    }

    /// <summary>
    /// Capturas da tela (de cima e isométrica) na área do caso, ou na extensão do desenho sem
    /// área. Sem pasta de telas não faz nada.
    /// </summary>
    private static async Task T3Telas(string tela, string rotulo, Bbox? area = null)
    {
        if (tela == null) return;
        foreach (var (vista, nome) in new[] { ("_TOP", "cima"), ("_SWISO", "iso") })
        {
            await T3Cmd("._-VIEW " + vista + " ");
            if (area == null) await T3Cmd("._ZOOM _E ");
            else
            {
                var g = LerGeoref();
                var (x1, y1, _) = g.MundoParaDesenho(area.MinX, area.MinY, 0);
                var (x2, y2, _) = g.MundoParaDesenho(area.MaxX, area.MaxY, 0);
                await T3Cmd("._ZOOM _W " + XyTextoT3(x1, y1) + " " + XyTextoT3(x2, y2) + " ");
            }
            await T3Esperar(2000);
            GravarTela(tela + "-" + rotulo + "-" + nome + ".png");
        }
    }

    /// <summary>
    /// Gira a vista em volta do modelo, um quadro por passo de 10°, e registra os quadros por
    /// segundo do redesenho.
    /// </summary>
    private static async Task T3Fps()
    {
        var ed = Application.DocumentManager.MdiActiveDocument.Editor;
        const int quadros = 36;
        var sw = Stopwatch.StartNew();
        using (var vista = ed.GetCurrentView())
        {
            for (int i = 1; i <= quadros; i++)
            {
                double ang = i * Math.PI / 18;
                vista.ViewDirection = new Vector3d(Math.Cos(ang), Math.Sin(ang), 1);
                ed.SetCurrentView(vista);
                ed.UpdateScreen();
            }
        }
        long ms = sw.ElapsedMilliseconds;
        T3("FPS " + quadros + " quadros em " + ms + "ms = " + T3F(quadros * 1000.0 / Math.Max(1, ms)) + " fps " + T3Vigia.Texto());
        await T3Esperar(500);
    }

    /// <summary>
    /// Arrasta com o botão do meio (pan) em vaivem por uns 3 s no meio da janela do CAD e mede até
    /// o CAD ficar ocioso.
    /// </summary>
    private static async Task T3Mouse(string tela)
    {
        IntPtr principal = Application.MainWindow.Handle;
        NvTrazerParaFrente(principal);
        await T3Esperar(300);
        NvGetWindowRect(principal, out RECT r);
        int x = (r.L + r.R) / 2, y = r.T + (r.B - r.T) * 45 / 100;
        T3Vigia.Zerar();
        var sw = Stopwatch.StartNew();
        int passos = 0;
        await Task.Run(() =>
        {
            NvMouseAbs(x, y, 0u, 0);
            Thread.Sleep(150);
            NvMouseAbs(x, y, MeMeioDesce, 0);
            // The direction flips every 40 moves, so the drag swings around the start point.
            for (int dx = 0; sw.ElapsedMilliseconds < 3000; passos++)
            {
                dx += passos / 40 % 2 == 0 ? 4 : -4;
                NvMouseAbs(x + dx, y, 0u, 0);
                Thread.Sleep(8);
            }
            NvMouseAbs(x, y, MeMeioSobe, 0);
        });
        long msArrasto = sw.ElapsedMilliseconds;
        await T3Ocioso(20000);
        T3("MOUSE " + passos + " movimentos em " + msArrasto + "ms ateOcioso=" + sw.ElapsedMilliseconds + "ms " + T3Vigia.Texto());
        if (tela != null) GravarTela(tela + "-mouse.png");
    }

    // grava a janela principal do CAD num PNG
    private static void GravarTela(string png)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(png)));
            using (var b = FotoJanela(Application.MainWindow.Handle))
                b.Save(png, ImageFormat.Png);
            Diag.M("TELA " + png);
        }
        catch (Exception ex) { Diag.M("TELA falhou " + png + ": " + ex.Message); }
    }

    /// <summary>
    /// A imagem da janela como ela está na tela, pelo PrintWindow (também o que a placa de vídeo
    /// desenha).
    /// </summary>
    internal static Bitmap FotoJanela(IntPtr janela)
    {
        GetWindowRect(janela, out RECT r);
        var bmp = new Bitmap(Math.Max(1, r.R - r.L), Math.Max(1, r.B - r.T), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            IntPtr hdc = g.GetHdc();
            // 2 = PW_RENDERFULLCONTENT
            try { PrintWindow(janela, hdc, 2u); }
            finally { g.ReleaseHdc(hdc); }
        }
        return bmp;
    }

    // tira a seleção do desenho, para grips e destaques não saírem nas capturas
    private static void Desselecionar()
    {
        Application.DocumentManager.MdiActiveDocument.Editor.SetImpliedSelection(new ObjectId[0]);
    }

    /// <summary>
    /// Um evento do mouse em coordenada de tela; SendInput quer a posição absoluta de 0 a 65535
    /// sobre a tela principal.
    /// </summary>
    private static void NvMouseAbs(int x, int y, uint flags, int dados)
    {
        // GetSystemMetrics 0 and 1 are the primary screen width and height in pixels.
        int w = Math.Max(1, NvMetrica(0) - 1), h = Math.Max(1, NvMetrica(1) - 1);
        var e = new NvEntrada
        {
            Tipo = 0,
            U = new NvUniao { M = new NvMouse { Dx = x * 65535 / w, Dy = y * 65535 / h, Dados = dados, Flags = flags | MeMove | MeAbsoluto } }
        };
        NvSendInput(1u, new[] { e }, Marshal.SizeOf(typeof(NvEntrada)));
    }

    // aperta (true) ou solta (false) o Shift; tecla virtual 16
    private static void NvShift(bool apertar)
    {
        var e = new NvEntrada { Tipo = 1, U = new NvUniao { K = new NvTecla { Vk = 16, Flags = apertar ? 0u : TeSobe } } };
        NvSendInput(1u, new[] { e }, Marshal.SizeOf(typeof(NvEntrada)));
    }

    /// <summary>
    /// Põe a janela na frente. O Windows só deixa a thread da janela da frente fazer isso, então a
    /// entrada desta thread é ligada à dela durante a troca.
    /// </summary>
    private static void NvTrazerParaFrente(IntPtr janela)
    {
        // GetWindowThreadProcessId returns the thread that owns the window.
        uint daFrente = NvPid(NvFrente(), out _);
        uint esta = NvThreadAtual();
        bool ligou = daFrente != 0 && daFrente != esta && NvAnexarEntrada(esta, daFrente, true);
        try { NvPorNaFrente(janela); }
        finally { if (ligou) NvAnexarEntrada(esta, daFrente, false); }
    }

    // ---------- autoteste de raster e vista (BricsCAD) ----------

    // versão principal do executável do CAD; negativo enquanto não foi lida
    private static int _bricscadMaior = -1;

    // Vista alvo do teste a frio: a vista de descanso do VtVoltar aproximada quatro vezes no seu centro.
    private const double VtX = 344.20, VtY = 148.50, VtW = 586 / 4.0, VtH = 297 / 4.0;

    // área, resolução e georreferência do último teste de ortofoto
    private static Bbox _ultArea;
    private static double _ultRes;
    private static GeorefTransform _ultGeoref;

    private static string F(double v, string formato) => v.ToString(formato, CultureInfo.InvariantCulture);

    // número com ponto ou vírgula decimal
    private static double Num(string s) => double.Parse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);

    private static string[] Partes(string arg) => (arg ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

    private static string PastaTesteRaster => Path.Combine(AtPasta, "rasters");

    // conexão, catálogo, grade WMTS e extensões carregados antes de consultar camadas
    private static async Task GarantirServidor()
    {
        if (!(PluginApp.Auth is { EstaConectado: true }) && !AutoConexao.TentarAgora())
            throw new InvalidOperationException("não conectado ao GeoMunicípios (conecte-se antes do teste)");
        if (PluginApp.Datasets == null && PluginApp.Catalogo != null)
            PluginApp.GuardarDatasets(PluginApp.Catalogo, await PluginApp.Catalogo.ListarDatasetsAsync());
        PluginApp.Wmts ??= new WmtsClient(PluginApp.Auth);
        await PluginApp.Wmts.CarregarAsync();
        PluginApp.Capabilities ??= new WmsCapabilitiesClient(PluginApp.Auth);
        await PluginApp.Capabilities.CarregarAsync();
    }

    private static IEnumerable<DatasetGeoNode> Rasters() => (PluginApp.Datasets ?? new List<DatasetGeoNode>()).Where(d => d.EhRaster);

    // o raster cujo alternate ou título contém o nome (sem diferenciar maiúsculas)
    private static DatasetGeoNode? AcharRaster(string nome) => Rasters().FirstOrDefault(d =>
        (d.Alternate ?? "").IndexOf(nome, StringComparison.OrdinalIgnoreCase) >= 0
        || (d.Titulo ?? "").IndexOf(nome, StringComparison.OrdinalIgnoreCase) >= 0);

    // Sistema em que a ortofoto sai: o do desenho quando a camada o oferece; senão 31982, se oferecido,
    // ou o primeiro que a camada declara.
    private static int EpsgOrto(string alternate)
    {
        int doDesenho = LerGeoref().Epsg;
        var crs = PluginApp.Capabilities?.CrsDisponiveis(alternate).ToList() ?? new List<int>();
        if (crs.Count == 0 || crs.Contains(doDesenho)) return doDesenho;
        return crs.Contains(31982) ? 31982 : crs[0];
    }

    // ---------- GMAUTOTESTE: os passos do roteiro ----------

    // pasta do roteiro (autoteste.txt), das telas e dos pacotes de teste
    private static string AtPasta => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelbeLia");

    private static Thread _atVigia;        // mede a demora da thread do CAD em atender
    private static string _atPasso;        // passo em curso, para o aviso de bloqueio
    private static long _atMaiorMs;
    private static int _atBloqueios;

    /// <summary>
    /// Liga a vigia: a cada 50 ms põe um recado na fila da thread do CAD e mede quanto ele
    /// espera; 200 ms ou mais conta como bloqueio do passo em curso. Roda na thread do CAD.
    /// </summary>
    private static void VigiaIniciar()
    {
        var cad = SynchronizationContext.Current;
        if (cad == null) { Diag.M("AUTOTESTE vigia sem a thread do CAD"); return; }
        _atVigia = new Thread(() =>
        {
            while (true)
            {
                var sw = Stopwatch.StartNew();
                using (var atendido = new ManualResetEventSlim())
                {
                    cad.Post(_ => atendido.Set(), null);
                    atendido.Wait();
                }
                long ms = sw.ElapsedMilliseconds;
                if (ms >= 200)
                {
                    Interlocked.Increment(ref _atBloqueios);
                    if (ms > Interlocked.Read(ref _atMaiorMs)) Interlocked.Exchange(ref _atMaiorMs, ms);
                    Diag.M("AUTOTESTE BLOQUEIO " + ms + " ms no passo '" + _atPasso + "'");
                }
                Thread.Sleep(50);
            }
        }) { IsBackground = true, Name = "autoteste-vigia" };
        _atVigia.Start();
    }

    // resumo do roteiro; o CAD fecha sem salvar, como no fim dos outros testes sem interação
    private static void AtFim(long ms)
    {
        Diag.M("AUTOTESTE FIM " + ms + " ms bloqueios=" + _atBloqueios + " maior=" + _atMaiorMs + " ms");
        Process.GetCurrentProcess().Kill();
    }

    // manda um comando ao CAD e espera ele terminar (até 60 s)
    private static async Task AtComando(string cmd)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        doc.SendStringToExecute(cmd.TrimEnd() + " ", true, false, false);
        var sw = Stopwatch.StartNew();
        await Task.Delay(200);
        while (!string.IsNullOrEmpty(doc.CommandInProgress) && sw.ElapsedMilliseconds < 60000) await Task.Delay(50);
        Diag.M("AUTOTESTE comando '" + cmd + "' " + sw.ElapsedMilliseconds + " ms");
    }

    /// <summary>
    /// "cx cy largura [altura]", em coordenadas do desenho. Crua: só troca a vista; senão a tela
    /// também é redesenhada antes de medir.
    /// </summary>
    private static async Task AtVista(string arg, bool cru)
    {
        var p = Partes(arg);
        double largura = Num(p[2]);
        await AtMostrar(Num(p[0]), Num(p[1]), largura, p.Length > 3 ? Num(p[3]) : largura, cru);
    }

    private static async Task AtMostrar(double cx, double cy, double largura, double altura, bool cru)
    {
        var ed = Application.DocumentManager.MdiActiveDocument.Editor;
        var sw = Stopwatch.StartNew();
        using (var v = ed.GetCurrentView())
        {
            v.CenterPoint = new Point2d(cx, cy);
            v.Width = largura;
            v.Height = altura;
            ed.SetCurrentView(v);
        }
        if (!cru) ed.UpdateScreen();
        long ms = sw.ElapsedMilliseconds;
        await Task.Delay(50);
        Diag.M("AUTOTESTE vista " + F(cx, "0.##") + "," + F(cy, "0.##") + " " + F(largura, "0.##") + "x" + F(altura, "0.##") + " em " + ms + " ms");
    }

    // aproxima (fator > 1) ou afasta (< 1) a vista no mesmo centro
    private static async Task AtZoom(double fator)
    {
        var ed = Application.DocumentManager.MdiActiveDocument.Editor;
        double cx, cy, w, h;
        using (var v = ed.GetCurrentView()) { cx = v.CenterPoint.X; cy = v.CenterPoint.Y; w = v.Width; h = v.Height; }
        await AtMostrar(cx, cy, w / fator, h / fator, false);
    }

    // vista na origem do desenho, com o tamanho atual
    private static async Task AtOrigem()
    {
        var ed = Application.DocumentManager.MdiActiveDocument.Editor;
        double w, h;
        using (var v = ed.GetCurrentView()) { w = v.Width; h = v.Height; }
        Diag.M("AUTOTESTE origem EPSG:" + (XDataHelper.LerGeoref()?.Epsg.ToString() ?? "nenhum"));
        await AtMostrar(0, 0, w, h, false);
    }

    // a área inteira do último teste de ortofoto
    private static async Task AtGeral()
    {
        if (_ultArea == null) throw new InvalidOperationException("nenhuma ortofoto testada ainda");
        var g = _ultGeoref ?? LerGeoref();
        var (x1, y1, _) = g.MundoParaDesenho(_ultArea.MinX, _ultArea.MinY, 0);
        var (x2, y2, _) = g.MundoParaDesenho(_ultArea.MaxX, _ultArea.MaxY, 0);
        await AtMostrar((x1 + x2) / 2, (y1 + y2) / 2, Math.Abs(x2 - x1), Math.Abs(y2 - y1), false);
    }

    // um pixel da última ortofoto por pixel da tela, no centro da área dela
    private static async Task AtPixel()
    {
        if (_ultArea == null) throw new InvalidOperationException("nenhuma ortofoto testada ainda");
        var g = _ultGeoref ?? LerGeoref();
        var (cx, cy, _) = g.MundoParaDesenho((_ultArea.MinX + _ultArea.MaxX) / 2, (_ultArea.MinY + _ultArea.MaxY) / 2, 0);
        // SCREENSIZE is the viewport size in pixels.
        var tela = (Point2d)Application.GetSystemVariable("SCREENSIZE");
        await AtMostrar(cx, cy, tela.X * _ultRes, tela.Y * _ultRes, false);
    }

    private static Task AtOrtofoto(string arg) => ComandoTesteOrto(arg);

    private static Task AtRasters() => AutotesteRaster();

    // o mesmo pelo comando do usuário (GMORTOFOTO)
    private static Task AtOrtofotoCmd(string arg) => AtComando(("GMORTOFOTO " + arg).Trim());

    /// <summary>
    /// Põe a camada raster (nome ou alternate) como mapa de fundo em tiles, enquadra a extensão e
    /// registra o que entrou.
    /// </summary>
    private static async Task AtMapaFundo(string arg)
    {
        await GarantirServidor();
        var ds = AcharRaster(arg) ?? throw new InvalidOperationException("raster '" + arg + "' nao encontrado");
        var georef = LerGeoref();
        var sw = Stopwatch.StartNew();
        await MapaTiles.AdicionarAsync(ds, georef, georef.Epsg);
        var ext = PluginApp.Capabilities?.Extensao(ds.Alternate, georef.Epsg);
        if (ext != null)
        {
            ZoomParaExtensao(ext, georef);
            await MapaTiles.ForcarAtualizarAsync();
        }
        Diag.M("AUTOTESTE MAPAFUNDO '" + ds.Titulo + "' " + sw.ElapsedMilliseconds + " ms colocados=" + MapaTiles.Colocados + " falhas=" + MapaTiles.Falhas);
    }

    // GMMAPAFUNDO como o usuário o chama; formulario: só abre e fecha a janela de escolha
    private static async Task AtGmMapaFundo(string arg, bool formulario = false)
    {
        if (!formulario) { await AtComando("GMMAPAFUNDO"); return; }
        var sw = Stopwatch.StartNew();
        using (var form = new MapaFundoForm(arg.Length > 0 ? arg : null))
        {
            form.Show();
            await Task.Delay(1500);
            Diag.M("AUTOTESTE formulario '" + form.Text + "' aberto, " + sw.ElapsedMilliseconds + " ms");
            GravarTela(Path.Combine(AtPasta, "formulario-mapafundo.png"));
            form.Close();
        }
    }

    // anexa a imagem sobre a área do último teste de ortofoto
    private static void AtAnexar(string arq)
    {
        if (_ultArea == null) throw new InvalidOperationException("nenhuma ortofoto testada ainda");
        using (Application.DocumentManager.MdiActiveDocument.LockDocument())
            EntityFactory.AnexarRaster(arq, _ultArea, _ultGeoref ?? LerGeoref(), "OrtoImagem Georreferenciada");
        Diag.M("AUTOTESTE anexada " + arq);
    }

    /// <summary>
    /// Anexa a imagem no lugar que o world file ao lado dela diz (.pgw/.jgw/.tfw/.wld: tamanho do
    /// pixel em X e Y e o centro do pixel do canto de cima à esquerda).
    /// </summary>
    private static void AtAnexarMundo(string arq)
    {
        string ext = Path.GetExtension(arq).ToLowerInvariant();
        string mundo = new[] { ext.Length > 2 ? "." + ext[1] + ext[ext.Length - 1] + "w" : ".wld", ".wld" }
            .Select(e => Path.ChangeExtension(arq, e)).FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("sem world file ao lado de " + arq);
        var v = File.ReadAllLines(mundo).Where(l => l.Trim().Length > 0).Select(Num).ToArray();
        int w, h;
        using (var img = System.Drawing.Image.FromFile(arq)) { w = img.Width; h = img.Height; }
        double x0 = v[4] - v[0] / 2, y1 = v[5] - v[3] / 2;
        var bb = new Bbox { MinX = x0, MaxX = x0 + w * v[0], MaxY = y1, MinY = y1 + h * v[3] };
        using (Application.DocumentManager.MdiActiveDocument.LockDocument())
            EntityFactory.AnexarRaster(arq, bb, LerGeoref(), "OrtoImagem Georreferenciada");
        Diag.M("AUTOTESTE anexada " + arq + " em " + F(bb.MinX, "0.##") + "," + F(bb.MinY, "0.##") + " " + F(bb.MaxX, "0.##") + "," + F(bb.MaxY, "0.##"));
    }

    // as imagens raster do espaço do modelo e os arquivos delas
    private static void AtImagens()
    {
        var db = Application.DocumentManager.MdiActiveDocument.Database;
        var linhas = new List<string>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is RasterImage img)) continue;
                var def = tr.GetObject(img.ImageDefId, OpenMode.ForRead) as RasterImageDef;
                linhas.Add(Path.GetFileName(def?.SourceFileName ?? "?") + (img.ShowImage ? "" : " (oculta)"));
            }
            tr.Abort();
        }
        Diag.M("AUTOTESTE IMAGENS " + linhas.Count + ": " + string.Join(" | ", linhas));
    }

    // tamanho do cache do plugin no disco
    private static void AtCache()
    {
        string raiz = PluginApp.Cache.Raiz;
        var arqs = Directory.Exists(raiz) ? new DirectoryInfo(raiz).GetFiles("*", SearchOption.AllDirectories) : new FileInfo[0];
        Diag.M("AUTOTESTE CACHE " + raiz + ": " + arqs.Length + " arquivo(s), " + F(arqs.Sum(a => a.Length) / 1048576.0, "0.0") + " MB");
    }

    private static async Task AtSalvar(string arq)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var sw = Stopwatch.StartNew();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(arq)));
        using (doc.LockDocument())
            doc.Database.SaveAs(arq, DwgVersion.AC1027);
        await Task.Delay(50);
        Diag.M("AUTOTESTE salvo " + arq + " em " + sw.ElapsedMilliseconds + " ms (" + new FileInfo(arq).Length / 1024 + " KB)");
    }

    private static async Task AtAbrir(string arq)
    {
        var sw = Stopwatch.StartNew();
        var doc = Application.DocumentManager.Open(arq, false);
        Application.DocumentManager.MdiActiveDocument = doc;
        await Task.Delay(1500);
        Diag.M("AUTOTESTE aberto " + arq + " em " + sw.ElapsedMilliseconds + " ms");
    }

    // estado da janela principal pelo código do ShowWindow (3 maximiza, 9 restaura...)
    private static async Task AtJanela(int estado)
    {
        TbShowWindow(Application.MainWindow.Handle, estado);
        await Task.Delay(1500);
    }

    // põe o cursor no meio da área de desenho
    private static async Task AtCursor()
    {
        NvGetWindowRect(Application.MainWindow.Handle, out RECT r);
        NvMouseAbs((r.L + r.R) / 2, r.T + (r.B - r.T) * 45 / 100, 0u, 0);
        await Task.Delay(300);
    }

    /// <summary>
    /// Teclas para a janela da frente: "esc", "enter" e "tab" pelo nome, o resto como texto
    /// (cada caractere como tecla Unicode), separados por espaço.
    /// </summary>
    private static async Task AtTeclar(string arg)
    {
        NvTrazerParaFrente(Application.MainWindow.Handle);
        await Task.Delay(150);
        var nomes = new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase) { ["esc"] = 27, ["enter"] = 13, ["tab"] = 9 };
        var entradas = new List<NvEntrada>();
        foreach (string t in Partes(arg))
        {
            // Flag 4 sends the character itself (KEYEVENTF_UNICODE); TeSobe is the release.
            var teclas = nomes.TryGetValue(t, out ushort vk) ? new[] { new NvTecla { Vk = vk } }
                : t.Select(c => new NvTecla { Scan = c, Flags = 4u }).ToArray();
            foreach (var k in teclas)
            {
                entradas.Add(new NvEntrada { Tipo = 1, U = new NvUniao { K = k } });
                var solta = k;
                solta.Flags |= TeSobe;
                entradas.Add(new NvEntrada { Tipo = 1, U = new NvUniao { K = solta } });
            }
        }
        NvSendInput((uint)entradas.Count, entradas.ToArray(), Marshal.SizeOf(typeof(NvEntrada)));
        await Task.Delay(300);
    }

    private static void AtTela(string nome) => GravarTela(Path.Combine(AtPasta, nome + ".png"));

    // giros da rodinha no meio da área de desenho: positivo aproxima, negativo afasta
    private static async Task AtRodinha(string arg)
    {
        int n = (int)Num(arg);
        await AtCursor();
        NvGetWindowRect(Application.MainWindow.Handle, out RECT r);
        int x = (r.L + r.R) / 2, y = r.T + (r.B - r.T) * 45 / 100;
        var sw = Stopwatch.StartNew();
        await Task.Run(() =>
        {
            for (int i = 0; i < Math.Abs(n); i++)
            {
                NvMouseAbs(x, y, MeRoda, n > 0 ? 120 : -120);
                Thread.Sleep(90);
            }
        });
        long ms = sw.ElapsedMilliseconds;
        await Task.Delay(500);
        Diag.M("AUTOTESTE rodinha " + n + " em " + ms + " ms");
    }

    /// <summary>
    /// "dx dy [shift]": arrasto com o botão do meio (com Shift, órbita) medindo os quadros pelas
    /// mudanças da vista, lidas na thread do CAD a cada 15 ms.
    /// </summary>
    private static async Task AtPan(string arg)
    {
        var p = Partes(arg);
        int dx = p.Length > 0 ? (int)Num(p[0]) : 4, dy = p.Length > 1 ? (int)Num(p[1]) : 0;
        bool shift = p.Any(t => t.Equals("shift", StringComparison.OrdinalIgnoreCase));
        IntPtr principal = Application.MainWindow.Handle;
        NvTrazerParaFrente(principal);
        await Task.Delay(300);
        NvGetWindowRect(principal, out RECT r);
        var centro = new NvPonto { X = (r.L + r.R) / 2, Y = r.T + (r.B - r.T) * 45 / 100 };
        var ed = Application.DocumentManager.MdiActiveDocument.Editor;
        var relogio = Stopwatch.StartNew();
        var mudancas = new System.Collections.Concurrent.ConcurrentQueue<double>();
        string Vista() { using (var v = ed.GetCurrentView()) return v.CenterPoint + " " + v.Width + " " + v.ViewDirection; }
        string ultima = Vista();
        using (var relogioCad = new System.Windows.Forms.Timer { Interval = 15 })
        {
            relogioCad.Tick += (s, e) =>
            {
                string atual = Vista();
                if (atual != ultima) { ultima = atual; mudancas.Enqueue(relogio.Elapsed.TotalMilliseconds); }
            };
            relogioCad.Start();
            string resultado = await Task.Run(() => MedirGesto(centro, shift ? "orbita" : "pan", shift, dx, dy,
                () => relogio.Elapsed.TotalMilliseconds, () => mudancas.ToArray()));
            relogioCad.Stop();
            Diag.M("AUTOTESTE GESTO " + resultado);
        }
    }

    // um item do autoteste de rasters: a resolução nativa da camada e a medida das opções
    private sealed class ItemAutotesteRaster
    {
        public double nativa;
        public Func<double, Bbox> quadrado;      // quadrado de lado dado, para medir as opções

        // níveis que a "Máxima" pode baixar: não mais finos que a nativa (ou ~3 cm, sem nativa)
        internal bool NivelPermitido(double resolucao) => resolucao >= (nativa > 0 ? nativa : 0.02997) * 0.999;

        // a opção e o trabalho dela num quadrado de 250 m
        internal string RotuloOpcao(QualidadeOrtofoto q) => q.Rotulo + " (" + F(q.MpxTrabalho(quadrado(250)), "0.0") + " Mpx em 250 m)";
    }

    // ---------- modelo 3D: estado das etapas ----------

    private sealed class ContextoBaixar3D
    {
        public Comandos comandos;
        public AoiHelper.Aoi aoi;
        public string ns3d;
    }

    private sealed partial class Baixar3D
    {
        public ContextoBaixar3D contexto;
        public Func<Bbox, Task<string>> baixarBloco, baixarNuvemCor;
        public string tmpReuso, chaveAoi, paramNuvem;
        public int ri, corSeq;
    }

    private sealed class ContextoModelo3D
    {
        public Comandos comandos;
        public AoiHelper.Aoi aoi;
        public string ns3d, detalhe, munNuvem;
        public GeorefTransform georef;
        public DatasetGeoNode ds;
        public double alvoM;
        public ProgressoTarefa pt;
    }

    private sealed partial class EtapasModelo3D
    {
        public ContextoModelo3D contexto;
        public Func<Bbox, Task<string>> baixarBloco, baixarNuvemCor;
        public string parametros, paramNuvem, tmpReuso, chaveAoi, tmp3d, chave3d;
        public int nTrM, nTrN, ri, corSeq, fase3d;
        public List<string> dxfs;
        public ColoracaoNuvem.Grade gradeCor;
        public Insercao3d ins;
    }

    // Modelo 3D + Nuvem: malha de apoio e nuvem densa da mesma área, a cor da malha pela nuvem
    private sealed class EtapasModelo3DNuvem
    {
        public Comandos comandos;
        public DatasetGeoNode ds;
        public GeorefTransform georef;
        public string munNuvem, ns3d, paramMalha, paramNuvem, tmp, chave;
        public int epsg, nTrM, nTrN, faseNp;
        public List<string> dxfs, lass;
        public ColoracaoNuvem.Grade gradeCor;
        public double mbMalha;              // MB da malha, para as mensagens
        public Insercao3d ins;

        // malha de apoio (cinza) da área, bloco a bloco; um bloco já em disco não vai ao servidor
        internal Task<List<string>> BaixarMalhaApoio(Bbox area) =>
            comandos.BaixarEmBlocos("malha", area, 4.5, async b =>
            {
                string hit = PluginApp.Cache.BuscarCobertura(ns3d, "mesh", b, paramMalha);
                if (hit != null) return hit;
                Job j = await PluginApp.Api.RecorteMeshAsync(PluginApp.MunicipioAtual, b, "dxf", "media", false, null, epsg, "padrao", ds.Pk, 1.0, true, false);
                j = await PluginApp.Api.AguardarJobAsync(j.JobId,
                    Progresso("Malha de apoio · parte " + Interlocked.Increment(ref nTrM)), CancellationToken.None, 1500, VigiaJobMs);
                string dest = PluginApp.Cache.CaminhoPara(ns3d, "mesh", b, ".dxf");
                await PluginApp.Api.BaixarAsync(j, dest, CancellationToken.None);
                PluginApp.Cache.Registrar(ns3d, dest, b, "mesh", paramMalha);
                return dest;
            });

        // nuvem densa da área, bloco a bloco, com o município da nuvem no caminho do cache
        internal Task<List<string>> BaixarNuvemDensa(Bbox area) =>
            comandos.BaixarEmBlocos("nuvem densa", area, 5.0, async b =>
            {
                string hit = PluginApp.Cache.BuscarCobertura(ns3d, "nuvem", b, paramNuvem);
                if (hit != null) return hit;
                Job j = await PluginApp.Api.RecorteNuvemAsync(munNuvem, b, "laz", null, null, null, false, null);
                j = await PluginApp.Api.AguardarJobAsync(j.JobId,
                    Progresso("Nuvem densa · parte " + Interlocked.Increment(ref nTrN)), CancellationToken.None, 1500, VigiaJobMs);
                string dest = ComNuvem(PluginApp.Cache.CaminhoPara(ns3d, "nuvem", b, ".las"), munNuvem);
                await BaixarNuvemAsync(j, dest);
                PluginApp.Cache.Registrar(ns3d, dest, b, "nuvem", paramNuvem);
                return dest;
            });

        internal ColoracaoNuvem.Grade MontarGradeCor() => ColoracaoNuvem.MontarGrade(lass, 0.75);

        internal List<Peca3d> PrepararPecas() => PrepararPecas3d(dxfs, gradeCor, georef, tmp, chave);

        // Um passo no GM3DINSERIR: lotes até inserir tudo, então materiais (ou a malha cinza
        // reunida); no passo seguinte finaliza e devolve se a malha saiu colorida.
        internal bool? AvancarInsercao()
        {
            if (faseNp == 1)
            {
                FinalizarModelo3D(1);
                return ins.Colorida;
            }
            if (!ins.Lote()) return null;
            faseNp = 1;
            if (ins.Colorida)
            {
                var (nMat, nCor) = MaterialCores.Aplicar("Modelo 3D Georreferenciado");
                Ed.WriteMessage($"\n  ✔ malha COLORIDA pela nuvem em \"Modelo 3D Georreferenciado\" ({mbMalha:F0} MB, {(nCor > 0 ? $"{nCor} cor(es) em {nMat} objeto(s)" : "cor por vértice")}).");
            }
            else
            {
                int n = MalhaCamada.Consolidar("GEOM_MESH", "Modelo 3D Georreferenciado");
                int cz = MaterialCores.ForcarCinza("Modelo 3D Georreferenciado", 190);
                Ed.WriteMessage($"\n  malha cinza reunida em \"Modelo 3D Georreferenciado\" ({mbMalha:F0} MB, {n} objeto(s), cinza em {cz})");
            }
            FinalizarModelo3D(0);
            return null;
        }
    }
}
