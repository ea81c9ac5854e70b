/*
 * Registers CAD commands that place vegetation blocks and build a terrain surface (TIN). Tree and
 * species planting both open the block source once through PlantioArvore, then loop over picked
 * points and give each plant a random scale and rotation. The vegetation library is a folder with
 * a catalogo.json whose path VegBiblioteca saves. GMVEGPASTA sets that folder, GMVEG opens the
 * palette from it (asking for the folder first if needed), GMVEGPLANTAR plants the palette's
 * current selection, and GMVEGIMPORTAR converts 3D models into blocks and merges them into the
 * catalog. GMSUPERFICIE triangulates either points in the drawing or ground points from attached
 * point clouds. For clouds it tries, in order, ground points already extracted by a cached
 * classification, then a cached ground .las, then a server job, and clips to the cloud extent
 * before triangulating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using System.Windows.Forms;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>Comandos do GeoMunicípios.</summary>
    public partial class Comandos
    {
        /// <summary>
        /// Plantio de árvores: comando GMPLANTAR. Loop de pontos — clica no local, clica de novo pra mais árvore,
        /// Enter/Esc encerra. Cada árvore ganha giro e escala aleatórios, pra uma ficar diferente da outra. Uma
        /// entidade por árvore (ver PlantioArvore).
        /// </summary>
        [CommandMethod("GMPLANTAR")]
        public void PlantarArvores()
        {
            // Each command here starts with the license check and returns when it fails; the
            // planting commands do this before their try block, the others inside it.
            if (!LicencaGuarda.Ok()) { return; }
            // The tree source is a fixed path on disk; checking that it exists stops the command
            // before the point loop starts.
            const string ARVORE = "C:\\GeoPDG\\Arvore2\\arvore_lowpoly.dxf";
            if (!File.Exists(ARVORE))
            {
                Ed.WriteMessage("\n⚠ Não achei a árvore em " + ARVORE);
                return;
            }

            Ed.WriteMessage("\nPlantio de árvores. Clique onde plantar; Enter/Esc encerra.");
            Ed.WriteMessage("\n  dica: ligue o OSNAP de nuvem/malha pra árvore pousar no chão.\n");

            // doc is passed to every Plantar call and used for the shading request at the end,
            // where the null-conditional tolerates a missing active document.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            var rnd = new Random();
            // Counts only plants whose Plantar call returned without throwing, so the summary and
            // shading step run only when at least one tree was placed.
            int plantadas = 0;
            try
            {
                // Um objeto por planta, construído uma vez para o comando inteiro.
                using (var arv = new GalmeRen.VelbeLia.ZWCAD.Entidades.PlantioArvore(
                    ARVORE, "GeoMun_Arvore"))
                {
                    // The loop ends only when GetPoint returns a status other than OK, such as
                    // Enter or Esc.
                    while (true)
                    {
                        PromptPointResult ppr = Ed.GetPoint("\nPonto para plantar (Enter/Esc encerra): ");
                        if (ppr.Status != PromptStatus.OK) break;              // Enter/Esc → encerra o loop.
                        // Escala e giro aleatórios pra não ficarem árvores iguais enfileiradas.
                        double escala = 0.85 + rnd.NextDouble() * 0.35;          // 0,85×…1,20×.
                        // Rotation in degrees, from 0 up to just under 360.
                        double yaw = rnd.NextDouble() * 360.0;
                        // A failure on one point is reported and the loop goes on, so one bad pick
                        // neither ends the session nor undoes earlier trees.
                        try { arv.Plantar(doc, ppr.Value, escala, yaw, "GEOM_ARVORE"); plantadas++; }
                        catch (System.Exception exNum) { Ed.WriteMessage("\n  ⚠ " + exNum.Message); }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // This catch covers opening the source in the PlantioArvore constructor, the loop
                // and disposal; it returns before the summary, so nothing is reported or shaded.
                Ed.WriteMessage("\n⚠ Falha ao abrir a árvore: " + ex.Message);
                return;
            }
            if (plantadas > 0)
            {
                Ed.WriteMessage($"\n✔ {plantadas} árvore(s) plantada(s) na camada GEOM_ARVORE " +
                                "(bloco \"GeoMun_Arvore\"). Cada uma é um objeto único: clique " +
                                "pra selecionar e use SCALE/grips pra redimensionar.\n");
                // Queues SHADEMODE with option _R to run after this command returns; the flags ask
                // to activate the document, not to wrap up an inactive one, and to echo the
                // command.
                doc?.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
            }
        }

        // ─── Biblioteca de vegetação (GMVEG / GMVEGPASTA) ───

        /// <summary>
        /// Define a pasta da biblioteca de vegetação: GMVEGPASTA. Pasta sem um catalogo.json legível é recusada
        /// com aviso.
        /// </summary>
        [CommandMethod("GMVEGPASTA")]
        public void DefinirPastaVegetacao()
        {
            try
            {
                if (!LicencaGuarda.Ok()) { return; }
                // The last saved folder is used only to preselect the dialog, and only while it
                // still exists.
                string atual = Entidades.VegBiblioteca.PastaSalva();
                using (var fb = new FolderBrowserDialog())
                {
                    fb.Description = "Escolha a pasta da biblioteca de vegetação (onde está o catalogo.json).";
                    fb.ShowNewFolderButton = false;
                    if (!string.IsNullOrEmpty(atual) && Directory.Exists(atual)) fb.SelectedPath = atual;
                    // Cancelling leaves the saved folder unchanged.
                    if (fb.ShowDialog() != DialogResult.OK) return;
                    string pasta = fb.SelectedPath;
                    string erro;
                    // Carregar returns null and fills erro when the folder can't be read as a
                    // library; the fallback texts cover a null erro.
                    var bib = Entidades.VegBiblioteca.Carregar(pasta, out erro);
                    if (bib == null)
                    {
                        Ed.WriteMessage("\n⚠ " + (erro ?? "não consegui ler a biblioteca."));
                        Ui.Mensagem.Mostrar(null, (erro ?? "Não consegui ler a biblioteca.") + "\n\nA pasta precisa ter um catalogo.json.",
                            "Vegetação", Ui.Mensagem.Tipo.Aviso);
                        return;
                    }
                    // The folder is saved only after it loaded, so a folder without a readable
                    // catalog is never stored.
                    Entidades.VegBiblioteca.SalvarPasta(pasta);
                    Ed.WriteMessage($"\n✔ Biblioteca de vegetação definida: {bib.Especies.Count} espécie(s) em {pasta}\n");
                }
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>Abre a palheta visual de vegetação (GMVEG) — ver Ui.PaletaVegetacao.</summary>
        [CommandMethod("GMVEG")]
        public void AbrirPaletaVegetacao()
        {
            try
            {
                if (!LicencaGuarda.Ok()) { return; }
                string erro;
                // Loads from the saved folder; with none saved, or one that no longer loads, bib
                // is null.
                var bib = Entidades.VegBiblioteca.Carregar(Entidades.VegBiblioteca.PastaSalva(), out erro);
                if (bib == null)
                {
                    Ed.WriteMessage("\nGeoMunicípios · vegetação: " + (erro ?? "biblioteca não definida.") +
                        " Escolha a pasta da biblioteca.\n");
                    // Runs the folder picker inline, then reloads from whatever is now saved; if
                    // the user cancels or picks a bad folder, the reload fails again and the
                    // palette is not opened.
                    DefinirPastaVegetacao();
                    bib = Entidades.VegBiblioteca.Carregar(Entidades.VegBiblioteca.PastaSalva(), out erro);
                    if (bib == null) return;
                }
                // The palette gets the loaded library; planting happens later in GMVEGPLANTAR,
                // which reads the palette's selection.
                Ui.PaletaVegetacao.Mostrar(bib);
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>Planta a espécie escolhida na paleta (GMVEGPLANTAR) — mesmo tratamento de árvore: escala ±12%, YAW 0–360, um bloco por planta.</summary>
        [CommandMethod("GMVEGPLANTAR")]
        public void PlantarVegetacaoSelecionada()
        {
            if (!LicencaGuarda.Ok()) { return; }

            // The selection is shared through static members of PaletaVegetacao, so a species must
            // have been clicked in the palette before this command.
            if (!Ui.PaletaVegetacao.TemSelecao)
            {
                Ed.WriteMessage("\nGeoMunicípios · vegetação: abra a palheta (GMVEG) e clique numa espécie primeiro.\n");
                return;
            }

            // The palette supplies the block file path, the block name used in the drawing, and a
            // display name used only in messages.
            string arv = Ui.PaletaVegetacao.DxfSelecionado;
            string nomeBloco = Ui.PaletaVegetacao.BlocoSelecionado;
            string nomeEscolhido = Ui.PaletaVegetacao.NomeSelecionado;

            if (!File.Exists(arv))
            {
                Ed.WriteMessage("\n⚠ Não achei o bloco da espécie: " + arv);
                return;
            }

            Ed.WriteMessage($"\nPlantio de \"{nomeEscolhido}\". Clique onde plantar; Enter/Esc encerra.");
            Ed.WriteMessage("\n  dica: ligue o OSNAP de nuvem/malha pra planta pousar no chão.\n");

            Document doc = Application.DocumentManager.MdiActiveDocument;
            var rnd = new Random();
            int plantadas = 0;
            try
            {
                using (var arvor = new Entidades.PlantioArvore(arv, nomeBloco))
                {
                    while (true)
                    {
                        PromptPointResult ppr = Ed.GetPoint("\nPonto para plantar (Enter/Esc encerra): ");
                        if (ppr.Status != PromptStatus.OK) break;
                        // 0.88 plus [0,1)×0.24 gives 0.88 to just under 1.12, within ±12% of 1;
                        // for example 0.25 gives 0.94.
                        double escala = 0.88 + rnd.NextDouble() * 0.24;
                        double yaw = rnd.NextDouble() * 360.0;
                        // Same per-point handling as GMPLANTAR, but on layer GEOM_VEGETACAO and
                        // under the species' own block name.
                        try { arvor.Plantar(doc, ppr.Value, escala, yaw, "GEOM_VEGETACAO"); plantadas++; }
                        catch (System.Exception exNum) { Ed.WriteMessage("\n  ⚠ " + exNum.Message); }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Ed.WriteMessage("\n⚠ Falha ao abrir a espécie: " + ex.Message);
                return;
            }
            if (plantadas > 0)
            {
                Ed.WriteMessage($"\n✔ {plantadas} planta(s) de \"{nomeEscolhido}\" na camada GEOM_VEGETACAO " +
                                $"(bloco \"{nomeBloco}\"). Cada uma é um objeto único: clique pra selecionar e use SCALE/grips.\n");
                doc?.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
            }
        }

        /// <summary>
        /// Importa modelos 3D (3DS/OBJ/FBX/GLB) como espécies da biblioteca — depois de confirmar na própria tela.
        /// </summary>
        [CommandMethod("GMVEGIMPORTAR")]
        public void ImportarVegetacao()
        {
            try
            {
                if (!LicencaGuarda.Ok()) { return; }

                string pasta;
                using (var fb = new FolderBrowserDialog())
                {
                    fb.Description = "Pasta com os modelos 3D das plantas (.3ds, .obj, .fbx, .glb).";
                    if (fb.ShowDialog() != DialogResult.OK) return;
                    pasta = fb.SelectedPath;
                }

                // The extension is lowercased before matching, so .OBJ matches too; only files
                // directly in the folder are listed, sorted by full path.
                string[] exts = { ".3ds", ".obj", ".fbx", ".glb", ".gltf" };
                var arquivos = Directory.GetFiles(pasta)
                    .Where(a => exts.Contains(Path.GetExtension(a).ToLowerInvariant()))
                    .OrderBy(a => a).ToList();
                if (arquivos.Count == 0)
                {
                    Ed.WriteMessage("\n⚠ Nenhum modelo 3D (.3ds/.obj/.fbx/.glb) nessa pasta.\n");
                    return;
                }

                List<Ui.ImportadorVegetacaoForm.Especie> selecionados;
                // The form receives the file list and returns the chosen species with id, names,
                // category, size and model path; cancelling or choosing none ends with nothing
                // written.
                using (var form = new Ui.ImportadorVegetacaoForm(arquivos))
                {
                    if (form.ShowDialog() != DialogResult.OK) return;
                    selecionados = form.Selecionados;
                }
                if (selecionados.Count == 0) return;

                // Converted species go to the saved library folder; without a valid one, a
                // "biblioteca" subfolder of the chosen model folder is used, and it is saved as
                // the library at the end.
                string destino = Entidades.VegBiblioteca.PastaSalva();
                if (string.IsNullOrEmpty(destino) || !Directory.Exists(destino))
                {
                    destino = Path.Combine(pasta, "biblioteca");
                }
                Directory.CreateDirectory(destino);

                var novas = new List<Entidades.EspecieVeg>();
                int ok = 0;
                foreach (var s in selecionados)
                {
                    try
                    {
                        Ed.WriteMessage($"\nConvertendo \"{s.NomeComum}\"...");
                        // Each species gets its own subfolder named by its Id, holding bloco.dwg
                        // and thumb.png; the catalog entry stores both as paths relative to the
                        // library folder.
                        string bloco = Path.Combine(destino, s.Id, "bloco.dwg");
                        string thumb = Path.Combine(destino, s.Id, "thumb.png");
                        // Construir writes the block and the thumbnail from the model file, using
                        // Porte, at the paths just built.
                        Entidades.BlocoVegBuilder.Construir(s.Modelo, s.Porte, bloco, thumb);
                        novas.Add(new Entidades.EspecieVeg
                        {
                            Id = s.Id, NomeComum = s.NomeComum, NomeCientifico = s.NomeCientifico,
                            Categoria = s.Categoria, PorteM = s.Porte,
                            Arquivo = s.Id + "/bloco.dwg", Thumbnail = s.Id + "/thumb.png",
                            Credito = "importado pelo usuário"
                        });
                        ok++;
                    }
                    catch (System.Exception ex) { Ed.WriteMessage("\n  ⚠ Falha em " + s.NomeComum + ": " + ex.Message); }
                }
                // When every conversion fails, the catalog and the saved folder are left
                // untouched.
                if (ok == 0)
                {
                    Ed.WriteMessage("\n⚠ Nenhuma espécie convertida.\n");
                    return;
                }

                string erroAntigo;
                // Entries from an existing catalog are kept; an absent or unreadable catalog just
                // means starting from an empty list.
                var antigo = Entidades.VegBiblioteca.Carregar(destino, out erroAntigo);
                var especies = new List<Entidades.EspecieVeg>();
                if (antigo != null) especies.AddRange(antigo.Especies);
                // Ids are compared ignoring case, so re-importing replaces the old entry instead
                // of duplicating it, and new entries go at the end; for example, old [a, b] with
                // new [B, c] becomes [a, B, c].
                var novosIds = new HashSet<string>(novas.Select(e => e.Id), StringComparer.OrdinalIgnoreCase);
                especies.RemoveAll(e => novosIds.Contains(e.Id));
                especies.AddRange(novas);
                // The merged list is written as the catalog, then the folder is saved so GMVEG
                // opens it next time.
                Entidades.VegBiblioteca.EscreverCatalogo(destino, especies);
                Entidades.VegBiblioteca.SalvarPasta(destino);
                Ed.WriteMessage($"\n✔ {ok} espécie(s) importada(s) para a biblioteca:\n  {destino}\nAbra a palheta (GMVEG) para plantar.\n");
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>
        /// Gestão da SUPERFÍCIE (malha/TIN). Comando: GMSUPERFICIE — as opções vêm da tela da superfície. Hoje
        /// funcionam as origens “Pontos no desenho” e “Nuvem de pontos (solo)”: as duas viram a mesma malha (TIN),
        /// desenhada na camada GEOM_SUPERFICIE. As demais origens ficam em construção.
        /// </summary>
        [CommandMethod("GMSUPERFICIE", CommandFlags.Session)]
        public async void NovaSuperficie()
        {
            // The command has the Session flag and is async void, so errors after an await must be
            // caught by these try blocks, because no caller receives them.
            try
            {
                if (!LicencaGuarda.Ok()) { return; }
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                Ui.SuperficieForm.Fonte fonte; Ui.SuperficieForm.ModoPontos modo;
                string nome; double grade, arestaMax;
                // The form is given what DetectarRecursosSuperficie finds in the drawing; its
                // choices are copied out before it is disposed.
                using (var f = new Ui.SuperficieForm(DetectarRecursosSuperficie(doc)))
                {
                    if (f.ShowDialog() != DialogResult.OK) return;
                    fonte = f.FonteEscolhida;
                    modo = f.ModoDosPontos;
                    nome = f.NomeSuperficie;
                    grade = f.CelulaGrade;
                    arestaMax = f.ArestaMax;
                }

                // Only two sources are implemented: cloud ground goes to SuperficieDaNuvemSolo,
                // and any other source apart from drawing points prints a notice and stops.
                if (fonte == Ui.SuperficieForm.Fonte.NuvemSolo)
                {
                    await SuperficieDaNuvemSolo(doc, nome, grade, arestaMax);
                    return;
                }
                if (fonte != Ui.SuperficieForm.Fonte.PontosDesenho)
                {
                    Ed.WriteMessage($"\n[Gestão da Superfície] origem \"{TraduzFonte(fonte)}\": motor em construção — use \"Pontos no desenho\" ou " +
                                    "\"Nuvem de pontos (solo)\".\n");
                    return;
                }

                // ColetarPontos gathers points as double arrays according to the chosen mode; at
                // least three are needed for one triangle.
                List<double[]> pts = ColetarPontos(doc, modo);
                if (pts.Count < 3)
                {
                    Ed.WriteMessage("\n⚠ Preciso de ao menos 3 pontos para a superfície. Nada foi feito.\n");
                    return;
                }

                try   // triangulação + escrita: a falha avisa e o comando encerra.
                {
                    // arestaMax is passed to the triangulation as its maximum edge setting.
                    Entidades.SuperficieTin tin = Entidades.SuperficieTin.Construir(pts, arestaMax);
                    Entidades.SuperficieBuilder.Resultado r = null;
                    // The lambda stores the builder's result in r, so the report after the await
                    // reads the counts from the drawing step that DesenharNoRealista runs.
                    await DesenharNoRealista(() =>
                        r = Entidades.SuperficieBuilder.Desenhar(doc, tin, "GEOM_SUPERFICIE"));
                    Ed.WriteMessage($"\n✔ Superfície \"{nome}\": {r.Pontos} pontos, {r.Triangulos} triângulos — na camada " +
                                    "GEOM_SUPERFICIE.\n" +
                                    $"  Rede de arestas: {r.Arestas} triângulos desenhados.  " +
                                    $"SubDMesh criada: {r.MeshVertices} vértices, {r.MeshFaces} faces.\n" +
                                    $"  Edite com \"Apagar Triângulo\"/\"Limpar Borda\" e gere \"Curvas de Nível\".\n");
                }
                catch (System.Exception ex)
                {
                    // Failures in triangulation or drawing are reported here and end the command;
                    // the outer catch passes any other error to Erro.
                    Ed.WriteMessage("\n⚠ Falha ao construir a superfície: " + ex.Message + "\n");
                }
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>
        /// Origem “Nuvem de pontos (solo)” da superfície: usa o solo da classificação já em disco quando houver;
        /// senão reaproveita o cache ou pede ao servidor os pontos de solo em grade, lê o .las, filtra a AOI e
        /// triangula.
        /// </summary>
        private async System.Threading.Tasks.Task SuperficieDaNuvemSolo(Document doc, string nome, double grade, double arestaMax)
        {
            Database db = doc.Database;
            // G is read only for its EPSG code, when choosing which published cloud to ask the
            // server about.
            var G = LerGeoref();
            int nClasse; int nTotal;
            // area is the AOI: the extent of the ground-layer clouds when any are attached,
            // otherwise the union of all attached clouds; nClasse counts ground clouds and nTotal
            // counts all of them.
            Bbox area = ExtensaoNuvensAnexadas(db, out nClasse, out nTotal);
            if (area == null)
            {
                Ed.WriteMessage("\n⚠ Nenhuma nuvem de pontos anexada no desenho. Use \"Nuvem de Pontos\" (anexar ou " +
                                "classificar) antes de gerar a superfície.\n");
                return;
            }
            // The grid cell is raised to at least 0.25 m before it goes into the cache key and the
            // server request.
            if (grade < 0.25) grade = 0.25;
            Ed.WriteMessage(nClasse > 0
                ? $"\n[Superfície] área da nuvem de SOLO classificada ({nClasse} recorte(s)): {area.AreaHa:F2} ha"
                : $"\n[Superfície] área das nuvens anexadas ({nTotal}): {area.AreaHa:F2} ha — o servidor separa o solo.");
            Ed.WriteMessage($"\n  grade {grade:F2} m (cota mais baixa por célula) · aresta máx. {arestaMax:F1} m");

            Ui.ProgressoTarefa esc = null;
            try
            {
                // par is the cache key for this grid; invariant culture keeps a decimal point, so
                // grade 0.5 gives "solo=v1;g=0.50" and a later run with the same grade finds the
                // same entry.
                string par = "solo=v1;g=" + grade.ToString("0.00", CultureInfo.InvariantCulture);
                // Reaproveitamento da CLASSIFICAÇÃO: pontos de solo da nuvem já classificada no disco dispensam
                // servidor, fila e download; a densidade é reduzida aqui mesmo pela grade.
                if (grade >= 0.5)
                {
                    // Reusing the classification's ground points is tried only for cells of 0.5 m
                    // or more; smaller cells always use the cache or the server.
                    string grc = SoloGradeDaClassificacao(area);
                    if (grc != null)
                    {
                        // Points are read as XYZ arrays, and any outside the AOI rectangle are
                        // dropped before thinning.
                        var bruto = Entidades.RecorteLocal.LerLasXyz(grc);
                        bruto.RemoveAll(p => p[0] < area.MinX || p[0] > area.MaxX || p[1] < area.MinY || p[1] > area.MaxY);
                        // GradeMinima thins the points by cell size; the settings line printed
                        // above describes this as the lowest elevation per cell.
                        var pts = Entidades.SuperficieTin.GradeMinima(bruto, grade);
                        // With fewer than three points left, control falls through to the cache
                        // and server path.
                        if (pts.Count >= 3)
                        {
                            Ed.WriteMessage($"\n  ♻ solo da classificação já em disco: {bruto.Count} pontos → {pts.Count} na grade de " +
                                            $"{grade:F2} m — sem servidor.");
                            Ed.WriteMessage("\n  triangulando...");
                            var tin = Entidades.SuperficieTin.Construir(pts, arestaMax);
                            var rl = Entidades.SuperficieBuilder.Desenhar(doc, tin, "GEOM_SUPERFICIE");
                            // ForcarRenderizacao is called after drawing in both cloud paths.
                            Entidades.MaterialCores.ForcarRenderizacao();
                            Ed.WriteMessage($"\n✔ Superfície \"{nome}\" (nuvem de solo, local): {rl.Pontos} pontos, {rl.Triangulos} triângulos — na camada " +
                                            "GEOM_SUPERFICIE.\n  Edite com \"Apagar Triângulo\"/\"Limpar Borda\" e gere \"Curvas de Nível\".\n");
                            // This return never touches the progress window, since esc is created
                            // only on the server path.
                            return;
                        }
                    }
                }
                // A cached ground .las registered under the same par key is reused; otherwise one
                // is requested from the server.
                string las = PluginApp.Cache.BuscarContidaEmTodos("solo", area, par);
                if (las == null)
                {
                    // Conferir must pass before any server work; if it returns false the command
                    // ends.
                    if (!Conferir()) return;
                    // The cloud folder is the first non-null of: the published cloud found for the
                    // area (looked up only when the EPSG code is 31982), the folder of the
                    // drawing's own cloud, and the current municipality.
                    string pasta = (G.Epsg == 31982 ? await MunicipioNuvemNoLocal(area, true, false) : null)
                                    ?? NuvemDoDesenho(doc)?.Pasta
                                    ?? PluginApp.MunicipioAtual;
                    if (string.IsNullOrEmpty(pasta))
                    {
                        Ed.WriteMessage("\n⚠ Nenhuma nuvem publicada cobre esta área.\n");
                        return;
                    }
                    Ed.WriteMessage("\n  pedindo ao servidor os pontos de solo em grade...");
                    // The four progress stages weigh 60, 10, 25 and 5; Passo(0) to Passo(3)
                    // advance through them in that order.
                    esc = Tarefa("Superfície (TIN)", "pontos de solo no servidor → triangulação",
                        ("Servidor: pontos de solo", 60), ("Baixando pontos", 10),
                        ("Triangulando", 25), ("Desenhando superfície", 5));
                    Passo(0, "classificando e gradeando o solo");
                    // Starts the server job for this folder, area and grid, asking for output kind
                    // "las_solo", then waits for it while reporting into the "Pontos de solo"
                    // progress.
                    var job = await PluginApp.Api.DerivadoMdtAsync(pasta, area, grade, 1.0, "las_solo");
                    job = await PluginApp.Api.AguardarJobAsync(
                        job.JobId, Progresso("Pontos de solo"), System.Threading.CancellationToken.None,
                        1500, VigiaJobMs);
                    // The download path comes from the cache under the current municipality;
                    // Registrar runs only after BaixarAsync returns, so an interrupted download is
                    // never registered.
                    las = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "solo", area, ".las");
                    Passo(1);
                    await PluginApp.Api.BaixarAsync(job, las, System.Threading.CancellationToken.None);
                    PluginApp.Cache.Registrar(PluginApp.MunicipioAtual, las, area, "solo", par);
                }
                else Ed.WriteMessage("\n  ♻ pontos de solo reaproveitados do cache.");

                // Whether cached or just downloaded, the points are clipped to the AOI rectangle
                // before triangulation.
                var pontos = Entidades.RecorteLocal.LerLasXyz(las);
                pontos.RemoveAll(p => p[0] < area.MinX || p[0] > area.MaxX || p[1] < area.MinY || p[1] > area.MaxY);
                // Fewer than three points can't form a triangle; the command stops, and finally
                // disposes the progress window.
                if (pontos.Count < 3)
                {
                    Ed.WriteMessage("\n⚠ O servidor não devolveu pontos de solo suficientes nesta área.\n");
                    return;
                }
                Ed.WriteMessage($"\n  {pontos.Count} pontos de solo — triangulando...");
                Passo(2, pontos.Count + " pontos de solo");
                Entidades.SuperficieTin tin2 = Entidades.SuperficieTin.Construir(pontos, arestaMax);
                Passo(3);
                Entidades.SuperficieBuilder.Resultado r2 = Entidades.SuperficieBuilder.Desenhar(
                    doc, tin2, "GEOM_SUPERFICIE");
                Entidades.MaterialCores.ForcarRenderizacao();
                Ed.WriteMessage($"\n✔ Superfície \"{nome}\" (nuvem de solo): {r2.Pontos} pontos, {r2.Triangulos} triângulos " +
                                "— na camada GEOM_SUPERFICIE.\n" +
                                $"  Rede de arestas: {r2.Arestas} triângulos desenhados.  " +
                                $"SubDMesh criada: {r2.MeshVertices} vértices, {r2.MeshFaces} faces.\n" +
                                $"  Edite com \"Apagar Triângulo\"/\"Limpar Borda\" e gere \"Curvas de Nível\".\n");
            }
            catch (AoiForaDoLimiteException aoiEx)
            {
                // An AOI above the server limit marks the progress as failed with a fixed text and
                // hands the exception to AoiGrande.
                esc?.Falhar("Área acima do limite do servidor"); AoiGrande(aoiEx);
            }
            catch (System.Exception ex)
            {
                // Other errors mark the progress as failed and print a message shortened by
                // Resumo1; esc is still null when the failure comes before the server path, hence
                // the ?. calls.
                esc?.Falhar(Resumo1(ex.Message));
                Ed.WriteMessage("\n⚠ Falha ao construir a superfície: " + Resumo1(ex.Message) + "\n");
            }
            finally { esc?.Dispose(); }
        }

        /// <summary>
        /// .las de pontos de SOLO já em disco desta área, vindo da CLASSIFICAÇÃO em cache (abre o .zip de
        /// resultado e devolve o solo_grade.las de lá). Null = não tem; quem pede passa pelo servidor.
        /// </summary>
        private static string SoloGradeDaClassificacao(Bbox area)
        {
            // Any error during lookup or extraction is swallowed and gives null, so the caller
            // falls back to the cache or the server.
            try
            {
                // Folga de 2 m para a busca de contenção não deitar no limite exato.
                Bbox tst = area;
                // The search box shrinks by 2 m on each side only when both spans exceed 6 m; a
                // 100×50 m area becomes 96×46, while a 5×80 m area stays as it is.
                if (area.MaxX - area.MinX > 6 && area.MaxY - area.MinY > 6)
                    tst = new Bbox { MinX = area.MinX + 2, MinY = area.MinY + 2,
                                     MaxX = area.MaxX - 2, MaxY = area.MaxY - 2 };
                // Classification results are cached as zips; the "classif=v1*" pattern is passed
                // as the parameter key to match.
                string zip = PluginApp.Cache.BuscarContidaEmTodos("classif", tst, "classif=v1*");
                if (zip == null) return null;
                // Extracted files live in a sibling folder named after the zip plus "_classes";
                // for example x.zip gives x_classes/solo_grade.las.
                string pasta = Path.Combine(Path.GetDirectoryName(zip),
                                            Path.GetFileNameWithoutExtension(zip) + "_classes");
                string grc = Path.Combine(pasta, "solo_grade.las");
                // An earlier extraction is reused without opening the zip.
                if (File.Exists(grc)) return grc;
                if (File.Exists(zip))
                {
                    using (var za = System.IO.Compression.ZipFile.OpenRead(zip))
                    {
                        var e = za.GetEntry("solo_grade.las");
                        // A zip without solo_grade.las offers no ground points to reuse.
                        if (e == null) return null;
                        Directory.CreateDirectory(pasta);
                        // Only that one entry is extracted; FileMode.Create overwrites any file
                        // already at grc.
                        using (Stream o = e.Open(),
                               w = new FileStream(grc, FileMode.Create, FileAccess.Write))
                            o.CopyTo(w);
                    }
                    return File.Exists(grc) ? grc : null;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Extensão das nuvens de pontos ANEXADAS: a nuvem de solo classificada (camada de solo) vence; sem ela,
        /// vale a união de todas. Base da AOI da superfície do solo.
        /// </summary>
        private static Bbox ExtensaoNuvensAnexadas(Database db, out int nSolo, out int nTotal)
        {
            // The out counters start at zero so they are set even if the scan throws.
            nSolo = 0; nTotal = 0;
            Bbox bSolo = null, axAll = null;
            // Ground clouds are recognised by the layer name stored under "solo" in
            // _camadasClasse, compared ignoring case.
            string cSolo = _camadasClasse["solo"];
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Only model space is scanned, and every object is opened read-only.
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        // EhEntidadeNuvem decides which entities count as clouds; an entity whose
                        // extents can't be computed is skipped.
                        if (!EhEntidadeNuvem(ent, id)) continue;
                        Extents3d ext;
                        try { ext = ent.GeometricExtents; } catch { continue; }
                        var b = new Bbox { MinX = ext.MinPoint.X, MinY = ext.MinPoint.Y,
                                           MaxX = ext.MaxPoint.X, MaxY = ext.MaxPoint.Y };
                        // Extents narrower than 0.5 m in X or in Y are not counted; for example a
                        // 0.3×40 m extent is skipped.
                        if (b.MaxX - b.MinX <= 0.5 || b.MaxY - b.MinY <= 0.5) continue;   // ponto solto / etiqueta
                        nTotal++;
                        axAll = UnirBbox(axAll, b);
                        if (string.Equals(ent.Layer, cSolo, StringComparison.OrdinalIgnoreCase)) { nSolo++; bSolo = UnirBbox(bSolo, b); }
                    }
                    // Nothing was modified, so the commit only closes the read-only transaction.
                    tr.Commit();
                }
            }
            catch { }
            // The ground extent wins even when other clouds are larger; null means nothing
            // qualified, which the caller reports as no attached cloud.
            return bSolo ?? axAll;
        }

        /// <summary>União de duas extensões; null de um lado devolve o outro.</summary>
        private static Bbox UnirBbox(Bbox a, Bbox b)
        {
            // Null acts as an empty box, so callers can start accumulating from null.
            if (a == null) return b;
            if (b == null) return a;
            // For example, (0,0)-(10,5) joined with (4,-2)-(12,3) gives (0,-2)-(12,5).
            return new Bbox
            {
                MinX = Math.Min(a.MinX, b.MinX), MinY = Math.Min(a.MinY, b.MinY),
                MaxX = Math.Max(a.MaxX, b.MaxX), MaxY = Math.Max(a.MaxY, b.MaxY)
            };
        }
    }
}
