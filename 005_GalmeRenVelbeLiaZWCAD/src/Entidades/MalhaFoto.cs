/*
 * Loads a textured OBJ mesh and keeps each triangle whose centroid, after the offsets from a
 * companion .txt file, lies inside an optional box and an optional polygon. It copies the texture
 * area each kept group uses into JPEG atlas pages, remaps the UVs onto those pages and splits the
 * faces into pieces of at most MaxFaces triangles. Preparar does this work outside the CAD
 * document and returns a Preparada. Inserir is then called repeatedly with the same Preparada and
 * a position cursor. Each call adds one batch of SubDMesh entities, with one material per atlas
 * page, inside a single transaction, and the time it measures sizes the next batch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using GalmeRen.VelbeLia.Core;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Malha;
using GalmeRen.VelbeLia.Core.Models;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.GraphicsInterface;
using ZCCore = ZwSoft.ZwCAD.ApplicationServices.Core;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    public static class MalhaFoto
    {
        /// <summary>
        /// Material names are this prefix plus the key plus the two-digit atlas page, and Material
        /// reuses any entry that already has that name.
        /// </summary>
        public const string PrefixoMaterial = "GeoMun_Foto_";

        /// <summary>
        /// Largest face count per piece; it falls back to 20000 when GM_FOTO_FACES is missing,
        /// unparsable or not positive.
        /// </summary>
        static readonly int MaxFaces;
        /// <summary>
        /// When true, consecutive groups on the same atlas page share pieces; only the exact value
        /// "0" in GM_FOTO_JUNTAR turns this off.
        /// </summary>
        static readonly bool Juntar;

        /// <summary>
        /// Width of every atlas page and also the tallest a page may grow before packing starts a
        /// new one.
        /// </summary>
        const int LarguraAtlas = 4096;
        /// <summary>
        /// Pixels added around each crop's UV bounds, clamped to the image, so sampling at triangle
        /// edges stays inside copied texture.
        /// </summary>
        const int Margem = 16;
        // 1.2 levanta a media
        internal static readonly double Brilho;

        const bool CaminhoAbsoluto = true;

        static MalhaFoto()
        {
            MaxFaces = int.TryParse(Environment.GetEnvironmentVariable("GM_FOTO_FACES"), out var n) && n > 0 ? n : 20000;
            Juntar = Environment.GetEnvironmentVariable("GM_FOTO_JUNTAR") != "0";
            // Parsed with the invariant culture so "1.5" reads the same on any locale; zero,
            // negative or unparsable values give 1.2, and exactly 1 skips the color matrix.
            Brilho = double.TryParse(Environment.GetEnvironmentVariable("GM_FOTO_BRILHO"), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var b) && b > 0 ? b : 1.2;
        }

        /// <summary>
        /// Even-odd ray test: each edge that straddles the horizontal line at y and crosses it to
        /// the right of x flips the result. Horizontal edges fail the straddle test, so the
        /// division never sees a zero denominator; points exactly on an edge may fall either way.
        /// </summary>
        static bool Dentro(IReadOnlyList<Point2d> pol, double x, double y)
        {
            bool dentro = false;
            for (int i = 0, j = pol.Count - 1; i < pol.Count; j = i++)
            {
                if (pol[i].Y > y != pol[j].Y > y
                    && x < (pol[j].X - pol[i].X) * (y - pol[i].Y) / (pol[j].Y - pol[i].Y) + pol[i].X)
                    dentro = !dentro;
            }
            return dentro;
        }

        public static Preparada Preparar(string obj, GeorefTransform georef, IReadOnlyList<Point2d> poligono, Bbox recorte, string pastaAtlas, string chave)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            double ox = 0, oy = 0, oz = 0;
            // Offset lines look like "offset_x=123.4"; Substring(9) drops the nine-character key,
            // and the offsets are added to raw vertex coordinates before both the clipping test
            // and the georeference.
            var cfg = Path.ChangeExtension(obj, ".txt");
            if (File.Exists(cfg))
                foreach (var l in File.ReadAllLines(cfg))
                {
                    if (l.StartsWith("offset_x=")) ox = double.Parse(l.Substring(9), ci);
                    if (l.StartsWith("offset_y=")) oy = double.Parse(l.Substring(9), ci);
                    if (l.StartsWith("offset_z=")) oz = double.Parse(l.Substring(9), ci);
                }

            var grupos = ObjLeitor.Ler(obj);
            var prep = new Preparada { Chave = chave, MsLer = sw.ElapsedMilliseconds };

            // Fewer than three points means no polygon test; the box in recorte is applied
            // independently of this.
            bool semAoi = poligono == null || poligono.Count < 3;
            var selecionados = new List<(GrupoMalha g, List<int> faces, Recorte r)>();
            var tamanhos = new Dictionary<string, Size>(StringComparer.OrdinalIgnoreCase);

            foreach (var g in grupos)
            {
                // Groups without faces, UVs or an existing texture file are skipped entirely and
                // are never counted as degenerate or outside.
                if (g.TotalFaces == 0 || g.Uvs == null || string.IsNullOrEmpty(g.Textura) || !File.Exists(g.Textura)) continue;

                var selecao = new List<int>();
                // Bounds start inverted so the first kept vertex sets them.
                double umin = 1, vmin = 1, umax = 0, vmax = 0;
                for (int f = 0; f < g.TotalFaces; f++)
                {
                    int a = g.Faces[f * 3], b = g.Faces[f * 3 + 1], c = g.Faces[f * 3 + 2];
                    // A triangle with a repeated index is dropped and counted.
                    if (a == b || b == c || a == c) { prep.Degeneradas++; continue; }

                    if (!semAoi || recorte != null)
                    {
                        double x = (g.Vertices[a * 3] + g.Vertices[b * 3] + g.Vertices[c * 3]) / 3 + ox;
                        double y = (g.Vertices[a * 3 + 1] + g.Vertices[b * 3 + 1] + g.Vertices[c * 3 + 1]) / 3 + oy;
                        // The box is half-open (min inclusive, max exclusive), so adjacent tiles
                        // never both claim a centroid on their shared edge.
                        if (recorte != null && (x < recorte.MinX || x >= recorte.MaxX || y < recorte.MinY || y >= recorte.MaxY)) { prep.FacesForaDaAoi++; continue; }
                        if (!semAoi && !Dentro(poligono, x, y)) { prep.FacesForaDaAoi++; continue; }
                    }

                    selecao.Add(f);
                    foreach (int v in new[] { a, b, c })
                    {
                        // UVs are clamped to 0..1 here and again in the remap, so crop bounds and
                        // mapped coordinates stay consistent.
                        double u = Math.Max(0, Math.Min(1, g.Uvs[v * 2]));
                        double w = Math.Max(0, Math.Min(1, g.Uvs[v * 2 + 1]));
                        if (u < umin) umin = u; if (u > umax) umax = u;
                        if (w < vmin) vmin = w; if (w > vmax) vmax = w;
                    }
                }
                if (selecao.Count == 0) continue;

                // Image size is read once per path, case-insensitively, and the same cache feeds
                // the UV remap later.
                if (!tamanhos.TryGetValue(g.Textura, out var tam))
                {
                    using (var img = System.Drawing.Image.FromFile(g.Textura)) tamanhos[g.Textura] = tam = img.Size;
                }
                // Example: a 1000x800 texture with u 0.25..0.5 and v 0.1..0.2 gives X=250-16=234
                // and Y=80-16=64, then rx=516 and ry=176, so the crop is 282x112; v is used
                // directly as a row from the top.
                var px = new Rectangle(
                    Math.Max(0, (int)Math.Floor(umin * tam.Width) - Margem),
                    Math.Max(0, (int)Math.Floor(vmin * tam.Height) - Margem),
                    0, 0);
                int rx = Math.Min(tam.Width, (int)Math.Ceiling(umax * tam.Width) + Margem);
                int ry = Math.Min(tam.Height, (int)Math.Ceiling(vmax * tam.Height) + Margem);
                // Width and height are forced to at least 1 so a crop from a single UV point still
                // has an area.
                px = new Rectangle(px.X, px.Y, Math.Max(1, rx - px.X), Math.Max(1, ry - px.Y));

                selecionados.Add((g, selecao, new Recorte { Imagem = g.Textura, Px = px }));
            }
            // Null tells the caller that no group had a face to keep.
            if (selecionados.Count == 0) return null;
            prep.Grupos = selecionados.Count;

            // empacotamento em faixas por altura
            var recortes = selecionados.Select(s => s.r).OrderByDescending(r => r.Px.Height).ToList();
            // Shelf packing: crops go left to right in rows, tallest first, and topos keeps each
            // page's lowest used row to size its bitmap.
            var topos = new List<int> { 0 };
            int pag = 0, fx = 0, fy = 0, fh = 0;
            foreach (var r in recortes)
            {
                // A crop wider than the sheet is scaled down to 4096 columns; Escala keeps the
                // factor for the draw and the UV pass.
                int w = Math.Min(r.Px.Width, LarguraAtlas);
                r.Escala = (double)w / r.Px.Width;
                int h = (int)Math.Ceiling(r.Px.Height * r.Escala);
                // A crop that overflows the row starts a new row below the tallest crop so far in
                // that row.
                if (fx + w > LarguraAtlas) { fy += fh; fx = 0; fh = 0; }
                // A crop that overflows the page height opens a new page at its top-left; with
                // 4096 as the limit, a 3000-high row plus a 2000-high crop moves to page 1.
                if (fy + h > LarguraAtlas) { pag++; topos.Add(0); fx = 0; fy = 0; fh = 0; }
                r.Atlas = pag; r.Destino = new Point(fx, fy);
                fx += w; fh = Math.Max(fh, h);
                topos[pag] = Math.Max(topos[pag], fy + h);
            }

            Directory.CreateDirectory(pastaAtlas);
            var fontes = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // JPEG at quality 92; the parameter object is reused for every page.
                var jpeg = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid);
                var qual = new EncoderParameters(1);
                qual.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);

                for (int p = 0; p <= pag; p++)
                {
                    // Page height is rounded up to a multiple of 4 with a minimum of 4, e.g. 1001
                    // becomes 1004; the same formula normalizes V later, so the two must stay
                    // equal.
                    int h = Math.Max(4, (topos[p] + 3) / 4 * 4);
                    using (var bmp = new Bitmap(LarguraAtlas, h, PixelFormat.Format24bppRgb))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        using (var ia = Brilho == 1 ? (ImageAttributes)null : new ImageAttributes())
                        {
                            // fundo neutro: o que cair fora de alguma imagem nao pode parecer textura
                            g.Clear(Color.Gray);
                            // Nearest-neighbor sampling with half-pixel offset copies unscaled
                            // crops pixel for pixel instead of blending them with the gray
                            // background.
                            g.InterpolationMode = InterpolationMode.NearestNeighbor;
                            g.PixelOffsetMode = PixelOffsetMode.Half;
                            if (ia != null)
                            {
                                float k = (float)Brilho;
                                // Scales R, G and B by Brilho and leaves alpha untouched; bright
                                // channels saturate at full intensity.
                                ia.SetColorMatrix(new ColorMatrix(new[]
                                {
                                    new[] { k, 0, 0, 0, 0f },
                                    new[] { 0, k, 0, 0, 0f },
                                    new[] { 0, 0, k, 0, 0f },
                                    new[] { 0f, 0f, 0f, 1f, 0f },
                                    new[] { 0f, 0f, 0f, 0f, 1f }
                                }));
                            }
                            foreach (var r in recortes.Where(x => x.Atlas == p))
                            {
                                // Source bitmaps are opened once and shared across pages, then
                                // released in the finally block even if a save fails.
                                if (!fontes.TryGetValue(r.Imagem, out var src)) fontes[r.Imagem] = src = new Bitmap(r.Imagem);
                                // The destination size repeats the packing formula, so the drawn
                                // crop matches the slot reserved for it.
                                g.DrawImage(src, new Rectangle(r.Destino.X, r.Destino.Y, Math.Min(r.Px.Width, LarguraAtlas), (int)Math.Ceiling(r.Px.Height * r.Escala)),
                                    r.Px.X, r.Px.Y, r.Px.Width, r.Px.Height, GraphicsUnit.Pixel, ia);
                            }
                        }
                        // The name is the key plus the two-digit page number, passed through
                        // RecorteLocal.DestinoLivre before saving; the returned path is the one
                        // recorded.
                        var dst = RecorteLocal.DestinoLivre(Path.Combine(pastaAtlas, chave + "_" + p.ToString("00") + ".jpg"));
                        bmp.Save(dst, jpeg, qual);
                        prep.Atlas.Add(dst);
                        prep.AtlasBytes += new FileInfo(dst).Length;
                    }
                }
            }
            finally
            {
                foreach (var b in fontes.Values) b.Dispose();
            }
            prep.Recortes = recortes.Count;

            // Work is grouped by atlas page because each piece uses one material; i is the group's
            // position in selecionados and keeps vertex keys distinct across groups.
            foreach (var doAtlas in selecionados.Select((s, i) => new { s.g, s.faces, s.r, i }).GroupBy(x => x.r.Atlas))
            {
                double W = LarguraAtlas, H = Math.Max(4, (topos[doAtlas.Key] + 3) / 4 * 4);

                // Deduplicates vertices within the current piece: the key packs the group index in
                // the high 32 bits and the OBJ vertex index in the low 32 bits.
                var mapa = new Dictionary<long, int>();
                var pts = new List<Point3d>();
                var uv = new List<Point3d>();
                var fl = new List<int>();
                int nf = 0;
                // Emits the pending piece, if it has any face, adds it to the totals and resets
                // all per-piece buffers, so vertex indices restart at zero.
                void Fechar()
                {
                    if (nf == 0) return;
                    prep.Pecas.Add(new Peca { Atlas = doAtlas.Key, Pts = pts.ToArray(), Faces = fl.ToArray(), Uv = uv.ToArray(), NFaces = nf });
                    prep.Faces += nf; prep.Vertices += pts.Count;
                    mapa.Clear(); pts.Clear(); uv.Clear(); fl.Clear(); nf = 0;
                }

                foreach (var item in doAtlas)
                {
                    var g = item.g;
                    // Without merging, each group begins a fresh piece.
                    if (!Juntar) Fechar();
                    var tam = tamanhos[g.Textura];
                    foreach (int f in item.faces)
                    {
                        // The limit is checked before a face is added, so a piece never exceeds
                        // MaxFaces faces.
                        if (nf >= MaxFaces) Fechar();
                        // Face list format is a vertex count followed by that many indices, which
                        // is what SetSubDMesh reads.
                        fl.Add(3);
                        for (int k = 0; k < 3; k++)
                        {
                            int v = g.Faces[f * 3 + k];
                            long chv = ((long)item.i << 32) | (uint)v;
                            if (!mapa.TryGetValue(chv, out int idx))
                            {
                                idx = pts.Count;
                                mapa[chv] = idx;
                                var (wx, wy, wz) = georef.MundoParaDesenho(g.Vertices[v * 3] + ox, g.Vertices[v * 3 + 1] + oy, g.Vertices[v * 3 + 2] + oz);
                                pts.Add(new Point3d(wx, wy, wz));
                                double u = Math.Max(0, Math.Min(1, g.Uvs[v * 2]));
                                double w = Math.Max(0, Math.Min(1, g.Uvs[v * 2 + 1]));
                                // Maps the texture pixel into the atlas slot; in the example crop,
                                // u=0.25 on width 1000 with Destino.X=0 and scale 1 gives
                                // 250-234=16, then 16/4096.
                                double px = item.r.Destino.X + (u * tam.Width - item.r.Px.X) * item.r.Escala;
                                double py = item.r.Destino.Y + (w * tam.Height - item.r.Px.Y) * item.r.Escala;
                                // V is divided by the rounded page height without flipping,
                                // matching the top-down rows used when drawing.
                                uv.Add(new Point3d(px / W, py / H, 0));
                            }
                            fl.Add(idx);
                        }
                        nf++;
                    }
                }
                // Flushes the last piece of this page so the next page starts empty.
                Fechar();
            }
            // Atlas time excludes the OBJ read time that was already recorded.
            prep.MsAtlas = sw.ElapsedMilliseconds - prep.MsLer;
            return prep;
        }

        /// <summary>
        /// One mesh to insert: points, face list in count-plus-indices form, per-vertex atlas UVs,
        /// and the atlas page that selects its material.
        /// </summary>
        public class Peca { public int Atlas; public Point3d[] Pts; public int[] Faces; public Point3d[] Uv; public int NFaces; }

        /// <summary>
        /// Result of Preparar, also carrying counters and timings that Inserir accumulates across
        /// its batches.
        /// </summary>
        public class Preparada
        {
            public string Chave;
            public int Faces, Vertices, Grupos, Recortes, FacesForaDaAoi, Degeneradas;
            public long MsLer, MsAtlas, AtlasBytes, MsCad, TCommit;
            // quebra do MsCad por acao dentro do commit
            public double MsSet, MsAnexar, MsUv, MsPorPeca; // custo medido, regula o tamanho do lote
            public int Lotes;
            public readonly List<string> Atlas = new List<string>(); // caminhos dos atlas jpg
            public readonly List<Peca> Pecas = new List<Peca>();
        }

        /// <summary>
        /// A texture area to copy: source rectangle in pixels, page and top-left in the atlas, and
        /// the horizontal shrink factor applied to both axes.
        /// </summary>
        class Recorte
        {
            public string Imagem; public Rectangle Px;
            public int Atlas; public Point Destino;
            public double Escala = 1;
        }

        /// <summary>
        /// Planar projection with clamped tiling and identity transform, so the per-vertex UVs
        /// place the atlas directly.
        /// </summary>
        static ZwSoft.ZwCAD.GraphicsInterface.Mapper Mapeador() =>
            new ZwSoft.ZwCAD.GraphicsInterface.Mapper(Projection.Planar, Tiling.Clamp, Tiling.Clamp, AutoTransform.InheritAutoTransform, Matrix3d.Identity);

        /// <summary>
        /// Returns the existing material of that name unchanged; otherwise it creates one whose
        /// diffuse is the atlas image over a white override color, with no self-illumination or
        /// reflectivity, and two-sided. A failure while setting the specular component is ignored
        /// and the material is kept.
        /// </summary>
        static ObjectId Material(Transaction tr, Database db, string nome, string caminhoImagem)
        {
            var dict = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForRead);
            if (dict.Contains(nome)) return dict.GetAt(nome);

            var mat = new Material { Name = nome };
            dict.UpgradeOpen();
            var id = dict.SetAt(nome, mat);
            tr.AddNewlyCreatedDBObject(mat, true);

            var textura = new ImageFileTexture { SourceFileName = caminhoImagem };
            var mapa = TexturaTeste.ConstruirMap(textura, caminhoImagem, Mapeador());

            mat.Diffuse = new MaterialDiffuseComponent(
                new MaterialColor(Method.Override, 1.0, new ZwSoft.ZwCAD.Colors.EntityColor(255, 255, 255)), mapa);
            mat.SelfIllumination = 0.0;
            mat.Reflectivity = 0.0;
            try
            {
                mat.Specular = new MaterialSpecularComponent(
                    new MaterialColor(Method.Override, 0.0, new ZwSoft.ZwCAD.Colors.EntityColor(0, 0, 0)),
                    new MaterialMap(), 0.0);
            }
            catch { }
            mat.TwoSided = true;
            return id;
        }

        /// <summary>
        /// Inserts the next batch of pieces from pos, advances pos past them and returns how many
        /// were added; callers repeat until pos reaches Pecas.Count. When grupo is given, every
        /// mesh also joins that named group.
        /// </summary>
        public static int Inserir(Preparada prep, string camada, Func<string, string> caminhoNoDesenho, ref int pos, long orcamentoMs, string grupo = null)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var doc = ZCCore.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            int novas = 0;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                EntityFactory.GarantirCamada(tr, db, camada);

                // Every batch resolves all atlas materials, but after the first batch they are
                // found by name rather than created.
                var ids = new ObjectId[prep.Atlas.Count];
                for (int p = 0; p < prep.Atlas.Count; p++)
                    ids[p] = Material(tr, db, PrefixoMaterial + prep.Chave + "_" + p.ToString("00"), prep.Atlas[p]);

                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                Group grp = null;
                if (grupo != null)
                {
                    var gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
                    if (gd.Contains(grupo)) grp = (Group)tr.GetObject(gd.GetAt(grupo), OpenMode.ForWrite);
                    else
                    {
                        gd.UpgradeOpen();
                        // A new group gets the description "Modelo 3D" and is selectable; an
                        // existing group under the same name is reused.
                        grp = new Group("Modelo 3D", true);
                        gd.SetAt(grupo, grp);
                        tr.AddNewlyCreatedDBObject(grp, true);
                    }
                }

                // Example: a 500 ms budget with 40 ms measured per piece allows 12 pieces; before
                // any measurement the batch is 4 for large pieces, otherwise 100.
                int chunk = prep.MsPorPeca > 0 ? Math.Max(1, (int)(orcamentoMs / prep.MsPorPeca))
                    : MaxFaces > 2000 ? 4
                    : 100;
                var t = new System.Diagnostics.Stopwatch();
                // At least one piece is always inserted, after which the loop also stops once two
                // thirds of the budget have elapsed.
                while (pos < prep.Pecas.Count && novas < chunk && (novas == 0 || sw.ElapsedMilliseconds < orcamentoMs * 2 / 3))
                {
                    var peca = prep.Pecas[pos++];
                    var lista = new Int32Collection();
                    foreach (int x in peca.Faces) lista.Add(x);
                    // SubDMesh em vez de Polyface
                    var mesh = new SubDMesh();
                    mesh.SetDatabaseDefaults(db);
                    t.Restart(); mesh.SetSubDMesh(new Point3dCollection(peca.Pts), lista, 0); prep.MsSet += t.Elapsed.TotalMilliseconds;
                    t.Restart(); ms.AppendEntity(mesh);
                    tr.AddNewlyCreatedDBObject(mesh, true);
                    // A failure to set the layer is ignored and the mesh keeps its default layer.
                    try { mesh.Layer = camada; } catch { }
                    mesh.MaterialId = ids[peca.Atlas];
                    prep.MsAnexar += t.Elapsed.TotalMilliseconds;
                    // Texture coordinates are assigned after the mesh is in the database, in the
                    // same vertex order as Pts.
                    t.Restart(); mesh.VertexTextureArray = new Point3dCollection(peca.Uv); prep.MsUv += t.Elapsed.TotalMilliseconds;
                    grp?.Append(mesh.ObjectId);
                    novas++;
                }
                var tc = System.Diagnostics.Stopwatch.StartNew();
                // One commit per batch; its time is tracked separately from the per-piece work.
                tr.Commit();
                prep.TCommit += tc.ElapsedMilliseconds;
            }
            prep.MsCad += sw.ElapsedMilliseconds; prep.Lotes++;
            // The per-piece cost covers the whole batch, including material lookup and commit, so
            // the next batch size reflects it.
            if (novas > 0) prep.MsPorPeca = sw.Elapsed.TotalMilliseconds / novas;
            // um registro por lote
            Cronometro.Add("ZWCAD: inserir malha com foto", sw.Elapsed.TotalMilliseconds, prep.Faces + " faces em " + prep.Pecas.Count + " malhas, " + prep.Atlas.Count + " atlas, " + prep.Lotes + " lote(s)");
            // The detailed summary is logged only once, after the last piece has been inserted.
            if (pos >= prep.Pecas.Count)
                Diag.M("MalhaFoto: " + prep.Chave + " -> " + prep.Pecas.Count + " malhas de ate " + MaxFaces + " faces, "
                    + prep.Faces + " faces, " + prep.Vertices + " vertices, " + prep.Grupos + " grupos em " + prep.Atlas.Count
                    + " atlas (" + (prep.AtlasBytes / 1048576) + " MB) | fora da AOI " + prep.FacesForaDaAoi
                    + ", degeneradas " + prep.Degeneradas + " | fora do CAD: ler " + prep.MsLer + " ms, atlas+pecas " + prep.MsAtlas
                    + " ms | no CAD: " + prep.MsCad + " ms em " + prep.Lotes + " lote(s) (SetSubDMesh " + (long)prep.MsSet
                    + ", anexar " + (long)prep.MsAnexar + ", UV " + (long)prep.MsUv + ", commit " + prep.TCommit + ")");
            return novas;
        }
    }
}
