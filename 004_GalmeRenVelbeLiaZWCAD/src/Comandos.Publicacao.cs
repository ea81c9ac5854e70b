/*
 * Publishes locally prepared files to the portal as a new resource. The steps run in a fixed
 * order: plugin check, portal permission query, optional pre-check, send dialog, file preparation,
 * upload with a progress bar, waiting for the created resource, then writing metadata and
 * visibility. A single portal client, the dialog's answers, the progress task and its cancellation
 * token are shared by all steps after the dialog. Failures while writing metadata or visibility
 * become warnings in the final message rather than aborting, because the resource already exists
 * by then. Cancellation and portal refusal get their own handling, and the temporary folder is
 * removed on every exit path.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;

#pragma warning disable CA1416

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// conferirAntes returns refusal text, or null to proceed. preparo pairs an optional stage
        /// label with the function that produces the files to upload. oque names the kind of data
        /// in the console message.
        /// </summary>
        private static async Task Enviar(
            Func<GeoNodeEnvioClient, CancellationToken, Task<string>>? conferirAntes,
            string titulo,
            string resumoArquivo,
            string tituloSugerido,
            string? aviso,
            (string?, Func<ProgressoTarefa, CancellationToken, Task<List<ArquivoEnvio>>>) preparo,
            string oque,
            string? pastaTemp)
        {
            // The try/finally wraps everything, early returns included, so pastaTemp is cleaned up
            // however the method ends.
            try
            {
                if (!Conferir())
                    return;

                var cliente = new GeoNodeEnvioClient(PluginApp.Auth, TesteEnderecoSemRede);
                GeoNodeEnvioClient.Log = m => Diag.M(m);
                // If the variable is missing or not a number, TryParse leaves the test delay at 0.
                int.TryParse(Environment.GetEnvironmentVariable("GM_TESTE_ENVIO_LENTO"), out GeoNodeEnvioClient.AtrasoPorMbTeste);

                UsuarioPortal usuario;
                try
                {
                    // Cancelling this permission query simply ends the command, with nothing
                    // shown.
                    usuario = await ComProgressoGdal(titulo, "consultando o portal",
                        "Conferindo a sua permissão no portal",
                        ct => UsuarioPortal.Adivinhar(cliente, ct));
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // Test switch that forces the no-permission message path.
                if (TesteSemPermissao)
                    usuario.PodeEnviar = false;

                Diag.M($"Enviar: usuario {usuario.Nome} pk={usuario.Pk} podeEnviar={usuario.PodeEnviar} grupos={usuario.Grupos.Count}");

                if (!usuario.PodeEnviar)
                {
                    Mensagem.Mostrar(null,
                        $"O seu usuário ({usuario.Nome}) não tem permissão para publicar dados no portal.\n\n" +
                        "Peça ao administrador do GeoMunicípios para liberar o envio para a sua conta.",
                        titulo, Mensagem.Tipo.Aviso);
                    return;
                }

                if (conferirAntes != null)
                {
                    string? recusa;
                    try
                    {
                        // A non-null result is a refusal text. Only its first line is logged, but
                        // the whole text is shown to the user.
                        recusa = await ComProgressoGdal(titulo, "consultando o portal", "Conferindo o portal",
                            ct => conferirAntes(cliente, ct));
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    if (recusa != null)
                    {
                        Diag.M($"Enviar: recusado antes de enviar: {recusa.Split('\n')[0]}");
                        Mensagem.Mostrar(null, recusa, titulo, Mensagem.Tipo.Aviso);
                        return;
                    }
                }

                using var form = new EnviarForm(titulo, resumoArquivo, TituloLegivel(tituloSugerido), usuario.Grupos,
                    usuario.ParticipaDeGrupo, aviso);
                // Any dialog result other than OK aborts before the progress window is created, so
                // nothing has been prepared or sent yet.
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != DialogResult.OK)
                    return;

                // Stage indexes shift with the optional preparation stage. With a label the stages
                // are 0 to 3 and passoEnvio is 1. Without one they are 0 to 2 and passoEnvio is 0.
                // The later Etapa calls use passoEnvio+1 and +2.
                var etapas = new List<(string, int)>();
                if (preparo.Item1 != null)
                    etapas.Add((preparo.Item1, 3));
                etapas.Add(("Enviando ao portal", 10));
                etapas.Add(("Portal processando o arquivo", 4));
                etapas.Add(("Título e quem vê", 1));
                int passoEnvio = preparo.Item1 != null ? 1 : 0;

                using var pt = ProgressoTarefa.Iniciar(titulo, $"{form.Titulo}  ·  {PluginApp.UrlAtual}",
                    Ed.WriteMessage, etapas.ToArray());
                var ct = pt.PermitirCancelar("parando o envio…");
                // execucao stays null until the upload returns. The cancel handler relies on this
                // to tell whether the portal already holds the file.
                string? execucao = null;

                try
                {
                    if (preparo.Item1 != null)
                        pt.Etapa(0, null);
                    var arquivos = await preparo.Item2(pt, ct);
                    ct.ThrowIfCancellationRequested();

                    // The total upload size is the sum of the prepared files' on-disk lengths. It
                    // drives the percentage below.
                    long total = arquivos.Sum(a => new FileInfo(a.Caminho).Length);
                    pt.Etapa(passoEnvio, Tamanho(total));
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    long ultimoMostrado = -1;
                    var prog = new Progress<(long Enviado, long Total)>(p =>
                    {
                        int percentual = total == 0 ? 0 : (int)(p.Enviado * 100 / total);
                        // This throttles bar updates. The first report and the final one (Enviado
                        // == Total) are always drawn, and other reports only when the percentage
                        // rose by at least 2. Example: total 1000 with 10% last drawn: 115 sent
                        // gives 11%, which is skipped, and 120 sent gives 12%, which is drawn. A
                        // zero total always reads as 0%.
                        if (ultimoMostrado >= 0 && p.Enviado != p.Total && percentual - ultimoMostrado < 2) return;
                        ultimoMostrado = percentual;
                        pt.Barra(percentual);
                    });
                    // The option that is Nunca depends on the audience. For SoFilhas the type
                    // limit is replaced by GeoNodeEnvioClient.Nunca, and for SoEu the group limit
                    // is.
                    execucao = await Task.Run(() => cliente.Enviar(arquivos, form.Titulo, form.Conteudo, form.Palavras,
                        form.Quem == Visibilidade.SoFilhas ? GeoNodeEnvioClient.Nunca : form.LimitarTipo,
                        form.Quem == Visibilidade.SoEu ? GeoNodeEnvioClient.Nunca : form.LimitarGrupos,
                        prog, ct), ct);
                    Diag.M($"Enviar: {Tamanho(total)} em {sw.Elapsed.TotalSeconds:F1} s, execucao {execucao}");

                    pt.Etapa(passoEnvio + 1, "o portal recebeu o arquivo");
                    // The upload only returns an execution id. This waits for the portal to report
                    // the resource it created from that execution.
                    var recurso = await Task.Run(() => cliente.PrimeiroCriado(execucao!, ct),
                        ct);
                    Diag.M($"Enviar: recurso {recurso.Pk} {recurso.Link}");

                    pt.Etapa(passoEnvio + 2, null);
                    string? avisoEnvio = null;
                    // A requested publication is marked with the extra keyword
                    // "publicacao-pedida". Other audiences keep the user's keywords unchanged.
                    var palavras = form.Quem == Visibilidade.SoFilhas
                        ? form.Palavras.Concat(new[] { "publicacao-pedida" }).ToList()
                        : form.Palavras;
                    // Cancellation is rethrown so the outer handler reports it. Any other failure
                    // only adds a warning, since the resource already exists.
                    try
                    {
                        await Task.Run(() => cliente.Metadados(recurso.Link, form.Titulo, form.Conteudo, palavras), ct);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        Diag.M($"Enviar: metadados: {e}");
                        avisoEnvio = $"O recurso foi criado, mas o título/palavras-chave não foram gravados ({e.Message}). Ajuste na página dele.";
                    }

                    AcessoPortal? acesso = null;
                    try
                    {
                        // Visibility is applied and then read back from the portal. The report
                        // therefore reflects the real access, which can include more than was
                        // asked for.
                        acesso = await Task.Run(async () =>
                        {
                            await cliente.Visibilidade(recurso.Link, form.Quem, form.Grupos, form.LimitarTipo,
                                form.LimitarGrupos);
                            return await cliente.VeAcesso(recurso.Link);
                        }, ct);
                        Diag.M($"Enviar: quem ve {form.Quem}: usuarios={string.Join(",", acesso.Usuarios)} grupos={string.Join(",", acesso.Grupos)} " +
                            $"a mais={string.Join(",", acesso.GruposAMais)} logados={acesso.Logados} visitantes={acesso.Visitantes}");
                        // Extra groups, logged-in users or anonymous visitors granted by the
                        // portal are appended to the warning text, after any earlier metadata
                        // warning.
                        if (acesso.GruposAMais.Count > 0 || acesso.Logados || acesso.Visitantes)
                            avisoEnvio = (avisoEnvio == null ? "" : avisoEnvio + "\n\n") +
                                $"O portal deu acesso também a: {string.Join(", ",
                                    acesso.GruposAMais.Concat(acesso.Logados ? new[] { "todos com login" } : new string[0])
                                        .Concat(acesso.Visitantes ? new[] { "visitantes sem login" } : new string[0]))}. " +
                                "Ele inclui sempre os grupos de quem envia; peça ao administrador para tirar você desses grupos se não deve ser assim.";
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        Diag.M($"Enviar: visibilidade: {e}");
                        // When this fails, acesso stays null. The final message then states that
                        // only the uploader and administrators can see the resource.
                        avisoEnvio = (avisoEnvio == null ? "" : avisoEnvio + "\n\n") +
                            $"O recurso foi criado, mas ficou visível só para você: não consegui aplicar \"quem vê\" ({e.Message}). " +
                            "Ajuste em \"Compartilhar\" na página dele.";
                    }

                    // The progress window is concluded and closed before the modal result dialog
                    // opens.
                    pt.Concluir($"recurso {recurso.Pk}");
                    await FecharProgresso(pt);
                    // The stored layer list predates the new resource: dropping it makes the next
                    // listing (catalogue, background map) read the portal again.
                    PluginApp.GuardarDatasets(PluginApp.Catalogo, null);

                    Ed.WriteMessage($"\nGeoMunicípios · {oque} enviada ao portal: {form.Titulo} — {recurso.Link}\n");
                    // Example: with one group X the text reads "você e o grupo X (e os
                    // administradores do portal)". With no groups it is just "você (e os
                    // administradores do portal)".
                    string quem = acesso == null
                        ? "só você (e os administradores do portal)"
                        : "você" + (acesso.Grupos.Count > 0 ? " e " + (acesso.Grupos.Count == 1 ? "o grupo " : "os grupos ") + string.Join(", ", acesso.Grupos) : "") +
                          " (e os administradores do portal)";
                    if (form.Quem == Visibilidade.SoFilhas)
                        quem += ".\nPublicação pedida: abre para todos quando o administrador publicar no portal";
                    // Index 0 is the first button, "Abrir no portal". The dialog uses the warning
                    // style whenever any warning was collected.
                    if (Mensagem.Escolher(null,
                        $"\"{form.Titulo}\" está no portal.\n\n{recurso.Link}\n\nQuem vê: {quem}." +
                        (avisoEnvio != null ? $"\n\n{avisoEnvio}" : ""), titulo,
                        avisoEnvio != null ? Mensagem.Tipo.Aviso : Mensagem.Tipo.Info,
                        "Abrir no portal", "Fechar") == 0)
                        AbrirNoNavegador(recurso.Link);
                }
                catch (OperationCanceledException)
                {
                    pt.Falhar("Cancelado.");
                    await FecharProgresso(pt);
                    Ed.WriteMessage("\nGeoMunicípios · envio cancelado.\n");
                    // A cancel after the upload finished cannot stop the portal's processing, so
                    // the user is told a private resource may still appear.
                    if (execucao != null)
                        Mensagem.Mostrar(null,
                            "Você cancelou depois que o portal já tinha recebido o arquivo: ele continua processando e o recurso pode aparecer no portal daqui a pouco, visível só para você. Se não quiser, apague-o no portal.",
                            titulo, Mensagem.Tipo.Aviso);
                }
                catch (EnvioRecusadoException e)
                {
                    // The progress line gets only the first line of the refusal, and the dialog
                    // shows the full message. The detail goes only to the log.
                    pt.Falhar(e.Message.Split('\n')[0]);
                    await FecharProgresso(pt);
                    Diag.M($"Enviar: recusado: {e.Message} | {e.Detalhe}");
                    Mensagem.Mostrar(null, e.Message, $"{titulo} — o portal recusou", Mensagem.Tipo.Erro);
                }
                catch (Exception e)
                {
                    // Other errors close the progress window and propagate to the caller. The
                    // finally block still removes the temporary folder.
                    pt.Falhar(e.Message);
                    await FecharProgresso(pt);
                    throw;
                }
            }
            finally
            {
                // Runs after success, early return, cancellation or error alike.
                if (pastaTemp != null)
                    LimparPasta(pastaTemp);
            }
        }
    }
}
