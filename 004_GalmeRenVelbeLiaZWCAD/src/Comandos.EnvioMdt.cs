/*
 * Attaches point clouds to the drawing, sends layers, orthophotos, 3D models and clouds to the
 * portal, and requests contour lines from the server. Each GMENVIAR* command is an async void
 * entry point that awaits a private Task method and passes any exception to Erro. The input checks
 * (ConferirTiledModel, PedirImagemDoDesenho, IrmaoComExtensao) collect files and data, which are
 * then handed to EnviarAoPortalAsync together with a preparation step. Attaching several clouds is
 * a chain kept in shared static fields. ProximaNuvem dequeues a file, saves the model-space
 * handles and sends POINTCLOUDATTACH; NuvemCommandEnded then moves the new cloud entities to their
 * layer and asks for the next file, and an empty queue ends the chain with a layer cleanup and a
 * zoom.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using ZwApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using Ms = GalmeRen.VelbeLia.ZWCAD.Ui.Mensagem;
using Bd = Autodesk.AutoCAD.DatabaseServices;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>Comandos do plugin GeoMunicípios.</summary>
    public partial class Comandos
    {
        /// <summary>
        /// Attaches an .e57 through the command line, not the API. It first commits CamadaNuvemE57
        /// as the current layer, then queues one macro that runs POINTCLOUDATTACH with the answers
        /// from RespostasAnexoNuvem, the realistic shade mode and a zoom to extents. The macro runs
        /// only after this method returns, so the layer change must already be committed by then.
        /// </summary>
        private void AnexarNuvemE57(Document doc, string e57)
        {
            var db = doc.Database;

            // CAMADA CORRENTE = a da nuvem. O ZWCAD põe a nuvem na camada que está
            // ativa e IGNORA o parâmetro de camada do comando -- então o usuário
            // desenhando numa camada dele fazia a nuvem cair ali. Criada a camada
            // se não existe, e a nuvem é anexada JÁ nela.
            try
            {
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                    ObjectId ltr;
                    // An existing layer is reused by name; only a missing one is added to the
                    // table and registered with the transaction.
                    if (lt.Has(CamadaNuvemE57)) ltr = lt[CamadaNuvemE57];
                    else
                    {
                        var novo = new LayerTableRecord { Name = CamadaNuvemE57 };
                        ltr = lt.Add(novo);
                        tr.AddNewlyCreatedDBObject(novo, true);
                    }
                    // Setting Clayer inside the committed transaction is what puts the attached
                    // cloud on this layer. Any failure in the block leaves the previous current
                    // layer, and the attach still goes ahead.
                    db.Clayer = ltr;
                    tr.Commit();
                }
            }
            catch { /* sem a camada, o AutoCAD anexa na atual mesmo */ }

            // 1) modelo sombreado realista; 2) enquadra no desenho.
            var macro = "._-POINTCLOUDATTACH\n\"" + e57 + "\"\n" + RespostasAnexoNuvem(e57)
                      + "._SHADEMODE\n_R\n"
                      + "._ZOOM\n_E\n";
            // The path is wrapped in double quotes so that a path with spaces stays one answer,
            // and each newline acts as Enter for the next prompt. The arguments activate the
            // document and echo the commands.
            doc.SendStringToExecute(macro, true, false, true);
        }

        /// <summary>Respostas do POINTCLOUDATTACH depois do caminho do arquivo: ponto de
        /// inserção (origem), escala (1) e tipo de atualização (0).</summary>
        internal static string RespostasAnexoNuvem(string arquivo) => "0,0,0\n1\n0\n";

        /// <summary>Fator de escala do desenho: 1 metro = N unidades de desenho.</summary>
        public static double EscalaMetros(Database db)
        {
            // Returns how many drawing units make one metre, read from INSUNITS. For example, Feet
            // gives 1/0.3048 ≈ 3.2808, so 10 m becomes about 32.8 units.
            try
            {
                switch (db.Insunits)
                {
                    case UnitsValue.Millimeters: return 1000.0;
                    case UnitsValue.Centimeters: return 100.0;
                    case UnitsValue.Decimeters: return 10.0;
                    case UnitsValue.Meters: return 1.0;
                    case UnitsValue.Kilometers: return 0.001;
                    // 1/0.0254 ≈ 39.37 inches per metre; any unit not listed here, and any error
                    // reading Insunits, falls back to 1.0.
                    case UnitsValue.Inches: return 1 / 0.0254;
                    case UnitsValue.Feet: return 1 / 0.3048;
                    // Sem unidade -> assume metros (desenho georreferenciado).
                    default: return 1.0;
                }
            }
            catch { return 1.0; }
        }

        /// <summary>
        /// Shows a file dialog for an .e57 and returns the chosen path, or null when the user
        /// cancels the dialog.
        /// </summary>
        private static string EscolherE57()
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Escolha o arquivo .e57 (fotos + nuvem)",
                Filter = "Nuvem/panoramas E57 (*.e57)|*.e57|Todos (*.*)|*.*",
                CheckFileExists = true,
            };
            // The first of these fixed folders that exists becomes the starting folder. If none
            // exists, the dialog keeps its default.
            foreach (var d in new[] { @"E:\Levantamentos\SLAM X120GOV2", @"E:\", @"C:\" })
            {
                if (Directory.Exists(d)) { dlg.InitialDirectory = d; break; }
            }
            return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
        }

        /// <summary>Pasta de cache da nuvem do e57. Chave: nome + tamanho.</summary>
        private static string PastaCache(string e57)
        {
            // If the file can't be read, the size stays 0, so the key still forms, ending in "_0".
            long tam = 0;
            try { tam = new FileInfo(e57).Length; } catch { /* mantém 0 */ }
            var nome = Path.GetFileNameWithoutExtension(e57);
            // Every character not allowed in file names becomes '_', so the key can be used as a
            // folder name.
            foreach (var c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '_');
            // Builds a folder under the local application data folder named from the file name and
            // its byte size. For example, "scan 1.e57" of 5000 bytes gives ...\e57\scan 1_5000,
            // and a file with the same name but a different size gets its own folder.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalmeRen", "VelbeLia", "e57", nome + "_" + tam);
        }

        /// <summary>Roda uma tarefa pesada fora da thread do AutoCAD, com a
        /// janelinha de progresso e cancelar. Mensagens de avanço vão pro
        /// histórico do comando.</summary>
        private static async Task ExecutarComEsperaAsync(string texto, Action<CancellationToken> trabalho)
        {
            // The title is the first line of texto, minus any trailing dots or ellipsis; a null
            // texto gives "Processando". For "Extraindo...\n(arquivo grande)" the title is
            // "Extraindo" and the step text is "arquivo grande".
            var titulo = (texto ?? "Processando").Split('\n')[0].TrimEnd('.', '…');
            // Progress messages go to the active document's command history. Writing them is
            // skipped silently when there is no document.
            var pt = ProgressoTarefa.Iniciar(titulo, "pode levar alguns minutos na primeira vez",
                m => { try { ZwApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage(m); } catch { /* sem documento */ } },
                new[] { (titulo, 1) });
            // The token is handed to the work, which has to check it itself. Cancelling ends the
            // wait only when the work throws OperationCanceledException.
            var ct = pt.PermitirCancelar("parando a extração…");
            try
            {
                pt.Etapa(0, texto != null && texto.Contains("\n")
                    ? texto.Substring(texto.IndexOf('\n') + 1).Trim('(', ')') : "");
                // The work runs on a thread-pool thread, so it must not touch the drawing without
                // locking. A success marks the window done; a cancel or error marks it failed and
                // is rethrown. The window is disposed in every case.
                await Task.Run(() => trabalho(ct));
                pt.Concluir();
            }
            catch (OperationCanceledException) { pt.Falhar("Cancelado."); throw; }
            catch (System.Exception ex) { pt.Falhar(ex.Message); throw; }
            finally { pt.Dispose(); }
        }

        /// <summary>
        /// Erases every block reference and point in model space whose layer name starts with
        /// LayerCadastro, ignoring case. Returns how many were erased, which is 0 when nothing
        /// matches.
        /// </summary>
        private static int ApagarCadastroAnterior(Document doc)
        {
            int total = 0;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);

                // Ids are gathered first and erased in a second loop, so model space is not
                // changed while it is being enumerated. Other entity types on those layers are
                // kept.
                var paraApagar = new List<ObjectId>();
                foreach (ObjectId id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    if (ent is BlockReference || ent is DBPoint)
                    {
                        if (ent.Layer.StartsWith(LayerCadastro, StringComparison.OrdinalIgnoreCase))
                            paraApagar.Add(id);
                    }
                }

                foreach (ObjectId id in paraApagar)
                {
                    var ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                    ent.Erase();
                    total++;
                }
                tr.Commit();
            }
            return total;
        }

        /// <summary>Insere um ponto na camada de cadastro sem modelo e grava a ficha nele.</summary>
        private static void PontoCadastro(Document doc, Point3d p, FichaPlanta ficha)
        {
            // The layer name is fixed, and the layer is created on first use.
            const string layer = "GEOM_CADASTRO_ARVORES_SEM_MODELO";
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                if (!lt.Has(layer))
                {
                    // The table was opened for reading, so it has to be upgraded before the new
                    // layer is added.
                    lt.UpgradeOpen();
                    var ltr = new LayerTableRecord { Name = layer };
                    // Cor 8 (cinza) na camada.
                    ltr.Color = Color.FromColorIndex(ColorMethod.ByAci, 8);
                    lt.Add(ltr);
                    tr.AddNewlyCreatedDBObject(ltr, true);
                }
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                var pt = new DBPoint(p) { Layer = layer };
                ms.AppendEntity(pt);
                tr.AddNewlyCreatedDBObject(pt, true);
                // Gravar uses the same transaction, so the point and its data are committed
                // together. If Gravar throws, the transaction is disposed without Commit and the
                // point is not kept.
                ficha.Gravar(pt, tr);
                tr.Commit();
            }
        }

        /// <summary>Modo de teste do envio sem permissão (variável de ambiente).</summary>
        private static bool TesteSemPermissao =>
            Environment.GetEnvironmentVariable("GM_TESTE_ENVIO_SEMPERMISSAO") == "1";

        /// <summary>Modo de teste: aponta o envio para um endereço local sem serviço.</summary>
        private static string TesteEnderecoSemRede =>
            Environment.GetEnvironmentVariable("GM_TESTE_ENVIO_SEMREDE") == "1"
                ? "https://127.0.0.1:9" : null;

        // ---------- envio de arquivos (camada, ortofoto, modelo 3D) ----------

        [CommandMethod("GMENVIARCAMADA")]
        public async void EnviarCamada()
        {
            // A command handler has to be async void and nothing awaits it, so every exception
            // must be caught here and passed to Erro. The other three send commands follow the
            // same pattern.
            try { await EnviarCamadaAsync(); } catch (System.Exception ex) { Erro(ex); }
        }

        [CommandMethod("GMENVIARORTO")]
        public async void EnviarOrtofoto()
        {
            try { await EnviarOrtofotoAsync(); } catch (System.Exception ex) { Erro(ex); }
        }

        [CommandMethod("GMENVIAR3D")]
        public async void EnviarModelo3D()
        {
            try { await EnviarModelo3DAsync(); } catch (System.Exception ex) { Erro(ex); }
        }

        [CommandMethod("GMENVIARNUVEM")]
        public async void EnviarNuvem()
        {
            try { await EnviarNuvemAsync(); } catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>
        /// Returns the layer name of an entity, read in its own short transaction. Returns null
        /// when the object is not an entity or cannot be opened.
        /// </summary>
        private static string CamadaDe(ObjectId id)
        {
            try
            {
                using var tr = id.Database.TransactionManager.StartTransaction();
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                tr.Commit();
                return ent?.Layer;
            }
            catch { return null; }
        }

        /// <summary>Pede a imagem raster no desenho e devolve o arquivo dela e a janela
        /// Este/Norte (mín E, mín N, máx E, máx N). Devolve (null, null) se cancelado ou
        /// se a imagem não serve.</summary>
        private (string arquivo, double[] janela) PedirImagemDoDesenho()
        {
            // The prompt accepts only RasterImage entities and shows the reject message for
            // anything else.
            var p = new PromptEntityOptions("\nClique na imagem (raster) a enviar:");
            p.SetRejectMessage("\nIsso não é uma imagem raster.");
            p.AddAllowedClass(typeof(RasterImage), true);
            var r = Ed.GetEntity(p);
            // Cancel or Escape returns (null, null) before the drawing is read.
            if (r.Status != PromptStatus.OK) return (null, null);

            // The georeference is read before the document is locked. It turns the image corners
            // into Easting/Northing.
            var georef = LerGeoref();
            var doc = ZwApp.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var img = (RasterImage)tr.GetObject(r.ObjectId, OpenMode.ForRead);
                var def = tr.GetObject(img.ImageDefId, OpenMode.ForRead) as RasterImageDef;
                // CAMINHO REAL do disco; se não existir, o caminho gravado no desenho.
                var arquivo = def?.ActiveFileName;
                // Falls back to the stored source path when the resolved path is empty or missing
                // on disk.
                if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo)) arquivo = def?.SourceFileName;
                // Caminho relativo: relativo à pasta do desenho.
                if (!string.IsNullOrEmpty(arquivo) && !Path.IsPathRooted(arquivo) && !string.IsNullOrEmpty(doc.Database.Filename))
                    arquivo = Path.Combine(Path.GetDirectoryName(doc.Database.Filename) ?? "", arquivo);
                // The code takes the origin plus the X and Y axis vectors as the opposite corners
                // of the image in drawing units.
                var ori = img.Orientation;
                tr.Commit();
                if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo))
                {
                    Ms.Mostrar(null, "Não encontrei o arquivo desta imagem no disco:\n" + (arquivo ?? "(sem caminho)"), "Enviar Ortofoto", Ms.Tipo.Aviso);
                    return (null, null);
                }

                // A janela é eixo-alinhada no mundo, a imagem no desenho pode estar girada => com rotação o quadro dela é losango e o canto é errado.
                if (Math.Abs(ori.Xaxis.Y) > 1e-6 * ori.Xaxis.Length || Math.Abs(ori.Yaxis.X) > 1e-6 * ori.Yaxis.Length)
                {
                    // Reached when either axis has a cross component above one millionth of its
                    // own length, so tiny rounding noise on an aligned image does not trigger this
                    // message.
                    Ms.Mostrar(null,
                        "Esta imagem está girada no desenho. O portal só publica imagem alinhada ao norte.\n\n" +
                        "Envie o arquivo original georreferenciado (\"Arquivo do disco\").",
                        "Enviar Ortofoto", Ms.Tipo.Aviso);
                    return (null, null);
                }
                // Min and Max keep the corners correct when an axis points in a negative
                // direction, such as a mirrored image. The first converted point is always the
                // lower-left corner in drawing space and the second is the upper-right.
                var x = ori.Origin.X;
                var y = ori.Origin.Y;
                var x2 = x + ori.Xaxis.X;
                var y2 = y + ori.Yaxis.Y;
                var (e1, n1, _) = georef.DesenhoParaMundo(Math.Min(x, x2), Math.Min(y, y2));
                var (e2, n2, _) = georef.DesenhoParaMundo(Math.Max(x, x2), Math.Max(y, y2));
                // The world values are ordered again after conversion, so the window is always
                // [minE, minN, maxE, maxN] whichever way the transform maps the axes.
                return (arquivo, new[] { Math.Min(e1, e2), Math.Min(n1, n2), Math.Max(e1, e2), Math.Max(n1, n2) });
            }
        }

        /// <summary>Envia um modelo 3D ao portal: um Tiled Model (.zip) pronto ou a malha do desenho.</summary>
        private async Task EnviarModelo3DAsync()
        {
            // Stops without any message of its own when the licence check fails.
            if (!LicencaGuarda.Ok()) return;
            var origem = Ms.Escolher(null,
                "De onde vem o modelo 3D?\n\nArquivo: um Tiled Model (.zip) pronto.\n" +
                "Malha do desenho: o Modelo 3D (cor ou foto) que está no desenho, inteiro ou recortado; o GeoMunicípios monta o Tiled Model.",
                "Enviar Modelo 3D", Ms.Tipo.Pergunta,
                "Arquivo Tiled Model (.zip)", "Malha do desenho", "Cancelar");
            // Ms.Escolher returns the index of the button pressed. 1 sends the mesh from the
            // drawing, and anything other than 0 (Cancel or a closed box) does nothing.
            if (origem == 1) { await EnviarMalhaDoDesenhoAsync(); return; }
            if (origem != 0) return;

            var arquivo = EscolherArquivo("Enviar Modelo 3D",
                "Tiled Model (*.zip)|*.zip|Todos os arquivos (*.*)|*.*");
            if (arquivo == null) return;
            // The zip is checked locally, so a package the portal would reject is refused before
            // any upload.
            var erro = ConferirTiledModel(arquivo);
            if (erro != null)
            {
                Ms.Mostrar(null, erro, "Enviar Modelo 3D", Ms.Tipo.Aviso);
                return;
            }

            var pasta = PastaTemporariaEnvio();
            var tituloSugerido = Path.GetFileNameWithoutExtension(arquivo);
            var tamZip = new FileInfo(arquivo).Length;
            // Above 100 MB the user is warned about the doubled upload, because the same zip is
            // sent both as base_file and as zip_file. For a 150 MB zip the note shows "300.0 MB".
            string ponteAviso = tamZip > 100L * 1024 * 1024
                ? $"O portal recebe o Tiled Model (.zip) duas vezes no mesmo envio (é como ele abre o .zip): vão {Tamanho(2 * tamZip)}."
                : null;
            // The preparation step only returns the two form fields, both pointing at the chosen
            // file. The folder from PastaTemporariaEnvio is passed as the temporary folder.
            await EnviarAoPortalAsync("Enviar Modelo 3D",
                "modelo 3D",
                $"{Path.GetFileName(arquivo)} · Tiled Model (.zip) · {Tamanho(tamZip)}",
                tituloSugerido, ponteAviso, ("Preparando o pacote", (pt, ct) => Task.FromResult(new List<ArquivoEnvio>
                {
                    new("base_file", arquivo),
                    new("zip_file", arquivo),
                })), pasta);
        }

        /// <summary>Confere o .zip antes de subir: o portal só aceita Tiled Model com o
        /// tileset.json na raiz. Devolve a mensagem do problema ou null.</summary>
        private static string ConferirTiledModel(string arquivo)
        {
            // The extension is checked first, so a non-zip file is rejected without being opened.
            if (!Path.GetExtension(arquivo).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                return "O portal aceita o modelo 3D só como Tiled Model (.zip).\n\nEscolha o arquivo .zip do Tiled Model.";
            try
            {
                // A root entry has FullName equal to the bare name "tileset.json", with no folder
                // prefix, matched ignoring case.
                using var zip = ZipFile.OpenRead(arquivo);
                if (zip.Entries.Any(e => e.FullName.Equals("tileset.json", StringComparison.OrdinalIgnoreCase)))
                    return null;
                // A tileset.json found only in a subfolder gives a message naming that folder. For
                // example, "modelo/tileset.json" names "modelo".
                var dentro = zip.Entries.FirstOrDefault(e => e.Name.Equals("tileset.json", StringComparison.OrdinalIgnoreCase));
                return dentro != null
                    ? "O tileset.json está dentro da pasta \"" + Path.GetDirectoryName(dentro.FullName) + "\" do .zip, e o portal procura na raiz.\n\n" +
                      "Compacte o CONTEÚDO da pasta (não a pasta) num Tiled Model (.zip)."
                    : "Este .zip não é um Tiled Model (falta o tileset.json).\n\nEscolha o Tiled Model (.zip) do modelo 3D.";
            }
            catch (System.Exception ex)
            {
                // Any failure to open the file, such as a damaged or locked zip, becomes a message
                // for the user instead of an exception.
                return "Não consegui abrir o arquivo (" + ex.Message + "). Ele precisa ser um Tiled Model (.zip).";
            }
        }

        private async Task EnviarNuvemAsync()
        {
            if (!LicencaGuarda.Ok()) return;
            // Several files can be picked at once, so the cloud and its .rcs can be chosen
            // together.
            var escolhidos = EscolherArquivos("Enviar Nuvem",
                "Nuvem de pontos (*.laz;*.las;*.rcs)|*.laz;*.las;*.rcs|Todos os arquivos (*.*)|*.*", true);
            if (escolhidos == null) return;
            // Takes the first .laz/.las and the first .rcs picked; any further files are ignored.
            var laz = escolhidos.FirstOrDefault(EhNuvemLaz);
            var rcsEscolhido = escolhidos.FirstOrDefault(a =>
                Path.GetExtension(a).Equals(".rcs", StringComparison.OrdinalIgnoreCase));
            // When only an .rcs was picked, a same-named .laz, then .las, then .copc.laz in the
            // same folder is tried, in that order.
            if (laz == null && rcsEscolhido != null)
                laz = IrmaoComExtensao(rcsEscolhido, ".laz", ".las", ".copc.laz");
            if (laz == null)
            {
                Ms.Mostrar(null,
                    "Envie o .rcs junto com o .laz ou .las da mesma nuvem (mesmo nome).\n\n" +
                    "Para acrescentar o .rcs a uma nuvem que já está no portal, use \"Anexar versão para AutoCAD\" na página dela.",
                    "Enviar Nuvem", Ms.Tipo.Aviso);
                return;
            }
            // A picked .rcs is used first. Otherwise a same-named .rcs beside the cloud is used if
            // it exists; if not, the cloud is sent without one.
            var rcs = rcsEscolhido ?? IrmaoComExtensao(laz, ".rcs");
            var arquivos = new List<ArquivoEnvio> { new("base_file", laz) };
            if (rcs != null) arquivos.Add(new("rcs_file", rcs));
            // The size in the summary is the sum of all files being sent.
            long total = arquivos.Sum(a => new FileInfo(a.Caminho).Length);
            var semExt = Path.GetFileNameWithoutExtension(laz);
            // A name like "area.copc.laz" loses its ".copc" as well, so the suggested title is
            // "area".
            if (semExt.EndsWith(".copc", StringComparison.OrdinalIgnoreCase)) semExt = semExt[..^5];
            var resumo = Path.GetFileName(laz) + (rcs != null ? " + " + Path.GetFileName(rcs) + " (para AutoCAD)" : "")
                       + " · " + Tamanho(total);
            // EnvioNuvem holds the file list and the cloud path. Its ConferirAsync is passed as
            // conferirAntes and its PrepararAsync as the preparation step, with no step title and
            // no temporary folder.
            var envio = new EnvioNuvem { arquivos = arquivos, laz = laz };
            await EnviarAoPortalAsync("Enviar Nuvem", "nuvem", resumo, semExt,
                rcs == null ? "Sem .rcs com o mesmo nome na pasta: a nuvem vai sem a versão para AutoCAD (o AutoCAD sem ReCap não abre a nuvem)." : null,
                preparo: (null, envio.PrepararAsync), pastaTemp: null, conferirAntes: envio.ConferirAsync);
        }

        /// <summary>Nuvem em .laz ou .las.</summary>
        private static bool EhNuvemLaz(string arquivo)
        {
            // A ".copc.laz" file also counts here, because GetExtension returns only ".laz".
            var ext = Path.GetExtension(arquivo).ToLowerInvariant();
            return ext == ".laz" || ext == ".las";
        }

        /// <summary>
        /// Looks in the same folder for a file with the same base name and one of the given
        /// extensions, tried in order. Returns the first that exists, or null. A trailing ".copc"
        /// is dropped from the base first, so for "a.copc.laz" the .rcs candidate is "a.rcs".
        /// </summary>
        private static string IrmaoComExtensao(string arquivo, params string[] extensoes)
        {
            var pasta = Path.GetDirectoryName(arquivo);
            var semExt = Path.GetFileNameWithoutExtension(arquivo);
            if (semExt.EndsWith(".copc", StringComparison.OrdinalIgnoreCase)) semExt = semExt[..^5];
            foreach (var ext in extensoes)
            {
                var candidato = Path.Combine(pasta ?? "", semExt + ext);
                if (File.Exists(candidato)) return candidato;
            }
            return null;
        }

        /// <summary>Fecha a janelinha de progresso e dá um tempo antes da próxima caixa.</summary>
        private static async Task FecharProgresso(ProgressoTarefa pt)
        {
            // Callers have to await this before showing the next dialog; otherwise the short delay
            // that lets the window close is lost.
            pt.FecharJa();
            // Dá tempo pro fechamento chegar ao ZWCAD ANTES da pergunta (a caixa de
            // resumo que vem depressa demais passava POR CIMA da janelinha ainda presente,
            // que ficava emperrada onde estava).
            await Task.Delay(350);
        }

        /// <summary>
        /// Builds the progress line for an upload. Speed is in MiB per second, with elapsed time
        /// floored at 0.5 s. Speed, time left and the limit warning appear only after 2 s and once
        /// some bytes are sent. For example, 200 of 1000 MiB after 40 s gives 5.0 MB/s and 800/5 =
        /// 160 s, shown as "3 min".
        /// </summary>
        private static string DetalheEnvio(long enviado, long total, TimeSpan decorrido)
        {
            double mbps = enviado / 1048576.0 / Math.Max(0.5, decorrido.TotalSeconds);
            string det = Tamanho(enviado) + " de " + Tamanho(total);
            if (decorrido.TotalSeconds >= 2 && enviado > 0)
            {
                det += $" · {mbps:0.0} MB/s";
                // The 0.01 floor keeps the division finite. The limit warning fires once elapsed
                // plus estimated time exceeds 95% of LimitePorEnvio, so it shows a little before
                // the estimate reaches the limit.
                double restanteSeg = (total - enviado) / 1048576.0 / Math.Max(0.01, mbps);
                if (enviado < total) det += " · faltam " + TempoLegivel(restanteSeg);
                // avisa quando, nesta velocidade, o envio passa do limite do portal
                if (decorrido.TotalSeconds + restanteSeg >
                    GeoNodeEnvioClient.LimitePorEnvio.TotalSeconds * 0.95)
                    det += " · nesta velocidade passa do limite de 1 h do portal";
            }
            return det;
        }

        /// <summary>Tempo restante legível.</summary>
        private static string TempoLegivel(double seg)
        {
            // Minutes are rounded up and hours get one decimal. For example, 59 s gives "menos de
            // 1 min", 61 s gives "2 min" and 5400 s gives "1.5 h"; the decimal separator follows
            // the current culture.
            if (seg < 60) return "menos de 1 min";
            // até uma hora, em minutos
            if (seg < 3600) return Math.Ceiling(seg / 60.0) + " min";
            return (seg / 3600.0).ToString("0.0") + " h";
        }

        private static string Tamanho(long bytes)
        {
            // Uses binary units. Below 1 MiB it shows whole KB with a floor of 1, so 0 or 500
            // bytes show "1 KB". Below 1 GiB it shows MB with one decimal, for example 1572864
            // bytes gives "1.5 MB"; above that, GB with two decimals.
            if (bytes < 1048576) return Math.Max(1, bytes / 1024) + " KB";
            if (bytes < 1024L * 1048576) return (bytes / 1048576.0).ToString("0.0") + " MB";
            return (bytes / (1024.0 * 1048576)).ToString("0.00") + " GB";
        }

        // Acha o caminho do arquivo da nuvem ligado à entidade: primeiro nas
        // propriedades da própria entidade, depois na definição que ela referencia.
        private static string CaminhoDaNuvem(Autodesk.AutoCAD.DatabaseServices.Entity ent, Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            // The entity's own string properties are checked first; the referenced definitions are
            // tried only when they give no path.
            string c = CaminhoEmPropriedades(ent);
            if (c != null) return c;
            // Refaz o caminho a partir da definição referenciada, se ela ainda responde.
            try
            {
                // Follows each public ObjectId property without parameters whose name contains
                // "Def", and returns the first cloud path found on the object it refers to. A
                // property or object that fails to read is skipped.
                foreach (var pi in ent.GetType().GetProperties(
                                     System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    if (pi.PropertyType != typeof(Autodesk.AutoCAD.DatabaseServices.ObjectId)) continue;
                    if (pi.GetIndexParameters().Length != 0) continue;
                    if (pi.Name.IndexOf("Def", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Autodesk.AutoCAD.DatabaseServices.ObjectId id;
                    try { id = (Autodesk.AutoCAD.DatabaseServices.ObjectId)pi.GetValue(ent, null); }
                    catch { continue; }
                    if (id.IsNull || !id.IsValid) continue;
                    Autodesk.AutoCAD.DatabaseServices.DBObject def;
                    try { def = tr.GetObject(id, OpenMode.ForRead); }
                    catch { continue; }
                    c = CaminhoEmPropriedades(def);
                    if (c != null) return c;
                }
            }
            catch { }
            return null;
        }

        // Localiza, por reflexão, uma propriedade string que aponte para o arquivo
        // da nuvem (extensão .rcs/.las/.laz/.rcp/.ply/.xyz).
        private static string CaminhoEmPropriedades(object o)
        {
            if (o == null) return null;
            try
            {
                foreach (var pi in o.GetType().GetProperties(System.Reflection.BindingFlags.Public
                                                           | System.Reflection.BindingFlags.Instance))
                {
                    // Only string properties without indexers, with "File", "Path" or "Source" in
                    // the name, are read.
                    if (pi.PropertyType != typeof(string)) continue;
                    if (pi.GetIndexParameters().Length != 0) continue;
                    string nome = pi.Name;
                    if (nome.IndexOf("File",   StringComparison.OrdinalIgnoreCase) < 0
                     && nome.IndexOf("Path",   StringComparison.OrdinalIgnoreCase) < 0
                     && nome.IndexOf("Source", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string v;
                    try { v = pi.GetValue(o, null) as string; }
                    catch { continue; }
                    if (string.IsNullOrWhiteSpace(v)) continue;
                    // The extension is compared in lower case, so ".LAZ" also matches, but the
                    // value is returned exactly as stored. The first match in reflection order
                    // wins.
                    string e = v.ToLowerInvariant();
                    if (e.EndsWith(".rcs") || e.EndsWith(".las") || e.EndsWith(".laz")
                     || e.EndsWith(".rcp") || e.EndsWith(".ply") || e.EndsWith(".xyz")) return v;
                }
            }
            catch { }
            return null;
        }

        // Cor RGB (0-255) com que desenhar uma classe, pela paleta unificada; null
        // caso a classe não tenha cor conhecida.
        static Color CorDaClasse(string slug)
        {
            // Looks up the slug in _coresClasse and builds a true color from the first three
            // numbers of the entry. A null or unknown slug returns null.
            int[] c;
            if (slug == null || !_coresClasse.TryGetValue(slug, out c)) return null;
            return Color.FromRgb((byte)c[0], (byte)c[1], (byte)c[2]);
        }

        async Task BaixarCurvas(AoiHelper.Aoi aoi, string municipioNuvem = null)
        {
            // Any status other than OK, including Enter or Escape, uses the 1.0 m default.
            var adistr = Ed.GetDouble("\nIntervalo entre curvas (m) <1.0>: ");
            double intervalo = adistr.Status == PromptStatus.OK ? adistr.Value : 1.0;
            // The three steps are indexed 0, 1 and 2, in the order the Passo calls below use them.
            var esc = Tarefa("Curvas de nível", "MDT e curvas geradas no servidor",
                new(string, int)[] { ("Servidor: gerando o MDT e as curvas", 75),
                                     ("Baixando as curvas", 10),
                                     ("Inserindo no desenho", 15) });
            // On failure the progress window is marked failed with a shortened message and the
            // exception is rethrown to the caller. The window is disposed either way.
            try
            {
                Passo(0, "intervalo " + intervalo.ToString("0.##") + " m");
                // The job uses the municipality passed in, or else the current one, over the AOI
                // bounding box.
                var job = await PluginApp.Api.DerivadoMdtAsync(
                    municipioNuvem ?? PluginApp.MunicipioAtual, aoi.Bbox, 0.5, intervalo, "dxf_curvas");
                // Waits until the server job finishes, reporting progress under the "Curvas de
                // nível" title. It cannot be cancelled from here.
                job = await PluginApp.Api.AguardarJobAsync(job.JobId,
                            Progresso("Curvas de nível"), CancellationToken.None, 1500, VigiaJobMs);

                // The downloaded DXF is stored at a cache path built from the current
                // municipality, the "mdt" product, the bbox and the extension.
                string destino = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "mdt", aoi.Bbox, ".dxf");
                Passo(1, null);
                await PluginApp.Api.BaixarAsync(job, destino, CancellationToken.None);
                Passo(2, null);
                // The DXF is inserted using the drawing's georeference, on the given layer name.
                EntityFactory.InserirDxf(destino, LerGeoref(), "GEOM_MDT_CURVAS_MESTRA", false);
                Ed.WriteMessage($"\n✔ Curvas de nível ({intervalo} m) inseridas.\n");
            }
            catch (Exception ex) { esc?.Falhar(Resumo1(ex.Message)); throw; }
            finally { esc?.Dispose(); }
        }

        /// <summary>
        /// GMMDT checks the licence and the drawing, shows the outline of the published cloud that
        /// best overlaps the current view, and then hands off to GMMDTAREA.
        /// </summary>
        [CommandMethod("GMMDT")]
            public async void Mdt()
            {
                if (!GalmeRen.VelbeLia.ZWCAD.Licenciamento.LicencaGuarda.Ok()) return;
                if (!Conferir()) return;

                GeorefTransform georef = LerGeoref();
                // The georeference and drawing unit are settled before any cloud extent is drawn
                // with them.
                GarantirUnidade(georef);

                // A área das curvas sempre sai do desenho, exatamente como nos outros
                // produtos (GMORTO, GMVETORES…): nada de listar arquivos de nuvem ou
                // indagar nome. O comando busca as nuvens no servidor e delimita.

                // Mostra sobre o desenho o retângulo da nuvem publicada que mais cobre a
                // vista atual, para o operador posicionar a área das curvas.
                try
                {
                    // With no published cloud the command stops here, and GMMDTAREA is never sent.
                    var nuvens = await NuvensPublicadas();
                    if (nuvens.Count == 0)
                    {
                        Ed.WriteMessage("\n⚠ Nenhuma nuvem de pontos publicada — o MDT precisa da nuvem densa. Veja GMNUVENS.\n");
                        return;
                    }
                    // Em que retângulo o operador pôs a visão do desenho
                    GalmeRen.VelbeLia.Core.Models.Bbox visao = null;
                    // The view rectangle is built from the view centre and its width and height.
                    // If reading the view fails, visao stays null and every cloud scores 0.
                    try { using (var v = Ed.GetCurrentView())
                          { var c = v.CenterPoint;
                            visao = new GalmeRen.VelbeLia.Core.Models.Bbox
                                { MinX = c.X - v.Width / 2, MaxX = c.X + v.Width / 2, MinY = c.Y - v.Height / 2, MaxY = c.Y + v.Height / 2 }; } }
                    catch { }

                    // Qual nuvem cobre a área desejada: aquela cujo retângulo engloba mais
                    // da visão. As coordenadas são as dos desenhos, em metros.
                    var nuvem = (GalmeRen.VelbeLia.Core.Api.NuvemPublicada)null;
                    // Starting at -1 means the first cloud with an extent is chosen even with no
                    // overlap. A later cloud replaces it only with a strictly larger overlap, so
                    // ties keep the earlier one; overlaps 0, 40 and 40 choose the second.
                    double melhor = -1;
                    foreach (var n in nuvens)
                    {
                        if (n.Extent == null) continue;
                        double ov = visao != null && BoxsSobrepoem(visao, n.Extent)
                                  ? AreaSobreposta(visao, n.Extent) : 0;
                        if (ov > melhor) { melhor = ov; nuvem = n; }
                    }
                    // The outline is shown only when some cloud had an extent.
                    if (nuvem != null) MostrarLimiteMundo(nuvem.Extent, georef, $"da nuvem \"{nuvem.Municipio}\"");

                    if (nuvens.Count > 1)
                        Ed.WriteMessage($"\n  ({nuvens.Count} nuvens publicadas — a área que você desenhar escolhe a nuvem que a cobre)");
                }
                catch (Exception ex) { Ed.WriteMessage("\n  ⚠ [nuvem] " + ex.Message); }

                // Segue para GMMDTAREA, que pede a área e gera as curvas.
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                // GMMDTAREA is still sent when the cloud lookup threw. The trailing space acts as
                // Enter.
                doc?.SendStringToExecute("GMMDTAREA ", true, false, true);
            }

        /// <summary>
        /// Runs the attach chain one file per call and is called again from NuvemCommandEnded. An
        /// empty or null queue ends the chain.
        /// </summary>
        private static void ProximaNuvem()
        {
            if (_filaNuvem == null || _filaNuvem.Count == 0)
            {
                // The cleanup runs only while a chain is active, that is, while _docNuvem is set.
                if (_docNuvem != null)
                {
                    // Unsubscribing first keeps later attach commands from re-entering the chain.
                    _docNuvem.CommandEnded -= NuvemCommandEnded;
                    try { NormalizarCamadasNuvem(_docNuvem.Database); } catch { }
                    // Layers are normalized before visibility is applied, so the visibility set
                    // acts on the final layers.
                    if (_visiveisNuvem != null) AplicarVisibilidade(_docNuvem.Database, _visiveisNuvem);
                    _docNuvem.SendStringToExecute("._ZOOM\n_E\n", true, false, false);
                    _docNuvem      = null;
                    _visiveisNuvem = null;
                }
                return;
            }
            // par.Key is the cloud file path and par.Value is the target layer name.
            var par = _filaNuvem.Dequeue();

            try
            {
                Bd.Database db = _docNuvem.Database;
                using (var lk = _docNuvem.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (Bd.LayerTable)tr.GetObject(db.LayerTableId, Bd.OpenMode.ForRead);
                    // A layer that doesn't exist leaves the current layer unchanged, and
                    // FixarCamadaNovas then moves nothing either.
                    if (lt.Has(par.Value)) db.Clayer = lt[par.Value];
                    tr.Commit();
                }
            }
            catch { }

            _camadaNuvemAtual  = par.Value;
            // The snapshot is taken before the attach, so the new entities are the ones whose
            // handles are not in this set.
            _handlesAntesNuvem = HandlesModelSpace(_docNuvem.Database);
            // Sent without echo. The chain continues only when NuvemCommandEnded sees this command
            // end.
            _docNuvem.SendStringToExecute($"._-POINTCLOUDATTACH\n\"{par.Key}\"\n{RespostasAnexoNuvem(par.Key)}", true, false, false);
        }

        private static void NuvemCommandEnded(object sender, CommandEventArgs e)
        {
            // Reacts only to commands whose global name contains POINTCLOUDATTACH, ignoring case;
            // other commands that end in between are ignored.
            if ((e.GlobalCommandName ?? "").IndexOf("POINTCLOUDATTACH", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The new entities are fixed first, because ProximaNuvem replaces the handle
                // snapshot and the target layer for the next file.
                FixarCamadaNovas();
                ProximaNuvem();
            }
        }

        /// <summary>True se a entidade é do objeto de nuvem de pontos.</summary>
        private static bool EhEntidadeNuvem(Bd.Entity ent, Bd.ObjectId id)
        {
            // Matches when either the runtime type name or the object's class name contains
            // "PointCloud", ignoring case. A class name that cannot be read counts as empty.
            if (ent == null) return false;
            string classe = "";
            try { classe = id.ObjectClass?.Name ?? ""; } catch { }
            return ent.GetType().Name.IndexOf("PointCloud", System.StringComparison.OrdinalIgnoreCase) >= 0
                || classe.IndexOf("PointCloud", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Collects Handle.Value for every model-space object. On an error it returns whatever it
        /// gathered so far, which may be empty.
        /// </summary>
        private static HashSet<long> HandlesModelSpace(Bd.Database db)
        {
            var hs = new HashSet<long>();
            try
            {
                using var tr = db.TransactionManager.StartTransaction();
                var msp = (Bd.BlockTableRecord)tr.GetObject(Bd.SymbolUtilityServices.GetBlockModelSpaceId(db), Bd.OpenMode.ForRead);
                foreach (Bd.ObjectId id in msp) hs.Add(id.Handle.Value);
                tr.Commit();
            }
            catch { }
            return hs;
        }

        /// <summary>Garante que cada nuvem anexada entre na camada da sua classe.</summary>
        private static int NormalizarCamadasNuvem(Bd.Database db)
        {
            // Moves each point-cloud entity to the layer mapped from its file name. The base name
            // up to the first "__" is the key into _camadasClasse, so "ground__part1.laz" uses key
            // "ground". Entities are left as they are when they have no path, when "__" is missing
            // or comes first, when the key is unknown or when the layer doesn't exist. Returns how
            // many entities were moved.
            int n = 0;
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            // Without an active document nothing is changed and 0 is returned.
            if (doc == null) return 0;
            try
            {
                using var lk = doc.LockDocument();
                using var tr = db.TransactionManager.StartTransaction();
                var lt  = (Bd.LayerTable)tr.GetObject(db.LayerTableId, Bd.OpenMode.ForRead);
                var msp = (Bd.BlockTableRecord)tr.GetObject(Bd.SymbolUtilityServices.GetBlockModelSpaceId(db), Bd.OpenMode.ForRead);
                foreach (Bd.ObjectId id in msp)
                {
                    var ent = tr.GetObject(id, Bd.OpenMode.ForRead) as Bd.Entity;
                    if (!EhEntidadeNuvem(ent, id)) continue;

                    string caminho = CaminhoDaNuvem(ent, tr);
                    if (string.IsNullOrEmpty(caminho)) continue;
                    string slug = System.IO.Path.GetFileNameWithoutExtension(caminho);
                    int corte = slug.IndexOf("__", System.StringComparison.Ordinal);
                    if (corte <= 0 || !_camadasClasse.TryGetValue(slug.Substring(0, corte), out var camada)) continue;
                    if (!lt.Has(camada)) continue;
                    if (string.Equals(ent.Layer, camada, System.StringComparison.OrdinalIgnoreCase)) continue;
                    // Entities are opened for reading and upgraded only when a move is actually
                    // needed.
                    ent.UpgradeOpen();
                    ent.Layer = camada;
                    n++;
                }
                // An exception skips Commit, so none of the moves from this pass are kept; the
                // counted n is still returned and the error is written to the history.
                tr.Commit();
            }
            catch (System.Exception ex) { try { Ed.WriteMessage($"\n  [nuvem] normalizar camadas: {Resumo1(ex.Message)}"); } catch { } }
            return n;
        }

        private static void FixarCamadaNovas()
        {
            // The snapshot is cleared before anything else, so a second end event for the same
            // attach finds null and does nothing.
            var antes  = _handlesAntesNuvem;
            var camada = _camadaNuvemAtual;
            _handlesAntesNuvem = null;
            if (_docNuvem == null || antes == null || string.IsNullOrEmpty(camada)) return;
            try
            {
                Bd.Database db = _docNuvem.Database;
                using (var lk = _docNuvem.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (Bd.LayerTable)tr.GetObject(db.LayerTableId, Bd.OpenMode.ForRead);
                    // With the target layer missing, the transaction ends without moving anything.
                    if (!lt.Has(camada)) { tr.Commit(); return; }   // camada não existe — não faz nada
                    var msp = (Bd.BlockTableRecord)tr.GetObject(Bd.SymbolUtilityServices.GetBlockModelSpaceId(db), Bd.OpenMode.ForRead);
                    foreach (Bd.ObjectId id in msp)
                    {
                        // Only objects whose handle was not in the snapshot, meaning those created
                        // since the attach was sent, are moved.
                        if (antes.Contains(id.Handle.Value)) continue;
                        var ent = tr.GetObject(id, Bd.OpenMode.ForRead) as Bd.Entity;
                        if (!EhEntidadeNuvem(ent, id)) continue;
                        if (string.Equals(ent.Layer, camada, System.StringComparison.OrdinalIgnoreCase)) continue;
                        ent.UpgradeOpen();
                        ent.Layer = camada;
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { try { Ed.WriteMessage($"\n  [nuvem] fixar camada: {Resumo1(ex.Message)}"); } catch { } }
        }
    }
}
