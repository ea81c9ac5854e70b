/*
 * Runs the GMTOUR, GMBUBBLES and GMFOTO paths against a fresh in-memory drawing and checks the
 * entities they plant on named layers. Inputs are built in code: JPEGs with a hand-made EXIF GPS
 * block, and a small paged E57 file with CRC-32C checksums. Private members of Comandos and
 * PaletaBolhas are reached by reflection, using one flag set for both static and instance members.
 * The GMFOTO test relies on Bubbles having first run the external indexer and set the static
 * Comandos fields that the palette reads. Messages the palette posts to the page are captured by
 * emitted objects that implement the raw WebView2 interfaces and write into the static Postado.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using GalmeRen.VelbeLia.Core.Formatos;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Ui;
using Microsoft.Web.WebView2.Core;
using Xunit;
using Comandos = GalmeRen.VelbeLia.ZWCAD.Comandos;

namespace GalmeRen.VelbeLia.Tests
{
    /// <summary>GMTOUR, GMBUBBLES e GMFOTO do ponto logo depois da licença: as páginas do visualizador e o leitor de E57.</summary>
    public class ComandosVisualizadorTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own uniquely named
        /// temporary folder, which Dispose deletes.
        /// </summary>
        private readonly string _pasta = Path.Combine(Path.GetTempPath(), "velbelia_visual_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Static and Instance are both included, so the same flags find static fields such as
        /// _e57Atual and instance methods such as PlantarMarcadores.
        /// </summary>
        private const BindingFlags Privado = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

        public ComandosVisualizadorTests()
        {
            Directory.CreateDirectory(_pasta);
            // Drains any queued command-line text, so the prompt reads only what this test sends.
            while (LinhaDeComando.TentarLer(out _)) { }
        }

        /// <summary>
        /// Cleanup errors are swallowed; a file still locked leaves the folder behind rather than
        /// failing the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_pasta, true); } catch { } }

        private static Document AbrirDesenho()
        {
            DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
            // The random file name keeps the documents opened by different tests from clashing in
            // the shared document collection.
            Document doc = docs.Adicionar(new Database(true, false), "Desenho" + Guid.NewGuid().ToString("N") + ".dwg");
            docs.MdiActiveDocument = doc;
            // Stores the georeference, EPSG 31982, in the drawing under a document lock; the
            // commands project photo and station positions into that system.
            using (doc.LockDocument()) XDataHelper.GravarGeoref(new GeorefTransform { Epsg = 31982 });
            return doc;
        }

        private static List<Entity> NaCamada(Database db, string camada)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Only model space is scanned, and the layer name must match exactly.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                return ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).Where(e => e.Layer == camada).ToList();
            }
        }

        /// <summary>
        /// alvo may be null for a static method; errors thrown inside arrive wrapped in
        /// TargetInvocationException, and a wrong name fails with a null reference.
        /// </summary>
        private static object Rodar(object alvo, string metodo, params object[] args) =>
            typeof(Comandos).GetMethod(metodo, Privado).Invoke(alvo, args);

        /// <summary>
        /// A solid-colour JPEG with no EXIF, so it carries no position.
        /// </summary>
        private static byte[] Jpeg(int w, int h)
        {
            using (var bmp = new Bitmap(w, h))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.SteelBlue);
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        // Foto JPEG com o GPS no EXIF (APP1 logo depois do SOI): latitude, longitude e rumo.
        private static byte[] FotoComGps(double lat, double lon, double rumo)
        {
            // "II" marks the TIFF block as little-endian, so every U16 and U32 below writes its
            // low byte first.
            var t = new List<byte> { (byte)'I', (byte)'I' };
            void U16(int v) { t.Add((byte)v); t.Add((byte)(v >> 8)); }
            void U32(long v) { U16((int)(v & 0xFFFF)); U16((int)(v >> 16)); }
            // An ASCII entry: type 2, count 2, with the letter and its NUL stored inline in the
            // 4-byte value field.
            void Ascii(int tag, char c) { U16(tag); U16(2); U32(2); t.AddRange(new byte[] { (byte)c, 0, 0, 0 }); }
            // A RATIONAL entry (type 5) with n values stored at offset onde, counted from the
            // start of the TIFF header.
            void Racional(int tag, int n, int onde) { U16(tag); U16(5); U32(n); U32(onde); }
            // IFD0 (em 8) só com o ponteiro do GPS; IFD do GPS em 26, com os racionais em 92.
            U16(42); U32(8); U16(1); U16(0x8825); U16(4); U32(1); U32(26); U32(0);
            // The GPS IFD has five entries: tags 1 and 2 for latitude, 3 and 4 for longitude, 17
            // for bearing. Offsets: the 8-byte header, then IFD0 at 8 takes 2+12+4=18 bytes, so
            // the GPS IFD starts at 26. It takes 2+5·12+4=66 bytes, so data starts at 92: latitude
            // uses 24 bytes up to 116, longitude up to 140, bearing at 140.
            U16(5); Ascii(1, lat < 0 ? 'S' : 'N'); Racional(2, 3, 92); Ascii(3, lon < 0 ? 'W' : 'E'); Racional(4, 3, 116); Racional(17, 1, 140); U32(0);
            foreach (double v in new[] { Math.Abs(lat), Math.Abs(lon) })
            { U32((long)v); U32(1); U32((long)(v * 60 % 60)); U32(1); U32((long)Math.Round(v * 3600 % 60 * 10000)); U32(10000); }
            // Bearing in hundredths: 90 becomes 9000/100.
            U32((long)(rumo * 100)); U32(100);
            byte[] jpg = Jpeg(64, 32);
            // The APP1 length is big-endian and counts its own 2 bytes plus the 6-byte "Exif\0\0"
            // header, hence t.Count + 8.
            var app1 = new List<byte> { 0xFF, 0xE1, (byte)((t.Count + 8) >> 8), (byte)(t.Count + 8) };
            app1.AddRange(Encoding.ASCII.GetBytes("Exif\0\0")); app1.AddRange(t);
            // The segment goes right after the 2-byte SOI marker, ahead of the encoder's own
            // segments.
            return jpg.Take(2).Concat(app1).Concat(jpg.Skip(2)).ToArray();
        }

        [Fact]
        public void GmTour_FotosComGpsViramBolhasLaranjaEAPaletaAbre()
        {
            Document doc = AbrirDesenho();
            // Duas fotos 360° na zona 22S: (-29.7, -51.1) fica em E 490 326,35 N 6 714 452,14 (SIRGAS 2000 / UTM 22S).
            File.WriteAllBytes(Path.Combine(_pasta, "tour_F1.jpg"), FotoComGps(-29.7, -51.1, 90));
            // 0.0001° further south is roughly 11 m, which the distance check between the two
            // bubbles expects.
            File.WriteAllBytes(Path.Combine(_pasta, "tour_F2.jpg"), FotoComGps(-29.7001, -51.1, 180));
            // A photo without GPS must be skipped, so only two bubbles are expected from three
            // files.
            File.WriteAllBytes(Path.Combine(_pasta, "sem_gps.jpg"), Jpeg(64, 32));
            string viewer = E57Externo.PastaViewer();
            Assert.True(File.Exists(Path.Combine(viewer, "tour.html")));

            var janelas = new List<string>();
            bool mapeou = TelaTeste.Rodar(() =>
            {
                // The form is filled in from timer ticks, on the UI message loop, while the
                // FormularioTour call is still running.
                using (var relogio = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    relogio.Tick += (s, e) =>
                    {
                        var form = System.Windows.Forms.Application.OpenForms.OfType<TourLocalForm>().FirstOrDefault(f => f.Visible);
                        if (form == null) return;
                        // The timer stops before clicking, so a later tick cannot click a second
                        // time.
                        relogio.Stop();
                        TelaTeste.Todos(form).OfType<TextBox>().First().Text = _pasta;
                        TelaTeste.Todos(form).OfType<Button>().Single(b => b.Text == "Mapear e abrir").PerformClick();
                    };
                    relogio.Start();
                    return (bool)Rodar(new Comandos(), "FormularioTour", doc, new GeorefTransform { Epsg = 31982 }, viewer);
                }
            }, "a janela do tour");
            Assert.True(mapeou);
            try
            {
                var bolhas = NaCamada(doc.Database, "Tour Virtual Local - Fotos");
                Assert.Equal(2, bolhas.Count);
                // Sorting by Y descending puts F1 first, since −29.7 lies north of −29.7001.
                var centro = bolhas.Select(b => b.GeometricExtents).Select(x => ((x.MinPoint.X + x.MaxPoint.X) / 2, (x.MinPoint.Y + x.MaxPoint.Y) / 2)).OrderByDescending(c => c.Item2).ToList();
                // Precision 1 compares to one decimal place, about 0.05 m.
                Assert.Equal(490326.35, centro[0].Item1, 1);
                Assert.Equal(6714452.14, centro[0].Item2, 1);
                Assert.InRange(centro[0].Item2 - centro[1].Item2, 10.9, 11.3);
                // Each bubble must carry the true colour (232, 130, 30).
                Assert.All(bolhas, b => Assert.Equal(Color.FromArgb(232, 130, 30).ToArgb(), b.Color.ColorValue.ToArgb()));
            }
            finally
            {
                // A paleta do tour abriu na primeira foto; fecha como o usuário, no X.
                Assert.Equal(1, TelaTeste.Rodar(() => System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Text == "GeoMunicípios — Tour Virtual Local").ToList()
                    .Select(f => { f.Close(); return 1; }).Sum(), "fechar o tour"));
            }
        }

        // Um E57 como um gravador simples o escreve: cabeçalho, uma foto esférica (blob JPEG) e os
        // pontos (vetor comprimido: X Y Z em double) de cada estação, o XML no fim; páginas de 1020 bytes + CRC-32C.
        internal static void GravarE57(string caminho, params (string nome, double x, double y, double z, double giro, double[][] pontos, byte[] foto)[] estacoes)
        {
            // L holds the logical bytes, without page checksums; the first 48 bytes are reserved
            // for the header, which is written last.
            var L = new MemoryStream();
            L.Write(new byte[48], 0, 48);
            // Maps a logical offset to a physical one, where each 1020 data bytes fill a 1024-byte
            // page; for example, 1500 maps to 1·1024 + 480 = 1504.
            long Fis(long l) => l / 1020 * 1024 + l % 1020;
            void U64(long v) => L.Write(BitConverter.GetBytes(v), 0, 8);
            // "R" with the invariant culture keeps each double round-trippable and dot-separated
            // in the XML.
            string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);
            var scans = new StringBuilder(); var imagens = new StringBuilder();
            for (int i = 0; i < estacoes.Length; i++)
            {
                var e = estacoes[i];
                // A rotation about Z by giro as a quaternion: for π/2, w and z both come out near
                // 0.7071.
                string pose = $"<pose type=\"Structure\"><rotation type=\"Structure\"><w type=\"Float\">{F(Math.Cos(e.giro / 2))}</w><x type=\"Float\">0</x><y type=\"Float\">0</y><z type=\"Float\">{F(Math.Sin(e.giro / 2))}</z></rotation>"
                    + $"<translation type=\"Structure\"><x type=\"Float\">{F(e.x)}</x><y type=\"Float\">{F(e.y)}</y><z type=\"Float\">{F(e.z)}</z></translation></pose>";
                byte[] jpg = e.foto;
                Size tam;
                using (var img = Image.FromStream(new MemoryStream(jpg))) tam = img.Size;
                // Blob section: id 0, 7 reserved bytes, then the section length, which is the
                // 16-byte header plus the JPEG.
                long blob = Fis(L.Position);
                L.WriteByte(0); L.Write(new byte[7], 0, 7); U64(16 + jpg.Length); L.Write(jpg, 0, jpg.Length);
                while (L.Position % 4 != 0) L.WriteByte(0);
                // Um bytestream por campo, cada valor logo após o anterior.
                var fluxos = Enumerable.Range(0, 3).Select(c => e.pontos.SelectMany(p => BitConverter.GetBytes(p[c])).ToList()).ToArray();
                // Cabeçalho da seção (id 1, comprimento, início dos pacotes, sem índice) e os pacotes de
                // dados, com até 700 bytes de cada bytestream: um valor pode ficar entre dois pacotes.
                long secao = L.Position;
                // The 32-byte section header is reserved here and filled in once the packets'
                // total size is known.
                L.Write(new byte[32], 0, 32);
                // Each field holds 400 doubles, or 3200 bytes, so slices start at 0, 700, …, 2800:
                // five packets, the last carrying 400 bytes per field.
                for (int ini = 0; fluxos.Any(f => ini < f.Count); ini += 700)
                {
                    // The clamps give an empty slice once a field runs out, so every packet still
                    // lists three buffers.
                    var partes = fluxos.Select(f => f.GetRange(Math.Min(ini, f.Count), Math.Max(0, Math.Min(700, f.Count - ini))).ToArray()).ToArray();
                    // 6 header bytes plus three 2-byte buffer lengths, padded to a multiple of 4;
                    // a full packet is 12 + 2100 = 2112, with no padding.
                    int bytes = 6 + 6 + partes.Sum(f => f.Length), pad = (4 - bytes % 4) % 4;
                    // Packet type 1 (data), flags 0, packet length minus one, and a buffer count
                    // of 3.
                    L.WriteByte(1); L.WriteByte(0); L.Write(BitConverter.GetBytes((ushort)(bytes + pad - 1)), 0, 2); L.Write(BitConverter.GetBytes((ushort)3), 0, 2);
                    foreach (var f in partes) L.Write(BitConverter.GetBytes((ushort)f.Length), 0, 2);
                    foreach (var f in partes) L.Write(f, 0, f.Length);
                    L.Write(new byte[pad], 0, pad);
                }
                long fim = L.Position;
                L.Position = secao;
                // Backfills the section header: id 1, section length, the physical offset of the
                // first packet, and 0 for the index.
                L.WriteByte(1); L.Write(new byte[7], 0, 7); U64(fim - secao); U64(Fis(secao + 32)); U64(0);
                L.Position = fim;
                scans.Append($"<vectorChild type=\"Structure\"><guid type=\"String\">scan-{i}</guid><name type=\"String\">{e.nome}</name>{pose}"
                    + $"<points type=\"CompressedVector\" fileOffset=\"{Fis(secao)}\" recordCount=\"{e.pontos.Length}\"><prototype type=\"Structure\">"
                    + $"<cartesianX type=\"Float\"/><cartesianY type=\"Float\"/><cartesianZ type=\"Float\"/></prototype><codecs type=\"Vector\" allowHeterogeneousChildren=\"1\"/></points></vectorChild>");
                imagens.Append($"<vectorChild type=\"Structure\"><guid type=\"String\">img-{i}</guid><name type=\"String\">{e.nome}</name><associatedData3DGuid type=\"String\">scan-{i}</associatedData3DGuid>{pose}"
                    + $"<sphericalRepresentation type=\"Structure\"><jpegImage type=\"Blob\" fileOffset=\"{blob}\" length=\"{jpg.Length}\"/><imageWidth type=\"Integer\">{tam.Width}</imageWidth><imageHeight type=\"Integer\">{tam.Height}</imageHeight>"
                    + $"<pixelWidth type=\"Float\">{F(2 * Math.PI / tam.Width)}</pixelWidth><pixelHeight type=\"Float\">{F(Math.PI / tam.Height)}</pixelHeight></sphericalRepresentation></vectorChild>");
            }
            byte[] xml = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><e57Root type=\"Structure\" xmlns=\"http://www.astm.org/COMMIT/E57/2010-e57-v1.0\">"
                + "<formatName type=\"String\">ASTM E57 3D Imaging Data File</formatName><guid type=\"String\">teste</guid><versionMajor type=\"Integer\">1</versionMajor><versionMinor type=\"Integer\">0</versionMinor>"
                + $"<data3D type=\"Vector\" allowHeterogeneousChildren=\"1\">{scans}</data3D><images2D type=\"Vector\" allowHeterogeneousChildren=\"1\">{imagens}</images2D></e57Root>");
            // The XML's physical offset is taken before writing, because the header must point to
            // it.
            long xmlFis = Fis(L.Position);
            L.Write(xml, 0, xml.Length);
            // Rounds up: a logical length of 2041 needs 3 pages.
            long paginas = (L.Length + 1019) / 1020;
            L.Position = 0;
            L.Write(Encoding.ASCII.GetBytes("ASTM-E57"), 0, 8); L.Write(BitConverter.GetBytes(1), 0, 4); L.Write(BitConverter.GetBytes(0), 0, 4);
            // File length, XML offset and XML length, then the 1024-byte page size; the file
            // length is physical, and so covers whole pages.
            U64(paginas * 1024); U64(xmlFis); U64(xml.Length); U64(1024);
            byte[] logico = L.ToArray();
            using (var f = File.Create(caminho))
                for (long p = 0; p < paginas; p++)
                {
                    var pagina = new byte[1024];
                    // The last page is copied only as far as the data goes and stays zero-filled
                    // after that.
                    Array.Copy(logico, p * 1020, pagina, 0, Math.Min(1020, logico.Length - p * 1020));
                    uint crc = 0xFFFFFFFF;
                    for (int k = 0; k < 1020; k++)
                    {
                        crc ^= pagina[k];
                        // CRC-32C (Castagnoli), in reflected form: the mask is all ones only when
                        // the low bit is set, so the polynomial is XORed in just then.
                        for (int b = 0; b < 8; b++) crc = (crc >> 1) ^ (0x82F63B78 & (uint)-(int)(crc & 1));
                    }
                    crc = ~crc;
                    // The complemented CRC is stored big-endian in the 4 bytes that follow the
                    // 1020 data bytes.
                    for (int b = 0; b < 4; b++) pagina[1020 + b] = (byte)(crc >> (24 - 8 * b));
                    f.Write(pagina, 0, 1024);
                }
        }

        // Duas estações com panorama; a segunda girada 90°.
        private static readonly double[][] Pontos = Enumerable.Range(0, 400).Select(k => new[] { 2 + k * 0.01, -1 + k * 0.005, k * 0.002 - 1.5 }).ToArray();

        private string GravarDuasEstacoes()
        {
            string e57 = Path.Combine(_pasta, "levantamento.e57");
            // Both stations share the same points and 2:1 panoramas; only their poses differ, and
            // the second is turned π/2.
            GravarE57(e57, ("Estação 1", 480010, 6670020, 1.5, 0, Pontos, Jpeg(128, 64)), ("Estação 2", 480030, 6670025, 1.6, Math.PI / 2, Pontos, Jpeg(128, 64)));
            return e57;
        }

        // O que o GMBUBBLES faz depois da licença: o visualizador ao lado do plug-in, o índice do E57
        // pelo leitor externo, a cena guardada para o GMFOTO e as bolhas plantadas.
        private string Bubbles(Document doc, string e57)
        {
            string viewer = E57Externo.PastaViewer(), dados = Path.Combine(_pasta, "dados");
            // The viewer folder next to the plug-in must ship bubble.html.
            Assert.True(File.Exists(Path.Combine(viewer, "bubble.html")));
            string erro = null;
            // When the reader is not available, the reason left in erro becomes the assertion
            // message.
            Assert.True(E57Externo.Disponivel(ref erro), erro);
            E57Externo.Index(e57, dados, CancellationToken.None, 60000);
            // These static fields are set directly, since the command's own path is skipped;
            // GMFOTO reads them later.
            typeof(Comandos).GetField("_e57Atual", Privado).SetValue(null, e57);
            typeof(Comandos).GetField("_dataAtual", Privado).SetValue(null, dados);
            typeof(Comandos).GetField("_viewerAtual", Privado).SetValue(null, viewer);
            // PlantarMarcadores returns the number of bubbles planted from the manifest, which
            // must be one per station.
            Assert.Equal(2, (int)Rodar(new Comandos(), "PlantarMarcadores", doc, Path.Combine(dados, "manifest.json")));
            return dados;
        }

        [Fact]
        public void GmBubbles_DuasEstacoesDoE57ViramDuasBolhasNasEstacoes()
        {
            Document doc = AbrirDesenho();
            Bubbles(doc, GravarDuasEstacoes());

            var bolhas = NaCamada(doc.Database, "Fotos (Bubbles E57)").Select(b => b.GeometricExtents).ToList();
            Assert.Equal(2, bolhas.Count);
            // Sorting by X puts station 1 (480010) before station 2 (480030); the centres include
            // Z, so heights are checked too.
            var centros = bolhas.Select(x => new[] { (x.MinPoint.X + x.MaxPoint.X) / 2, (x.MinPoint.Y + x.MaxPoint.Y) / 2, (x.MinPoint.Z + x.MaxPoint.Z) / 2 }).OrderBy(c => c[0]).ToList();
            Assert.Equal(new[] { 480010, 6670020, 1.5 }, centros[0].Select(v => Math.Round(v, 3)));
            Assert.Equal(new[] { 480030, 6670025, 1.6 }, centros[1].Select(v => Math.Round(v, 3)));
        }

        // Um objeto das interfaces nativas do WebView2 (de interop embutido: não se implementam no C#),
        // nascido aqui: o que devolve texto devolve o texto dado, o que devolve uma delas, o próprio
        // objeto; o resto, o vazio. O que se posta à página fica em Postado.
        public static string Postado;
        private static object Nativo(string texto, params string[] interfaces)
        {
            // The raw interface types are looked up by name in the WebView2 assembly.
            Type[] tipos = interfaces.Select(n => typeof(CoreWebView2).Assembly.GetType("Microsoft.Web.WebView2.Core.Raw." + n)).ToArray();
            TypeBuilder tb = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Nativo"), AssemblyBuilderAccess.Run)
                .DefineDynamicModule("m").DefineType("Nativo", TypeAttributes.Public, typeof(object), tipos);
            foreach (Type i in tipos)
                foreach (MethodInfo m in i.GetMethods())
                {
                    // Each method becomes a private explicit implementation named
                    // Interface.Method, bound to its interface method by DefineMethodOverride.
                    var mb = tb.DefineMethod(i.Name + "." + m.Name, MethodAttributes.Private | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.NewSlot,
                        m.ReturnType, m.GetParameters().Select(p => p.ParameterType).ToArray());
                    ILGenerator il = mb.GetILGenerator();
                    // Argument 1 of PostWebMessageAsString is the posted text; it is stored in the
                    // static Postado before returning.
                    if (m.Name == "PostWebMessageAsString") { il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Stsfld, typeof(ComandosVisualizadorTests).GetField(nameof(Postado))); }
                    if (m.ReturnType == typeof(string)) il.Emit(OpCodes.Ldstr, texto);
                    else if (tipos.Contains(m.ReturnType)) il.Emit(OpCodes.Ldarg_0);
                    else if (m.ReturnType != typeof(void)) il.Emit(OpCodes.Ldloc, il.DeclareLocal(m.ReturnType));
                    il.Emit(OpCodes.Ret);
                    tb.DefineMethodOverride(mb, m);
                }
            return Activator.CreateInstance(tb.CreateType());
        }

        /// <summary>
        /// Calls the non-public constructor that wraps the given native object.
        /// </summary>
        private static object Criar(Type t, object nativo) => Activator.CreateInstance(t, Privado, null, new[] { nativo }, null);

        [Fact]
        public void GmFoto_BolhaClicadaAbreAPaletaQuePedeANuvemDelaEAvisaAPagina()
        {
            Document doc = AbrirDesenho();
            string dados = Bubbles(doc, GravarDuasEstacoes());
            // The larger X belongs to station 2, which is index 1 in the E57 file.
            var segunda = NaCamada(doc.Database, "Fotos (Bubbles E57)").OrderBy(b => b.GeometricExtents.MinPoint.X).Last();

            // O clique na bolha (a sua alça no prompt); a página, aberta na bolha da paleta, pede a
            // sua nuvem, e a resposta vai ao navegador (sem runtime aqui: um de interop nascido no teste).
            doc.SendStringToExecute(segunda.Handle + "\n", false, false, false);
            // Cleared first, so the wait loop reacts only to the reply to this request.
            Postado = null;
            TelaTeste.Rodar(() =>
            {
                Rodar(new Comandos(), "AbrirFotoLoop", doc);
                var paleta = System.Windows.Forms.Application.OpenForms.OfType<PaletaBolhas>().Single();
                var navegador = new Microsoft.Web.WebView2.WinForms.WebView2();
                // The emitted object implements both the controller and the core interfaces and
                // returns itself for either, so the control's CoreWebView2 resolves to the same
                // object.
                typeof(Microsoft.Web.WebView2.WinForms.WebView2).GetField("_coreWebView2Controller", Privado)
                    .SetValue(navegador, Criar(typeof(CoreWebView2Controller), Nativo("", "ICoreWebView2Controller", "ICoreWebView2")));
                typeof(PaletaBolhas).GetField("_navegador", Privado).SetValue(paleta, navegador);
                // With _pronto set, the palette treats the page as loaded and posts replies to it.
                typeof(PaletaBolhas).GetField("_pronto", Privado).SetValue(paleta, true);
                int bolha = (int)typeof(PaletaBolhas).GetField("_bubbleInicial", Privado).GetValue(paleta);
                typeof(PaletaBolhas).GetMethod("AoReceberMensagem", Privado).Invoke(paleta, new[] { null,
                    Criar(typeof(CoreWebView2WebMessageReceivedEventArgs), Nativo("{\"tipo\":\"need-cloud\",\"indice\":" + bolha + "}", "ICoreWebView2WebMessageReceivedEventArgs")) });
                // The reply arrives later, so the message loop is pumped for up to 30 seconds
                // until something is posted.
                for (var limite = DateTime.UtcNow.AddSeconds(30); Postado == null && DateTime.UtcNow < limite;) System.Windows.Forms.Application.DoEvents();
                paleta.Close();
                return 0;
            }, "a paleta das bolhas");

            // The cloud for bubble index 1 must be written into the data folder, next to the
            // index.
            Assert.True(File.Exists(Path.Combine(dados, "cloud_1.bin")));
            Assert.Equal("{\"tipo\":\"cloud-pronto\",\"indice\":1,\"ok\":true}", Postado);
        }
    }
}
