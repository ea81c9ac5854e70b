/*
 * Turns a textured OBJ into SubDMesh entities with packed photo atlases, in two phases. Preparar
 * runs outside the drawing: it reads offsets and mesh groups, keeps the non-degenerate triangles
 * whose centroid passes the box and polygon filters, and crops each group's texture to the UV
 * extent of its kept faces. It then shelf-packs the crops into JPEG atlases 4096 px wide and
 * builds Peca pieces with drawing coordinates and atlas-relative UVs. Inserir writes those pieces
 * into model space in time-limited batches, advancing a position the caller holds. The Preparada
 * object carries pieces, counts and timings between the two phases and across Inserir calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using GraphicsInterface = Autodesk.AutoCAD.GraphicsInterface;
using CoreGeo = GalmeRen.VelbeLia.Core.Georef;
using CoreMod = GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    // Importa a malha texturizada de um OBJ como SubDMesh. Cada grupo troca a textura inteira pelo
    // recorte que cobre os UVs das faces usadas (+16 px). Os recortes vão juntos para atlas JPG de
    // 4096 px de largura, e o U/V é regravado relativo ao atlas.
    public static class MalhaFoto
    {
        public const string PrefixoMaterial = "GeoMun_Foto_";
        /// <summary>
        /// Face cap per piece, read once from GM_FOTO_FACES; a missing, unparsable, zero or
        /// negative value gives 5000. Inserir also uses it to pick its default batch size.
        /// </summary>
        private static readonly int MaxFaces = int.TryParse(
            Environment.GetEnvironmentVariable("GM_FOTO_FACES"), out var faces) && faces > 0 ? faces : 5000;
        /// <summary>
        /// Any value other than "0", including an unset variable, lets groups that share an atlas
        /// be merged into the same pieces.
        /// </summary>
        private static readonly bool Juntar = Environment.GetEnvironmentVariable("GM_FOTO_JUNTAR") != "0";
        private const int LarguraAtlas = 4096;
        /// <summary>
        /// Pixels added on each side of a group's UV extent before cropping, clamped at the image
        /// edges.
        /// </summary>
        private const int Margem = 16;
        // Fator de brilho aplicado na montagem do atlas (GM_FOTO_BRILHO); 1.2 por padrão.
        internal static readonly double Brilho = double.TryParse(Environment.GetEnvironmentVariable("GM_FOTO_BRILHO"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var brilho) && brilho > 0 ? brilho : 1.20;
        // Caminho absoluto das imagens no material: desligado.
        private const bool CaminhoAbsoluto = false;

        /// <summary>
        /// Result of Preparar and running state for Inserir. Atlas holds the saved JPEG paths in
        /// atlas-index order, and Peca.Atlas and the material names index into it. The timing
        /// fields keep accumulating across batches.
        /// </summary>
        public class Preparada
        {
            public string Chave;
            public readonly List<string> Atlas = new List<string>();
            public int Faces, Vertices, Grupos, Recortes, FacesForaDaAoi, Degeneradas;
            public readonly List<Peca> Pecas = new List<Peca>();
            // diagnóstico de orçamento
            public long MsLer, MsAtlas, AtlasBytes, MsCad, TCommit;
            public double MsSet, MsAnexar, MsUv;   // tempos por etapa da gravação no CAD
            public double MsPorPeca;               // média da gravação no CAD, para calcular o lote
            public int Lotes;
        }
        /// <summary>
        /// One SubDMesh to create. Pts and Uv are parallel, with one UV per vertex, and Faces
        /// indexes into both.
        /// </summary>
        public class Peca
        {
            public int Atlas;
            public Point3d[] Pts;   // em coordenada de desenho
            public int[] Faces;     // lista da SubDMesh: 3 e os 3 índices por face
            public Point3d[] Uv;    // U/V no atlas
            public int NFaces;
        }

        // Teste TEX (GEODIAG3): o atlas da área do teste, pela poligonal se houver; os deslocamentos
        // vêm do .txt ao lado do OBJ, lidos por Preparar.
        public static Preparada PrepararAtlas(string obj, double offX, double offY, double offZ, CoreMod.Bbox area,
            int limite, string pastaAtlas, int epsg, IReadOnlyList<Point2d> poligono)
            => Preparar(obj, new CoreGeo.GeorefTransform { Epsg = epsg }, poligono, area, pastaAtlas, "teste");

        // poligono/recorte: decidem quais faces saem; vazios, a malha inteira. Os atlas são gravados em pastaAtlas.
        // poligono: as FACES cujo centro está fora da AOI saem; as de dentro ficam inteiras, mesmo que cruzem a borda.
        // recorte: só as faces cujo centro cai dentro da caixa.
        public static Preparada Preparar(string obj, CoreGeo.GeorefTransform georef,
            IReadOnlyList<Point2d> poligono, CoreMod.Bbox recorte, string pastaAtlas, string chave)
        {
            // One stopwatch times both phases: MsLer is read after parsing, and MsAtlas is the
            // remainder at the end.
            var t = System.Diagnostics.Stopwatch.StartNew();
            double offX = 0, offY = 0, offZ = 0;
            var inv = CultureInfo.InvariantCulture;
            var ob = Path.ChangeExtension(obj, ".txt");
            // Values start after the nine-character prefix and are parsed with the invariant
            // culture. A repeated key overrides the earlier one, and without the .txt file all
            // offsets stay 0.
            if (File.Exists(ob)) foreach (var L in File.ReadAllLines(ob))
            {
                if (L.StartsWith("offset_x=")) offX = double.Parse(L.Substring(9), inv);
                if (L.StartsWith("offset_y=")) offY = double.Parse(L.Substring(9), inv);
                if (L.StartsWith("offset_z=")) offZ = double.Parse(L.Substring(9), inv);
            }

            var grupos = GalmeRen.VelbeLia.Core.Malha.ObjLeitor.Ler(obj);
            var pr = new Preparada { Chave = chave, MsLer = t.ElapsedMilliseconds };
            // A polygon with fewer than three points cannot enclose an area, so it is treated as
            // absent.
            if (!(poligono != null && poligono.Count >= 3)) poligono = null;
            var selecao = new List<(GalmeRen.VelbeLia.Core.Malha.GrupoMalha G, List<int> Faces, Recorte Rec)>();
            // Dimensões das texturas, por arquivo.
            var dim = new Dictionary<string, Size>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in grupos)
            {
                // Groups without faces, UVs or an existing texture file are skipped and do not
                // count as degenerate or outside the AOI.
                if (g.TotalFaces == 0 || g.Uvs == null || string.IsNullOrEmpty(g.Textura) || !File.Exists(g.Textura)) continue;
                var faces = new List<int>();
                // Bounds start inverted so that the first kept vertex sets both min and max.
                double uMin = 1, vMin = 1, uMax = 0, vMax = 0;
                for (int f = 0; f < g.TotalFaces; f++)
                {
                    int i1 = g.Faces[f * 3], i2 = g.Faces[f * 3 + 1], i3 = g.Faces[f * 3 + 2];
                    if (i1 == i2 || i2 == i3 || i1 == i3) { pr.Degeneradas++; continue; }   // DropDegenerate
                    if (poligono != null || recorte != null)
                    {
                        // Centroid in world XY, with the offsets added so that it is in the same
                        // space as recorte and poligono; Z plays no part in the filter.
                        double cx = (g.Vertices[i1 * 3] + g.Vertices[i2 * 3] + g.Vertices[i3 * 3]) / 3 + offX,
                               cy = (g.Vertices[i1 * 3 + 1] + g.Vertices[i2 * 3 + 1] + g.Vertices[i3 * 3 + 1]) / 3 + offY;
                        // The box is half-open, min inclusive and max exclusive, so a centroid on
                        // a shared edge falls in only one of two adjacent boxes.
                        if (recorte != null && (cx < recorte.MinX || cx >= recorte.MaxX || cy < recorte.MinY || cy >= recorte.MaxY)) { pr.FacesForaDaAoi++; continue; }
                        if (poligono != null && !Dentro(poligono, cx, cy)) { pr.FacesForaDaAoi++; continue; }
                    }
                    faces.Add(f);
                    foreach (var i in new[] { i1, i2, i3 })
                    {
                        // UVs are clamped to [0,1] here and again when the final UVs are computed,
                        // so crop and mapping agree.
                        double u = Math.Max(0, Math.Min(1, g.Uvs[i * 2])), v = Math.Max(0, Math.Min(1, g.Uvs[i * 2 + 1]));
                        if (u < uMin) uMin = u; if (u > uMax) uMax = u;
                        if (v < vMin) vMin = v; if (v > vMax) vMax = v;
                    }
                }
                if (faces.Count == 0) continue;
                // Each texture path (case-insensitive) is opened once only to read its size; the
                // size is reused for later groups and for the UV mapping.
                if (!dim.TryGetValue(g.Textura, out var sz)) using (var im = System.Drawing.Image.FromFile(g.Textura)) dim[g.Textura] = sz = im.Size;
                // Example: a 2048 px wide texture with u from 0.25 to 0.5 gives x0 = 512 - 16 =
                // 496 and x1 = 1024 + 16 = 1040, a crop 544 px wide. V is scaled directly to rows,
                // without flipping.
                int x0 = Math.Max(0, (int)Math.Floor(uMin * sz.Width) - Margem), x1 = Math.Min(sz.Width, (int)Math.Ceiling(uMax * sz.Width) + Margem);
                int y0 = Math.Max(0, (int)Math.Floor(vMin * sz.Height) - Margem), y1 = Math.Min(sz.Height, (int)Math.Ceiling(vMax * sz.Height) + Margem);
                selecao.Add((g, faces, new Recorte { Imagem = g.Textura,
                    Px = new Rectangle(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0)) }));
            }
            // Null means no group had a usable face after filtering; no atlas is written.
            if (selecao.Count == 0) return null;
            pr.Grupos = selecao.Count;

            // Atlas: recortes em ordem de altura, em fileiras de até 4096 px; o que não cabe abre outro atlas.
            var recortes = selecao.Select(x => x.Rec).OrderByDescending(x => x.Px.Height).ToList();
            // alts[a] is the lowest used row bottom of atlas a, which later gives that atlas's
            // bitmap height. The seeded 0 belongs to atlas 0.
            var alts = new List<int>();
            // atual is the current atlas, (ax, ay) the next free slot, and h2 the height of the
            // current row, which is its first and tallest crop because of the sort.
            int atual = 0, ax = 0, ay = 0, h2 = 0;
            alts.Add(0);
            foreach (var s in recortes)
            {
                // A crop wider than the atlas is placed and drawn with width 4096, squeezed
                // horizontally, and its U is scaled to match.
                int w = Math.Min(s.Px.Width, LarguraAtlas), h = s.Px.Height;
                // Row break: the next row starts below the tallest crop of the current one.
                if (ax + w > LarguraAtlas) { ay += h2; ax = 0; h2 = 0; }
                // Example: after a 3000 px row, a 2000 px crop that needs a new row gives 3000 +
                // 2000 > 4096, so it opens atlas atual+1 at (0,0).
                if (ay + h > LarguraAtlas) { atual++; alts.Add(0); ax = 0; ay = 0; h2 = 0; }
                s.Atlas = atual;
                s.Destino = new Point(ax, ay);
                ax += w; h2 = Math.Max(h2, h);
                alts[atual] = Math.Max(alts[atual], ay + h);
            }

            Directory.CreateDirectory(pastaAtlas);
            var cache = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var jpg = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                var ep = new EncoderParameters(1);
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
                for (int a = 0; a <= atual; a++)
                {
                    // Height rounded up to a multiple of 4, at least 4. Example: alts 1001 gives
                    // 1004.
                    int alto = Math.Max(4, (alts[a] + 3) / 4 * 4);
                    using (var bmp = new Bitmap(LarguraAtlas, alto, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                    {
                        using (var gr = Graphics.FromImage(bmp))
                        using (var atributos = Brilho == 1 ? null : new ImageAttributes())
                        {
                            gr.Clear(System.Drawing.Color.Gray);   // sobra da última fileira, longe dos UVs
                            // Vizinho mais próximo e meio pixel de deslocamento: o recorte é copiado pixel a pixel.
                            gr.InterpolationMode = InterpolationMode.NearestNeighbor;
                            gr.PixelOffsetMode = PixelOffsetMode.Half;
                            if (atributos != null)
                            {   // o brilho entra uma vez, na montagem do atlas
                                float b = (float)Brilho;
                                // Scales R, G and B by the brightness factor and leaves alpha
                                // unchanged. With Brilho equal to 1 no attributes are created and
                                // crops are drawn unchanged.
                                atributos.SetColorMatrix(new ColorMatrix(new[] {
                                    new[] { b, 0f, 0f, 0f, 0f }, new[] { 0f, b, 0f, 0f, 0f }, new[] { 0f, 0f, b, 0f, 0f },
                                    new[] { 0f, 0f, 0f, 1f, 0f }, new[] { 0f, 0f, 0f, 0f, 1f } }));
                            }
                            // Source bitmaps are loaded once per path and kept across all atlases,
                            // because several crops can come from the same texture.
                            foreach (var s in recortes.Where(x => x.Atlas == a))
                            {
                                if (!cache.TryGetValue(s.Imagem, out var src)) cache[s.Imagem] = src = new Bitmap(s.Imagem);
                                // Three corner points, not a rectangle: libgdiplus (Mono) ignores a scale on one
                                // axis only when given a destination rectangle.
                                gr.DrawImage(src, new[] { s.Destino, new Point(s.Destino.X + Math.Min(s.Px.Width, LarguraAtlas), s.Destino.Y), new Point(s.Destino.X, s.Destino.Y + s.Px.Height) },
                                             s.Px, GraphicsUnit.Pixel, atributos);
                            }
                        }

                        // The file is named chave_NN.jpg inside pastaAtlas, and the path that
                        // DestinoLivre returns is the one saved and recorded in Atlas.
                        var destino = RecorteLocal.DestinoLivre(Path.Combine(pastaAtlas, chave + "_" + a.ToString("00") + ".jpg"));
                        bmp.Save(destino, jpg, ep);
                        pr.Atlas.Add(destino);
                        pr.AtlasBytes += new FileInfo(destino).Length;
                    }
                }
            }
            finally { foreach (var b in cache.Values) b.Dispose(); }
            pr.Recortes = recortes.Count;
            // GM_FOTO_JUNTAR=0: cada grupo abre uma malha nova; senão as faces do atlas se juntam em malhas de até MaxFaces faces.
            foreach (var doAtlas in selecao.Select((u, i) => (u.G, u.Faces, u.Rec, i)).GroupBy(u => u.Rec.Atlas))
            {
                // Same rounding as the bitmap height, so V is normalised against the real atlas
                // height.
                double W = LarguraAtlas, H = Math.Max(4, (alts[doAtlas.Key] + 3) / 4 * 4);
                // Maps a (group, OBJ vertex) key to its index in the current piece; it is cleared
                // with each piece, so a vertex shared by two pieces is stored in both.
                var mapa = new Dictionary<long, int>();
                var pts = new List<Point3d>(); var uv = new List<Point3d>(); var fl = new List<int>();
                int nf = 0;
                // Flushes the current piece into pr.Pecas, adds its counts to the totals and
                // resets the buffers; it does nothing when no face is pending.
                void Fechar() { if (nf == 0) return; pr.Pecas.Add(new Peca { Atlas = doAtlas.Key, Pts = pts.ToArray(), Faces = fl.ToArray(), Uv = uv.ToArray(), NFaces = nf }); pr.Faces += nf; pr.Vertices += pts.Count; mapa.Clear(); pts.Clear(); uv.Clear(); fl.Clear(); nf = 0; }
                foreach (var (g, faces, rec, indice) in doAtlas)
                {
                    // With merging off, each group closes the previous piece, so pieces never mix
                    // groups.
                    if (!Juntar) Fechar();
                    var tam = dim[g.Textura];
                    foreach (var f in faces)
                    {
                        // Checked before each face, so no piece exceeds MaxFaces faces.
                        if (nf >= MaxFaces) Fechar();
                        fl.Add(3);
                        for (int k = 0; k < 3; k++)
                        {
                            int i = g.Faces[f * 3 + k];
                            // The selection index goes in the high 32 bits, so vertex 7 of group 0
                            // and vertex 7 of group 1 stay distinct points.
                            long chavePonto = ((long)indice << 32) | (uint)i;
                            if (!mapa.TryGetValue(chavePonto, out int at))
                            {
                                at = pts.Count; mapa[chavePonto] = at;
                                var pt = georef.MundoParaDesenho(g.Vertices[i * 3] + offX, g.Vertices[i * 3 + 1] + offY, g.Vertices[i * 3 + 2] + offZ);
                                pts.Add(new Point3d(pt.Item1, pt.Item2, pt.Item3));
                                double u = Math.Max(0, Math.Min(1, g.Uvs[i * 2])) * tam.Width, v = Math.Max(0, Math.Min(1, g.Uvs[i * 2 + 1])) * tam.Height;
                                // Example: crop X 496 drawn at atlas X 100, u pixel 614.4 gives lx
                                // = 100 + 118.4 = 218.4 and U = 218.4 / 4096 ≈ 0.053. For crops
                                // wider than 4096 the U offset is squeezed by the same ratio as
                                // the drawing.
                                double lx = rec.Destino.X + (u - rec.Px.X) * Math.Min(rec.Px.Width, LarguraAtlas) / rec.Px.Width, ly = rec.Destino.Y + (v - rec.Px.Y);
                                uv.Add(new Point3d(lx / W, ly / H, 0));
                            }
                            fl.Add(at);
                        }
                        nf++;
                    }
                }
                Fechar();
            }
            // Covers cropping, atlas encoding and piece building, with the OBJ read excluded.
            pr.MsAtlas = t.ElapsedMilliseconds - pr.MsLer;
            return pr;
        }

        /// <summary>
        /// Planar projection, clamped in both directions, with an identity transform: the
        /// per-vertex UVs drive the mapping.
        /// </summary>
        static GraphicsInterface.Mapper Mapeador() => new GraphicsInterface.Mapper(GraphicsInterface.Projection.Planar, GraphicsInterface.Tiling.Clamp,
            GraphicsInterface.Tiling.Clamp, GraphicsInterface.AutoTransform.InheritAutoTransform, Matrix3d.Identity);

        // Material com a imagem do atlas no difuso, sem autoiluminação nem reflexo, nas duas faces.
        static ObjectId Material(Transaction tr, Database db, string nome, string caminhoImagem)
        {
            // A material with this name is reused as it is, image included; only a new one gets
            // the atlas image and the settings below.
            var dict = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForRead);
            if (dict.Contains(nome)) return dict.GetAt(nome);
            var m = new Material { Name = nome };
            dict.UpgradeOpen();
            var id = dict.SetAt(nome, m);
            tr.AddNewlyCreatedDBObject(m, true);
            var mapa = TexturaTeste.ConstruirMap(
                new GraphicsInterface.ImageFileTexture { SourceFileName = caminhoImagem }, caminhoImagem, Mapeador());
            m.Diffuse = new GraphicsInterface.MaterialDiffuseComponent(
                new GraphicsInterface.MaterialColor(GraphicsInterface.Method.Override, 1.0, new EntityColor(255, 255, 255)), mapa);
            m.SelfIllumination = 0.0;
            m.Reflectivity = 0.0;
            // especular zerado
            try
            {
                // Assigning the specular component can throw; the material is then kept without
                // it.
                m.Specular = new GraphicsInterface.MaterialSpecularComponent(
                    new GraphicsInterface.MaterialColor(GraphicsInterface.Method.Override, 0.0, new EntityColor(0, 0, 0)), new GraphicsInterface.MaterialMap(), 0);
            }
            catch { /* versões sem o campo */ }
            m.TwoSided = true;
            return id;
        }

        // Grava as peças a partir de pos, num lote limitado pelo orçamento de tempo; avança pos e devolve quantas gravou.
        public static int Inserir(Preparada prep, string camada, Func<string, string> caminhoNoDesenho,
                                  ref int pos, long orcamentoMs, string grupo = null)
        {
            var t = System.Diagnostics.Stopwatch.StartNew();
            // Writes into the active document, locked for the duration of the transaction.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            int gravadas = 0;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                EntityFactory.GarantirCamada(tr, db, camada);
                var materiais = new ObjectId[prep.Atlas.Count];
                // Material names follow the atlas file index, so each piece's Atlas value picks
                // the matching material.
                for (int a = 0; a < prep.Atlas.Count; a++)
                    materiais[a] = Material(tr, db, PrefixoMaterial + prep.Chave + "_" + a.ToString("00"), caminhoNoDesenho(prep.Atlas[a]));
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                Group g = null;
                if (grupo != null)
                {
                    var dg = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
                    // An existing group with this name gets the new entities; otherwise a
                    // selectable group is created under that name.
                    if (dg.Contains(grupo)) g = (Group)tr.GetObject(dg.GetAt(grupo), OpenMode.ForWrite);
                    else
                    {
                        dg.UpgradeOpen();
                        g = new Group("Modelo 3D", true);
                        dg.SetAt(grupo, g);
                        tr.AddNewlyCreatedDBObject(g, true);
                    }
                }
                // Lote pelo tempo medido por peça; sem medida, 4 peças se as malhas forem grandes, senão 100.
                int tam = prep.MsPorPeca > 0 ? Math.Max(1, (int)(orcamentoMs / prep.MsPorPeca))
                          : (MaxFaces > 2000 ? 4 : 100);
                var crono = new System.Diagnostics.Stopwatch();
                // The first piece is always written; later ones stop at the batch size, at the
                // last piece or once two thirds of the budget have passed.
                while (pos < prep.Pecas.Count && gravadas < tam
                       && (gravadas == 0 || t.ElapsedMilliseconds < orcamentoMs * 2 / 3))
                {
                    var p = prep.Pecas[pos++];
                    var lista = new Autodesk.AutoCAD.Geometry.Int32Collection(p.Faces.Length);
                    foreach (int idx in p.Faces) lista.Add(idx);
                    var ent = new SubDMesh();
                    ent.SetDatabaseDefaults(db);
                    crono.Restart();
                    ent.SetSubDMesh(new Point3dCollection(p.Pts), lista, 0);   // 0 base = cage level
                    prep.MsSet += crono.Elapsed.TotalMilliseconds;
                    crono.Restart();
                    ms.AppendEntity(ent);
                    tr.AddNewlyCreatedDBObject(ent, true);
                    // If setting the layer throws, the entity keeps the layer set by
                    // SetDatabaseDefaults.
                    try { ent.Layer = camada; } catch { }
                    ent.MaterialId = materiais[p.Atlas];
                    prep.MsAnexar += crono.Elapsed.TotalMilliseconds;
                    crono.Restart();
                    // UVs are set after the mesh exists, one per vertex in Pts order.
                    ent.VertexTextureArray = new Point3dCollection(p.Uv);
                    prep.MsUv += crono.Elapsed.TotalMilliseconds;
                    // Appended after AddNewlyCreatedDBObject, when the entity already has its
                    // ObjectId.
                    g?.Append(ent.ObjectId);
                    gravadas++;
                }
                var ct = System.Diagnostics.Stopwatch.StartNew();
                // Commit time is recorded separately from the per-piece timings.
                tr.Commit();
                prep.TCommit += ct.ElapsedMilliseconds;
            }
            prep.MsCad += t.ElapsedMilliseconds;
            prep.Lotes++;
            // The average includes locking, material setup and commit, so the next batch size
            // reflects the whole cost of a call.
            if (gravadas > 0) prep.MsPorPeca = (double)t.Elapsed.TotalMilliseconds / gravadas;
            GalmeRen.VelbeLia.Core.Cronometro.Add("AutoCAD: inserir malha com foto", t.Elapsed.TotalMilliseconds,
                prep.Faces + " faces em " + prep.Pecas.Count + " malhas, " + prep.Atlas.Count + " atlas, " + prep.Lotes + " lote(s)");
            // The summary is logged only on the call that writes the last piece; AtlasBytes >> 20
            // gives whole megabytes.
            if (pos >= prep.Pecas.Count)
                Diag.M("MalhaFoto: " + prep.Chave + " -> " + prep.Pecas.Count + " malhas de ate " + MaxFaces + " faces, "
                     + prep.Faces + " faces, " + prep.Vertices + " vertices, " + prep.Grupos + " grupos em " + prep.Atlas.Count
                     + " atlas (" + (prep.AtlasBytes >> 20) + " MB) | fora da AOI " + prep.FacesForaDaAoi + ", degeneradas " + prep.Degeneradas
                     + " | fora do CAD: ler " + prep.MsLer + " ms, atlas+pecas " + prep.MsAtlas
                     + " ms | no CAD: " + prep.MsCad + " ms em " + prep.Lotes + " lote(s) (SetSubDMesh " + (long)prep.MsSet
                     + ", anexar " + (long)prep.MsAnexar + ", UV " + (long)prep.MsUv + ", commit " + prep.TCommit + ")");
            return gravadas;
        }

        /// <summary>
        /// Px is the source rectangle in the texture, and Destino is its top-left corner in atlas
        /// Atlas.
        /// </summary>
        private class Recorte { public string Imagem; public Rectangle Px; public int Atlas; public Point Destino; }

        /// <summary>
        /// Even-odd ray casting: each polygon edge crossed by a horizontal ray going right from (x,
        /// y) flips the result.
        /// </summary>
        static bool Dentro(IReadOnlyList<Point2d> pol, double x, double y)
        {
            bool dentro = false;
            // j trails i, so the last vertex pairs with the first and the polygon closes without
            // repeating a point. Horizontal edges fail the first test, so the division never has a
            // zero denominator.
            for (int i = 0, j = pol.Count - 1; i < pol.Count; j = i++)
                if (((pol[i].Y > y) != (pol[j].Y > y)) && (x < (pol[j].X - pol[i].X) * (y - pol[i].Y) / (pol[j].Y - pol[i].Y) + pol[i].X)) dentro = !dentro;
            return dentro;
        }
    }
}
