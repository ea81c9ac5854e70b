/*
 * Brings trees from a web portal into the open drawing as scaled block references, and plants
 * catalogue species with warnings for each point. GMVEGWEB downloads the species catalogue and
 * picks the municipality, either from the drawing centre or by asking the user. It downloads that
 * municipality's trees, projects them to easting/northing and makes sure each species has a block
 * file in a local folder. It then rewrites the local catalogue and erases the earlier portal
 * import. Finally it moves the references whose fid is already in the drawing or inserts new ones.
 * PlantarDoCatalogoRs instead hands PlantarDoCatalogo a callback that lists warnings per point.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Bricscad.Runtime;
using Newtonsoft.Json.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Vegetacao;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Fauna;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;
using GalmeRen.VelbeLia.ZWCAD.Vala;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public partial class Comandos
    {
        /// <summary>
        /// Builds the plant record from the sheet and reports the alerts that matter. It then
        /// passes placement to PlantarDoCatalogo with a callback that turns each picked point into
        /// that spot's warning texts.
        /// </summary>
        private void PlantarDoCatalogoRs(CatalogoRs cat, FichaRs f, EspecieVeg esp, string dwg,
            double altura, double largura, ModoPlantio modo, double espac, bool giro, string substituto, string substitutoNome, string municipioForm)
        {
            var ficha = new FichaPlanta
            {
                Especie = f.IdArvore, NomeComum = f.NomeComum, NomeCientifico = f.Binomial,
                Origem = f.OrigemPlugin, Familia = f.Familia, FichaRs = f.Slug, Modelo = substituto,
            };
            // A non-null substituto means the tree is stored under its own species but drawn with
            // another model. substitutoNome is only used in the message and falls back to the raw
            // substituto.
            if (substituto != null)
                Ed.WriteMessage($"\n{f.NomeComum}: ainda sem modelo 3D próprio; a árvore é gravada como {f.NomeComum} ({f.Binomial}), com a aparência provisória de \"{substitutoNome ?? substituto}\".");

            var alertas = new List<string>();
            // CatalogoRs.Alerta maps each alert to a message and a flag, and only flagged alerts
            // are printed, joined on one line.
            foreach (var a in f.Alertas) { var (msg, importa) = CatalogoRs.Alerta(a); if (importa) alertas.Add(msg); }
            if (alertas.Count > 0) Ed.WriteMessage("\n  Atenção (ficha): " + string.Join(", ", alertas) + ".");

            var georef = LerGeoref();
            // When the georeference has no positive EPSG code, a fixed fallback code is used so
            // that the inverse projection in the callback still has a system.
            int epsg = georef.Epsg > 0 ? georef.Epsg : 31982;
            // This is the municipality chosen on the form, used whenever the point itself cannot
            // be placed in one.
            var munPadrao = cat.MunicipioDe(municipioForm);

            PlantarDoCatalogo(esp, dwg, altura, largura, modo, espac, giro, ficha, pt =>
            {
                // Picked points are in the current UCS, and transforming them by the UCS matrix
                // gives WCS before the georeference maps them to world coordinates.
                var mundo = pt.TransformBy(Ed.CurrentUserCoordinateSystem);
                var (e, n, z) = georef.DesenhoParaMundo(mundo.X, mundo.Y, mundo.Z);
                MunicipioRs municipio = null;
                // The municipality comes from the point only if the inverse projection succeeds
                // and an IBGE municipality contains it; otherwise it stays null and munPadrao is
                // used below.
                if (ProjecaoUtm.TentarInverter(epsg, e, n, out double lon, out double lat) &&
                    MunicipiosIbgeRs.NoPonto(lon, lat) is { } ibge) municipio = cat.MunicipioDe(ibge.Slug);
                double? cota = System.Math.Abs(z) > 1e-6 ? z : null;       // só com modelo com cota conta; a planta é plana
                var saida = new List<string>();
                // The warnings depend on the sheet, the municipality and the elevation when one
                // exists.
                foreach (var a in cat.Avisos(f, municipio ?? munPadrao, cota).Avisos) saida.Add(a.Texto);
                return saida;
            });
        }

        /// <summary>GMVEGWEB: a lista de árvore do PORTAL desenhada no desenho ABERTO, com os atributos da amostra dentro
        /// (fid, espécie, situação…) e em camada à parte (GEOM_VEG_PORTAL_*). A altura e a copa definem a escala do bloco.</summary>
        [CommandMethod("GMVEGWEB")]
        public async void ArvoresDoPortal()
        {
            // The command is async void, so this catch is where failures after any await are
            // reported, through Erro.
            try
            {
                // The licence check and the drawing check run first, and if either fails the
                // command ends before the drawing is touched.
                if (!LicencaGuarda.Ok()) return;
                if (!Conferir()) return;
                var georef = LerGeoref();
                int epsg = georef.Epsg;
                // Trailing slashes are trimmed so that paths like /vegetacao/catalogo.json join
                // with a single slash; with no current URL a fixed default is used.
                string portal = (PluginApp.UrlAtual ?? "https://portal.example").TrimEnd('/');
                Ed.WriteMessage("\nGeoMunicípios · árvores do portal: lendo o catálogo de espécies...");

                string pasta = PastaVegPortal();
                var cat = await BaixarCatalogoVegAsync(portal, pasta);
                var vegApi = new VegetacaoClient(PluginApp.Auth, null);
                var muns = await vegApi.MunicipiosAsync();
                // A null result means there is no centre, no projection or no matching
                // municipality, and the user is asked instead.
                var mun = MunicipioDoDesenho(muns, georef, epsg);
                if (mun == null)
                {
                    var lista = muns.OrderBy(m => m.Nome).ToList();
                    if (lista.Count == 0) { Ed.WriteMessage("\n  O portal não tem municípios na Vegetação 3D.\n"); return; }
                    var op = new PromptKeywordOptions("\nO desenho não está em nenhum município da Vegetação 3D. Município");
                    // The keywords are 1-based positions in the list sorted by name, so a reply of
                    // "3" picks lista[2]; the default "1" is the first name.
                    for (int i = 0; i < lista.Count; i++) { Ed.WriteMessage($"\n  {i + 1} - {lista[i].Nome}"); op.Keywords.Add((i + 1).ToString()); }
                    op.Keywords.Default = "1";
                    var r = Ed.GetKeywords(op);
                    if (r.Status != PromptStatus.OK) return;
                    mun = lista[int.Parse(r.StringResult) - 1];
                }

                Ed.WriteMessage($"\n  baixando as árvores de {mun.Nome}...");
                var resp = await vegApi.ArvoresAsync(mun.Slug);
                var feats = new List<ArvoreWeb>();
                // A response without features gives an empty loop instead of failing.
                foreach (JObject f in (JArray)resp["features"] ?? new JArray())
                {
                    // Features with no coordinate pair, or with coordinates that cannot be
                    // projected in the drawing's EPSG, are dropped without any message.
                    if (f["geometry"]?["coordinates"] is not JArray xy || xy.Count < 2) continue;
                    if (!ProjecaoUtm.TentarProjetar(epsg, (double)xy[0], (double)xy[1], out double e, out double nn)) continue;
                    feats.Add(new ArvoreWeb
                    {
                        Atributos = (f["properties"] as JObject ?? new JObject()).Properties().ToDictionary(p => p.Name, p => (object)p.Value),
                        E = e, N = nn,
                    });
                }
                // Nothing is erased or inserted when no tree survived parsing.
                if (feats.Count == 0) { Ed.WriteMessage($" nenhuma árvore plantada em {mun.Nome}.\n"); return; }

                // Distinct non-empty species ids, and each one needs one block.
                var especies = feats.Select(f => Texto(f.Atributos, "especie")).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();

                // 1ª passada: garantir TODOS os blocos antes de mexer no desenho.
                var blocos = new Dictionary<string, (string Dwg, string Nome, double Porte, double Copa)>();
                foreach (var id in especies)
                {
                    // A species missing from the server catalogue gets a warning and no block, so
                    // its trees are skipped in the insert loop.
                    var e = cat.FirstOrDefault(x => (string)x["id"] == id);
                    if (e == null) { Ed.WriteMessage($"\n  ⚠ espécie \"{id}\" não está no catálogo do servidor"); continue; }
                    try
                    {
                        string dwg = await GarantirBlocoVegAsync(portal, pasta, e);
                        // Porte defaults to 8 m. The block's crown width takes copa_modelo_m, then
                        // copa_m.tipica, then 70% of porte; for example, porte 10 with neither
                        // crown field gives copa 7.
                        double porte = (double?)e["porte_m"] ?? 8, copa = (double?)e["copa_modelo_m"] ?? (double?)e["copa_m"]?["tipica"] ?? porte * 0.7;
                        blocos[id] = (dwg, VegBiblioteca.BlocoDe(new EspecieVeg { Id = id }), porte, copa);
                    }
                    catch (System.Exception ex) { Ed.WriteMessage($"\n  ⚠ {(string)e["nome_comum"]}: {ex.Message}"); }
                }

                // Catálogo local (para o CATALOGOVEG usar a biblioteca como ela está)
                EscreverCatalogoLocal(pasta, cat);

                var doc = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                // Erases every block reference in model space on a layer whose name starts with
                // LayerVegPortal, in any case, and the count goes into the final message. This
                // runs before the fid lookup is built.
                int apagadas = ApagarImportacaoAnterior(doc);
                // FID → árvore que JÁ está no desenho: a reimportação ATUALIZA no lugar (e mantém os vínculos/medições).
                var porFid = PlantasDoDesenho(doc.Database).Where(p => p.Ficha.Fid.HasValue)
                    .GroupBy(p => p.Ficha.Fid.Value).ToDictionary(g => g.Key, g => g.First().Id);
                // feitas counts inserted trees, and atualizadas counts trees matched by fid and
                // moved in place.
                int feitas = 0, atualizadas = 0;
                var porEspecie = new Dictionary<string, int>();
                foreach (var grupo in feats.GroupBy(f => Texto(f.Atributos, "especie")))
                {
                    // Trees with no species id, or whose species got no block in the first pass,
                    // are skipped.
                    if (grupo.Key == null) continue;
                    if (!blocos.TryGetValue(grupo.Key, out var b)) continue;
                    // One PlantioArvore is made per species, reused for each of its trees and
                    // disposed after the group.
                    using (var planta = new PlantioArvore(b.Dwg, b.Nome))
                    {
                        foreach (var f in grupo)
                        {
                            // The fid is parsed as a double and truncated to long. A missing or
                            // non-numeric fid stays null, so that tree is always inserted as new.
                            long? fid = Numero(f.Atributos, "fid") is { } x ? (long)x : null;
                            planta.Ficha = new FichaPlanta
                            {
                                Especie = grupo.Key, NomeComum = Texto(f.Atributos, "nome_comum"), NomeCientifico = Texto(f.Atributos, "nome_cientifico"),
                                PorteBloco = b.Porte, CopaBloco = b.Copa, Fid = fid,
                                Municipio = mun.Slug, Situacao = Texto(f.Atributos, "situacao") ?? "existente",
                            };
                            // A fid already in the drawing updates that reference instead of
                            // adding a second one.
                            if (fid is { } && porFid.TryGetValue(fid.Value, out var jaNoDesenho))
                            {
                                double altura = Numero(f.Atributos, "altura") is { } h ? h : b.Porte;
                                // Scale is relative to the block's modelled size: height 12 on a
                                // porte-8 block gives sxy 1.5. The 0.1 floor keeps a zero porte
                                // from dividing by zero.
                                double sxy = altura / System.Math.Max(0.1, b.Porte);
                                // The crown ratio goes on X and Y and the height ratio on Z; crown
                                // 7 on a block with copa 5.6 gives sz 1.25. A missing or
                                // non-positive crown reuses the height ratio, so the tree scales
                                // evenly.
                                double sz = Numero(f.Atributos, "copa") is { } c && c > 0 ? c / System.Math.Max(0.1, b.Copa) : sxy;
                                // The elevation takes cota_modelo, then cota, then 0.
                                var ponto = georef.MundoParaDesenho(f.E, f.N, Numero(f.Atributos, "cota_modelo") ?? Numero(f.Atributos, "cota") ?? 0);
                                using (doc.LockDocument())
                                using (var tr = doc.Database.TransactionManager.StartTransaction())
                                {
                                    var br = (BlockReference)tr.GetObject(jaNoDesenho, OpenMode.ForWrite);
                                    br.Position = new Point3d(ponto.X, ponto.Y, ponto.Z);
                                    br.ScaleFactors = new Scale3d(sz, sz, sxy);
                                    // The rotation attribute is read in degrees, negated and
                                    // converted to radians.
                                    br.Rotation = -(Numero(f.Atributos, "rotacao") ?? 0) * System.Math.PI / 180.0;
                                    planta.Ficha.Gravar(br, tr);            // a ficha vai junto com a atualização
                                    tr.Commit();
                                }
                                atualizadas++;
                                continue;
                            }
                            // New trees follow the same elevation and scale rules as the update
                            // path.
                            double cota2 = Numero(f.Atributos, "cota_modelo") ?? Numero(f.Atributos, "cota") ?? 0;
                            double alt2 = Numero(f.Atributos, "altura") is { } h2 ? h2 : b.Porte;
                            double sxy2 = alt2 / System.Math.Max(0.1, b.Porte);
                            double sz2 = Numero(f.Atributos, "copa") is { } c2 && c2 > 0 ? c2 / System.Math.Max(0.1, b.Copa) : sxy2;
                            // Here the negated rotation is passed to Plantar still in degrees.
                            double rot = -(Numero(f.Atributos, "rotacao") ?? 0);
                            var p2 = georef.MundoParaDesenho(f.E, f.N, cota2);
                            string sit = Texto(f.Atributos, "situacao") ?? "existente";
                            // Existing trees go to the base layer, and any other situação gets its
                            // own suffixed layer. For example, "removida" becomes LayerVegPortal +
                            // "_REMOVIDA", which still matches the prefix erased on the next
                            // import.
                            string camada = sit == "existente" ? LayerVegPortal : LayerVegPortal + "_" + sit.ToUpperInvariant();
                            planta.Plantar(doc, new Point3d(p2.X, p2.Y, p2.Z), new Scale3d(sz2, sz2, sxy2), rot, camada);
                            feitas++;
                        }
                    }
                    // The lookup finds a match because blocos only holds ids found in cat, and the
                    // count includes both the updated and the inserted trees of the species.
                    string nome = (string)cat.First(x => (string)x["id"] == grupo.Key)["nome_comum"];
                    porEspecie[nome] = grupo.Count();
                }
                Ed.WriteMessage($"\n✔ {feitas} árvore(s) do portal no desenho (camadas {LayerVegPortal}*)" +
                    (apagadas > 0 ? $"; {apagadas} da importação anterior trocada(s)" : "") +
                    (atualizadas > 0 ? $"; {atualizadas} já estava(m) no desenho (mesmo fid) e foi(ram) atualizada(s) no lugar" : "") + ":");
                // Species are listed by count, largest first.
                foreach (var kv in porEspecie.OrderByDescending(k => k.Value))
                    Ed.WriteMessage($"\n    {kv.Value,5}  {kv.Key}");
                Ed.WriteMessage($"\n  Biblioteca de blocos: {pasta} (a palheta GMVEG pode usar esta pasta: GMVEGPASTA).\n");
                // Two escape characters cancel any pending command before SHADEMODE is sent.
                doc?.SendStringToExecute("\x1b\x1b._SHADEMODE\n_R\n", true, false, true);
            }
            catch (System.Exception ex) { Erro(ex); }
        }

        /// <summary>
        /// Blocks, thumbnails and both catalogue files live under the user's local application data
        /// folder.
        /// </summary>
        private static string PastaVegPortal() => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "VelbeLia", "vegetacao-portal");

        /// <summary>Catálogo de espécies do portal.</summary>
        private static async Task<JArray> BaixarCatalogoVegAsync(string portal, string pasta)
        {
            // The raw server JSON is saved as catalogo-servidor.json before parsing, and the
            // species array is returned, or null when that key is absent.
            Directory.CreateDirectory(pasta);
            string json = await HttpVeg.GetStringAsync(portal + "/vegetacao/catalogo.json");
            File.WriteAllText(Path.Combine(pasta, "catalogo-servidor.json"), json);
            return (JArray)JObject.Parse(json)["especies"];
        }

        /// <summary>Baixa o GLB-CAD da espécie e garante o bloco — só reconstrói se o GLB mudou ou se o bloco estiver faltando.</summary>
        private static async Task<string> GarantirBlocoVegAsync(string portal, string pasta, JToken e)
        {
            string id = (string)e["id"];
            string glbCad = (string)e["glb_cad"];
            // A species with no CAD model version throws, and the caller reports it and skips that
            // species.
            if (string.IsNullOrEmpty(glbCad)) throw new System.InvalidOperationException("o catálogo não tem a versão CAD (glb_cad)");
            // A null result from PastaDaEspecie is treated as an unusable id.
            string dir = PastaDaEspecie(pasta, id)
                ?? throw new System.InvalidOperationException($"id de espécie inválido no catálogo: \"{id}\"");
            Directory.CreateDirectory(dir);
            string glb = Path.Combine(dir, "modelo_cad.glb"), dwg = Path.Combine(dir, "bloco.dwg"), png = Path.Combine(dir, "thumb.png");
            // The file name is URL-escaped as a single path segment.
            byte[] bytes = await HttpVeg.GetByteArrayAsync(portal + "/vegetacao/" + System.Uri.EscapeDataString(glbCad));
            // A change is detected by byte length only, so an existing 2 000 000-byte file and a
            // new 2 000 000-byte download count as unchanged.
            bool mudouGlb = !File.Exists(glb) || new FileInfo(glb).Length != bytes.Length;
            if (mudouGlb) File.WriteAllBytes(glb, bytes);
            // The block is rebuilt when the model changed or bloco.dwg is missing, passing 'Y' to
            // the reader and porte_m, or 8 when it is absent, to the builder.
            if (mudouGlb || !File.Exists(dwg))
                BlocoVegBuilder.Construir(ConversorVegetacao.Ler(glb, 'Y'), (double?)e["porte_m"] ?? 8, dwg, png);
            return dwg;
        }

        /// <summary>Cataloga as espécies do portal MAIS as que o usuário já tinha.</summary>
        private static void EscreverCatalogoLocal(string pasta, JArray cat)
        {
            // Only species whose bloco.dwg exists on disk are listed, with file paths relative to
            // the folder.
            var espCat = new List<EspecieVeg>();
            foreach (var e in cat)
            {
                string id = (string)e["id"];
                string dirEsp = PastaDaEspecie(pasta, id);
                if (dirEsp == null || !File.Exists(Path.Combine(dirEsp, "bloco.dwg"))) continue;
                espCat.Add(new EspecieVeg { Id = id, NomeComum = (string)e["nome_comum"], NomeCientifico = (string)e["nome_cientifico"],
                    Categoria = "arvore", PorteM = (double?)e["porte_m"] ?? 8, Arquivo = id + "/bloco.dwg", Thumbnail = id + "/thumb.png", Credito = "catálogo do portal (/vegetacao)" });
            }
            // Espécies já plantadas que sumiram do catálogo do portal: mantém no catálogo local (o bloco fica neste disco).
            var existentes = VegBiblioteca.Carregar(pasta, out _);
            // Entries are matched by id only, and the portal entry wins for an id present in both
            // lists.
            var outras = (existentes?.Especies ?? new List<EspecieVeg>()).Where(x => espCat.All(l => l.Id != x.Id)).ToList();
            espCat.AddRange(outras);
            // With no entries at all, the existing catalogue file is left as it is.
            if (espCat.Count > 0) VegBiblioteca.EscreverCatalogo(pasta, espCat);
        }

        /// <summary>
        /// Returns how many references were erased, and holds a document lock because it writes to
        /// the database.
        /// </summary>
        private static int ApagarImportacaoAnterior(Document doc)
        {
            int n = 0;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // Only block references are considered; other entities on the portal layers
                    // stay.
                    if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
                    if (!br.Layer.StartsWith(LayerVegPortal, System.StringComparison.OrdinalIgnoreCase)) continue;
                    // Each entity is opened for read and upgraded only when it matches, so
                    // non-matching entities are never opened for write.
                    br.UpgradeOpen(); br.Erase(); n++;
                }
                tr.Commit();
            }
            return n;
        }

        /// <summary>
        /// A null dictionary, a missing key or a null value gives null; otherwise the value is
        /// formatted with the invariant culture.
        /// </summary>
        private static string Texto(System.Collections.Generic.IDictionary<string, object> a, string k) =>
            a == null || !a.TryGetValue(k, out var v) || v == null ? null : System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Parses with the invariant culture, so "12.5" gives 12.5, while "12,5" or a missing key
        /// gives null.
        /// </summary>
        private static double? Numero(System.Collections.Generic.IDictionary<string, object> a, string k) =>
            double.TryParse(Texto(a, k), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;

        /// <summary>O município do portal em que está o desenho (centro), para a GMVEGWEB não perguntar de novo.</summary>
        private static MunicipioVeg MunicipioDoDesenho(System.Collections.Generic.List<MunicipioVeg> muns, GeorefTransform georef, int epsg)
        {
            // Without any measurable entity there is no centre, and so no automatic municipality.
            if (CentroDoDesenho() is not { } c) return null;
            // The centre is taken at elevation 0.
            var (e, n, _) = georef.DesenhoParaMundo(c.X, c.Y, 0);
            if (!ProjecaoUtm.TentarInverter(epsg, e, n, out double lon, out double lat)) return null;
            // Finding the municipality that contains the point is left to
            // VegetacaoClient.MunicipioEm.
            return VegetacaoClient.MunicipioEm(muns, lon, lat);
        }

        /// <summary>Centro (caixa de todo o desenho) em coordenadas de desenho — para achar em qual município da Vegetação 3D
        /// o desenho cai. Amostra as primeiras 20 mil entidades da área (suficiente para um recorte municipal).</summary>
        private static Point2d? CentroDoDesenho()
        {
            var db = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            // The bounds start inverted so that the first entity's extents replace them.
            double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue; int n = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // Sampling stops after 20 000 entities with extents, and the centre then
                    // reflects only those.
                    if (n >= 20000) break;
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity en) continue;
                    Extents3d ext;
                    // Entities whose extents cannot be computed throw and are skipped without
                    // being counted.
                    try { ext = en.GeometricExtents; } catch { continue; }
                    minx = System.Math.Min(minx, ext.MinPoint.X); miny = System.Math.Min(miny, ext.MinPoint.Y);
                    maxx = System.Math.Max(maxx, ext.MaxPoint.X); maxy = System.Math.Max(maxy, ext.MaxPoint.Y); n++;
                }
                tr.Commit();
            }
            // The centre is the middle of the box: X from 100 to 300 and Y from 0 to 50 give (200,
            // 25).
            return n == 0 ? null : new Point2d((minx + maxx) / 2, (miny + maxy) / 2);
        }
    }
}
