using System.Collections.Generic;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Cache;
using GalmeRen.VelbeLia.Core.Edicao;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>
    /// Ponto de entrada do plug-in no ZWCAD.
    /// O ZWCAD abre a classe que implementa IExtensionApplication ao carregar o DLL.
    /// </summary>
    public class PluginApp : ZwSoft.ZwCAD.Runtime.IExtensionApplication
    {
        // Identificador publico do aplicativo no servidor de autenticacao.
        public const string OAuthClientId = "YOUR_OAUTH_CLIENT_ID";

        /// <summary>
        /// Clients and session state are static and shared by every command. AplicarSessao replaces
        /// them together under _travaSessao, so replace them there rather than one at a time.
        /// </summary>
        public static GeoNodeAuthClient Auth { get; set; }
        public static DeliveryApiClient Api { get; set; }
        public static WfsClient Wfs { get; set; }
        /// <summary>Catálogo GeoNode.</summary>
        public static GeoNodeCatalogClient Catalogo { get; set; }
        /// <summary>Leitor de Capabilities WMS/WMTS.</summary>
        public static WmsCapabilitiesClient Capabilities { get; set; }
        /// <summary>Cliente WMTS.</summary>
        public static WmtsClient Wmts { get; set; }
        /// <summary>Cliente do catálogo SLD.</summary>
        public static SldClient Sld { get; set; }
        /// <summary>O que o catálogo listou, para escolher o que baixar.</summary>
        public static List<DatasetGeoNode> Datasets { get; set; }
        /// <summary>Quem pode editar o que.</summary>
        public static PerfilAcesso Perfil { get; set; }

        public static SessaoEdicao Sessao { get; set; }
        public static string MunicipioAtual { get; set; }
        public static string UrlAtual { get; set; }

        /// <summary>Caminho da API do GeoMunicípios, montado com a base da URL atual.</summary>
        public static string UrlDeliveryApi =>
            !string.IsNullOrEmpty(UrlAtual) ? UrlAtual + CaminhoDeliveryApi : CaminhoDeliveryApi;
        /// <summary>Caminho da API de Entrega, somado ao endereço do servidor.</summary>
        public const string CaminhoDeliveryApi = "/geopdg-api";

        /// <summary>
        /// The cache manager is created once, when the type loads, and is never replaced. CacheForm
        /// changes only its root folder.
        /// </summary>
        public static CacheManager Cache { get; } = new CacheManager();

        // Numero da conexao atual. Cada nova conexao soma 1 e guarda o proprio numero: so a
        // conexao cujo numero ainda e o atual aplica a sessao, assim uma tentativa antiga
        // nao sobrescreve uma nova.
        private static int _conexao;
        private static readonly object _travaSessao = new object();

        /// <summary>
        /// Returns this connection's number for the later AplicarSessao call. Interlocked keeps the
        /// numbers unique when two connections start at once.
        /// </summary>
        public static int NovaConexao()
        {
            return System.Threading.Interlocked.Increment(ref _conexao);
        }

        /// <summary>
        /// Aplica varias secoes da sessao de uma vez, SO se esta conexao ainda for a atual.
        /// </summary>
        public static bool AplicarSessao(int geracao, GeoNodeAuthClient auth, string urlBase,
            string municipio, GeoNodeCatalogClient catalogo, List<DatasetGeoNode> datasets,
            PerfilAcesso perfil)
        {
            // Taking the same lock as GuardarDatasets means a dataset list is never stored against
            // a catalog that is halfway through being replaced.
            lock (_travaSessao)
            {
                // A connection that started later has already taken a higher number. This one is
                // stale, so it changes nothing and returns false.
                if (geracao != System.Threading.Volatile.Read(ref _conexao))
                {
                    return false;
                }
                // The assignment order matters. Api and Wfs are built from urlBase and auth just
                // set, and Sessao needs the new Wfs, so Wfs must be assigned before Sessao.
                Auth = auth;
                UrlAtual = urlBase;
                MunicipioAtual = municipio;
                Api = new DeliveryApiClient(urlBase + CaminhoDeliveryApi, auth);
                Wfs = new WfsClient(urlBase + "/geoserver/wfs", auth);
                Catalogo = catalogo;
                Capabilities = new WmsCapabilitiesClient(auth);
                Wmts = new WmtsClient(auth);
                Sessao = new SessaoEdicao(municipio, Wfs);
                Datasets = datasets;
                Perfil = perfil;
                return true;
            }
        }

        /// <summary>
        /// Guarda a lista vinda do catálogo — mas SÓ se o cliente ainda for o atual.
        /// </summary>
        public static void GuardarDatasets(GeoNodeCatalogClient origem, List<DatasetGeoNode> lista)
        {
            lock (_travaSessao)
            {
                // Compares by reference. A list fetched by a catalog client that a newer session
                // has since replaced is dropped, and a null origin is always dropped.
                if (origem != null && origem == Catalogo)
                {
                    Datasets = lista;
                }
            }
        }

        /// <summary>
        /// Roda uma vez ao carregar o DLL: inicia a licença, a aba na faixa de opções,
        /// a API LISP e a conexão automática.
        /// </summary>
        public void Initialize()
        {
            // Runs first, before the license check, auto-connect or update check can make any
            // network call.
            GalmeRen.VelbeLia.Core.Api.Rede.GarantirTls();
            CadInfo.Configurar();
            // The log delegates are set before GestorLicenca, AutoConexao and Atualizacao run, so
            // messages written during startup reach Diag.
            GalmeRen.VelbeLia.Core.Auth.GeoNodeAuthClient.Log =
                m => GalmeRen.VelbeLia.ZWCAD.Entidades.Diag.M(m);
            GalmeRen.VelbeLia.Core.Api.AtualizacaoClient.Log =
                m => GalmeRen.VelbeLia.ZWCAD.Entidades.Diag.M(m);
            // With no open document, ed is null and the banner and license messages are skipped;
            // startup still continues.
            var ed = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument?.Editor;
            ed?.WriteMessage(
                "\n──────────────────────────────────────────────" +
                $"\n  GeoMunicípios {Atualizacao.VersaoEmUso} · GalmeRen — GeoMunicípios" +
                "\n  Aba \"GeoMunicípios\" na faixa de opções" +
                "\n  GMSC · GMCONECTAR · GMCAMADAS · GM3D · GMNUVEM · GMVETORES" +
                "\n──────────────────────────────────────────────\n");
            // Iniciar runs before Permitido and Motivo are read, so the message shows the result
            // of this start.
            GalmeRen.VelbeLia.ZWCAD.Licenciamento.GestorLicenca.Iniciar();
            ed?.WriteMessage(GalmeRen.VelbeLia.ZWCAD.Licenciamento.GestorLicenca.Permitido
                ? $"\n  Licença: {GalmeRen.VelbeLia.ZWCAD.Licenciamento.GestorLicenca.Motivo}\n"
                : $"\n  LICENÇA: {GalmeRen.VelbeLia.ZWCAD.Licenciamento.GestorLicenca.Motivo}\n"
                  + "  Use o botão \"Licença\" (GMLICENCA).\n");
            GalmeRen.VelbeLia.ZWCAD.Ribbon.RibbonBuilder.Iniciar();
            LispApi.Registrar();
            GalmeRen.VelbeLia.ZWCAD.Entidades.DestaqueFoto.Ligar();
            // Connecting and the update check come last, after the ribbon and LISP API are
            // registered.
            AutoConexao.TentarNoInicio();
            Atualizacao.VerificarNoInicio();
        }

        public void Terminate()
        {
            // Each call has its own try, so a failure in one does not skip the next and nothing is
            // thrown back to ZWCAD.
            try { GalmeRen.VelbeLia.ZWCAD.Entidades.MapaTiles.Desligar(); } catch { }
            try { GalmeRen.VelbeLia.ZWCAD.Licenciamento.GestorLicenca.Parar(); } catch { }
        }
    }
}
