/*
 * Registers the CAD commands for single-tree import, a leaf-texture test, tree and vegetation
 * planting, the vegetation library, and TIN surface creation. Each command first calls
 * LicencaGuarda.Ok() and stops quietly if it returns false. The vegetation commands share one
 * library folder, which VegBiblioteca saves and reloads. GMVEGPASTA sets it, GMVEG loads it to
 * show the palette, GMVEGPLANTAR plants whatever species the palette has selected, and
 * GMVEGIMPORTAR converts models into it and rewrites its catalogue. The planting commands loop
 * over user clicks and place blocks through PlantioArvore. Several commands end by queuing the
 * SHADEMODE Realistic command so the new geometry shows shaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Teigha.Geometry;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Application = Bricscad.ApplicationServices.Application;
using ZwPoint = Teigha.Geometry.Point3d;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        // ── Teste: nova Árvore colorida a partir do OBJ obtido de fonte legítima
        //    (ex.: Sketchfab Free Download) — off-line, sem download no plugin
        [Teigha.Runtime.CommandMethodAttribute("GMARVORE")]
        public void ImportarArvoreObj()
        {
            // This guard appears at the top of every command here, so a failed check ends the
            // command before any prompt or drawing change.
            if (!LicencaGuarda.Ok()) return;
            // A fixed default path is tried first. The user is asked for another path only when
            // that file is missing, and the command ends if the typed path also doesn't exist.
            string obj = @"C:\GeoPDG\Arvore\trees9.obj";
            if (!System.IO.File.Exists(obj))
            {
                var pr0 = Ed.GetString(new PromptStringOptions("\nNão achei C:\\GeoPDG\\Arvore\\trees9.obj. Caminho do .obj: ") { AllowSpaces = true });
                if (pr0.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(pr0.StringResult)) return;
                // The text is trimmed of spaces and then of double quotes, so a pasted path such
                // as "C:\a b\t.obj" with its quotes becomes usable. AllowSpaces above is what lets
                // paths with spaces be typed at all.
                obj = pr0.StringResult.Trim().Trim('"');
                if (!System.IO.File.Exists(obj)) { Ed.WriteMessage("\n⚠ Arquivo não encontrado."); return; }
            }
            var pp = Ed.GetPoint("\nPonto para inserir a árvore (base): ");
            if (pp.Status != PromptStatus.OK) return;
            var p = pp.Value;
            var pd = Ed.GetDouble("\nEscala <1.0>: ");
            // A cancel, an Enter, zero or a negative value all fall back to 1.0. For example,
            // typing -2 yields a scale of 1.0 and typing 2.5 keeps 2.5.
            double k = (pd.Status == PromptStatus.OK && pd.Value > 0) ? pd.Value : 1.0;

            // The temporary DXF has a fixed name in the temp folder, so every run overwrites the
            // previous one.
            string tmpdxf = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "geomun_arvore.dxf");
            Ed.WriteMessage("\nGerando a árvore colorida a partir do OBJ...");
            // Scale and base-point coordinates go into the DXF generation, so the geometry is
            // written already scaled and positioned. A null return means generation failed, and
            // info carries a summary printed on success.
            var dxf = ArvoreObj.GerarDxf(obj, tmpdxf, k, p.X, p.Y, p.Z, out string info);
            if (dxf == null) { Ed.WriteMessage("\n⚠ Falha ao gerar a árvore do OBJ."); return; }
            Ed.WriteMessage("\nÁrvore: " + info);

            // The DXF is inserted into layer GEOM_ARVORE using a newly constructed
            // GeorefTransform. An exception ends the command before materials are touched.
            try { EntityFactory.InserirDxf(tmpdxf, new GeorefTransform(), "GEOM_ARVORE"); }
            catch (System.Exception e)
            { Ed.WriteMessage("\n⚠ Falha ao inserir o DXF da árvore: " + e.Message); return; }
            // Materials are applied per layer name, and the returned tuple gives the entity count
            // and the count of materials, both reported to the user.
            var (total, matizados) = MaterialCores.Aplicar("GEOM_ARVORE");
            Ed.WriteMessage($"\n✔ Árvore inserida na camada GEOM_ARVORE. {total} entidades, {matizados} materiais.\n");

            var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The "._SHADEMODE _R" string is queued to run after this command returns. This
            // switches the view to Realistic so the colours are visible.
            doc.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
        }
        // ── Teste de TEXTURA: gera folhas texturizadas para INSPEÇÃO
        //    GMTEXTESTE gera 4 folhas em linha, uma por modo de mapeamento (1-4),
        //    para ver qual modo mostra a folha inteira e certa.
        [Teigha.Runtime.CommandMethodAttribute("GMTEXTESTE")]
        public void TesteTextura()
        {
            if (!LicencaGuarda.Ok()) return;

            // Default diffuse and alpha textures are used as a pair. If the diffuse file is
            // missing, the user supplies one texture and alpha is set to null, so the test
            // materials get no transparency map.
            string difusa = @"C:\GeoPDG\Arvore2\tex_zwcad\leaf_diffuse.png";
            string alfa = @"C:\GeoPDG\Arvore2\tex_zwcad\leaf_alpha.png";
            if (!System.IO.File.Exists(difusa))
            {
                // sem a textura padrão, pede a textura ao usuário (sem alfa)
                var pr = Ed.GetString(new PromptStringOptions("\nCaminho da textura da folha (.jpg/.png): ") { AllowSpaces = true });
                if (pr.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(pr.StringResult)) return;
                difusa = pr.StringResult.Trim().Trim('"');
                if (!System.IO.File.Exists(difusa)) { Ed.WriteMessage("\n⚠ Textura não encontrada."); return; }
                alfa = null;
            }

            var pp = Ed.GetPoint("\nPonto para o teste de textura (base): ");
            if (pp.Status != PromptStatus.OK) return;
            var p = pp.Value;

            var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            try
            {
                // The document is locked and a single transaction covers all four faces. An
                // exception before Commit discards everything, and the outer catch reports the
                // failure without shading.
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Model space is opened for write because the faces are appended to it inside
                    // the loop.
                    var ms = (Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(
                        Teigha.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db),
                        Teigha.DatabaseServices.OpenMode.ForWrite);

                    // Each face is 3 wide and 5 tall, with centres 4 apart, leaving a gap of 1
                    // between neighbours. With p.X = 10 the centres are 10, 14, 18 and 22, and
                    // mode 1 spans X from 8.5 to 11.5.
                    const double W = 3.0, H = 5.0, gap = 4.0;   // folhas em LINHA, no eixo X (esq->dir = modos 1-4)
                    for (int m = 1; m <= 4; m++)
                    {
                        double x = p.X + (m - 1) * gap;
                        // The four corners form a vertical quad in the XZ plane at the picked Y,
                        // ordered bottom-left, bottom-right, top-right, top-left.
                        var e1 = new ZwPoint(x - W / 2, p.Y, p.Z);
                        var e2 = new ZwPoint(x + W / 2, p.Y, p.Z);
                        var e3 = new ZwPoint(x + W / 2, p.Y, p.Z + H);
                        var e4 = new ZwPoint(x - W / 2, p.Y, p.Z + H);

                        // The mapper is built from the bottom-left corner and its two adjacent
                        // corners, e2 along the base and e4 up the side, for mapping mode m.
                        var mp = TexturaTeste.MapperPorModo(e1, e2, e4, m);
                        // One material is made per mode, named GeoMun_Folha_v1 to v4. When
                        // creation returns null, that mode's face is skipped and the loop moves on
                        // to the next mode.
                        string matId = TexturaTeste.CriarMaterialTexturado(db, tr, "GeoMun_Folha_v" + m, difusa, alfa, mp, out string _);
                        if (matId == null) continue;

                        // All four edge-visibility flags are true, so every edge of the quad is
                        // drawn.
                        var fc = new Teigha.DatabaseServices.Face(e1, e2, e3, e4, true, true, true, true);
                        fc.Material = matId;
                        ms.AppendEntity(fc);
                        tr.AddNewlyCreatedDBObject(fc, true);
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception e0)
            {
                Ed.WriteMessage("\n⚠ Falha no teste de textura: " + e0.Message);
                return;
            }
            // Shading and the result message run only after a successful commit, since the catch
            // above returns early.
            doc.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
            Ed.WriteMessage("\n✔ 4 folhas criadas em linha (esquerda->direita = modos 1,2,3,4). Me diga qual mostra a folha INTEIRA e certa, com fundo transparente.\n");
        }
        // ── Plantio de árvores: cada árvore vira um bloco "GeoMun_Arvore"
        //    com escala e rotação aleatórias no plantio, camada GEOM_ARVORE
        [Teigha.Runtime.CommandMethodAttribute("GMPLANTAR")]
        public void PlantarArvores()
        {
            if (!LicencaGuarda.Ok()) return;

            // Unlike GMARVORE, a missing source file here just ends the command with a message and
            // no prompt for another path.
            string fonte = @"C:\GeoPDG\Arvore2\arvore_lowpoly.dxf";
            if (!System.IO.File.Exists(fonte))
            { Ed.WriteMessage("\n⚠ Não achei a árvore em " + fonte); return; }

            Ed.WriteMessage("\nPlantio de árvores. Clique onde plantar; Enter/Esc encerra.");
            Ed.WriteMessage("\n  dica: ligue o OSNAP de nuvem/malha pra árvore pousar no chão.\n");

            var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            // A single Random instance serves the whole session, so each planted tree draws a
            // different scale and rotation.
            var rng = new Random();
            int plantadas = 0;
            try
            {
                // One PlantioArvore serves every click and is disposed when the loop ends. An
                // exception from its constructor or from the prompt reaches the outer catch. An
                // exception from a single Plantar call is reported by the inner catch and the loop
                // continues.
                using (var plantio = new PlantioArvore(fonte, "GeoMun_Arvore"))
                    while (true)
                    {
                        var pp = Ed.GetPoint("\nPonto para plantar (Enter/Esc encerra): ");
                        if (pp.Status != PromptStatus.OK) break;

                        // escala 0,85–1,2; rotação qualquer, vertical (Z) — árvore não deita
                        double escala = 0.85 + rng.NextDouble() * 0.35;
                        // The rotation value lies in [0, 360) and is passed as a rotation about Z
                        // only.
                        double rotZ = rng.NextDouble() * 360.0;
                        try
                        {
                            plantio.Plantar(doc, pp.Value, escala, rotZ, "GEOM_ARVORE");
                            // Only successful plants are counted, and the count decides whether
                            // shading is queued at the end.
                            plantadas++;
                        }
                        catch (Exception e) { Ed.WriteMessage("\n  ⚠ " + e.Message); }
                    }
            }
            catch (System.Exception e)
            {
                Ed.WriteMessage("\n⚠ Falha ao abrir a árvore: " + e.Message);
                return;
            }

            if (plantadas > 0)
            {
                Ed.WriteMessage($"\n✔ {plantadas} árvore(s) plantada(s) na camada GEOM_ARVORE (bloco \"GeoMun_Arvore\"). Cada uma é um objeto único: clique pra selecionar e use SCALE/grips pra redimensionar.\n");
                doc?.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
            }
        }

        // ── Biblioteca de vegetação: comandos genéricos (escolher pasta, abrir palheta, plantar selecionada)
        // ESCOLHE a pasta de modelos de vegetação (a palheta e o plantio leem dela).
        [Teigha.Runtime.CommandMethodAttribute("GMVEGPASTA")]
        public void DefinirPastaVegetacao()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                // The saved folder is used to preselect the dialog, but only when it is non-empty
                // and still exists.
                string atual = VegBiblioteca.PastaSalva();
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dlg.Description = "Escolha a pasta da biblioteca de vegetação (onde está o catalogo.json).";
                    dlg.ShowNewFolderButton = false;
                    if (!string.IsNullOrEmpty(atual) && System.IO.Directory.Exists(atual)) dlg.SelectedPath = atual;
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                    string pasta = dlg.SelectedPath;
                    // The chosen folder is test-loaded before it is saved. A folder that fails to
                    // load is reported in the command line and in a dialog, and the previously
                    // saved folder stays in place.
                    var teste = VegBiblioteca.Carregar(pasta, out string erro);
                    if (teste == null)
                    {
                        Ed.WriteMessage("\n⚠ " + (erro ?? "não consegui ler a biblioteca."));
                        Mensagem.Mostrar(null, (erro ?? "Não consegui ler a biblioteca.") + "\n\nA pasta precisa ter um catalogo.json.", "Vegetação", Mensagem.Tipo.Aviso);
                        return;
                    }
                    // The folder is saved only after a successful load, so GMVEG and the importer
                    // read from a folder already known to load.
                    VegBiblioteca.SalvarPasta(pasta);
                    Ed.WriteMessage($"\n✔ Biblioteca de vegetação definida: {teste.Especies.Count} espécie(s) em {pasta}\n");
                }
            }
            catch (Exception e) { Erro(e); }
        }
        // ABRE a paleta/catálogo de vegetação (recarrega do catalogo.json).
        [Teigha.Runtime.CommandMethodAttribute("GMVEG")]
        public void AbrirPaletaVegetacao()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                // The library is loaded from the saved folder. On failure, the folder chooser runs
                // directly and then a second load is tried. If the user cancels or the new folder
                // still fails, the command ends without showing the palette.
                var b = VegBiblioteca.Carregar(VegBiblioteca.PastaSalva(), out string erro);
                if (b == null)
                {
                    Ed.WriteMessage("\nGeoMunicípios · vegetação: " + (erro ?? "biblioteca não definida.") + " Escolha a pasta da biblioteca.\n");
                    DefinirPastaVegetacao();
                    b = VegBiblioteca.Carregar(VegBiblioteca.PastaSalva(), out erro);
                    if (b == null) return;
                }
                // The palette receives the loaded library object, and its selection later drives
                // GMVEGPLANTAR.
                PaletaVegetacao.Mostrar(b);
            }
            catch (Exception e) { Erro(e); }
        }

        // PLANTA a espécie escolhida na paleta (clique = uma planta única).
        [Teigha.Runtime.CommandMethodAttribute("GMVEGPLANTAR")]
        public void PlantarVegetacaoSelecionada()
        {
            if (!LicencaGuarda.Ok()) return;
            // The species comes from the palette's selection state, so nothing can be planted
            // until a species has been clicked in GMVEG.
            if (!PaletaVegetacao.TemSelecao)
            {
                Ed.WriteMessage("\nGeoMunicípios · vegetação: abra a palheta (GMVEG) e clique numa espécie primeiro.\n");
                return;
            }
            // DxfSelecionado is the file checked on disk and opened by PlantioArvore.
            // BlocoSelecionado is the block definition name used for each planted insert.
            string bloco = PaletaVegetacao.DxfSelecionado;
            string definicao = PaletaVegetacao.BlocoSelecionado;
            string nome = PaletaVegetacao.NomeSelecionado;
            if (!System.IO.File.Exists(bloco))
            {
                Ed.WriteMessage("\n⚠ Não achei o bloco da espécie: " + bloco);
                return;
            }
            Ed.WriteMessage($"\nPlantio de \"{nome}\". Clique onde plantar; Enter/Esc encerra.");
            Ed.WriteMessage("\n  dica: ligue o OSNAP de nuvem/malha pra planta pousar no chão.\n");

            var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var rng = new Random();
            int plantadas = 0;
            try
            {
                using (var plantio = new PlantioArvore(bloco, definicao))
                    while (true)
                    {
                        var pp = Ed.GetPoint("\nPonto para plantar (Enter/Esc encerra): ");
                        if (pp.Status != PromptStatus.OK) break;
                        // The scale range here is [0.88, 1.12), narrower than GMPLANTAR's [0.85,
                        // 1.2). For example, a draw of 0.5 gives 1.0.
                        double escala = 0.88 + rng.NextDouble() * 0.24;
                        double rotZ = rng.NextDouble() * 360.0;
                        try
                        {
                            // Palette plants go to layer GEOM_VEGETACAO, not GEOM_ARVORE as in
                            // GMPLANTAR.
                            plantio.Plantar(doc, pp.Value, escala, rotZ, "GEOM_VEGETACAO");
                            plantadas++;
                        }
                        catch (Exception e) { Ed.WriteMessage("\n  ⚠ " + e.Message); }
                    }
            }
            catch (Exception e)
            {
                Ed.WriteMessage("\n⚠ Falha ao abrir a espécie: " + e.Message);
                return;
            }
            if (plantadas > 0)
            {
                Ed.WriteMessage($"\n✔ {plantadas} planta(s) de \"{nome}\" na camada GEOM_VEGETACAO (bloco \"{definicao}\"). Cada uma é um objeto único: clique pra selecionar e use SCALE/grips.\n");
                doc?.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
            }
        }

        // IMPORTA modelos 3D (.3ds/.obj/.fbx/.glb/.gltf): o usuário escolhe a PASTA com
        // os modelos e os que quer converter. Cada um vira um bloco DWG + thumbnail +
        // entrada no catálogo vivo.
        [Teigha.Runtime.CommandMethodAttribute("GMVEGIMPORTAR")]
        public void ImportarVegetacao()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;

                string pasta;
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dlg.Description = "Pasta com os modelos 3D das plantas (.3ds, .obj, .fbx, .glb).";
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    pasta = dlg.SelectedPath;
                }

                string[] exts = { ".3ds", ".obj", ".fbx", ".glb", ".gltf" };
                // Only files directly in the chosen folder are listed. Extensions are lowercased
                // before matching, so a file ending in .OBJ is included. The list is ordered by
                // full path.
                var modelos = Directory.GetFiles(pasta)
                    .Where(a => exts.Contains(Path.GetExtension(a).ToLowerInvariant()))
                    .OrderBy(a => a).ToList();
                if (modelos.Count == 0)
                {
                    Ed.WriteMessage("\n⚠ Nenhum modelo 3D (.3ds/.obj/.fbx/.glb) nessa pasta.\n");
                    return;
                }

                List<ImportadorVegetacaoForm.Especie> escolhidos;
                using (var imp = new ImportadorVegetacaoForm(modelos))
                {
                    // The form decides which models to convert and supplies each species' Id,
                    // names, category, size and model path.
                    if (imp.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    escolhidos = imp.Selecionados;
                }
                if (escolhidos.Count == 0) return;

                // importação INCREMENTAL: usa a pasta da biblioteca atual se ela existir
                // (assim adicionar modelos depois não cria outra biblioteca); senão cria
                // uma 'biblioteca' dentro da pasta escolhida
                string raiz = VegBiblioteca.PastaSalva();
                if (string.IsNullOrEmpty(raiz) || !Directory.Exists(raiz))
                    raiz = Path.Combine(pasta, "biblioteca");
                // CreateDirectory does nothing when the folder already exists, so repeated imports
                // are harmless.
                Directory.CreateDirectory(raiz);
                var novas = new List<EspecieVeg>();
                int ok = 0;
                foreach (var e in escolhidos)
                {
                    try
                    {
                        Ed.WriteMessage($"\nConvertendo \"{e.NomeComum}\"...");
                        // Each species gets its own subfolder named after its Id, holding
                        // bloco.dwg and thumb.png.
                        string blocoSaida = Path.Combine(raiz, e.Id, "bloco.dwg");
                        string thumbSaida = Path.Combine(raiz, e.Id, "thumb.png");
                        // When Construir throws, the species is neither added nor counted, and the
                        // next one is still converted.
                        BlocoVegBuilder.Construir(e.Modelo, e.Porte, blocoSaida, thumbSaida);
                    // The catalogue stores paths relative to the library root, using forward
                    // slashes.
                    novas.Add(new EspecieVeg
                {
                    Id = e.Id, NomeComum = e.NomeComum, NomeCientifico = e.NomeCientifico,
                    Categoria = e.Categoria, PorteM = e.Porte,
                    Arquivo = e.Id + "/bloco.dwg",
                    Thumbnail = e.Id + "/thumb.png",
                    Credito = "importado pelo usuário"
                });
                ok++;
                    }
                    catch (Exception ex) { Ed.WriteMessage("\n  ⚠ Falha em " + e.NomeComum + ": " + ex.Message); }
                }
                // When no species converted, the catalogue and the saved folder are left
                // untouched.
                if (ok == 0) { Ed.WriteMessage("\n⚠ Nenhuma espécie convertida.\n"); return; }

                // catálogo vivo: catálogo atual + as recém-convertidas (as de mesmo Id
                // são substituídas pelas novas)
                var catAtual = new List<EspecieVeg>();
                // The existing catalogue is read back from the root. If it can't be loaded, as on
                // a first import into a new folder, the merge starts from an empty list.
                var base0 = VegBiblioteca.Carregar(raiz, out _);
                if (base0 != null) catAtual.AddRange(base0.Especies);
                // Ids are matched case-insensitively, and old entries sharing an Id with a new one
                // are dropped before the new ones are appended. For example, a catalogue A, B
                // merged with an import of b and C becomes A, b, C.
                var novosIds = new HashSet<string>(novas.Select(e => e.Id), StringComparer.OrdinalIgnoreCase);
                catAtual.RemoveAll(e => novosIds.Contains(e.Id));
                catAtual.AddRange(novas);
                VegBiblioteca.EscreverCatalogo(raiz, catAtual);
                // Saving the root makes the next GMVEG or GMVEGPLANTAR read the library that was
                // just written.
                VegBiblioteca.SalvarPasta(raiz);

                Ed.WriteMessage($"\n✔ {ok} espécie(s) importada(s) para a biblioteca:\n  {raiz}\nAbra a palheta (GMVEG) para plantar.\n");
            }
            catch (Exception e) { Erro(e); }
        }
        // ── Superfície TIN (GMSUPERFICIE): Gestão → Parâmetros/Pontos → Construção → Visualização ─
        [Teigha.Runtime.CommandMethodAttribute("GMSUPERFICIE", Teigha.Runtime.CommandFlags.UsePickSet)]
        public async void NovaSuperficie()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                SuperficieForm.Fonte fonte;
                SuperficieForm.ModoPontos modoPontos;
                string nome;
                double celula, arestaMax;
                // The form receives the resources detected in the drawing. All its choices are
                // copied into locals before the form is disposed.
                using (var frm = new SuperficieForm(DetectarRecursosSuperficie(doc)))
                {
                    if (frm.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    fonte = frm.FonteEscolhida;
                    modoPontos = frm.ModoDosPontos;
                    nome = frm.NomeSuperficie;
                    celula = frm.CelulaGrade;
                    arestaMax = frm.ArestaMax;
                }

                // The ground point-cloud source is handled entirely by SuperficieDaNuvemSolo, with
                // the same name, grid cell and maximum edge length.
                if (fonte == SuperficieForm.Fonte.NuvemSolo)
                {
                    await SuperficieDaNuvemSolo(doc, nome, celula, arestaMax);
                    return;
                }
                if (fonte != SuperficieForm.Fonte.PontosNoDesenho)
                {
                    Ed.WriteMessage($"\n[Gestão da Superfície] origem \"{TraduzFonte(fonte)}\": motor em construção — use \"Pontos no desenho\" ou \"Nuvem de pontos (solo)\".\n");
                    return;
                }

                // Points are collected according to the chosen mode. Fewer than 3 cannot form a
                // triangle, so the command stops without drawing anything.
                var pontos = ColetarPontos(doc, modoPontos);
                if (pontos.Count < 3)
                {
                    Ed.WriteMessage("\n⚠ Preciso de ao menos 3 pontos para a superfície. Nada foi feito.\n");
                    return;
                }

                try
                {
                    // The maximum edge length from the form is passed into the TIN build together
                    // with the points.
                    var tin = SuperficieTin.Construir(pontos, arestaMax);
                    // o desenho da superfície (rede de arestas + SubDMesh) é feito via DesenharNoRealista
                    SuperficieBuilder.Resultado res = null;
                    // The drawing call runs inside the lambda handed to DesenharNoRealista, which
                    // stores the result in res. The message below reads res only after the await
                    // completes.
                    await DesenharNoRealista(() => res = SuperficieBuilder.Desenhar(doc, tin, "GEOM_SUPERFICIE"));
                    Ed.WriteMessage($"\n✔ Superfície \"{nome}\": {res.Pontos} pontos, {res.Triangulos} triângulos — na camada {"GEOM_SUPERFICIE"}.\n" +
                        $"  Rede de arestas: {res.Arestas} triângulos desenhados.  SubDMesh criada: {res.MeshVertices} vértices, {res.MeshFaces} faces.\n" +
                        $"  Edite com \"Apagar Triângulo\"/\"Limpar Borda\" e gere \"Curvas de Nível\".\n");
                }
                catch (Exception ex)
                {
                    Ed.WriteMessage("\n⚠ Falha ao construir a superfície: " + ex.Message + "\n");
                }
            }
            catch (Exception e) { Erro(e); }
        }
    }
}
