/*
 * Turns a textured OBJ model into JPG texture atlases and mesh pieces outside the CAD, then
 * inserts those pieces into the active drawing in time-bounded batches. Preparar reads the OBJ and
 * its offset file, keeps the faces whose centroid falls inside the clip box and AOI polygon, crops
 * each group's used UV region from its texture, packs the crops row by row into 4096-wide atlases,
 * and builds pieces whose UVs point into those atlases. Inserir takes the resulting Preparada and
 * creates one material per atlas and one SubDMesh per piece, advancing pos so a later call resumes
 * where this one stopped. It records the measured time per piece in MsPorPeca, which sizes the
 * next batch. Limits and brightness come from environment variables read once in the static
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Bricscad.ApplicationServices;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Malha;
using GalmeRen.VelbeLia.Core.Models;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.GraphicsInterface;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    public static class MalhaFoto
    {
        /// <summary>
        /// Material names are this prefix plus the key plus a two-digit atlas index, e.g.
        /// GeoMun_Foto_ + key + _00; Material reuses any entry that already has that name.
        /// </summary>
        public const string PrefixoMaterial = "GeoMun_Foto_";

        /// <summary>
        /// Atlas width in pixels, and also the height limit of one atlas: packing opens a new atlas
        /// when a crop would pass this height.
        /// </summary>
        private const int LarguraAtlas = 4096;
        /// <summary>
        /// Pixels of padding added on each side of a group's UV bounding box before cropping; the
        /// result is clamped to the image edges.
        /// </summary>
        private const int Margem = 16;

        /// <summary>Multiplicador de brilho das fotos no atlas (GM_FOTO_BRILHO); 1 = imagem intacta (padrao)</summary>
        internal static readonly double Brilho;

        private const bool CaminhoAbsoluto = false;

        /// <summary>Limite de faces por malha (GM_FOTO_FACES, padrao 50.000)</summary>
        private static readonly int MaxFaces;

        /// <summary>Grupos do mesmo atlas seguem na mesma malha ate o limite de faces (GM_FOTO_JUNTAR diferente de "0")</summary>
        private static readonly bool Juntar;

        /// <summary>
        /// Invalid or non-positive values fall back to the defaults: GM_FOTO_FACES "abc" or "0"
        /// gives 50000. Brightness is parsed with the invariant culture, so "1.2" works and "1,2"
        /// falls back to 1.0. Juntar is false only for exactly "0", so an unset variable turns it
        /// on.
        /// </summary>
        static MalhaFoto()
        {
            MaxFaces = int.TryParse(Environment.GetEnvironmentVariable("GM_FOTO_FACES"), out var n) && n > 0 ? n : 50000;
            Juntar = Environment.GetEnvironmentVariable("GM_FOTO_JUNTAR") != "0";
            Brilho = double.TryParse(Environment.GetEnvironmentVariable("GM_FOTO_BRILHO"), NumberStyles.Float, CultureInfo.InvariantCulture, out var b) && b > 0 ? b : 1.0;
        }

        /// <summary>Foto + malha preparadas fora do CAD: atlas JPG gravados e peças prontas para virar malhas</summary>
        public class Preparada
        {
            public string Chave;
            /// <summary>
            /// Faces and Vertices are summed by Fechar as each piece closes; the vertex count
            /// includes vertices repeated across pieces.
            /// </summary>
            public int Faces;
            public int Vertices;
            public int Grupos;
            public int Recortes;
            /// <summary>
            /// Counts faces rejected by either the clip box or the polygon.
            /// </summary>
            public int FacesForaDaAoi;
            public int Degeneradas;
            public long MsLer;
            public long MsAtlas;
            public long AtlasBytes;
            public long MsCad;
            public long TCommit;
            public double MsSet;
            public double MsAnexar;
            public double MsUv;
            /// <summary>
            /// Average milliseconds per piece from the last Inserir call; 0 until the first batch,
            /// which then uses a fixed batch size.
            /// </summary>
            public double MsPorPeca;
            public int Lotes;
            /// <summary>
            /// Saved atlas paths; the list index is the number that Peca.Atlas refers to.
            /// </summary>
            public readonly List<string> Atlas = new List<string>();
            public readonly List<Peca> Pecas = new List<Peca>();
        }

        /// <summary>
        /// Faces uses the face-list layout: a vertex count of 3 followed by three indices into Pts,
        /// so its length is 4 × NFaces. Uv runs parallel to Pts, in normalized atlas coordinates
        /// with z = 0.
        /// </summary>
        public class Peca
        {
            public int Atlas;
            public Point3d[] Pts;
            public int[] Faces;
            public Point3d[] Uv;
            public int NFaces;
        }

        private class Recorte
        {
            public string Imagem;
            /// <summary>Pedaco da imagem original usado, em pixels</summary>
            public Rectangle Px;
            /// <summary>
            /// Atlas and Destino are filled in by packing; Destino is the top-left pixel of the
            /// crop inside that atlas.
            /// </summary>
            public int Atlas;
            public Point Destino;
        }

        /// <summary>
        /// Even-odd ray casting: each edge crossed by a horizontal ray to the right of (x, y) flips
        /// the result. The strict test on Y skips horizontal edges, so the division never has a
        /// zero denominator. Example: unit square and (0.5, 0.5): only the edge at x = 1 lies to
        /// the right, so there is one flip and the point is inside.
        /// </summary>
        private static bool Dentro(IReadOnlyList<Point2d> pol, double x, double y)
        {
            var dentro = false;
            for (int i = 0, j = pol.Count - 1; i < pol.Count; j = i++)
                if ((pol[i].Y > y) != (pol[j].Y > y) &&
                    x < (pol[j].X - pol[i].X) * (y - pol[i].Y) / (pol[j].Y - pol[i].Y) + pol[i].X)
                    dentro = !dentro;
            return dentro;
        }

        /// <summary>OBJ texturizado → atlas JPG + peças prontas para o CAD, tudo fora do CAD; null quando nenhuma face com foto sobra</summary>
        public static Preparada Preparar(string obj, GeorefTransform georef, IReadOnlyList<Point2d> poligono, Bbox recorte, string pastaAtlas, string chave)
        {
            // MsLer is the time up to the end of the OBJ read; MsAtlas is the rest of this method.
            var crono = System.Diagnostics.Stopwatch.StartNew();
            var ci = CultureInfo.InvariantCulture;

            // Offset do OBJ, lido do .txt ao lado dele
            double offx = 0, offy = 0, offz = 0;
            // Lines look like offset_x=123.4; Substring(9) drops the 9-character key. With no file
            // the offsets stay 0. A malformed number throws.
            var arq = Path.ChangeExtension(obj, ".txt");
            if (File.Exists(arq))
                foreach (var l in File.ReadAllLines(arq))
                {
                    if (l.StartsWith("offset_x=")) offx = double.Parse(l.Substring(9), ci);
                    if (l.StartsWith("offset_y=")) offy = double.Parse(l.Substring(9), ci);
                    if (l.StartsWith("offset_z=")) offz = double.Parse(l.Substring(9), ci);
                }

            var grupos = ObjLeitor.Ler(obj);
            var prep = new Preparada { Chave = chave, MsLer = crono.ElapsedMilliseconds };

            // A polygon with fewer than 3 points is ignored, and only the clip box filters.
            var comAoi = poligono != null && poligono.Count >= 3;

            // Faces que valem a pena: com UV (senao a face atravessa o atlas inteiro) e dentro da AOI; o bbox de cada grupo sai dos UVs
            var itens = new List<(GrupoMalha g, List<int> faces, Recorte r)>();
            // Image size per texture path, case-insensitive; packing and UV mapping both read it.
            var tamanhos = new Dictionary<string, Size>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in grupos)
            {
                // Skips groups that lack faces, UVs, a texture name or the texture file.
                if (g.TotalFaces == 0 || g.Uvs == null || string.IsNullOrEmpty(g.Textura) || !File.Exists(g.Textura)) continue;

                var faces = new List<int>();
                // Inverted start values (min 1, max 0), so the first clamped UV sets both ends.
                double u0 = 1, v0 = 1, u1 = 0, v1 = 0;
                for (int t = 0; t < g.TotalFaces; t++)
                {
                    // Faces hold three vertex indices per triangle; Vertices holds x, y, z per
                    // vertex and Uvs holds u, v per vertex. A triangle with a repeated index is
                    // dropped as degenerate.
                    int a = g.Faces[t * 3], b = g.Faces[t * 3 + 1], c = g.Faces[t * 3 + 2];
                    if (a == b || b == c || a == c)
                    {
                        prep.Degeneradas++;
                        continue;
                    }

                    if (comAoi || recorte != null)
                    {
                        // The centroid is tested in world XY after adding the offset; Z is
                        // ignored. The clip box includes its minimum and excludes its maximum, so
                        // a centroid on a shared edge of two adjacent boxes falls in only one.
                        double cx = (g.Vertices[a * 3] + g.Vertices[b * 3] + g.Vertices[c * 3]) / 3 + offx;
                        double cy = (g.Vertices[a * 3 + 1] + g.Vertices[b * 3 + 1] + g.Vertices[c * 3 + 1]) / 3 + offy;
                        if (recorte != null && (cx < recorte.MinX || cx >= recorte.MaxX || cy < recorte.MinY || cy >= recorte.MaxY))
                        {
                            prep.FacesForaDaAoi++;
                            continue;
                        }

                        if (comAoi && !Dentro(poligono, cx, cy))
                        {
                            prep.FacesForaDaAoi++;
                            continue;
                        }
                    }

                    // Bbox do grupo só pelos UVs das faces que entram: um grupo com poucas faces que atravessam o modelo inteiro não pode virar uma peça do tamanho do modelo
                    faces.Add(t);
                    foreach (var v in new[] { a, b, c })
                    {
                        // UVs are clamped to [0, 1] here and again when the pieces are built, so
                        // the crop and the mapping agree.
                        double u = Math.Max(0, Math.Min(1, g.Uvs[v * 2])), vv = Math.Max(0, Math.Min(1, g.Uvs[v * 2 + 1]));
                        if (u < u0) u0 = u;
                        if (u > u1) u1 = u;
                        if (vv < v0) v0 = vv;
                        if (vv > v1) v1 = vv;
                    }
                }

                if (faces.Count == 0) continue;
                if (!tamanhos.TryGetValue(g.Textura, out var tam))
                    using (var im = System.Drawing.Image.FromFile(g.Textura)) tamanhos[g.Textura] = tam = im.Size;

                // Example: u from 0.25 to 0.5 on a 2048-pixel-wide image gives x0 = 512 − 16 = 496
                // and x1 = 1024 + 16 = 1040, a 544-pixel-wide crop. V is used as a pixel row from
                // the top with no flip, and the mapping below does the same.
                int x0 = Math.Max(0, (int)Math.Floor(u0 * tam.Width) - Margem), x1 = Math.Min(tam.Width, (int)Math.Ceiling(u1 * tam.Width) + Margem);
                int y0 = Math.Max(0, (int)Math.Floor(v0 * tam.Height) - Margem), y1 = Math.Min(tam.Height, (int)Math.Ceiling(v1 * tam.Height) + Margem);
                // Width and height are at least 1, so a crop whose UVs collapse to a line or point
                // is never empty.
                itens.Add((g, faces, new Recorte { Imagem = g.Textura, Px = new Rectangle(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0)) }));
            }

            // Null when no group kept a face, so no atlas is written.
            if (itens.Count == 0) return null;
            prep.Grupos = itens.Count;

            // Empacotamento em linhas, recortes mais altos primeiro; Destino é o topo-esquerda no atlas, Px o que foi recortado da imagem original
            var recortes = itens.Select(x => x.r).OrderByDescending(x => x.Px.Height).ToList();
            // Used height per atlas, indexed by atlas number; it later sets each atlas bitmap's
            // height.
            var alturas = new List<int> { 0 };
            int px = 0, py = 0, alturaLinha = 0, ultimo = 0;
            foreach (var r in recortes)
            {
                // A cut wider than 4096 is squeezed horizontally to the atlas width, both when
                // drawing and in the UV mapping, so it stays inside the sheet.
                int w = Math.Min(r.Px.Width, LarguraAtlas), h = r.Px.Height; // Recorte mais largo que o atlas ocupa só a largura do atlas
                // The crop no longer fits the width: start a new row below the tallest crop of the
                // current row.
                if (px + w > LarguraAtlas) { py += alturaLinha; px = 0; alturaLinha = 0; }
                // The crop no longer fits the height: open a new atlas and restart at its top-left
                // corner.
                if (py + h > LarguraAtlas) { ultimo++; alturas.Add(0); px = 0; py = 0; alturaLinha = 0; }
                r.Atlas = ultimo;
                r.Destino = new Point(px, py);
                px += w;
                alturaLinha = Math.Max(alturaLinha, h);
                alturas[ultimo] = Math.Max(alturas[ultimo], py + h);
            }

            Directory.CreateDirectory(pastaAtlas);
            // Source bitmaps stay open across all atlases and are disposed together in the finally
            // block.
            var fontes = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase); // Cada imagem fica aberta uma vez so, ainda que sirva a varios recortes
            try
            {
                // JPEG encoder at quality 92 for every atlas.
                var jpg = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid);
                var qualidade = new EncoderParameters(1);
                qualidade.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
                for (int a = 0; a <= ultimo; a++)
                {
                    // Rounded up to a multiple of 4: a used height of 1001 gives 1004 and 0 gives
                    // 4. The piece loop repeats this formula, and its V divisor must match.
                    int altura = Math.Max(4, (alturas[a] + 3) / 4 * 4); // Altura multipla de 4, no minimo 4
                    using (var atlas = new Bitmap(LarguraAtlas, altura, PixelFormat.Format24bppRgb))
                    {
                        using (var g = Graphics.FromImage(atlas))
                        using (var ia = Brilho == 1.0 ? null : new ImageAttributes())
                        {
                            g.Clear(System.Drawing.Color.Gray); // Fundo neutro onde não há recorte
                            // Nearest-neighbour sampling copies pixels without smoothing.
                            // Resampling only happens when a crop is squeezed to the atlas width.
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                            // Scales R, G and B by Brilho and leaves alpha alone; when Brilho is
                            // 1.0, ia is null and DrawImage draws without attributes.
                            if (ia != null) ia.SetColorMatrix(new ColorMatrix(new[]
                            {
                                new[] { (float)Brilho, 0f, 0f, 0f, 0f },
                                new[] {           0f, (float)Brilho, 0f, 0f, 0f },
                                new[] {           0f, 0f, (float)Brilho, 0f, 0f },
                                new[] {           0f, 0f,              0f, 1f, 0f },
                                new[] {           0f, 0f,              0f, 0f, 1f },
                            }));
                            foreach (var r in recortes.Where(x => x.Atlas == a))
                            {
                                if (!fontes.TryGetValue(r.Imagem, out var f)) fontes[r.Imagem] = f = new Bitmap(r.Imagem);
                                // Copies the Px region of the source into Destino, with the width
                                // capped at the atlas width and the height unchanged.
                                g.DrawImage(f, new Rectangle(r.Destino.X, r.Destino.Y, Math.Min(r.Px.Width, LarguraAtlas), r.Px.Height), r.Px.X, r.Px.Y, r.Px.Width, r.Px.Height, GraphicsUnit.Pixel, ia);
                            }
                        }
                        // The name is key_NN.jpg; the path returned by DestinoLivre is the one
                        // saved and recorded.
                        var destino = RecorteLocal.DestinoLivre(Path.Combine(pastaAtlas, chave + "_" + a.ToString("00") + ".jpg"));
                        atlas.Save(destino, jpg, qualidade);
                        prep.Atlas.Add(destino);
                        prep.AtlasBytes += new FileInfo(destino).Length;
                    }
                }
            }
            finally
            {
                // Runs even if a save throws, so every source bitmap opened above gets released.
                foreach (var f in fontes.Values) f.Dispose();
            }
            prep.Recortes = recortes.Count;

            // Peças por atlas: vértice repetido só se junta dentro do mesmo grupo; malha que chega a MaxFaces fecha e outra começa
            foreach (var doAtlas in itens.Select((it, i) => (it.g, it.faces, it.r, i)).GroupBy(it => it.r.Atlas))
            {
                double altura = Math.Max(4, (alturas[doAtlas.Key] + 3) / 4 * 4);
                var mapa = new Dictionary<long, int>();
                var pts = new List<Point3d>();
                var uv = new List<Point3d>();
                var fl = new List<int>();
                int nf = 0;

                // Emits the current piece and resets the buffers; with no faces buffered it does
                // nothing, so extra calls are harmless.
                void Fechar()
                {
                    if (nf == 0) return;
                    prep.Pecas.Add(new Peca { Atlas = doAtlas.Key, Pts = pts.ToArray(), Faces = fl.ToArray(), Uv = uv.ToArray(), NFaces = nf });
                    prep.Faces += nf;
                    prep.Vertices += pts.Count;
                    mapa.Clear();
                    pts.Clear();
                    uv.Clear();
                    fl.Clear();
                    nf = 0;
                }

                foreach (var (g, faces, r, indice) in doAtlas)
                {
                    // With Juntar off, each group starts a fresh piece, so no piece mixes groups.
                    if (!Juntar) Fechar();

                    var sz = tamanhos[g.Textura];

                    foreach (var t in faces)
                    {
                        // Checked before adding, so a piece never passes MaxFaces. Clearing mapa
                        // means a vertex shared across the split is stored again in the new piece.
                        if (nf >= MaxFaces) Fechar();

                        fl.Add(3);
                        for (int k = 0; k < 3; k++)
                        {
                            int v = g.Faces[t * 3 + k];
                            // Example: item 2, vertex 7 gives (2 << 32) | 7 = 8589934599.
                            // Identical vertex indices from different groups therefore never
                            // merge.
                            var chaveVertice = ((long)indice << 32) | (uint)v;
                            if (!mapa.TryGetValue(chaveVertice, out int novo))
                            {
                                novo = pts.Count;
                                mapa[chaveVertice] = novo;

                                // The offset-corrected world position goes through the georef
                                // transform into drawing coordinates.
                                var (wx, wy, wz) = georef.MundoParaDesenho(g.Vertices[v * 3] + offx, g.Vertices[v * 3 + 1] + offy, g.Vertices[v * 3 + 2] + offz);
                                pts.Add(new Point3d(wx, wy, wz));

                                // Coordenada na imagem original → coordenada no atlas: desloca do canto do pedaço para o seu Destino e divide pelo tamanho do atlas
                                double uo = Math.Max(0, Math.Min(1, g.Uvs[v * 2])) * sz.Width, vo = Math.Max(0, Math.Min(1, g.Uvs[v * 2 + 1])) * sz.Height;
                                // Example: a 5000-pixel-wide crop at Px.X = 1000 with Destino.X =
                                // 0 is squeezed by 4096/5000 = 0.8192. A vertex at uo = 3500 lands
                                // at 2500 × 0.8192 = 2048, so u = 0.5. V is never scaled because
                                // crops keep their height.
                                double ua = r.Destino.X + (uo - r.Px.X) * Math.Min(1.0, (double)LarguraAtlas / r.Px.Width), va = r.Destino.Y + (vo - r.Px.Y);
                                uv.Add(new Point3d(ua / LarguraAtlas, va / altura, 0));
                            }
                            fl.Add(novo);
                        }
                        nf++;
                    }
                }
                // Flushes the last partial piece of this atlas before moving to the next one.
                Fechar();
            }
            prep.MsAtlas = crono.ElapsedMilliseconds - prep.MsLer;
            return prep;
        }

        private static Mapper Mapeador()
        {
            // Every material shares this mapper: planar projection, clamped in both directions,
            // identity transform.
            return new Mapper(Projection.Planar, Tiling.Clamp, Tiling.Clamp, default(AutoTransform), Matrix3d.Identity);
        }

        /// <summary>
        /// If the name already exists, its id is returned unchanged, including its old image path.
        /// Otherwise a new material gets a white diffuse color with factor 1 and the atlas map, and
        /// no self-illumination or reflectivity. If setting the specular component fails, that
        /// failure is ignored.
        /// </summary>
        private static ObjectId Material(Transaction tr, Database db, string nome, string caminhoImagem)
        {
            var td = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForRead);
            if (td.Contains(nome)) return td.GetAt(nome);

            var m = new Material { Name = nome };
            td.UpgradeOpen();
            var id = td.SetAt(nome, m);
            tr.AddNewlyCreatedDBObject(m, true);

            var mapa = TexturaTeste.ConstruirMap(new ImageFileTexture { SourceFileName = caminhoImagem }, caminhoImagem, Mapeador());
            m.Diffuse = new MaterialDiffuseComponent(new MaterialColor(Method.Override, 1, new EntityColor(255, 255, 255)), mapa);
            m.SelfIllumination = 0;
            m.Reflectivity = 0;
            try { m.Specular = new MaterialSpecularComponent(new MaterialColor(Method.Override, 0, new EntityColor(0, 0, 0)), new MaterialMap(), 0); } catch { }
            m.TwoSided = true; // Não confiar na orientação das faces do OBJ
            return id;
        }

        /// <summary>Insere um lote de peças no desenho ativo, a partir de pos, dentro do orçamento de tempo; retorna quantas entraram</summary>
        public static int Inserir(Preparada prep, string camada, Func<string, string> caminhoNoDesenho, ref int pos, long orcamentoMs, string grupo = null)
        {
            var crono = System.Diagnostics.Stopwatch.StartNew();
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            int inseridas = 0;
            // One document lock and one transaction per call, so each batch is committed as a
            // unit.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                EntityFactory.GarantirCamada(tr, db, camada, null);
                // One material per atlas, indexed like prep.Atlas and Peca.Atlas; caminhoNoDesenho
                // turns each atlas path into the path stored in the material.
                var materiais = new ObjectId[prep.Atlas.Count];
                for (int i = 0; i < prep.Atlas.Count; i++)
                    materiais[i] = Material(tr, db, PrefixoMaterial + prep.Chave + "_" + i.ToString("00"), caminhoNoDesenho(prep.Atlas[i]));

                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                Group grp = null;
                // The group under key grupo is reused if present, otherwise created. Later batches
                // append to the same group.
                if (grupo != null)
                {
                    var gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
                    if (gd.Contains(grupo))
                        grp = (Group)tr.GetObject(gd.GetAt(grupo), OpenMode.ForWrite);
                    else
                    {
                        gd.UpgradeOpen();
                        grp = new Group("Modelo 3D", true);
                        gd.SetAt(grupo, grp);
                        tr.AddNewlyCreatedDBObject(grp, true);
                    }
                }

                // Batch size: with a known cost, the budget divided by ms per piece, at least 1.
                // For example, 300 ms at 40 ms per piece gives 7. On the first batch it is 4
                // pieces when MaxFaces is above 2000, otherwise 100.
                int limite = prep.MsPorPeca > 0 ? Math.Max(1, (int)(orcamentoMs / prep.MsPorPeca)) : MaxFaces > 2000 ? 4 : 100;
                var parcial = new System.Diagnostics.Stopwatch();
                // Stops at the end of the pieces, at the batch limit, or once two-thirds of the
                // budget has passed (200 ms of a 300 ms budget). The first piece is always
                // inserted, whatever the time, so each call makes progress.
                for (; pos < prep.Pecas.Count && inseridas < limite && (inseridas == 0 || crono.ElapsedMilliseconds < orcamentoMs * 2 / 3); inseridas++)
                {
                    var peca = prep.Pecas[pos++];
                    var faces = new Int32Collection(peca.Faces.Length);
                    foreach (var f in peca.Faces) faces.Add(f);

                    var malha = new SubDMesh();
                    malha.SetDatabaseDefaults(db);
                    parcial.Restart();
                    // Built at subdivision level 0, so the mesh keeps exactly the given triangles.
                    malha.SetSubDMesh(new Point3dCollection(peca.Pts), faces, 0);
                    prep.MsSet += parcial.Elapsed.TotalMilliseconds;

                    parcial.Restart();
                    ms.AppendEntity(malha);
                    tr.AddNewlyCreatedDBObject(malha, true);
                    // Any failure setting the layer is ignored, and the mesh keeps its defaults.
                    try { malha.Layer = camada; } catch { }
                    malha.MaterialId = materiais[peca.Atlas];
                    prep.MsAnexar += parcial.Elapsed.TotalMilliseconds;

                    parcial.Restart();
                    // Per-vertex texture coordinates are set after the mesh is in the database, in
                    // the same order as Pts.
                    malha.VertexTextureArray = new Point3dCollection(peca.Uv);
                    prep.MsUv += parcial.Elapsed.TotalMilliseconds;

                    grp?.Append(malha.ObjectId);
                }

                var cronoCommit = System.Diagnostics.Stopwatch.StartNew();
                tr.Commit();
                prep.TCommit += cronoCommit.ElapsedMilliseconds;
            }

            prep.MsCad += crono.ElapsedMilliseconds;
            prep.Lotes++;
            // Whole-call time divided by pieces, including materials and commit; it sizes the next
            // batch.
            if (inseridas > 0) prep.MsPorPeca = crono.Elapsed.TotalMilliseconds / inseridas;

            Cronometro.Add("BricsCAD: inserir malha com foto", crono.Elapsed.TotalMilliseconds,
                prep.Faces + " faces em " + prep.Pecas.Count + " malhas, " + prep.Atlas.Count + " atlas, " + prep.Lotes + " lote(s)");

            // The detailed summary is logged only when the last piece has been inserted.
            if (pos >= prep.Pecas.Count)
                Diag.M("MalhaFoto: " + prep.Chave + " -> " + prep.Pecas.Count + " malhas de ate " + MaxFaces + " faces, "
                    + prep.Faces + " faces, " + prep.Vertices + " vertices, " + prep.Grupos + " grupos em " + prep.Atlas.Count
                    + " atlas (" + (prep.AtlasBytes / 1048576) + " MB) | fora da AOI " + prep.FacesForaDaAoi + ", degeneradas " + prep.Degeneradas
                    + " | fora do CAD: ler " + prep.MsLer + " ms, atlas+pecas " + prep.MsAtlas + " ms | no CAD: " + prep.MsCad + " ms em "
                    + prep.Lotes + " lote(s) (SetSubDMesh " + (long)prep.MsSet + ", anexar " + (long)prep.MsAnexar + ", UV " + (long)prep.MsUv
                    + ", commit " + prep.TCommit + ")");

            // The result is 0 only when pos was already past the last piece.
            return inseridas;
        }
    }
}
