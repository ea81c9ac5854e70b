using System;
using System.IO;
using System.Reflection;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.ZWCAD.Ui;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>Verificação de versões publicadas e abertura da janela de atualizações.</summary>
    public static class Atualizacao
    {
        static AtualizacaoClient Criar()
        {
            // The configuration runs before the client is constructed, because the static field
            // below is initialized through this method when the class is first used.
            CadInfo.Configurar();
            return new AtualizacaoClient();
        }
        readonly static AtualizacaoClient _cli = Criar();

        public static string PastaPlugin
        {
            get
            {
                // If the location can't be read, the exception is swallowed and the result is
                // null. Callers treat null as an unknown folder.
                try { return Path.GetDirectoryName(typeof(Atualizacao).Assembly.Location); }
                catch { return null; }
            }
        }

        public static string VersaoEmUso { get { return AtualizacaoClient.VersaoEmExecucao(PastaPlugin); } }

        // =====================================================================
        // PastaFabrica: a do loader SE ele já está carregado; senão a do plugin, salvo se
        //   ela fica dentro de PastaVersoes. VersaoFabrica ⇒ null = desconhecida.
        // =====================================================================
        static volatile Manifesto _pendente;        // manifesto com versão nova, à espera do Idle
        static volatile bool      _concluido;       // a consulta em BG já terminou
        static bool               _inscrito;        // o Idle está inscrito
        static string             _adiadaNestaSessao;

        public static string PastaFabrica
        {
            get
            {
                // 1) Se o loader de fábrica já está carregado, a pasta dele é A DE FÁBRICA.
                try
                {
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // Dynamic assemblies have no file location, so they are skipped before
                        // Location is read.
                        if (a.IsDynamic) continue;
                        if (!string.Equals(a.GetName().Name, "GalmeRen.VelbeLia.Loader", StringComparison.OrdinalIgnoreCase)) continue;
                        string pasta = Path.GetDirectoryName(a.Location);
                        if (!string.IsNullOrEmpty(pasta)) return pasta;
                    }
                }
                catch { }
                // 2) Senão, a pasta do plugin, salvo se ele foi carregado de uma pasta de versões
                //   da autoatualização.
                string d = PastaPlugin;
                if (!string.IsNullOrEmpty(d)
                    && d.StartsWith(AtualizacaoClient.PastaVersoes, StringComparison.OrdinalIgnoreCase)) return null;
                return d;
            }
        }

        public static string VersaoFabrica
        {
            get
            {
                string f = PastaFabrica;
                if (string.IsNullOrEmpty(f)
                    || !File.Exists(Path.Combine(f, AtualizacaoClient.NomeDllPlugin))) return null;
                string v = AtualizacaoClient.VersaoEmExecucao(f);
                // "0.0.0" is treated as no readable version, and it is reported as null, meaning
                // unknown.
                return (v == "0.0.0") ? null : v;
            }
        }

        // =====================================================================
        // CHECAGEM PASSIVA (chamada uma vez no carregamento do plugin; fail-soft)
        //   inscreve o Idle e consulta o manifesto em background; havendo versão nova,
        //   o Idle avisa no prompt e abre a janela.
        // =====================================================================
        public static void VerificarNoInicio()
        {
            try
            {
                // The flag prevents the same handler from being subscribed twice when this method
                // is called again.
                if (!_inscrito)
                {
                    Bricscad.ApplicationServices.Application.Idle += AoFicarOcioso;
                    _inscrito = true;
                }
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        Manifesto m = await _cli.ObterManifestoAsync().ConfigureAwait(false);
                        VersaoPublicada ult = (m == null) ? null : m.MaisNova;
                        Version usada = AtualizacaoClient.Parse(VersaoEmUso);
                        // A version is pending only when both versions parse and the published one
                        // is strictly greater. A null manifest, a failed parse or an equal version
                        // leave _pendente empty.
                        if (ult != null && usada != null && ult.Numero > usada) _pendente = m;
                    }
                    catch { }
                    finally { _concluido = true; }
                });
            }
            catch { }
        }

        static void AoFicarOcioso(object s, EventArgs e)
        {
            Manifesto m = _pendente;
            if (m == null)
            {
                // An empty check is the only time the handler unsubscribes itself. It waits for
                // _concluido so it isn't dropped before the background query has had a chance to
                // set _pendente.
                if (_concluido && _inscrito) { Bricscad.ApplicationServices.Application.Idle -= AoFicarOcioso; _inscrito = false; }
                return;
            }
            // The manifest is cleared and the handler unsubscribed before the window opens. The
            // window is modal and pumps messages, so Idle can fire again; doing this first keeps
            // it to one window and one notice.
            _pendente = null;
            if (_inscrito) { Bricscad.ApplicationServices.Application.Idle -= AoFicarOcioso; _inscrito = false; }
            try
            {
                VersaoPublicada ult = m.MaisNova;
                // A version closed without OK stays quiet for the rest of the session. A newer
                // version than the deferred one still gets the notice.
                if (ult != null && string.Equals(ult.Versao, _adiadaNestaSessao, StringComparison.OrdinalIgnoreCase)) return; // já adiada nesta sessão, não repetir
                Editor ed = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\n  [GeoMunicípios] Nova versão disponível: " + (ult?.Versao) + " (em uso: " + VersaoEmUso + "). Botão \"Atualizações\" na aba GeoMunicípios.\n");
            }
            catch { /* sem Editor: a janela abre mesmo assim */ }
            Abrir(m);
        }

        /// <summary>Abre a janela de atualizações. Aceita o manifesto já recebido (passivo) ou busca.</summary>
        public static void Abrir(Manifesto m = null)
        {
            try
            {
                if (m == null)
                {
                    try { var t = System.Threading.Tasks.Task.Run(() => _cli.ObterManifestoAsync());
                          bool pronto;
                          // The wait is capped at 20000 ms, so an unresponsive server blocks the
                          // CAD program for at most 20 s. An AggregateException is unwrapped so
                          // the catches below see the original type, such as
                          // ManifestoAusenteException.
                          try { pronto = t.Wait(20000); }
                          catch (AggregateException ae) when (ae.InnerException != null) { throw ae.InnerException; }
                          if (!pronto) throw new TimeoutException("O servidor de atualizações não respondeu em 20 s.");
                          m = t.Result; }
                    catch (ManifestoAusenteException) { Mensagem.Mostrar(null, "Ainda não há atualização publicada para o BricsCAD.\n\nVocê está com a versão " + VersaoEmUso + ", a mais recente disponível.", "Atualizações", Mensagem.Tipo.Info); return; }
                    catch (Exception e) { Entidades.Diag.M("Atualizacao: manifesto: " + e); Mensagem.Mostrar(null, "Não consegui consultar as versões publicadas.\n\n" + e.Message + "\n\nVerifique a conexão com a internet e tente de novo.", "Atualizações", Mensagem.Tipo.Aviso); return; }
                }
                using (AtualizacaoForm f = new AtualizacaoForm(m, VersaoEmUso, VersaoFabrica))
                {
                    // Any result other than OK records the newest version as deferred, and the
                    // passive check then skips it.
                    if (Bricscad.ApplicationServices.Application.ShowModalDialog(f) != System.Windows.Forms.DialogResult.OK)
                        _adiadaNestaSessao = m.MaisNova?.Versao;
                }
            }
            catch (Exception e) { try { Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n[GeoMunicípios] atualizações: " + e.Message + "\n"); } catch { } }
        }
    }
}
