/*
 * Defines the plugin's GM* commands for ZWCAD: choosing the drawing's coordinate system and local
 * transform, reporting it, opening the login, cache and hide dialogs, applying mesh colours,
 * toggling dynamic maps, and fetching a 3D mesh limited to a chosen area. Every command first
 * calls LicencaGuarda.Ok and stops if it fails. It then either opens a modal form or prompts
 * through the active document's Editor. GMSC, GMTRANSF, GMSCVER and GM3DAREA share the
 * georeference stored in the drawing, read with XDataHelper.LerGeoref and written with
 * GravarGeoref. GM3DAREA also needs the static _g3dDs to have been set by an earlier model choice.
 * It then chains the area prompt, an optional cloud-municipality lookup, the quality dialog and
 * Modelo3DExecutar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>Comandos GM* do plugin.</summary>
    public partial class Comandos
    {
        /// <summary>Modelo 3D escolhido por último (usado pelo GM3DAREA).</summary>
        private static GalmeRen.VelbeLia.Core.Api.DatasetGeoNode _g3dDs;
        internal static bool SemJanelas;
        internal static int TesteCancelarAposBlocos;
        internal static int TestePerderJob;
        private const long OrcamentoLote3dMs = 700L;
        private static Func<bool?> _pendente3d;
        private static TaskCompletionSource<bool?> _lote3d;
        private static DatasetGeoNode _g3dnpDs;
        private static string _g3dnpMunNuvem;
        private static System.Exception _falhaTiles3d;
        private static List<NuvemPublicada> _nuvensPub;
        private static DateTime _nuvensPubEm;
        private static DeliveryApiClient _nuvensPubDe;
        private const string CamadaLimite3d = "GEOM_LIMITE_3D";
        /// <summary>
        /// Holds per-document state weakly keyed by the Document, so an entry does not keep a
        /// closed drawing alive and is dropped once that document is collected.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ZwSoft.ZwCAD.ApplicationServices.Document, EstadoNuvem> _nuvemPorDesenho = new System.Runtime.CompilerServices.ConditionalWeakTable<ZwSoft.ZwCAD.ApplicationServices.Document, EstadoNuvem>();
        private static readonly Dictionary<string, string> _camadasClasse;
        private static Queue<KeyValuePair<string, string>> _filaNuvem;
        private static ZwSoft.ZwCAD.ApplicationServices.Document _docNuvem;
        private static List<string> _visiveisNuvem;
        private static HashSet<long> _handlesAntesNuvem;
        private static string _camadaNuvemAtual;
        private static readonly Dictionary<string, int[]> _coresClasse;
        private static GalmeRen.VelbeLia.ZWCAD.Ui.ProgressoTarefa _escopoTarefa;
        private const int VigiaJobMs = 300000; // 5 min
        private const string CamadaFotos = "Fotos (Bubbles E57)";
        private const string CamadaNuvemE57 = "Nuvem de Pontos E57";
        private const string AppFoto = "GEOMUN_FOTO";
        private static readonly ZwSoft.ZwCAD.Colors.Color CorFoto;
        private const string CamLinhas = "Bubbles E57 - Linhas Medidas";
        private const string CamAreas = "Bubbles E57 - Áreas Medidas";
        private const string CamPontos = "Bubbles E57 - Pontos Medidos";
        public static readonly Queue<Tuple<string, Point3d[]>> FilaMedicoes;
        private static string _e57Atual;
        private static string _dataAtual;
        private static string _viewerAtual;
        private const string LayerCadastro = "GEOM_CADASTRO_ARVORES";
        private const string TituloEnvio = "Enviar ao Portal";
        private const double AreaGrandeHa = 5d;
        private static readonly List<KeyValuePair<ZwSoft.ZwCAD.DatabaseServices.ObjectId, FichaPlanta>> _fidsPendentes;
        private static MarcadorPosicao _mkSv;
        private static bool _svEventos;
        private static double _svRumo;
        private const string CamadaTourFotos = "Tour Virtual Local - Fotos";
        private const string CamadaTourRota = "Tour Virtual Local - Rota";
        private static readonly string[] CamadasTourAntigas;
        private const string AppTour = "GEOMUN_TOUR";
        private static readonly ZwSoft.ZwCAD.Colors.Color CorBolhaTour;
        private static List<GalmeRen.VelbeLia.ZWCAD.Ui.FotoTour> _tourFotos;
        private static string _tourPasta;
        private static MarcadorPosicao _mkTv;
        private static bool _tvEventos;
        private const string LayerVegPortal = "GEOM_VEG_PORTAL";
        private static readonly System.Net.Http.HttpClient HttpVeg;
        private static string _tbPasta;
        private static string _tbCaso;
        private static readonly Dictionary<string, string> _tbAlternate;
        private static System.Threading.SynchronizationContext _tbContexto;
        private static int _tbThread;
        private static readonly System.Diagnostics.Stopwatch _tbRelogio;
        private static int _tbNuvensNoCaso;
        private static readonly CultureInfo T3Ci;
        /// <summary>
        /// These constants have the values of the Win32 SendInput flags: mouse move, middle button
        /// down and up, wheel, absolute coordinates, left button down and up, and key-up. They are
        /// named so the input-building code reads without raw numbers.
        /// </summary>
        private const uint MeMove = 1u;
        private const uint MeMeioDesce = 32u;
        private const uint MeMeioSobe = 64u;
        private const uint MeRoda = 2048u;
        private const uint MeAbsoluto = 32768u;
        private const uint TeSobe = 2u;
        private const uint MeEsqDesce = 2u;
        private const uint MeEsqSobe = 4u;
        private static Point3d _orbCentro;
        private static string _orbNome;

        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        private static extern bool TbPostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool TbEnumWindows(TbEnumProc cb, IntPtr l);

        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        private static extern int TbClasse(IntPtr h, StringBuilder s, int n);

        [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
        private static extern int TbTextoJanela(IntPtr h, StringBuilder s, int n);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool TbVisivel(IntPtr h);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool TbShowWindow(IntPtr h, int cmd);

        [DllImport("user32.dll", EntryPoint = "MoveWindow")]
        private static extern bool TbMover(IntPtr h, int x, int y, int w, int hh, bool repintar);

        /// <summary>
        /// GetWindowRect is imported three times with different out struct types (TbRect here, RECT
        /// in NvGetWindowRect and GetWindowRect). Every variant fills the window's screen
        /// rectangle.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool TbGetWindowRect(IntPtr h, out TbRect r);

        /// <summary>
        /// SendMessageW is imported twice. Here the last parameter marshals as a writable
        /// StringBuilder so a control can copy text into it. In TbSetText it marshals as a
        /// read-only string.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
        private static extern IntPtr TbItemCombo(IntPtr h, int msg, IntPtr w, StringBuilder l);

        [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
        private static extern bool TbEnumFilhas(IntPtr pai, TbEnumProc cb, IntPtr l);

        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
        private static extern IntPtr TbSetText(IntPtr h, int msg, IntPtr w, string l);

        [DllImport("user32.dll", EntryPoint = "SendInput")]
        private static extern uint NvSendInput(uint n, NvEntrada[] e, int tam);

        [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
        private static extern IntPtr NvWindowFromPoint(NvPonto p);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool NvGetWindowRect(IntPtr h, out RECT r);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint NvPid(IntPtr h, out uint pid);

        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        private static extern int NvClasse(IntPtr h, StringBuilder sb, int n);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool NvPorNaFrente(IntPtr h);

        [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
        private static extern int NvMetrica(int i);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr NvFrente();

        [DllImport("user32.dll", EntryPoint = "AttachThreadInput")]
        private static extern bool NvAnexarEntrada(uint de, uint para, bool anexar);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint NvThreadAtual();

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(IntPtr h, out RECT r);

        [DllImport("user32.dll", EntryPoint = "PrintWindow")]
        private static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);

        [CommandMethod("GMATUALIZAR")]
        public void AtualizarPlugin()
        {
            Atualizacao.Abrir(null);
        }

        /// <summary>
        /// Resolved on every access, so it always follows the document active at that moment. With
        /// no active document, reading .Editor on the null document throws.
        /// </summary>
        private static Editor Ed => ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

        /// <summary>
        /// GMSC: lets the user pick an EPSG code and stores it in the drawing. Any offset, rotation
        /// and scale already set are kept.
        /// </summary>
        [CommandMethod("GMSC")]
        public void SistemaCoordenadas()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                var atual = XDataHelper.LerGeoref();
                GalmeRen.VelbeLia.Core.Crs.Crs crs;
                // The dialog opens on the stored EPSG, or on 31982 when the drawing has none yet.
                using (var form = new GalmeRen.VelbeLia.ZWCAD.Ui.CrsForm(atual?.Epsg ?? 31982))
                {
                    // Cancelling the dialog returns before anything is written, so the drawing's
                    // georeference stays unchanged.
                    if (ZwSoft.ZwCAD.ApplicationServices.Application.ShowModalDialog((System.Windows.Forms.Form)form) != System.Windows.Forms.DialogResult.OK) return;
                    crs = form.Selecionado;
                }
                // Only Epsg is replaced on an existing transform. That is why the second message
                // says the local transformation was kept when the transform is not identity.
                var georef = atual ?? new GeorefTransform();
                georef.Epsg = crs.Codigo;
                XDataHelper.GravarGeoref(georef);
                Ed.WriteMessage($"\nGeoMunicípios · sistema de coordenadas do desenho: EPSG:{crs.Codigo} — {crs.Nome}");
                Ed.WriteMessage(georef.EhIdentidade ? "\n" : "\n  (mantida a transformação local já definida)\n");
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>
        /// GMTRANSF: replaces the drawing's local transform (none, two control points or a plain
        /// offset) while keeping the stored EPSG. A drawing with no georeference starts from a
        /// fresh GeorefTransform.
        /// </summary>
        [CommandMethod("GMTRANSF")]
        public void Transformacao()
        {
            if (!LicencaGuarda.Ok()) return;
            var atual = XDataHelper.LerGeoref() ?? new GeorefTransform();
            var crs = GalmeRen.VelbeLia.Core.Crs.CrsCatalog.Buscar(atual.Epsg);
            var opcoes = new PromptKeywordOptions($"\nTransformação do desenho para EPSG:{atual.Epsg} [Nenhuma/2Pontos/Offset]: ", "Nenhuma 2Pontos Offset");
            // Pressing Enter chooses the two-point fit.
            opcoes.Keywords.Default = "2Pontos";
            var escolha = Ed.GetKeywords(opcoes);
            if (escolha.Status != PromptStatus.OK) return;

            GeorefTransform nova;
            switch (escolha.StringResult)
            {
                case "2Pontos":
                {
                    // Only the two point picks return at once on cancel. The four coordinate
                    // statuses are checked together after all four have been asked.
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
                    // Each pair matches a drawing point (X, Y) to its world easting and northing.
                    // DeDoisPontos derives the transform from the two pairs.
                    nova = GeorefTransform.DeDoisPontos((p1.Value.X, p1.Value.Y), (e1.Value, n1.Value), (p2.Value.X, p2.Value.Y), (e2.Value, n2.Value));
                    break;
                }
                case "Offset":
                {
                    var ox = Ed.GetDouble("\nOffset X (mundo - desenho): ");
                    var oy = Ed.GetDouble("\nOffset Y: ");
                    if (ox.Status != PromptStatus.OK || oy.Status != PromptStatus.OK) return;
                    // The offset is entered as world minus drawing, so a drawing point (10, 20)
                    // with offsets (500000, 7000000) maps to (500010, 7000020) if no other term
                    // applies.
                    nova = new GeorefTransform { OffsetX = ox.Value, OffsetY = oy.Value };
                    break;
                }
                default:
                    // "Nenhuma" and any other keyword fall here and store a transform built with
                    // default values.
                    nova = new GeorefTransform();
                    break;
            }
            // A newly built transform does not carry the EPSG. Without copying it here, saving
            // would lose the coordinate system chosen by GMSC.
            nova.Epsg = atual.Epsg;
            XDataHelper.GravarGeoref(nova);
            Ed.WriteMessage($"\nGeoMunicípios · EPSG:{atual.Epsg} — {crs?.Nome ?? "(desconhecido)"}");
            // Rotation is stored in radians and shown in degrees. For example, π/6 prints as
            // 30.0000°.
            Ed.WriteMessage(nova.EhIdentidade
                ? "\n  desenho em coordenadas de mundo (sem transformação)\n"
                : $"\n  offset X {nova.OffsetX:F3} · offset Y {nova.OffsetY:F3} · " + $"rotação {nova.Rotacao * 180d / Math.PI:F4}° · escala {nova.Escala:F6}\n");
        }

        /// <summary>
        /// GMGEOREF is an alias that runs GMSC. The licence is therefore checked here and again
        /// inside SistemaCoordenadas.
        /// </summary>
        [CommandMethod("GMGEOREF")]
        public void Georef()
        {
            if (!LicencaGuarda.Ok()) return;
            SistemaCoordenadas();
        }

        [CommandMethod("GMSCVER")]
        public void VerSistemaCoordenadas()
        {
            if (!LicencaGuarda.Ok()) return;
            // Null means the drawing never had a coordinate system saved. In that case the user is
            // pointed to the ribbon instead of being shown default values.
            var georef = XDataHelper.LerGeoref();
            if (georef == null)
            {
                Ed.WriteMessage("\nNenhum sistema definido. Use \"Sistema de Coordenadas\" na faixa GeoMunicípios.\n");
                return;
            }
            // An EPSG code missing from the catalogue still reports the numbers, with
            // "(desconhecido)" in place of the name.
            var crs = GalmeRen.VelbeLia.Core.Crs.CrsCatalog.Buscar(georef.Epsg);
            Ed.WriteMessage($"\nGeoMunicípios · EPSG:{georef.Epsg} — {crs?.Nome ?? "(desconhecido)"}"
                + $"\n  Offset X: {georef.OffsetX:F3}   Offset Y: {georef.OffsetY:F3}"
                + $"\n  Rotação: {georef.Rotacao * 180d / Math.PI:F4}°   Escala: {georef.Escala:F6}\n");
        }

        [CommandMethod("GMCONECTAR")]
        public void Conectar()
        {
            if (!LicencaGuarda.Ok()) return;
            using (var form = new GalmeRen.VelbeLia.ZWCAD.Ui.LoginForm())
                ZwSoft.ZwCAD.ApplicationServices.Application.ShowModalDialog((System.Windows.Forms.Form)form);
        }

        [CommandMethod("GMCACHE")]
        public void Cache()
        {
            if (!LicencaGuarda.Ok()) return;
            using (var form = new GalmeRen.VelbeLia.ZWCAD.Ui.CacheForm())
                ZwSoft.ZwCAD.ApplicationServices.Application.ShowModalDialog((System.Windows.Forms.Form)form);
        }

        [CommandMethod("GMCORES")]
        public void Cores()
        {
            if (!LicencaGuarda.Ok()) return;
            // Aplicar returns how many objects were coloured and how many distinct colours were
            // applied. With zero objects the render refresh is skipped.
            var (objetos, cores) = MaterialCores.Aplicar("GEOM_MESH");
            if (objetos == 0)
            {
                Ed.WriteMessage("\nNenhum objeto em GEOM_MESH*.\n");
                return;
            }
            Ed.WriteMessage($"\n✔ {cores} cores aplicadas como material em {objetos} objetos.\n");
            MaterialCores.ForcarRenderizacao();
        }

        [CommandMethod("GMOCULTAR")]
        public void Ocultar()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                using (var form = new GalmeRen.VelbeLia.ZWCAD.Ui.OcultarForm())
                    ZwSoft.ZwCAD.ApplicationServices.Application.ShowModalDialog((System.Windows.Forms.Form)form);
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        [CommandMethod("GMMAPADIN")]
        public void MapaDinamicoAlternar()
        {
            if (!LicencaGuarda.Ok()) return;
            if (MapaDinamico.Quantidade == 0)
            {
                Ed.WriteMessage("\nNenhum mapa dinâmico no desenho. Traga uma camada raster com o modo \"Dinâmico\" no catálogo.\n");
                return;
            }
            // The prompt shows how many dynamic layers exist. The default keyword is the opposite
            // of the current state, so pressing Enter toggles the map.
            var opcoes = new PromptKeywordOptions($"\nMapa dinâmico ({MapaDinamico.Quantidade} camada(s)) [Ligar/Desligar/Remover]: ", "Ligar Desligar Remover");
            opcoes.Keywords.Default = MapaDinamico.Ativo ? "Desligar" : "Ligar";
            var escolha = Ed.GetKeywords(opcoes);
            if (escolha.Status != PromptStatus.OK) return;
            switch (escolha.StringResult)
            {
                case "Desligar":
                    MapaDinamico.Desligar();
                    Ed.WriteMessage("\nMapa dinâmico pausado — a imagem atual permanece.\n");
                    break;
                case "Remover":
                    MapaDinamico.Limpar();
                    Ed.WriteMessage("\nMapas dinâmicos removidos do desenho.\n");
                    break;
                // Only "Ligar" reaches the default branch, because the prompt accepts only the
                // three keywords.
                default:
                    MapaDinamico.Ligar();
                    Ed.WriteMessage("\nMapa dinâmico ativo — a imagem acompanha o zoom.\n");
                    break;
            }
        }

        private static void ZoomExtensao()
        {
            // The zoom is queued as command text, so it runs after the current command returns
            // rather than inside it. Nothing happens when no document is active.
            ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("._ZOOM _E ", true, false, false);
        }

        /// <summary>
        /// Writes the PNG's world file (.pgw beside it): pixel width, two zero rotation terms,
        /// negative pixel height because image rows go downwards, then the centre of the top-left
        /// pixel.
        /// </summary>
        private static void EscreverWorldFile(string png, Bbox bbox, int largura, int altura)
        {
            // Example: a bbox of X 1000–1100 and Y 2000–2050 at 200×100 px gives px = py = 0.5.
            // The last two lines are then 1000.25 and 2049.75. A zero width or height divides in
            // double and yields infinity, not an exception.
            double px = (bbox.MaxX - bbox.MinX) / largura;
            double py = (bbox.MaxY - bbox.MinY) / altura;
            // Invariant culture keeps a dot as the decimal separator whatever the machine's
            // regional settings are.
            var ci = CultureInfo.InvariantCulture;
            File.WriteAllLines(Path.ChangeExtension(png, ".pgw"), new[]
            {
                px.ToString(ci), "0", "0", (-py).ToString(ci),
                (bbox.MinX + px / 2d).ToString(ci), (bbox.MaxY - py / 2d).ToString(ci)
            });
        }

        /// <summary>GM3DAREA — a malha 3D do modelo escolhido, só no perímetro definido.</summary>
        [CommandMethod("GM3DAREA")]
        public async void Modelo3DArea()
        {
            // The whole body sits in try because, in an async void command, no caller awaits the
            // task to observe an exception.
            try
            {
                if (!LicencaGuarda.Ok()) return;
                if (!Conferir()) return;
                // _g3dDs is filled when a model is chosen with the "Modelo 3D" command. Without it
                // the command only warns.
                var ds = _g3dDs;
                if (ds == null) { Ed.WriteMessage("\n⚠ Escolha o modelo primeiro: rode \"Modelo 3D\"."); return; }
                CacheNs(ds);
                var georef = LerGeoref();
                var aoi = AoiHelper.Pedir(Ed, georef, true);
                // A null area means the user cancelled the perimeter prompt.
                if (aoi == null) return;
                // The cloud municipality is looked up only for EPSG 31982. For other systems null
                // is passed on to Modelo3DExecutar.
                string munNuvem = georef.Epsg == 31982
                    ? await MunicipioNuvemNoLocal(aoi.Bbox, temColecao: true, preferirAgoraAdesivo: true)
                    : null;
                Ed.WriteMessage($"\nÁrea: {aoi.Bbox.AreaHa:F2} ha  ({aoi.Bbox.MaxX - aoi.Bbox.MinX:F0} × {aoi.Bbox.MaxY - aoi.Bbox.MinY:F0} m · E {aoi.Bbox.MinX:F0}–{aoi.Bbox.MaxX:F0}  N {aoi.Bbox.MinY:F0}–{aoi.Bbox.MaxY:F0})");
                // Areas above 50 ha need explicit confirmation. Any answer other than Yes,
                // including closing the message, aborts.
                if (aoi.Bbox.AreaHa > 50 && GalmeRen.VelbeLia.ZWCAD.Ui.Mensagem.Mostrar(null,
                    $"A área tem {aoi.Bbox.AreaHa:F1} ha. O servidor traz a malha (os triângulos são " +
                    "limitados por qualidade), mas áreas muito grandes deixam a navegação no CAD mais pesada.\n\n" +
                    "Continuar?", "GeoMunicípios — área grande",
                    GalmeRen.VelbeLia.ZWCAD.Ui.Mensagem.Tipo.Aviso, true) != System.Windows.Forms.DialogResult.Yes) return;

                // Any failure, or a null result, leaves nativaRaiz at 0. The error is swallowed so
                // the quality dialog still opens.
                double nativaRaiz = 0; try { nativaRaiz = await PluginApp.Api.MeshNativaAsync(PluginApp.MunicipioAtual, ds.Pk) ?? 0; }
                catch { }

                // blocosCobertos stays -1 when the photo plan is not computed, either because the
                // texture does not come from the tileset or because PlanoFoto failed. Otherwise it
                // counts the blocks marked Novo out of blocosPlano.
                int blocosPlano = 0, blocosCobertos = -1;
                if (CadInfo.TexturaDoTileset)
                    try
                    {
                        var blocos = PlanoFoto(ds, aoi.Bbox, GalmeRen.VelbeLia.ZWCAD.Ui.QualidadeForm.Nivel("foto", nativaRaiz));
                        blocosPlano = blocos.Count;
                        blocosCobertos = blocos.Count(b => b.Novo);
                    }
                    catch (System.Exception ex) { Diag.M("PlanoFoto falhou: " + ex.Message); }

                string detalhe; double alvo;
                using (var q = new GalmeRen.VelbeLia.ZWCAD.Ui.QualidadeForm(aoi.Bbox.AreaHa, nativaRaiz, blocosPlano, blocosCobertos))
                {
                    // Cancelling the quality dialog returns before anything is downloaded.
                    // Otherwise its detail level and target in metres drive the fetch.
                    if (q.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    detalhe = q.Detalhe; alvo = q.AlvoM;
                }
                await Modelo3DExecutar(ds, aoi, detalhe, alvo, munNuvem, georef);
            }
            catch (System.Exception ex) { Erro(ex); }
        }
    }
}
