/*
 * Publishes data to the portal in stages. It checks the connection and the user's permission, runs
 * an optional pre-check, asks for title, summary, license and visibility, then runs the caller's
 * preparation step, uploads the files, creates the resource and adjusts its metadata and access. A
 * single ProgressoTarefa reports every stage, and its stage indices shift by one when a
 * preparation stage exists. Cancellation and portal refusals become messages, while other errors
 * are rethrown after the progress window closes. Gerar3d lets the user pick a 3D model, shows its
 * extent, keeps it in _g3dDs and queues the GM3DAREA command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        // ---------------- enviar ao portal ----------------

        private static async Task Enviar(Func<GeoNodeEnvioClient, CancellationToken, Task<string>> conferirAntes, string titulo, string resumoArquivo, string tituloSugerido, string aviso,
            (string etapa, Func<ProgressoTarefa, CancellationToken, Task<List<ArquivoEnvio>>> montar) preparo, string oque, string pastaTemp)
        {
            // The outer try exists only so the finally can remove pastaTemp on every exit,
            // including the early returns before the dialog.
            try
            {
                if (!Conferir()) return;
                var cliente = new GeoNodeEnvioClient(PluginApp.Auth, TesteEnderecoSemRede);
                GeoNodeEnvioClient.Log = m => Diag.M(m);
                // TryParse writes straight into the static field, so an unset or non-numeric
                // variable resets it to 0.
                int.TryParse(Environment.GetEnvironmentVariable("GM_TESTE_ENVIO_LENTO"), out GeoNodeEnvioClient.AtrasoPorMbTeste);

                UsuarioPortal usuario;
                // Cancelling the permission query ends the command silently, with no message.
                try { usuario = await ComProgressoGdal(titulo, "consultando o portal", "Conferindo a sua permissão no portal", tk => cliente.UsuarioLogadoAsync(tk)); }
                catch (OperationCanceledException) { return; }
                // This test switch forces the no-permission path even for users who may publish.
                if (TesteSemPermissao) usuario.PodeEnviar = false;
                Diag.M("Enviar: usuario " + usuario.Nome + " pk=" + usuario.Pk + " podeEnviar=" + usuario.PodeEnviar + " grupos=" + usuario.Grupos.Count);
                if (!usuario.PodeEnviar)
                { Mensagem.Mostrar(null, "O seu usuário (" + usuario.Nome + ") não tem permissão para publicar dados no portal.\n\nPeça ao administrador do GeoMunicípios para liberar o envio para a sua conta.", titulo, Mensagem.Tipo.Aviso, false); return; }
                if (conferirAntes != null)
                {
                    string recusa;
                    // The pre-check returns null to let the upload go ahead, or the refusal text
                    // to show; only its first line goes to the log.
                    try { recusa = await ComProgressoGdal(titulo, "consultando o portal", "Conferindo o portal", tk => conferirAntes(cliente, tk)); }
                    catch (OperationCanceledException) { return; }
                    if (recusa != null) { Diag.M("Enviar: recusado antes de enviar: " + recusa.Split('\n')[0]); Mensagem.Mostrar(null, recusa, titulo, Mensagem.Tipo.Aviso, false); return; }
                }

                EnviarForm form;
                // form is declared outside the using so Titulo, Resumo, Licenca, Quem and Palavras
                // can still be read after the dialog is disposed.
                using (form = new EnviarForm(titulo, resumoArquivo, TituloLegivel(tituloSugerido), usuario.Grupos, usuario.ParticipaDeGrupo, aviso))
                {
                    // Any result other than OK returns before the progress window exists.
                    if (ZwSoft.ZwCAD.ApplicationServices.Application.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK) return;
                }

                var etapas = new List<(string, int)>();
                if (preparo.etapa != null) etapas.Add((preparo.etapa, 3));
                etapas.Add(("Enviando ao portal", 10));
                etapas.Add(("Portal processando o arquivo", 4));
                etapas.Add(("Título e quem vê", 1));
                // With a preparation stage there are four stages and the upload is index 1;
                // without one there are three and the upload is index 0. The later stages are
                // addressed relative to this value.
                int ordemEnvio = preparo.etapa != null ? 1 : 0;
                var pt = ProgressoTarefa.Iniciar(titulo, form.Titulo + "  ·  " + PluginApp.UrlAtual, Ed.WriteMessage, etapas.ToArray());
                // This token is passed to every later step, so a cancel at any point lands in the
                // OperationCanceledException handler below.
                var ct = pt.PermitirCancelar("parando o envio…");

                // execucao stays null until the upload returns, and the cancel handler uses it to
                // tell whether the portal already has the file.
                string execucao = null;
                try
                {
                    if (preparo.etapa != null) pt.Etapa(0, null);
                    List<ArquivoEnvio> arquivos = await preparo.montar(pt, ct);
                    ct.ThrowIfCancellationRequested();
                    // The total is read from the files on disk after preparation, and it becomes
                    // the upload stage's first text.
                    long tamTotal = arquivos.Sum(a => new System.IO.FileInfo(a.Caminho).Length);
                    pt.Etapa(ordemEnvio, Tamanho(tamTotal));
                    // a mensagem da etapa de enviar é atualizada de segundo em segundo:
                    // a barra pode parar e esse texto diz que NÃO travou
                    var sw = System.Diagnostics.Stopwatch.StartNew(); long ultimoMostrado = -1;
                    // Progress<T> posts each report to the context it was created in, so these
                    // callbacks update the window while EnviarResource runs on the thread pool.
                    var prog = new System.Progress<(long feitos, long total)>(x =>
                    {
                        // o retorno do servidor não é contínuo (recebe o arquivo por inteiro e só depois processa):
                        // a barra para em 0.98 até o portal terminar
                        pt.Progresso(x.total <= 0 ? 0.05 : x.feitos >= x.total ? 0.98 : 0.05 + 0.93 * x.feitos / x.total);
                        long seg = (long)sw.Elapsed.TotalSeconds;
                        // The stage text changes at most once per elapsed second. Byte counts
                        // appear only from 10 seconds on, and the finished-upload text replaces
                        // them once everything is sent.
                        if (seg != ultimoMostrado)
                        {
                            ultimoMostrado = seg;
                            if (x.feitos >= x.total) pt.Etapa(ordemEnvio, "o portal recebe o arquivo e depois monta com os dados publicados; pode levar uns minutos");
                            else if (seg >= 10) pt.Etapa(ordemEnvio, Tamanho(x.feitos) + " de " + Tamanho(x.total) + " mandados, em " + Espera(sw.Elapsed));
                        }
                    });
                    // The returned execution id is what CriarRecursoPosEnvio uses to turn the
                    // upload into a resource.
                    execucao = await Task.Run(() => cliente.EnviarResource(arquivos, form.Titulo, form.Resumo, form.Licenca, form.Quem, ct, prog), ct);
                    Diag.M(string.Format("Enviar: {0} em {1:F1} s, execucao {2}", Tamanho(tamTotal), sw.Elapsed.TotalSeconds, execucao));
                    // criado o recurso; a partir daqui o envio de verdade já aconteceu
                    pt.Etapa(ordemEnvio + 1, "o portal recebeu o arquivo");
                    // From here on the resource exists on the portal, and later failures only add
                    // warnings.
                    RecursoCriado recurso = await Task.Run(() => cliente.CriarRecursoPosEnvio(form.Titulo, form.Resumo, form.Licenca, execucao, ct), ct);
                    Diag.M(string.Format("Enviar: recurso {0} {1}", recurso.Pk, recurso.Link));
                    pt.Etapa(ordemEnvio + 2, null);
                    // organizar o recurso que o portal acabou de criar (título, quem vê) é melhoria, não parte do envio: se falhar
                    // o avisamos depois e o usuário arruma na página dele
                    string avisoQuemVe = null;
                    // Restricted-visibility uploads get the extra keyword "publicacao-pedida", and
                    // other uploads keep the form's keywords unchanged.
                    var palavras = form.Quem == Visibilidade.ApenasAutoridade
                        ? form.Palavras.Concat(new[] { "publicacao-pedida" }).ToList() : form.Palavras;
                    // A metadata failure does not abort the publish and becomes a warning instead.
                    // Cancellation is rethrown so it still reaches the outer handler.
                    try { await Task.Run(() => cliente.AtualizarRecurso(recurso.Pk, form.Titulo, form.Resumo, palavras, ct), ct); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        Diag.M("Enviar: metadados: " + ex);
                        avisoQuemVe = "O recurso foi criado, mas o título/palavras-chave não foram gravados (" + ex.Message + "). Ajuste na página dele.";
                    }
                    AcessoPortal acesso = null;
                    try
                    {
                        acesso = await Task.Run(() => cliente.AcessoDoRecurso(recurso, ct), ct);
                        Diag.M(string.Format("Enviar: quem ve {0}: usuarios={1} grupos={2} ", form.Quem, string.Join(",", acesso.Usuarios), string.Join(",", acesso.Grupos))
                            + string.Format("a mais={0} logados={1} visitantes={2}", string.Join(",", acesso.GruposAMais), acesso.Logados, acesso.Visitantes));
                        // The warning appears only when access turned out broader than requested:
                        // extra groups, any logged-in user, or anonymous visitors.
                        if (acesso.GruposAMais.Count > 0 || acesso.Logados || acesso.Visitantes)
                        {
                            string parcial = avisoQuemVe == null ? "" : avisoQuemVe + "\n\n";
                            var extras = acesso.GruposAMais
                                .Concat(acesso.Logados ? new[] { "todos com login" } : new string[0])
                                .Concat(acesso.Visitantes ? new[] { "visitantes sem login" } : new string[0]);
                            avisoQuemVe = parcial + "O portal deu acesso também a: " + string.Join(", ", extras) + ". Ele inclui sempre os grupos de quem envia; peça ao administrador para tirar você desses grupos se não deve ser assim.";
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        Diag.M("Enviar: visibilidade: " + ex);
                        // This keeps any earlier metadata warning and appends the visibility one
                        // after a blank line.
                        string parcial = avisoQuemVe == null ? "" : avisoQuemVe + "\n\n";
                        avisoQuemVe = parcial + "O recurso foi criado, mas ficou visível só para você: não consegui aplicar \"quem vê\" (" + ex.Message + "). Ajuste em \"Compartilhar\" na página dele.";
                    }
                    pt.Concluir("recurso " + recurso.Pk);
                    await FecharProgresso(pt);
                    Ed.WriteMessage("\nGeoMunicípios · " + oque + " enviada ao portal: " + form.Titulo + " — " + recurso.Link + "\n");
                    // A null acesso means the access lookup failed, so the text falls back to the
                    // owner and the portal admins.
                    var quem = acesso == null ? "só você (e os administradores do portal)"
                        : "você" + (acesso.Grupos.Count > 0 ? " e " + (acesso.Grupos.Count == 1 ? "o grupo " : "os grupos ") + string.Join(", ", acesso.Grupos) : "")
                          + " (e os administradores do portal)";
                    if (form.Quem == Visibilidade.ApenasAutoridade) quem += ".\nPublicação pedida: abre para todos quando o administrador publicar no portal";
                    // Choice index 0 is "Abrir no portal". The dialog switches to the warning
                    // style whenever avisoQuemVe was set.
                    if (Mensagem.Escolher(null, "\"" + form.Titulo + "\" está no portal.\n\n" + recurso.Link + "\n\nQuem vê: " + quem + "." + (avisoQuemVe != null ? "\n\n" + avisoQuemVe : ""), titulo, avisoQuemVe != null ? Mensagem.Tipo.Aviso : Mensagem.Tipo.Sucesso, new[] { "Abrir no portal", "Fechar" }) == 0)
                        AbrirNoNavegador(recurso.Link);
                }
                catch (OperationCanceledException)
                {
                    pt.Falhar("Cancelado.");
                    await FecharProgresso(pt);
                    Ed.WriteMessage("\nGeoMunicípios · envio cancelado.\n");
                    // A cancel after the upload cannot undo it, so the user is told the resource
                    // may still appear.
                    if (execucao != null) Mensagem.Mostrar(null, "Você cancelou depois que o portal já tinha recebido o arquivo: ele continua processando e o recurso pode aparecer no portal daqui a pouco, visível só para você. Se não quiser, apague-o no portal.", titulo, Mensagem.Tipo.Aviso, false);
                }
                catch (EnvioRecusadoException er)
                {
                    // Only the first line of the refusal goes to the progress window, while the
                    // dialog shows the full text.
                    pt.Falhar(er.Message.Split('\n')[0]);
                    await FecharProgresso(pt);
                    Diag.M("Enviar: recusado: " + er.Message + " | " + er.Detalhe);
                    Mensagem.Mostrar(null, er.Message, titulo + " — o portal recusou", Mensagem.Tipo.Erro, false);
                }
                catch (Exception ex)
                {
                    pt.Falhar(ex.Message);
                    await FecharProgresso(pt);
                    // Unexpected errors reach the caller only after the progress window is closed,
                    // and pt is disposed in the finally either way.
                    throw;
                }
                finally
                {
                    pt.Dispose();
                }
            }
            finally
            {
                if (pastaTemp != null) LimparPasta(pastaTemp);
            }
        }

        /// <summary>
        /// Because this method is async void, it catches every exception itself and reports it
        /// through Erro.
        /// </summary>
        private async void Gerar3d()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                if (!Conferir()) return;
                var modelo = await Escolher3d("Modelo 3D", PluginApp.MunicipioAtual + "  ·  escolha o modelo 3D do servidor", false);
                if (modelo == null) return;
                CacheNs(modelo);
                Ed.WriteMessage("\nGeoMunicípios · Modelo 3D — delimite a área do recorte.");
                var r = LerGeoref(); Bbox destino = null;
                // A failed extent lookup is ignored, and destino is passed on as null.
                try { destino = await PluginApp.Api.MeshExtentAsync(PluginApp.MunicipioAtual, modelo.Pk, r.Epsg); } catch { }
                MostrarLimiteRecurso(modelo, r, destino, null);
                _g3dDs = modelo;
                // The trailing space submits the command line. Nothing is queued when there is no
                // active document.
                ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("GM3DAREA ", true, false, true);
            }
            catch (Exception ex)
            {
                Erro(ex);
            }
        }
    }
}
