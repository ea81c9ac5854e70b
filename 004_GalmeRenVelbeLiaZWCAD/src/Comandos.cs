/*
 * Registers the plugin's CAD commands for the drawing's coordinate system and local transform,
 * login, cache, mesh colours, hiding layers, dynamic maps and area-limited 3D model download, plus
 * helpers that write world files, classify photo failures and load WFS vectors. Every command
 * except GMATUALIZAR first calls LicencaGuarda.Ok and returns when it fails. Most commands read
 * the georeference stored in the drawing through XDataHelper, prompt through the active Editor,
 * and then write the record back or draw entities. GMSC replaces only the EPSG code and GMTRANSF
 * only the transform, so each keeps the other's half of the same record. Static fields are shared
 * by every open drawing and persist between commands; for example, GM3DAREA needs _g3dDs to be set
 * already.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using IOPath = System.IO.Path;
using CadColor = Autodesk.AutoCAD.Colors.Color;
using CadPoint2d = Autodesk.AutoCAD.Geometry.Point2d;
using CadPoint3d = Autodesk.AutoCAD.Geometry.Point3d;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.Core.Malha;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ui;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Dataset picked for the 3D model; GM3DAREA reads it and refuses to run while it is null.
        /// </summary>
        private static DatasetGeoNode? _g3dDs;

        internal static bool SemJanelas;
        internal static int TesteCancelarAposBlocos;
        internal static int TestePerderJob;

        private const long OrcamentoLote3dMs = 700L;
        private static System.Func<bool?>? _pendente3d;
        private static System.Threading.Tasks.TaskCompletionSource<bool?>? _lote3d;
        private static DatasetGeoNode? _g3dnpDs;
        private static string? _g3dnpMunNuvem;
        private static System.Exception? _falhaTiles3d;
        private static List<NuvemPublicada>? _nuvensPub;
        private static System.DateTime _nuvensPubEm;
        private static DeliveryApiClient? _nuvensPubDe;
        private const string CamadaLimite3d = "GEOM_LIMITE_3D";
        private static System.DateTime _avisoSemRecap;
        private static GalmeRen.VelbeLia.Core.Models.Bbox _recorteNuvem;
        private static bool _recorteEnquadrar;
        private static HashSet<long>? _nuvensAntesEscala;
        private static HashSet<long>? _nuvensAntesRecorte;
        /// <summary>
        /// A ConditionalWeakTable does not keep its Document keys alive, so a closed and collected
        /// drawing drops its cloud state without explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<Document, EstadoNuvem> _nuvemPorDesenho;
        private static readonly Dictionary<string, string> _camadasClasse;
        private static Queue<KeyValuePair<string, string>>? _filaNuvem;
        private static Document? _docNuvem;
        private static List<string>? _visiveisNuvem;
        private static HashSet<long>? _handlesAntesNuvem;
        private static string? _camadaNuvemAtual;
        private static readonly Dictionary<string, int[]> _coresClasse;
        private static ProgressoTarefa? _escopoTarefa;
        /// <summary>
        /// Value in milliseconds: 300000 ms is five minutes.
        /// </summary>
        private const int VigiaJobMs = 300000;

        // --- Informação de Foto -------------------------------------------

        private const string CamadaFotos = "Fotos (Bubbles E57)";
        private const string CamadaNuvemE57 = "Nuvem de Pontos E57";
        private const string AppFoto = "GEOMUN_FOTO";
        private static readonly Autodesk.AutoCAD.Colors.Color CorFoto;

        // --- Nuvem E57 (medição de objetos no viewer 3D) ---
        // Camadas separadas — cada uma liga/desliga sozinha.
        private const string CamLinhas = "Bubbles E57 - Linhas Medidas";

        private const string CamAreas = "Bubbles E57 - Áreas Medidas";
        private const string CamPontos = "Bubbles E57 - Pontos Medidos";
        /// <summary>
        /// Queue&lt;T&gt; is not synchronized, so everything that enqueues or dequeues measurements
        /// must run on one thread or share a lock.
        /// </summary>
        public static readonly Queue<System.Tuple<string, Autodesk.AutoCAD.Geometry.Point3d[]>> FilaMedicoes;
        private static string? _e57Atual, _dataAtual, _viewerAtual;

        // ---------------- Cadastro de árvores ----------------

        private const string LayerCadastro = "GEOM_CADASTRO_ARVORES";

        private const string TituloEnvio = "Enviar ao Portal";

        private const double AreaGrandeHa = 5.0;

        // ---- Ficha na planta ----
        private static readonly List<KeyValuePair<ObjectId, FichaPlanta>> _fidsPendentes;

        // ---- Marcador do Tour Virtual ----
        private static MarcadorPosicao? _mkSv;
        private static bool _svEventos;
        private static double _svRumo;
        private const string CamadaTourFotos = "Tour Virtual Local - Fotos";
        private const string CamadaTourRota = "Tour Virtual Local - Rota";
        private static readonly string[] CamadasTourAntigas;
        private const string AppTour = "GEOMUN_TOUR";

        private static readonly CadColor CorBolhaTour;

        private static List<FotoTour> _tourFotos;
        private static string _tourPasta;
        private static MarcadorPosicao? _mkTv;
        private static bool _tvEventos;
        private const string LayerVegPortal = "GEOM_VEG_PORTAL";
        private static readonly System.Net.Http.HttpClient HttpVeg;
        private const int MN = 21;
        private const double MT = 20.0;
        private static string? _tbPasta;
        private static string? _tbCaso;
        private static readonly Dictionary<string, string> _tbAlternate;
        private static System.Threading.SynchronizationContext? _tbContexto;
        private static int _tbThread;
        private static readonly System.Diagnostics.Stopwatch _tbRelogio;
        private static int _tbNuvensNoCaso;
        private static readonly System.Globalization.CultureInfo T3Ci;
        /// <summary>
        /// These values match the Win32 SendInput mouse-event flags: move 0x1, middle button down
        /// 0x20 and up 0x40, wheel 0x800, and absolute coordinates 0x8000.
        /// </summary>
        private const uint MeMove = 1u;
        private const uint MeMeioDesce = 32u;
        private const uint MeMeioSobe = 64u;
        private const uint MeRoda = 2048u;
        private const uint MeAbsoluto = 32768u;
        /// <summary>
        /// TeSobe belongs to the keyboard-input flag field and MeEsqDesce to the mouse-input flag
        /// field, which is why both can be 2 without clashing.
        /// </summary>
        private const uint TeSobe = 2u;
        private const uint MeEsqDesce = 2u;
        private const uint MeEsqSobe = 4u;

        private static Autodesk.AutoCAD.Geometry.Point3d _orbCentro;
        private static string _orbNome;

        /// <summary>
        /// PostMessageW queues the message and returns at once without waiting for the target
        /// window to process it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        private static extern bool TbPostMessage(nint h, int msg, nint w, nint l);

        /// <summary>
        /// The callback delegate passed here must stay reachable for the whole call, or the garbage
        /// collector can free it while native code still calls it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool TbEnumWindows(TbEnumProc cb, nint l);

        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        private static extern int TbClasse(nint h, System.Text.StringBuilder s, int n);

        [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
        private static extern int TbTextoJanela(nint h, System.Text.StringBuilder s, int n);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool TbVisivel(nint h);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool TbShowWindow(nint h, int cmd);

        [DllImport("user32.dll", EntryPoint = "MoveWindow")]
        private static extern bool TbMover(nint h, int x, int y, int w, int hh, bool repintar);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool TbGetWindowRect(nint h, out TbRect r);

        /// <summary>
        /// This SendMessageW binding marshals lParam as a StringBuilder so the window can write
        /// text into it; the buffer needs enough capacity before the call.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
        private static extern nint TbItemCombo(nint h, int msg, nint w, System.Text.StringBuilder l);

        [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
        private static extern bool TbEnumFilhas(nint pai, TbEnumProc cb, nint l);

        /// <summary>
        /// A second SendMessageW binding to the same export passes lParam as a read-only Unicode
        /// string, which suits messages that send text into a control.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
        private static extern nint TbSetText(nint h, int msg, nint w, string l);

        [DllImport("user32.dll", EntryPoint = "SendInput")]
        private static extern uint NvSendInput(uint n, NvEntrada[] e, int tam);

        [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
        private static extern nint NvWindowFromPoint(NvPonto p);

        /// <summary>
        /// Same GetWindowRect export as TbGetWindowRect, declared with the RECT struct for the Nv
        /// helpers.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool NvGetWindowRect(nint h, out RECT r);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint NvPid(nint h, out uint pid);

        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        private static extern int NvClasse(nint h, System.Text.StringBuilder sb, int n);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool NvPorNaFrente(nint h);

        [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
        private static extern int NvMetrica(int i);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern nint NvFrente();

        /// <summary>
        /// AttachThreadInput shares input state between two thread ids, such as one from NvPid and
        /// one from NvThreadAtual; an attach made with true has to be undone with false.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "AttachThreadInput")]
        private static extern bool NvAnexarEntrada(uint de, uint para, bool anexar);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint NvThreadAtual();

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(nint h, out RECT r);

        /// <summary>
        /// PrintWindow draws the window into the device context given by hdc, so the caller owns
        /// creating and releasing that context.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PrintWindow")]
        private static extern bool PrintWindow(nint h, nint hdc, uint flags);

        [CommandMethod("GMATUALIZAR")]
        public void AtualizarPlugin()
        {
            Atualizacao.Abrir(null);
        }

        /// <summary>
        /// Resolved on every access, so it follows the drawing that is active at that moment; with
        /// no open document the Editor access throws NullReferenceException.
        /// </summary>
        private static Editor Ed =>
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

        // ---- GMSC : define o SISTEMA de coordenadas do desenho (CRS). ----
        [CommandMethod("GMSC")]
        public void SistemaCoordenadas()
        {
            // Any failure, including one from the form or the XData write, reaches Erro instead of
            // propagating out of the command.
            try {
                if (!LicencaGuarda.Ok()) return;

                // Null means the drawing has no stored georeference yet; the form then opens on
                // CrsCatalog.CodigoPadrao.
                var atual = XDataHelper.LerGeoref();
                Crs crs;
                // Cancelling the dialog returns before anything is written, so the stored record
                // stays unchanged.
                using (var form = new CrsForm(atual?.Epsg ?? CrsCatalog.CodigoPadrao))
                    if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK) return;
                    else crs = form.Selecionado;

                // Mantém a transformação local que já estivesse definida; só troca o CRS.
                var g = atual ?? new GeorefTransform();
                // Only Epsg is overwritten, so the offset, rotation and scale from GMTRANSF
                // survive a change of system.
                g.Epsg = crs.Codigo;
                XDataHelper.GravarGeoref(g);

                Ed.WriteMessage($"\nGeoMunicípios · sistema de coordenadas do desenho: EPSG:{crs.Codigo} — {crs.Nome}");
                // The extra line appears only when the kept transform is not the identity, telling
                // the user the local transform is still in effect.
                Ed.WriteMessage(g.EhIdentidade
                    ? "\n"
                    : "\n  (mantida a transformação local já definida)\n");
            }
            catch (System.Exception e) { Erro(e); }
        }

        // ---- GMTRANSF : define a TRANSFORMAÇÃO do desenho para o sistema escolhido
        //                 (Nenhuma | 2 pontos | Offset). Mantém o EPSG (GMSC). ----
        [CommandMethod("GMTRANSF")]
        public void Transformacao()
        {
            if (!LicencaGuarda.Ok()) return;
            // With no stored record, a fresh transform supplies the EPSG shown in the prompts and
            // copied onto the result.
            var atual = XDataHelper.LerGeoref() ?? new GeorefTransform();
            var crs = CrsCatalog.Buscar(atual.Epsg);

            var op = new PromptKeywordOptions(
                $"\nTransformação do desenho para EPSG:{atual.Epsg} [Nenhuma/2Pontos/Offset]: ",
                "Nenhuma 2Pontos Offset");
            // Pressing Enter at the prompt selects 2Pontos.
            op.Keywords.Default = "2Pontos";
            var r = Ed.GetKeywords(op);
            if (r.Status != PromptStatus.OK) return;

            GeorefTransform det;
            switch (r.StringResult) {
                case "Nenhuma":
                    // Nenhuma stores a fresh transform, which removes any earlier offset, rotation
                    // or scale.
                    det = new GeorefTransform();
                    break;
                case "Offset": {
                    var ox = Ed.GetDouble("\nOffset X (mundo - desenho): ");
                    var oy = Ed.GetDouble("\nOffset Y: ");
                    if (ox.Status != PromptStatus.OK || oy.Status != PromptStatus.OK) return;
                    det = new GeorefTransform { OffsetX = ox.Value, OffsetY = oy.Value };
                    break;
                }
                // Two drawing points paired with their world E/N values define the transform;
                // DeDoisPontos does the calculation.
                default: { // "2 pontos"
                    var p1 = Ed.GetPoint("\nPonto 1 no desenho: ");
                    if (p1.Status != PromptStatus.OK) return;
                    var e1 = Ed.GetDouble($"\nE (leste, EPSG:{atual.Epsg}) do ponto 1: ");
                    var n1 = Ed.GetDouble($"\nN (norte, EPSG:{atual.Epsg}) do ponto 1: ");
                    var p2 = Ed.GetPoint("\nPonto 2 no desenho: ");
                    if (p2.Status != PromptStatus.OK) return;
                    var e2 = Ed.GetDouble("\nE (leste) do ponto 2: ");
                    var n2 = Ed.GetDouble("\nN (norte) do ponto 2: ");
                    if (e1.Status != PromptStatus.OK || n1.Status != PromptStatus.OK ||
                        e2.Status != PromptStatus.OK || n2.Status != PromptStatus.OK) return;
                    det = GeorefTransform.DeDoisPontos(
                        (p1.Value.X, p1.Value.Y), (e1.Value, n1.Value),
                        (p2.Value.X, p2.Value.Y), (e2.Value, n2.Value));
                    break;
                }
            }
            // Each branch builds a new transform, so the stored EPSG is copied onto it before
            // saving; that keeps the system chosen by GMSC.
            det.Epsg = atual.Epsg;
            XDataHelper.GravarGeoref(det);
            Ed.WriteMessage($"\nGeoMunicípios · EPSG:{atual.Epsg} — {crs?.Nome ?? "(desconhecido)"}");
            // Rotation is stored in radians and shown in degrees; for example, π/2 prints as
            // 90.0000°.
            Ed.WriteMessage(det.EhIdentidade
                ? "\n  desenho em coordenadas de mundo (sem transformação)\n"
                : $"\n  offset X {det.OffsetX:F3} · offset Y {det.OffsetY:F3} · " +
                  $"rotação {det.Rotacao * 180.0 / System.Math.PI:F4}° · escala {det.Escala:F6}\n");
        }

        // Compatibilidade: GMGEOREF abre o formulário de SISTEMA de coordenadas; a
        // transformação local é o comando GMTRANSF.
        [CommandMethod("GMGEOREF")]
        public void Georef()
        {
            if (!LicencaGuarda.Ok()) return;
            // SistemaCoordenadas runs the licence check again itself.
            SistemaCoordenadas();
        }

        // ---- GMSCVER : mostra o sistema atual do desenho ----
        [CommandMethod("GMSCVER")]
        public void VerSistemaCoordenadas()
        {
            if (!LicencaGuarda.Ok()) return;
            var g = XDataHelper.LerGeoref();
            // A null record means neither GMSC nor GMTRANSF has written a georeference to this
            // drawing.
            if (g == null) {
                Ed.WriteMessage("\nNenhum sistema definido. Use \"Sistema de Coordenadas\" na faixa GeoMunicípios.\n");
                return;
            }
            // An EPSG code that CrsCatalog does not know still prints, with "(desconhecido)" as
            // its name.
            var crs = CrsCatalog.Buscar(g.Epsg);
            Ed.WriteMessage($"\nGeoMunicípios · EPSG:{g.Epsg} — {crs?.Nome ?? "(desconhecido)"}" +
                            $"\n  Offset X: {g.OffsetX:F3}   Offset Y: {g.OffsetY:F3}" +
                            $"\n  Rotação: {g.Rotacao * 180.0 / System.Math.PI:F4}°   Escala: {g.Escala:F6}\n");
        }

        // ---- GMCONECTAR : login ----
        [CommandMethod("GMCONECTAR")]
        public void Conectar()
        {
            if (!LicencaGuarda.Ok()) return;
            using (var f = new LoginForm())
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f);
        }

        // ---- GMCACHE : abre o gerenciador de cache ----
        [CommandMethod("GMCACHE")]
        public void Cache()
        {
            if (!LicencaGuarda.Ok()) return;
            using (var f = new CacheForm())
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f);
        }

        // ---- GMCORES : aplica as cores das malhas como material ----
        [CommandMethod("GMCORES")]
        public void Cores()
        {
            if (!LicencaGuarda.Ok()) return;
            // Materials are applied to GEOM_MESH and to both mesh layers listed below, and the
            // object and colour counts are summed across the three calls.
            var (objetos, cores) = MaterialCores.Aplicar("GEOM_MESH");
            foreach (var camada in new[] { BlocoMalha.Camada, MalhaEdicao.CamadaRecorte })
            {
                var (noModelo, coresModelo) = MaterialCores.Aplicar(camada);
                objetos += noModelo; cores += coresModelo;
            }
            // Rendering is forced only when at least one object received a material.
            if (objetos == 0) {
                Ed.WriteMessage($"\nNenhum objeto em GEOM_MESH*, \"{BlocoMalha.Camada}\" ou \"{MalhaEdicao.CamadaRecorte}\".\n");
                return;
            }
            Ed.WriteMessage($"\n✔ {cores} cores aplicadas como material em {objetos} objetos.\n");
            MaterialCores.ForcarRenderizacao();
        }

        // ---- GMOCULTAR ----
        [CommandMethod("GMOCULTAR")]
        public void Ocultar()
        {
            try {
                if (!LicencaGuarda.Ok()) return;
                using (var f = new OcultarForm())
                    Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f);
            }
            catch (System.Exception e) { Erro(e); }
        }

        // ---- GMMAPADIN : liga/desliga/remove os mapas dinâmicos ----
        [CommandMethod("GMMAPADIN")]
        public void MapaDinamicoAlternar()
        {
            if (!LicencaGuarda.Ok()) return;
            // Stops before prompting when the drawing has no dynamic map.
            if (MapaDinamico.Quantidade == 0) {
                Ed.WriteMessage("\nNenhum mapa dinâmico no desenho. Traga uma camada raster com o modo \"Dinâmico\" no catálogo.\n");
                return;
            }
            var op = new PromptKeywordOptions(
                $"\nMapa dinâmico ({MapaDinamico.Quantidade} camada(s)) [Ligar/Desligar/Remover]: ",
                "Ligar Desligar Remover");
            // The default keyword is the opposite of the current state, so pressing Enter toggles
            // the map.
            op.Keywords.Default = MapaDinamico.Ativo ? "Desligar" : "Ligar";
            var r = Ed.GetKeywords(op);
            if (r.Status != PromptStatus.OK) return;

            switch (r.StringResult) {
                case "Desligar":
                    MapaDinamico.Desligar();
                    Ed.WriteMessage("\nMapa dinâmico pausado — a imagem atual permanece.\n");
                    return;
                case "Remover":
                    MapaDinamico.Limpar();
                    Ed.WriteMessage("\nMapas dinâmicos removidos do desenho.\n");
                    return;
                default:
                    MapaDinamico.Ligar();
                    Ed.WriteMessage("\nMapa dinâmico ativo — a imagem acompanha o zoom.\n");
                    return;
            }
        }

        private static void ZoomExtensao()
        {
            // SendStringToExecute queues the command to run after the current one ends. The
            // leading dot calls the built-in ZOOM even if it has been redefined, the underscores
            // use the English names in any language version, and the trailing space acts as Enter.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                .SendStringToExecute("._ZOOM _E ", true, false, false);
        }

        // Grava o world file (.pgw) ao lado do PNG.
        private static void EscreverWorldFile(string png, GalmeRen.VelbeLia.Core.Models.Bbox bbox, int largura, int altura)
        {
            // Ground size of one pixel on each axis; for example, a bbox 1000 m wide rendered at
            // 2000 px gives 0.5 m. A width or height of 0 divides a double by zero and writes
            // Infinity instead of throwing.
            double px = (bbox.MaxX - bbox.MinX) / largura;
            double py = (bbox.MaxY - bbox.MinY) / altura;
            // Invariant culture keeps the decimal point a dot in locales such as pt-BR, which use
            // a comma.
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // The six world-file lines are x pixel size, two rotation terms, negative y pixel
            // size, then the centre of the upper-left pixel. For bbox X 0–1000, Y 0–500 at
            // 2000×1000 px that gives 0.5, 0, 0, -0.5, 0.25, 499.75.
            System.IO.File.WriteAllLines(System.IO.Path.ChangeExtension(png, ".pgw"), new[] {
                px.ToString(ci), "0", "0", (-py).ToString(ci),
                (bbox.MinX + px / 2.0).ToString(ci), (bbox.MaxY - py / 2.0).ToString(ci) });
        }

        // ---- GM3DAREA : escolhe a área e a qualidade do modelo 3D já escolhido ----
        [CommandMethod("GM3DAREA")]
        public async void Modelo3DArea()
        {
            // Because the method is async void, this try/catch is the only thing that catches
            // exceptions thrown after the awaits below.
            try {
                if (!LicencaGuarda.Ok()) return;
                if (!Conferir()) return;

                var ds = _g3dDs;
                if (ds == null) {
                    Ed.WriteMessage("\n⚠ Escolha o modelo primeiro: rode \"Modelo 3D\".");
                    return;
                }
                // CacheNs and LerGeoref run before the area prompt, so the georeference they
                // return governs how AoiHelper reads the picked area.
                CacheNs(ds);
                var georef = LerGeoref();
                var aoi = AoiHelper.Pedir(Ed, georef, true);
                if (aoi == null) return;

                // The cloud municipality is looked up only when the drawing's EPSG is 31982; for
                // any other code, null is passed to Modelo3DCore.
                string? munNuvem = georef.Epsg == 31982
                    ? await MunicipioNuvemNoLocal(aoi.Bbox, true, true)
                    : null;

                Ed.WriteMessage($"\nÁrea: {aoi.Bbox.AreaHa:F2} ha  ({aoi.Bbox.MaxX - aoi.Bbox.MinX:F0} × {aoi.Bbox.MaxY - aoi.Bbox.MinY:F0} m · " +
                                $"E {aoi.Bbox.MinX:F0}–{aoi.Bbox.MaxX:F0}  N {aoi.Bbox.MinY:F0}–{aoi.Bbox.MaxY:F0})");
                // Areas over 50 ha continue only if the user answers Yes; closing or answering No
                // ends the command without downloading.
                if (aoi.Bbox.AreaHa > 50.0 &&
                    Mensagem.Mostrar(null,
                        $"A área tem {aoi.Bbox.AreaHa:F1} ha. O servidor traz a malha (os triângulos são " +
                        "limitados por qualidade), mas áreas muito grandes deixam a navegação no CAD mais pesada.\n\nContinuar?",
                        "GeoMunicípios — área grande", Mensagem.Tipo.Aviso, true) != System.Windows.Forms.DialogResult.Yes)
                    return;

                double nativa = 0.0;
                // A failed request and a null answer both leave nativa at 0.0, which is then
                // passed to QualidadeForm.Nivel and to the form.
                try { nativa = (await PluginApp.Api.MeshNativaAsync(PluginApp.MunicipioAtual, ds.Pk)).GetValueOrDefault(); }
                catch { nativa = 0.0; }

                // When texture from the tileset is off or planning throws, blocos stays 0 and
                // novos stays -1, a value no successful count can produce.
                int blocos = 0, novos = -1;
                if (CadInfo.TexturaDoTileset) {
                    try {
                        List<PlanoBlocos.Bloco> plano = PlanoFoto(ds, aoi.Bbox, QualidadeForm.Nivel("foto", nativa));
                        blocos = plano.Count;
                        novos = plano.Count(b => b.Novo);
                    }
                    catch (System.Exception ex) { Diag.M("PlanoFoto falhou: " + ex.Message); }
                }

                string detalhe;
                double alvoM;
                // The dialog is disposed before the download starts, so detalhe and alvoM are
                // copied out first.
                using (var q = new QualidadeForm(aoi.Bbox.AreaHa, nativa, blocos, novos)) {
                    if (q.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    detalhe = q.Detalhe;
                    alvoM = q.AlvoM;
                }
                await Modelo3DCore(georef, detalhe, ds, alvoM, munNuvem, aoi);
            }
            catch (System.Exception e) { Erro(e); }
        }

        // Classifica a origem de uma falha na foto: servidor, rede, disco ou CAD.
        private static string OrigemFalhaFoto(System.Exception ex)
        {
            // Checks run in order and the first match wins. Because && binds tighter than ||, the
            // "Job falhou" prefix test applies only to InvalidOperationException.
            if (ex is TrabalhoPerdidoException || ex is ApiHttpException || ex is AoiForaDoLimiteException
                || ex is System.InvalidOperationException && ex.Message.StartsWith("Job falhou", System.StringComparison.Ordinal))
                return "servidor";
            // An HttpRequestException counts as a network failure whether it was thrown directly
            // or wrapped as the inner exception.
            if (ex is System.Net.Http.HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException
                || ex.InnerException is System.Net.Http.HttpRequestException)
                return "rede";
            // IOException cannot be separated into local disk or network share, so it gets the
            // combined label.
            if (ex is System.IO.IOException)
                return "disco/rede";
            // Anything not matched above is attributed to the CAD side.
            return "CAD";
        }

        private async Task CarregarVetor(DatasetGeoNode ds, GeorefTransform georef, int epsg, bool comEstilos = true)
        {
            // Capabilities may be null, and then the extent is null and passed to the WFS request
            // as is.
            var bbox = PluginApp.Capabilities?.Extensao(ds.Alternate, epsg);
            Ed.WriteMessage("\n  baixando " + (ds.Titulo ?? ds.Alternate) + " (WFS)...");
            List<Feature> features = await PluginApp.Wfs.GetFeaturesAsync(PluginApp.MunicipioAtual, ds.Alternate, bbox, epsg, 20000);
            // An empty result returns before any snapshot or entity is created.
            if (features.Count == 0)
            {
                Ed.WriteMessage(" (sem feições)");
                return;
            }
            EstiloCamada estilo = null;
            if (comEstilos)
            {
                // The SLD client is created on first use and kept on PluginApp for later calls;
                // any failure in creating it or fetching the style leaves estilo null, and the
                // vectors are drawn without a server style.
                try { if (PluginApp.Sld == null) PluginApp.Sld = new SldClient(PluginApp.Auth, null); estilo = await PluginApp.Sld.ObterAsync(ds.Alternate); }
                catch { }
            }
            // The features are stored in the session snapshot before the entities are created.
            PluginApp.Sessao.AdicionarSnapshot(features);
            int n = GeoJsonFactory.CriarVetores(features, georef, estilo);
            // n can differ from the feature count, so both numbers are reported.
            Ed.WriteMessage($" {features.Count} feições, {n} entidades" + (estilo != null ? " (estilo do servidor)" : ""));
        }
    }
}
