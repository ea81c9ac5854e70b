/*
 * Point-cloud commands for the drawing, plus a helper that drapes an orthophoto texture over the
 * 3D mesh layers. GMNUVEM picks a server cloud and resolves its municipality folder. It either
 * switches class visibility or stores an EstadoNuvem for the active document in _nuvemPorDesenho,
 * then queues GMNUVEMANEXAR or GMNUVEMCLASSIFICAR. Those commands read that state, ask for an area
 * and check coverage (only in EPSG 31982). AnexarDensa then reuses the cache, crops a larger
 * cached file locally, or crops on the server, before attaching. AnexarNuvem and GMNUVEMRECORTAR
 * work by queuing command-line scripts, so their effects happen after the calling method returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Entities = Autodesk.AutoCAD.DatabaseServices;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Crop step: it consumes the pending crop area and the pre-attach handle snapshot, finds
        /// the newly attached cloud, and queues a scripted POINTCLOUDCROP in top view.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("GMNUVEMRECORTAR")]
        public void NuvemRecortar()   // interno (após anexar); limpa a área após rodar
        {
            // Both pending fields are read and reset to null before any check, so each stored area
            // is used by at most one run. A later run without a new area stops at the null check.
            var bbox = _recorteNuvem;
            _recorteNuvem = null;
            var antes = _nuvensAntesRecorte;
            _nuvensAntesRecorte = null;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (bbox == null || doc == null) return;
            var db = doc.Database;
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // 1) acha a nuvem anexada (a que NÃO estava antes do anexo)
            string handle = null;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Model space is only read here. The transaction is still committed, and a
                // committed read-only transaction has the same effect as an aborted one.
                var ms = (Entities.BlockTableRecord)tr.GetObject(Entities.SymbolUtilityServices.GetBlockModelSpaceId(db), Entities.OpenMode.ForRead);
                foreach (Entities.ObjectId id in ms)
                {
                    // Handles already in the snapshot are skipped. When there is no snapshot,
                    // every cloud qualifies and the first cloud found in model space is taken.
                    if (antes != null && antes.Contains(id.Handle.Value)) continue;   // não é nuvem nova
                    var ent = tr.GetObject(id, Entities.OpenMode.ForRead) as Entities.Entity;
                    // The first entity that EhEntidadeNuvem accepts is chosen, and the break below
                    // stops the scan there.
                    if (!EhEntidadeNuvem(ent, id)) continue;
                    handle = id.Handle.ToString();
                    // escala e extensão (diagnóstico para o relatório de falha de recorte)
                    try
                    {
                        // If reading the extents throws, the catch logs it and AjustarEscalaNuvem
                        // is also skipped. The handle is already set, so the crop still goes
                        // ahead.
                        var ext = ent.GeometricExtents;
                        Diag.M(string.Format(ci, "GMNUVEMRECORTAR: nuvem {0} extensão ({1:F1},{2:F1},{3:F1})-({4:F1},{5:F1},{6:F1}); área ({7:F1},{8:F1})-({9:F1},{10:F1})",
                            handle, ext.MinPoint.X, ext.MinPoint.Y, ext.MinPoint.Z, ext.MaxPoint.X, ext.MaxPoint.Y, ext.MaxPoint.Z,
                            bbox.MinX, bbox.MinY, bbox.MaxX, bbox.MaxY));
                        AjustarEscalaNuvem(ent);
                    }
                    catch (Exception ex) { Diag.M("GMNUVEMRECORTAR: extensão/escala da nuvem (" + ex.Message + ")"); }
                    break;
                }
                tr.Commit();
            }
            // The method gives up when no cloud outside the snapshot exists in model space.
            if (handle == null) { Ed.WriteMessage("\n  [nuvem] não achei a nuvem anexada para recortar."); return; }
            // 2) dispara o comando -POINTCLOUDCROP com a nuvem e a área como pontos numéricos (em metros)
            var nuvemSel = "(handent \"" + handle + "\")";
            // Coordinates are formatted with the invariant culture, so the decimal mark is a dot
            // and the comma only separates X from Y. For example, 500000.5 and 7400000 become
            // "500000.5,7400000".
            string p1 = string.Format(ci, "{0},{1}", bbox.MinX, bbox.MinY);
            string p2 = string.Format(ci, "{0},{1}", bbox.MaxX, bbox.MaxY);
            // janela do zoom = área de recorte expandida ~8% para enquadrar bem as bordas do recorte
            double pad = 0.08 * Math.Max(bbox.MaxX - bbox.MinX, bbox.MaxY - bbox.MinY) + 1.0;
            string z1 = string.Format(ci, "{0},{1}", bbox.MinX - pad, bbox.MinY - pad);
            string z2 = string.Format(ci, "{0},{1}", bbox.MaxX + pad, bbox.MaxY + pad);
            Ed.WriteMessage(string.Format(ci, "\n  [nuvem] recortando na área ({0:F0},{1:F0})-({2:F0},{3:F0}).", bbox.MinX, bbox.MinY, bbox.MaxX, bbox.MaxY));
            // com restauração de vista (Top) — o recorte é feito na vista de topo; a vista anterior é devolvida depois
            doc.SendStringToExecute(
                "._-VIEW\n_S\ngm_antes_recorte\n._-VIEW\n_O\n_Top\n" +
                "._POINTCLOUDCROP\n" +
                nuvemSel + "\n" + p1 + "\n" + p2 + "\n\n" +
                "._-VIEW\n_R\ngm_antes_recorte\n._-VIEW\n_D\ngm_antes_recorte\n" +
                (_recorteEnquadrar
                    ? ("._ZOOM\n_W\n" + z1 + "\n" + z2 + "\n")     // só nuvem vista de topo (enquadrada na área)
                    : ""),                                          // nuvem inclinada: só limpa o recorte
                /*activate*/ true, /*wrapInCommand*/ false, /*echo*/ false);
        }

        // ===== Nuvem de pontos =====
        private static void AnexarNuvem(string caminho, bool enquadrar = true)
        {
            // Attaches a point-cloud file by queuing -POINTCLOUDATTACH. It silently does nothing
            // without an active document.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // For an .rcs file, as judged by EhRcs, a model-space handle snapshot is stored in
            // _nuvensAntesEscala and GMNUVEMESCALA is appended to the script after the attach.
            bool sidecar = EhRcs(caminho);
            var db = doc.Database;
            Diag.M("NUVEM attach " + caminho + " doc=" + doc.Name);
            Ed.WriteMessage(sidecar ? "\n  anexando o índice .rcs ao desenho...\n"
                                    : "\n  anexando ao desenho (o AutoCAD indexa o arquivo na primeira vez)...\n");
            // índice de point cloud gravado na pasta do cache do plugin (não polui a pasta ProgramData \Temp)
            try
            {
                // The index cache folder is created under the plugin cache root. Any failure is
                // swallowed, and the attach then uses the existing POINTCLOUDCACHEFOLDER value.
                var idxDir = System.IO.Path.Combine(PluginApp.Cache.Raiz, "indice_nuvem");
                System.IO.Directory.CreateDirectory(idxDir);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("POINTCLOUDCACHEFOLDER", idxDir);
            }
            catch { }
            // nuvens vão para uma camada própria (separada da malha 3D)
            try
            {
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The layer table is opened for write even when the layer already exists. A
                    // new layer record must be added to the table and also registered with the
                    // transaction.
                    var lt = (Entities.LayerTable)tr.GetObject(db.LayerTableId, Entities.OpenMode.ForWrite);
                    const string ln = "Nuvem de Pontos Georreferenciada";
                    Entities.ObjectId layerId;
                    if (lt.Has(ln)) layerId = lt[ln];
                    else
                    {
                        var nova = new Entities.LayerTableRecord { Name = ln };
                        layerId = lt.Add(nova);
                        tr.AddNewlyCreatedDBObject(nova, true);
                    }
                    // The current layer is changed and is not restored afterwards. If anything in
                    // this block throws, the attach lands on whatever layer is current.
                    db.Clayer = layerId;   // a nuvem recém-anexada entra nesta camada
                    tr.Commit();
                }
            }
            catch { }
            // lote explícito de comandos: anexa na camada corrente e já define o cache do índice
            string lote = "._-POINTCLOUDATTACH\n\"" + caminho + "\"\n" + RespostasAnexoNuvem(caminho);
            // The snapshot is taken now, before the queued script runs the attach, so that the new
            // cloud's handle is not in it.
            if (sidecar)
            {
                _nuvensAntesEscala = HandlesModelSpace(db);
                lote += "GMNUVEMESCALA\n";
            }
            // Zoom extents is appended only when the caller asks to frame the drawing.
            if (enquadrar) lote += "._ZOOM\n_E\n";        // enquadra tudo (só quando é o desenho novo)
            // The script runs after this method returns, with echo on (unlike the crop script).
            doc.SendStringToExecute(lote, /*activate*/ true, /*wrapInCommand*/ false, /*echo*/ true);
        }

        // ===== Malha 3D texturizada com ortofoto =====
        private async Task TexturizarComOrto(Bbox bbox, GeorefTransform georef)
        {
            // Returns here only when the catalog has no raster dataset at all.
            var cand = EscolherOrtofoto();
            if (cand == null) { Ed.WriteMessage("\n  (sem camada de ortofoto no catálogo - malha sem textura)"); return; }
            try
            {
                // The texture size comes from the area's aspect ratio, with the longer side at
                // 2048 pixels.
                var (wt, ht) = TamanhoTextura(bbox);
                Ed.WriteMessage($"\n  baixando a ortofoto para a textura ({wt}x{ht})...");
                // The WMS request uses the chosen layer's Alternate name, the area in the
                // drawing's EPSG, and the computed pixel size.
                var url = PluginApp.Catalogo.UrlWms(cand.Alternate, bbox, georef.Epsg, wt, ht);
                // The cache path is keyed by municipality, kind "textura" and area, so the same
                // area maps to the same PNG path.
                var img = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "textura", bbox, ".png");  // textura por área
                await PluginApp.Catalogo.BaixarWmsAsync(url, img);
                // The fifth argument is the orientation flag, which GMTEXTURA sets from the
                // Normal/Invertida prompt. Here it is fixed to true, which is Normal.
                MaterialOrto.Criar("GeoMun_Ortofoto", img, bbox, georef, true, false);
                // The material is applied to objects on the GEOM_MESH layers and on the 3D model's
                // layers; n counts those objects and is 0 when they are empty.
                int n = MaterialOrto.AplicarNaCamada("GEOM_MESH", "GeoMun_Ortofoto");
                n += MaterialOrto.AplicarNaCamada(BlocoMalha.Camada, "GeoMun_Ortofoto") + MaterialOrto.AplicarNaCamada(MalhaEdicao.CamadaRecorte, "GeoMun_Ortofoto");
                Ed.WriteMessage($"\n  ✓ ortofoto projetada sobre {n} objeto(s)");
            }
            catch (Exception e) { Ed.WriteMessage("\n  aviso: não consegui aplicar a textura (" + e.Message + ")"); }
        }

        /// <summary>
        /// Width 1000 and height 500 give ratio 0.5, so the size is 2048 × 1024. Width 500 and
        /// height 1000 give ratio 2, so h would be 4096; it is capped at 2048 and w becomes 1024. A
        /// 1000 × 10 strip gives 2048 × 64, because each side is floored at 64. A zero width is
        /// clamped to 1e-9, which gives 64 × 2048.
        /// </summary>
        private static (int, int) TamanhoTextura(Bbox bbox)
        {
            double larg = bbox.MaxX - bbox.MinX, alt = bbox.MaxY - bbox.MinY;
            double ratio = alt / Math.Max(1e-9, larg);
            int w = 2048, h = (int)Math.Max(64, 2048 * ratio);
            if (h > 2048) { h = 2048; w = (int)Math.Max(64, 2048 / ratio); }
            return (w, h);
        }

        /// <summary>
        /// Only non-vector datasets are considered, and the result is null when the catalog is null
        /// or has none. A title or Alternate containing "orto" (case-insensitive) is preferred;
        /// otherwise the first raster is returned.
        /// </summary>
        private static DatasetGeoNode EscolherOrtofoto()
        {
            var cat = PluginApp.Datasets?.Where(d => !d.EhVetor).ToList();
            if (cat == null || cat.Count == 0) return null;
            return cat.FirstOrDefault(d => (d.Titulo ?? "").IndexOf("orto", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                           (d.Alternate ?? "").IndexOf("orto", StringComparison.OrdinalIgnoreCase) >= 0)
                   ?? cat.First();
        }

        /// <summary>
        /// GMTEXTURA reapplies the orthophoto to the mesh for an area the user draws, with a chosen
        /// vertical orientation. As an async void command, its work after the await is protected
        /// only by the try block.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("GMTEXTURA")]
        public async void Texturizar()
        {
            if (!LicencaGuarda.Ok()) return;
            if (!Conferir()) return;
            var georef = LerGeoref();
            Ed.WriteMessage("\nGeoMunicípios · textura - informe a área que a malha ocupa.");
            var ds = EscolherOrtofoto();
            // When a raster exists, its resource limit is shown before the area prompt.
            if (ds != null) MostrarLimiteRecurso(ds, georef);
            // The third argument, false, is passed to AoiHelper.Pedir here, unlike the point-cloud
            // commands, which use its default. Cancelling the prompt ends the command.
            var aoiT = AoiHelper.Pedir(Ed, georef, false);
            if (aoiT == null) return;

            var op = new PromptKeywordOptions("\nOrientação vertical [Normal/Invertida]: ", "Normal Invertida");
            // Normal is the default keyword. Any status other than OK ends the command without
            // downloading anything.
            op.Keywords.Default = "Normal";
            var r = Ed.GetKeywords(op);
            if (r.Status != PromptStatus.OK) return;

            // agora descarrega, escolhe a camada e aplica na malha do desenho atual
            var cand = EscolherOrtofoto();
            if (cand == null) { Ed.WriteMessage("\nSem camada raster no catálogo.\n"); return; }
            try
            {
                var (wt, ht) = TamanhoTextura(aoiT.Bbox);
                var url = PluginApp.Catalogo.UrlWms(cand.Alternate, aoiT.Bbox, georef.Epsg, wt, ht);
                var img = PluginApp.Cache.CaminhoPara(PluginApp.MunicipioAtual, "textura", aoiT.Bbox, ".png");
                await PluginApp.Catalogo.BaixarWmsAsync(url, img);
                // The material is upright only when the answer is exactly "Normal"; Invertida
                // flips it.
                MaterialOrto.Criar("GeoMun_Ortofoto", img, aoiT.Bbox, georef, r.StringResult == "Normal", false);
                // The count n adds up the objects textured on the three mesh layers.
                int n = MaterialOrto.AplicarNaCamada("GEOM_MESH", "GeoMun_Ortofoto");
                n += MaterialOrto.AplicarNaCamada(BlocoMalha.Camada, "GeoMun_Ortofoto") + MaterialOrto.AplicarNaCamada(MalhaEdicao.CamadaRecorte, "GeoMun_Ortofoto");
                Ed.WriteMessage($"\n✓ textura reaplicada em {n} objeto(s).\n");
            }
            catch (Exception e) { Erro(e); }
        }

        // Resolve o EstadoNuvem do documento (dicionário seguro, via ConditionalWeakTable).

        static EstadoNuvem NuvemDoDesenho(Autodesk.AutoCAD.ApplicationServices.Document doc)
            => doc != null && _nuvemPorDesenho.TryGetValue(doc, out var e) ? e : null;

        // Pasta (município da nuvem) para gravar no cache: param fixo "nuvem=copc|<mun>|<pasta>" — assim
        // recortes da MESMA nuvem produzem a MESMA chave JSON e bate cache de área menor/maior.
        private static string ParamNuvem(string pasta) => "nuvem=copc|" + PluginApp.MunicipioAtual + "|" + pasta;

        // Dedup: arquivos diferentes com o mesmo nome de destino ("nuvem.las") colidiriam.
        // Um sufixo por pasta torna cada recorte único.
        private static string ComNuvem(string caminho, string pasta)
        {
            // A null or empty folder leaves the path unchanged.
            if (string.IsNullOrEmpty(pasta)) return caminho;
            // The slug is lowercase, with every character other than a letter, digit or hyphen
            // replaced by an underscore. Accented letters count as letters, so "São Paulo" becomes
            // "são_paulo" and "nuvem.las" becomes "nuvem__são_paulo.las". The slug is cut to 40
            // characters.
            string slug = new string((pasta.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_').ToArray()));
            if (slug.Length > 40) slug = slug.Substring(0, 40);
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(caminho),
                System.IO.Path.GetFileNameWithoutExtension(caminho) + "__" + slug + System.IO.Path.GetExtension(caminho));
        }

        /// <summary>Confirma, uma vez por pasta, que a área desenhada bate com a da nuvem escolhida.
        /// Sem a via efêmera: o estado da nuvem é fixado no desenho (EstadoNuvem) antes do modal.</summary>
        private async Task<bool> AreaNaNuvemEscolhida(string pasta, Bbox area)
        {
            // The list of published clouds is kept in _nuvensPub. A miss on the cached list
            // triggers exactly one forced refetch before the folder is treated as unknown.
            NuvemPublicada pub;
            try
            {
                if (_nuvensPub == null) _nuvensPub = await PluginApp.Api.NuvensPublicadasAsync();
                pub = _nuvensPub.FirstOrDefault(x => string.Equals(x.Municipio, pasta, StringComparison.OrdinalIgnoreCase));
                if (pub == null) { _nuvensPub = await PluginApp.Api.NuvensPublicadasAsync(forcar: true); pub = _nuvensPub.FirstOrDefault(x => string.Equals(x.Municipio, pasta, StringComparison.OrdinalIgnoreCase)); }
            }
            catch { return true; }                 // sem resposta do endpoint: não bloqueia (segue)
            if (pub == null) return true;          // pasta fora do GMNUVENS: não trava
            if (pub.Contem(area)) return true;     // área dentro da nuvem: segue
            // Área desenhada NÃO está na nuvem escolhida → escolher uma que contenha.
            var cont = _nuvensPub.Where(x => x.Contem(area))
                .OrderBy(x => (x.E - x.W) * (x.N - x.S)).ToList();   // menor primeiro (download mais leve)
            // UiIdioma 1 selects the English texts; any other value selects Portuguese.
            var ingles = PluginApp.UiIdioma == 1;
            var aviso = ingles
                ? $"The chosen cloud ({pub.Municipio}) does NOT contain the drawn area (E {area.MinX:F0}–{area.MaxX:F0}  N {area.MinY:F0}–{area.MaxY:F0}; extent E {pub.W:F0}–{pub.E:F0}  N {pub.S:F0}–{pub.N:F0})."
                : $"A nuvem escolhida ({pub.Municipio}) NÃO contém a área desenhada (E {area.MinX:F0}–{area.MaxX:F0}  N {area.MinY:F0}–{area.MaxY:F0}; extensão E {pub.W:F0}–{pub.E:F0}  N {pub.S:F0}–{pub.N:F0}).";
            // When no cloud covers the area, the user is warned and the command stops.
            if (cont.Count == 0)
            {
                Mensagem.Mostrar(null, aviso + (ingles
                    ? "\n\nNo published cloud contains this whole area — generate at most a 5 × 5 km area in one municipal cloud (it becomes available after ~2–5 min)."
                    : "\n\nNenhuma nuvem publicada cobre a área inteira — gere no máximo 5 × 5 km dentro de uma nuvem municipal (ela fica disponível em ~2–5 min)."),
                    "GeoMunicípios — Nuvem de Pontos", Mensagem.Tipo.Aviso);
                return false;
            }
            // At most the four smallest covering clouds are listed, with extents rounded to whole
            // units.
            var lista = cont.Take(4).Select(x => "   • " + x.Municipio + "  (E " + x.W.ToString("F0") + "–" + x.E.ToString("F0") + "  N " + x.S.ToString("F0") + "–" + x.N.ToString("F0") + ")");
            var r = Mensagem.Mostrar(null,
                aviso +
                (ingles ? "\n\nClouds that contain the whole area:\n" : "\n\nNuvens que contêm a área inteira:\n") + string.Join("\n", lista) +
                (ingles ? "\n\nPick one in 'Point Cloud' (GMNUVEM) and run GMNUVEMANEXAR / GMNUVEMCLASSIFICAR again." : "\n\nEscolha uma delas no botão 'Nuvem de Pontos' (GMNUVEM) e rode GMNUVEMANEXAR / GMNUVEMCLASSIFICAR de novo."),
                "GeoMunicípios — Nuvem de Pontos", Mensagem.Tipo.Aviso);
            return false;                          // NÃO segue: a pasta não cobre o recorte
        }

        /// <summary>
        /// GMNUVEM lets the user pick a server cloud and an action, stores the choice for this
        /// document, and chains into the chosen command.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("GMNUVEM")]
        public async void Nuvem()
        {
            try
            {
                if (!LicencaGuarda.Ok()) return;
                if (!Conferir()) return;
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                var db = doc.Database;
                var georef = LerGeoref();

                // A null result from the chooser means the user cancelled.
                var dsNuvem = await Escolher3d("Nuvem de Pontos", PluginApp.MunicipioAtual + "  ·  escolha a nuvem de pontos do servidor", true);
                if (dsNuvem == null) return;
                // The folder is looked up from the resource first, then by location. For the
                // location lookup, the geographic box is converted to EPSG 31982.
                var munNuvem = await MunicipioNuvemDoRecurso(dsNuvem)
                    ?? await MunicipioNuvemNoLocal(Bbox4326Para31982(dsNuvem.BboxGeografico));  // complemento: pasta do município pela área
                // On a miss, the cached published list is dropped and the same two lookups run
                // once more.
                if (string.IsNullOrEmpty(munNuvem)) _nuvensPub = null;                 // nuvem publicada agora → refresca e tenta de novo
                if (string.IsNullOrEmpty(munNuvem)) munNuvem = await MunicipioNuvemDoRecurso(dsNuvem)
                    ?? await MunicipioNuvemNoLocal(Bbox4326Para31982(dsNuvem.BboxGeografico));
                // A miss after the retry shows a warning and ends the command.
                if (string.IsNullOrEmpty(munNuvem))
                {
                    Mensagem.Mostrar(null,
                        "Não encontrei no servidor o arquivo desta nuvem (" + (dsNuvem.Titulo ?? dsNuvem.Alternate) + ").\n\nSe ela foi publicada agora, aguarde 2 a 5 minutos (o servidor converte o .laz para COPC automaticamente) e tente de novo. Use GMNUVENS para ver o que já está pronto.",
                        "GeoMunicípios — Nuvem de Pontos", Mensagem.Tipo.Aviso);
                    return;
                }
                // The cloud's extent from the server is shown when available. If that call fails,
                // the resource's own limit is shown instead.
                try { MostrarLimiteMundo(await PluginApp.Api.NuvemExtentAsync(munNuvem), georef, "da nuvem"); }
                catch { MostrarLimiteRecurso(dsNuvem, georef); }
                // Misplaced classified clouds are moved to their class layers before the dialog
                // reads the class state, so the dialog shows the corrected layout.
                int realocadas = NormalizarCamadasNuvem(db);
                if (realocadas > 0) Ed.WriteMessage($"\n♻ {realocadas} nuvem(ns) classificada(s) realocada(s) para a camada da classe.");
                var est = EstadoClasses(db);
                ClassesForm.Acao modo;
                List<string> vis;
                using (var f = new ClassesForm(est))
                {
                    // Any dialog result other than OK cancels without changing anything.
                    if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f) != DialogResult.OK) return;
                    modo = f.Modo; vis = f.Selecionadas;
                }
                if (modo == ClassesForm.Acao.Visibilidade)   // apliquei: ligar só as classes marcadas
                {
                    AplicarVisibilidade(db, vis);
                    Ed.WriteMessage($"\n exibindo {vis.Count} classe(s); as demais ficam desligadas.\n");
                    try { doc.Editor.Regen(); } catch { }
                    return;                                  // nada a baixar: só mexe na exibição
                }
                // a escolha fica guardada por desenho para o comando seguinte (anexar ou classificar)
                Diag.M($"NUVEM escolhida '{dsNuvem.Titulo ?? dsNuvem.Alternate}' pk={dsNuvem.Pk} -> pasta {munNuvem} modo={modo} doc={doc.Name}");
                // Remove before Add replaces any earlier choice for this document, since Add fails
                // when the key already exists.
                _nuvemPorDesenho.Remove(doc);
                _nuvemPorDesenho.Add(doc, new EstadoNuvem { Ds = dsNuvem, Pasta = munNuvem, Visiveis = vis });
                // The trailing space acts as Enter on the command line. The chained command runs
                // after this one ends and reads the state that was just stored.
                doc.SendStringToExecute((modo == ClassesForm.Acao.Anexar ? "GMNUVEMANEXAR " : "GMNUVEMCLASSIFICAR "), true, false, true);
            }
            catch (Exception e) { Erro(e); }
        }
        [Autodesk.AutoCAD.Runtime.CommandMethod("GMNUVEMANEXAR")]
        public async void NuvemAnexar()
        {
            try
            {
                // GMNUVEMANEXAR needs both a dataset and a folder from GMNUVEM. A null document
                // yields null state, so doc is non-null wherever it is used below.
                if (!LicencaGuarda.Ok()) return;
                if (!Conferir()) return;
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // nuvem escolhida pelo GMNUVEM para este desenho
                var e = NuvemDoDesenho(doc);
                if (e?.Ds == null || string.IsNullOrEmpty(e.Pasta)) { Ed.WriteMessage("\nEscolha a nuvem pelo botão Nuvem de Pontos (GMNUVEM).\n"); return; }
                var georef = LerGeoref();
                Ed.WriteMessage("\nVelbeLia - Nuvem de Pontos - delimite a area.");
                // A null area means the prompt was cancelled.
                var aoiD = AoiHelper.Pedir(Ed, georef);
                if (aoiD == null) return;
                Ed.WriteMessage($"\nÁrea: {aoiD.Bbox.AreaHa:F2} ha  ({aoiD.Bbox.MaxX - aoiD.Bbox.MinX:F0} × {aoiD.Bbox.MaxY - aoiD.Bbox.MinY:F0} m)");
                try
                {
                    var mun = e.Pasta;
                    Diag.M($"NUVEM anexar: pasta={mun} area={aoiD.Bbox.MinX:F0},{aoiD.Bbox.MinY:F0},{aoiD.Bbox.MaxX:F0},{aoiD.Bbox.MaxY:F0} poligono={aoiD.EhPoligono} doc={doc.Name}");
                    // Só em EPSG 31982: confere se a pasta cobre a área.
                    if (georef.Epsg == 31982 && !await AreaNaNuvemEscolhida(mun, aoiD.Bbox)) return;   // área desenhada fora da pasta → não continua
                    await AnexarDensa(aoiD, e.Ds, georef.Epsg, mun);
                }
                catch (AoiForaDoLimiteException ex) { AoiGrande(ex); }
                catch (Exception ex) { Erro(ex); }
            }
            catch (Exception e) { Erro(e); }
        }

        // ===== GMNUVEMCLASSIFICAR — nuvem já classificada, baixa da rota do equalizador e importa separada por classe =====
        [Autodesk.AutoCAD.Runtime.CommandMethod("GMNUVEMCLASSIFICAR")]
        public async void NuvemClassificar()
        {
            try
            {
                // GMNUVEMCLASSIFICAR needs only the folder. A missing class list becomes an empty
                // one.
                if (!LicencaGuarda.Ok()) return;
                if (!Conferir()) return;
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // nuvem escolhida pelo GMNUVEM para este desenho
                var e = NuvemDoDesenho(doc);
                if (e == null || string.IsNullOrEmpty(e.Pasta)) { Ed.WriteMessage("\nEscolha a nuvem pelo botão Nuvem de Pontos (GMNUVEM).\n"); return; }
                var vis = e.Visiveis ?? new List<string>();
                var georef = LerGeoref();
                Ed.WriteMessage("\nVelbeLia - Nuvem + Classificacao - delimite a area.");
                var aoi = AoiHelper.Pedir(Ed, georef);
                if (aoi == null) return;
                Ed.WriteMessage($"\nÁrea: {aoi.Bbox.AreaHa:F2} ha  ({aoi.Bbox.MaxX - aoi.Bbox.MinX:F0} × {aoi.Bbox.MaxY - aoi.Bbox.MinY:F0} m · E {aoi.Bbox.MinX:F0}–{aoi.Bbox.MaxX:F0}  N {aoi.Bbox.MinY:F0}–{aoi.Bbox.MaxY:F0})");
                // The progress window is created only after the coverage check passes, so a
                // rejected area opens none. The catch and finally blocks use ?. because the window
                // may still be null there.
                GalmeRen.VelbeLia.ZWCAD.Ui.ProgressoTarefa escC = null;
                try
                {
                    var mun = e.Pasta;
                    Diag.M($"NUVEM classificar: pasta={mun} area={aoi.Bbox.MinX:F0},{aoi.Bbox.MinY:F0},{aoi.Bbox.MaxX:F0},{aoi.Bbox.MaxY:F0} poligono={aoi.EhPoligono} doc={doc.Name}");
                    if (georef.Epsg == 31982 && !await AreaNaNuvemEscolhida(mun, aoi.Bbox)) return;   // área fora da pasta → não continua
                    // The three phase weights, 65, 15 and 20, add up to 100.
                    escC = Tarefa("Nuvem + Classificação", "classificação da nuvem no servidor e anexo por classe",
                        ("Servidor: classificando a nuvem", 65), ("Baixando classificação", 15), ("Anexando classes no desenho", 20));
                    await ClassificarNuvem(aoi, vis, mun);
                }
                catch (AoiForaDoLimiteException ex) { escC?.Falhar("Área acima do limite do servidor"); AoiGrande(ex); }
                catch (Exception ex) { escC?.Falhar(Resumo1(ex.Message)); Erro(ex); }
                finally { escC?.Dispose(); }
            }
            catch (Exception e) { Erro(e); }
        }

        // Nuvem densa: reaproveita o cache (mesma área ou recorte local de um download maior) ou recorta no servidor.
        private async Task AnexarDensa(AoiHelper.Aoi aoi, Core.Api.DatasetGeoNode ds, int epsg, string munNuvem = null)
        {
            // The folder defaults to the current municipality when the caller passes none.
            munNuvem = munNuvem ?? PluginApp.MunicipioAtual;
            var ns3d = CacheNs(ds);
            // Every crop of the same folder gets the same parameter string, which lets cache
            // lookups match across areas.
            var paramNuvem = ParamNuvem(munNuvem);
            // 1) mesma área → cache
            var exato = PluginApp.Cache.BuscarCobertura(ns3d, "nuvem", aoi.Bbox, paramNuvem);
            // Sizes are reported in MiB (bytes / 1048576). The cached file is attached and the
            // method returns.
            if (exato != null) { double mb = new System.IO.FileInfo(exato).Length / 1048576.0; Diag.M("NUVEM cache mesma area: " + exato); Ed.WriteMessage($"\n♻ nuvem reaproveitada do cache ({mb:F0} MB) — mesma área."); await AnexarNuvemAutoAsync(exato, munNuvem, aoi.Bbox, true); return; }
            // 2) área MENOR dentro de um download maior existente → recorta local
            var maior = PluginApp.Cache.BuscarContidaEmTodos("nuvem", aoi.Bbox, paramNuvem);
            if (maior != null)
            {
                try
                {
                    var gmm = new System.IO.FileInfo(maior).Length;
                    var tmp = System.IO.Path.Combine(PluginApp.Cache.Raiz, "_recorte");
                    System.IO.Directory.CreateDirectory(tmp);
                    // Local cropping is attempted only for files up to 1572864000 bytes, which is
                    // 1500 MiB. Larger files leave the result null and fall through to the server
                    // path. The crop uses the area's world vertices, not just its box.
                    var recortada = gmm <= 1572864000L ? await RecortarLasFora(maior, aoi.VerticesMundo, ComNuvem(System.IO.Path.Combine(tmp, "nuvem_" + ChaveAoi(aoi) + ".las"), munNuvem)) : null;
                    if (recortada != null)
                    {
                        Diag.M("NUVEM recorte local de " + maior + " -> " + recortada);
                        Ed.WriteMessage($"\n♻ nuvem recortada LOCALMENTE de um download maior ({gmm / 1048576.0:F0} MB) — sem servidor.");
                        // Registering the local crop lets a later request for the same area hit
                        // the exact lookup.
                        PluginApp.Cache.Registrar(ns3d, recortada, aoi.Bbox, "nuvem", paramNuvem);
                        await AnexarNuvemAutoAsync(recortada, munNuvem, aoi.Bbox, true);
                        return;
                    }
                }
                catch (Exception ex) { Ed.WriteMessage("\n  (recorte local não deu: " + Resumo1(ex.Message) + " — baixando do servidor)"); }
            }
            // 3) baixa do servidor e guarda em arquivo único (nuvem.las) no cache (com município)
            var alvo = ComNuvem(PluginApp.Cache.CaminhoPara(ns3d, "nuvem", aoi.Bbox, ".las"), munNuvem);
            Ed.WriteMessage("\nSolicitando a nuvem colorida do modelo...");
            // The server phases are weighted 70, 20 and 10.
            GalmeRen.VelbeLia.ZWCAD.Ui.ProgressoTarefa esc = Tarefa("Nuvem de pontos", "recorte da nuvem colorida no servidor",
                ("Servidor: recortando a nuvem", 70), ("Baixando a nuvem", 20), ("Anexando no desenho", 10));
            try
            {
                Passo(0, aoi.Bbox.AreaHa.ToString("F2") + " ha");
                Diag.M("NUVEM servidor: recorte da pasta " + munNuvem + " -> " + alvo);
                var job = await PluginApp.Api.RecorteNuvemAsync(munNuvem, aoi.Bbox, "laz");
                // The job is awaited with no cancellation token, so the command keeps waiting
                // until AguardarJobAsync returns or throws.
                job = await PluginApp.Api.AguardarJobAsync(job.JobId, Progresso("Nuvem de pontos"), System.Threading.CancellationToken.None, 1500, VigiaJobMs);
                Passo(1);
                await BaixarNuvemAsync(job, alvo);
                // The file is registered before the attach, so it stays reusable even if the
                // attach fails.
                PluginApp.Cache.Registrar(ns3d, alvo, aoi.Bbox, "nuvem", paramNuvem);
                double mb = new System.IO.FileInfo(alvo).Length / 1048576.0;
                Ed.WriteMessage($"\n✔ nuvem recortada ({mb:F0} MB)");
                Passo(2);
                await AnexarNuvemAutoAsync(alvo, munNuvem, aoi.Bbox, true);
            }
            catch (Exception ex) { esc?.Falhar(Resumo1(ex.Message)); throw; }
            finally { esc?.Dispose(); }
        }

    }
}
