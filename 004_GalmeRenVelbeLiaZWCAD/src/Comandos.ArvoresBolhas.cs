/*
 * Imports the trees planted in the portal's 3D vegetation service as georeferenced 3D blocks, and
 * extracts panoramic bubbles from an .e57 scan and plants their markers. For trees, the command
 * finds the municipality that contains the drawing (or asks the user to pick one), downloads its
 * GeoJSON, projects each point to the drawing's EPSG and gets a block file for each species in the
 * catalogue. It then either updates the block reference that already carries the same fid or
 * plants a new one. For bubbles, extraction runs once per .e57 into a cache folder whose
 * manifest.json shows it is done, and the chosen paths are kept in class fields. Both async void
 * commands catch their own exceptions, because no caller awaits them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    /// Traz as árvores plantadas no portal (Vegetação 3D) para o desenho, como blocos 3D
    /// georreferenciados; as que já estão no desenho (mesmo fid) são atualizadas no lugar.
    public async void ImportarArvoresPortal()
    {
        // Nothing awaits an async void method, so every failure, including those after an await,
        // must be caught here and passed to Erro.
        try
        {
            if (!LicencaGuarda.Ok())
                return;
            if (!Conferir())
                return;

            GeorefTransform georef = LerGeoref();
            int epsg = georef.Epsg;
            // The trailing slash is removed so a base URL stored with or without '/' gives the
            // same value.
            string url = (PluginApp.UrlAtual ?? "https://portal.example").TrimEnd('/');
            Ed.WriteMessage("\nGeoMunicípios · árvores do portal: lendo o catálogo de espécies...");
            string pasta = PastaVegPortal();
            // The catalogue is loaded first because it is used three times: to resolve species ids
            // into block files, to name species in the summary, and to be written locally.
            JArray catalogo = await BaixarCatalogoVegAsync(url, pasta);

            var cliente = new VegetacaoClient(PluginApp.Auth, null);
            List<MunicipioVeg> municipios = await cliente.MunicipiosAsync();
            MunicipioVeg? municipio = MunicipioDoDesenho(municipios, georef, epsg);
            if (municipio is null)
            {
                // The list is sorted by name so the numbering is stable; the keywords are 1-based,
                // so typing 3 selects ordenados[2].
                List<MunicipioVeg> ordenados = municipios.OrderBy(m => m.Nome).ToList();
                if (ordenados.Count == 0)
                {
                    Ed.WriteMessage("\n  O portal não tem municípios na Vegetação 3D.\n");
                    return;
                }
                var opcoes = new PromptKeywordOptions("\nO desenho não está em nenhum município da Vegetação 3D. Município");
                for (int k = 0; k < ordenados.Count; k++)
                {
                    Ed.WriteMessage($"\n  {k + 1} - {ordenados[k].Nome}");
                    opcoes.Keywords.Add((k + 1).ToString());
                }
                // Pressing Enter accepts the first municipality in alphabetical order.
                opcoes.Keywords.Default = "1";
                PromptResult escolha = Ed.GetKeywords(opcoes);
                if (escolha.Status != PromptStatus.OK)
                    return;
                // StringResult is one of the numeric keywords added above, so subtracting 1 gives
                // the list index.
                municipio = ordenados[int.Parse(escolha.StringResult) - 1];
            }

            Ed.WriteMessage("\n  baixando as árvores de " + municipio.Nome + "...");
            var arvores = new List<ArvoreWeb>();
            JObject geojson = await cliente.ArvoresAsync(municipio.Slug);
            // A response without "features" gives an empty array, so the loop does nothing and the
            // no-trees message follows.
            foreach (JToken item in (JArray?)geojson["features"] ?? new JArray())
            {
                var feature = (JObject)item;
                // Features with fewer than two coordinates, or whose first two values (GeoJSON
                // order) fail projection to the drawing's EPSG, are dropped without a message.
                if (feature["geometry"]?["coordinates"] is JArray coords && coords.Count >= 2
                    && ProjecaoUtm.TentarProjetar(epsg, (double)coords[0], (double)coords[1], out double este, out double norte))
                {
                    // Properties are flattened to plain values; nested objects or arrays are not
                    // JValue, so they become null.
                    Dictionary<string, object> atributos = ((JObject?)feature["properties"] ?? new JObject()).Properties()
                        .ToDictionary(p => p.Name, p => (p.Value as JValue)?.Value!);
                    arvores.Add(new ArvoreWeb { Atributos = atributos, E = este, N = norte });
                }
            }
            if (arvores.Count == 0)
            {
                Ed.WriteMessage(" nenhuma árvore plantada em " + municipio.Nome + ".\n");
                return;
            }

            // Trees with a null or empty species are left out here and get no block.
            List<string> especies = arvores.Select(f => Texto(f.Atributos, "especie"))
                .Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            var blocos = new Dictionary<string, (string Arquivo, string Bloco, double Porte, double Copa)>();
            foreach (string id in especies)
            {
                // A species missing from the catalogue is only warned about, so its trees are
                // skipped later when their group finds no entry in blocos.
                JToken? especie = catalogo.FirstOrDefault(x => (string?)x["id"] == id);
                if (especie is null)
                {
                    Ed.WriteMessage("\n  ⚠ espécie \"" + id + "\" não está no catálogo do servidor");
                    continue;
                }
                try
                {
                    string arquivo = await GarantirBlocoVegAsync(url, pasta, especie);
                    // Height defaults to 8 m. Crown width falls back from copa_modelo_m to
                    // copa_m.tipica, then to 70% of height; for example, a height of 10 gives a
                    // crown of 7.
                    double porte = ((double?)especie["porte_m"]).GetValueOrDefault(8.0);
                    double copa = (double?)especie["copa_modelo_m"] ?? (double?)especie["copa_m"]?["tipica"] ?? porte * 0.7;
                    blocos[id] = (arquivo, VegBiblioteca.BlocoDe(new EspecieVeg { Id = id }), porte, copa);
                }
                catch (System.Exception ex)
                {
                    // A failure on one species only produces a warning; the other species go on.
                    Ed.WriteMessage("\n  ⚠ " + (string?)especie["nome_comum"] + ": " + ex.Message);
                }
            }

            EscreverCatalogoLocal(pasta, catalogo);
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The previous import is cleared before existing plants are indexed, so only the
            // plants that remain can be matched by fid.
            int trocadas = ApagarImportacaoAnterior(doc);
            // Plants are indexed by fid; if several share a fid, only the first one is updated.
            Dictionary<long, ObjectId> existentes = PlantasDoDesenho(doc.Database)
                .Where(x => x.Ficha.Fid.HasValue)
                .GroupBy(x => x.Ficha.Fid!.Value)
                .ToDictionary(g => g.Key, g => g.First().Id);

            int plantadas = 0;
            int atualizadas = 0;
            var porEspecie = new Dictionary<string, int>();
            // Trees without a species form a null-key group, and that group is skipped at once.
            foreach (IGrouping<string, ArvoreWeb> grupo in arvores.GroupBy(f => Texto(f.Atributos, "especie")))
            {
                if (grupo.Key is null || !blocos.TryGetValue(grupo.Key, out var bloco))
                    continue;
                // One PlantioArvore per species is reused for all trees in its group and disposed
                // when the group is done.
                using (var plantio = new PlantioArvore(bloco.Arquivo, bloco.Bloco))
                {
                    foreach (ArvoreWeb arvore in grupo)
                    {
                        // A numeric fid is truncated to long; a missing or non-numeric fid makes
                        // the tree always planted new.
                        long? fid = Numero(arvore.Atributos, "fid") is double f ? (long)f : null;
                        plantio.Ficha = new FichaPlanta
                        {
                            Especie = grupo.Key,
                            NomeComum = Texto(arvore.Atributos, "nome_comum"),
                            NomeCientifico = Texto(arvore.Atributos, "nome_cientifico"),
                            PorteBloco = bloco.Porte,
                            CopaBloco = bloco.Copa,
                            Fid = fid,
                            Municipio = municipio.Slug,
                            Situacao = Texto(arvore.Atributos, "situacao") ?? "existente",
                        };
                        // Elevation prefers cota_modelo, then cota, then 0.
                        double cota = Numero(arvore.Atributos, "cota_modelo") ?? Numero(arvore.Atributos, "cota").GetValueOrDefault();
                        // Height scale is the real height divided by the block height; for
                        // example, altura 12 with porte 8 gives 1.5. If no height is given, the
                        // scale is 1. Max(0.1) prevents division by zero.
                        double escalaAltura = (Numero(arvore.Atributos, "altura") ?? bloco.Porte) / System.Math.Max(0.1, bloco.Porte);
                        double? copaReal = Numero(arvore.Atributos, "copa");
                        // For example, a crown of 6 on a block crown of 4 gives a scale of 1.5.
                        // Without a positive crown value, the horizontal scale follows the height
                        // scale, keeping the block's proportions.
                        double escalaCopa = copaReal.HasValue && copaReal.Value > 0 ? copaReal.Value / System.Math.Max(0.1, bloco.Copa) : escalaAltura;
                        var (x, y, z) = georef.MundoParaDesenho(arvore.E, arvore.N, cota);

                        // Each in-place update takes its own document lock and transaction, and
                        // also rewrites the record stored in the block.
                        if (fid.HasValue && existentes.TryGetValue(fid.Value, out ObjectId idExistente))
                        {
                            using (doc.LockDocument())
                            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                            {
                                var br = (BlockReference)tr.GetObject(idExistente, OpenMode.ForWrite);
                                br.Position = new Point3d(x, y, z);
                                br.ScaleFactors = new Scale3d(escalaCopa, escalaCopa, escalaAltura);
                                // Degrees from the portal are negated and converted to radians;
                                // for example, 90 becomes −π/2.
                                br.Rotation = -Numero(arvore.Atributos, "rotacao").GetValueOrDefault() * System.Math.PI / 180.0;
                                plantio.Ficha.Gravar(br, tr);
                                tr.Commit();
                            }
                            atualizadas++;
                        }
                        else
                        {
                            // The new-plant path passes the negated angle to Plantar still in
                            // degrees.
                            double rotacao = -Numero(arvore.Atributos, "rotacao").GetValueOrDefault();
                            string situacao = Texto(arvore.Atributos, "situacao") ?? "existente";
                            // The layer depends on the situation: "existente" uses LayerVegPortal,
                            // and any other value gets its own suffix, for example "removida"
                            // becomes GEOM_VEG_PORTAL_REMOVIDA.
                            string camada = situacao == "existente" ? LayerVegPortal : "GEOM_VEG_PORTAL_" + situacao.ToUpperInvariant();
                            plantio.Plantar(doc, new Point3d(x, y, z), new Scale3d(escalaCopa, escalaCopa, escalaAltura), rotacao, camada);
                            plantadas++;
                        }
                    }
                }
                // First finds a match here, because a group only gets this far when blocos, built
                // from catalogue entries, has its id. Counts are keyed by common name and include
                // both updated and new trees.
                string nome = (string)catalogo.First(c => (string?)c["id"] == grupo.Key)["nome_comum"]!;
                porEspecie[nome] = grupo.Count();
            }

            Ed.WriteMessage($"\n✔ {plantadas} árvore(s) do portal no desenho (camadas {LayerVegPortal}*)"
                + (trocadas > 0 ? $"; {trocadas} da importação anterior trocada(s)" : "")
                + (atualizadas > 0 ? $"; {atualizadas} já estava(m) no desenho (mesmo fid) e foi(ram) atualizada(s) no lugar" : "")
                + ":");
            // Species are listed from the most trees to the fewest.
            foreach (KeyValuePair<string, int> par in porEspecie.OrderByDescending(k => k.Value))
                Ed.WriteMessage($"\n    {par.Value,5}  {par.Key}");
            Ed.WriteMessage("\n  Biblioteca de blocos: " + pasta + " (a palheta GMVEG pode usar esta pasta: GMVEGPASTA).\n");
            // Two ESC characters cancel any command in progress, then SHADEMODE is run with the R
            // option.
            doc?.SendStringToExecute("\u001B\u001B._SHADEMODE\n_R\n", true, false, true);
        }
        catch (System.Exception e) { Erro(e); }
    }

    /// GMBUBBLES: extrai as bolhas panorâmicas do .e57 (só na primeira vez) e planta os marcadores no desenho.
    [CommandMethod("GMBUBBLES")]
    public async void Bubbles()
    {
        if (!LicencaGuarda.Ok())
            return;
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        try
        {
            // An empty path means the user cancelled the file choice.
            string e57 = EscolherE57();
            if (string.IsNullOrEmpty(e57))
            {
                ed.WriteMessage("\nCancelado.");
                return;
            }
            string? viewer = E57Externo.PastaViewer();
            if (viewer is null)
            {
                ed.WriteMessage("\nNão achei os arquivos do visualizador (viewer\\bubble.html) ao lado do plugin. Rode o build/deploy.");
                return;
            }
            // Each .e57 has its own cache folder; once manifest.json exists, later runs skip
            // extraction and only plant markers.
            string data = PastaCache(e57);
            Directory.CreateDirectory(data);
            string manifest = Path.Combine(data, "manifest.json");
            if (!File.Exists(manifest))
            {
                // Disponivel fills erro through ref when the reader is unavailable, and that text
                // is shown to the user.
                string erro = null!;
                if (!E57Externo.Disponivel(ref erro))
                {
                    Diag.M("GMBUBBLES: leitor de E57 indisponivel: " + E57Externo.Diag);
                    ed.WriteMessage("\n" + erro);
                    return;
                }
                Diag.M("GMBUBBLES: leitor de E57 " + E57Externo.Diag);
                ed.WriteMessage("\nExtraindo bubbles do E57 (só na primeira vez)…");
                try
                {
                    // Indexing runs with a cancellation token while the wait dialog is shown.
                    await ExecutarComEsperaAsync(
                        "Extraindo bubbles do E57…\n(pode levar alguns minutos na primeira vez; o CAD continua livre)",
                        token => new IndiceE57 { e57 = e57, data = data }.Indexar(token));
                }
                catch (System.OperationCanceledException)
                {
                    // On cancel, the whole cache folder is deleted so the next run extracts again;
                    // errors from the delete are ignored.
                    try { Directory.Delete(data, true); } catch { }
                    ed.WriteMessage("\nExtração cancelada (nada foi inserido).\n");
                    return;
                }
                catch (System.Exception ex)
                {
                    Diag.M("GMBUBBLES: falha no e57host: " + E57Externo.Diag);
                    ed.WriteMessage("\nFalha ao ler o E57: " + ex.Message);
                    return;
                }
                Diag.M("GMBUBBLES: e57host index ok: " + E57Externo.Diag);
                // After the await the active document may have changed, so it and its editor are
                // read again; with no document open, the command stops.
                doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return;
                ed = doc.Editor;
            }
            // Extraction can finish without writing a manifest, so its presence is checked again
            // before planting.
            if (!File.Exists(manifest))
            {
                ed.WriteMessage("\nO E57 não produziu bubbles (sem imagens panorâmicas embutidas?).");
                return;
            }
            // These fields are set only after a manifest is found, so they always describe a
            // finished extraction.
            _e57Atual = e57;
            _dataAtual = data;
            _viewerAtual = viewer;
            int plantadas = PlantarMarcadores(doc, manifest);
            ed.WriteMessage($"\n{plantadas} bolha(s) plantada(s) na camada \"{CamadaFotos}\".");
            ed.WriteMessage("\nNo AutoCAD a nuvem do .e57 não é anexada: indexe o arquivo no ReCap (gera .rcp/.rcs) e use Inserir > Nuvem de pontos. A foto e a medida já funcionam sem ela.");
            ed.WriteMessage("\nPronto. Clique no botão \"Abrir Foto\" (ou comando GMFOTO) e clique numa bolha para abrir o panorama e medir.");
        }
        catch (System.Exception e)
        {
            ed.WriteMessage("\nErro no GMBUBBLES: " + e.Message);
        }
    }

    /// <summary>Subpasta da espécie dentro da biblioteca; null se o id sair da pasta da biblioteca.</summary>
    private static string PastaDaEspecie(string pasta, string id)
    {
        // An empty id gives null, not the library folder itself.
        if (string.IsNullOrEmpty(id)) return null;
        string baseDir = Path.GetFullPath(pasta);
        string dir = Path.GetFullPath(Path.Combine(baseDir, id));
        // The prefix ends with a separator so a sibling such as C:\veg2 does not pass as inside
        // C:\veg. An id such as "../x" resolves to C:\x and returns null. The comparison ignores
        // case.
        string prefixo = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return dir.StartsWith(prefixo, System.StringComparison.OrdinalIgnoreCase) ? dir : null;
    }
}
