/*
 * Two editor commands for a CAD plugin. The first downloads a municipality's tree registry from
 * the portal and projects each tree into the drawing's EPSG code. Each tree then becomes either a
 * scaled 3D species block or a point carrying a plant record. The second opens a catalogue dialog
 * and adds the chosen datasets either as vector data or as map layers that follow the zoom. Both
 * commands check the licence and Conferir, read the drawing's georeference, and report to the
 * command line. Both end by queuing follow-up commands that run after the async method returns.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;

namespace GalmeRen.VelbeLia.ZWCAD;

public partial class Comandos
{
    /// <summary>
    /// This method is async void, so the outer try/catch is the only place where failures after an
    /// await surface, and they are passed to Erro.
    /// </summary>
    public async void CadastroArvores()
    {
        try
        {
            if (!LicencaGuarda.Ok()) return;
            if (!Conferir()) return;
            var georef = LerGeoref();
            int epsg = georef.Epsg;
            string baseUrl = (PluginApp.UrlAtual ?? "https://portal.example").TrimEnd('/');
            var cliente = new VegetacaoClient(PluginApp.Auth);
            Ed.WriteMessage("\nGeoMunicípios · cadastro de árvores: lendo as camadas do portal...");
            var camadas = await cliente.CadastroCamadasAsync();
            if (camadas.Count == 0)
            {
                Ed.WriteMessage("\n  Não há camada de cadastro de árvores para a sua conta neste portal.\n");
                return;
            }
            CamadaCadastroArvores? camada = null;
            // A single layer is used directly. Otherwise the layer whose municipality matches the
            // drawing's location is used, and the numbered prompt runs only when no layer matches.
            if (camadas.Count == 1) camada = camadas[0];
            else
            {
                var municipios = await cliente.MunicipiosAsync();
                var mun = MunicipioDoDesenho(municipios, georef, epsg);
                camada = mun == null ? null : camadas.FirstOrDefault(c => c.Municipio == mun.Nome);
                if (camada == null)
                {
                    var opcoes = new PromptKeywordOptions("\nCadastro de árvores de qual município");
                    for (int i = 0; i < camadas.Count; i++)
                    {
                        Ed.WriteMessage($"\n  {i + 1} - {camadas[i].Titulo}");
                        opcoes.Keywords.Add((i + 1).ToString());
                    }
                    opcoes.Keywords.Default = "1";
                    var escolha = Ed.GetKeywords(opcoes);
                    if (escolha.Status != PromptStatus.OK) return;
                    // The keywords are "1".."n", so the answer maps back to a zero-based index;
                    // for example "2" gives camadas[1].
                    camada = camadas[int.Parse(escolha.StringResult) - 1];
                }
            }

            Ed.WriteMessage("\n  baixando " + camada.Titulo + "...");
            var arvores = new List<ArvoreWeb>();
            var colecao = await cliente.CadastroArvoresAsync(camada.Camada);
            // A response without "features" iterates an empty array and ends at the "no trees"
            // message. A feature with fewer than two coordinates, or one that fails projection, is
            // dropped without notice.
            foreach (JObject feicao in (JArray?)colecao["features"] ?? new JArray())
            {
                var coords = feicao["geometry"]?["coordinates"] as JArray;
                if (coords != null && coords.Count >= 2 && ProjecaoUtm.TentarProjetar(epsg, (double)coords[0], (double)coords[1], out double leste, out double norte))
                {
                    var atributos = ((JObject?)feicao["properties"] ?? new JObject()).Properties()
                        .ToDictionary(p => p.Name, p => (p.Value as JValue)?.Value!);
                    string fid = (string?)feicao["id"] ?? "";
                    // Only the part after the last dot of the feature id is kept; for example
                    // "arvores.123" becomes "123", an id without a dot stays whole, and a missing
                    // id becomes "". It later forms the record's Cadastro key.
                    atributos["__fid"] = fid.Contains(".") ? fid.Substring(fid.LastIndexOf('.') + 1) : fid;
                    arvores.Add(new ArvoreWeb { Atributos = atributos, E = leste, N = norte });
                }
            }
            if (arvores.Count == 0)
            {
                Ed.WriteMessage(" nenhuma árvore cadastrada em " + camada.Titulo + ".\n");
                return;
            }

            string pasta = PastaVegPortal();
            var catalogo = await BaixarCatalogoVegAsync(baseUrl, pasta);
            // The catalogue is indexed by the DuasPrimeirasPalavras key of nome_cientifico; empty
            // keys are skipped and the first species wins on duplicates.
            var porCient = new Dictionary<string, JToken>();
            foreach (var especie in catalogo)
            {
                string chave = DuasPrimeirasPalavras((string?)especie["nome_cientifico"]);
                if (chave.Length > 0 && !porCient.ContainsKey(chave)) porCient[chave] = especie;
            }

            var blocos = new Dictionary<string, (string Arquivo, string Bloco, double Porte, double Copa, string Especie, string Origem)>();
            // Each species is resolved once, and only if it appears both in the registry and in
            // the catalogue. If fetching its block fails, the failure is logged and that species
            // falls back to points.
            foreach (var chave in arvores.Select(a => DuasPrimeirasPalavras(Texto(a.Atributos, "nome_cientifico"))).Where(n => porCient.ContainsKey(n)).Distinct())
            {
                var especie = porCient[chave];
                try
                {
                    string arquivo = await GarantirBlocoVegAsync(baseUrl, pasta, especie);
                    double porte = ((double?)especie["porte_m"]).GetValueOrDefault(8);
                    // Crown size falls back from copa_modelo_m to copa_m.tipica to 70% of the
                    // height; for example, the default height of 8 gives 5.6.
                    double copa = (double?)especie["copa_modelo_m"] ?? (double?)especie["copa_m"]?["tipica"] ?? porte * 0.7;
                    string id = (string)especie["id"]!;
                    blocos[chave] = (arquivo, VegBiblioteca.BlocoDe(new EspecieVeg { Id = id }), porte, copa, id, (string)especie["origem"]!);
                }
                catch (Exception ex)
                {
                    Ed.WriteMessage("\n  ⚠ " + (string?)especie["nome_comum"] + ": " + ex.Message);
                }
            }
            // The catalogue is saved locally only after the block downloads have been attempted.
            EscreverCatalogoLocal(pasta, catalogo);

            var doc = Application.DocumentManager.MdiActiveDocument;
            // The previous import is removed before placing new items, so repeated runs replace
            // trees instead of duplicating them; the count is reported at the end.
            int trocadas = ApagarCadastroAnterior(doc);
            int comBloco = 0, comoPonto = 0;
            var porEstado = new Dictionary<string, int>();
            var semModelo = new Dictionary<string, int>();
            foreach (var arvore in arvores)
            {
                // A tree without a state counts as "bom" in the state totals and in the layer
                // name.
                string estado = Texto(arvore.Atributos, "estado") ?? "bom";
                string chave = DuasPrimeirasPalavras(Texto(arvore.Atributos, "nome_cientifico"));
                porEstado[estado] = (porEstado.TryGetValue(estado, out int qtdEstado) ? qtdEstado : 0) + 1;
                string necessidade = Texto(arvore.Atributos, "necessidade");
                var ficha = new FichaPlanta
                {
                    NomeComum = Texto(arvore.Atributos, "nome_comum"),
                    NomeCientifico = Texto(arvore.Atributos, "nome_cientifico"),
                    Origem = Texto(arvore.Atributos, "origem"),
                    Municipio = camada.Municipio,
                    Estado = estado,
                    Cadastro = camada.Camada + "#" + Texto(arvore.Atributos, "__fid"),
                    Situacao = necessidade == "plantio" ? "proposta" : necessidade == "remocao" ? "a_remover" : "existente"
                };
                // The registry has no elevation, so every tree is placed at z = 0.
                var (x, y, z) = georef.MundoParaDesenho(arvore.E, arvore.N, 0);
                // Dead trees are always drawn as points, even when their species has a block.
                if (estado != "morta" && blocos.TryGetValue(chave, out var bloco))
                {
                    ficha.Especie = bloco.Especie;
                    ficha.PorteBloco = bloco.Porte;
                    ficha.CopaBloco = bloco.Copa;
                    if (string.IsNullOrEmpty(ficha.Origem)) ficha.Origem = bloco.Origem;
                    // Scales are relative to the block's model size, and Math.Max keeps a zero or
                    // tiny model from dividing by zero. For example, altura_m 12 on a block with
                    // height 8 gives 1.5 vertically. With copa_m 4 and a crown of 5.6, the
                    // horizontal scale is about 0.71. Without copa_m, the horizontal scale follows
                    // the height scale.
                    double escalaAltura = (Numero(arvore.Atributos, "altura_m") ?? bloco.Porte) / Math.Max(0.1, bloco.Porte);
                    double? copaM = Numero(arvore.Atributos, "copa_m");
                    double escalaCopa = copaM.HasValue && copaM.Value > 0 ? copaM.Value / Math.Max(0.1, bloco.Copa) : escalaAltura;
                    using (var plantio = new PlantioArvore(bloco.Arquivo, bloco.Bloco) { Ficha = ficha })
                        plantio.Plantar(doc, new Point3d(x, y, z), new Scale3d(escalaCopa, escalaCopa, escalaAltura), 0, "GEOM_CADASTRO_ARVORES_" + estado.ToUpperInvariant());
                    comBloco++;
                }
                else
                {
                    PontoCadastro(doc, new Point3d(x, y, z), ficha);
                    string nome = (ficha.NomeComum ?? "?") + (estado == "morta" ? " (morta)" : "");
                    // Points are tallied by common name, and dead trees get their own entry
                    // through the "(morta)" suffix.
                    semModelo[nome] = (semModelo.TryGetValue(nome, out int qtdNome) ? qtdNome : 0) + 1;
                    comoPonto++;
                }
            }

            Ed.WriteMessage($"\n✔ {arvores.Count} árvore(s) de {camada.Titulo} no desenho: {comBloco} com o bloco 3D da espécie, {comoPonto} como ponto" + (trocadas > 0 ? $"; {trocadas} da importação anterior trocada(s)" : "") + ".");
            Ed.WriteMessage("\n  Por estado: " + string.Join(", ", porEstado.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value}")) + ".");
            if (semModelo.Count > 0)
                Ed.WriteMessage("\n  Sem modelo 3D (ponto em GEOM_CADASTRO_ARVORES_SEM_MODELO): " + string.Join(", ", semModelo.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value}")) + ".");
            Ed.WriteMessage("\n  O cadastro não tem cota: as árvores ficam na cota 0. A ficha completa está no portal; o inventário (GMPLANTASINV) conta as de bloco.\n");
            // PDMODE is changed to 3 only when points were placed and it is still 0.
            bool ligarPdmode = comoPonto > 0 && Convert.ToInt32(Application.GetSystemVariable("PDMODE"), CultureInfo.InvariantCulture) == 0;
            // Two escapes cancel any active command before SHADEMODE runs with option R, followed
            // by PDMODE when needed.
            doc?.SendStringToExecute("\u001B\u001B._SHADEMODE\n_R\n" + (ligarPdmode ? "._PDMODE\n3\n" : ""), true, false, true);
        }
        catch (Exception e) { Erro(e); }
    }

    [CommandMethod("GMCATALOGO", CommandFlags.Session)]
    public async void Catalogo()
    {
        try
        {
            if (!LicencaGuarda.Ok()) return;
            if (!Conferir()) return;
            List<DatasetGeoNode> selecionados;
            FonteMapa fonte;
            bool trazerEstilos;
            // Dialog results are copied into locals before the form is disposed.
            using (var f = new CatalogoForm())
            {
                if (Application.ShowModalDialog(f) != System.Windows.Forms.DialogResult.OK) return;
                selecionados = f.Selecionados;
                fonte = f.Fonte;
                trazerEstilos = f.TrazerEstilos;
            }
            if (selecionados == null || selecionados.Count == 0) return;

            var georef = LerGeoref();
            int epsg = georef.Epsg;
            // The capabilities client is created once and kept in PluginApp. If loading fails,
            // only a warning is printed and the import continues.
            if (PluginApp.Capabilities == null) PluginApp.Capabilities = new WmsCapabilitiesClient(PluginApp.Auth);
            Ed.WriteMessage("\nLendo as extensões das camadas no servidor...");
            try { await PluginApp.Capabilities.CarregarAsync(); } catch (Exception e) { Ed.WriteMessage($"\nAviso: não consegui ler o GetCapabilities ({e.Message}).\n"); }

            int ok = 0;
            // Each dataset is handled on its own, so a failure is logged and the loop moves on;
            // only successes count toward ok.
            foreach (var d in selecionados)
            {
                try
                {
                    if (d.EhVetor)
                        await CarregarVetor(d, georef, epsg, trazerEstilos);
                    else
                    {
                        Ed.WriteMessage($"\n  {d.Titulo ?? d.Alternate} ({(fonte == FonteMapa.Wmts ? "WMTS" : "WMS")})...");
                        await MapaDinamico.AdicionarAsync(d, georef, epsg, fonte);
                        Ed.WriteMessage(" pronto — acompanha o zoom");
                    }
                    ok++;
                }
                catch (Exception e) { Ed.WriteMessage($"\n✖ {d.Titulo ?? d.Alternate}: {e.Message}"); }
            }
            // Zoom and the follow-up command run only if at least one layer was added.
            // GMMOSTRARTAB is queued if any vector dataset was selected; otherwise GMPALETA is
            // queued.
            if (ok > 0)
            {
                ZoomExtensao();
                Ed.WriteMessage($"\n✔ {ok} camada(s) no desenho.\n");
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (selecionados.Any(d => d.EhVetor)) doc?.SendStringToExecute("GMMOSTRARTAB ", true, false, true);
                else doc?.SendStringToExecute("GMPALETA ", true, false, true);
            }
        }
        catch (Exception e) { Erro(e); }
    }
}
