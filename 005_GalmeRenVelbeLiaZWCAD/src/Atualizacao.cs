using System;
using ZwSoft.ZwCAD.ApplicationServices;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Application = ZwSoft.ZwCAD.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    // Auto-atualização do plugin no ZWCAD: consulta as versões publicadas e oferece a atualização num diálogo.
    public static class Atualizacao
    {
        /// <summary>
        /// Created once per session; CadInfo.Configurar runs first, before the client is built.
        /// </summary>
        static readonly AtualizacaoClient _cli = Criar();

        static AtualizacaoClient Criar()
        {
            CadInfo.Configurar();
            return new AtualizacaoClient();
        }

        static volatile Manifesto? _pendente;
        static volatile bool _concluido; // a consulta em segundo plano terminou (ou falhou)
        static bool _inscrito; // inscrito no Application.Idle
        static string? _adiadaNestaSessao; // versão que o usuário pediu "depois" — uma caixa por versão por sessão basta

        // A pasta de onde esta cópia do plugin foi carregada. Best-effort.
        public static string? PastaPlugin
        {
            get { try { return System.IO.Path.GetDirectoryName(typeof(Atualizacao).Assembly.Location); } catch { return null; } }
        }

        // A versão em uso, lida da pasta do plugin carregado.
        public static string? VersaoEmUso => AtualizacaoClient.VersaoEmExecucao(PastaPlugin);

        // A pasta do GalmeRen.VelbeLia.Loader em carga, se houver; senão a pasta do plugin, ou null quando o plugin
        // foi carregado a partir da pasta de versões.
        public static string? PastaFabrica
        {
            get
            {
                try
                {
                    foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                        if (!a.IsDynamic && string.Equals(a.GetName().Name, "GalmeRen.VelbeLia.Loader", StringComparison.OrdinalIgnoreCase))
                        {
                            var p = System.IO.Path.GetDirectoryName(a.Location);
                            if (!string.IsNullOrEmpty(p)) return p;
                        }
                }
                catch { }
                var carregar = PastaPlugin;
                // A plugin loaded from inside the versions folder is an installed update, not the
                // factory copy, so no factory folder is reported.
                if (!string.IsNullOrEmpty(carregar) && carregar.StartsWith(AtualizacaoClient.PastaVersoes, StringComparison.OrdinalIgnoreCase)) return null;
                return carregar;
            }
        }

        // A versão do plugin presente na pasta da fábrica. null = ainda não se sabe.
        public static string? VersaoFabrica
        {
            get
            {
                var f = PastaFabrica;
                if (string.IsNullOrEmpty(f) || !System.IO.File.Exists(System.IO.Path.Combine(f, AtualizacaoClient.NomeDllPlugin))) return null;
                var v = AtualizacaoClient.VersaoEmExecucao(f);
                // "0.0.0" is treated as an unreadable version and reported as unknown.
                return v == "0.0.0" ? null : v;
            }
        }

        // Chamada ao abrir o ZWCAD: consulta em segundo plano e agenda o aviso para a próxima ociosidade. Falhar = silêncio.
        public static void VerificarNoInicio()
        {
            try
            {
                // The flag keeps repeated startup calls from attaching the handler twice.
                if (!_inscrito) { Application.Idle += AoFicarOcioso; _inscrito = true; }
                Task.Run(async () =>
                {
                    // ConfigureAwait(false): a continuação não volta para o contexto de UI
                    try
                    {
                        var m = await _cli.ObterManifestoAsync().ConfigureAwait(false);
                        var nova = m?.MaisNova;
                        var usando = AtualizacaoClient.Parse(VersaoEmUso);
                        // The manifest is kept only when both versions parse and the published one
                        // is strictly newer; equal, older or unparsable versions schedule nothing.
                        if (nova != null && usando != null && nova.Numero > usando) _pendente = m; // agenda (diálogo adiado até o Idle)
                    }
                    catch { /* silencioso */ }
                    finally { _concluido = true; }
                });
            }
            catch { }
        }

        // Evento Idle (ocioso): abre o diálogo e desinscreve — é só uma vez por sessão.
        static void AoFicarOcioso(object? s, EventArgs e)
        {
            var m = _pendente;
            if (m == null)
            { // checagem terminou sem nova versão → desinscreve e sai
                // Stay subscribed until the background check has finished; an Idle that arrives
                // before the result is known must not drop the only chance to announce it.
                if (_concluido && _inscrito) { Application.Idle -= AoFicarOcioso; _inscrito = false; }
                return;
            }
            // Clear the pending manifest and unsubscribe before opening the modal dialog, so an
            // Idle raised while the dialog is open cannot announce or open it a second time.
            _pendente = null;
            if (_inscrito) { Application.Idle -= AoFicarOcioso; _inscrito = false; } // desinscreve, para só abrir o diálogo 1x
            try
            {
                var nova = m.MaisNova;
                // A version the user postponed in this session is not announced again.
                if (nova != null && string.Equals(nova.Versao, _adiadaNestaSessao, StringComparison.OrdinalIgnoreCase)) return;
                var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\n  [GeoMunicípios] Nova versão disponível: {nova?.Versao} (em uso: {VersaoEmUso}). Botão \"Atualizações\" na aba GeoMunicípios.\n");
                Abrir(m); // abre o diálogo com o manifesto já em mãos
            }
            catch { }
        }

        // Diálogo de atualização; se m == null, consulta o servidor antes (erro → mensagem amigável).
        public static void Abrir(Manifesto? m = null)
        {
            try
            {
                if (m == null)
                {
                    try
                    {
                        // Task.Run keeps the asynchronous call off the UI context, so the blocking
                        // Wait below cannot deadlock on a continuation that needs this thread.
                        var t = Task.Run(() => _cli.ObterManifestoAsync());
                        bool ok;
                        try { ok = t.Wait(20000); }
                        catch (AggregateException ae) when (ae.InnerException != null) { throw ae.InnerException; }
                        // After 20 s the background task is left running; its result is simply
                        // ignored.
                        if (!ok) throw new TimeoutException("O servidor de atualizações não respondeu em 20 s.");
                        m = t.Result;
                    }
                    catch (ManifestoAusenteException)
                    {
                        Mensagem.Mostrar(null, $"Ainda não há atualização publicada para o ZWCAD.\n\nVocê está com a versão {VersaoEmUso}, a mais recente disponível.", "Atualizações", Mensagem.Tipo.Info);
                        return;
                    }
                    catch (Exception ex)
                    {
                        Entidades.Diag.M("Atualizacao: manifesto: " + ex);
                        Mensagem.Mostrar(null, "Não consegui consultar as versões publicadas.\n\n" + ex.Message + "\n\nVerifique a conexão com a internet e tente de novo.", "Atualizações", Mensagem.Tipo.Aviso);
                        return;
                    }
                }
                using var dlg = new AtualizacaoForm(m!, VersaoEmUso, VersaoFabrica);
                if (Application.ShowModalDialog(dlg) != System.Windows.Forms.DialogResult.OK)
                    _adiadaNestaSessao = m!.MaisNova?.Versao; // "depois": não volta a avisar desta versão nesta sessão
            }
            catch (Exception ex)
            {
                // Last resort: errors go to the command line, and a failure there is swallowed so
                // the CAD never sees an exception from this path.
                try { Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n[GeoMunicípios] atualizações: " + ex.Message + "\n"); } catch { }
            }
        }
    }
}
