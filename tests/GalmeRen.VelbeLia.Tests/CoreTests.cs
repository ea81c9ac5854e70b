/*
 * Tests for the core library, one behaviour area per test: UTM projection and the CRS catalogue,
 * two-point georeferencing, portal URLs, access profiles, OBJ reading, WMTS tile packages, edit
 * sessions and transaction XML, the vegetation catalogue, job polling, the file cache, Exif GPS
 * reading and 3D tiles export. HTTP traffic goes through HttpMessageHandler subclasses or a URL
 * dictionary defined here. Input files are written into a temporary folder that each test instance
 * creates and deletes. The cache test also touches the per-user config file and restores it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Auth;
using GalmeRen.VelbeLia.Core.Cache;
using GalmeRen.VelbeLia.Core.Config;
using GalmeRen.VelbeLia.Core.Crs;
using GalmeRen.VelbeLia.Core.Edicao;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Malha;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.Core.Vegetacao;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalmeRen.VelbeLia.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own empty folder from the
    /// constructor and loses it in Dispose. Delete errors are swallowed, so a file still held open
    /// cannot fail the test.
    /// </summary>
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form (32 hex digits, no dashes) keeps parallel or repeated runs from
        /// sharing a folder.
        /// </summary>
        private readonly string _pasta = Path.Combine(Path.GetTempPath(), "velbelia_core_" + Guid.NewGuid().ToString("N"));

        public CoreTests() { Directory.CreateDirectory(_pasta); }

        public void Dispose() { try { Directory.Delete(_pasta, true); } catch { } }

        [Fact]
        public void CrsEUtm_ProjetaInverteEAchaNoCatalogo()
        {
            // Referência: PROJ, EPSG:4326 → EPSG:31982 (SIRGAS 2000 / UTM 22S).
            Assert.True(ProjecaoUtm.TentarProjetar(31982, -49.5, -28.7, out double e, out double n));
            // Easting and northing are compared with a half-metre tolerance, while the round trip
            // back to degrees must hold to 1e-6, so the inverse is checked much more tightly than
            // the forward reference.
            Assert.Equal(646528.838, e, 0.5);
            Assert.Equal(6824329.841, n, 0.5);
            Assert.True(ProjecaoUtm.TentarInverter(31982, e, n, out double lon, out double lat));
            Assert.Equal(-49.5, lon, 1e-6);
            Assert.Equal(-28.7, lat, 1e-6);

            // The catalogue is searched by bare code and filtered by the "EPSG:" text form; the
            // geographic code 4674 must come back as not projected.
            var crs = CrsCatalog.Buscar(31982);
            Assert.NotNull(crs);
            Assert.True(crs.EhProjetado);
            Assert.Equal(31982, CrsCatalog.Filtrar("EPSG:31982").First().Codigo);
            Assert.False(CrsCatalog.Buscar(4674).EhProjetado);
        }

        [Fact]
        public void GeorefTransform_DoisPontosIdaEVolta()
        {
            // Drawing points (0,0) and (100,0) lie 100 units apart along X, and their world points
            // lie 200 m apart along north. So the scale is 200 / 100 = 2 and the rotation is a
            // quarter turn, π/2.
            var g = GeorefTransform.DeDoisPontos((0, 0), (480000, 6670000), (100, 0), (480000, 6670200));
            Assert.Equal(2.0, g.Escala, 9);
            Assert.Equal(Math.PI / 2, g.Rotacao, 9);
            Assert.False(g.EhIdentidade);

            // Z passes through unchanged both ways; the second drawing point must land on its
            // world pair and invert back within 1e-6.
            var m = g.DesenhoParaMundo(100, 0, 7);
            Assert.Equal(480000, m.X, 6);
            Assert.Equal(6670200, m.Y, 6);
            Assert.Equal(7, m.Z, 9);
            var d = g.MundoParaDesenho(m.X, m.Y, m.Z);
            Assert.Equal(100, d.X, 6);
            Assert.Equal(0, d.Y, 6);
            // A transform built without points is the identity.
            Assert.True(new GeorefTransform().EhIdentidade);
        }

        [Fact]
        public void UrlHelper_NormalizaEAchaOMunicipio()
        {
            // Normalizar trims spaces, lowercases, adds https when no scheme is given and drops
            // the trailing slash; an explicit http scheme with a port is kept. The municipality
            // name is the first host label, and an IP host gives "local". Text without a dot, or
            // with a scheme other than http or https, throws an ArgumentException or a subtype.
            Assert.Equal("https://canoas.exemplo.com.br", UrlHelper.Normalizar("  Canoas.Exemplo.com.br/ "));
            Assert.Equal("http://127.0.0.1:8080", UrlHelper.Normalizar("http://127.0.0.1:8080/"));
            Assert.Equal("canoas", UrlHelper.NomeMunicipio("https://canoas.exemplo.com.br"));
            Assert.Equal("local", UrlHelper.NomeMunicipio("http://127.0.0.1:8080"));
            Assert.ThrowsAny<ArgumentException>(() => UrlHelper.Normalizar("portal sem ponto"));
            Assert.ThrowsAny<ArgumentException>(() => UrlHelper.Normalizar("ftp://canoas.exemplo.com.br"));
        }

        [Fact]
        public void PerfilAcesso_ContaCamadasEDecideEdicao()
        {
            // The client drops the trailing slash from its base URL.
            var auth = new GeoNodeAuthClient("https://canoas.exemplo.com.br/");
            Assert.Equal("https://canoas.exemplo.com.br", auth.BaseUrl);
            // Two datasets have PodeEditar set, but only the vector one counts, so
            // CamadasEditaveis is 1. The 3dtiles entry counts toward the total but toward neither
            // the vector nor the raster count.
            var ds = new List<DatasetGeoNode>
            {
                new DatasetGeoNode { Subtipo = "vector", PodeEditar = true },
                new DatasetGeoNode { Subtipo = "vector" },
                new DatasetGeoNode { Subtipo = "raster", PodeEditar = true },
                new DatasetGeoNode { Subtipo = "3dtiles" },
            };
            var p = PerfilAcesso.Calcular(auth, "ana", ds);
            Assert.Equal("ana", p.Usuario);
            Assert.Equal(4, p.TotalCamadas);
            Assert.Equal(2, p.CamadasVetoriais);
            Assert.Equal(1, p.CamadasRaster);
            Assert.Equal(1, p.CamadasEditaveis);
            Assert.True(p.PodeEditar);
            // Passing a user name alone leaves IdentidadeConfirmada false.
            Assert.False(p.IdentidadeConfirmada);

            // A null dataset list is accepted and gives an empty profile that cannot edit.
            var semCatalogo = PerfilAcesso.Calcular(auth, "ana", null);
            Assert.Equal(0, semCatalogo.TotalCamadas);
            Assert.False(semCatalogo.PodeEditar);
        }

        [Fact]
        public void ObjLeitor_SeparaPorMaterialETriangula()
        {
            string obj = Path.Combine(_pasta, "m.obj");
            // The material library gives "foto" a diffuse texture and "cinza" none. The test
            // writes the texture beside the OBJ, and the reader returns its path joined to the
            // OBJ's folder.
            File.WriteAllText(Path.Combine(_pasta, "m.mtl"), "newmtl foto\nmap_Kd foto.jpg\nnewmtl cinza\n");
            File.WriteAllBytes(Path.Combine(_pasta, "foto.jpg"), new byte[] { 1 });
            // The quad with position/UV pairs is fan-triangulated into zero-based indices 0,1,2
            // and 0,2,3, and its 4 UVs give 8 floats. The second face uses negative indices
            // counted back from the last vertex, so -4 -3 -2 are the first three vertices. That
            // group holds only the 3 vertices it uses and 1 face.
            File.WriteAllText(obj, "mtllib m.mtl\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n" +
                                   "usemtl foto\nf 1/1 2/2 3/3 4/4\nusemtl cinza\nf -4 -3 -2\n");
            var grupos = ObjLeitor.Ler(obj);
            Assert.Equal(2, grupos.Count);
            Assert.Equal("foto", grupos[0].Material);
            Assert.Equal(Path.Combine(_pasta, "foto.jpg"), grupos[0].Textura);
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, grupos[0].Faces);
            Assert.Equal(8, grupos[0].Uvs.Length);
            Assert.Null(grupos[1].Textura);
            Assert.Equal(3, grupos[1].TotalVertices);
            Assert.Equal(1, grupos[1].TotalFaces);
        }

        /// <summary>Responde os GetTile com bytes que dizem o nível, a linha e a coluna pedidos.</summary>
        private sealed class TilesNaMemoria : HttpMessageHandler
        {
            /// <summary>
            /// Echoes TILEMATRIX, TILEROW and TILECOL from the query in the body, so a stored tile
            /// shows which request filled it, e.g. "PNG 1 1 2" for level 1, row 1, column 2.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
            {
                var q = req.RequestUri.Query;
                // The key is matched together with its "=", so TILEMATRIX cannot match
                // TILEMATRIXSET; the value is the text after the first "=".
                string P(string k) => q.Split('&').First(x => x.Contains(k + "=")).Split('=')[1];
                var r = new HttpResponseMessage(HttpStatusCode.OK)
                { Content = new ByteArrayContent(Encoding.ASCII.GetBytes("PNG " + P("TILEMATRIX") + " " + P("TILEROW") + " " + P("TILECOL"))) };
                r.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                return Task.FromResult(r);
            }
        }

        [Fact]
        public async Task PacoteGm_GravaPeloWmtsELeDeVolta()
        {
            // One layer uses a single tile matrix set in EPSG:31982 with two levels of 256-pixel
            // tiles from the same top-left corner. With the WMTS standard pixel of 0.28 mm,
            // 3571.4285714 × 0.00028 gives 1 m/px and 1785.7142857 gives 0.5 m/px.
            const string caps = @"<Capabilities xmlns=""http://www.opengis.net/wmts/1.0"" xmlns:ows=""http://www.opengis.net/ows/1.1""><Contents>
<Layer><ows:Identifier>ws:orto</ows:Identifier><Format>image/png</Format><TileMatrixSetLink><TileMatrixSet>utm</TileMatrixSet></TileMatrixSetLink></Layer>
<TileMatrixSet><ows:Identifier>utm</ows:Identifier><ows:SupportedCRS>urn:ogc:def:crs:EPSG::31982</ows:SupportedCRS>
<TileMatrix><ows:Identifier>0</ows:Identifier><ScaleDenominator>3571.4285714</ScaleDenominator><TopLeftCorner>480000 6670000</TopLeftCorner><TileWidth>256</TileWidth><TileHeight>256</TileHeight><MatrixWidth>10</MatrixWidth><MatrixHeight>10</MatrixHeight></TileMatrix>
<TileMatrix><ows:Identifier>1</ows:Identifier><ScaleDenominator>1785.7142857</ScaleDenominator><TopLeftCorner>480000 6670000</TopLeftCorner><TileWidth>256</TileWidth><TileHeight>256</TileHeight><MatrixWidth>20</MatrixWidth><MatrixHeight>20</MatrixHeight></TileMatrix>
</TileMatrixSet></Contents></Capabilities>";
            // Tiles are answered by TilesNaMemoria; TemTile holds only for the layer in the CRS
            // that its matrix set supports.
            var wmts = new WmtsClient(null, new HttpClient(new TilesNaMemoria()));
            wmts.CarregarDeXml(caps, "http://tiles.invalid/wmts");
            Assert.True(wmts.TemTile("ws:orto", 31982));
            Assert.False(wmts.TemTile("ws:orto", 4326));

            // Nível 0: 1 m/px (tiles de 256 m); nível 1: 0,5 m/px. A área pega 2×1 tiles no 0 e 3×2 no 1.
            var area = new Bbox { MinX = 480010, MinY = 6669800, MaxX = 480300, MaxY = 6669990 };
            string gm = Path.Combine(_pasta, "orto.gm");
            var pol = new List<PacoteGm.PontoGm> { new PacoteGm.PontoGm { X = 480010, Y = 6669800 }, new PacoteGm.PontoGm { X = 480300, Y = 6669800 }, new PacoteGm.PontoGm { X = 480300, Y = 6669990 } };
            // At level 0 tiles are 256 m wide. Columns run from (480010−480000)/256 = 0 to 300/256
            // = 1, and rows from (6670000−6669990)/256 = 0 to 200/256 = 0. At level 1 tiles are
            // 128 m, so columns run 0 to 2 and rows 0 to 1, giving 2 + 6 = 8 tiles written.
            int gravados = await PacoteGm.BaixarAsync(wmts, "ws:orto", 31982, area, 0.5, gm, poligono: pol);
            Assert.Equal(2 + 6, gravados);

            // The header records the CRS, that a clipping polygon was given and the finest
            // resolution asked for.
            var cab = PacoteGm.LerCabecalho(gm);
            Assert.Equal(31982, cab.Epsg);
            Assert.True(cab.Recorte);
            Assert.Equal(0.5, cab.ResMaisFina, 6);
            using (var p = PacoteGm.Abrir(gm))
            {
                // Levels come back in order and the polygon keeps its 3 vertices. A stored tile
                // returns the echoed bytes, and a key outside the downloaded range returns null.
                // Planejar for the same area at 0.5 picks level 1 and the same 6 tiles.
                Assert.Equal(new[] { "0", "1" }, p.Niveis.Select(n => n.Id));
                Assert.Equal(256, p.TileLargura);
                Assert.Equal(3, p.Poligono.Count);
                Assert.Equal("PNG 1 1 2", Encoding.ASCII.GetString(p.LerTile(PacoteGm.ChaveTile("1", 1, 2))));
                Assert.Null(p.LerTile(PacoteGm.ChaveTile("1", 5, 5)));
                var plano = p.Planejar(area, 0.5);
                Assert.Equal("1", plano.Nivel);
                Assert.Equal(6, plano.Tiles.Count);
            }

            // A download cancelled over the package leaves it whole.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                PacoteGm.BaixarAsync(wmts, "ws:orto", 31982, area, 0.5, gm, null, new CancellationToken(true), pol));
            using (var p = PacoteGm.Abrir(gm))
                Assert.Equal("PNG 1 1 2", Encoding.ASCII.GetString(p.LerTile(PacoteGm.ChaveTile("1", 1, 2))));
        }

        [Fact]
        public void SessaoEdicao_NovaEditadaSegueNovaEOUpdateSaiSemACulturaLocal()
        {
            // An entity created in the session stays in Novas after MarcarSuja instead of moving
            // to Modificadas.
            var sessao = new SessaoEdicao("local", null);
            sessao.AdicionarSnapshot(new[] { new Feature { GmlId = "lotes.n1", Estado = EstadoFeature.Novo } });
            sessao.MarcarSuja("lotes.n1");
            Assert.Single(sessao.Novas);
            Assert.Empty(sessao.Modificadas);

            var cultura = System.Globalization.CultureInfo.CurrentCulture;
            // pt-BR writes decimals with a comma, so the asserts show that the XML formats numbers
            // and dates invariantly, the date in ISO 8601 form. The culture is restored in finally
            // so later tests on the thread are unaffected.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
            try
            {
                var f = new Feature { GmlId = "lotes.1" };
                f.Atributos["testada"] = 12.5;
                f.Atributos["vistoria"] = new DateTime(2024, 5, 1);
                string xml = TransactionBuilder.MontarPorCamada("geonode:lotes", new[] { f });
                Assert.Contains(">12.5<", xml);
                Assert.Contains(">2024-05-01T00:00:00<", xml);
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = cultura; }
        }

        [Fact]
        public async Task CatalogoRs_BaixaLeFiltraEscolheModeloEAvisa()
        {
            // Builds one species record; each gets the synonym "Tabebuia " + slug, flowering data
            // and one photo whose file name contains a space.
            JObject Ficha(string slug, string nome, string cient, string tipo, string folhagem, string origem, string[] regioes, double[] alt, double[] altitude, string geada) => new JObject
            {
                ["slug"] = slug, ["nome_comum"] = nome, ["nome_cientifico"] = cient, ["tipo"] = tipo, ["folhagem"] = folhagem,
                ["origem"] = origem, ["regioes"] = new JArray(regioes), ["geada"] = geada, ["sinonimos"] = new JArray("Tabebuia " + slug),
                ["porte_adulto"] = new JObject { ["altura_m"] = new JArray(alt) }, ["altitude_m"] = new JArray(altitude),
                ["floracao"] = new JObject { ["meses"] = new JArray(8, 9), ["cor"] = "amarela" },
                ["fotos"] = new JArray(new JObject { ["arquivo"] = "rs/fotos/" + slug + " 1.jpg" })
            };
            // The municipality is 80% FED and 20% PAM against an indicada_min of 0.3; ipe is FED
            // only, corticeira PAM only and pitanga both.
            var rs = new JObject
            {
                ["indicada_min"] = 0.3,
                ["regioes"] = new JObject { ["FED"] = "Floresta Estacional Decidual", ["PAM"] = "Pampa" },
                ["municipios"] = new JArray(new JObject { ["slug"] = "sao-leopoldo", ["codigo"] = "4318705", ["nome"] = "São Leopoldo", ["regioes"] = new JObject { ["FED"] = 0.8, ["PAM"] = 0.2 } }),
                ["fichas"] = new JArray(
                    Ficha("ipe", "Ipê-amarelo", "Handroanthus albus", "arvore", "decidua", "nativa_rs", new[] { "FED" }, new[] { 10.0, 14 }, new[] { 0.0, 300 }, "sensivel"),
                    Ficha("corticeira", "Corticeira", "Erythrina crista-galli", "arvore", "decidua", "nativa_rs", new[] { "PAM" }, new[] { 4.0, 6 }, new[] { 0.0, 900 }, "tolerante"),
                    Ficha("pitanga", "Pitangueira", "Eugenia uniflora", "arvoreta", "perene", "nativa_rs", new[] { "FED", "PAM" }, new[] { 3.0, 5 }, new[] { 0.0, 900 }, "tolerante"))
            };
            // O portal, na memória: cada endereço de /vegetacao/ e o que ele devolve.
            var portal = new Dictionary<string, string>
            {
                ["https://canoas.exemplo.com.br/vegetacao/rs/catalogo_rs.json"] = rs.ToString(),
                ["https://canoas.exemplo.com.br/vegetacao/catalogo.json"] = new JObject
                {
                    ["especies"] = new JArray(new JObject { ["id"] = "ipe-1", ["glb_cad"] = "ipe.glb", ["ficha_rs"] = "ipe", ["nome_comum"] = "Ipê" })
                }.ToString(),
                ["https://canoas.exemplo.com.br/vegetacao/provisorios.json"] = new JObject
                {
                    ["especies"] = new JArray(new JObject { ["id"] = "gen-arvore", ["glb_cad"] = "g.glb", ["tipo"] = "arvore", ["folhagem"] = "decidua" })
                }.ToString(),
                ["https://canoas.exemplo.com.br/vegetacao/rs/fotos/ipe%201.jpg"] = "jpeg"
            };
            // Any URL missing from the dictionary throws HttpRequestException. The photo key
            // writes the space as %20, so the photo only arrives if the download escapes it.
            Func<string, Task<byte[]>> baixar = url => portal.TryGetValue(url, out var t)
                ? Task.FromResult(Encoding.UTF8.GetBytes(t)) : throw new HttpRequestException("404 " + url);

            // Before any download the folder holds no catalogue and Ler returns null.
            Assert.Null(CatalogoRs.Ler(_pasta));
            var baixado = await CatalogoRs.BaixarAsync(baixar, "https://canoas.exemplo.com.br", _pasta, true, null);
            Assert.Equal(3, baixado.Fichas.Count);
            // ArquivoLocal ignores the "?v=2" query and maps the relative path to the downloaded
            // file.
            Assert.Equal("jpeg", File.ReadAllText(baixado.ArquivoLocal("rs/fotos/ipe 1.jpg?v=2")));
            // A cópia do PC lida de novo, sem o portal.
            var cat = CatalogoRs.Ler(_pasta);
            Assert.Equal(3, cat.Fichas.Count);
            Assert.Equal("https://canoas.exemplo.com.br", cat.Portal);
            Assert.NotNull(cat.Baixado);
            // MunicipioDe matches the name written without its accent.
            var mu = cat.MunicipioDe("Sao Leopoldo");
            Assert.Equal("sao-leopoldo", mu.Slug);

            // Indicadas para o município, da mais aderente para a menos: a do Pampa (20%) fica fora.
            var lista = cat.Filtrar(new FiltroRs(), mu);
            // Adherence sums the municipality shares of a species' regions: pitanga 0.8 + 0.2 =
            // 1.0 and ipe 0.8. Corticeira gets 0.2, which is below 0.3, so it is dropped. Pct(1.0)
            // gives "100%".
            Assert.Equal(new[] { "pitanga", "ipe" }, lista.Select(x => x.f.Slug));
            Assert.Equal(1.0, lista[0].pct.Value, 9);
            Assert.Equal("100%", CatalogoRs.Pct(lista[0].pct.Value));
            // Turning Indicadas off and asking for Porte "grande" leaves only ipe, whose adult
            // height of 10–14 m is the tallest of the three.
            Assert.Equal(new[] { "ipe" }, cat.Filtrar(new FiltroRs { Indicadas = false, Porte = "grande" }, mu).Select(x => x.f.Slug));
            // AchouSinonimo matches partial lowercase text and returns the synonym as written.
            // FaixaTexto joins the bounds with an en dash and writes decimals with a comma.
            Assert.Equal("Tabebuia corticeira", CatalogoRs.AchouSinonimo(cat.FichaPorSlug("corticeira"), "tabebuia cort"));
            Assert.Equal("4–7,5 m", CatalogoRs.FaixaTexto(4, 7.5, " m"));

            // Ipe has its own model through ficha_rs in catalogo.json. Corticeira, a deciduous
            // tree, gets the provisional generic model with the same tipo and folhagem, marked as
            // substitute. Pitanga, an evergreen arvoreta, matches neither list and gets no model.
            var proprio = cat.ModeloPara(cat.FichaPorSlug("ipe"));
            Assert.Equal("ipe-1", (string)proprio.Especie["id"]);
            Assert.False(proprio.Substituto);
            var generico = cat.ModeloPara(cat.FichaPorSlug("corticeira"));
            Assert.True(generico.Substituto && generico.Provisorio);
            Assert.Null(cat.ModeloPara(cat.FichaPorSlug("pitanga")).Especie);

            // At 650 m ipe is above its 0–300 m range, which gives "altitude", and its frost
            // sensitivity adds "geada", in that order; it stays indicated. Corticeira, whose only
            // region covers 20% of the municipality, is flagged out of region.
            var av = cat.Avisos(cat.FichaPorSlug("ipe"), mu, 650);
            Assert.Equal(new[] { "altitude", "geada" }, av.Avisos.Select(a => a.Codigo));
            Assert.True(av.Indicada);
            Assert.True(cat.Avisos(cat.FichaPorSlug("corticeira"), mu).ForaRegiao);
        }

        /// <summary>A Delivery API na memória: cada consulta do job devolve o próximo estado da lista (o último se repete).</summary>
        private sealed class JobsNaMemoria : HttpMessageHandler
        {
            private readonly Queue<string> _estados;
            public JobsNaMemoria(params string[] estados) { _estados = new Queue<string>(estados); }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
            {
                // Dequeues only while more than one state remains, so the final state answers
                // every later poll.
                string j = _estados.Count > 1 ? _estados.Dequeue() : _estados.Peek();
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(j, Encoding.UTF8, "application/json") });
            }
        }

        /// <summary>
        /// Keeps every reported progress value, repeats included.
        /// </summary>
        private sealed class Anotar : IProgress<int>
        {
            public readonly List<int> Valores = new List<int>();
            public void Report(int v) { Valores.Add(v); }
        }

        [Fact]
        public async Task DeliveryApi_AguardaJobAteConcluirFalharOuParar()
        {
            var auth = new GeoNodeAuthClient("https://canoas.exemplo.com.br");
            // Each call builds a client whose polls walk through the given JSON states.
            DeliveryApiClient Api(params string[] estados) =>
                new DeliveryApiClient("https://canoas.exemplo.com.br/geopdg-api", auth, new HttpClient(new JobsNaMemoria(estados)));

            var prog = new Anotar();
            // The queued state is reported as 0 and values may repeat, so the assert compares the
            // distinct sequence 0, 40, 100. The finished job carries its download URL.
            var job = await Api(@"{""job_id"":""j1"",""estado"":""na_fila""}", @"{""job_id"":""j1"",""estado"":""processando"",""progresso_pct"":40}",
                @"{""job_id"":""j1"",""estado"":""concluido"",""progresso_pct"":100,""url_download"":""/r/j1.zip""}")
                .AguardarJobAsync("j1", prog, CancellationToken.None, 10, 5000);
            Assert.Equal(EstadoJob.Concluido, job.Estado);
            Assert.Equal("/r/j1.zip", job.UrlDownload);
            Assert.Equal(new[] { 0, 40, 100 }, prog.Valores.Distinct());

            // An "erro" state surfaces as InvalidOperationException carrying the server's erro
            // text.
            var erro = await Assert.ThrowsAsync<InvalidOperationException>(() => Api(@"{""job_id"":""j2"",""estado"":""erro"",""erro"":""área sem nuvem""}")
                .AguardarJobAsync("j2", null, CancellationToken.None, 10, 5000));
            Assert.Equal("área sem nuvem", erro.Message);
            // A job that never leaves processando, with the smaller last argument of 200, ends in
            // TrabalhoPerdidoException instead of waiting forever.
            await Assert.ThrowsAsync<TrabalhoPerdidoException>(() => Api(@"{""job_id"":""j3"",""estado"":""processando"",""progresso_pct"":10}")
                .AguardarJobAsync("j3", null, CancellationToken.None, 10, 200));
        }

        [Fact]
        public async Task CacheManager_CaminhosRegistroEBusca()
        {
            // Notes whether the per-user config file existed, so the finally block can put the old
            // root back and remove the file if the test left a new one.
            string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalmeRen", "VelbeLia", "config.json");
            bool tinhaConfig = File.Exists(config);
            var cache = new CacheManager();
            string antes = cache.Raiz;
            try
            {
                cache.DefinirRaiz(_pasta);
                var bbox = new Bbox { MinX = 100.2, MinY = 200, MaxX = 300, MaxY = 400.4 };
                // Bbox coordinates enter the file name as whole numbers, 100.2 → 100 and 400.4 →
                // 400, under root/municipality/layer.
                string arq = cache.CaminhoPara("canoas", "orto", bbox, "tif");
                Assert.Equal(Path.Combine(_pasta, "canoas", "orto", "orto_100_200_300_400.tif"), arq);

                string dxf = Path.Combine(_pasta, "baixado.dxf");
                File.WriteAllText(dxf, "0\nEOF\n");
                // GuardarMesh moves the downloaded DXF into root/canoas/mesh, so the source file
                // is gone.
                string guardado = cache.GuardarMesh("canoas", bbox, dxf, "det=r0.50");
                Assert.False(File.Exists(dxf));
                Assert.StartsWith(Path.Combine(_pasta, "canoas", "mesh"), guardado);

                // The cached mesh is found for an AOI inside its bbox with the same detail tag,
                // and the returned cover keeps the exact 100.2 rather than the rounded name. A
                // different resolution and tag, or an AOI starting at 50 outside the cover, throws
                // FileNotFoundException.
                var (achado, cobre) = await cache.ObterMalha("canoas", new AoiBbox(150, 250, 250, 350), 0.5, "det=r0.50");
                Assert.Equal(guardado, achado);
                Assert.Equal(100.2, cobre.MinX, 9);
                await Assert.ThrowsAsync<FileNotFoundException>(() => cache.ObterMalha("canoas", new AoiBbox(150, 250, 250, 350), 1, "det=r1.00"));
                await Assert.ThrowsAsync<FileNotFoundException>(() => cache.ObterMalha("canoas", new AoiBbox(50, 250, 250, 350), 0.5, "det=r0.50"));
            }
            finally
            {
                cache.DefinirRaiz(antes);
                if (!tinhaConfig) File.Delete(config);
            }
        }

        [Fact]
        public void ExifGps_LeLatitudeLongitudeAltitudeERumo()
        {
            // JPEG mínimo com APP1 Exif (TIFF big-endian): IFD0 só com o ponteiro do GPS.
            var t = new List<byte>();
            // Big-endian writers, matching the "MM" byte order.
            void U16(int v) { t.Add((byte)(v >> 8)); t.Add((byte)v); }
            void U32(long v) { t.Add((byte)(v >> 24)); t.Add((byte)(v >> 16)); t.Add((byte)(v >> 8)); t.Add((byte)v); }
            // TIFF header: byte order, the value 42 and IFD0 at offset 8.
            t.AddRange(Encoding.ASCII.GetBytes("MM")); U16(42); U32(8);
            // IFD0 has one entry: tag 0x8825, type LONG, count 1, pointing to offset 26 (8 + 2 +
            // 12 + 4). The final 0 means no next IFD.
            U16(1); U16(0x8825); U16(4); U32(1); U32(26); U32(0);
            // Rational values follow the GPS IFD: 26 + 2-byte count + 7 entries × 12 + 4-byte next
            // pointer = 116.
            const int n = 7, dados = 26 + 2 + n * 12 + 4;
            U16(n);
            // GPS tags 1–4 are the latitude ref "S", the latitude as 3 rationals, the longitude
            // ref "W" and the longitude, with each rational triple taking 24 bytes. Short ASCII
            // values sit inline, padded to 4 bytes.
            U16(1); U16(2); U32(2); t.Add((byte)'S'); t.Add(0); U16(0);
            U16(2); U16(5); U32(3); U32(dados);
            U16(3); U16(2); U32(2); t.Add((byte)'W'); t.Add(0); U16(0);
            U16(4); U16(5); U32(3); U32(dados + 24);
            // Tag 5 is the altitude ref 0, above sea level; tag 6 is the altitude and tag 17 the
            // image direction, one rational each, 8 bytes apart.
            U16(5); U16(1); U32(1); t.Add(0); t.Add(0); U16(0);
            U16(6); U16(5); U32(1); U32(dados + 48);
            U16(17); U16(5); U32(1); U32(dados + 56);
            U32(0);
            // The rationals in order: 29°30'36", 51°13' and 3000/100 = 30", altitude 125/2 = 62.5
            // m, direction 2705/10 = 270.5°.
            foreach (var (a, b) in new[] { (29L, 1L), (30L, 1L), (36L, 1L), (51L, 1L), (13L, 1L), (3000L, 100L), (125L, 2L), (2705L, 10L) }) { U32(a); U32(b); }
            var jpg = new List<byte> { 0xFF, 0xD8, 0xFF, 0xE1 };
            // The APP1 length counts its own 2 bytes, the 6-byte "Exif\0\0" and the TIFF block.
            int tam = 2 + 6 + t.Count;
            jpg.Add((byte)(tam >> 8)); jpg.Add((byte)tam);
            jpg.AddRange(Encoding.ASCII.GetBytes("Exif")); jpg.Add(0); jpg.Add(0);
            jpg.AddRange(t);
            jpg.AddRange(new byte[] { 0xFF, 0xDA, 0, 2, 0xFF, 0xD9 });
            string arq = Path.Combine(_pasta, "foto.jpg");
            File.WriteAllBytes(arq, jpg.ToArray());

            var gps = new FotoGps();
            Assert.True(ExifGps.TentarLer(arq, ref gps));
            // "S" and "W" make latitude and longitude negative.
            Assert.Equal(-(29 + 30 / 60.0 + 36 / 3600.0), gps.Lat, 9);
            Assert.Equal(-(51 + 13 / 60.0 + 30 / 3600.0), gps.Lon, 9);
            Assert.Equal(62.5, gps.Alt, 9);
            Assert.True(gps.TemRumo);
            Assert.Equal(270.5, gps.Rumo, 9);

            // A JPEG with no APP1 segment yields false.
            File.WriteAllBytes(arq, new byte[] { 0xFF, 0xD8, 0xFF, 0xDA, 0, 2 });
            Assert.False(ExifGps.TentarLer(arq, ref gps));
        }

        [Fact]
        public void TiledModel_GravaTilesetEGlbNoZip()
        {
            // Um triângulo em UTM 22S, com cor por vértice.
            var peca = new PecaMalha
            {
                Pos = new double[] { 500000, 6681214.648, 10, 500010, 6681214.648, 10, 500000, 6681224.648, 12 },
                Tri = new[] { 0, 1, 2 },
                Cor = new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255 }
            };
            string pasta = Path.Combine(_pasta, "modelo");
            // The asserts place the origin at -51°, the zone's central meridian where easting is
            // 500000, and at -30° latitude with height 10. Cor holds one RGB triple per vertex,
            // and no textures are passed.
            var r = TiledModel.Escrever(new List<PecaMalha> { peca }, 31982, new Dictionary<string, byte[]>(), pasta, null, CancellationToken.None);
            Assert.Equal(1, r.Tiles);
            Assert.Equal(1, r.Triangulos);
            Assert.Equal(-51.0, r.OrigemLon, 3);
            Assert.Equal(-30.0, r.OrigemLat, 3);
            Assert.Equal(10, r.OrigemH, 9);
            // The zip holds tileset.json, whose root transform is a 4×4 matrix of 16 numbers and
            // whose child points to tiles/t0.glb. The GLB starts with the binary glTF magic number
            // and version 2.
            using (var z = ZipFile.OpenRead(r.Zip))
            {
                var ts = JObject.Parse(new StreamReader(z.GetEntry("tileset.json").Open()).ReadToEnd());
                Assert.Equal("tiles/t0.glb", (string)ts["root"]["children"][0]["content"]["uri"]);
                Assert.Equal(16, ((JArray)ts["root"]["transform"]).Count);
                var glb = new BinaryReader(z.GetEntry("tiles/t0.glb").Open());
                Assert.Equal(0x46546C67u, glb.ReadUInt32());
                Assert.Equal(2u, glb.ReadUInt32());
            }
        }
    }
}
