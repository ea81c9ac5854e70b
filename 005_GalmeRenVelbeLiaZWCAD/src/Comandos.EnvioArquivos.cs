/*
 * Hosts the ZWCAD commands that upload files to a web portal, plus a helper that drops a cadastral
 * point into model space. Each GMENVIAR command is an async void entry point that awaits its Async
 * worker and hands any exception to Erro. The 3D-model and point-cloud workers check the license,
 * ask for files and validate them locally. They then pass a title, a summary, an optional warning
 * and a file-list producer to EnviarAoPortalAsync. The cloud worker also passes a callback that
 * asks the portal for a same-named cloud before uploading. PedirImagemDoDesenho converts a picked
 * raster's placement into world-metre bounds through the drawing's georeference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;
using Application = ZwSoft.ZwCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Ponto de cadastro: DBPoint na camada de cadastro sem modelo +
        /// os atributos da ficha gravados no ponto.
        /// </summary>
        static void PontoCadastro(Document doc, Point3d p, FichaPlanta ficha)
        {
            // The layer is created on first use, so every point lands on this one fixed layer
            // whether or not the drawing already had it.
            const string CAMADA = "GEOM_CADASTRO_ARVORES_SEM_MODELO";
            // The lock is disposed after the transaction, so the commit still happens while the
            // document is locked.
            using (var __geomLock = doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                // The layer table is opened for read and upgraded only when the layer is missing,
                // so the common path never opens it for write.
                if (!lt.Has(CAMADA))
                {
                    lt.UpgradeOpen();
                    var ltr = new LayerTableRecord { Name = CAMADA, Color = Color.FromColorIndex(ColorMethod.ByAci, 8) };
                    lt.Add(ltr);
                    // Registering the new record with the transaction must follow Add, so the
                    // record is committed or rolled back together with the point.
                    tr.AddNewlyCreatedDBObject(ltr, true);
                }
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                var pto = new DBPoint(p) { Layer = CAMADA };
                ms.AppendEntity(pto);
                tr.AddNewlyCreatedDBObject(pto, true);
                // The form is written only after AppendEntity and AddNewlyCreatedDBObject, so the
                // point already belongs to the database and the transaction when its attributes
                // are stored.
                ficha.Gravar(pto, tr);
                // If Gravar throws, Commit is skipped and disposing the transaction discards the
                // point and any layer created above.
                tr.Commit();
            }
        }

        // ---------------------------------------------------------------
        // Enviar ao portal
        // ---------------------------------------------------------------

        /// <summary>
        /// Teste: GM_TESTE_ENVIO_SEMPERMISSAO=1 simula a conta sem permissão de upload.
        /// GM_TESTE_ENVIO_SEMREDE=1 aponta o "portal" pra um endereço fechado, pra testar o
        /// caminho do erro de rede.
        /// </summary>
        private static bool TesteSemPermissao =>
            Environment.GetEnvironmentVariable("GM_TESTE_ENVIO_SEMPERMISSAO") == "1";

        /// <summary>
        /// Only the exact value "1" switches the test on; any other value, including unset, yields
        /// null.
        /// </summary>
        private static string TesteEnderecoSemRede =>
            Environment.GetEnvironmentVariable("GM_TESTE_ENVIO_SEMREDE") == "1"
                ? "https://127.0.0.1:9" : null;

        /// <summary>
        /// The try/catch is required because an exception escaping an async void method would not
        /// come back to the command caller.
        /// </summary>
        [CommandMethod("GMENVIARCAMADA")]
        public async void EnviarCamada() { try { await EnviarCamadaAsync(); } catch (Exception ex) { Erro(ex); } }

        [CommandMethod("GMENVIARORTO")]
        public async void EnviarOrtofoto() { try { await EnviarOrtofotoAsync(); } catch (Exception ex) { Erro(ex); } }

        [CommandMethod("GMENVIAR3D")]
        public async void EnviarModelo3D() { try { await EnviarModelo3DAsync(); } catch (Exception ex) { Erro(ex); } }

        [CommandMethod("GMENVIARNUVEM")]
        public async void EnviarNuvem() { try { await EnviarNuvemAsync(); } catch (Exception ex) { Erro(ex); } }

        /// <summary>Nome da camada da entidade (null se não der pra ler).</summary>
        private static string CamadaDe(ObjectId id)
        {
            // Any failure, such as an erased or invalid id, makes the method return null instead
            // of throwing.
            try
            {
                using (var tr = id.Database.TransactionManager.StartTransaction())
                {
                    // The `as` cast gives null for non-entity objects, so ent?.Layer also returns
                    // null for them.
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    tr.Commit();
                    return ent?.Layer;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Acha a imagem no desenho e calcula a extensão dela em metros de mundo.
        /// Só aceita imagem na vertical (norte pra cima):
        /// o portal publica raster só assim.
        /// </summary>
        private (string arquivo, double[] limites) PedirImagemDoDesenho()
        {
            var per = new PromptEntityOptions("\nClique na imagem (raster) a enviar:");
            per.SetRejectMessage("\nIsso não é uma imagem raster.");
            // Passing true for exact match accepts RasterImage itself and rejects derived classes.
            per.AddAllowedClass(typeof(RasterImage), true);
            var r = Ed.GetEntity(per);
            // A cancelled pick returns (null, null), which callers treat as an abort.
            if (r.Status != PromptStatus.OK) return (null, null);

            // The georeference is read before the document lock is taken.
            var gt = LerGeoref();
            var doc = Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var img = (RasterImage)tr.GetObject(r.ObjectId, OpenMode.ForRead);
                var def = tr.GetObject(img.ImageDefId, OpenMode.ForRead) as RasterImageDef;
                // The active file name is tried first and the source name is the fallback when the
                // active one is empty or missing on disk.
                string origem = def?.ActiveFileName;
                if (string.IsNullOrEmpty(origem) || !File.Exists(origem)) origem = def?.SourceFileName;
                // A relative path is resolved against the drawing's folder; an unsaved drawing has
                // no Filename, so the path stays relative and the File.Exists check below decides.
                if (!string.IsNullOrEmpty(origem) && !Path.IsPathRooted(origem) && !string.IsNullOrEmpty(doc.Database.Filename))
                    origem = Path.Combine(Path.GetDirectoryName(doc.Database.Filename) ?? "", origem);

                // Lê a orientação ANTES do tr.Commit().
                var vector = img.Orientation;
                tr.Commit();

                if (string.IsNullOrEmpty(origem) || !File.Exists(origem))
                {
                    Mensagem.Mostrar(null, "Não encontrei o arquivo desta imagem no disco:\n" + (origem ?? "(sem caminho)"),
                        "Enviar Ortofoto", Mensagem.Tipo.Aviso);
                    return (null, null);
                }

                // Imagem girada no desenho não serve.
                if (Math.Abs(vector.Xaxis.Y) > 1e-6 * vector.Xaxis.Length
                    || Math.Abs(vector.Yaxis.X) > 1e-6 * vector.Yaxis.Length)
                {
                    // This runs when the X axis has a Y component, or the Y axis an X component,
                    // above one millionth of its length; for example, an X axis of (1000, 0.01)
                    // fails because 0.01 > 0.001.
                    Mensagem.Mostrar(null, "Esta imagem está girada no desenho. O portal só publica imagem alinhada ao norte.\n\nEnvie o arquivo original georreferenciado (\"Arquivo do disco\").",
                        "Enviar Ortofoto", Mensagem.Tipo.Aviso);
                    return (null, null);
                }
                // The orientation origin is one image corner and the axis vectors span its width
                // and height; for origin (100,200), Xaxis (50,0) and Yaxis (0,30), the box is x
                // 100..150 and y 200..230, and Min/Max also covers mirrored negative axes.
                double x1d = vector.Origin.X, y1d = vector.Origin.Y;
                double x2d = x1d + vector.Xaxis.X;
                double y2d = y1d + vector.Yaxis.Y;
                double xmin = Math.Min(x1d, x2d), xmax = Math.Max(x1d, x2d);
                double ymin = Math.Min(y1d, y2d), ymax = Math.Max(y1d, y2d);

                // Converte as esquinas do desenho para m (mundo)
                var (mxMin, myMin, _) = gt.DesenhoParaMundo(xmin, ymin, 0);
                var (mxMax, myMax, _) = gt.DesenhoParaMundo(xmax, ymax, 0);
                // Min/Max is applied again in case the transform flips an axis; the array order is
                // xmin, ymin, xmax, ymax.
                var limites = new double[] { Math.Min(mxMin, mxMax), Math.Min(myMin, myMax), Math.Max(mxMin, mxMax), Math.Max(myMin, myMax) };
                return (origem, limites);
            }
        }

        /// <summary>Modelo 3D: Tiled Model pronto (.zip) ou malha do desenho.</summary>
        private async Task EnviarModelo3DAsync()
        {
            if (!LicencaGuarda.Ok()) return;

            // Escolher returns the index of the clicked button: 0 is the .zip file, 1 is the
            // drawing mesh, and any other value, such as Cancelar, ends the command.
            int origem = Mensagem.Escolher(null,
                "De onde vem o modelo 3D?\n\n" +
                "Arquivo: um Tiled Model (.zip) pronto.\nMalha do desenho: o Modelo 3D (cor ou foto) que está no desenho, inteiro ou recortado; o GeoMunicípios monta o Tiled Model.",
                "Enviar Modelo 3D", Mensagem.Tipo.Pergunta,
                "Arquivo Tiled Model (.zip)", "Malha do desenho", "Cancelar");
            if (origem == 1) { await EnviarMalhaDoDesenhoAsync(); return; }
            if (origem != 0) return;
            string arquivo = EscolherArquivo("Enviar Modelo 3D",
                "Tiled Model (*.zip)|*.zip|Todos os arquivos (*.*)|*.*");
            // A null path means the file dialog was cancelled.
            if (arquivo == null) return;

            string erro = ConferirTiledModel(arquivo);
            if (erro != null)
            {
                Mensagem.Mostrar(null, erro, "Enviar Modelo 3D", Mensagem.Tipo.Aviso);
                return;
            }

            string pasta = PastaTemporariaEnvio();
            string titulo = Path.GetFileNameWithoutExtension(arquivo);
            // The warning doubles the size because the same file is sent twice; for a 150 MB zip
            // it reports 300 MB, while a zip of 100 MB or less gets no warning.
            long tamanhoZip = new FileInfo(arquivo).Length;
            // O .zip vai duas vezes no mesmo envio (base_file e zip_file); acima de 100 MB
            // avisa o tamanho total que vai subir.
            string avisoModelo = tamanhoZip > 100L * 1024 * 1024
                ? "O portal recebe o Tiled Model (.zip) duas vezes no mesmo envio (é como ele abre o .zip): vão "
                  + Tamanho(2L * tamanhoZip) + "."
                : null;
            // Both form fields point at the same path, the producer ignores its arguments and
            // returns an already completed task, and the final null means no pre-upload check.
            await EnviarAoPortalAsync("Enviar Modelo 3D", "modelo 3D",
                Path.GetFileName(arquivo) + " · Tiled Model (.zip) · " + Tamanho(tamanhoZip),
                titulo, avisoModelo,
                ("Preparando o pacote", (pt, ct) => Task.FromResult(new List<ArquivoEnvio>
                {
                    new ArquivoEnvio("base_file", arquivo),
                    new ArquivoEnvio("zip_file", arquivo)
                })), pasta, null);
        }

        /// <summary>
        /// Confere o .zip antes de enviar: o portal procura o tileset.json na RAIZ do .zip.
        /// Devolve o texto do aviso ou null se está OK.
        /// </summary>
        private static string ConferirTiledModel(string arquivo)
        {
            // The extension is checked before opening, so a non-.zip file never reaches ZipFile.
            if (!Path.GetExtension(arquivo).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                return "O portal aceita o modelo 3D só como Tiled Model (.zip).\n\nEscolha o arquivo .zip do Tiled Model.";
            try
            {
                // A root entry has a FullName equal to the bare name; "modelo/tileset.json" fails
                // that test but matches on Name, so the nested-folder message names "modelo".
                using (var zip = ZipFile.OpenRead(arquivo))
                {
                    // tileset.json na raiz, sem diferenciar maiúsculas; dentro de subpasta gera o aviso.
                    if (zip.Entries.Any(e => e.FullName.Equals("tileset.json", StringComparison.OrdinalIgnoreCase)))
                        return null;
                    var aninhado = zip.Entries.FirstOrDefault(e =>
                        e.Name.Equals("tileset.json", StringComparison.OrdinalIgnoreCase));
                    return aninhado != null
                        ? "O tileset.json está dentro da pasta \"" + Path.GetDirectoryName(aninhado.FullName)
                          + "\" do .zip, e o portal procura na raiz.\n\nCompacte o CONTEÚDO da pasta (não a pasta) num Tiled Model (.zip)."
                        : "Este .zip não é um Tiled Model (falta o tileset.json).\n\nEscolha o Tiled Model (.zip) do modelo 3D.";
                }
            }
            catch (Exception ex)
            {
                // Any failure to read the archive, such as a corrupt or locked file, becomes a
                // user message instead of an exception.
                return "Não consegui abrir o arquivo (" + ex.Message + "). Ele precisa ser um Tiled Model (.zip).";
            }
        }

        /// <summary>Nuvem de pontos: .laz/.las (+ .rcs opcional).</summary>
        private async Task EnviarNuvemAsync()
        {
            if (!LicencaGuarda.Ok()) return;

            // The dialog allows multiple selection, so the user can pick the .laz and the .rcs
            // together; null means it was cancelled.
            var arquivos = EscolherArquivos("Enviar Nuvem",
                "Nuvem de pontos (*.laz;*.las;*.rcs)|*.laz;*.las;*.rcs|Todos os arquivos (*.*)|*.*",
                true);
            if (arquivos == null) return;

            // A .copc.laz file also matches here, because only its last extension, .laz, is
            // tested.
            string laz = arquivos.FirstOrDefault(a => EhNuvemLaz(a));
            string rcsEscolhido = arquivos.FirstOrDefault(a => Path.GetExtension(a).Equals(".rcs", StringComparison.OrdinalIgnoreCase));
            // Escolheu sozinho o .rcs: o .laz irmão (mesmo nome) é achado sozinho.
            if (laz == null && rcsEscolhido != null)
                laz = IrmaoComExtensao(rcsEscolhido, ".laz", ".las", ".copc.laz");
            // This is reached when no .laz/.las was chosen and no sibling was found for a chosen
            // .rcs, or when only unrelated files were picked.
            if (laz == null)
            {
                Mensagem.Mostrar(null,
                    "Envie o .rcs junto com o .laz ou .las da mesma nuvem (mesmo nome).\n\nPara acrescentar o .rcs a uma nuvem que já está no portal, use \"Anexar versão para AutoCAD\" na página dela.",
                    "Enviar Nuvem", Mensagem.Tipo.Aviso);
                return;
            }

            // O .rcs irmão (mesmo nome) vai no mesmo envio.
            string rcs = rcsEscolhido ?? IrmaoComExtensao(laz, ".rcs");
            // The cloud goes as base_file; the .rcs, when present, is added as rcs_file in the
            // same upload.
            var lista = new List<ArquivoEnvio> { new ArquivoEnvio("base_file", laz) };
            if (rcs != null) lista.Add(new ArquivoEnvio("rcs_file", rcs));
            // The total counts every file sent, and it is shown in the summary line.
            long total = lista.Sum(a => new FileInfo(a.Caminho).Length);

            string titulo = Path.GetFileNameWithoutExtension(laz);
            // For "nuvem.copc.laz", GetFileNameWithoutExtension gives "nuvem.copc", and removing
            // the last 5 characters leaves "nuvem".
            if (titulo.EndsWith(".copc", StringComparison.OrdinalIgnoreCase))
                titulo = titulo.Substring(0, titulo.Length - 5);
            string resumoArquivo = Path.GetFileName(laz) + (rcs != null ? " + " + Path.GetFileName(rcs) + " (para AutoCAD)" : "")
                                  + " · " + Tamanho(total);
            string avisoNuvem = rcs == null
                ? "Sem .rcs com o mesmo nome na pasta: a nuvem vai sem a versão para AutoCAD (o AutoCAD sem ReCap não abre a nuvem)."
                : null;

            // A null step label and a null temp folder are passed, since the files already exist
            // on disk.
            await EnviarAoPortalAsync("Enviar Nuvem", "nuvem", resumoArquivo,
                titulo, avisoNuvem,
                (null, (pt, ct) => Task.FromResult(lista)), null,
                // antes de subir: mesmo nome de arquivo já no portal = provável re-envio
                async (cli, ct) =>
                {
                    // A null result means the portal has no cloud with this file name, so the
                    // callback returns null and the upload goes ahead.
                    string existente = await cli.NuvemNaMesmaPastaAsync(laz, ct);
                    if (existente == null) return null;
                    // The folder name is reused in the suggested rename; for folder "nuvem" and a
                    // .laz file, it proposes "nuvem_2.laz".
                    string pasta = GeoNodeEnvioClient.PastaDaNuvem(laz);
                    return "Já existe no portal uma nuvem com o nome de arquivo \""
                           + Path.GetFileNameWithoutExtension(laz) + "\" (\"" + existente + "\", pasta " + pasta + ").\n\n"
                           + "Enviar esta substituiria os arquivos daquela nuvem. Renomeie o arquivo (e o .rcs junto), por exemplo para "
                           + pasta + "_2" + Path.GetExtension(laz) + ", e envie de novo.";
                });
        }

        private static bool EhNuvemLaz(string a)
        {
            // Only the last extension is read, so "x.copc.laz" gives ".laz".
            string ext = Path.GetExtension(a).ToLowerInvariant();
            return ext == ".laz" || ext == ".las";
        }

        /// <summary>
        /// The extensions are tried in the given order and the first existing file wins; for
        /// "C:\d\nuvem.rcs" it checks nuvem.laz, then nuvem.las, then nuvem.copc.laz.
        /// </summary>
        private static string IrmaoComExtensao(string arquivo, params string[] extensoes)
        {
            string pasta = Path.GetDirectoryName(arquivo);
            string nome = Path.GetFileNameWithoutExtension(arquivo);
            // Removing ".copc" lets "nuvem.copc.laz" find its sibling "nuvem.rcs".
            if (nome.EndsWith(".copc", StringComparison.OrdinalIgnoreCase))
                nome = nome.Substring(0, nome.Length - 5);
            foreach (var ext in extensoes)
            {
                // A null directory, as for a root path, makes the candidate relative to the
                // current directory.
                string cand = Path.Combine(pasta ?? "", nome + ext);
                if (File.Exists(cand)) return cand;
            }
            return null;
        }
    }
}
