using System;
using System.IO;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Aplic = Autodesk.AutoCAD.ApplicationServices.Application;
using CadCore = Autodesk.AutoCAD.ApplicationServices.Core;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>
    /// Atualização do plugin: compara a versão em uso com a publicada no servidor,
    /// avisa quando há versão nova e abre a janela de atualizações.
    /// </summary>
    public static class Atualizacao
    {
        /// <summary>
        /// Built once, on first use of the class; CadInfo.Configurar runs before the client exists,
        /// so the client is created with the CAD information already set.
        /// </summary>
        private static readonly AtualizacaoClient _cli = Criar();

        private static AtualizacaoClient Criar()
        {
            CadInfo.Configurar();
            return new AtualizacaoClient();   // servidor padrão
        }

        /// <summary>Pasta onde está o Plugin em uso.</summary>
        public static string PastaPlugin
        {
            get { try { return Path.GetDirectoryName(typeof(Atualizacao).Assembly.Location); } catch { return null; } }
        }

        /// <summary>Versão em execução, lida da pasta do Plugin.</summary>
        public static string VersaoEmUso => AtualizacaoClient.VersaoEmExecucao(PastaPlugin);

        /// <summary>
        /// Pasta da imagem instalada: a do Loader, se ele estiver carregado no AppDomain;
        /// senão a pasta do Plugin, desde que ela não esteja dentro da pasta de versões
        /// (aí devolve null).
        /// </summary>
        public static string PastaFabrica
        {
            get
            {
                try
                {
                    foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (!a.IsDynamic && string.Equals(a.GetName().Name, "GalmeRen.VelbeLia.Loader", StringComparison.OrdinalIgnoreCase))
                        {
                            var pastaLoader = Path.GetDirectoryName(a.Location);
                            if (!string.IsNullOrEmpty(pastaLoader)) return pastaLoader;
                        }
                    }
                }
                catch { }
                // Loader não estava carregado — usar a pasta do Plugin,
                // SÓ se ela não estiver dentro da pasta de versões.
                var pasta = PastaPlugin;
                // A plugin loaded from inside the versions folder is a downloaded copy, not the
                // installed image, so no factory folder is reported and VersaoFabrica becomes
                // null.
                if (!string.IsNullOrEmpty(pasta) && pasta.StartsWith(AtualizacaoClient.PastaVersoes, StringComparison.OrdinalIgnoreCase)) return null;
                return pasta;
            }
        }

        /// <summary>Versão da imagem instalada (lida da pasta dela); null se não há DLL do plugin lá ou a versão é desconhecida.</summary>
        public static string VersaoFabrica
        {
            get
            {
                var p = PastaFabrica;
                if (string.IsNullOrEmpty(p) || !File.Exists(Path.Combine(p, AtualizacaoClient.NomeDllPlugin))) return null;
                var v = AtualizacaoClient.VersaoEmExecucao(p);
                // "0.0.0" is what VersaoEmExecucao is treated as returning when the version can't
                // be read, so it becomes null instead of a real version.
                return v == "0.0.0" ? null : v;
            }
        }

        /// <summary>
        /// Written on a thread-pool task and read on the CAD thread in the Idle handler; volatile
        /// so the handler sees the manifest and the completion flag without extra locking.
        /// </summary>
        private static volatile Manifesto _pendente;
        private static volatile bool _concluido;        // a verificação já rodou (achou nada, achou outra coisa ou falhou)
        /// <summary>
        /// Only touched on the CAD thread (subscription and the Idle handler), so it is not
        /// volatile; it keeps the handler from being attached twice when the check runs again.
        /// </summary>
        private static bool _inscrito;
        private static string _adiadaNestaSessao;

        /// <summary>
        /// Busca o manifesto num Task (rede); se chega versão nova, o aviso fica
        /// pendente e abre no próximo momento ocioso do CAD — no máx. 1 vez por sessão.
        /// Se nem chega a verificar, tudo segue como antes.
        /// </summary>
        public static void VerificarNoInicio()
        {
            try
            {
                if (!_inscrito)
                {
                    CadCore.Application.Idle += AoFicarOcioso;
                    _inscrito = true;
                }

                // The network runs off the CAD thread so start-up isn't blocked; failures are
                // swallowed and _concluido still becomes true, which lets the Idle handler
                // unsubscribe.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var m = await _cli.ObterManifestoAsync().ConfigureAwait(false);
                        var nova = m?.MaisNova;
                        var emUso = AtualizacaoClient.Parse(VersaoEmUso);
                        // Only a strictly newer version is queued; if either side fails to parse
                        // there is no notice.
                        if (nova != null && emUso != null && nova.Numero > emUso)
                            _pendente = m;
                    }
                    catch { } // sem internet: segue como estava
                    finally { _concluido = true; }
                });
            }
            catch { }
        }

        private static void AoFicarOcioso(object s, EventArgs e)
        {
            var m = _pendente;
            // Idle can fire before the task finishes, so an empty pending slot alone is no reason
            // to unsubscribe.
            if (m == null)                                  // nada pendente NESTE momento…
            {
                // …mas se a verificação já terminou e o gancho segue aí, desliga.
                if (_concluido && _inscrito) { CadCore.Application.Idle -= AoFicarOcioso; _inscrito = false; }
                return;
            }
            // Cleared and unsubscribed before the dialog opens, because the modal window itself
            // produces more Idle events that would otherwise reopen it.
            _pendente = null;                   // 1 aviso só por sessão
            if (_inscrito) { CadCore.Application.Idle -= AoFicarOcioso; _inscrito = false; }
            try
            {
                var nova = m.MaisNova;
                // Comparing against the version the user postponed keeps a later check in the same
                // session from showing the same version again.
                if (nova != null && string.Equals(nova.Versao, _adiadaNestaSessao, StringComparison.OrdinalIgnoreCase))
                    return;                             // o usuário já mandou essa versão "depois"

                var doc = CadCore.Application.DocumentManager.MdiActiveDocument;
                doc?.Editor.WriteMessage($"\n  [GeoMunicípios] Nova versão disponível: {nova?.Versao} (em uso: {VersaoEmUso}). Botão \"Atualizações\" na aba GeoMunicípios.\n");
                Abrir(m);
            }
            catch { }
        }

        /// <summary>
        /// Janela de atualizações.
        /// </summary>
        /// <param name="m">já obtido no Idle (sem chamar o servidor de novo); null = busca agora.</param>
        public static void Abrir(Manifesto m = null)
        {
            try
            {
                if (m == null)
                {
                    // Espera no máx. 20 s pelo manifesto; sem resposta, avisa e desiste.
                    try
                    {
                        // Task.Run keeps the async call from resuming on the CAD thread, which
                        // Wait would block, so the 20 s wait cannot deadlock.
                        var tarefa = Task.Run(() => _cli.ObterManifestoAsync());
                        bool respondeu;
                        try
                        {
                            // On a timeout the task keeps running in the background; its result is
                            // dropped.
                            respondeu = tarefa.Wait(20000);
                        }
                        catch (AggregateException ae) when (ae.InnerException != null)
                        {
                            // Unwrapping lets ManifestoAusenteException reach its own catch below
                            // instead of arriving as AggregateException.
                            throw ae.InnerException;
                        }
                        if (!respondeu)
                            throw new TimeoutException("O servidor de atualizações não respondeu em 20 s.");
                        // The task has already finished here, so Result does not block.
                        m = tarefa.Result;
                    }
                    catch (ManifestoAusenteException)
                    {
                        // Ninguém publicou nada (primeira implantação): não é erro do usuário.
                        Mensagem.Mostrar(null, $"Ainda não há atualização publicada para o AutoCAD.\n\nVocê está com a versão {VersaoEmUso}, a mais recente disponível.", "Atualizações", Mensagem.Tipo.Info, false);
                        return;
                    }
                    catch (Exception ex)
                    {
                        Diag.M("Atualizacao: manifesto: " + ex);
                        Mensagem.Mostrar(null, $"Não consegui consultar as versões publicadas.\n\n{ex.Message}\n\nVerifique a conexão com a internet e tente de novo.", "Atualizações", Mensagem.Tipo.Aviso, false);
                        return;
                    }
                }

                using (var form = new AtualizacaoForm(m, VersaoEmUso, VersaoFabrica))
                {
                    // Any result other than OK, including closing the window, counts as "Depois"
                    // and records that version for the session.
                    if (Aplic.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK)
                        _adiadaNestaSessao = m.MaisNova?.Versao;   // "Depois": não abre de novo até sair outra versão
                }
            }
            catch (Exception ex)
            {
                // The inner try keeps a failure while writing the message, such as no active
                // document, from escaping into the CAD.
                try { CadCore.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n[GeoMunícipios] atualizações: {ex.Message}\n".Replace("GeoMunícipios", "GeoMunicípios")); } catch { }
            }
        }
    }
}
