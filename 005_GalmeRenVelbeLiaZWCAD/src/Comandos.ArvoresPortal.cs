/*
 * Builds trees from the web portal into the drawing. It downloads the species catalogue and the
 * list of municipalities, then picks the municipality that contains the drawing, or asks the user
 * to choose one. It downloads that municipality's tree points and projects them into the drawing's
 * EPSG. It makes sure there is one block per species, then erases the previous import. Each tree
 * either updates the block reference that already carries the same portal fid or is planted as a
 * new one. At the end it reports counts per species.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;

namespace GalmeRen.VelbeLia.ZWCAD
{
    /// <summary>Comandos do plugin ZWCAD.</summary>
    public partial class Comandos
    {
        // ────────────── árvores do levantamento (espécie × município) ──────────────

        // ────────────── árvores do PORTAL (municípios 3D) ──────────────

        /// <summary>Planta as árvores do município do desenho (lidas ao vivo da API) no sistema do desenho.</summary>
        [CommandMethod("GMVEGWEB")]
        public async void ArvoresDoPortal()
        {
            // Everything, including the awaited calls, sits inside this try because an async void
            // method gives no task through which a caller could see an error.
            try
            {
                // If either guard returns false, the command ends before any network call.
                if (!Licenciamento.LicencaGuarda.Ok()) return;
                if (!Conferir()) return;
                // The same EPSG is used to locate the municipality and to project every tree
                // point.
                var georef = LerGeoref();
                var epsg = georef.Epsg;
                var portal = (PluginApp.UrlAtual ?? "https://portal.example").TrimEnd('/');

                Ed.WriteMessage("\nGeoMunicípios · árvores do portal: lendo o catálogo de espécies...");
                var pasta = PastaVegPortal();
                // The catalogue is fetched up front because it later supplies the block, height,
                // crown and common name of each species.
                var cat = await BaixarCatalogoVegAsync(portal, pasta);

                var api = new Core.Api.VegetacaoClient(PluginApp.Auth);
                var muns = await api.MunicipiosAsync();
                // A null result means no municipality matched, so the user picks one from a
                // numbered list.
                var mun = MunicipioDoDesenho(muns, georef, epsg);
                if (mun == null)
                {
                    var lista = muns.OrderBy(m => m.Nome).ToList();
                    if (lista.Count == 0) { Ed.WriteMessage("\n  O portal não tem municípios na Vegetação 3D.\n"); return; }
                    var opt = new PromptKeywordOptions("\nO desenho não está em nenhum município da Vegetação 3D. Município");
                    // With three municipalities the keywords are "1", "2" and "3", and answering
                    // "2" selects lista[1].
                    for (int i = 0; i < lista.Count; i++) { Ed.WriteMessage($"\n  {i + 1} - {lista[i].Nome}"); opt.Keywords.Add((i + 1).ToString()); }
                    opt.Keywords.Default = "1";
                    var sel = Ed.GetKeywords(opt);
                    if (sel.Status != PromptStatus.OK) return;
                    mun = lista[int.Parse(sel.StringResult) - 1];
                }

                Ed.WriteMessage("\n  baixando as árvores de " + mun.Nome + "...");
                var fc = await api.ArvoresAsync(mun.Slug);
                // lê os pontos primeiro, só depois os blocos das espécies
                var feats = new System.Collections.Generic.List<ArvoreWeb>();
                // If the response has no "features" array, the loop runs over an empty one and the
                // command stops at the empty check below.
                foreach (var f in (Newtonsoft.Json.Linq.JArray)(fc["features"]
                    ?? new Newtonsoft.Json.Linq.JArray()))
                {
                    if (!(f["geometry"]?["coordinates"] is Newtonsoft.Json.Linq.JArray c) || c.Count < 2) continue;  // ponto [E, N]
                    // Points that fail to project are dropped without a message.
                    if (!Core.Crs.ProjecaoUtm.TentarProjetar(epsg, (double)c[0], (double)c[1], out var ex, out var ny)) continue;
                    // Missing properties become an empty dictionary, so the Texto and Numero
                    // lookups see no attributes.
                    var atr = (f["properties"] as Newtonsoft.Json.Linq.JObject ?? new Newtonsoft.Json.Linq.JObject())
                        .Properties().ToDictionary(p => p.Name, p => (object)p.Value);
                    feats.Add(new ArvoreWeb { Atributos = atr, E = ex, N = ny });
                }
                if (feats.Count == 0) { Ed.WriteMessage(" nenhuma árvore plantada em " + mun.Nome + ".\n"); return; }

                // bloco por espécie, com o porte e a copa do catálogo do servidor
                var especies = feats.Select(f => Texto(f.Atributos, "especie")).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
                var blocos = new System.Collections.Generic.Dictionary<string, (string dwg, string nome, double porte, double copa)>();
                foreach (var id in especies)
                {
                    // A species missing from the catalogue only gets a warning, and it has no
                    // entry in blocos, so its trees are skipped later.
                    var e = cat.FirstOrDefault(x => (string)x["id"] == id);
                    if (e == null) { Ed.WriteMessage($"\n  ⚠ espécie \"{id}\" não está no catálogo do servidor"); continue; }
                    try
                    {
                        // If the block or its sizes fail for one species, that species is left out
                        // and the others carry on.
                        var dwg = await GarantirBlocoVegAsync(portal, pasta, e);
                        var porte = (double?)e["porte_m"] ?? 8.0;
                        // The crown falls back from copa_modelo_m to copa_m.tipica to 0.7 × porte.
                        // For example, a porte of 10 with neither crown value gives 7; the porte
                        // itself defaults to 8.
                        var copa = (double?)e["copa_modelo_m"] ?? (double?)e["copa_m"]?["tipica"] ?? porte * 0.7;
                        blocos[id] = (dwg, VegBiblioteca.BlocoDe(new EspecieVeg { Id = id }), porte, copa);
                    }
                    catch (System.Exception ex) { Ed.WriteMessage($"\n  ⚠ {(string)e["nome_comum"]}: {ex.Message}"); }
                }
                EscreverCatalogoLocal(pasta, cat);

                // apaga a importação anterior e guarda as árvores JÁ plantadas, para achar pelo id do portal (fid):
                // árvore atualizada no portal troca de lugar/forma; sem fid, é árvore nova do desenho
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The erase runs before the fid scan, so the scan only sees references still in
                // the drawing. When a fid repeats, the first reference wins.
                var apagadas = ApagarImportacaoAnterior(doc);
                var existentes = PlantasDoDesenho(doc.Database).Where(x => x.Ficha.Fid.HasValue)
                    .GroupBy(x => x.Ficha.Fid.Value).ToDictionary(g => g.Key, g => g.First().Id);
                int novas = 0, atualizadas = 0;

                var nPorEspecie = new System.Collections.Generic.Dictionary<string, int>();
                // por espécie: atualiza no lugar as que já estavam no desenho (mesmo fid) e planta as novas
                foreach (var grupo in feats.GroupBy(f => Texto(f.Atributos, "especie")))
                {
                    // Trees with no species, or whose species has no block, are neither planted
                    // nor counted.
                    if (grupo.Key == null || !blocos.TryGetValue(grupo.Key, out var b)) continue;
                    // One planter serves each species and is disposed at the end of the group; its
                    // Ficha is replaced for every tree before an update or a plant.
                    using var plantio = new PlantioArvore(b.dwg, b.nome);
                    foreach (var f in grupo)
                    {
                        var fidNum = Numero(f.Atributos, "fid");
                        long? fid = fidNum.HasValue ? (long?)fidNum.Value : null;
                        plantio.Ficha = new FichaPlanta {
                            Especie = grupo.Key, NomeComum = Texto(f.Atributos, "nome_comum"), NomeCientifico = Texto(f.Atributos, "nome_cientifico"),
                            PorteBloco = b.porte, CopaBloco = b.copa, Fid = fid,
                            Municipio = mun.Slug, Situacao = Texto(f.Atributos, "situacao") ?? "existente" };
                        // escalas relativas ao porte/copa do bloco; sem copa medida, a copa acompanha a altura
                        double escAlt = (Numero(f.Atributos, "altura") ?? b.porte) / Math.Max(0.1, b.porte);
                        var copaMedida = Numero(f.Atributos, "copa");
                        // A crown of 6 on a block crown of 4 gives 1.5. A missing or non-positive
                        // crown reuses the height scale, so X and Y follow Z.
                        double escCop = copaMedida.HasValue && copaMedida.Value > 0 ? copaMedida.Value / Math.Max(0.1, b.copa) : escAlt;
                        // Elevation prefers cota_modelo, then cota, then 0.
                        var (mx, my, mz) = georef.MundoParaDesenho(f.E, f.N, Numero(f.Atributos, "cota_modelo") ?? Numero(f.Atributos, "cota") ?? 0);
                        var situ = Texto(f.Atributos, "situacao") ?? "existente";
                        // Any situacao other than "existente" goes to its own layer, for example
                        // "abc" gives LayerVegPortal + "_ABC".
                        var layer = situ == "existente" ? LayerVegPortal : $"{LayerVegPortal}_{situ.ToUpperInvariant()}";
                        // Matched trees are moved, rescaled and rotated in place and keep their
                        // current layer.
                        if (fid.HasValue && existentes.TryGetValue(fid.Value, out var idExistente))
                        {
                            // The document is locked for this write because the code runs after
                            // awaits, outside the usual command context.
                            using (doc.LockDocument())
                            {
                                using var tr = doc.Database.TransactionManager.StartTransaction();
                                var br = (BlockReference)tr.GetObject(idExistente, OpenMode.ForWrite);
                                br.Position = new Point3d(mx, my, mz); br.ScaleFactors = new Scale3d(escCop, escCop, escAlt);
                                // Portal rotation is in degrees and is negated and turned into
                                // radians here; Plantar receives the negated degrees.
                                br.Rotation = -Numero(f.Atributos, "rotacao").GetValueOrDefault() * Math.PI / 180.0;
                                plantio.Ficha.Gravar(br, tr);
                                tr.Commit();
                            }
                            atualizadas++;
                        }
                        else
                        {
                            plantio.Plantar(doc, new Point3d(mx, my, mz), new Scale3d(escCop, escCop, escAlt),
                                -Numero(f.Atributos, "rotacao").GetValueOrDefault(), layer);
                            novas++;
                        }
                    }
                    // Any key that reaches this point came from the catalogue, so First finds it.
                    // The count includes both updated and new trees.
                    var nomeComum = (string)cat.First(x => (string)x["id"] == grupo.Key)["nome_comum"];
                    nPorEspecie[nomeComum] = grupo.Count();
                }

                // Erased and updated counts are only appended when they are above zero.
                Ed.WriteMessage($"\n✔ {novas} árvore(s) do portal no desenho (camadas {LayerVegPortal}*)" +
                    (apagadas > 0 ? $"; {apagadas} da importação anterior trocada(s)" : "") +
                    (atualizadas > 0 ? $"; {atualizadas} já estava(m) no desenho (mesmo fid) e foi(ram) atualizada(s) no lugar" : "") + ":");
                // Species are listed from the most trees to the fewest.
                foreach (var k in nPorEspecie.OrderByDescending(k => k.Value))
                    Ed.WriteMessage($"\n    {k.Value,5}  {k.Key}");
                Ed.WriteMessage($"\n  Biblioteca de blocos: {pasta} (a palheta GMVEG pode usar esta pasta: GMVEGPASTA).\n");
                doc?.SendStringToExecute("\u001B\u001B._SHADEMODE\n_R\n", true, false, true); // estilo visual Realista
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        // ────────────── Vegetação 3D: catálogo e blocos ──────────────
    }
}
