/*
 * Registers the drawing commands for vegetation and terrain surfaces: importing one tree model, a
 * four-quad texture-mapping test, interactive planting of a tree or of a library species, choosing
 * and opening the vegetation library folder, converting a folder of 3D models into that library,
 * and creating a surface from drawing points or a ground point cloud. Every command starts with
 * the license guard and returns without doing anything when it fails. The library folder stored by
 * VegBiblioteca links the commands: GMVEGPASTA and GMVEGIMPORTAR save it, GMVEG reloads the
 * catalog from it, and GMVEGPLANTAR plants whatever species the palette has selected. Planting
 * commands reuse one PlantioArvore object for a whole click loop and request shading only when
 * something was added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;
using AppZw = ZwSoft.ZwCAD.ApplicationServices.Application;
using Core = GalmeRen.VelbeLia.Core;
using Z   = ZwSoft.ZwCAD;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        // ------- teste de topografia: importar uma árvore (.obj) no desenho -------
        [CommandMethod("GMARVORE")]
        public void ImportarArvoreObj()
        {
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            // A fixed default location is tried first; the user is asked for a path only when that
            // file is missing.
            string arvore = @"C:\GeoPDG\Arvore\trees9.obj";
            if (!File.Exists(arvore))
            {
                var r = Ed.GetString(new PromptStringOptions("\nNão achei C:\\GeoPDG\\Arvore\\trees9.obj. Caminho do .obj: ") { AllowSpaces = true });
                if (r.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(r.StringResult)) return;
                // Surrounding spaces and double quotes are stripped, so a path pasted wrapped in
                // quotes still resolves.
                arvore = r.StringResult.Trim().Trim('"');
                if (!File.Exists(arvore)) { Ed.WriteMessage("\n⚠ Arquivo não encontrado."); return; }
            }

            var pp = Ed.GetPoint("\nPonto para inserir a árvore (base): ");
            if (pp.Status != PromptStatus.OK) return;

            var pd = Ed.GetDouble("\nEscala <1.0>: ");
            // A cancelled prompt or a value of zero or below falls back to 1.0; for example typing
            // -2 gives 1.0, typing 2.5 gives 2.5.
            double scale = (pd.Status == PromptStatus.OK && pd.Value > 0) ? pd.Value : 1.0;

            // The intermediate DXF always has the same temp file name, so each run overwrites the
            // previous one.
            string tmp = Path.Combine(Path.GetTempPath(), "geomun_arvore.dxf");
            Ed.WriteMessage("\nGerando a árvore colorida a partir do OBJ...");
            string feitos;
            // The OBJ path, scale and picked base point all go to GerarDxf; a null return is
            // treated as failure, otherwise feitos holds the text reported next.
            if (ArvoreObj.GerarDxf(arvore, tmp, scale, pp.Value.X, pp.Value.Y, pp.Value.Z, out feitos) == null)
            {
                Ed.WriteMessage("\n⚠ Falha ao gerar a árvore do OBJ."); return;
            }
            Ed.WriteMessage("\nÁrvore: " + feitos);

            try
            {
                // Inserted on layer GEOM_ARVORE with a default-constructed GeorefTransform and
                // zoomed to; an exception here ends the command before any materials are applied.
                EntityFactory.InserirDxf(tmp, new Core.Georef.GeorefTransform(), "GEOM_ARVORE", doZoom: true);
            }
            catch (System.Exception ex) { Ed.WriteMessage("\n⚠ Falha ao inserir o DXF da árvore: " + ex.Message); return; }

            // Materials are applied by layer name after the insert, so the new entities are
            // already on GEOM_ARVORE; the two returned counts are only reported.
            var (apl, emat) = MaterialCores.Aplicar("GEOM_ARVORE");
            Ed.WriteMessage($"\n✔ Árvore inserida na camada GEOM_ARVORE. {apl} entidades, {emat} materiais.\n");

            var doc = AppZw.DocumentManager.MdiActiveDocument;
            // SHADEMODE with option R is queued as command text, so it runs after this command
            // returns.
            if (doc != null) doc.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
        }

        // ------- teste de textura: folha com transparência (alpha) no ZWCAD -------
        // folha real + máscara alpha. 4 quads em linha; cada um com um modo de
        // coordenada→textura diferente. Você diz qual mostra a folha INTEIRA e
        // com o fundo transparente.
        [CommandMethod("GMTEXTESTE")]
        public void TesteTextura()
        {
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            string diffuse = @"C:\GeoPDG\Arvore2\tex_zwcad\leaf_diffuse.png";
            string alpha   = @"C:\GeoPDG\Arvore2\tex_zwcad\leaf_alpha.png";
            if (!File.Exists(diffuse))
            {
                var r = Ed.GetString(new PromptStringOptions("\nCaminho da textura da folha (.jpg/.png): ") { AllowSpaces = true });
                if (r.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(r.StringResult)) return;
                diffuse = r.StringResult.Trim().Trim('"');
                if (!File.Exists(diffuse)) { Ed.WriteMessage("\n⚠ Textura não encontrada."); return; }
                // A user-supplied texture has no matching mask, so alpha is dropped and the
                // materials get only the diffuse image.
                alpha = null;
            }
            var pp = Ed.GetPoint("\nPonto para o teste de textura (base): ");
            if (pp.Status != PromptStatus.OK) return;
            var p0 = pp.Value;

            var doc = AppZw.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            try
            {
                // The document is locked and all work happens in one transaction, so an exception
                // before Commit leaves none of the faces in the drawing.
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    // The mode picks the mapping variant and also places each quad: centres step 4
                    // units along X, so mode 3 is centred at p0.X + 8 and spans p0.X + 6.5 to p0.X
                    // + 9.5.
                    for (int mode = 1; mode <= 4; mode++)
                    {
                        // quad vertical de ~3m x 5m, em linha ao longo de X
                        double x = p0.X + (mode - 1) * 4.0;
                        // Corners a, b, c, d run around a vertical rectangle in the plane Y =
                        // p0.Y, 3 units wide and 5 tall, with a and b at the base height p0.Z.
                        var a = new Point3d(x - 1.5, p0.Y, p0.Z);
                        var b = new Point3d(x + 1.5, p0.Y, p0.Z);
                        var c = new Point3d(x + 1.5, p0.Y, p0.Z + 5.0);
                        var d = new Point3d(x - 1.5, p0.Y, p0.Z + 5.0);
                        // The mapper receives the base-left corner a, the base-right corner b and
                        // the top-left corner d, plus the mode number.
                        var mapper = TexturaTeste.MapperPorModo(a, b, d, mode);
                        string err;
                        // Each mode gets its own material name ending in the mode number, so the
                        // four variants coexist in the drawing.
                        string matName = TexturaTeste.CriarMaterialTexturado(db, tr, "GeoMun_Folha_v" + mode,
                                                            diffuse, alpha, mapper, out err);
                        // A mode whose material could not be created is skipped and its quad is
                        // not drawn.
                        if (matName == null) continue;
                        // The four true flags make every edge of the Face visible.
                        var face = new Face(a, b, c, d, true, true, true, true);
                        face.Material = matName;
                        ms.AppendEntity(face);
                        tr.AddNewlyCreatedDBObject(face, true);
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Ed.WriteMessage("\n⚠ Falha no teste de textura: " + ex.Message); return; }
            // Shading is requested only after the commit, since the catch above returns first.
            doc.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
            Ed.WriteMessage("\n✔ 4 folhas criadas em linha (esquerda->direita = modos 1,2,3,4). Me diga qual mostra a folha INTEIRA e certa, com fundo transparente.\n");
        }

        // ------- plantio de árvores (topografia) -------
        // Carrega UMA vez (biblioteca/textura), depois clique em vários pontos.
        [CommandMethod("GMPLANTAR")]
        public void PlantarArvores()
        {
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            // The block source and block name are both fixed here, unlike GMVEGPLANTAR, and a
            // missing file ends the command without a prompt.
            const string BIB = @"C:\GeoPDG\Arvore2\arvore_lowpoly.dxf";
            if (!File.Exists(BIB)) { Ed.WriteMessage("\n⚠ Não achei a árvore em " + BIB); return; }

            Ed.WriteMessage("\nPlantio de árvores. Clique onde plantar; Enter/Esc encerra.");
            Ed.WriteMessage("\n  dica: ligue o OSNAP de nuvem/malha pra árvore pousar no chão.\n");

            var doc = AppZw.DocumentManager.MdiActiveDocument;
            // variação natural: escala 0.85–1.20, rotação livre
            var rnd = new Random();
            int n = 0;
            try
            {
                // PlantioArvore is built once and disposed when the loop ends; an exception from
                // its constructor reaches the outer catch and is reported as a failure to open the
                // tree.
                using (var plantio = new Entidades.PlantioArvore(BIB, "GeoMun_Arvore"))
                {
                    // The loop ends only when the point prompt returns anything other than OK,
                    // such as Enter or Esc.
                    while (true)
                    {
                        var pr = Ed.GetPoint("\nPonto para plantar (Enter/Esc encerra): ");
                        if (pr.Status != PromptStatus.OK) break;
                        // NextDouble lies in [0, 1), so esc lies in [0.85, 1.20); for example 0.5
                        // gives 0.85 + 0.175 = 1.025.
                        double esc = 0.85 + rnd.NextDouble() * 0.35;   // 0.85–1.20
                        double rot = rnd.NextDouble() * 360.0;
                        // n counts only successful plants; an exception on one click is reported
                        // and the loop keeps asking for points.
                        try { plantio.Plantar(doc, pr.Value, esc, rot, "GEOM_ARVORE"); n++; }
                        catch (System.Exception ex) { Ed.WriteMessage("\n  ⚠ " + ex.Message); }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Ed.WriteMessage("\n⚠ Falha ao abrir a árvore: " + ex.Message); return;
            }
            // With no tree planted nothing is printed and the shade mode is left unchanged.
            if (n > 0)
            {
                Ed.WriteMessage($"\n✔ {n} árvore(s) plantada(s) na camada GEOM_ARVORE (bloco \"GeoMun_Arvore\"). Cada uma é um objeto único: clique pra selecionar e use SCALE/grips pra redimensionar.\n");
                doc?.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
            }
        }

        // ------- biblioteca de vegetação -------

        // Define a pasta onde está a biblioteca de vegetação (com o catalogo.json).
        [CommandMethod("GMVEGPASTA")]
        public void DefinirPastaVegetacao()
        {
            // Also called from AbrirPaletaVegetacao when no library loads; exceptions are caught
            // here, so that caller continues after this returns.
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                // The stored folder pre-selects the dialog only when it still exists on disk.
                string atual = Entidades.VegBiblioteca.PastaSalva();
                using (var fb = new FolderBrowserDialog())
                {
                    fb.Description = "Escolha a pasta da biblioteca de vegetação (onde está o catalogo.json).";
                    fb.ShowNewFolderButton = false;
                    if (!string.IsNullOrEmpty(atual) && Directory.Exists(atual)) fb.SelectedPath = atual;
                    if (fb.ShowDialog() != DialogResult.OK) return;
                    string pasta = fb.SelectedPath;
                    string erro;
                    // The chosen folder is validated by loading its catalog before it is saved, so
                    // a folder that fails to load never replaces the stored one; erro may be null,
                    // hence the fallback text.
                    var bib = Entidades.VegBiblioteca.Carregar(pasta, out erro);
                    if (bib == null)
                    {
                        Ed.WriteMessage("\n⚠ " + (erro ?? "não consegui ler a biblioteca."));
                        Ui.Mensagem.Mostrar(null, (erro ?? "Não consegui ler a biblioteca.") +
                            "\n\nA pasta precisa ter um catalogo.json.", "Vegetação", Ui.Mensagem.Tipo.Aviso, false);
                        return;
                    }
                    Entidades.VegBiblioteca.SalvarPasta(pasta);
                    Ed.WriteMessage($"\n✔ Biblioteca de vegetação definida: {bib.Especies.Count} espécie(s) em {pasta}\n");
                }
            }
            catch (System.Exception ex) { Erro(ex); }
        }
        [CommandMethod("GMVEG")]
        public void AbrirPaletaVegetacao()
        {
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                // sempre pega do disco — a paleta lê da variável de processo, que pode estar vazia
                string erro;
                var bib = Entidades.VegBiblioteca.Carregar(Entidades.VegBiblioteca.PastaSalva(), out erro);
                if (bib == null)
                {
                    Ed.WriteMessage("\nGeoMunicípios · vegetação: " + (erro ?? "biblioteca não definida.") +
                                    " Escolha a pasta da biblioteca.\n");
                    // Falls back to the folder dialog, then reloads from whatever folder is stored
                    // afterwards; if the user cancelled or the folder was rejected, the same
                    // folder is read again and the command ends when the load still returns null.
                    DefinirPastaVegetacao();
                    bib = Entidades.VegBiblioteca.Carregar(Entidades.VegBiblioteca.PastaSalva(), out erro);
                    if (bib == null) return;
                }
                // The palette receives the library object just loaded from disk.
                Ui.PaletaVegetacao.Mostrar(bib);
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        [CommandMethod("GMVEGPLANTAR")]
        public void PlantarVegetacaoSelecionada()
        {
            if (!Licenciamento.LicencaGuarda.Ok()) return;
            // Planting relies on state kept by the palette: the selected species' file, block name
            // and display name, read here as static properties.
            if (!Ui.PaletaVegetacao.TemSelecao)
            {
                Ed.WriteMessage("\nGeoMunicípios · vegetação: abra a palheta (GMVEG) e clique numa espécie primeiro.\n");
                return;
            }
            string dxf    = Ui.PaletaVegetacao.DxfSelecionado;
            string bloco  = Ui.PaletaVegetacao.BlocoSelecionado;
            string nome   = Ui.PaletaVegetacao.NomeSelecionado;
            // The file is checked at planting time, after the species was chosen in the palette.
            if (!File.Exists(dxf)) { Ed.WriteMessage("\n⚠ Não achei o bloco da espécie: " + dxf); return; }
            Ed.WriteMessage($"\nPlantio de \"{nome}\". Clique onde plantar; Enter/Esc encerra.");
            Ed.WriteMessage("\n  dica: ligue o OSNAP de nuvem/malha pra planta pousar no chão.\n");
            var doc = AppZw.DocumentManager.MdiActiveDocument;
            var rnd = new Random();
            int n = 0;
            try
            {
                using (var plantio = new Entidades.PlantioArvore(dxf, bloco))
                {
                    while (true)
                    {
                        var pr = Ed.GetPoint("\nPonto para plantar (Enter/Esc encerra): ");
                        if (pr.Status != PromptStatus.OK) break;
                        // A narrower spread than GMPLANTAR: esc lies in [0.88, 1.12); for example
                        // NextDouble 0.25 gives 0.88 + 0.06 = 0.94.
                        double esc = 0.88 + rnd.NextDouble() * 0.24;   // ±12%
                        double rot = rnd.NextDouble() * 360.0;
                        // Species go to layer GEOM_VEGETACAO, separate from the GEOM_ARVORE layer
                        // used by GMPLANTAR.
                        try { plantio.Plantar(doc, pr.Value, esc, rot, "GEOM_VEGETACAO"); n++; }
                        catch (System.Exception ex) { Ed.WriteMessage("\n  ⚠ " + ex.Message); }
                    }
                }
            }
            catch (System.Exception ex) { Ed.WriteMessage("\n⚠ Falha ao abrir a espécie: " + ex.Message); return; }
            if (n > 0)
            {
                Ed.WriteMessage($"\n✔ {n} planta(s) de \"{nome}\" na camada GEOM_VEGETACAO (bloco \"{bloco}\"). Cada uma é um objeto único: clique pra selecionar e use SCALE/grips.\n");
                doc?.SendStringToExecute("._SHADEMODE\n_R\n", true, false, true);
            }
        }

        // Importa modelos 3D viáveis (.3ds, .obj, .fbx, .glb) de uma pasta e gera
        // a biblioteca de blocos low-poly + miniatura e o catálogo.
        [CommandMethod("GMVEGIMPORTAR")]
        public void ImportarVegetacao()
        {
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                string pasta;
                using (var fb = new FolderBrowserDialog())
                {
                    fb.Description = "Pasta com os modelos 3D das plantas (.3ds, .obj, .fbx, .glb).";
                    if (fb.ShowDialog() != DialogResult.OK) return;
                    pasta = fb.SelectedPath;
                }
                // Extensions are lower-cased before matching, so .OBJ or .Glb files are included;
                // only the top folder is scanned, and files are sorted by full path.
                string[] exts = { ".3ds", ".obj", ".fbx", ".glb", ".gltf" };
                var arquivos = Directory.GetFiles(pasta)
                    .Where(a => exts.Contains(Path.GetExtension(a).ToLowerInvariant()))
                    .OrderBy(a => a).ToList();
                if (arquivos.Count == 0)
                {
                    Ed.WriteMessage("\n⚠ Nenhum modelo 3D (.3ds/.obj/.fbx/.glb) nessa pasta.\n"); return;
                }
                List<Ui.ImportadorVegetacaoForm.Especie> escolhidos;
                using (var dlg = new Ui.ImportadorVegetacaoForm(arquivos))
                {
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    // Each chosen entry carries the Id, names, category, Modelo and Porte used
                    // below to build and catalog the species.
                    escolhidos = dlg.Selecionados;
                }
                if (escolhidos.Count == 0) return;

                // onde gravar a biblioteca: a pasta atual, ou uma subpasta dentro da origem
                string destino = Entidades.VegBiblioteca.PastaSalva();
                // Without a saved library folder that still exists, a biblioteca subfolder inside
                // the source folder is used and created.
                if (string.IsNullOrEmpty(destino) || !Directory.Exists(destino))
                    destino = Path.Combine(pasta, "biblioteca");
                Directory.CreateDirectory(destino);

                var novas = new List<Entidades.EspecieVeg>();
                int ok = 0;
                foreach (var e in escolhidos)
                {
                    try
                    {
                        Ed.WriteMessage($"\nConvertendo \"{e.NomeComum}\"...");
                        // Each species gets its own subfolder named by its Id holding bloco.dwg
                        // and thumb.png; the catalog stores these as relative paths with forward
                        // slashes.
                        string dxfOut  = Path.Combine(destino, e.Id, "bloco.dwg");
                        string thumbOut = Path.Combine(destino, e.Id, "thumb.png");
                        // If building a species throws, it is reported and skipped without being
                        // added to novas, so the new catalog entries cover only species whose
                        // build completed.
                        Entidades.BlocoVegBuilder.Construir(e.Modelo, e.Porte, dxfOut, thumbOut);
                        novas.Add(new Entidades.EspecieVeg
                        {
                            Id = e.Id, NomeComum = e.NomeComum, NomeCientifico = e.NomeCientifico,
                            Categoria = e.Categoria, PorteM = e.Porte,
                            Arquivo = e.Id + "/bloco.dwg", Thumbnail = e.Id + "/thumb.png",
                            Credito = "importado pelo usuário"
                        });
                        ok++;
                    }
                    catch (System.Exception ex) { Ed.WriteMessage("\n  ⚠ Falha em " + e.NomeComum + ": " + ex.Message); }
                }
                // With no successful conversion, the catalog and the saved folder are left
                // untouched.
                if (ok == 0) { Ed.WriteMessage("\n⚠ Nenhuma espécie convertida.\n"); return; }

                // catálogo: junta com o que já existe na pasta de destino (sem duplicar o mesmo id)
                var todas = new List<Entidades.EspecieVeg>();
                string erroBib;
                // The existing catalog is read back from the destination; if it cannot be loaded,
                // the rewritten catalog holds only the new species.
                var existente = Entidades.VegBiblioteca.Carregar(destino, out erroBib);
                if (existente != null) todas.AddRange(existente.Especies);
                var novosIds = new HashSet<string>(novas.Select(e => e.Id), StringComparer.OrdinalIgnoreCase);
                // Ids compare case-insensitively, so importing Ipe replaces an existing IPE entry;
                // the new entries are appended at the end.
                todas.RemoveAll(e => novosIds.Contains(e.Id));   // não duplica as que acabamos de importar
                todas.AddRange(novas);
                Entidades.VegBiblioteca.EscreverCatalogo(destino, todas);
                // The destination becomes the saved library folder, so GMVEG opens it next.
                Entidades.VegBiblioteca.SalvarPasta(destino);

                Ed.WriteMessage($"\n✔ {ok} espécie(s) importada(s) para a biblioteca:\n  {destino}\nAbra a palheta (GMVEG) para plantar.\n");
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        // ------- Gestão de Superfície (Topografia Estrada) -------
        // Cadastro ("Nova" da palheta Projeto > Gestão de Superfície). Coleta os
        // parâmetros e monta a superfície a partir dos pontos do desenho ou da
        // nuvem de pontos (solo); as demais origens apenas avisam.
        [CommandMethod("GMSUPERFICIE", global::ZwSoft.ZwCAD.Runtime.CommandFlags.UsePickSet)]
        public async void NovaSuperficie()
        {
            // Because the body sits in try, exceptions raised after an await are still caught here
            // rather than escaping the async void method.
            try
            {
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                var doc = AppZw.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                Ui.SuperficieForm.Fonte fonte;
                Ui.SuperficieForm.ModoPontos modo;
                string nome;
                double celula, arestaMax;
                // recursos reais do desenho ATIVO alimentam os ComboBox da ficha
                using (var dlg = new Ui.SuperficieForm(DetectarRecursosSuperficie(doc)))
                {
                    // The choices are copied out of the dialog before it is disposed.
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    fonte = dlg.FonteEscolhida;
                    modo = dlg.ModoDosPontos;
                    nome = dlg.NomeSuperficie;
                    celula = dlg.CelulaGrade; arestaMax = dlg.ArestaMax;
                }
                // The ground point cloud source goes to SuperficieDaNuvemSolo with the name, grid
                // cell size and maximum edge; only PontosT3d continues to the point path below.
                if (fonte == Ui.SuperficieForm.Fonte.NuvemSolo)
                {
                    await SuperficieDaNuvemSolo(doc, nome, celula, arestaMax);
                    return;
                }
                if (fonte != Ui.SuperficieForm.Fonte.PontosT3d)
                {
                    // Ainda não construído: polilinha de borda,
                    // pontos de coordenadas, importar T3D. Nada é alterado.
                    Ed.WriteMessage($"\n[Gestão da Superfície] origem \"{TraduzFonte(fonte)}\": motor em construção — use \"Pontos no desenho\" ou \"Nuvem de pontos (solo)\".\n");
                    return;
                }
                // Points are collected from the active drawing according to the chosen mode; a
                // triangulation needs at least three.
                var lista = ColetarPontos(doc, modo);
                if (lista.Count < 3)
                {
                    Ed.WriteMessage("\n⚠ Preciso de ao menos 3 pontos para a superfície. Nada foi feito.\n");
                    return;
                }
                try
                {
                    // The TIN is built from the collected points and arestaMax before anything is
                    // drawn, so a failure here leaves the drawing unchanged.
                    var tin = SuperficieTin.Construir(lista, arestaMax);
                    Entidades.SuperficieBuilder.Resultado res = null;
                    // Drawing runs inside the delegate handed to DesenharNoRealista; res is
                    // assigned there and read only after the await completes.
                    await DesenharNoRealista(() =>
                    {
                        res = Entidades.SuperficieBuilder.Desenhar(doc, tin, "GEOM_SUPERFICIE");
                    });
                    Ed.WriteMessage($"\n✔ Superfície \"{nome}\": {res.Pontos} pontos, {res.Triangulos} triângulos — na camada GEOM_SUPERFICIE.\n  Rede de arestas: {res.Arestas} triângulos desenhados.  SubDMesh criada: {res.MeshVertices} vértices, {res.MeshFaces} faces.\n  Edite com \"Apagar Triângulo\"/\"Limpar Borda\" e gere \"Curvas de Nível\".\n");
                }
                catch (System.Exception ex)
                {
                    // Build and drawing errors get their own message, separate from the outer
                    // handler.
                    Ed.WriteMessage("\n⚠ Falha ao construir a superfície: " + ex.Message + "\n");
                }
            }
            catch (System.Exception ex) { Erro(ex); }
        }
    }
}
