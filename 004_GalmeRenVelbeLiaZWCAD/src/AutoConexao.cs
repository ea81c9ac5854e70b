using System;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Geometry;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD;


namespace GalmeRen.VelbeLia.ZWCAD
{
    // Login automático ao iniciar, com as credenciais que o usuário já
    // salvou. Roda fora da thread principal (Task.Run). O resultado
    // (catálogo, sessão) é publicado em PluginApp pelo próprio Conectar.
    internal static class AutoConexao
    {
        public static void TentarNoInicio()
        {
            // Without a licence, no automatic login is attempted.
            if (!GestorLicenca.Permitido) return;
            if (!LerSalvo(out var url, out var usuario, out var senha)) return;
            // This call does not wait for the login and swallows its errors. The result appears
            // only through PluginApp.
            Task.Run(async () => { try { await Conectar(url, usuario, senha); } catch { } });
        }

        // Segunda tentativa, sob demanda, com espera real do login: roda em
        // thread de pool e espera até 25 s, sem janela para o usuário digitar.
        // Retorna se uma sessão está conectada ao fim.
        public static bool TentarAgora()
        {
            if (!GestorLicenca.Permitido) return false;
            if (PluginApp.Auth != null && PluginApp.Auth.EstaConectado) return true;
            if (!LerSalvo(out var url, out var usuario, out var senha)) return false;
            try
            {
                // The async lambda is unwrapped, so Wait covers the whole login. A timeout does
                // not stop Conectar, which may still finish and publish its session later. The
                // caller's thread is blocked meanwhile.
                if (!Task.Run(() => Conectar(url, usuario, senha)).Wait(25000))
                {
                    AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                        "\n⚠ Reconexão automática: o servidor não respondeu em 25 s.\n");
                    return false;
                }
            }
            catch (Exception e)
            {
                // AggregateException -> InnerException.
                var err = (e as AggregateException)?.InnerException ?? e;
                Entidades.Diag.M($"AutoConexao.TentarAgora: {err}");
                AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\n⚠ Reconexão automática falhou: {err.Message}\n");
                return false;
            }
            // This reports whatever session is current, which may come from a connection started
            // elsewhere.
            return PluginApp.Auth?.EstaConectado ?? false;
        }

        static bool LerSalvo(out string url, out string usuario, out string senha)
        {
            // Every false return leaves all three outputs null.
            url = usuario = senha = null;
            try
            {
                var cred = Credenciais.Ler();
                // Credentials are used only when the user chose to remember them. An empty field
                // counts as not saved.
                if (!cred.Lembrar) return false;
                url = cred.Url; usuario = cred.Usuario; senha = cred.Senha;
                return !string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(usuario)
                    && !string.IsNullOrEmpty(senha);
            }
            catch { return false; }
        }

        internal static async System.Threading.Tasks.Task Conectar(string urlEntrada, string usuario, string senha)
        {
            // Numera esta conexão: se outra começar enquanto a rede responde,
            // este login é descartado em vez de sobrescrever a sessão mais nova.
            int geracao = PluginApp.NovaConexao();
            var urlBase = Core.Auth.UrlHelper.Normalizar(urlEntrada);
            var municipio = Core.Auth.UrlHelper.NomeMunicipio(urlBase);
            var auth = new Core.Auth.GeoNodeAuthClient(urlBase);
            // A failed login or test throws before AplicarSessao, so the current session is left
            // untouched.
            await auth.LoginAsync("velbelia-cad-plugin", usuario, senha);
            var nome = await auth.TestarConexaoAsync();

            var catalogo = new Core.Api.GeoNodeCatalogClient(auth);
            System.Collections.Generic.List<Core.Api.DatasetGeoNode> datasets = null;
            // A catalogue failure does not stop the login. The session is applied with datasets
            // null, and Comandos later retries listing.
            try { datasets = await catalogo.ListarDatasetsAsync(); } catch { }

            Core.Auth.PerfilAcesso perfil = null;
            // The profile is computed even from a null dataset list. If it fails, the session is
            // applied with perfil null.
            try { perfil = Core.Auth.PerfilAcesso.Calcular(auth, nome, datasets); } catch { }

            // Aplica só se esta ainda é a última conexão iniciada.
            if (!PluginApp.AplicarSessao(geracao, auth, urlBase, municipio, catalogo, datasets, perfil))
                Diag.M("AutoConexao: login em " + urlBase + " descartado (outra conexão começou depois)");
        }
    }
}
